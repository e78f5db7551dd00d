/*
 * Builds Avalonia control trees in code for a sheet that moves a collection: a spaced vertical
 * panel, a bullet-and-text row, and a fixed-size sheet with a destination picker, error text and a
 * footer holding a spinner and two buttons. Each Build method returns a new control as object and
 * does not use its service provider. No binding sets a source, so each resolves against the
 * DataContext the control receives, which must expose the MoveCollectionSheet members named.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Knowledge;

public partial class KnowledgeSheetView : UserControl
{
    private partial class adt
    {
        public static object Build_4(IServiceProvider services)
        {
            var panel = new StackPanel();
            // Template priority lets a locally set Spacing on this panel override the 4.0 default.
            panel.SetValue(StackPanel.SpacingProperty, 4.0, BindingPriority.Template);
            return panel;
        }

        public static object Build_5(IServiceProvider services)
        {
            var row = new DockPanel();

            var bullet = new TextBlock();
            DockPanel.SetDock(bullet, Dock.Left);
            bullet.Classes.Add("caption");
            bullet.Classes.Add("secondary");
            bullet.Text = "•";
            // The right margin of 8 separates the bullet from the text, which as the last
            // DockPanel child takes the remaining width.
            bullet.Margin = new Thickness(0.0, 0.0, 8.0, 0.0);
            row.Children.Add(bullet);

            var text = new TextBlock();
            text.Classes.Add("caption");
            text.Classes.Add("secondary");
            // A Binding with no path binds to the DataContext itself, so each item shows as its
            // own text.
            text.Bind(TextBlock.TextProperty, new Binding());
            text.TextWrapping = TextWrapping.Wrap;
            row.Children.Add(text);

            return row;
        }

        public static object Build_6(IServiceProvider services)
        {
            var scaffold = new SheetScaffold();
            // nameof keeps these paths in step if the MoveCollectionSheet members are renamed.
            scaffold.Bind(SheetScaffold.TitleProperty, new Binding(nameof(MoveCollectionSheet.Title)));
            scaffold.Bind(SheetScaffold.CloseCommandProperty, new Binding(nameof(MoveCollectionSheet.ClickClose)));
            scaffold.Width = 480.0;
            scaffold.Height = 236.0;

            var spinner = new KnowledgeSpinner();
            spinner.Bind(Visual.IsVisibleProperty, new Binding(nameof(MoveCollectionSheet.IsBusy)));
            scaffold.Footer.Add(spinner);

            var cancelButton = new Button();
            cancelButton.Classes.Add("secondary");
            cancelButton.Content = "Отмена";
            cancelButton.Bind(Button.CommandProperty, new Binding(nameof(MoveCollectionSheet.ClickClose)));
            // The destination menu also binds IsEnabled to CanCancel, so the picker is locked
            // whenever cancelling is.
            cancelButton.Bind(InputElement.IsEnabledProperty, new Binding(nameof(MoveCollectionSheet.CanCancel)));
            scaffold.Footer.Add(cancelButton);

            var moveButton = new Button();
            moveButton.Classes.Add("primary");
            moveButton.Content = "Переместить";
            moveButton.Bind(Button.CommandProperty, new Binding(nameof(MoveCollectionSheet.ClickMove)));
            moveButton.Bind(InputElement.IsEnabledProperty, new Binding(nameof(MoveCollectionSheet.CanMove)));
            // IsDefault makes Enter trigger ClickMove, but only while CanMove keeps the button
            // enabled.
            moveButton.IsDefault = true;
            scaffold.Footer.Add(moveButton);

            var body = new StackPanel();
            scaffold.Content = body;
            body.Spacing = 16.0;

            var field = new FormField();
            body.Children.Add(field);
            field.Label = "Куда переместить";
            field.Hint = "Коллекция переносится только внутри своей папки верхнего уровня.";

            var menu = new SelectMenu();
            field.Content = menu;
            menu.Label = "Куда переместить";
            menu.HorizontalAlignment = HorizontalAlignment.Stretch;
            menu.Bind(SelectMenu.OptionsProperty, new Binding(nameof(MoveCollectionSheet.OptionItems)));
            menu.Bind(SelectMenu.SelectionProperty, new Binding(nameof(MoveCollectionSheet.Selection)));
            menu.Bind(InputElement.IsEnabledProperty, new Binding(nameof(MoveCollectionSheet.CanCancel)));

            var error = new TextBlock();
            body.Children.Add(error);
            error.Classes.Add("kbError");
            error.Bind(TextBlock.TextProperty, new Binding(nameof(MoveCollectionSheet.ErrorText)));
            // Visibility follows HasError, not ErrorText, so the text stays hidden until HasError
            // is true.
            error.Bind(Visual.IsVisibleProperty, new Binding(nameof(MoveCollectionSheet.HasError)));

            return scaffold;
        }
    }
}
