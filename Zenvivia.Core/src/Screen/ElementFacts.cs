using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

/// <summary>原始 <c>ElementObservation</c> 加人能读到的标签和语境。<see
/// cref="ShownFingerprint"/> 是这个元素自己的可见身份 ——
/// 一条告知、一篇文章、一个版本的可见全文，各自一把钥匙。</summary>
public sealed record ElementFacts(ElementToken Token, ElementAttributes Attributes)
{
    /// <summary>这个元素的识别钥匙，取自引擎元素图 —— 可以拿去
    /// 让操作符重认。</summary>
    public ElementToken Token { get; init; } = Token;

    /// <summary>Screen 的原始观测属性。</summary>
    public ElementAttributes Attributes { get; init; } = Attributes;

    /// <summary>
    /// Starts empty, so DialogTexts is empty rather than null when no initializer sets it. Record
    /// equality compares this field, so its ValueList type decides how two facts' dialog texts
    /// compare.
    /// </summary>
    private readonly ValueList<string> dialogTexts = [];

    /// <summary>最佳人读标签。DOM 有 aria-label/title 时优先用更明确
    /// 的描述；按钮没有名字就空（不取回子 Text）；文本元素用 Title 或 Text。</summary>
    public string Label { get; init; } = "";

    /// <summary>元素图里的可拿框指纹；无框为空串。</summary>
    public string Fingerprint { get; init; } = "";

    /// <summary>这个元素的可见身份钥匙，操作符一眼能读 ——
    /// 一条 dialog 的 ``dlg:…``、一篇公众号文章的 ``article:…`` /
    /// ``src:…``、一条知乎版本的 ``longfrm:…``；找不到话语来源时不设置。
    /// 与 <see cref="Fingerprint"/>（元素图拿框键）正交。</summary>
    public string ShownFingerprint { get; init; }

    /// <summary>这个元素 **自己** 一次呈现的原始文案（一条 dialog 的按钮字）；
    /// 没有 dialog 时为空。</summary>
    public IReadOnlyList<string> DialogTexts
    {
        get => dialogTexts;
        // Every assigned list passes through ValueList.From before it is stored, including one set
        // in a with-expression.
        init => dialogTexts = ValueList.From(value);
    }

    /// <summary>元素是否位于网页内容中。</summary>
    public bool IsInWebContent { get; init; }

    /// <summary>该元素自身所有非空可见文字：自己的 <see cref="Label"/>
    /// 加上 <see cref="Attributes"/> 的描述性文字。子元素文字归子元素，父元素不承接。</summary>
    internal IReadOnlyList<string> Texts =>
        [.. new[] { Label }
            .Concat(Attributes.DescriptiveTexts)
            .Where(text => text.Length > 0)];
}
