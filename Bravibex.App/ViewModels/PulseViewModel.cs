using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Bravibex.Domain;
using Bravibex.Infrastructure.Pulse;

namespace Bravibex.App.ViewModels;

/// <summary>
/// Pulse: resources for sessions currently running on this host. This page shows each active
/// session's context window as a card, with one selected for detail, its recent events in a live
/// feed, and a row of KPIs. Card selection only changes which session is in focus; it never drops
/// a session from the live view.
///
/// Sessions come in from the <see cref="IPulseSource"/>s the DI container registers, polled about
/// every <see cref="RefreshInterval"/>. The view reuses one card per live session by id, so each
/// card updates in place rather than swapping its model.
///
/// The event feed is a timeline: history is backfilled when the page first appears
/// (<see cref="IPulseSource.ReadHistoryAsync"/>), and each refresh appends whatever
/// <see cref="PulseDiff"/> finds new or changed in the snapshot just taken. Each session keeps its
/// own bounded run of events; the feed shows the focused session's.
///
/// The page needs no privacy hold: it renders as soon as it is activated.
///
/// The card grid is at most four cards wide; the view binds to <see cref="SessionColumns"/>,
/// which is raised whenever the session list changes.
/// </summary>
public sealed partial class PulseViewModel : PageViewModelBase, IDisposable
{
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(5);

    /// <summary>The auto-compact free-space constant: context past this fraction is already tight.</summary>
    private const double CompactFraction = 0.86;

    /// <summary>Where the context fill turns amber, then red, as a share of the window.</summary>
    private const double AmberThreshold = 0.70;
    private const double RedThreshold = 0.90;

    /// <summary>What each session keeps in its in-memory event run: the feed never shows more than
    /// this for the focused session.</summary>
    private const int FeedCap = 40;

    /// <summary>The prompt titles the cards show are truncated this far. A card is one fixed slot
    /// of the grid, so its title has to be the short kind: the first prompt on one line, cut off.</summary>
    private const int TitleCap = 100;

    private static readonly CultureInfo _inv = CultureInfo.InvariantCulture;

    private readonly IReadOnlyList<IPulseSource> _sources;
    private readonly ILogger<PulseViewModel> _logger;
    private CancellationTokenSource? _refreshCts;
    private bool _hasLoadedOnce;

    /// <summary>The previous refresh's snapshot, the base the next one is diffed against; null until
    /// the first refresh lands.</summary>
    private PulseSnapshot? _previous;
    [ObservableProperty]
    private SessionCard? _focused;

    /// <summary>Every session run's events by session id, newest first. The backfill seeds each
    /// run from its source's history and the diffs append to it.</summary>
    private readonly Dictionary<string, List<FeedEvent>> _eventsBySession = new(StringComparer.Ordinal);

    /// <summary>True while the page's first load is in progress.</summary>
    [ObservableProperty]
    private bool _isLoading = true;
    [ObservableProperty]
    private string _liveLabel = "connecting…";
    [ObservableProperty]
    private IReadOnlyList<KpiCard> _kpis = BuildKpis(null);
    public ObservableCollection<SessionCard> Sessions { get; } = new();

    /// <summary>The focused session's recent activity, newest first.</summary>
    public ObservableCollection<FeedEvent> Feed { get; } = new();

    public PulseViewModel(IEnumerable<IPulseSource> sources, ILogger<PulseViewModel> logger)
        : base("pulse", "Pulse",
            "What's happening right now: active sessions, context health, and a live feed", showBackToInsights: false)
    {
        _sources = sources.ToList();
        _logger = logger;
    }
    [LoggerMessage(Level = LogLevel.Error, Message = "Pulse refresh failed")]
    private partial void LogRefreshFailed(Exception ex);

    [LoggerMessage(Level = LogLevel.Error, Message = "Pulse backfill failed")]
    private partial void LogBackfillFailed(Exception ex);


