using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Bravibex.App.ViewModels;
using Bravibex.App.Views;
using Bravibex.Domain;
using Bravibex.Infrastructure.Archiving;
using Bravibex.Infrastructure.Cost;
using Bravibex.Infrastructure.Pulse;
using Bravibex.Infrastructure.Rhythm;
using CompiledAvaloniaXaml;
using Microsoft.Extensions.DependencyInjection;

namespace Bravibex.App;

public partial class App : Application
{
    /// <summary>Loads the theme: the Fluent theme (dark), the colours and icons, then the brushes and the control styles.</summary>
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        BrushesXaml.PopulateBrushes(null, Resources);
        var controls = new Styles();
        AppXaml.PopulateControls(null!, controls);
        Styles.Add(controls);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var services = ComposeServices();
            desktop.MainWindow = new MainWindow { DataContext = services.GetRequiredService<MainWindowViewModel>() };
            desktop.Exit += (_, _) => services.Dispose();
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// The app's composition: logging, the archive and its sweep (started in the background), each
    /// agent's cost, pulse and rhythm sources, and the view models. The agents' folders come from
    /// their own settings, <c>CLAUDE_CONFIG_DIR</c> and <c>CODEX_HOME</c>.
    /// </summary>
    public static ServiceProvider ComposeServices()
    {
        var services = new ServiceCollection();
        services.AddLogging();
        services.AddSingleton<ArchiveSweepProgress>();
        services.AddSingleton(sp => new SessionArchive(sp.GetRequiredService<ArchiveSweepProgress>()));
        foreach (var source in new[] { AgentSource.ClaudeCode, AgentSource.Codex })
        {
            services.AddSingleton<ICostSource>(sp => new ArchiveCostSource(sp.GetRequiredService<SessionArchive>(), source));
            services.AddSingleton<IPulseSource>(_ => new AgentPulseSource(source));
            services.AddSingleton<ISessionSignalsSource>(sp => new ArchiveSignalsSource(sp.GetRequiredService<SessionArchive>(), source));
        }
        services.AddSingleton<CostsViewModel>();
        services.AddSingleton<PulseViewModel>();
        services.AddSingleton<RhythmViewModel>();
        services.AddSingleton<MainWindowViewModel>();

        var provider = services.BuildServiceProvider();
        // The sweep's failures end it too: the progress completes either way, and the pages read what is archived.
        _ = provider.GetRequiredService<SessionArchive>().RunInitialSweepAsync();
        return provider;
    }
}
