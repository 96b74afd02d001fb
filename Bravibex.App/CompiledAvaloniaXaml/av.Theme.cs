using System;
using Avalonia.Controls;

namespace CompiledAvaloniaXaml
{
    public partial class av
    {
        /// <summary>
        /// Registers the theme's 43 brushes in <paramref name="resources"/>, which must already hold
        /// the <c>*Color</c> resources they read.
        /// </summary>
        public static void PopulateBrushes(IServiceProvider? serviceProvider, IResourceDictionary resources)
        {
            var context = new XamlIlContext.Context<IResourceDictionary>(serviceProvider, new object[] { ax.Singleton }, "avares://Bravibex.App/Styles/Brushes.axaml");
            context.RootObject = resources;
            context.IntermediateRoot = resources;
            context.PushParent(resources);
            foreach (var (key, build) in Brushes)
                resources[key] = build(context);
            context.PopParent();
            context.AvaloniaNameScope.Complete();
        }

        private static readonly (string Key, Func<IServiceProvider, object> Build)[] Brushes =
        {
            ("BgBrush", XamlClosure_1.Build_1), ("BgElevBrush", XamlClosure_1.Build_2), ("BgCardBrush", XamlClosure_1.Build_3),
            ("BgCardHoverBrush", XamlClosure_1.Build_4), ("BorderBrush", XamlClosure_1.Build_5), ("BorderBrightBrush", XamlClosure_1.Build_6),
            ("TextBrush", XamlClosure_1.Build_7), ("TextDimBrush", XamlClosure_1.Build_8), ("TextFaintBrush", XamlClosure_1.Build_9),
            ("TealBrush", XamlClosure_1.Build_10), ("TealBrightBrush", XamlClosure_1.Build_11), ("AmberBrush", XamlClosure_1.Build_12),
            ("RedBrush", XamlClosure_1.Build_13), ("BlueBrush", XamlClosure_1.Build_14), ("VioletBrush", XamlClosure_1.Build_15),
            ("RoseBrush", XamlClosure_1.Build_16), ("AgentClaudeBrush", XamlClosure_1.Build_17), ("AgentCodexBrush", XamlClosure_1.Build_18),
            ("AgentOtherBrush", XamlClosure_1.Build_19), ("ModelOpus1Brush", XamlClosure_1.Build_20), ("ModelOpus2Brush", XamlClosure_1.Build_21),
            ("ModelOpus3Brush", XamlClosure_1.Build_22), ("ModelOpus4Brush", XamlClosure_1.Build_23), ("ModelSonnet1Brush", XamlClosure_1.Build_24),
            ("ModelSonnet2Brush", XamlClosure_1.Build_25), ("ModelSonnet3Brush", XamlClosure_1.Build_26), ("ModelSonnet4Brush", XamlClosure_1.Build_27),
            ("ModelHaiku1Brush", XamlClosure_1.Build_28), ("ModelHaiku2Brush", XamlClosure_1.Build_29), ("ModelHaiku3Brush", XamlClosure_1.Build_30),
            ("ModelFrontier1Brush", XamlClosure_1.Build_31), ("ModelFrontier2Brush", XamlClosure_1.Build_32), ("ModelFrontier3Brush", XamlClosure_1.Build_33),
            ("ModelGpt1Brush", XamlClosure_1.Build_34), ("ModelGpt2Brush", XamlClosure_1.Build_35), ("ModelGpt3Brush", XamlClosure_1.Build_36),
            ("ModelGpt4Brush", XamlClosure_1.Build_37), ("KpiCardBrush", XamlClosure_1.Build_38), ("TealDimBrush", XamlClosure_1.Build_39),
            ("TealGlowBrush", XamlClosure_1.Build_40), ("AmberDimBrush", XamlClosure_1.Build_41), ("RedDimBrush", XamlClosure_1.Build_42),
            ("BlueDimBrush", XamlClosure_1.Build_43),
        };

        private partial class XamlClosure_1
        {
            /// <summary>The surfaces, from the window background up to a hovered card.</summary>
            public static object Build_1(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BgColor");
            }

            public static object Build_2(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BgElevColor");
            }

            public static object Build_3(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BgCardColor");
            }

            public static object Build_4(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BgCardHoverColor");
            }

            public static object Build_5(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BorderColor");
            }

            public static object Build_6(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "BorderBrightColor");
            }

            public static object Build_7(IServiceProvider serviceProvider)
            {
                // Three text shades: body, dimmed and faint.
                return CreateSolidBrush(serviceProvider, "TextColor");
            }

            public static object Build_8(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "TextDimColor");
            }

            public static object Build_9(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "TextFaintColor");
            }

            public static object Build_10(IServiceProvider serviceProvider)
            {
                // The accents: teal, bright teal, amber and red.
                return CreateSolidBrush(serviceProvider, "TealColor");
            }

            public static object Build_11(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "TealBrightColor");
            }

            public static object Build_12(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "AmberColor");
            }

            public static object Build_13(IServiceProvider serviceProvider)
            {
                return CreateSolidBrush(serviceProvider, "RedColor");
            }
        }
    }
}