    /// <summary>
    /// The grid's column count: one per session, at least one and at most four, so a card's share
    /// never falls below a quarter of the width.
    /// </summary>
    public int SessionColumns => Math.Clamp(Sessions.Count, 1, 4);

    /// <summary>True once there is at least one session to show; read by the xaml, so the grid
    /// and the empty state are never both shown.</summary>
    public bool HasSessions => !IsLoading && Sessions.Count > 0;

    /// <summary>True once a load has finished and there are no sessions; the page's empty state.</summary>
    public bool IsEmpty => !IsLoading && Sessions.Count == 0;

    public bool HasFeed => Feed.Count > 0;

    public override void OnActivated()
    {
        // A second activation without a deactivation would otherwise start a second loop on a
        // fresh token and orphan the first one's token source.
        if (_refreshCts is not null)
        {
            return; // Already refreshing. The shell can activate a page again without deactivating it.
        }
        _refreshCts = new CancellationTokenSource();
        _ = RunRefreshLoopAsync(_refreshCts.Token);
    }

    public override void OnDeactivated() => StopRefresh();

    public void Dispose()
    {
        StopRefresh();
        GC.SuppressFinalize(this);
    }

    [RelayCommand]
    private void Select(SessionCard? session)
    {
        if (session is not null)
        {
            SetFocus(session);
        }
    }

    private void StopRefresh()
    {
        // Cancel before Dispose: the loop's pending timer wait and any source reads observe the
        // token, and a disposed source can no longer be cancelled.
        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
        _refreshCts = null;
    }

    /// <summary>
    /// Refreshes the snapshot every <see cref="RefreshInterval"/> until the page is deactivated. The loop
    /// stops on cancellation, so it doesn't survive the page being switched away from and back.
    /// </summary>
    private async Task RunRefreshLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Only the page's very first load shows the skeleton.
            var firstLoad = !_hasLoadedOnce;
            try
            {
                await RefreshOnceAsync(showSkeleton: firstLoad, cancellationToken);
                if (firstLoad)
                {
                    // The cards can draw once that first load is applied; history fills the feed after.
                    await BackfillFeedAsync(cancellationToken);
                }
            }
            finally
            {
                // Even a cancelled first load is marked complete.
                MarkFirstLoadComplete();
            }
            // Set only after the first load and backfill finish without cancellation, so an
            // activation cancelled mid-load shows the skeleton and backfills again next time.
            _hasLoadedOnce = true;

