/*
 * Builds, entirely in code, two modal sheets for folder access: a short confirmation sheet and a
 * larger sharing sheet with audience tabs, filters, a selectable candidate list and the list of
 * existing grants. Every dynamic value comes from a path binding with no explicit source, so it
 * resolves against whatever DataContext the returned panel inherits. Which sheet shows, which
 * state rows appear and which controls are enabled are all driven by boolean properties on that
 * context. Theme colours go through resource observables so they follow resource changes at
 * runtime.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Knowledge;

public partial class KnowledgeSheetView : UserControl
{
    private partial class SheetTemplates
    {
        /// <summary>
        /// Stacks both sheets in one Panel; the sheets do not hide each other, because each one's
        /// visibility comes only from its own bound flag.
        /// </summary>
        public static Control BuildAccessSheets()
        {
            var root = new Panel();
            // Panel children render in insertion order, so the confirmation sheet sits below the
            // share sheet if both flags are ever true at once.
            root.Children.Add(BuildConfirmSheet());
            root.Children.Add(BuildShareSheet());
            return root;
        }

        /// <summary>
        /// Fixed 580×190 sheet shown while ConfirmOpen is true, holding a single wrapped message
        /// with Back and Grant actions.
        /// </summary>
        private static SheetScaffold BuildConfirmSheet()
        {
            var sheet = new SheetScaffold { Title = "Выдать доступ всем?" };
            // The scaffold's own close affordance and the Back button bind to the same Close
            // command, so dismissing either way runs identical logic.
            BindPath(sheet, SheetScaffold.CloseCommandProperty, "Close");
            sheet.Width = 580d;
            sheet.Height = 190d;
            BindPath(sheet, Visual.IsVisibleProperty, "ConfirmOpen");

            var back = new Button();
            sheet.Footer.Add(back);
            back.Classes.Add("secondary");
            back.Content = "Назад";
            BindPath(back, Button.CommandProperty, "Close");

            var grant = new Button();
            sheet.Footer.Add(grant);
            grant.Classes.Add("primary");
            grant.Content = "Выдать";
            BindPath(grant, Button.CommandProperty, "Grant");
            // IsDefault lets the Enter key invoke Grant while this sheet has focus.
            grant.IsDefault = true;

            var message = new TextBlock();
            sheet.Content = message;
            message.Classes.Add("label");
            // Wrapping lets a long confirmation message flow onto several lines within the fixed
            // 580-pixel width rather than being cut off.
            BindPath(message, TextBlock.TextProperty, "ConfirmMessage");
            message.TextWrapping = TextWrapping.Wrap;
            BindResource(message, TextBlock.ForegroundProperty, "Nk.Text");

            return sheet;
        }

        /// <summary>
        /// Fixed 580×640 sheet shown while SheetOpen is true; its scaffold close and the footer
        /// Cancel button both route to the Cancel command.
        /// </summary>
        private static SheetScaffold BuildShareSheet()
        {
            var sheet = new SheetScaffold { Title = "Поделиться" };
            BindPath(sheet, SheetScaffold.CloseCommandProperty, "Cancel");
            sheet.Width = 580d;
            sheet.Height = 640d;
            BindPath(sheet, Visual.IsVisibleProperty, "SheetOpen");

            var personCount = new TextBlock();
            sheet.FooterLeading.Add(personCount);
            personCount.Classes.Add("label");
            personCount.Classes.Add("secondary");
            BindPath(personCount, TextBlock.TextProperty, "PersonCount");
            // The OpenType "tnum" feature gives digits equal widths, so the count does not shift
            // sideways as its value changes.
            personCount.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };
            personCount.Margin = new Thickness(8d, 0d, 0d, 0d);
            personCount.VerticalAlignment = VerticalAlignment.Center;

            var spinner = new BusySpinner();
            sheet.Footer.Add(spinner);
            // The spinner takes no part in input; it is shown only while IsSharing is true.
            BindPath(spinner, Visual.IsVisibleProperty, "IsSharing");

            var cancel = new Button();
            sheet.Footer.Add(cancel);
            cancel.Classes.Add("secondary");
            cancel.Content = "Отмена";
            BindPath(cancel, Button.CommandProperty, "Cancel");
            BindPath(cancel, InputElement.IsEnabledProperty, "CanCancel");

            var share = new Button();
            sheet.Footer.Add(share);
            share.Classes.Add("primary");
            share.Content = "Поделиться";
            BindPath(share, Button.CommandProperty, "Share");
            BindPath(share, InputElement.IsEnabledProperty, "CanShare");
            // Share is the Enter-key default, but because IsEnabled follows CanShare, a disabled
            // button cannot be triggered that way.
            share.IsDefault = true;

            // The StackPanel lays sections top to bottom in the order they are added, 16 pixels
            // apart; reordering the Add calls below reorders the sheet.
            var body = new StackPanel { Spacing = 16d };
            sheet.Content = body;

            var blockMessage = new TextBlock();
            body.Children.Add(blockMessage);
            blockMessage.Classes.Add("label");
            blockMessage.Classes.Add("secondary");
            BindPath(blockMessage, TextBlock.TextProperty, "ShareBlockMessage");
            blockMessage.TextWrapping = TextWrapping.Wrap;

            // Sequence: blocking message, audience tabs, filter bar, selection bar, the candidate
            // state rows and list, then the grants section.
            body.Children.Add(BuildAudienceTabs());
            body.Children.Add(BuildFilterBar());
            body.Children.Add(BuildSelectionBar());
            AddCandidates(body);
            AddGrants(body);

            return sheet;
        }

        private static SegmentedTabs BuildAudienceTabs()
        {
            var tabs = new SegmentedTabs();
            // The selected tab is two-way tied to Audience through the tab Ids "People" and
            // "Teams", so those Ids must match what the bound property holds.
            BindPath(tabs, SegmentedTabs.SelectionProperty, "Audience");
            // Disabling the tabs with CanShare stops the audience from changing while sharing is
            // not allowed.
            BindPath(tabs, InputElement.IsEnabledProperty, "CanShare");
            KnowledgeTabs.SetKeepsSelection(tabs, true);
            AutomationProperties.SetName(tabs, "Кому выдать доступ");
            tabs.Items.Add(new SegmentedTab { Id = "People", Title = "Сотрудники" });
            tabs.Items.Add(new SegmentedTab { Id = "Teams", Title = "Команды" });
            return tabs;
        }

        /// <summary>
        /// Disabling the DockPanel via CanShare also disables every control inside it, because a
        /// disabled parent disables its descendants.
        /// </summary>
        private static DockPanel BuildFilterBar()
        {
            var bar = new DockPanel();
            BindPath(bar, InputElement.IsEnabledProperty, "CanShare");

            var teamMenu = new SelectMenu();
            bar.Children.Add(teamMenu);
            DockPanel.SetDock(teamMenu, Dock.Right);
            teamMenu.Width = 200d;
            teamMenu.Margin = new Thickness(12d, 0d, 0d, 0d);
            teamMenu.Label = "Команда";
            BindPath(teamMenu, SelectMenu.OptionsProperty, "TeamOptions");
            BindPath(teamMenu, SelectMenu.SelectionProperty, "TeamId");
            // The team menu is removed from layout when HasTeams is false, letting the search
            // field take the full width.
            BindPath(teamMenu, Visual.IsVisibleProperty, "HasTeams");

            var search = new SearchField();
            // Added last to a DockPanel, the search field fills whatever space the right-docked
            // team menu leaves.
            bar.Children.Add(search);
            BindPath(search, TextBox.TextProperty, "PeopleQuery");
            BindPath(search, TextBox.PlaceholderTextProperty, "PeopleSearchPlaceholder");

            return bar;
        }

        /// <summary>
        /// Right-docked children stack inward in add order: the level menu sits at the far right,
        /// the selected count to its left, and the Select All button takes the rest.
        /// </summary>
        private static DockPanel BuildSelectionBar()
        {
            var bar = new DockPanel();

            var levelMenu = new SelectMenu();
            bar.Children.Add(levelMenu);
            DockPanel.SetDock(levelMenu, Dock.Right);
            levelMenu.Margin = new Thickness(12d, 0d, 0d, 0d);
            levelMenu.Label = "Уровень доступа";
            // Level options come from a static list rather than a binding, so they are identical
            // for every folder; only the chosen Level is bound.
            levelMenu.Options = FolderAccessModel.LevelOptions;
            BindPath(levelMenu, SelectMenu.SelectionProperty, "Level");
            BindPath(levelMenu, InputElement.IsEnabledProperty, "CanShare");

            var selectedCount = new TextBlock();
            bar.Children.Add(selectedCount);
            DockPanel.SetDock(selectedCount, Dock.Right);
            selectedCount.Classes.Add("caption");
            selectedCount.Classes.Add("secondary");
            selectedCount.FontFeatures = new FontFeatureCollection { FontFeature.Parse("tnum") };
            BindPath(selectedCount, TextBlock.TextProperty, "SelectedCountText");
            selectedCount.VerticalAlignment = VerticalAlignment.Center;

            var selectAll = new Button();
            bar.Children.Add(selectAll);
            selectAll.Classes.Add("kbCheck");
            // The "on" style class is added while AllCandidatesSelected is true and removed
            // otherwise, which is how the check appearance reflects the current selection.
            selectAll.BindClass("on", new Binding("AllCandidatesSelected"), null);
            // Left alignment keeps the button at its content width instead of stretching across
            // the fill slot.
            selectAll.HorizontalAlignment = HorizontalAlignment.Left;
            selectAll.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetName(selectAll, "Выбрать всех");
            BindPath(selectAll, Button.CommandProperty, "ToggleAllSelection");
            BindPath(selectAll, InputElement.IsEnabledProperty, "ShowCandidates");

            var selectAllText = new TextBlock();
            selectAll.Content = selectAllText;
            selectAllText.Classes.Add("label");
            selectAllText.Text = "Выбрать всех";
            BindResource(selectAllText, TextBlock.ForegroundProperty, "Nk.Text");

            return bar;
        }

        /// <summary>
        /// Appends the candidate states in order: loading note, error with retry, empty text, the
        /// list itself, a general error line and a loaded-count row. Each row's visibility is bound
        /// on its own; nothing here keeps them mutually exclusive.
        /// </summary>
        private static void AddCandidates(StackPanel body)
        {
            var loading = new TextBlock();
            body.Children.Add(loading);
            loading.Classes.Add("label");
            loading.Classes.Add("secondary");
            loading.Text = "Загружаем…";
            BindPath(loading, Visual.IsVisibleProperty, "CandidatesLoading");

            var errorRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12d };
            body.Children.Add(errorRow);
            BindPath(errorRow, Visual.IsVisibleProperty, "HasCandidatesError");

            var errorText = new TextBlock();
            errorRow.Children.Add(errorText);
            errorText.Classes.Add("label");
            errorText.Classes.Add("secondary");
            BindPath(errorText, TextBlock.TextProperty, "CandidatesError");
            errorText.VerticalAlignment = VerticalAlignment.Center;

            var retry = new Button();
            errorRow.Children.Add(retry);
            retry.Classes.Add("secondary");
            retry.Content = "Повторить";
            BindPath(retry, Button.CommandProperty, "RetryCandidates");

            var empty = new TextBlock();
            body.Children.Add(empty);
            empty.Classes.Add("label");
            empty.Classes.Add("secondary");
            BindPath(empty, TextBlock.TextProperty, "NoCandidatesText");
            empty.TextWrapping = TextWrapping.Wrap;
            BindPath(empty, Visual.IsVisibleProperty, "NoCandidates");

            var listHost = new Panel();
            body.Children.Add(listHost);
            // The list area's height is a bound value, so the scroller inside has a bounded
            // viewport and scrolls instead of growing the sheet.
            BindPath(listHost, Layoutable.HeightProperty, "CandidateListHeight");
            BindPath(listHost, Visual.IsVisibleProperty, "ShowCandidates");

            // ClipToBounds with rounded corners keeps scrolled rows from drawing over the frame's
            // curved edges.
            var listFrame = new Border
            {
                CornerRadius = new CornerRadius(12d, 12d, 12d, 12d),
                ClipToBounds = true
            };
            listHost.Children.Add(listFrame);
            BindResource(listFrame, Border.BackgroundProperty, "Nk.Canvas");

            // Disabling horizontal scrolling constrains rows to the viewport width; vertical bars
            // appear only when rows overflow the height.
            var scroller = new ScrollViewer
            {
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            listFrame.Child = scroller;

            var candidates = new ItemsControl();
            scroller.Content = candidates;
            BindPath(candidates, ItemsControl.ItemsSourceProperty, "Candidates");
            BindPath(candidates, AutomationProperties.NameProperty, "FolderName");
            candidates.ItemsPanel = new FuncTemplate<Panel>(BuildCandidateItemsPanel);
            // The template ignores both factory arguments; each row control receives its
            // CandidateRow through its DataContext.
            candidates.ItemTemplate = new FuncDataTemplate<CandidateRow>((_, _) => BuildCandidateRow());

            // The hairline outline is a separate sibling drawn over the clipped frame, so scrolled
            // content cannot cover it, and it is excluded from hit testing so clicks reach the
            // rows beneath.
            var outline = new Border
            {
                CornerRadius = new CornerRadius(12d, 12d, 12d, 12d),
                BorderThickness = new Thickness(1d, 1d, 1d, 1d),
                IsHitTestVisible = false
            };
            listHost.Children.Add(outline);
            BindResource(outline, Border.BorderBrushProperty, "Nk.Hairline");

            var error = new TextBlock();
            body.Children.Add(error);
            error.Classes.Add("kbError");
            BindPath(error, TextBlock.TextProperty, "Error");
            BindPath(error, Visual.IsVisibleProperty, "HasError");

            var loadedRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8d };
            body.Children.Add(loadedRow);
            BindPath(loadedRow, Visual.IsVisibleProperty, "HasCandidates");
            // The success dot is static; only the whole row's visibility and the text beside it
            // are bound.
            loadedRow.Children.Add(new ToneDot { Tone = KitTone.Success });

            var loadedCount = new TextBlock();
            loadedRow.Children.Add(loadedCount);
            loadedCount.Classes.Add("caption");
            loadedCount.Classes.Add("secondary");
            BindPath(loadedCount, TextBlock.TextProperty, "LoadedCountText");
            loadedCount.VerticalAlignment = VerticalAlignment.Center;
        }

        /// <summary>
        /// Appends a fixed heading followed by the grant states: loading note, error with retry, an
        /// owner-only notice and the grant rows.
        /// </summary>
        private static void AddGrants(StackPanel body)
        {
            var heading = new TextBlock();
            body.Children.Add(heading);
            heading.Classes.Add("groupLabel");
            heading.Text = "Кому открыт доступ";

            var loading = new TextBlock();
            body.Children.Add(loading);
            loading.Classes.Add("label");
            loading.Classes.Add("secondary");
            loading.Text = "Загружаем…";
            BindPath(loading, Visual.IsVisibleProperty, "GrantsLoading");

            var errorRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12d };
            body.Children.Add(errorRow);
            BindPath(errorRow, Visual.IsVisibleProperty, "HasGrantsError");

            var errorText = new TextBlock();
            errorRow.Children.Add(errorText);
            errorText.Classes.Add("label");
            errorText.Classes.Add("secondary");
            BindPath(errorText, TextBlock.TextProperty, "GrantsError");
            errorText.VerticalAlignment = VerticalAlignment.Center;

            var retry = new Button();
            errorRow.Children.Add(retry);
            retry.Classes.Add("secondary");
            retry.Content = "Повторить";
            BindPath(retry, Button.CommandProperty, "RetryGrants");

            var ownerOnly = new TextBlock();
            body.Children.Add(ownerOnly);
            ownerOnly.Classes.Add("label");
            ownerOnly.Classes.Add("secondary");
            // The owner-only notice is fixed text shown when NoGrants is true, unlike the bound
            // empty text used for candidates.
            ownerOnly.Text = "Папка пока доступна только владельцу.";
            ownerOnly.TextWrapping = TextWrapping.Wrap;
            BindPath(ownerOnly, Visual.IsVisibleProperty, "NoGrants");

            var grants = new RowGroup();
            body.Children.Add(grants);
            BindPath(grants, ItemsControl.ItemsSourceProperty, "Grants");
            BindPath(grants, Visual.IsVisibleProperty, "ShowGrants");
            // As with candidates, the template builds the row without looking at the item; binding
            // each row to its GrantRow is left to the DataContext.
            grants.ItemTemplate = new FuncDataTemplate<GrantRow>((_, _) => BuildGrantRow());
        }

        /// <summary>
        /// Binding with only a path has no explicit source, so it reads from the target's inherited
        /// DataContext and re-evaluates when that context changes.
        /// </summary>
        private static void BindPath(AvaloniaObject target, AvaloniaProperty property, string path)
            => target.Bind(property, new Binding(path));

        /// <summary>
        /// Binding to a resource observable rather than a one-time lookup updates the property
        /// whenever the resource under that key changes, for example when the theme switches.
        /// </summary>
        private static void BindResource(StyledElement target, AvaloniaProperty property, string key)
            => target.Bind(property, target.GetResourceObservable(key));
    }
}
