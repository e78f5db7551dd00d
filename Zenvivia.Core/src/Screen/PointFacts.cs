using Zenvivia.Core.Chat;

namespace Zenvivia.Core.Screen;

/// <summary>原始 <c>ScreenPoint</c> 加命中链与叠在它上的窗体。
/// <see cref="Outside"/> 仅在点不落在任何已知窗体内时非空
/// （<see cref="IsInsideWindow"/> 为 false）——
/// 该分支上 <see cref="Chain"/> 为空，而「空」不是一种东西。</summary>
public sealed record PointFacts(ScreenPoint Point)
{
    public ScreenPoint Point { get; init; } = Point;

    /// <summary>点是否落在当前已知窗体内部（<c>false</c> 即 <see
    /// cref="Outside"/> 非空）。</summary>
    public bool IsInsideWindow { get; init; } = true;

    /// <summary>点落在所有已知窗体之外时，是桌面本身，还是另一个窗体 ——
    /// 详见 <see cref="IsInsideWindow"/> 与 <see cref="OutsideSpot"/>。</summary>
    public OutsideSpot? Outside { get; init; }

    /// <summary>若落点经 “裸 chain → 元素图前缀延伸 → 顶层 chain”
    /// 推理升为一棵 dialog 子树，则记录 dialog child chain。</summary>
    public string CoveredBy { get; init; }

    /// <summary>Dialog 覆盖窗口的**观测属性**；无装饰窗口推理时为 null。</summary>
    public WindowAbove? CoverWindow { get; init; }

    /// <summary>
    /// Starts empty, so an unset Chain reads as empty rather than null, as the outside-window case
    /// expects. Record equality compares this field.
    /// </summary>
    private readonly ValueList<ElementFacts> chain = [];

    /// <summary>命中链；点落在已知窗体之外时为空。</summary>
    public IReadOnlyList<ElementFacts> Chain
    {
        get => chain;
        init => chain = ValueList.From(value);
    }

    /// <summary>
    /// Also starts empty, so a PointFacts built without nearby text still yields an empty list.
    /// </summary>
    private readonly ValueList<string> nearbyText = [];

    /// <summary>点附近所有元素的可见文本，按距离由近及远排序。</summary>
    public IReadOnlyList<string> NearbyText
    {
        get => nearbyText;
        init => nearbyText = ValueList.From(value);
    }
}
