/*
 * Runs the whole app headless over session files each test writes first through AgentFiles. The
 * assembly attribute makes BuildAvaloniaApp the test application. Compose points the agents' and
 * archive's environment variables at the test's folders and builds the service provider, and Open
 * shows MainWindow over its view model. Until polls a condition while pumping the UI dispatcher,
 * Click presses and releases the mouse at a control's centre, and Texts gathers the visible text
 * the assertions match.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Bravibex.App;
using Bravibex.App.Controls;
using Bravibex.App.ViewModels;
using Bravibex.App.Views;
using Microsoft.Extensions.DependencyInjection;
using static Bravibex.Tests.AgentFiles;

[assembly: AvaloniaTestApplication(typeof(Bravibex.Tests.AppTests))]

namespace Bravibex.Tests;

/// <summary>
/// The app composed as it starts, over session files the test writes, its window opened headless.
/// One class, so the tests that point the agents' settings at their own folders never run at once.
/// </summary>
public sealed class AppTests : IDisposable
{
    readonly AgentFiles _files = new();
    /// <summary>
    /// Set only once Compose runs, so a test that never composes leaves it null.
    /// </summary>
    ServiceProvider? _services;

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public void Dispose()
    {
        // The provider is disposed before the folders it was pointed at are deleted.
        _services?.Dispose();
        _files.Dispose();
    }

    MainWindowViewModel Compose()
    {
        // The variables are process-wide and stay set after the test. They are set before
        // ComposeServices runs, and XDG_DATA_HOME points at the archive folder.
        Environment.SetEnvironmentVariable("CLAUDE_CONFIG_DIR", _files.ClaudeRoot);
        Environment.SetEnvironmentVariable("CODEX_HOME", _files.CodexRoot);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _files.ArchiveRoot);
        _services = App.App.ComposeServices();
        return _services.GetRequiredService<MainWindowViewModel>();
    }

    MainWindow Open()
    {
        var window = new MainWindow { DataContext = Compose() };
        window.Show();
        return window;
    }

    /// <summary>
    /// Each pass runs queued UI jobs and waits 25 ms, and throws TimeoutException once the deadline
    /// passes. The last RunJobs also handles work queued by the pass that met the condition, before
    /// the caller asserts.
    /// </summary>
    static async Task Until(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException();
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(25);
        }
        Dispatcher.UIThread.RunJobs();
    }

    static void Click(Window window, Control control)
    {
        // The centre in the control's own space, e.g. (50, 20) for a 100 by 40 button, moved into
        // window coordinates. The press and release both land there, followed by a run of the
        // queued UI jobs.
        var point = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(point, MouseButton.Left);
        window.MouseUp(point, MouseButton.Left);
        Dispatcher.UIThread.RunJobs();
    }

    static IEnumerable<string> Texts(Visual root) =>
        root.GetVisualDescendants().OfType<TextBlock>().Where(t => t.IsEffectivelyVisible).Select(t => t.Text ?? string.Empty);

    /// <summary>
    /// First throws when no button has both the nav class and a visible text block with that text.
    /// </summary>
    static Button NavButton(Window window, string text) =>
        window.GetVisualDescendants().OfType<Button>().First(b => b.Classes.Contains("nav") && Texts(b).Contains(text));

    /// <summary>
    /// The prompt is at `at` and the response one minute later, with no input tokens and message id
    /// "m-" plus the session id.
    /// </summary>
    void WriteClaudeSession(string id, DateTimeOffset at, string model, long output, string project = "web-shop") =>
        _files.Append(_files.ClaudePath(id, project), Prompt(id, at, "Go", project), Response(id, at.AddMinutes(1), "m-" + id, model, 0, output));

    [AvaloniaFact]
    public async Task The_app_starts_the_overlay_hides_and_the_nav_links_switch_pages()
    {
        WriteClaudeSession("s1", Noon(1), "claude-opus-4-6", 1_000);
        var window = Open();
        var shell = (MainWindowViewModel)window.DataContext!;

        // The overlay shows at once, and the last DockPanel is disabled until it hides.
        Assert.True(shell.IsStartupOverlayVisible);
        Assert.False(window.GetVisualDescendants().OfType<DockPanel>().Last().IsEffectivelyEnabled);
        await Until(() => !shell.IsStartupOverlayVisible);
        // Before any navigation the window shows the costs view.
        Assert.Single(window.GetVisualDescendants().OfType<CostsView>());

        Click(window, NavButton(window, "Pulse"));
        Assert.IsType<PulseViewModel>(shell.CurrentPage);
        Assert.Contains("active", NavButton(window, "Pulse").Classes);
        Assert.DoesNotContain("active", NavButton(window, "Costs").Classes);

        // The Settings button is found by text alone; once it is open, no button keeps the active
        // class.
        Click(window, window.GetVisualDescendants().OfType<Button>().Single(b => Texts(b).Contains("Settings")));
        Assert.IsType<SettingsViewModel>(shell.CurrentPage);
        Assert.Single(window.GetVisualDescendants().OfType<SettingsView>());
        Assert.DoesNotContain(window.GetVisualDescendants().OfType<Button>(), b => b.Classes.Contains("active"));

        shell.BackToInsightsCommand.Execute(null);
        Assert.IsType<InsightsViewModel>(shell.CurrentPage);
    }

    [AvaloniaFact]
    public async Task Every_page_opens_with_its_icons_and_brushes()
    {
        WriteClaudeSession("s1", DateTimeOffset.Now, "claude-opus-4-6", 1_000);
        var window = Open();
        var shell = (MainWindowViewModel)window.DataContext!;
        await Until(() => !shell.IsStartupOverlayVisible);

        foreach (var page in new[] { "costs", "pulse", "rhythm", "settings" })
        {
            shell.NavigateCommand.Execute(page);
            // A short delay and another run of jobs follow the first load, so later layout and
            // binding work is in place before the visuals are checked.
            await Until(() => shell.CurrentPage.FirstLoadCompleted.IsCompleted);
            await Task.Delay(100);
            Dispatcher.UIThread.RunJobs();
            var visuals = window.GetVisualDescendants().Where(v => v.IsEffectivelyVisible).ToList();
            // Each visible icon needs geometry and a foreground, each card or kpi border needs a
            // background, and no page may show a "No view for" text.
            Assert.DoesNotContain(visuals.OfType<StrokeIcon>(), icon => icon.Data is null || icon.Foreground is null);
            Assert.DoesNotContain(visuals.OfType<Border>(), b => (b.Classes.Contains("card") || b.Classes.Contains("kpi")) && b.Background is null);
            Assert.DoesNotContain(visuals.OfType<TextBlock>(), t => t.Text?.StartsWith("No view for", StringComparison.Ordinal) == true);
        }
    }

    [AvaloniaFact]
    public async Task Costs_page_shows_total_top_model_and_busiest_day_and_a_range_switch_brings_in_an_older_session()
    {
        // $50 of Opus 4.6 output two days ago, $10 of GPT-5 Codex output five days ago, $30 of Sonnet 4.5 sixty days ago.
        WriteClaudeSession("s1", Noon(2), "claude-opus-4-6", 2_000_000);
        _files.Append(_files.CodexPath("c1"), Codex(Noon(5), "turn_context", new { model = "gpt-5-codex" }),
            CodexTokens(Noon(5), 0, 0, 1_000_000, 1));
        WriteClaudeSession("s0", Noon(60), "claude-sonnet-4-5-20250929", 2_000_000);
        var costs = Compose().CurrentPage;
        await Until(() => costs.FirstLoadCompleted.IsCompleted);
        var vm = Assert.IsType<CostsViewModel>(costs);

        // The sixty-day-old session is left out of the total: $50 + $10 = $60. $50 is also the
        // busiest day, dated two days ago, and the top model's share is 50 / 60, about 83%.
        Assert.Equal(["$60", "$30", "$50", "Opus 4.6"], vm.Kpis.Select(k => k.Value));
        Assert.Equal("83% of spend", vm.Kpis[3].Delta);
        Assert.Equal(Noon(2).ToString("MMM d", System.Globalization.CultureInfo.InvariantCulture), vm.Kpis[2].Delta);
        Assert.Equal(30, vm.Bars.Count);

        // With the wider range the sixty-day-old session counts too: 50 + 10 + 30 = $90. Model
        // shares are ordered by spend: 50, 30, 10.
        await vm.SelectRangeCommand.ExecuteAsync("3mo");

        Assert.Equal("$90", vm.Kpis[0].Value);
        Assert.Equal(["Opus 4.6", "Sonnet 4.5", "GPT 5 Codex"], vm.ModelShares.Select(s => s.Name));
    }

    [AvaloniaFact]
    public async Task Pulse_page_shows_live_cards_moves_focus_on_click_and_the_feed_follows_the_files()
    {
        var now = DateTimeOffset.Now;
        // Haiku 4.5, 200K window: 130K in use is 65%; 130K input at $1 and 174K output at $5 make $1.00.
        _files.Append(_files.ClaudePath("s1"), Prompt("s1", now.AddMinutes(-3), "Fix checkout"),
            Response("s1", now.AddMinutes(-2), "m1", "claude-haiku-4-5-20251001", 130_000, 174_000, stopReason: null));
        var codex = _files.CodexPath("c1");
        // Session meta, model, a user message a minute ago, a token count now with 68_000 in
        // context, then task_complete.
        _files.Append(codex, Codex(now.AddMinutes(-1), "session_meta", new { id = "c1", cwd = "/home/ana/api" }),
            Codex(now.AddMinutes(-1), "turn_context", new { model = "gpt-5-codex" }),
            Codex(now.AddMinutes(-1), "event_msg", new { type = "user_message", message = "Add limits" }),
            CodexTokens(now, 1_000, 0, 0, 68_000), Codex(now, "event_msg", new { type = "task_complete" }));
        var window = Open();
        var shell = (MainWindowViewModel)window.DataContext!;
        shell.NavigateCommand.Execute("pulse");
        var pulse = (PulseViewModel)shell.CurrentPage;
        await Until(() => pulse.HasSessions && pulse.HasFeed && !shell.IsStartupOverlayVisible);

        Assert.Contains("$1.00", Texts(window));
        Assert.Contains("130k / 200k · 65%", Texts(window));
        // Session cards are the buttons whose DataContext is a SessionCard.
        var cards = window.GetVisualDescendants().OfType<Button>().Where(b => b.DataContext is SessionCard).ToList();
        var codexCard = cards.Single(b => ((SessionCard)b.DataContext!).SourceLabel == "Codex");
        Click(window, codexCard);

        // A click on the Codex card moves the focus to it, so the detail shows its cwd and its 68k
        // of 272k.
        Assert.Equal("c1", pulse.Focused!.SessionId);
        Assert.Contains("Context: api", Texts(window));
        Assert.Contains("68k / 272k", Texts(window));
        Assert.Contains("focused", codexCard.GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("card")).Classes);
        Assert.Contains("Session started", Texts(window));
        Assert.Contains("api · started in Codex", Texts(window));

        // A new user message after task_complete should appear in the feed as a move from waiting
        // to busy. The wait is 15 s, so the app has time to notice the file change.
        _files.Append(codex, Codex(DateTimeOffset.Now, "event_msg", new { type = "user_message", message = "Again" }));
        await Until(() => Texts(window).Contains("api · waiting → busy"), seconds: 15);
    }

    [AvaloniaFact]
    public async Task Rhythm_page_shows_each_section_and_a_range_switch_changes_the_window()
    {
        var start = Noon(1);
        // Prompt at noon, a Skill tool call with skill "pdf" a minute later and its result two
        // minutes after that, so this session spans 3m.
        _files.Append(_files.ClaudePath("s1"), Prompt("s1", start, "Go"),
            Response("s1", start.AddMinutes(1), "m1", "claude-opus-4-6", 1, 1, block: ToolUse("t1", "Skill", new { skill = "pdf" })),
            ToolResult("s1", start.AddMinutes(3), "t1", isError: false));
        // Ten days ago, a prompt and a response one minute apart, so 1m.
        WriteClaudeSession("s2", Noon(10), "claude-opus-4-6", 1);
        var window = Open();
        var shell = (MainWindowViewModel)window.DataContext!;
        await Until(() => !shell.IsStartupOverlayVisible);
        Click(window, NavButton(window, "Rhythm"));
        await Until(() => shell.CurrentPage.FirstLoadCompleted.IsCompleted);
        var texts = Texts(window).ToList();

        Assert.Contains("3m", texts);
        Assert.Contains("pdf", texts);
        Assert.Contains("≈ STEADY", texts);
        // The session ten days ago is the baseline of the last seven days.
        Assert.Contains("Active time is up 200% against your typical week.", texts);
        Assert.Contains("1 session, 3m hands-on, busiest on " + start.DayOfWeek + "s around 12:00.", texts);
        var day = start.DayOfWeek.ToString()[..3];
        // The hour cell for that weekday at noon carries a tooltip giving its count.
        Assert.Contains(window.GetVisualDescendants().OfType<Border>(), b => Equals(ToolTip.GetTip(b), day + " 12 PM · 2 events"));

        // Switching to thirty days brings in the ten-day-old session.
        Click(window, window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Last 30 days")));

        Assert.Contains("Last 30 days · compared with your typical month", Texts(window));
        // Two sessions: 3m + 1m = 4m hands-on.
        Assert.Contains("2 sessions, 4m hands-on, busiest on " + start.DayOfWeek + "s around 12:00.", Texts(window));
    }
}
