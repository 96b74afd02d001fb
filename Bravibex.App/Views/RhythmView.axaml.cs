using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Markup.Xaml;
using Bravibex.App.ViewModels;
using CompiledAvaloniaXaml;

namespace Bravibex.App.Views;

public partial class RhythmView : UserControl
{
    public RhythmView()
    {
        // Loads the layout; named controls are unset until this runs.
        InitializeComponent();
        // The page is built in code; its item templates are this view's resources, reached as the
        // root object of the context handed to the builders.
        var context = new XamlIlContext.Context<RhythmView>(null, new object[] { XamlStaticProvider.Singleton }, "avares://Bravibex.App/Views/RhythmView.axaml");
        context.RootObject = this;
        context.IntermediateRoot = this;
        Populate(context, this);
    }

    /// <summary>The builders of the page's item templates and panels, each from this view's resources.</summary>
    private static class PageTemplates
    {
        private static RhythmView ViewOf(IServiceProvider serviceProvider) =>
            (RhythmView)((IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!).RootObject;

        private static object Template(IServiceProvider serviceProvider, string key) =>
            ((IDataTemplate)ViewOf(serviceProvider).Resources[key]!).Build(null)!;

        /// <summary>The KPI panel: four columns.</summary>
        public static object KpiPanel(IServiceProvider serviceProvider) =>
            ((ITemplate<Panel?>)ViewOf(serviceProvider).Resources["KpiPanelTemplate"]!).Build()!;

        public static object KpiCard(IServiceProvider serviceProvider) => Template(serviceProvider, "KpiCardTemplate");

        public static object HeatRow(IServiceProvider serviceProvider) => Template(serviceProvider, "HeatRowTemplate");

        public static object RankedRow(IServiceProvider serviceProvider) => Template(serviceProvider, "RankedRowTemplate");

        public static object ToolMixRow(IServiceProvider serviceProvider) => Template(serviceProvider, "ToolMixRowTemplate");

        /// <summary>The histogram panel: the bars side by side in one row.</summary>
        public static object HistogramPanel(IServiceProvider serviceProvider) => new Avalonia.Controls.Primitives.UniformGrid { Rows = 1 };

        public static object HistogramBar(IServiceProvider serviceProvider) => Template(serviceProvider, "BarTemplate");

        public static object FrictionRow(IServiceProvider serviceProvider) => Template(serviceProvider, "FrictionRowTemplate");
    }
}
