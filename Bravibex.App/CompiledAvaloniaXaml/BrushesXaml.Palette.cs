/*
 * Builds Avalonia brushes on demand from theme colour resources that are looked up by key through
 * the XAML service provider. Each public builder takes the IServiceProvider it is given and passes
 * it, with a colour key, to one of two private helpers. Those helpers call ResolveResource, which
 * runs a StaticResourceExtension against that same provider, so the key is found in whatever
 * resource scope the caller's provider exposes. Solid brushes get the resolved colour on the brush
 * itself, and the single gradient brush gets one colour per stop. Every call builds and returns a
 * new brush object, so no brush instance is shared between callers.
 */
using System;
using Avalonia;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace CompiledAvaloniaXaml
{
    public partial class BrushesXaml
    {
        private partial class BrushBuilders
        {
            /// <summary>
            /// Each builder here returns a new brush made from one named theme colour. Renaming a
            /// colour key here without renaming the resource breaks that brush's lookup.
            /// </summary>
            public static object BlueBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BlueColor");
            }

            public static object VioletBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "VioletColor");
            }

            public static object RoseBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "RoseColor");
            }

            /// <summary>
            /// The agent brushes follow the same one-key-per-brush pattern as the rest, so each
            /// needs its own matching Color resource to resolve.
            /// </summary>
            public static object AgentClaudeBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "AgentClaudeColor");
            }

            public static object AgentCodexBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "AgentCodexColor");
            }

            public static object AgentOtherBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "AgentOtherColor");
            }

            /// <summary>
            /// Model keys are numbered within each family: Opus, Sonnet and Gpt go from 1 to 4,
            /// while Haiku and Frontier go from 1 to 3. Adding a shade takes both a new builder
            /// here and a resource with the matching key.
            /// </summary>
            public static object ModelOpus1Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelOpus1Color");
            }

            public static object ModelOpus2Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelOpus2Color");
            }

            public static object ModelOpus3Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelOpus3Color");
            }

            public static object ModelOpus4Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelOpus4Color");
            }

            public static object ModelSonnet1Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelSonnet1Color");
            }

            public static object ModelSonnet2Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelSonnet2Color");
            }

            public static object ModelSonnet3Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelSonnet3Color");
            }

            public static object ModelSonnet4Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelSonnet4Color");
            }

            public static object ModelHaiku1Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelHaiku1Color");
            }

            public static object ModelHaiku2Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelHaiku2Color");
            }

            public static object ModelHaiku3Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelHaiku3Color");
            }

            public static object ModelFrontier1Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelFrontier1Color");
            }

            public static object ModelFrontier2Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelFrontier2Color");
            }

            public static object ModelFrontier3Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelFrontier3Color");
            }

            public static object ModelGpt1Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelGpt1Color");
            }

            public static object ModelGpt2Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelGpt2Color");
            }

            public static object ModelGpt3Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelGpt3Color");
            }

            public static object ModelGpt4Brush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "ModelGpt4Color");
            }

            public static object KpiCardBrush(IServiceProvider serviceProvider)
            {
                // Relative points are fractions of the painted element's bounds. From (0,0) to
                // (1,1) therefore always runs corner to corner, top-left to bottom-right, whatever
                // the card's size.
                var brush = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0d, 0d, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1d, 1d, RelativeUnit.Relative)
                };
                // The stop at offset 0 pins the teal-tinted colour to the top-left corner, where
                // the gradient starts.
                brush.GradientStops.Add(CreateGradientStop(serviceProvider, "BgCardTealColor", 0d));
                // With this stop at 0.62, the blend from teal to the plain card colour ends 62% of
                // the way along the diagonal. Past that point the pad spread that Avalonia uses by
                // default fills the rest with BgCardColor. On a 100×100 card, the fade ends near
                // (62,62).
                brush.GradientStops.Add(CreateGradientStop(serviceProvider, "BgCardColor", 0.62d));
                return brush;
            }

            /// <summary>
            /// The Dim and Glow brushes are plain solid brushes, so any transparency they show
            /// comes only from their colour resources.
            /// </summary>
            public static object TealDimBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "TealDimColor");
            }

            public static object TealGlowBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "TealGlowColor");
            }

            public static object AmberDimBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "AmberDimColor");
            }

            public static object RedDimBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "RedDimColor");
            }

            public static object BlueDimBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BlueDimColor");
            }

            /// <summary>
            /// The public builders return this brush as object. This helper keeps the concrete type
            /// so the colour can be set through ColorProperty.
            /// </summary>
            private static SolidColorBrush CreateSolidBrush(IServiceProvider serviceProvider, string colorKey)
            {
                var brush = new SolidColorBrush();
                // ResolveResource returns object, so the colour is applied through the Avalonia
                // property system. The typed Color setter would need a cast to take it.
                brush.SetValue(SolidColorBrush.ColorProperty, ResolveResource(serviceProvider, colorKey));
                return brush;
            }

            private static GradientStop CreateGradientStop(IServiceProvider serviceProvider, string colorKey, double offset)
            {
                var stop = new GradientStop();
                // The stop colour is resolved the same way as a solid brush's colour. A gradient
                // therefore depends on both of its keys being present.
                stop.SetValue(GradientStop.ColorProperty, ResolveResource(serviceProvider, colorKey));
                // Offset is a fraction along the gradient axis from StartPoint to EndPoint, where
                // 0 is the start and 1 is the end.
                stop.Offset = offset;
                return stop;
            }

            private static object ResolveResource(IServiceProvider serviceProvider, string resourceKey)
            {
                // A static resource lookup happens once, when the builder runs. A resource changed
                // after that point is not picked up by a brush that was already built.
                return new StaticResourceExtension(resourceKey).ProvideValue(serviceProvider);
            }
        }
    }
}