            using var timer = new PeriodicTimer(RefreshInterval);
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await RefreshOnceAsync(showSkeleton: false, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // The page went away; the next activation starts fresh.
        }
    }

    /// <summary>
    /// One refresh: reads every source and renders the union. Only a load shows the skeleton
    /// placeholder; a live refresh rewrites the values in place, so cards don't flash.
    /// </summary>
    private async Task RefreshOnceAsync(bool showSkeleton, CancellationToken cancellationToken)
    {
        if (showSkeleton)
        {
            IsLoading = true;
            RaiseSessionStateChanged();
        }

        try
        {
            // WhenAll, not a foreach: a second source's parse shouldn't wait behind the first's.
            var groups = await Task.WhenAll(_sources.Select(s => s.ReadSessionsAsync(cancellationToken)));
            // The snapshot is the concatenation of all sources' lists; the same id from two
            // sources gives two entries, and the card loop updates the single matching card twice.
            var snapshot = new PulseSnapshot(groups.SelectMany(s => s).ToList(), DateTimeOffset.Now);
            Apply(snapshot);
        }
        catch (OperationCanceledException)
        {
            // Page went away mid-refresh; the finally still restores the first-load state.
            throw;
        }
        catch (Exception ex)
        {
            // A source that fails outright (not one that merely has nothing to report, which is
            // an empty list instead) keeps the last snapshot on screen rather than blanking the
            // page.
            LogRefreshFailed(ex);
        }
        finally
        {
            if (showSkeleton)
            {
                IsLoading = false;
                RaiseSessionStateChanged();
            }
        }
    }

    private void Apply(PulseSnapshot snapshot)
    {
        // Ordinal to match FindCard and the event store; ids differing only in case count as
        // different sessions.
        var liveIds = snapshot.Sessions.Select(s => s.SessionId).ToHashSet(StringComparer.Ordinal);

        // Drop cards for sessions that are gone, counting from the end so removals don't shift what's left to visit.
        for (var i = Sessions.Count - 1; i >= 0; i--)
        {
            if (!liveIds.Contains(Sessions[i].SessionId))
            {
                Sessions.RemoveAt(i);
            }
        }

        foreach (var session in snapshot.Sessions)
        {
            var card = FindCard(session.SessionId);
            if (card is null)
            {
                card = new SessionCard(session.SessionId, SelectCommand);
                Sessions.Add(card);
            }
            UpdateCard(card, session);
        }

        // Runs after the removal pass, so a focused card whose session vanished is no longer in
        // Sessions and focus moves to the first remaining card.
        UpdateFocus();
        Kpis = BuildKpis(snapshot);
        LiveLabel = "updated " + snapshot.TakenAt.ToString("HH:mm:ss", _inv);

        RaiseSessionStateChanged();
        // Runs after UpdateFocus, so when an event belongs to a newly focused session the feed
        // rebuild already sees that focus.
        DiffFeed(snapshot);
    }

    private void RaiseSessionStateChanged()
    {
        OnPropertyChanged(nameof(SessionColumns));
        OnPropertyChanged(nameof(HasSessions));
        OnPropertyChanged(nameof(IsEmpty));
    }
    /// <summary>
    /// Diffs the snapshot against the previous one and appends what the refresh found new. The
    /// first refresh only becomes the baseline: the backfill fills the feed below it, and diffing
    /// against nothing would turn every already-running session into a fresh "Session started".
    /// </summary>
    private void DiffFeed(PulseSnapshot snapshot)
    {
        if (_previous is null)
        {
            _previous = snapshot;
            return;
        }

        // Events derive only from the difference between consecutive snapshots, so a failed
        // refresh that never reaches Apply leaves _previous where it was and the next diff spans
        // both intervals.
        var events = PulseDiff.Compute(_previous, snapshot);
        _previous = snapshot;
        AppendEvents(events, snapshot.TakenAt);
    }
    /// <summary>
    /// Fills the feed with every source's history, once, at the page's first load, and maps it
    /// onto view rows per session.
    /// </summary>
    private async Task BackfillFeedAsync(CancellationToken cancellationToken)
    {
        try
        {
            var history = await Task.WhenAll(_sources.Select(s => s.ReadHistoryAsync(cancellationToken)));
            // Group per session; each run keeps only its newest FeedCap, so every focus switch
            // can show a session's own events.
            foreach (var group in history.SelectMany(h => h)
                         .OrderBy(e => e.At)
                         .ToList()
                         .GroupBy(e => e.SessionId, StringComparer.Ordinal))
            {
                // The history is flattened and sorted oldest first, then each group is re-sorted
                // newest first, so Take keeps the newest FeedCap events per session, e.g. 55
                // events leave the 40 most recent.
                _eventsBySession[group.Key] = group
                    .OrderByDescending(e => e.At)
                    .Take(FeedCap)
                    .Select(e => ToFeedEvent(e.Kind, e.Project, e.Detail, Hhmm(e.At)))
                    .ToList();
            }
            // Assigning the dictionary replaces any run the live diffs stored for that session
            // before the backfill finished.
            RebuildFeed();
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            // A failed backfill costs context, not correctness: the live rows still work.
            LogBackfillFailed(ex);
        }
    }

    /// <summary>
    /// Appends newly-derived events to each session's run and refreshes the feed when one of
    /// them belongs to the session the feed shows.
    /// </summary>
    private void AppendEvents(IReadOnlyList<PulseEvent> events, DateTimeOffset at)
    {
        if (events.Count == 0)
        {
            return;
        }
        var time = Hhmm(at);
        foreach (var evt in events)
        {
            // Every event in a refresh gets the snapshot's time, not its own, so events found in
            // one refresh share one hh:mm.
            StoreEvent(evt.SessionId, ToFeedEvent(evt.Kind, evt.Project, evt.Detail, time));
        }
        var focusedId = Focused?.SessionId;
        // Events for other sessions are stored but leave the feed alone, so the visible list isn't
        // cleared and refilled on each refresh.
        if (focusedId is not null && events.Any(e => string.Equals(e.SessionId, focusedId, StringComparison.Ordinal)))
        {
            RebuildFeed();
        }
    }

    /// <summary>Puts one event at the front of a session's run, keeping the run to <see cref="FeedCap"/>.</summary>
    private void StoreEvent(string sessionId, FeedEvent feedEvent)
    {
        if (!_eventsBySession.TryGetValue(sessionId, out var run))
        {
            run = new List<FeedEvent>();
            _eventsBySession[sessionId] = run;
        }
        // Inserting at the front keeps the run newest first, so the trim below drops the oldest
        // entries from the end.
        run.Insert(0, feedEvent);
        while (run.Count > FeedCap)
        {
            run.RemoveAt(run.Count - 1);
        }
    }

    /// <summary>Shows the focused session's run: its own events, nothing else.</summary>
    private void RebuildFeed()
    {
        // Cleared even when the focused session has no run or nothing is focused, so a previous
        // session's events never stay visible.
        Feed.Clear();
        var focusedId = Focused?.SessionId;
        if (focusedId is not null && _eventsBySession.TryGetValue(focusedId, out var run))
        {
            foreach (var evt in run)
            {
                Feed.Add(evt);
            }
        }
        OnPropertyChanged(nameof(HasFeed));
    }

    private static FeedEvent ToFeedEvent(PulseEventKind kind, string project, string detail, string time)
    {
        var detailLine = project + " · " + detail;
        return new FeedEvent(time, DotOf(kind), TitleOf(kind), detailLine);
    }

    /// <summary>Local wall-clock hh:mm for an event's own timestamp, matching the live row.</summary>
    private static string Hhmm(DateTimeOffset at) => at.ToLocalTime().ToString("HH:mm", _inv);

    private static string TitleOf(PulseEventKind kind) => kind switch
    {
        PulseEventKind.Started => "Session started",
        PulseEventKind.Ended => "Session ended",
        PulseEventKind.StatusChanged => "Status changed",
        PulseEventKind.ContextThreshold => "Context threshold",
        PulseEventKind.SubAgentSpawned => "Sub-agent spawned",
        PulseEventKind.SubAgentReturned => "Sub-agent returned",
        _ => "Event",
    };

    private static string DotOf(PulseEventKind kind) => kind switch
    {
        PulseEventKind.Started => "TealBrightBrush",
        PulseEventKind.Ended => "TextFaintBrush",
        PulseEventKind.StatusChanged => "BlueBrush",
        PulseEventKind.ContextThreshold => "AmberBrush",
        PulseEventKind.SubAgentSpawned => "VioletBrush",
        PulseEventKind.SubAgentReturned => "VioletBrush",
        _ => "TextFaintBrush",
    };

    private SessionCard? FindCard(string sessionId) =>
        Sessions.FirstOrDefault(card => string.Equals(card.SessionId, sessionId, StringComparison.Ordinal));

    /// <summary>
    /// Keeps the current focus when its session is still live; otherwise focuses the first card, and focuses
    /// nothing when the list is empty.
    /// </summary>
    private void UpdateFocus()
    {
        if (Focused is not null && Sessions.Contains(Focused))
        {
            return;
        }
        SetFocus(Sessions.Count > 0 ? Sessions[0] : null);
    }

    private void SetFocus(SessionCard? card)
    {
        foreach (var other in Sessions)
        {
            // Exactly one card, or none when card is null, ends up flagged focused; the flags go
            // by reference, not by session id.
            other.IsFocused = ReferenceEquals(other, card);
        }
        Focused = card;
        RebuildFeed();
    }

    private static void UpdateCard(SessionCard card, LiveSession session)
    {
        // A window of zero or less gives a fraction of 0, which avoids dividing by zero and shows
        // teal with "0%".
        var fraction = session.ContextWindow > 0
            ? (double)session.ContextTokens / session.ContextWindow
            : 0.0;

        card.Project = session.Project;
        card.SourceLabel = session.Source.Label();
        card.SourceBrushKey = SourcePalette.BrushFor(session.Source.Label());
        card.SessionTitle = SessionTitleOf(session);
        card.Elapsed = Elapsed(session.StartedAt);
        card.CostLabel = Cost(Total(session.ModelCosts));
        card.SpendChips = BuildSpendChips(session.ModelCosts);
        card.HasSpend = card.SpendChips.Count > 0;
        card.ContextFraction = fraction;
        card.ContextFillBrushKey = FillBrush(fraction);
        card.ContextLabel = Tokens(session.ContextTokens) + " / " + Tokens(session.ContextWindow) + " · " + Pct(fraction);
        card.Title = "Context: " + session.Project;
        card.CapacityLabel = Tokens(session.ContextTokens) + " / " + Tokens(session.ContextWindow);
        card.PercentLabel = Pct(fraction) + " used";
        card.Insight = Insight(session);

        ApplyStatus(card, session.Status);

        ApplyLiveDetail(card, session);
    }

    /// <summary>Fills a card's live-detail tiles from its session's detail.</summary>
    private static void ApplyLiveDetail(SessionCard card, LiveSession session)
    {
        var detail = session.Detail;
        card.LeanChips = BuildLeanChips(detail);
        card.WrittenLabel = Tokens(detail.OutputTokens);
        card.TurnsLabel = detail.Turns.ToString(_inv);
        card.LastTurnLabel = Duration(detail.LastTurnDurationMs);
        card.MessagesLabel = detail.MessageCount.ToString(_inv);
        card.SubAgentsLabel = detail.SubAgents.Sum(a => a.Count).ToString(_inv);
        // Copies the value just set in UpdateCard, so this must run after card.Elapsed is
        // assigned.
        card.WorkedLabel = card.Elapsed; // the same clock, worded as time actually burned
        card.HealthChips = BuildHealthChips(detail);
        card.HasHealth = card.HealthChips.Count > 0;
    }

    /// <summary>Tool usage: the native calls once as a count (their names are an unbounded set), then
    /// the MCP servers, skills, and subagents by name, each with its count.</summary>
    private static List<LeanChip> BuildLeanChips(LiveSessionDetail detail)
    {
        var chips = new List<LeanChip>();
        if (detail.NativeToolCalls > 0)
        {
            chips.Add(new LeanChip("TealBrightBrush", Plural(detail.NativeToolCalls, "tool")));
        }
        foreach (var server in detail.McpServers)
        {
            chips.Add(new LeanChip("BlueBrush", server.Name + " · " + server.Count.ToString(_inv)));
        }
        foreach (var skill in detail.Skills)
        {
            chips.Add(new LeanChip("VioletBrush", skill.Name + " · " + skill.Count.ToString(_inv)));
        }
        foreach (var subAgent in detail.SubAgents)
        {
            chips.Add(new LeanChip("AmberBrush", subAgent.Name + " · " + subAgent.Count.ToString(_inv)));
        }

        return chips;
    }

    /// <summary>Friction only: interruptions and rejections in amber, tool and API errors in red.</summary>
    private static List<LeanChip> BuildHealthChips(LiveSessionDetail detail)
    {
        var chips = new List<LeanChip>();

        if (detail.Interruptions > 0)
        {
            chips.Add(new LeanChip("AmberBrush", detail.Interruptions.ToString(_inv) + " interrupted"));
        }

        if (detail.Rejections > 0)
        {
            chips.Add(new LeanChip("AmberBrush", detail.Rejections.ToString(_inv) + " rejected"));
        }

        if (detail.ToolErrors > 0)
        {
            chips.Add(new LeanChip("RedBrush", Plural(detail.ToolErrors, "tool error")));
        }

        if (detail.ApiErrors > 0)
        {
            chips.Add(new LeanChip("RedBrush", Plural(detail.ApiErrors, "API error")));
        }

        return chips;
    }

    private static string Plural(int n, string noun) =>
        n.ToString(_inv) + " " + noun + (n == 1 ? string.Empty : "s");

    private static string Duration(long ms)
    {
        if (ms <= 0)
        {
            return "—";
        }

        // Sub-second remainders are truncated: 61,900 ms shows "1m 01s", and 500 ms shows "0s".
        var seconds = (int)(ms / 1000);
        if (seconds < 60)
        {
            return seconds.ToString(_inv) + "s";
        }
        return (seconds / 60).ToString(_inv) + "m " + (seconds % 60).ToString("00", _inv) + "s";
    }

    private static void ApplyStatus(SessionCard card, string status)
    {
        // Any status other than idle or waiting, including an empty or unknown one, counts as
        // busy, the same rule IsRestingStatus uses for the KPI counts.
        card.IsIdle = status.Equals("idle", StringComparison.OrdinalIgnoreCase);
        card.IsWaiting = status.Equals("waiting", StringComparison.OrdinalIgnoreCase);
        card.IsBusy = !card.IsIdle && !card.IsWaiting;
        card.StatusLabel = StatusLabelOf(card);
        card.DotBrushKey = DotBrushOf(card);
    }

    private static string StatusLabelOf(SessionCard card) =>
        card.IsIdle ? "idle" : card.IsWaiting ? "waiting" : "busy";

    private static string DotBrushOf(SessionCard card) =>
        card.IsWaiting ? "AmberBrush" : card.IsIdle ? "TextFaintBrush" : "TealBrightBrush";

    private static IReadOnlyList<KpiCard> BuildKpis(PulseSnapshot? snapshot)
    {
        // Covers both a null snapshot, used for the initial value, and a snapshot with no
        // sessions.
        if (snapshot is not { Sessions.Count: > 0 })
        {
            return
            [
                new KpiCard("IconCircle", "Active sessions", "0", null, "none right now"),
                new KpiCard("IconBox", "Busiest context", "n/a", null, "no sessions"),
                new KpiCard("IconLayers", "Context in use", "n/a", null, "no sessions"),
            ];
        }

        var sessions = snapshot.Sessions;
        // Busy is everything that is not idle or waiting, so the busy and idle counts always add
        // up to the session count.
        var busy = sessions.Count(s => !IsRestingStatus(s.Status));
        var idle = sessions.Count - busy;
        // MaxBy cannot return null here because the list is non-empty; with tied fractions it
        // keeps the first session of the tie.
        var forefront = sessions.MaxBy(FractionOf)!;
        var totalInUse = sessions.Sum(s => s.ContextTokens);

        return
        [
            new KpiCard(
                "IconCircle",
                "Active sessions",
                sessions.Count.ToString(_inv),
                null,
                busy.ToString(_inv) + " busy · " + idle.ToString(_inv) + " idle"),
            new KpiCard(
                "IconBox",
                "Busiest context",
                Pct(FractionOf(forefront)),
                null,
                forefront.Project),
            new KpiCard(
                "IconLayers",
                "Context in use",
                Tokens(totalInUse),
                null,
                "across " + sessions.Count.ToString(_inv) + " sessions"),
        ];
    }

    private static bool IsRestingStatus(string status) =>
        status.Equals("idle", StringComparison.OrdinalIgnoreCase)
        || status.Equals("waiting", StringComparison.OrdinalIgnoreCase);

    private static double FractionOf(LiveSession session) =>
        session.ContextWindow > 0 ? (double)session.ContextTokens / session.ContextWindow : 0.0;

    /// <summary>The fill colour: teal up to <see cref="AmberThreshold"/>, amber to <see cref="RedThreshold"/>, red after.</summary>
    private static string FillBrush(double fraction) => fraction switch
    {
        >= RedThreshold => "RedBrush",
        >= AmberThreshold => "AmberBrush",
        _ => "TealBrightBrush",
    };

    /// <summary>
    /// How much room a session has before its auto-compact buffer (~86% of the window) closes on
    /// it, or, once it's past that, a reminder that the next turn is a /compact away.
    /// </summary>
    private static string Insight(LiveSession session)
    {
        // Example: a 200,000-token window gives 172,000; at 150,000 tokens in use that leaves
        // 22,000, shown as "22k tokens free". A zero window always gives the past-threshold
        // message.
        var freed = (long)(session.ContextWindow * CompactFraction) - session.ContextTokens;
        return freed <= 0
            ? "Past the auto-compact threshold; a /compact will free up older history."
            : Tokens(freed) + " tokens free before the auto-compact buffer (~86%).";
    }

    private static string Elapsed(DateTimeOffset startedAt)
    {
        var span = DateTimeOffset.Now - startedAt;
        // A start time ahead of the local clock would otherwise print a negative elapsed time.
        if (span < TimeSpan.Zero)
        {
            span = TimeSpan.Zero;
        }
        // Example: 2h05m shows "2h 05m", 45 minutes shows "45m"; under a minute shows "0m".
        return span.TotalHours >= 1
            ? ((int)span.TotalHours).ToString(_inv) + "h " + span.Minutes.ToString("00", _inv) + "m"
            : span.Minutes.ToString(_inv) + "m";
    }

    private static string SessionTitleOf(LiveSession session)
    {
        if (string.IsNullOrWhiteSpace(session.FirstPrompt))
        {
            return session.Project;
        }
        // Splitting on null separators with empty entries removed collapses every run of
        // whitespace, newlines included, into one space.
        var oneLine = string.Join(' ',
            session.FirstPrompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        // Truncation cuts at TitleCap characters exactly, with no ellipsis, and can split a word.
        return oneLine.Length <= TitleCap ? oneLine : oneLine[..TitleCap];
    }

    private static string Pct(double fraction)
    {
        var percent = fraction * 100;
        // Anything strictly between 0% and 1% shows "<1%" so a nearly empty context doesn't read
        // as "0%"; otherwise the value is rounded, so 0.996 shows "100%".
        return percent > 0 && percent < 1 ? "<1%" : percent.ToString("0", _inv) + "%";
    }

    private static string Tokens(long n)
    {
        string value;
        if (n >= 1_000_000)
        {
            // Example: 1,250,000 shows "1.3M"; 999,600 stays in the k branch and shows "1000k".
            value = (n / 1_000_000.0).ToString("0.0", _inv) + "M";
        }
        else if (n >= 1_000)
        {
            value = (n / 1_000.0).ToString("0", _inv) + "k";
        }
        else
        {
            value = n.ToString(_inv);
        }

        return value;
    }
    private static string Cost(Money cost)
    {
        string value;
        // Zero or negative totals both show "$0.00"; a positive amount under a cent shows "<$0.01"
        // rather than rounding to zero.
        if (cost.Amount <= 0)
        {
            value = "$0.00";
        }
        else if (cost.Amount < 0.01m)
        {
            value = "<$0.01";
        }
        else
        {
            value = "$" + cost.Amount.ToString("0.00", _inv);
        }

        return value;
    }

    /// <summary>A card's headline figure: the sum of what each model's share cost, at that model's rate.</summary>
    private static Money Total(IReadOnlyList<ModelCost> costs) =>
        new(costs.Sum(c => c.Cost.Amount));

    /// <summary>One "model · cost" chip per model the session ran on.</summary>
    private static List<LeanChip> BuildSpendChips(IReadOnlyList<ModelCost> costs)
    {
        var chips = new List<LeanChip>(costs.Count);
        foreach (var share in costs)
        {
            chips.Add(new LeanChip(ModelPalette.BrushFor(share.ModelLabel), share.ModelLabel + " · " + Cost(share.Cost)));
        }
        return chips;
    }
}
