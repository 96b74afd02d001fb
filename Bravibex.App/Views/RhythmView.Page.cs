/*
 * Builds the rhythm page entirely in code: a range switch, a loading placeholder, and a content
 * stack of cards for the headline, key figures, heatmap, ranked lists, tool mix, session histogram
 * and friction rows. Every data-driven part binds by path name to the view's inherited
 * DataContext, so the tree is built once and only the bound values change. Repeating rows and item
 * panels come from PageTemplates builders wrapped as Avalonia templates, with the service provider
 * captured for each build. Small static factories create the cards, icons, captions and headers,
 * and most of them look up brushes from application resources at build time.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Styling;
using Bravibex.App.Controls;
using Bravibex.App.Converters;
using Bravibex.App.ViewModels;

namespace Bravibex.App.Views
{
    /// <summary>Your working rhythm: when you work, what you lean on, how sessions run and where they stall.</summary>
    public partial class RhythmView : UserControl
    {
        /// <summary>
        /// Creates every control, then sets the root stack as view.Content. The only thing read
        /// from the view model here is binding paths such as IsLoading, Kpis and HeatRows.
        /// </summary>
        private static void Populate(IServiceProvider serviceProvider, RhythmView view)
        {
            // This style sits in the view's own Styles, so it applies to any Border with class
            // "long" anywhere under this view, including controls made by item templates.
            var longSession = new Style(x => x.OfType<Border>().Class("long"));
            // A dynamic resource follows later changes to AmberBrush. The SetValue calls below
            // take a one-time snapshot instead.
            longSession.Add(new Setter(Border.BackgroundProperty, new DynamicResourceExtension("AmberBrush")));
            longSession.Add(new Setter(Visual.OpacityProperty, 0.65));
            view.Styles.Add(longSession);

            var root = new StackPanel { Spacing = 16 };
            view.Content = root;

            // Range switch
            var rangeButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
            // The second argument serves as both the command parameter and the value compared with
            // SelectedRange to highlight the active button.
            rangeButtons.Children.Add(RangeButton("Last 7 days", "7d"));
            rangeButtons.Children.Add(RangeButton("Last 14 days", "14d"));
            rangeButtons.Children.Add(RangeButton("Last 30 days", "30d"));
            var rangeSwitch = new Border
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(9),
                Padding = new Thickness(3),
                Child = rangeButtons,
            };
            // FindAppResource resolves the brush once, when the page is built. The border does not
            // pick up a later replacement of BgCardBrush or BorderBrush.
            rangeSwitch.SetValue(Border.BackgroundProperty, FindAppResource("BgCardBrush"));
            rangeSwitch.SetValue(Border.BorderBrushProperty, FindAppResource("BorderBrush"));
            root.Children.Add(rangeSwitch);

            // Loading placeholder
            var skeletons = new StackPanel { Spacing = 12 };
            // Fixed sizes shape the placeholder: a short line, a longer line, then a 90-high
            // block. A null width makes that block stretch across the card.
            skeletons.Children.Add(Skeleton(14, 340));
            skeletons.Children.Add(Skeleton(10, 520));
            skeletons.Children.Add(Skeleton(90, null));
            var loadingCard = Card(24, skeletons);
            // IsLoading and its negation "!IsLoading" drive two opposite bindings, so the
            // placeholder and the real content never show at the same time.
            loadingCard.Bind(Visual.IsVisibleProperty, new Binding("IsLoading"));
            root.Children.Add(loadingCard);

            var content = new StackPanel { Spacing = 16 };
            content.Bind(Visual.IsVisibleProperty, new Binding("!IsLoading"));
            root.Children.Add(content);

            // Headline
            var heroIcon = Icon(14, "TealBrightBrush", "IconRhythm");
            heroIcon.VerticalAlignment = VerticalAlignment.Center;
            var rangeLabel = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center };
            rangeLabel.Bind(TextBlock.TextProperty, new Binding("Eyebrow"));
            rangeLabel.Classes.Add("faint");
            rangeLabel.Classes.Add("mono");
            var heroTop = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            heroTop.Children.Add(heroIcon);
            heroTop.Children.Add(rangeLabel);

            var headline = new TextBlock
            {
                FontSize = 17,
                FontWeight = FontWeight.SemiBold,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 800,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            headline.Bind(TextBlock.TextProperty, new Binding("Insight"));
            headline.SetValue(TextBlock.ForegroundProperty, FindAppResource("TextBrush"));

            var summary = new TextBlock
            {
                FontSize = 12.5,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 800,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            summary.Bind(TextBlock.TextProperty, new Binding("InsightSub"));
            summary.Classes.Add("dim");

            var hero = new StackPanel { Spacing = 9 };
            hero.Children.Add(heroTop);
            hero.Children.Add(headline);
            hero.Children.Add(summary);
            content.Children.Add(Card(22, hero));

            // Key figures
            var kpis = Items("Kpis", ItemTemplate<RhythmKpi>(serviceProvider, PageTemplates.KpiCard));
            // The -6 horizontal margin lets the KPI items extend 6 pixels past the content edges
            // on both sides.
            kpis.Margin = new Thickness(-6, 0, -6, 0);
            kpis.ItemsPanel = PanelTemplate(serviceProvider, PageTemplates.KpiPanel);
            content.Children.Add(kpis);

            // Working rhythm heatmap
            var heatCaption = Caption(null);
            heatCaption.Bind(TextBlock.TextProperty, new Binding("HeatmapSubtitle"));
            // heatCaption is created without text because its Text is bound to HeatmapSubtitle
            // just above.
            var heatTitle = CardHeader("IconRhythm", "Working rhythm", heatCaption,
                "When you work: each square is a day-of-week × hour over the selected range. Brighter means more activity.");
            heatTitle.VerticalAlignment = VerticalAlignment.Center;

            var legend = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 5, VerticalAlignment = VerticalAlignment.Center };
            // The legend goes in column 1 of heatHeader's "*,Auto" grid, so it takes only its own
            // width and the title fills the rest.
            Grid.SetColumn(legend, 1);
            var less = Faint("Less", 10.5);
            less.VerticalAlignment = VerticalAlignment.Center;
            less.Margin = new Thickness(0, 0, 3, 0);
            legend.Children.Add(less);
            // The legend is a fixed five-step ramp of one teal brush at rising opacity. It is not
            // computed from the heatmap data.
            foreach (var opacity in new[] { 0.12, 0.32, 0.55, 0.8, 1.0 })
            {
                legend.Children.Add(Swatch(opacity));
            }
            var more = Faint("More", 10.5);
            more.VerticalAlignment = VerticalAlignment.Center;
            more.Margin = new Thickness(3, 0, 0, 0);
            legend.Children.Add(more);

            var heatHeader = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            heatHeader.Children.Add(heatTitle);
            heatHeader.Children.Add(legend);

            // Four equal columns each get one label at their left edge, so each quarter of the
            // width stands for 6 of the 24 hours: 12a, 6a, 12p, 6p.
            var hours = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*") };
            Grid.SetColumn(hours, 1);
            string[] hourLabels = { "12a", "6a", "12p", "6p" };
            for (var i = 0; i < hourLabels.Length; i++)
            {
                var hour = Faint(hourLabels[i], 10);
                Grid.SetColumn(hour, i);
                hours.Children.Add(hour);
            }
            // The first 34-pixel column stays empty, so the hour labels begin 34 pixels in, beside
            // the rows rendered by the HeatRow template.
            var hourAxis = new Grid { ColumnDefinitions = new ColumnDefinitions("34,*") };
            hourAxis.Children.Add(hours);

            var heat = new StackPanel { Spacing = 14 };
            heat.Children.Add(heatHeader);
            heat.Children.Add(hourAxis);
            heat.Children.Add(Items("HeatRows", ItemTemplate<HeatRow>(serviceProvider, PageTemplates.HeatRow)));
            content.Children.Add(Card(20, heat));

            // What you lean on
            var ranked = new Grid { ColumnDefinitions = new ColumnDefinitions("*,24,*,24,*") };
            ranked.Children.Add(RankedColumn(0, "Skills",
                "The skills Claude Code invoked most this period (your custom project skills and plugin skills).",
                "TopSkills", ItemTemplate<RankedItem>(serviceProvider, PageTemplates.RankedRow)));
            ranked.Children.Add(RankedColumn(2, "Subagents",
                "The sub-agents Claude Code spawned most this period (your custom agents and the built-in ones).",
                "TopSubagents", ItemTemplate<RankedItem>(serviceProvider, PageTemplates.RankedRow)));
            ranked.Children.Add(RankedColumn(4, "Rules",
                "The project rule and CLAUDE.md files loaded into context most often this period.",
                "TopRules", ItemTemplate<RankedItem>(serviceProvider, PageTemplates.RankedRow)));

            var leanOn = new StackPanel { Spacing = 16 };
            leanOn.Children.Add(CardHeader("IconLayers", "What you lean on", Caption("top 10 this period"), null));
            leanOn.Children.Add(ranked);
            content.Children.Add(Card(20, leanOn));

            // Tool mix and session shape
            var toolMix = new StackPanel { Spacing = 15 };
            toolMix.Children.Add(CardHeader("IconWork", "How you work", Caption("tool mix"),
                "Which tools you used most this period. MCP tools (like Serena) are grouped per server, not per command."));
            toolMix.Children.Add(Items("ToolMix", ItemTemplate<RhythmBar>(serviceProvider, PageTemplates.ToolMixRow)));
            var toolMixCard = Card(20, toolMix);
            Grid.SetColumn(toolMixCard, 0);

            var histogram = Items("Histogram", ItemTemplate<RhythmHistogramBar>(serviceProvider, PageTemplates.HistogramBar));
            // The fixed 110 height gives the histogram panel a set vertical space for its bars.
            histogram.Height = 110;
            histogram.ItemsPanel = PanelTemplate(serviceProvider, PageTemplates.HistogramPanel);

            // The end labels only mark the first and last histogram buckets; the bucket edges
            // themselves come from the Histogram items.
            var shortest = Faint("<5m", 10);
            Grid.SetColumn(shortest, 0);
            var duration = Faint("duration", 10);
            Grid.SetColumn(duration, 1);
            duration.HorizontalAlignment = HorizontalAlignment.Center;
            var longest = Faint("3h+", 10);
            Grid.SetColumn(longest, 2);
            longest.HorizontalAlignment = HorizontalAlignment.Right;
            // Two equal star columns on either side keep the Auto-sized "duration" label centred
            // whatever the widths of the end labels.
            var durationAxis = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,*") };
            durationAxis.Children.Add(shortest);
            durationAxis.Children.Add(duration);
            durationAxis.Children.Add(longest);

            var sessionNote = new TextBlock
            {
                FontSize = 11.5,
                TextWrapping = TextWrapping.Wrap,
                Text = "Short bursts dominate; the long sessions (amber) carry the heavy lifting.",
            };
            sessionNote.Classes.Add("dim");

            var sessionShape = new StackPanel { Spacing = 15 };
            sessionShape.Children.Add(CardHeader("IconClock", "Session shape", Caption("how long you go"),
                "How long your sessions run, end to end. Most are short bursts; the amber bars are the long ones."));
            sessionShape.Children.Add(histogram);
            sessionShape.Children.Add(durationAxis);
            sessionShape.Children.Add(sessionNote);
            var sessionCard = Card(20, sessionShape);
            Grid.SetColumn(sessionCard, 2);

            // This uses the same layout as the ranked grid: cards in columns 0 and 2 with a
            // 16-pixel gutter in column 1, matching the SetColumn calls on each card.
            var pair = new Grid { ColumnDefinitions = new ColumnDefinitions("*,16,*") };
            pair.Children.Add(toolMixCard);
            pair.Children.Add(sessionCard);
            content.Children.Add(pair);

            // Where it stalls
            var friction = new StackPanel { Spacing = 16 };
            friction.Children.Add(CardHeader("IconZap", "Where it stalls", Caption("this window vs your norm; the tick marks your baseline"),
                "Friction points this window vs your typical. The filled bar is now; the tick mark is your baseline."));
            friction.Children.Add(Items("Friction", ItemTemplate<FrictionRow>(serviceProvider, PageTemplates.FrictionRow)));
            content.Children.Add(Card(20, friction));
        }

        /// <summary>
        /// Returns null when there is no current Application. Callers then set a null brush or icon
        /// data without any error.
        /// </summary>
        private static object? FindAppResource(string key) => Application.Current?.FindResource(key);

        /// <summary>
        /// Wraps a PageTemplates builder as a data template that matches items of type T only. The
        /// item argument is ignored, so the control is built fresh for each item, and its bindings
        /// resolve against that item as DataContext. If the builder returns something other than a
        /// Control, the cast throws.
        /// </summary>
        private static IDataTemplate ItemTemplate<T>(IServiceProvider serviceProvider, Func<IServiceProvider, object> build)
            => new FuncDataTemplate<T>((_, _) => (Control)build(serviceProvider));

        /// <summary>
        /// Same wrapping for an ItemsPanel. A new panel is built each time the template is used,
        /// and a non-Panel result fails the cast.
        /// </summary>
        private static ITemplate<Panel?> PanelTemplate(IServiceProvider serviceProvider, Func<IServiceProvider, object> build)
            => new FuncTemplate<Panel?>(() => (Panel)build(serviceProvider));

        private static Button RangeButton(string label, string range)
        {
            var button = new Button { Content = label, CommandParameter = range };
            button.Classes.Add("range");
            // The "on" class is kept in sync with the converter result for SelectedRange against
            // this button's range. That result is the only thing that marks the active button.
            button.BindClass("on", new Binding("SelectedRange") { Converter = StringEqualsConverter.Instance, ConverterParameter = range }, null);
            button.Bind(Button.CommandProperty, new Binding("SelectRangeCommand"));
            return button;
        }

        private static Border Card(double padding, Control child)
        {
            // Only the padding varies per card. Background, border and corners come from whatever
            // styles target the "card" class.
            var card = new Border { Padding = new Thickness(padding), Child = child };
            card.Classes.Add("card");
            return card;
        }

        private static Border Skeleton(double height, double? width)
        {
            var skeleton = new Border { Height = height };
            skeleton.Classes.Add("skeleton");
            // With no width, the skeleton keeps the default stretch alignment and fills its
            // parent. With a width, it is pinned left so it reads as a line of text.
            if (width.HasValue)
            {
                skeleton.Width = width.Value;
                skeleton.HorizontalAlignment = HorizontalAlignment.Left;
            }
            return skeleton;
        }

        private static Border Swatch(double opacity)
        {
            // Each swatch is an 11×11 square whose Opacity, not its brush, sets the legend step.
            var swatch = new Border { Width = 11, Height = 11, CornerRadius = new CornerRadius(3), Opacity = opacity };
            swatch.SetValue(Border.BackgroundProperty, FindAppResource("TealBrightBrush"));
            return swatch;
        }

        /// <summary>
        /// Foreground and icon geometry are both resolved by key from application resources. An
        /// unknown key leaves them null.
        /// </summary>
        private static StrokeIcon Icon(double size, string brushKey, string iconKey)
        {
            var icon = new StrokeIcon { Width = size, Height = size };
            icon.SetValue(TemplatedControl.ForegroundProperty, FindAppResource(brushKey));
            icon.SetValue(StrokeIcon.DataProperty, FindAppResource(iconKey));
            return icon;
        }

        /// <summary>
        /// The tooltip text is attached directly to the icon, so hovering the small info glyph
        /// shows the explanation.
        /// </summary>
        private static StrokeIcon InfoIcon(double size, string tip)
        {
            var icon = Icon(size, "TextFaintBrush", "IconInfo");
            icon.VerticalAlignment = VerticalAlignment.Center;
            ToolTip.SetTip(icon, tip);
            return icon;
        }

        private static TextBlock Faint(string text, double fontSize)
        {
            var block = new TextBlock { Text = text, FontSize = fontSize };
            block.Classes.Add("faint");
            return block;
        }

        /// <summary>
        /// Text is set only when given. A null text leaves the caption free for the caller to bind,
        /// as the heatmap subtitle does.
        /// </summary>
        private static TextBlock Caption(string? text)
        {
            var caption = new TextBlock
            {
                FontSize = 11.5,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(2, 1, 0, 0),
            };
            if (text != null)
            {
                caption.Text = text;
            }
            caption.Classes.Add("faint");
            return caption;
        }

        /// <summary>
        /// The children are laid out in the order icon, title, caption, then an info icon only when
        /// a tip is supplied. Headers with a null tip, such as "What you lean on", show no info
        /// glyph.
        /// </summary>
        private static StackPanel CardHeader(string iconKey, string title, TextBlock caption, string? tip)
        {
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            header.Children.Add(Icon(15, "TextDimBrush", iconKey));
            var titleBlock = new TextBlock { Text = title };
            titleBlock.Classes.Add("card-title");
            header.Children.Add(titleBlock);
            header.Children.Add(caption);
            if (tip != null)
            {
                var info = InfoIcon(13, tip);
                info.Margin = new Thickness(2, 0, 0, 0);
                header.Children.Add(info);
            }
            return header;
        }

        private static ItemsControl Items(string itemsPath, IDataTemplate template)
        {
            var items = new ItemsControl { ItemTemplate = template };
            // The items path is resolved against the inherited DataContext, so itemsPath must name
            // a collection property on the page's view model.
            items.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
            return items;
        }

        private static StackPanel RankedColumn(int column, string title, string tip, string itemsPath, IDataTemplate template)
        {
            var titleBlock = new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeight.SemiBold };
            titleBlock.SetValue(TextBlock.ForegroundProperty, FindAppResource("TextBrush"));
            var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 7 };
            header.Children.Add(titleBlock);
            header.Children.Add(InfoIcon(12, tip));

            var empty = Faint("none this period", 11.5);
            // For example, "!TopSkills.Count" is true when Count is 0, so the "none this period"
            // text appears only for an empty list. The empty list control is still added below it.
            empty.Bind(Visual.IsVisibleProperty, new Binding("!" + itemsPath + ".Count"));

            var list = new StackPanel { Spacing = 11 };
            // The column is set on the returned outer stack because that stack is what the caller
            // adds to the ranked grid.
            Grid.SetColumn(list, column);
            list.Children.Add(header);
            list.Children.Add(empty);
            list.Children.Add(Items(itemsPath, template));
            return list;
        }
    }
}
