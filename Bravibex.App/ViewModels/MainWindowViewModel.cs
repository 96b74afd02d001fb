using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Bravibex.Infrastructure.Archiving;

namespace Bravibex.App.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase
{
    /// Ticks between message rotations; at TickInterval each line stays on screen
    /// about five seconds.
    private const int RotationTicks = 20;

    /// Launch overlay timing: tick every 250 ms; stay up at least MinimumTicks ticks
    /// so it never flashes; hide once the sweep has finished and the first
    /// landing-page load has landed too.
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(250);
    private const int MinimumTicks = 3;

    /// Status line for any sweep phase without its own set.
    private static readonly string[] PreparingMessages = new[] { "Preparing your workspace…" };

    /// Status lines for the session-analysis phase; rotate so a slower pass never
    /// looks frozen.
    private static readonly string[] AnalysingMessages = new[]
    {
        "Crunching your numbers…",
        "Pricing your sessions…",
        "Building your cost picture…",
    };

    /// Rotating lines for the tool-specific sweep phases; each set names the tool
    /// whose history is being read.
    private static readonly string[] ClaudeMessages =
    {
        "Syncing Claude Code sessions…",
        "Gathering your Claude Code history…",
        "Reading Claude Code transcripts…",
    };

    private static readonly string[] CodexMessages =
    {
        "Syncing Codex sessions…",
        "Gathering your Codex history…",
        "Reading Codex rollouts…",
    };

    private readonly Dictionary<string, PageViewModelBase> _pages;
    private readonly IReadOnlyList<NavLink> _links;
    private readonly ArchiveSweepProgress _sweepProgress;
    private readonly PageViewModelBase _landingPage;
    private readonly ILogger<MainWindowViewModel> _logger;

    [ObservableProperty] private PageViewModelBase _currentPage;
    [ObservableProperty] private bool _isStartupOverlayVisible;
    [ObservableProperty] private string _startupStatusText = "";

    public MainWindowViewModel(
        CostsViewModel costs,
        PulseViewModel pulse,
        RhythmViewModel rhythm,
        ArchiveSweepProgress sweepProgress,
        ILogger<MainWindowViewModel> logger)
    {
        ArgumentNullException.ThrowIfNull(costs);
        ArgumentNullException.ThrowIfNull(pulse);
        ArgumentNullException.ThrowIfNull(rhythm);
        ArgumentNullException.ThrowIfNull(sweepProgress);
        ArgumentNullException.ThrowIfNull(logger);

        _sweepProgress = sweepProgress;
        _logger = logger;

        var settings = new SettingsViewModel();
        var insights = new InsightsViewModel();
        _pages = new Dictionary<string, PageViewModelBase>(StringComparer.Ordinal)
        {
            [costs.NavKey] = costs,
            [pulse.NavKey] = pulse,
            [rhythm.NavKey] = rhythm,
            [settings.NavKey] = settings,
            [insights.NavKey] = insights,
        };

        NavEntries =
        [
            new NavLink("costs", "Costs", "IconCoins", NavigateCommand),
            new NavLink("pulse", "Pulse", "IconPulse", NavigateCommand),
            new NavLink("rhythm", "Rhythm", "IconRhythm", NavigateCommand),
        ];
        // Only the NavLink entries get their IsActive flag updated by Navigate; any other entry
        // type in NavEntries is skipped here.
        _links = NavEntries.OfType<NavLink>().ToArray();

        _landingPage = costs;
        // Must follow NavEntries and _links, because Navigate sets IsActive on the links and would
        // find none otherwise.
        Navigate("costs");
        StartStartupOverlay();
    }

    public IReadOnlyList<object> NavEntries { get; }

    [RelayCommand]
    private void Navigate(string key)
    {
        // An unknown key, or the page already showing, returns before any deactivate or activate
        // hook runs, so navigating to the current page never fires OnActivated twice.
        if (!_pages.TryGetValue(key, out var page) || ReferenceEquals(page, CurrentPage)) return;
        // Null only on the first call from the constructor, when no page has been shown yet.
        CurrentPage?.OnDeactivated();
        CurrentPage = page;
        page.OnActivated();
        // Exactly one link ends up active; a page such as settings that has no link leaves every
        // link inactive.
        foreach (var link in _links)
            link.IsActive = string.Equals(link.Key, key, StringComparison.Ordinal);
    }

    [RelayCommand]
    private void BackToInsights() => Navigate("insights");

    [LoggerMessage(Level = LogLevel.Error, Message = "Startup overlay failed")]
    private partial void LogStartupOverlayFailed(Exception ex);

    private void StartStartupOverlay()
    {
        IsStartupOverlayVisible = true;
        StartupStatusText = MessagesFor(_sweepProgress.CurrentPhase)[0];
        // Fire-and-forget: the loop catches and logs its own failures and always hides the overlay
        // in finally, so nothing awaits this task.
        _ = RunStartupOverlayAsync();
    }

    private async Task RunStartupOverlayAsync()
    {
        try
        {
            // Both tasks are read once up front; the loop only polls IsCompleted on them, so a
            // failed task also counts as finished.
            var sweepCompleted = _sweepProgress.InitialSweepCompleted;
            var landingLoaded = _landingPage.FirstLoadCompleted;
            var phase = _sweepProgress.CurrentPhase;
            var index = 0;
            var ticksInPhase = 0;
            var ticks = 0;

            using var timer = new PeriodicTimer(TickInterval);
            while (await timer.WaitForNextTickAsync())
            {
                ticks++;
                // Checked before the status text changes, so the last tick never swaps the line
                // just before hiding; with 250 ms ticks the overlay stays at least 750 ms.
                if (ticks >= MinimumTicks && sweepCompleted.IsCompleted && landingLoaded.IsCompleted)
                    break;

                // Phase changes reset the rotation and swap to the matching
                // phase's own set; within a phase, rotate once per RotationTicks
                // so a slower phase never sits frozen on a single line.
                var currentPhase = _sweepProgress.CurrentPhase;
                if (currentPhase != phase)
                {
                    phase = currentPhase;
                    index = 0;
                    ticksInPhase = 0;
                    StartupStatusText = MessagesFor(phase)[0];
                }
                else if (++ticksInPhase >= RotationTicks)
                {
                    ticksInPhase = 0;
                    var messages = MessagesFor(phase);
                    // Pre-increment skips index 0, which is already showing; the modulo wraps, for
                    // example index 3 on a three-line set shows line 0 again.
                    StartupStatusText = messages[++index % messages.Length];
                }
            }
        }
        catch (Exception ex)
        {
            LogStartupOverlayFailed(ex);
        }
        finally
        {
            // Runs on success, on failure and if the loop ends early, so the overlay can never
            // stay stuck on screen.
            IsStartupOverlayVisible = false;
        }
    }

    // Tool-specific sweep phases name the tool; session analysis gets the
    // crunching lines; anything else shows the generic preparing line.
    private static string[] MessagesFor(ArchiveSweepPhase phase) => phase switch
    {
        ArchiveSweepPhase.ClaudeWalk => ClaudeMessages,
        ArchiveSweepPhase.CodexWalk => CodexMessages,
        ArchiveSweepPhase.AnalyzeSessions => AnalysingMessages,
        _ => PreparingMessages,
    };
}
