using System;
using Avalonia;
using System.Linq;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Bravibex.App.Converters;
using Bravibex.App.ViewModels;
using Bravibex.Domain;

namespace Bravibex.App.Views;

/// <summary>
/// One pulse line: time, status dot, title and description, in a mono meta
/// column followed by the content, separated from the next line by a bottom border.
/// </summary>
public partial class PulseView : UserControl
{
    /// <summary>The feed's item template: one line built per item.</summary>
    public IDataTemplate FeedLineTemplate => new FuncDataTemplate<object>((_, _) => BuildFeedLine());

    /// <summary>
    /// Bindings have no source and resolve against the DataContext. nameof ties each path to a
    /// FeedEvent property, so renaming one updates the path.
    /// </summary>
    private Control BuildFeedLine()
    {
        // Brushes are looked up once, when the line is built, so later changes to them are not
        // picked up. A missing key or a non-brush value leaves the property null.
        return new Border {
            BorderBrush = this.FindResource("BorderBrush") as IBrush,
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = new Grid {
                ColumnDefinitions = new ColumnDefinitions {
                    new ColumnDefinition(new GridLength(48)), // timestamp
                    new ColumnDefinition(GridLength.Auto),    // indicator
                    new ColumnDefinition(GridLength.Star),    // content
                },
                Margin = new Thickness(0, 11, 0, 11),
                Children = {
                    new TextBlock {
                        // The first column is fixed at 48, so dots and content line up across rows
                        // whatever the timestamp length.
                        [Grid.ColumnProperty] = 0, FontSize = 11,
                        Classes = { "mono", "faint" },
                        [!TextBlock.TextProperty] = new Binding(nameof(FeedEvent.Time)),
                        VerticalAlignment = VerticalAlignment.Top,
                    },
                    // ● indicator
                    new Ellipse {
                        [Grid.ColumnProperty] = 1, Width = 9, Height = 9,
                        Margin = new Thickness(0, 5, 13, 0),
                        VerticalAlignment = VerticalAlignment.Top,
                        [!Shape.FillProperty] =
                            new Binding(nameof(FeedEvent.DotBrushKey))
                                { Converter = ResourceLookupConverter.Instance },
                    },
                    new StackPanel {
                        [Grid.ColumnProperty] = 2,
                        Children = {
                            new TextBlock {
                                // The title stays on one line, while the description wraps within the
                                // Star column's remaining width.
                                FontSize = 12.5, FontWeight = FontWeight.SemiBold,
                                [!TextBlock.TextProperty] = new Binding(nameof(FeedEvent.Title)),
                                Foreground = this.FindResource("TextBrush") as IBrush,
                            },
                            new TextBlock {
                                FontSize = 11.5, TextWrapping = TextWrapping.Wrap,
                                [!TextBlock.TextProperty] = new Binding(nameof(FeedEvent.Description)),
                                Foreground = this.FindResource("TextDimBrush") as IBrush,
                                Margin = new Thickness(0, 2, 0, 0),
                            },
                        },
                    },
                },
            },
        };
    }
}
