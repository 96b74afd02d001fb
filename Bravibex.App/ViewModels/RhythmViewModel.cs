/*
 * Loads session metrics from every registered signal source, aggregates them for a selected 7, 14
 * or 30 day range, and turns the result into the display strings, 0–1 fractions and brush names
 * that the Rhythm page binds to. Activation starts a background loop that refreshes once at once
 * and then every 60 seconds, until deactivation or disposal cancels it. Each refresh replaces the
 * cached session list and then re-aggregates it. A range switch re-aggregates the cached list
 * without reloading. Aggregation runs on a thread-pool task, and its result is dropped if the
 * range changed in the meantime; otherwise Apply rebuilds every bound label and list.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Bravibex.Domain;
using Bravibex.Infrastructure.Rhythm;

namespace Bravibex.App.ViewModels;

public sealed partial class RhythmViewModel : PageViewModelBase, IDisposable
{
    static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(60);
    static readonly CultureInfo _inv = CultureInfo.InvariantCulture;
    static readonly string[] _dayLabels = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];
    static readonly string[] _bucketLabels = ["under 5m", "5–15m", "15–30m", "30–60m", "1–2h", "2–3h", "3h+"];
    /// <summary>
    /// Corrections per session are divided by this to get a bar length, so 2.5 per session fills
    /// half the bar and 5 or more fills all of it.
    /// </summary>
    const double CorrectionsScale = 5.0;
    const double DeltaCap = 3.0; // beyond ±300% the change is shown as "well above/below" rather than a 3-digit %

    readonly IReadOnlyList<ISessionSignalsSource> _sources;
    readonly ILogger<RhythmViewModel> _logger;
    /// <summary>
    /// Non-null while a refresh loop is running; OnActivated checks it so that repeated activation
    /// does not start a second loop.
    /// </summary>
    CancellationTokenSource? _refreshCts;
    /// <summary>
    /// Only the first refresh of an instance shows the loading skeleton. It is set even when that
    /// refresh failed and was logged, but not when it was cancelled, so the next activation shows
    /// the skeleton again.
    /// </summary>
    bool _hasLoadedOnce;
    /// <summary>
    /// Flattened sessions from all sources, kept so that a range switch can re-aggregate without
    /// loading again.
    /// </summary>
    IReadOnlyList<SessionMetrics> _sessions = Array.Empty<SessionMetrics>();

    /// <summary>
    /// Starts true so the skeleton is visible before the first refresh finishes.
    /// </summary>
    [ObservableProperty] bool _isLoading = true;
    [ObservableProperty] string _selectedRange = "7d";
    [ObservableProperty] string _eyebrow = string.Empty;
    [ObservableProperty] string _heatmapSubtitle = string.Empty;
    [ObservableProperty] string _insight = string.Empty;
    [ObservableProperty] string _insightSub = string.Empty;
    [ObservableProperty] IReadOnlyList<RhythmKpi> _kpis = Array.Empty<RhythmKpi>();
    [ObservableProperty] IReadOnlyList<HeatRow> _heatRows = Array.Empty<HeatRow>();
    [ObservableProperty] IReadOnlyList<RhythmBar> _toolMix = Array.Empty<RhythmBar>();
    [ObservableProperty] IReadOnlyList<RhythmHistogramBar> _histogram = Array.Empty<RhythmHistogramBar>();
    [ObservableProperty] IReadOnlyList<FrictionRow> _friction = Array.Empty<FrictionRow>();
    [ObservableProperty] IReadOnlyList<RankedItem> _topSkills = Array.Empty<RankedItem>();
    [ObservableProperty] IReadOnlyList<RankedItem> _topSubagents = Array.Empty<RankedItem>();
    [ObservableProperty] IReadOnlyList<RankedItem> _topRules = Array.Empty<RankedItem>();

    public RhythmViewModel(IEnumerable<ISessionSignalsSource> sources, ILogger<RhythmViewModel> logger)
        : base("rhythm", "Rhythm", "Your working rhythm across your coding agents: when you work, how you iterate, and where it flows or stalls")
    {
        // Materialized once so that every refresh enumerates the same sources.
        _sources = sources.ToList();
        _logger = logger;
    }

    [LoggerMessage(Level = LogLevel.Error, Message = "Rhythm refresh failed")]
    partial void LogRefreshFailed(Exception ex);

    public override void OnActivated()
    {
        if (_refreshCts is not null)
        {
            return;
        }
        _refreshCts = new CancellationTokenSource();
        // The task is not awaited: the loop swallows its own cancellation, and RefreshOnceAsync
        // logs other failures.
        _ = RunRefreshLoopAsync(_refreshCts.Token);
    }

    public override void OnDeactivated() => StopRefresh();

    public void Dispose()
    {
        StopRefresh();
        GC.SuppressFinalize(this);
    }

    void StopRefresh()
    {
        // Cancelling before disposing ends the loop's pending wait with
        // OperationCanceledException, which the loop catches.
        _refreshCts?.Cancel();
        _refreshCts?.Dispose();
        _refreshCts = null;
    }

    async Task RunRefreshLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            try
            {
                await RefreshOnceAsync(showSkeleton: !_hasLoadedOnce, cancellationToken);
            }
            finally
            {
                // Runs even when the first refresh is cancelled or throws.
                MarkFirstLoadComplete();
            }
            // Only reached when the first refresh was not cancelled.
            _hasLoadedOnce = true;

            using var timer = new PeriodicTimer(RefreshInterval);
            // Cancellation makes this wait throw rather than return false, so the loop leaves
            // through the catch below.
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await RefreshOnceAsync(showSkeleton: false, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    async Task RefreshOnceAsync(bool showSkeleton, CancellationToken cancellationToken)
    {
        if (showSkeleton)
        {
            IsLoading = true;
        }
        try
        {
            // Sources load concurrently. If any one of them fails, none of the new data is used,
            // and the previous _sessions stays in place.
            var perSource = await Task.WhenAll(_sources.Select(s => s.LoadSessionsAsync(cancellationToken)));
            _sessions = perSource.SelectMany(s => s).ToList();
            await ReaggregateAsync(cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Rethrown so that cancellation stops the refresh loop instead of being logged as a
            // failure.
            throw;
        }
        catch (Exception ex)
        {
            // Other errors are logged and swallowed, so the loop keeps running and tries again on
            // the next tick.
            LogRefreshFailed(ex);
        }
        finally
        {
            // Only the refresh that set IsLoading clears it, so background refreshes never flash
            // the skeleton.
            if (showSkeleton)
            {
                IsLoading = false;
            }
        }
    }

    [RelayCommand]
    async Task SelectRangeAsync(string range)
    {
        SelectedRange = range;
        // Uses only the cached sessions and cannot be cancelled; a stale result is dropped by the
        // range check in ReaggregateAsync.
        await ReaggregateAsync(CancellationToken.None);
    }

    async Task ReaggregateAsync(CancellationToken cancellationToken)
    {
        // Captured so the range can be compared after the await.
        var selected = SelectedRange;
        var days = DaysFor(selected);
        var today = DateOnly.FromDateTime(DateTime.Today);
        // The token only stops the work if it is cancelled before the task starts; Aggregate
        // itself receives no token.
        var overview = await Task.Run(() => RhythmAggregator.Aggregate(_sessions, days, today), cancellationToken);
        // A range switch made while this ran has started its own aggregation, which applies instead.
        if (selected != SelectedRange)
        {
            return;
        }
        Apply(overview);
    }

    void Apply(RhythmOverview o)
    {
        var insight = RhythmNarrator.Narrate(o);

        // For example, "Last 14 days · compared with your typical fortnight"; the noun comes from
        // the overview's window, not from the selected range.
        Eyebrow = RangeLabel(SelectedRange) + " · compared with your typical " + WindowNoun(o.WindowDays);
        HeatmapSubtitle = "when you work · " + RangeLabel(SelectedRange);

        Insight = insight.Headline;
        InsightSub = insight.Sub;

        Kpis = BuildKpis(o);
        HeatRows = BuildHeat(o.Heatmap);
        ToolMix = BuildToolMix(o.ToolMix);
        Histogram = BuildHistogram(o.DurationHistogram);
        Friction = BuildFriction(o);
        TopSkills = Rank(o.TopSkills);
        TopSubagents = Rank(o.TopSubagents);
        TopRules = Rank(o.TopRules);
    }

    static List<RankedItem> Rank(IReadOnlyList<ToolUse> items)
    {
        var list = new List<RankedItem>(items.Count);
        for (var i = 0; i < items.Count; i++)
        {
            // The first three ranks get gold, silver and bronze badges, and the rest share one
            // neutral style.
            var (badgeBrush, fgBrush) = i switch
            {
                0 => ("GoldBrush", "BgBrush"),
                1 => ("SilverBrush", "BgBrush"),
                2 => ("BronzeBrush", "BgBrush"),
                _ => ("BgElevBrush", "TextFaintBrush"),
            };
            // Ranks are one-based, and counts use invariant thousands separators, so 1234 shows as
            // "1,234".
            list.Add(new RankedItem((i + 1).ToString(_inv), items[i].Name, items[i].Count.ToString("N0", _inv), badgeBrush, fgBrush));
        }
        return list;
    }

    static IReadOnlyList<RhythmKpi> BuildKpis(RhythmOverview o)
    {
        var focus = o.FocusMinutes;
        var cadence = o.CadenceMinutes;
        var corrections = o.CorrectionsPerSession;
        var reliability = o.ToolReliability;

        var (focusDelta, focusUp) = DeltaOf(focus, higherBetter: true, Hours(focus.Baseline));
        var (cadenceDelta, cadenceUp) = DeltaOf(cadence, higherBetter: false, Mins(cadence.Baseline));
        // The arrow shows the raw direction of change, while the returned flag says whether that
        // change is an improvement for this metric.
        var (corrDelta, corrUp) = DeltaOf(corrections, higherBetter: false, corrections.Baseline.ToString("0.0", _inv));

        // Reliability is handled apart from the other metrics because it is compared in points,
        // not as a relative change.
        var (relDelta, relUp) = ReliabilityDelta(reliability);

        return
        [
            new RhythmKpi("Active time", Hours(focus.Current), "hands-on", focusDelta, focusUp,
                Spark(o.FocusTrend, Hours),
                Hint: string.Empty,
                Info: "Time you were actually working with Claude Code: the active back-and-forth, not lunch breaks or overnight gaps."),
            new RhythmKpi("Iteration cadence", Mins(cadence.Current), "between turns", cadenceDelta, cadenceUp,
                Spark(o.CadenceTrend, Mins),
                Info: "How fast your back-and-forth goes: the typical minutes between your messages. Lower is snappier."),
            new RhythmKpi("Course-corrections", corrections.Current.ToString("0.0", _inv), "per session", corrDelta, corrUp,
                Spark(o.CorrectionsTrend, v => v.ToString("0.0", _inv)),
                Hint: "fewer is better",
                Info: "How often per session you interrupted or redirected Claude. Fewer means it needed less steering."),
            new RhythmKpi("Tool reliability", Pct01(reliability.Current), "calls clean", relDelta, relUp,
                Spark(o.ReliabilityTrend, Pct01), Info: "The share of tool calls (Bash, edits, searches…) that finished without an error. Higher is better."),
        ];
    }

    /// <summary>
    /// For example, with a cadence baseline of 4.0 minutes and DeltaFraction −0.25, the arrow is ▼,
    /// up is true because lower is better, and the text is "▼ 25% · vs 4.0m typical".
    /// </summary>
    static (string delta, bool up) DeltaOf(RhythmMetric m, bool higherBetter, string baselineLabel)
    {
        if (!m.HasBaseline)
        {
            // With no baseline, the delta text is empty and the change is treated as good.
            return (string.Empty, true);
        }
        var fraction = m.DeltaFraction;
        var up = higherBetter ? fraction >= 0 : fraction <= 0;
        var arrow = fraction >= 0 ? "▲" : "▼";
        // For example, a fraction of 4.0 yields "▲ well above your norm" instead of "▲ 400%".
        if (Math.Abs(fraction) > DeltaCap)
        {
            // The percentage just gets ridiculous (±600%); say it plainly instead.
            return (arrow + " well " + (fraction >= 0 ? "above" : "below") + " your norm", up);
        }
        return (arrow + " " + Pct(fraction) + " · vs " + baselineLabel + " typical", up);
    }

    // Reliability is already a 0–100% score, so this is measured in percentage points, not relative change.
    static (string delta, bool up) ReliabilityDelta(RhythmMetric rel)
    {
        if (!rel.HasBaseline)
        {
            return (string.Empty, true);
        }
        // For example, current 0.92 against baseline 0.88 gives 4 points and "▲ 4 pts · vs 88%
        // typical"; a drop is always flagged as worse.
        var points = (rel.Current - rel.Baseline) * 100;
        var arrow = points >= 0 ? "▲" : "▼";
        return (arrow + " " + Math.Abs(points).ToString("0", _inv) + " pts · vs " + Pct01(rel.Baseline) + " typical", points >= 0);
    }

    static List<HeatRow> BuildHeat(IReadOnlyList<IReadOnlyList<HeatPoint>> heatmap)
    {
        var rows = new List<HeatRow>(heatmap.Count);
        // At most seven rows are built, one per day label; any extra heatmap rows are ignored. The
        // index within a row is labelled as the hour of day.
        for (var d = 0; d < heatmap.Count && d < _dayLabels.Length; d++)
        {
            var points = heatmap[d];
            var cells = new List<HeatCell>(points.Count);
            for (var h = 0; h < points.Count; h++)
            {
                var count = points[h].Count;
                var countText = count == 0 ? "no activity" : count.ToString("N0", _inv) + " events";
                var tooltip = _dayLabels[d] + " " + HourLabel(h) + " · " + countText;
                // Empty hours read as a visible light grid, active hours ramp darker.
                var opacity = points[h].Intensity <= 0 ? 0.04 : Math.Max(0.12, points[h].Intensity);
                // For example, intensity 0.05 is raised to 0.12, 0.6 stays 0.6, and 0 or below
                // becomes 0.04.
                cells.Add(new HeatCell(opacity, tooltip));
            }
            rows.Add(new HeatRow(_dayLabels[d], cells));
        }
        return rows;
    }

    static List<RhythmBar> BuildToolMix(IReadOnlyList<ToolUse> mix)
    {
        // Widths are relative to the busiest tool, so counts of 200 and 50 give bars of 1.0 and
        // 0.25; an empty or all-zero mix gives width 0.
        var max = mix.Count > 0 ? mix.Max(t => t.Count) : 0;
        return mix.Select(t =>
        {
            var countText = t.Count.ToString("N0", _inv);
            var width = max > 0 ? (double)t.Count / max : 0;
            return new RhythmBar(t.Name, countText, width, t.Name + " · " + countText + " calls");
        }).ToList();
    }

    static List<RhythmHistogramBar> BuildHistogram(IReadOnlyList<int> histogram)
    {
        // Scaled like the tool mix: the fullest bucket is 1.0, and bucket index i is labelled from
        // _bucketLabels.
        var max = histogram.Count > 0 ? histogram.Max() : 0;
        return histogram.Select((c, i) => new RhythmHistogramBar(
            max > 0 ? (double)c / max : 0,
            IsLong: i >= 5, // the 2–3h and 3h+ buckets
            Tip: BucketLabel(i) + " · " + c.ToString("N0", _inv) + " sessions")).ToList();
    }

    static IReadOnlyList<FrictionRow> BuildFriction(RhythmOverview o)
    {
        var shell = o.ShellFailureRate;
        var corrections = o.CorrectionsPerSession;
        var rework = o.ReworkRate;

        // Each tag compares the current value with its baseline using a ±10% band; see Tag.
        var (shellLabel, shellColor) = Tag(shell.Current, shell.Baseline, shell.HasBaseline);
        var (corrLabel, corrColor) = Tag(corrections.Current, corrections.Baseline, corrections.HasBaseline);
        var (reworkLabel, reworkColor) = Tag(rework.Current, rework.Baseline, rework.HasBaseline);

        var corrNow = corrections.Current.ToString("0.0", _inv) + "/session";
        var corrNorm = corrections.Baseline.ToString("0.0", _inv) + "/session";

        return
        [
            new FrictionRow("Shell failures", "of shell commands · attributed to the tool",
                Math.Clamp(shell.Current, 0, 1), Math.Clamp(shell.Baseline, 0, 1), Pct01(shell.Current), shellLabel, shellColor,
                FrictionTip("Shell failures", Pct01(shell.Current), shell.HasBaseline, Pct01(shell.Baseline))),
            new FrictionRow("Course-corrections", "you steered Claude back on track",
                Math.Clamp(corrections.Current / CorrectionsScale, 0, 1), Math.Clamp(corrections.Baseline / CorrectionsScale, 0, 1),
                corrections.Current.ToString("0.0", _inv) + "/s", corrLabel, corrColor,
                FrictionTip("Course-corrections", corrNow, corrections.HasBaseline, corrNorm)),
            new FrictionRow("Rework", "files edited 3+ times in a session",
                Math.Clamp(rework.Current, 0, 1), Math.Clamp(rework.Baseline, 0, 1), Pct01(rework.Current), reworkLabel, reworkColor,
                FrictionTip("Rework", Pct01(rework.Current), rework.HasBaseline, Pct01(rework.Baseline))),
        ];
    }

    static string FrictionTip(string label, string now, bool hasBaseline, string norm)
        => hasBaseline ? label + ": now " + now + ", your norm " + norm : label + ": now " + now + " (no baseline yet)";

    /// <summary>
    /// 0 gives "12 AM", 12 gives "12 PM", and 13 gives "1 PM".
    /// </summary>
    static string HourLabel(int hour)
    {
        var suffix = hour < 12 ? "AM" : "PM";
        var twelve = hour % 12;
        return (twelve == 0 ? 12 : twelve).ToString(_inv) + " " + suffix;
    }

    /// <summary>
    /// An index outside the seven buckets gives an empty label rather than throwing.
    /// </summary>
    static string BucketLabel(int index) => index >= 0 && index < _bucketLabels.Length ? _bucketLabels[index] : string.Empty;

    // "▼ BETTER" only means something for metrics where lower is better; the caller decides the direction.
    static (string label, string brush) Tag(double current, double baseline, bool hasBaseline)
    {
        if (!hasBaseline)
        {
            return ("≈ NEW", "idle");
        }
        // With a baseline of 2.0, anything above 2.2 is WATCH, anything below 1.8 is BETTER, and
        // the rest is STEADY. With a zero baseline, any positive value is WATCH.
        if (current > baseline * 1.1)
        {
            return ("▲ WATCH", "amber");
        }
        if (current < baseline * 0.9)
        {
            return ("▼ BETTER", "teal");
        }
        return ("≈ STEADY", "idle");
    }

    static List<SparkBar> Spark(IReadOnlyList<double> trend, Func<double, string> format)
    {
        if (trend.Count == 0)
        {
            return new List<SparkBar>();
        }
        // Bars are spread so the minimum sits at 0.12 and the maximum at 1.0; for instance, [10,
        // 20, 30] gives 0.12, 0.56 and 1.0. A flat trend draws every bar at 0.5.
        var min = trend.Min();
        var max = trend.Max();
        var span = max - min;
        return trend.Select(v => new SparkBar(span > 0 ? 0.12 + 0.88 * ((v - min) / span) : 0.5, format(v))).ToList();
    }

    /// <summary>
    /// Pct drops the sign because the arrow already carries the direction, while Pct01 keeps it.
    /// </summary>
    static string Pct(double fraction) => (Math.Abs(fraction) * 100).ToString("0", _inv) + "%";
    static string Pct01(double fraction) => (fraction * 100).ToString("0", _inv) + "%";
    static string Mins(double minutes) => minutes.ToString("0.0", _inv) + "m";
    /// <summary>
    /// Values of 60 minutes or more round to whole hours, so 135 gives "2h", while 45 gives "45m".
    /// </summary>
    static string Hours(double minutes) => minutes >= 60 ? (minutes / 60).ToString("0", _inv) + "h" : minutes.ToString("0", _inv) + "m";

    /// <summary>
    /// Any unrecognized range falls back to 7 days, matching the fallback labels below.
    /// </summary>
    static int DaysFor(string range) => range switch { "14d" => 14, "30d" => 30, _ => 7 };
    static string RangeLabel(string range) => range switch { "14d" => "Last 14 days", "30d" => "Last 30 days", _ => "Last 7 days" };
    static string WindowNoun(int windowDays) => windowDays switch { 14 => "fortnight", 30 => "month", _ => "week" };
}
