namespace Zenvivia.Core.Screen;

/// <summary>
/// The things someone can do on this computer only in a chat they promised
/// them for. The master switch is asked on every change, so turning it off
/// cuts everything off at once.
/// </summary>
public sealed class ScreenChatGate
{
    public const string FeatureOff =
        "Управление программами на этом компьютере выключено. Включить его может только человек в настройках Нейроключа.";
    public const string ChatOff =
        "В этом чате управление программами на этом компьютере не включено. Включить его может только человек — в поле ввода чата в приложении Нейроключ.";

    private readonly System.Threading.Lock gate = new();
    private bool isFeatureOn;
    private HashSet<string> chats = [];
    private Func<string, bool> freeChats = _ => false;

    public void Update(bool isFeatureOn, IEnumerable<string> chats)
    {
        using var _ = gate.EnterScope();
        this.isFeatureOn = isFeatureOn;
        // A fresh set is built and swapped in, so duplicates collapse and later changes to the
        // caller's sequence have no effect.
        var current = new HashSet<string>();
        foreach (var chat in chats) current.Add(chat);
        this.chats = current;
    }

    public void SetFreeChats(Func<string, bool> isFree)
    {
        using var _ = gate.EnterScope();
        freeChats = isFree;
    }

    public bool SkipsConfirmations(string chat)
    {
        Func<string, bool> isFree;
        // The delegate is read under the lock but called outside it, so a slow or reentrant
        // callback never holds the gate.
        using (gate.EnterScope()) isFree = freeChats;
        return isFree(chat);
    }

    /// <summary>
    /// When this is present, the change is not allowed, and saying so in
    /// this message is all the model gets back.
    /// </summary>
    public string? Refusal(string chat)
    {
        using var _ = gate.EnterScope();
        // The feature switch is checked first, so even a chat in the enabled set gets FeatureOff
        // while it is off.
        return !isFeatureOn ? FeatureOff
            : chats.Contains(chat) ? null : ChatOff;
    }
}
