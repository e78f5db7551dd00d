using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;

namespace Zenvivia.UI.Projects;

/// A label, an icon symbol, and the delegate to run, with flags for destructive and disabled entries.
internal sealed record MenuAction(
    string Title,
    string Symbol,
    Action Action,
    bool IsDestructive = false,
    bool IsDisabled = false);

/// <summary>
/// A button whose press opens a menu of options beneath it. The current value is read each time the
/// menu opens and marked with a checkmark. Choosing a different option writes it through the supplied
/// callback, so the caller holds the state, not the control.
/// </summary>
internal sealed class SelectMenu : Button
  {
  private readonly Func<IReadOnlyList<(object Value, string Label)>> options;
  private readonly Func<object> read;
  private readonly Action<object> write;
  private readonly MenuFlyout menu;

  public SelectMenu(
      Func<IReadOnlyList<(object Value, string Label)>> options,
      Func<object> read,
      Action<object> write
      )
    {
    menu = new MenuFlyout { Placement = PlacementMode.BottomEdgeAlignedLeft };
    this.options = options;
    this.read = read;
    this.write = write;
    Flyout = menu;
    // Rebuilding on every opening picks up option lists and values that changed since the last
    // one, so the checkmark follows the current value.
    menu.Opening += (_, _) => this.Fill();
    this.Fill();
    }

  // Styled as a plain Button.
  protected override Type StyleKeyOverride => typeof( Button );

  public IReadOnlyList<(object Value, string Label)> Options => this.options();

  /// Writes the value through only when it differs from the current one.
  public void Choose(object value)
    {
    if (!Equals( value, this.read() ))
      {
      this.write( value );
      }
    }

  private void Fill()
    {
    // Clearing first keeps repeated openings from stacking duplicate items.
    this.menu.Items.Clear();
    object chosen = this.read();
    foreach (var (value, label) in this.options())
      {
      var item = new MenuItem { Header = label };
      // Static Equals compares boxed values by value and tolerates null, so a boxed 3 matches
      // another boxed 3.
      if (Equals( value, chosen ))
        {
        item.Icon = Ui.Icon( "checkmark", 14d, "Nk.Text" );
        }
      // Each item captures its own value, since foreach declares fresh variables per pass.
      item.Click += (_, _) => this.Choose( value );
      this.menu.Items.Add( item );
      }
    }
  }
