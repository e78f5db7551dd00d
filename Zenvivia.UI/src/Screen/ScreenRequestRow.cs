namespace Zenvivia.UI.Screen;

using Zenvivia.Core.Screen;
using Zenvivia.UI.Activity;

/// <summary>Просьба на экран, готовая к показу в ленте ожиданий.</summary>
public sealed record ScreenRequestRow(string Id, string Intent, string Subject, string Application, string Window, string Reason)
{
    /// <summary>
    /// Goes through ScreenRequestForm, so both constructors fill the fields from the same
    /// conversion.
    /// </summary>
    public ScreenRequestRow(ScreenApprovalRequest request) : this(new ScreenRequestForm(request))
    {
    }

    public ScreenRequestRow(ScreenRequestForm form)
        : this(form.Id, form.Intent, form.Subject, form.Application, form.Window, form.Reason)
    {
    }

    /// <summary>Чья программа. Подчинительное, чтобы встать в «чтобы &lt;вид&gt; &lt;что&gt; …».</summary>
    public string ApplicationText => "в программе " + Application;

    /// <summary>
    /// Null and empty both count as no window; check this before showing WindowText, which would
    /// otherwise be empty quotes.
    /// </summary>
    public bool HasWindow => !string.IsNullOrEmpty(Window);

    public string WindowText => "окно «" + Window + "»";

    public bool HasSubject => Subject.Length > 0;

    /// <summary>Готовый вопрос из общей рамки: одна кнопка «Разрешить», «навсегда» нет.</summary>
    public PermissionRequest ToPermissionRequest() => new(Id, Intent, Subject)
    {
        Kind = new PermissionRequestKind.Screen(Application, Window, Reason),
        CanAllowAlways = false
    };
}
