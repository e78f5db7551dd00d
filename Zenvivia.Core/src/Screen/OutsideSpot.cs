namespace Zenvivia.Core.Screen;

/// <summary>一个点落在**所有已知窗体之外**时有两种不同的情况：空无一物的桌面（<see cref="Desktop"/>）、有一个
/// **真实窗体**在场（<see cref="Window"/>）。它们是判别联合 —— 正确的回应本来就不同。</summary>
public abstract record OutsideSpot
{
    /// <summary>
    /// The private constructor lets only the nested sealed Desktop and Window derive, so matching
    /// those two covers every value.
    /// </summary>
    private OutsideSpot() { }

    /// <summary>操作员的真桌面本身 —— 现场 chain 为空。</summary>
    public sealed record Desktop : OutsideSpot;

    /// <summary>一个真实窗体在场 —— 它**不是桌面，也不是背景**，不能折叠进 <see cref="Desktop"/>。
    /// <c>App</c> 与 <c>Title</c> 是该窗体的程序身份与标题；<c>IsOwnProcess</c> 标明它是否属于操作符本体自己的进程。</summary>
    public sealed record Window(AppIdentity App, bool IsOwnProcess, string Title) : OutsideSpot;
}
