/*
 * A delete-confirmation sheet that reads its error and busy state through delegates supplied by
 * its creator. The two commands wrap the given cancel and confirm actions.
 */
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Knowledge;

/// <summary>Подтверждение удаления: базы знаний или коллекции.</summary>
public sealed class ConfirmSheet : Observable
{
    private readonly Func<string?> error;
    private readonly Func<bool> isBusy;

    public ConfirmSheet(
        string title, string message, Func<string?> error, Func<bool> isBusy,
        Action cancel, Action confirm)
    {
        this.error = error;
        this.isBusy = isBusy;
        Key = "";
        Title = title;
        Message = message;
        ConfirmTitle = "Удалить";
        CancelCommand = new Command(cancel);
        ConfirmCommand = new Command(confirm);
    }

    /// <summary>
    /// Key and ConfirmTitle default to an empty string and "Удалить" and can be replaced with an
    /// object initializer.
    /// </summary>
    internal string Key { get; init; }

    public string Title { get; }
    public string Message { get; }
    public string ConfirmTitle { get; init; }

    /// <summary>
    /// Each read calls the delegate again, so these values stay current only when Refresh prompts
    /// bindings to re-read.
    /// </summary>
    public string? Error => error();
    public bool HasError => error() is not null;
    public bool IsBusy => isBusy();
    public bool IsIdle => !isBusy();

    /// <summary>
    /// The sheet grows from 176 to 208 while an error is shown, to make room for it.
    /// </summary>
    public double Height => HasError ? 208 : 176;

    public Command CancelCommand { get; }
    public Command ConfirmCommand { get; }

    internal void Refresh() => Raise("");
}
