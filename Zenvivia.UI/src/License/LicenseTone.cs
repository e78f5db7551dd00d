namespace Zenvivia.UI.License;

/// <summary>How loud a licence notice is: a reminder can be dismissed, a blocking one leaves only reading.</summary>
public enum LicenseTone
{
    Reminder,
    Warning,
    Blocking,
}
