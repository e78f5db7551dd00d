using Zenvivia.UI.Design;

namespace Zenvivia.UI.Screen;

/// <summary>
/// Карточка в ленте сообщений: просьба ассистента. Ответ уходит переданному обработчику.
/// </summary>
public sealed class ScreenRequestCardModel
{
    /// <summary>
    /// Allow passes true and Deny passes false. With no handler, both buttons do nothing.
    /// </summary>
    public ScreenRequestCardModel(ScreenRequestRow request, Action<bool>? answer = null)
    {
        Request = request;
        AllowCommand = new Command(() => answer?.Invoke(true));
        DenyCommand = new Command(() => answer?.Invoke(false));
    }

    public ScreenRequestRow Request { get; }
    public Command AllowCommand { get; }
    public Command DenyCommand { get; }
}
