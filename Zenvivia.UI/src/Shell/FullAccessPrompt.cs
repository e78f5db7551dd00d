using Zenvivia.UI.Design;
using Zenvivia.UI.Local;

namespace Zenvivia.UI.Shell;

/// <summary>
/// Asks the person before a folder gets full access: an offer waits here until it is confirmed
/// or dismissed.
/// </summary>
public sealed class FullAccessPrompt : Observable
{
    private FullAccessOffer? offer;

    public FullAccessPrompt()
    {
        ConfirmCommand = new(() => { var confirmed = offer; Offer = null; confirmed?.Confirm(); });
        CancelCommand = new(() => Offer = null);
    }

    public FullAccessOffer? Offer
    {
        get => offer;
        private set { if (Set(ref offer, value)) Raise(nameof(IsOpen)); }
    }

    public bool IsOpen => offer is not null;

    public string Message => offer?.IsDefault == true
        ? "Машина сможет выполнять любые команды и менять любые файлы в папке по умолчанию без вопросов."
        : "Машина сможет выполнять любые команды и менять любые файлы в этой папке без вопросов.";

    public Command ConfirmCommand { get; }

    public Command CancelCommand { get; }

    public void Ask(FullAccessOffer offer)
    {
        Offer = offer;
        Raise(nameof(Message));
    }
}
