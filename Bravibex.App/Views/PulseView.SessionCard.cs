/*
 * Builds one session card in code and wraps it in a button, with every changing part bound by path
 * to properties of the session item it shows. The template's build function ignores the item it is
 * given, so the bindings resolve against the data context that the hosting presenter gives the
 * returned control. The item's brush-key properties pass through ResourceLookupConverter, while
 * the fixed brushes are read from this view's resources once, when the card is built. The bar's
 * fill width comes from a multi-binding over the item's fraction and the width of the track that
 * holds it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Bravibex.App.Converters;

namespace Bravibex.App.Views;

/// <summary>A live pulse card per session. Each card shows a status dot, a kind badge, a status
/// tag, the estimated session cost and a bar whose width follows the session's fraction.</summary>
public partial class PulseView : UserControl
{
    /// <summary>Template that renders one session as a clickable card.</summary>
    public IDataTemplate SessionCardTemplate => new FuncDataTemplate<object>((_, _) => BuildSessionCard());

    /// <summary>
    /// The lookup runs only while a card is built, so a brush read here stays fixed for that card;
    /// the `as IBrush` casts leave a property null when the found value is not a brush.
    /// </summary>
    private object? Resource(string key) => this.FindResource(key);

    /// <summary>
    /// Each call returns a new, unshared tree, so every session shown gets its own controls.
    /// </summary>
    private Control BuildSessionCard()
    {
        var dot = new Ellipse
        {
            Width = 9,
            Height = 9,
            Margin = new Thickness(0, 0, 9, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        Grid.SetColumn(dot, 0);
        // BindClass adds the "live" class to the dot while IsBusy is true and removes it when
        // IsBusy turns false.
        dot.BindClass("live", new Binding("IsBusy"), null!);
        dot.Bind(Shape.FillProperty, new Binding("DotBrushKey") { Converter = ResourceLookupConverter.Instance });

        var badgeText = new TextBlock
        {
            FontSize = 9.5,
            FontWeight = FontWeight.SemiBold,
            Foreground = Resource("BgBrush") as IBrush,
        };
        badgeText.Bind(TextBlock.TextProperty, new Binding("SourceLabel"));

        var badge = new Border
        {
            CornerRadius = new CornerRadius(3),
            Padding = new Thickness(5, 1, 5, 1),
            VerticalAlignment = VerticalAlignment.Center,
            Child = badgeText,
        };
        badge.Bind(Border.BackgroundProperty, new Binding("SourceBrushKey") { Converter = ResourceLookupConverter.Instance });

        var title = new TextBlock
        {
            FontSize = 13.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = Resource("TextBrush") as IBrush,
        };
        title.Bind(TextBlock.TextProperty, new Binding("SessionTitle"));

        var subtitle = new TextBlock
        {
            Classes = { "dim" },
            FontSize = 11,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        subtitle.Bind(TextBlock.TextProperty, new Binding("Project"));

        var info = new StackPanel
        {
            Spacing = 2,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 7,
                    Children = { badge, title },
                },
                subtitle,
            },
        };
        // Column 1 is the star column of the header grid, so the title block takes whatever width
        // the dot and tag leave, and only then can the subtitle trim with an ellipsis.
        Grid.SetColumn(info, 1);

        var statusText = new TextBlock();
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));

        var tag = new Border
        {
            Classes = { "tag" },
            Child = statusText,
        };
        Grid.SetColumn(tag, 2);
        // The three class bindings are independent, so if more than one flag is true at once, the
        // tag carries each matching class.
        tag.BindClass("teal", new Binding("IsBusy"), null!);
        tag.BindClass("amber", new Binding("IsWaiting"), null!);
        tag.BindClass("idle", new Binding("IsIdle"), null!);

        var header = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children = { dot, info, tag },
        };

        var cost = new TextBlock
        {
            Classes = { "mono" },
            FontSize = 11,
            Foreground = Resource("TealBrightBrush") as IBrush,
        };
        cost.Bind(TextBlock.TextProperty, new Binding("CostLabel"));

        var costPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new TextBlock
                {
                    Text = "estimated session cost",
                    Classes = { "faint" },
                    FontSize = 11,
                },
                cost,
            },
        };
        // The cost row uses the same Auto,*,Auto layout as the header, with the empty star column
        // pushing the token label in column 2 to the right edge.
        Grid.SetColumn(costPanel, 0);

        var tokens = new TextBlock
        {
            Classes = { "faint", "mono" },
            FontSize = 11,
        };
        Grid.SetColumn(tokens, 2);
        tokens.Bind(TextBlock.TextProperty, new Binding("ContextLabel"));

        var costRow = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Children = { costPanel, tokens },
        };

        // Left alignment makes an explicit width grow from the track's left edge instead of being
        // centred.
        var fill = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Height = 8,
            CornerRadius = new CornerRadius(4),
        };
        fill.Bind(Border.BackgroundProperty, new Binding("ContextFillBrushKey") { Converter = ResourceLookupConverter.Instance });
        // FractionWidthConverter gets the values in binding order, the fraction first and the
        // width second; the ancestor search finds the nearest Border above the fill, which is the
        // track, so wrapping the fill in another Border would change which width it reads.
        fill.Bind(Layoutable.WidthProperty, new MultiBinding
        {
            Converter = FractionWidthConverter.Instance,
            Bindings =
            {
                new Binding("ContextFraction"),
                new Binding("Bounds.Width")
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Border) },
                },
            },
        });

        // ClipToBounds, together with the matching height and corner radius, keeps the fill inside
        // the track's rounded shape.
        var track = new Border
        {
            Height = 8,
            CornerRadius = new CornerRadius(4),
            ClipToBounds = true,
            Background = Resource("BgElevBrush") as IBrush,
            Child = fill,
        };

        var footnote = new TextBlock
        {
            Classes = { "dim", "mono" },
            FontSize = 10.5,
        };
        footnote.Bind(TextBlock.TextProperty, new Binding("PercentLabel"));

        var card = new Border
        {
            Classes = { "card", "clickable" },
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Padding = new Thickness(16),
            Child = new StackPanel
            {
                Spacing = 11,
                Children = { header, costRow, track, footnote },
            },
        };
        // The "focused" class follows the item's IsFocused property, not the keyboard focus of
        // this control.
        card.BindClass("focused", new Binding("IsFocused"), null!);

        var button = new Button
        {
            Classes = { "plain" },
            Margin = new Thickness(6, 0, 6, 0),
            Content = card,
        };
        // SelectCommand is looked up on the session item itself, so each card runs its own item's
        // command.
        button.Bind(Button.CommandProperty, new Binding("SelectCommand"));
        // An empty binding passes the whole session item, so SelectCommand receives the card's own
        // data.
        button.Bind(Button.CommandParameterProperty, new Binding());

        return button;
    }
}
