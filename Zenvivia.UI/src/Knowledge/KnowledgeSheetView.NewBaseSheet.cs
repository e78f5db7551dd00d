/*
 * Builds the fixed-size sheet for creating a new knowledge base: name and description fields, an
 * error line, and a footer holding a spinner, a cancel button and a create button. Build_2
 * assembles all the elements in one object initializer. Every dynamic value is attached through
 * CreateBinding, which turns a property of NewBaseSheet into a compiled binding. None of the
 * bindings names a source, so each one resolves against the sheet's inherited DataContext, which
 * must be a NewBaseSheet.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Zenvivia.UI.Design;
using Zenvivia.UI.Kit;

namespace Zenvivia.UI.Knowledge
{
    /// <summary>
    /// KnowledgeSheetView
    /// </summary>
    public partial class KnowledgeSheetView : UserControl
    {
        private partial class XamlFactory
        {
            /// <summary>
            /// The serviceProvider argument is not read. The returned SheetScaffold is fully wired,
            /// and its bindings go live once a DataContext is set.
            /// </summary>
            public static object Build_2(IServiceProvider serviceProvider)
            {
                // The scaffold's close command and the cancel button use the same accessor, so
                // closing the sheet and cancelling run one command.
                return new SheetScaffold
                {
                    Title = "Новая база знаний",
                    [!SheetScaffold.CloseCommandProperty] = CreateBinding<Command>(CompiledAvaloniaXaml.XamlIlHelpers.rio()),
                    Width = 480d,
                    Height = 350d,
                    Footer =
                    {
                        new KnowledgeSpinner
                        {
                            // The spinner's visibility comes from its own boolean, separate from
                            // the ones that enable the two buttons, so the busy display and the
                            // button states change independently.
                            [!Visual.IsVisibleProperty] = CreateBinding<bool>(CompiledAvaloniaXaml.XamlIlHelpers.riq())
                        },
                        new Button
                        {
                            Classes = { "secondary" },
                            Content = "Отмена",
                            [!Button.CommandProperty] = CreateBinding<Command>(CompiledAvaloniaXaml.XamlIlHelpers.rio()),
                            [!InputElement.IsEnabledProperty] = CreateBinding<bool>(CompiledAvaloniaXaml.XamlIlHelpers.ris())
                        },
                        new Button
                        {
                            Classes = { "primary" },
                            Content = "Создать",
                            [!Button.CommandProperty] = CreateBinding<Command>(CompiledAvaloniaXaml.XamlIlHelpers.riu()),
                            [!InputElement.IsEnabledProperty] = CreateBinding<bool>(CompiledAvaloniaXaml.XamlIlHelpers.riw()),
                            IsDefault = true
                        }
                    },
                    Content = new StackPanel
                    {
                        Spacing = 16d,
                        Children =
                        {
                            new FormField
                            {
                                // Both inputs bind Text without an explicit mode. TextBox.Text
                                // defaults to two-way in Avalonia, so typed text flows back into
                                // NewBaseSheet.
                                Label = "Название",
                                Content = new TextInput
                                {
                                    [!TextBox.TextProperty] = CreateBinding<string>(CompiledAvaloniaXaml.XamlIlHelpers.riz()),
                                    PlaceholderText = "Название"
                                }
                            },
                            new FormField
                            {
                                Label = "Описание",
                                Content = new TextArea
                                {
                                    [!TextBox.TextProperty] = CreateBinding<string>(CompiledAvaloniaXaml.XamlIlHelpers.rjc()),
                                    PlaceholderText = "Описание"
                                }
                            },
                            new TextBlock
                            {
                                Classes = { "kbError" },
                                [!TextBlock.TextProperty] = CreateBinding<string>(CompiledAvaloniaXaml.XamlIlHelpers.rje()),
                                [!Visual.IsVisibleProperty] = CreateBinding<bool>(CompiledAvaloniaXaml.XamlIlHelpers.rjg())
                            }
                        }
                    }
                };
            }

            private static CompiledBinding CreateBinding<TValue>(IPropertyInfo property)
            {
                // The path has a single property step on NewBaseSheet, read through an
                // INotifyPropertyChanged accessor, so the target refreshes whenever that property
                // raises PropertyChanged.
                var path = new CompiledBindingPathBuilder()
                    .Property<NewBaseSheet, TValue>(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor, false)
                    .Build();
                // No Source or Mode is set here, so the DataContext supplies the source and each
                // target property's default decides the mode.
                return new CompiledBinding(path);
            }
        }
    }
}
