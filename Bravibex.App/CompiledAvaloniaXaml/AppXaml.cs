/*
 * Builds the app's shared control styles in code. PopulateControls fills a Styles collection with
 * Avalonia Style objects, and each one pairs a selector (a control type plus style classes,
 * pseudo-classes, or child, descendant or template parts) with setters, animations or transitions.
 * One XamlIlContext is rooted at the collection and keeps a parent stack: BeginStyle pushes each
 * new Style and EndStyle pops it and appends it, so each style must be closed before the next one
 * begins. Setters hold either a fixed value or, through SetResource, a dynamic resource reference
 * resolved by key, so colours, fonts and radii follow the app's resources. Order matters because a
 * later matching style overrides an earlier one for the same property, which is why combined-class
 * variants are added after their base styles.
 */
using System;
using System.Globalization;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Styling;

namespace CompiledAvaloniaXaml {
    public partial class AppXaml {
        /// <summary>
        /// The context's root and intermediate root are both the target collection, and the
        /// collection is pushed as the bottom parent. That way every style, setter and resource
        /// lookup made below sits under it on the parent stack until the matching pop at the end.
        /// </summary>
        public static void PopulateControls(IServiceProvider serviceProvider, Styles styles) {
            // The static provider and the asset address are handed to the context along with the
            // caller's service provider, and dynamic resource extensions later read their ambient
            // state from this context.
            var context = new XamlIlContext.Context<Styles>(serviceProvider, new object[] { XamlStaticProvider.Singleton }, "avares://Bravibex.App/Styles/Controls.axaml");
            context.RootObject = styles;
            context.IntermediateRoot = styles;
            context.PushParent(styles);

            // The text styles below are opt-in by class, so a TextBlock gets these sizes and
            // weights only when its Classes include the named class.
            var style = BeginStyle(context, Of(typeof(TextBlock)).Class("h1"));
            style.Add(Set(TextBlock.FontSizeProperty, 19d));
            style.Add(Set(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            // Foreground is a dynamic resource reference, not a copied brush, so replacing the
            // TextBrush resource later updates every matching TextBlock.
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(TextBlock)).Class("sub"));
            style.Add(Set(TextBlock.FontSizeProperty, 12.5d));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextFaintBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(TextBlock)).Class("card-title"));
            style.Add(Set(TextBlock.FontSizeProperty, 13d));
            style.Add(Set(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(TextBlock)).Class("card-sub"));
            style.Add(Set(TextBlock.FontSizeProperty, 11.5d));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextFaintBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(TextBlock)).Class("nav-label"));
            style.Add(Set(TextBlock.FontSizeProperty, 10d));
            style.Add(Set(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextFaintBrush"));
            EndStyle(context, styles, style);

            // Both dim and faint set only the foreground, so they can be combined with a size
            // class such as card-sub or th on the same TextBlock.
            style = BeginStyle(context, Of(typeof(TextBlock)).Class("dim"));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextDimBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(TextBlock)).Class("faint"));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextFaintBrush"));
            EndStyle(context, styles, style);

            // Mono sets only the font family. Combined with another class, the size and colour
            // come from that other class.
            style = BeginStyle(context, Of(typeof(TextBlock)).Class("mono"));
            style.Add(SetResource(context, TextBlock.FontFamilyProperty, "MonoFontFamily"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(TextBlock)).Class("th"));
            style.Add(Set(TextBlock.FontSizeProperty, 11d));
            style.Add(Set(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextFaintBrush"));
            EndStyle(context, styles, style);

            // The skeleton placeholder fades opacity from 0.3 to 0.75 over 1100 ms. With Alternate
            // playback the next iteration runs back from 0.75 to 0.3, so one full pulse takes 2200
            // ms and never jumps.
            style = BeginStyle(context, Of(typeof(Border)).Class("skeleton"));
            var pulse = new Animation();
            pulse.Duration = TimeSpan.FromMilliseconds(1100);
            // The infinite count keeps the pulse running for as long as the Border carries the
            // skeleton class.
            pulse.IterationCount = IterationCount.Parse("INFINITE");
            pulse.PlaybackDirection = PlaybackDirection.Alternate;
            pulse.Easing = Easing.Parse("SineEaseInOut");
            pulse.Children.Add(Frame("0%", 0.3d));
            pulse.Children.Add(Frame("100%", 0.75d));
            style.Animations.Add(pulse);
            style.Add(SetResource(context, Border.BackgroundProperty, "BorderBrightBrush"));
            style.Add(Set(Border.CornerRadiusProperty, new CornerRadius(6d)));
            EndStyle(context, styles, style);

            // The live dot has no Alternate direction because its frames already start and end at
            // opacity 1. It dips to 0.3 at the 800 ms midpoint of each 1600 ms cycle and restarts
            // without a jump.
            style = BeginStyle(context, Of(typeof(Ellipse)).Class("live"));
            var blink = new Animation();
            blink.Duration = TimeSpan.FromMilliseconds(1600);
            blink.IterationCount = IterationCount.Parse("INFINITE");
            blink.Easing = Easing.Parse("SineEaseInOut");
            blink.Children.Add(Frame("0%", 1d));
            blink.Children.Add(Frame("50%", 0.3d));
            blink.Children.Add(Frame("100%", 1d));
            style.Animations.Add(blink);
            EndStyle(context, styles, style);

            // A card draws a 1-pixel border whose brush and radius come from resources. Its
            // transitions let the hover and focus styles below change the border colour smoothly.
            style = BeginStyle(context, Of(typeof(Border)).Class("card"));
            style.Add(SetResource(context, Border.BackgroundProperty, "BgCardBrush"));
            style.Add(SetResource(context, Border.BorderBrushProperty, "BorderBrush"));
            style.Add(Set(Border.BorderThicknessProperty, new Thickness(1d)));
            style.Add(SetResource(context, Border.CornerRadiusProperty, "CardRadius"));
            // Only BorderBrush is listed, so a change from the clickable-hover or focused style
            // fades over 200 ms, while any other property change on a card applies at once.
            var transitions = new Transitions();
            var borderFade = new BrushTransition();
            borderFade.Property = Border.BorderBrushProperty;
            borderFade.Duration = TimeSpan.FromMilliseconds(200);
            transitions.Add(borderFade);
            style.Add(Set(Animatable.TransitionsProperty, transitions));
            EndStyle(context, styles, style);

            // All three parts must match. A card without the clickable class keeps its normal
            // border under the pointer.
            style = BeginStyle(context, Of(typeof(Border)).Class("card").Class("clickable").Class(":pointerover"));
            style.Add(SetResource(context, Border.BorderBrushProperty, "BorderBrightBrush"));
            EndStyle(context, styles, style);

            // This style is added after the hover style, so a focused card that is also hovered
            // shows TealBrightBrush rather than BorderBrightBrush.
            style = BeginStyle(context, Of(typeof(Border)).Class("card").Class("focused"));
            style.Add(SetResource(context, Border.BorderBrushProperty, "TealBrightBrush"));
            EndStyle(context, styles, style);

            // Kpi repeats the card border settings with its own background and 18-pixel padding.
            // It does not get the card transitions, because those live only on the card style.
            style = BeginStyle(context, Of(typeof(Border)).Class("kpi"));
            style.Add(SetResource(context, Border.BackgroundProperty, "KpiCardBrush"));
            style.Add(SetResource(context, Border.BorderBrushProperty, "BorderBrush"));
            style.Add(Set(Border.BorderThicknessProperty, new Thickness(1d)));
            style.Add(SetResource(context, Border.CornerRadiusProperty, "CardRadius"));
            // The padding is set through Decorator's property because Border inherits Padding from
            // Decorator.
            style.Add(Set(Decorator.PaddingProperty, new Thickness(18d)));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(TextBlock)).Class("kpi-label"));
            style.Add(Set(TextBlock.FontSizeProperty, 11.5d));
            style.Add(Set(TextBlock.FontWeightProperty, FontWeight.Medium));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextDimBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(TextBlock)).Class("kpi-val"));
            style.Add(SetResource(context, TextBlock.FontFamilyProperty, "MonoFontFamily"));
            style.Add(Set(TextBlock.FontSizeProperty, 26d));
            style.Add(Set(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextBrush"));
            EndStyle(context, styles, style);

            // Kpi-delta sets only font and size. Its colour comes from the up or down variant
            // below, and without either it keeps whatever foreground it would otherwise get.
            style = BeginStyle(context, Of(typeof(TextBlock)).Class("kpi-delta"));
            style.Add(SetResource(context, TextBlock.FontFamilyProperty, "MonoFontFamily"));
            style.Add(Set(TextBlock.FontSizeProperty, 11.5d));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(TextBlock)).Class("kpi-delta").Class("up"));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TealBrightBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(TextBlock)).Class("kpi-delta").Class("down"));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "RedBrush"));
            EndStyle(context, styles, style);

            // A tag centres itself vertically so it lines up inside taller rows. Its colour comes
            // only from the teal, red, amber or idle variants.
            style = BeginStyle(context, Of(typeof(Border)).Class("tag"));
            style.Add(Set(Border.CornerRadiusProperty, new CornerRadius(5d)));
            style.Add(Set(Decorator.PaddingProperty, new Thickness(7d, 3d, 7d, 3d)));
            style.Add(Set(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center));
            EndStyle(context, styles, style);

            // Child matches only TextBlocks that are direct children of the tag Border. A
            // TextBlock nested deeper, for example inside a StackPanel, gets none of these
            // settings.
            style = BeginStyle(context, Of(typeof(Border)).Class("tag").Child().OfType(typeof(TextBlock)));
            style.Add(SetResource(context, TextBlock.FontFamilyProperty, "MonoFontFamily"));
            style.Add(Set(TextBlock.FontSizeProperty, 10d));
            style.Add(Set(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            EndStyle(context, styles, style);

            // Each colour variant comes as a pair: one style gives the Border its tinted
            // background and the next gives its direct TextBlock child the matching foreground.
            style = BeginStyle(context, Of(typeof(Border)).Class("tag").Class("teal"));
            style.Add(SetResource(context, Border.BackgroundProperty, "TealDimBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Border)).Class("tag").Class("teal").Child().OfType(typeof(TextBlock)));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TealBrightBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Border)).Class("tag").Class("red"));
            style.Add(SetResource(context, Border.BackgroundProperty, "RedDimBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Border)).Class("tag").Class("red").Child().OfType(typeof(TextBlock)));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "RedBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Border)).Class("tag").Class("amber"));
            style.Add(SetResource(context, Border.BackgroundProperty, "AmberDimBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Border)).Class("tag").Class("amber").Child().OfType(typeof(TextBlock)));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "AmberBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Border)).Class("tag").Class("idle"));
            style.Add(SetResource(context, Border.BackgroundProperty, "BgElevBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Border)).Class("tag").Class("idle").Child().OfType(typeof(TextBlock)));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextDimBrush"));
            EndStyle(context, styles, style);

            // The base button keeps a 1-pixel border with a transparent brush. A plain btn and a
            // btn.ghost, whose brush is visible, therefore measure the same, and switching
            // variants does not shift layout.
            style = BeginStyle(context, Of(typeof(Button)).Class("btn"));
            style.Add(Set(TemplatedControl.FontSizeProperty, 12.5d));
            style.Add(Set(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
            style.Add(Set(TemplatedControl.PaddingProperty, new Thickness(16d, 9d, 16d, 9d)));
            style.Add(Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(9d)));
            style.Add(Set(TemplatedControl.BorderThicknessProperty, new Thickness(1d)));
            style.Add(Set(TemplatedControl.BorderBrushProperty, Clear()));
            EndStyle(context, styles, style);

            // Sm comes after btn, so its smaller padding and font size override the base values on
            // a button that has both classes.
            style = BeginStyle(context, Of(typeof(Button)).Class("btn").Class("sm"));
            style.Add(Set(TemplatedControl.PaddingProperty, new Thickness(11d, 6d, 11d, 6d)));
            style.Add(Set(TemplatedControl.FontSizeProperty, 11.5d));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Button)).Class("btn").Class("primary"));
            style.Add(SetResource(context, TemplatedControl.BackgroundProperty, "TealBrush"));
            // This foreground is a fixed colour value rather than a resource key, so it does not
            // change when brush resources are replaced.
            style.Add(Set(TemplatedControl.ForegroundProperty, new ImmutableSolidColorBrush(0xFF04140Du)));
            EndStyle(context, styles, style);

            // The selector crosses into the button's control template and matches its
            // ContentPresenter. The hover colour lands on the presenter, while the button's own
            // Background stays TealBrush.
            style = BeginStyle(context, Of(typeof(Button)).Class("btn").Class("primary").Class(":pointerover").Template().OfType(typeof(ContentPresenter)));
            style.Add(SetResource(context, ContentPresenter.BackgroundProperty, "TealBrightBrush"));
            EndStyle(context, styles, style);

            // Ghost shows its border by giving a brush to the 1-pixel thickness already set by the
            // btn style.
            style = BeginStyle(context, Of(typeof(Button)).Class("btn").Class("ghost"));
            style.Add(SetResource(context, TemplatedControl.BackgroundProperty, "BgCardBrush"));
            style.Add(SetResource(context, TemplatedControl.ForegroundProperty, "TextBrush"));
            style.Add(SetResource(context, TemplatedControl.BorderBrushProperty, "BorderBrightBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Button)).Class("btn").Class("ghost").Class(":pointerover").Template().OfType(typeof(ContentPresenter)));
            style.Add(SetResource(context, ContentPresenter.BackgroundProperty, "BgCardHoverBrush"));
            EndStyle(context, styles, style);

            // Nav buttons stretch, and so does their content, which makes each one a full-width
            // row. The transparent background and border mean the whole row responds to the
            // pointer while nothing is drawn.
            style = BeginStyle(context, Of(typeof(Button)).Class("nav"));
            style.Add(Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            style.Add(Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            style.Add(Set(TemplatedControl.BackgroundProperty, Clear()));
            style.Add(Set(TemplatedControl.BorderThicknessProperty, new Thickness(1d)));
            style.Add(Set(TemplatedControl.BorderBrushProperty, Clear()));
            style.Add(Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(9d)));
            style.Add(Set(TemplatedControl.PaddingProperty, new Thickness(12d, 9d, 12d, 9d)));
            style.Add(SetResource(context, TemplatedControl.ForegroundProperty, "TextDimBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Button)).Class("nav").Class(":pointerover").Template().OfType(typeof(ContentPresenter)));
            style.Add(SetResource(context, ContentPresenter.BackgroundProperty, "BgCardBrush"));
            EndStyle(context, styles, style);

            // Active colours the text, and the next style tints the template's presenter. Because
            // that presenter style comes after the hover one, an active nav item keeps
            // TealDimBrush while hovered.
            style = BeginStyle(context, Of(typeof(Button)).Class("nav").Class("active"));
            style.Add(SetResource(context, TemplatedControl.ForegroundProperty, "TealBrightBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Button)).Class("nav").Class("active").Template().OfType(typeof(ContentPresenter)));
            style.Add(SetResource(context, ContentPresenter.BackgroundProperty, "TealDimBrush"));
            EndStyle(context, styles, style);

            // Plain removes the button chrome: zero border and padding let the content fill the
            // button. Clear keeps the background transparent rather than null, so the whole area
            // stays clickable.
            style = BeginStyle(context, Of(typeof(Button)).Class("plain"));
            style.Add(Set(TemplatedControl.BackgroundProperty, Clear()));
            style.Add(Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d)));
            style.Add(Set(TemplatedControl.PaddingProperty, new Thickness(0d)));
            style.Add(Set(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch));
            style.Add(Set(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
            style.Add(Set(ContentControl.VerticalContentAlignmentProperty, VerticalAlignment.Stretch));
            EndStyle(context, styles, style);

            // The presenter background is cleared for the normal, hover and pressed states in
            // turn, so no highlight shows on a plain button in any of those states.
            style = BeginStyle(context, Of(typeof(Button)).Class("plain").Template().OfType(typeof(ContentPresenter)));
            style.Add(Set(ContentPresenter.BackgroundProperty, Clear()));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Button)).Class("plain").Class(":pointerover").Template().OfType(typeof(ContentPresenter)));
            style.Add(Set(ContentPresenter.BackgroundProperty, Clear()));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Button)).Class("plain").Class(":pressed").Template().OfType(typeof(ContentPresenter)));
            style.Add(Set(ContentPresenter.BackgroundProperty, Clear()));
            EndStyle(context, styles, style);

            // Range buttons start with no visible background. The on class supplies teal text, and
            // the presenter style after it supplies a teal tint.
            style = BeginStyle(context, Of(typeof(Button)).Class("range"));
            style.Add(Set(TemplatedControl.BackgroundProperty, Clear()));
            style.Add(Set(TemplatedControl.BorderThicknessProperty, new Thickness(0d)));
            style.Add(Set(TemplatedControl.CornerRadiusProperty, new CornerRadius(6d)));
            style.Add(Set(TemplatedControl.PaddingProperty, new Thickness(11d, 5d, 11d, 5d)));
            style.Add(Set(TemplatedControl.FontSizeProperty, 12d));
            style.Add(Set(TemplatedControl.FontWeightProperty, FontWeight.Medium));
            style.Add(SetResource(context, TemplatedControl.ForegroundProperty, "TextDimBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Button)).Class("range").Class("on"));
            style.Add(SetResource(context, TemplatedControl.ForegroundProperty, "TealBrightBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(Button)).Class("range").Class("on").Template().OfType(typeof(ContentPresenter)));
            style.Add(SetResource(context, ContentPresenter.BackgroundProperty, "TealDimBrush"));
            EndStyle(context, styles, style);

            // Section-label and stat-label share size and colour and differ only in weight,
            // SemiBold versus Medium.
            style = BeginStyle(context, Of(typeof(TextBlock)).Class("section-label"));
            style.Add(Set(TextBlock.FontSizeProperty, 10d));
            style.Add(Set(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextFaintBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(TextBlock)).Class("stat-label"));
            style.Add(Set(TextBlock.FontSizeProperty, 10d));
            style.Add(Set(TextBlock.FontWeightProperty, FontWeight.Medium));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextFaintBrush"));
            EndStyle(context, styles, style);

            style = BeginStyle(context, Of(typeof(TextBlock)).Class("stat-val"));
            style.Add(SetResource(context, TextBlock.FontFamilyProperty, "MonoFontFamily"));
            style.Add(Set(TextBlock.FontSizeProperty, 15d));
            style.Add(Set(TextBlock.FontWeightProperty, FontWeight.SemiBold));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextBrush"));
            EndStyle(context, styles, style);

            // A chip is a small bordered box on the elevated background, with 9-pixel sides and
            // 5-pixel top and bottom padding.
            style = BeginStyle(context, Of(typeof(Border)).Class("chip"));
            style.Add(SetResource(context, Border.BackgroundProperty, "BgElevBrush"));
            style.Add(SetResource(context, Border.BorderBrushProperty, "BorderBrush"));
            style.Add(Set(Border.BorderThicknessProperty, new Thickness(1d)));
            style.Add(Set(Border.CornerRadiusProperty, new CornerRadius(7d)));
            style.Add(Set(Decorator.PaddingProperty, new Thickness(9d, 5d, 9d, 5d)));
            EndStyle(context, styles, style);

            // Descendant matches TextBlocks at any depth inside a chip, unlike the tag styles,
            // which reach only direct children.
            style = BeginStyle(context, Of(typeof(Border)).Class("chip").Descendant().OfType(typeof(TextBlock)));
            style.Add(Set(TextBlock.FontSizeProperty, 11d));
            style.Add(SetResource(context, TextBlock.ForegroundProperty, "TextDimBrush"));
            EndStyle(context, styles, style);

            // Pops the collection pushed at the start, leaving the parent stack as it was before
            // the call. The name scope is completed only after every style has been added.
            context.PopParent();
            context.AvaloniaNameScope.Complete();
        }

        /// <summary>
        /// Starts a selector chain with no previous selector. OfType matches controls of exactly
        /// the given type, not subclasses of it.
        /// </summary>
        private static Selector Of(Type type) {
            return Selectors.OfType(null, type);
        }

        /// <summary>
        /// The new style is pushed as the current parent before its selector is set. It stays on
        /// the stack until EndStyle, so every SetResource call for its setters runs with this style
        /// as the enclosing parent.
        /// </summary>
        private static Style BeginStyle(XamlIlContext.Context<Styles> context, Selector selector) {
            var style = new Style();
            context.PushParent(style);
            style.Selector = selector;
            return style;
        }

        /// <summary>
        /// Pops before adding. Each call must pair with one BeginStyle, and the order of these
        /// calls fixes the order of the styles and therefore which one wins when several match.
        /// </summary>
        private static void EndStyle(XamlIlContext.Context<Styles> context, Styles styles, Style style) {
            context.PopParent();
            styles.Add(style);
        }

        /// <summary>
        /// Stores a fixed value. The same value object is the one the setter applies to every
        /// control the style matches.
        /// </summary>
        private static Setter Set(AvaloniaProperty property, object value) {
            var setter = new Setter();
            setter.Property = property;
            setter.Value = value;
            return setter;
        }

        /// <summary>
        /// The setter is pushed as the current parent and the target property is set to
        /// Setter.Value before ProvideValue runs, so the dynamic resource extension sees that it is
        /// filling a setter value. The resource is resolved against the key when the style is
        /// applied, not here.
        /// </summary>
        private static Setter SetResource(XamlIlContext.Context<Styles> context, AvaloniaProperty property, string key) {
            var setter = new Setter();
            context.PushParent(setter);
            setter.Property = property;
            var resource = new DynamicResourceExtension(key);
            context.ProvideTargetProperty = XamlIlHelpers.SetterValueProperty();
            setter.Value = resource.ProvideValue(context);
            // The target property is reset and the setter popped, so the next provider call does
            // not see this setter as its target and the style is again the top parent.
            context.ProvideTargetProperty = null;
            context.PopParent();
            return setter;
        }

        /// <summary>
        /// Transparent, so the brush is fully see-through. It is
        /// not null. In Avalonia a transparent background still takes pointer hits and a null one
        /// does not, so buttons cleared this way stay clickable across their whole area.
        /// </summary>
        private static ImmutableSolidColorBrush Clear() {
            return new ImmutableSolidColorBrush(Colors.Transparent);
        }

        /// <summary>
        /// The cue is parsed with the invariant culture, so text like "50%" reads the same on every
        /// system locale. Each frame sets only Opacity; for example, Frame("50%", 0.3) in a 1600 ms
        /// animation gives opacity 0.3 at 800 ms.
        /// </summary>
        private static KeyFrame Frame(string cue, double opacity) {
            var frame = new KeyFrame();
            frame.Cue = Cue.Parse(cue, CultureInfo.InvariantCulture);
            frame.Setters.Add(Set(Visual.OpacityProperty, opacity));
            return frame;
        }
    }
}
