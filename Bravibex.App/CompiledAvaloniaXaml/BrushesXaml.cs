/*
 * Puts the theme's brushes into a resource dictionary. A key and builder table drives it, and each
 * builder runs against a compiled-XAML context whose root, intermediate root and only pushed
 * parent are that same dictionary. Because of that, a colour key a builder names is looked up
 * starting from this dictionary. App.Initialize calls this after AvaloniaXamlLoader.Load, so the
 * colour resources loaded there are already present when the brushes read them.
 */
using System;
using Avalonia.Controls;

namespace CompiledAvaloniaXaml
{
    public partial class BrushesXaml
    {
        /// <summary>
        /// Registers the theme's 43 brushes in <paramref name="resources"/>, which must already hold
        /// the <c>*Color</c> resources they read.
        /// </summary>
        public static void PopulateBrushes(IServiceProvider? serviceProvider, IResourceDictionary resources)
        {
            // The context answers the service requests a builder makes. App passes a null
            // serviceProvider, so nothing is looked up beyond this context and the static
            // provider. The URI sets the base that relative references resolve against.
            var context = new XamlIlContext.Context<IResourceDictionary>(serviceProvider, new object[] { XamlStaticProvider.Singleton }, "avares://Bravibex.App/Styles/Brushes.axaml");
            // The root and intermediate root are both set to the dictionary, so anything that asks
            // for the root object receives the dictionary being filled.
            context.RootObject = resources;
            context.IntermediateRoot = resources;
            // Pushing the dictionary makes it both the value target and the innermost entry of
            // Parents, which is where a lookup by a builder starts.
            context.PushParent(resources);
            // The brushes are built in table order. Assigning through the indexer means a key
            // listed twice keeps the brush built last.
            foreach (var (key, build) in Brushes)
                resources[key] = build(context);
            // Pops the parent the push above added, so the stack ends as empty as it began.
            context.PopParent();
            // Completes the name scope. The brushes register no names in it.
            context.AvaloniaNameScope.Complete();
        }

        /// <summary>
        /// Pairs each resource key with the builder that makes its brush. The key is written here,
        /// so renaming a builder leaves the resource name unchanged.
        /// </summary>
        private static readonly (string Key, Func<IServiceProvider, object> Build)[] Brushes =
        {
            ("BgBrush", BrushBuilders.BgBrush), ("BgElevBrush", BrushBuilders.BgElevBrush), ("BgCardBrush", BrushBuilders.BgCardBrush),
            ("BgCardHoverBrush", BrushBuilders.BgCardHoverBrush), ("BorderBrush", BrushBuilders.BorderBrush), ("BorderBrightBrush", BrushBuilders.BorderBrightBrush),
            ("TextBrush", BrushBuilders.TextBrush), ("TextDimBrush", BrushBuilders.TextDimBrush), ("TextFaintBrush", BrushBuilders.TextFaintBrush),
            ("TealBrush", BrushBuilders.TealBrush), ("TealBrightBrush", BrushBuilders.TealBrightBrush), ("AmberBrush", BrushBuilders.AmberBrush),
            ("RedBrush", BrushBuilders.RedBrush), ("BlueBrush", BrushBuilders.BlueBrush), ("VioletBrush", BrushBuilders.VioletBrush),
            ("RoseBrush", BrushBuilders.RoseBrush), ("AgentClaudeBrush", BrushBuilders.AgentClaudeBrush), ("AgentCodexBrush", BrushBuilders.AgentCodexBrush),
            ("AgentOtherBrush", BrushBuilders.AgentOtherBrush), ("ModelOpus1Brush", BrushBuilders.ModelOpus1Brush), ("ModelOpus2Brush", BrushBuilders.ModelOpus2Brush),
            ("ModelOpus3Brush", BrushBuilders.ModelOpus3Brush), ("ModelOpus4Brush", BrushBuilders.ModelOpus4Brush), ("ModelSonnet1Brush", BrushBuilders.ModelSonnet1Brush),
            ("ModelSonnet2Brush", BrushBuilders.ModelSonnet2Brush), ("ModelSonnet3Brush", BrushBuilders.ModelSonnet3Brush), ("ModelSonnet4Brush", BrushBuilders.ModelSonnet4Brush),
            ("ModelHaiku1Brush", BrushBuilders.ModelHaiku1Brush), ("ModelHaiku2Brush", BrushBuilders.ModelHaiku2Brush), ("ModelHaiku3Brush", BrushBuilders.ModelHaiku3Brush),
            ("ModelFrontier1Brush", BrushBuilders.ModelFrontier1Brush), ("ModelFrontier2Brush", BrushBuilders.ModelFrontier2Brush), ("ModelFrontier3Brush", BrushBuilders.ModelFrontier3Brush),
            ("ModelGpt1Brush", BrushBuilders.ModelGpt1Brush), ("ModelGpt2Brush", BrushBuilders.ModelGpt2Brush), ("ModelGpt3Brush", BrushBuilders.ModelGpt3Brush),
            ("ModelGpt4Brush", BrushBuilders.ModelGpt4Brush), ("KpiCardBrush", BrushBuilders.KpiCardBrush), ("TealDimBrush", BrushBuilders.TealDimBrush),
            ("TealGlowBrush", BrushBuilders.TealGlowBrush), ("AmberDimBrush", BrushBuilders.AmberDimBrush), ("RedDimBrush", BrushBuilders.RedDimBrush),
            ("BlueDimBrush", BrushBuilders.BlueDimBrush),
        };

        private partial class BrushBuilders
        {
            /// <summary>The surfaces, from the window background up to a hovered card.</summary>
            public static object BgBrush(IServiceProvider serviceProvider)
            {
                // Each builder hands its context to CreateSolidBrush together with one colour key.
                // The brush's key is that colour key with "Color" replaced by "Brush".
                return CreateSolidBrush(serviceProvider, "BgColor");
            }

            /// <summary>
            /// Reads BgElevColor, the next surface after the window background.
            /// </summary>
            public static object BgElevBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BgElevColor");
            }

            public static object BgCardBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BgCardColor");
            }

            /// <summary>
            /// The hover surface has its own colour key, so it can be set apart from BgCardColor.
            /// </summary>
            public static object BgCardHoverBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BgCardHoverColor");
            }

            /// <summary>
            /// The two border shades read BorderColor and BorderBrightColor.
            /// </summary>
            public static object BorderBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BorderColor");
            }

            public static object BorderBrightBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BorderBrightColor");
            }

            public static object TextBrush(IServiceProvider serviceProvider)
            {
                // Three text shades: body, dimmed and faint.
                return CreateSolidBrush(serviceProvider, "TextColor");
            }

            /// <summary>
            /// Reads TextDimColor, the middle of the three text shades.
            /// </summary>
            public static object TextDimBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "TextDimColor");
            }

            public static object TextFaintBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "TextFaintColor");
            }

            public static object TealBrush(IServiceProvider serviceProvider)
            {
                // The accents: teal, bright teal, amber and red.
                return CreateSolidBrush(serviceProvider, "TealColor");
            }

            /// <summary>
            /// Reads TealBrightColor, separate from TealColor.
            /// </summary>
            public static object TealBrightBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "TealBrightColor");
            }

            public static object AmberBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "AmberColor");
            }

            /// <summary>
            /// Reads RedColor, the last of the accents built here.
            /// </summary>
            public static object RedBrush(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "RedColor");
            }
        }
    }
}
