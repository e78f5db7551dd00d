/*
 * Builds a full-width clickable row whose click runs a supplied callback. It shows a CheckGlyph on
 * the left, a title with an optional subtitle, and an optional control on the right. IsOn and
 * IsMixed only pass through to the glyph, and clicking does not change them, so the owner must set
 * IsOn after toggle runs.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Zenvivia.UI.Design;

namespace Zenvivia.UI.Customization;

// Whole-row toggle: a ghost Button around the check glyph, label and optional
// trailing control. Deliberately not an Avalonia CheckBox.
internal sealed class CheckboxRow : Button
{
    readonly CheckGlyph glyph = new();

    public CheckboxRow(string title, System.Action toggle, string? subtitle = null, Control? trailing = null)
    {
        Classes.Add("ghost");
        CornerRadius = new Avalonia.CornerRadius(0);
        Padding = new Avalonia.Thickness(12, 8);
        HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        HorizontalContentAlignment = Avalonia.Layout.HorizontalAlignment.Stretch;
        Command = new Command(toggle);

        var labels = Ui.Stack(1, Ui.Text(title, "label", "Text"));
        if (!string.IsNullOrEmpty(subtitle)) labels.Children.Add(Ui.Text(subtitle, "caption", "TextSecondary"));
        labels.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;

        var row = new DockPanel();
        // The DockPanel fills its remaining space with its last child. The glyph and the trailing
        // control are docked first, so the labels, added last, take the middle.
        row.Children.Add(Ui.Dock(Ui.Margin(glyph, 0, 0, 12, 0), Dock.Left));
        if (trailing != null)
        {
            trailing.VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center;
            row.Children.Add(Ui.Dock(Ui.Margin(trailing, 8, 0, 0, 0), Dock.Right));
        }
        row.Children.Add(labels);
        Content = row;
        Ui.Named(this, title);
    }

    /// <summary>
    /// Lets Button styles, including the ghost class, apply to this subclass.
    /// </summary>
    protected override System.Type StyleKeyOverride => typeof(Button);

    public bool IsOn { get => glyph.IsOn; set => glyph.IsOn = value; }
    public bool IsMixed { get => glyph.IsMixed; set => glyph.IsMixed = value; }
}
