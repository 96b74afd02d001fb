/*
 * Loads cost entries from every injected source in parallel, keeps them in memory, and turns them
 * into display-ready collections for a costs page scoped to the selected date range. Activation
 * starts a loop that loads once, showing the loading state the first time, then reloads every
 * interval until deactivation or disposal cancels it. Each load or range pick runs the aggregator
 * on a background thread over the stored entries, and drops its result if the selected range
 * changed meanwhile. Apply then rebuilds the cards, share lists, project bars, token mix, chart
 * bars and table rows from that one overview, with all text formatted in invariant culture.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Bravibex.Infrastructure.Cost;

namespace Bravibex.App.ViewModels;

public sealed partial class CostsViewModel : PageViewModelBase, IDisposable
{
    /// <summary>
    /// Time between background reloads after the first load; the PeriodicTimer in
    /// RunRefreshLoopAsync ticks at this period.
    /// </summary>
    static readonly TimeSpan RefreshInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Height the largest bucket's bar reaches; BuildBars scales every other bar against it, so
    /// with a $50 maximum each dollar is 3.6 units and a $25 bucket draws 90 high.
    /// </summary>
    const double PlotHeight = 180;
    /// <summary>
    /// Only the first eight projects in the overview's order are shown, and with five palette
    /// brushes the sixth project reuses the first brush.
    /// </summary>
    const int MaxProjects = 8;
    const int DailyThresholdDays = 31;

    /// <summary>
    /// Invariant culture keeps dollar, date and token text the same whatever the user's locale, so
    /// thousands separators are always commas.
    /// </summary>
    static readonly CultureInfo _inv = CultureInfo.InvariantCulture;

    // Cycled over the top projects.
    static readonly string[] _palette =
        ["TealBrightBrush", "BlueBrush", "VioletBrush", "AmberBrush", "RedBrush"];

    /// <summary>
    /// Copied into a list once, so every refresh enumerates the same sources rather than re-running
    /// the injected sequence.
    /// </summary>
    readonly IReadOnlyList<ICostSource> _sources;
    readonly ILogger<CostsViewModel> _logger;

    // One loaded snapshot of every source's entries; ranges are re-aggregated from memory instead of
    // re-loaded, so switching a range is instant.
    List<CostEntry> _entries = [];

    /// <summary>
    /// Non-null exactly while a refresh loop is running: OnActivated uses it to avoid starting a
    /// second loop, and StopRefresh cancels and clears it.
    /// </summary>
    CancellationTokenSource? _refreshCts;
    /// <summary>
    /// Set only after a first load that was not cancelled, so a loop cancelled mid-load shows the
    /// skeleton again on the next activation.
    /// </summary>
    bool _hasLoadedOnce;

    /// <summary>
    /// Starts true, so ShowEmpty and ShowFailed are both false before the first load ends and the
    /// page renders with the placeholder cards.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPage))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    [NotifyPropertyChangedFor(nameof(ShowFailed))]
    public partial bool IsLoading { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPage))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    [NotifyPropertyChangedFor(nameof(ShowFailed))]
    public partial bool LoadFailed { get; set; }

    /// <summary>
    /// ShowFailed does not read this flag, so only the two states that do are notified.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPage))]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    public partial bool HasNoData { get; set; }

    /// <summary>
    /// Range key; RangeFor and RangeLabel treat anything other than "30d", "3mo" or "12mo" as all
    /// time.
    /// </summary>
    [ObservableProperty]
    public partial string SelectedRange { get; set; } = "30d";

    [ObservableProperty]
    public partial string ChartTitle { get; set; } = "Spend over time";

    [ObservableProperty]
    public partial string TokenMixTitle { get; set; } = "Token mix · by volume";

    /// <summary>
    /// Starts as the four placeholder cards, since no overview exists yet.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<KpiCard> Kpis { get; set; } = BuildKpis(null, string.Empty);

    [ObservableProperty]
    public partial IReadOnlyList<ShareRow> ModelShares { get; set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<ShareRow> SourceShares { get; set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<ProjectCost> Projects { get; set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<TokenTypeSlice> TokenTypes { get; set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<CostBar> Bars { get; set; } = [];

    [ObservableProperty]
    public partial IReadOnlyList<CostRow> Rows { get; set; } = [];

    /// <summary>
    /// Stays null until the first aggregation applies.
    /// </summary>
    [ObservableProperty]
    public partial CostRow? TotalRow { get; set; }

    public CostsViewModel(IEnumerable<ICostSource> sources, ILogger<CostsViewModel> logger)
        : base(
            "costs",
            "Costs",
            "Estimated spend over time: pick a period to scope the whole page",
            showBackToInsights: false)
    {
        _sources = sources.ToList();
        _logger = logger;
    }

    /// <summary>
    /// True while loading as well, because the empty and failed states both require loading to be
    /// over.
    /// </summary>
    public bool ShowPage => !ShowEmpty && !ShowFailed;

    // No data but the load itself worked: a real empty state. A load that threw shows the failure state.
    public bool ShowEmpty => !IsLoading && !LoadFailed && HasNoData;

    /// <summary>
    /// Background reloads never set IsLoading, so a failure on those can show this state as soon as
    /// LoadFailed becomes true.
    /// </summary>
    public bool ShowFailed => !IsLoading && LoadFailed;

    [LoggerMessage(Level = LogLevel.Error, Message = "Costs refresh failed")]
    private partial void LogRefreshFailed(Exception ex);

    /// <summary>
    /// Activating while a loop is still running does nothing; otherwise a new loop starts unawaited
    /// and handles its own cancellation.
    /// </summary>
    public override void OnActivated()
    {
        if (_refreshCts is not null)
        {
            return;
        }

        _refreshCts = new CancellationTokenSource();
        _ = RunRefreshLoopAsync(_refreshCts.Token);
    }

    public override void OnDeactivated()
    {
        StopRefresh();
    }

    public void Dispose()
    {
        StopRefresh();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Cancelling before disposing lets the loop's pending wait end with
    /// OperationCanceledException; clearing the field makes repeat calls harmless and lets the next
    /// activation start a new loop.
    /// </summary>
    void StopRefresh()
    {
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
                // Only the very first load of the page's lifetime shows the skeleton.
                await RefreshOnceAsync(showSkeleton: !_hasLoadedOnce, cancellationToken);
            }
            finally
            {
                // Runs in finally, so it happens whether the first load finishes, throws or is
                // cancelled.
                MarkFirstLoadComplete();
            }

            _hasLoadedOnce = true;

            // The first reload comes one full interval after the first load, and cancelling the
            // token ends the wait by throwing, which the catch below absorbs.
            using var timer = new PeriodicTimer(RefreshInterval);
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await RefreshOnceAsync(showSkeleton: false, cancellationToken);
            }
        }
        catch (OperationCanceledException)
        {
            // Page deactivated.
        }
    }

    /// <summary>
    /// Loads and re-aggregates; any non-cancellation failure is logged and only marks the page
    /// failed when no entries are held.
    /// </summary>
    async Task RefreshOnceAsync(bool showSkeleton, CancellationToken cancellationToken)
    {
        if (showSkeleton)
        {
            IsLoading = true;
        }

        try
        {
            // All sources load concurrently; if any one throws, awaiting WhenAll rethrows and
            // _entries keeps the previous snapshot.
            var batches = await Task.WhenAll(_sources.Select(s => s.LoadEntriesAsync(cancellationToken)));
            // A new list replaces the field rather than the old one being changed, so an
            // aggregation still reading the previous list sees it unchanged.
            _entries = [.. batches.SelectMany(entries => entries)];

            // A throw from aggregation lands in the catch after _entries already holds the new
            // snapshot, so the failure check there tests the new count.
            await ReaggregateAsync(cancellationToken);

            LoadFailed = false;
            // Judged on all entries, not the selected range, so a range with no entries still
            // shows the page with zero values.
            HasNoData = _entries.Count == 0;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so the loop ends quietly instead of logging or flagging a failure.
            throw;
        }
        catch (Exception ex)
        {
            LogRefreshFailed(ex);

            // Keep whatever the last good load produced; only fall back to the failure state when
            // there is nothing usable on screen.
            LoadFailed = _entries.Count == 0;
        }
        finally
        {
            // Only the call that raised IsLoading lowers it, so background reloads never flash the
            // loading state.
            if (showSkeleton)
            {
                IsLoading = false;
            }
        }
    }

    /// <summary>
    /// Generates SelectRangeCommand; it re-aggregates the stored entries without reloading any
    /// source.
    /// </summary>
    [RelayCommand]
    private async Task SelectRangeAsync(string range)
    {
        SelectedRange = range;

        // No token, so an earlier range's aggregation still finishes but is discarded by the check
        // in ReaggregateAsync.
        await ReaggregateAsync(CancellationToken.None);
    }

    async Task ReaggregateAsync(CancellationToken cancellationToken)
    {
        // Captured before the await so the check below can tell whether the selection changed
        // while aggregating.
        var selected = SelectedRange;
        var range = RangeFor(selected);

        // Aggregation runs off the calling thread; the token only stops it from starting if
        // already cancelled.
        var overview = await Task.Run(
            () => CostAggregator.Aggregate(_entries, range, DailyThresholdDays),
            cancellationToken);

        // A range switch made while this ran has started its own aggregation, which applies instead.
        if (selected != SelectedRange)
        {
            // Dropping the stale result keeps an older, slower aggregation from overwriting the
            // newer range.
            return;
        }

        Apply(overview, RangeLabel(selected));
    }

    void Apply(CostOverview overview, string rangeLabel)
    {
        // Each collection is replaced with a new instance, so every bound view receives its own
        // change notification.
        Kpis = BuildKpis(overview, rangeLabel);
        ModelShares = BuildModelShares(overview);
        SourceShares = BuildSourceShares(overview);
        Projects = BuildProjects(overview);
        TokenTypes = BuildTokenTypes(overview.Tokens);
        TokenMixTitle = BuildTokenMixTitle(overview);
        Bars = BuildBars(overview);
        Rows = BuildRows(overview);
        TotalRow = BuildTotalRow(overview);
        ChartTitle = "Spend over time · " + rangeLabel;
    }

    // The whole page scopes to the selected range, so the quick-pick controls the whole page rather than
    // just the chart.
    static DateRange RangeFor(string range)
    {
        // The 30-day range covers today plus the 29 days before. For months, AddMonths clamps to
        // month end, so from the 31st into a 30-day month gives the 30th, and the added day makes
        // the start the 1st of the following month.
        var today = DateOnly.FromDateTime(DateTime.Today);

        return range switch
        {
            "30d" => new DateRange(today.AddDays(-29), today),
            "3mo" => new DateRange(today.AddMonths(-3).AddDays(1), today),
            "12mo" => new DateRange(today.AddMonths(-12).AddDays(1), today),
            _ => new DateRange(DateOnly.MinValue, today),
        };
    }

    static string RangeLabel(string range)
    {
        // The fallback label matches RangeFor's all-time fallback.
        return range switch
        {
            "30d" => "last 30 days",
            "3mo" => "last 3 months",
            "12mo" => "last 12 months",
            _ => "all time",
        };
    }

    // Before the first load there is no overview yet, so the grid renders four skeleton cards instead of
    // empty space while the load runs.
    static IReadOnlyList<KpiCard> BuildKpis(CostOverview? overview, string rangeLabel)
    {
        if (overview is null)
        {
            return
            [
                new KpiCard(
                    "IconCoins",
                    "Total spend",
                    "…",
                    null,
                    "loading",
                    DeltaUp: true),
                new KpiCard(
                    "IconCalendar",
                    "Avg / active day",
                    "…",
                    null,
                    "across active days",
                    DeltaUp: true),
                new KpiCard(
                    "IconTrendUp",
                    "Busiest day",
                    "…",
                    null,
                    "single busiest day",
                    DeltaUp: true),
                new KpiCard(
                    "IconLayers",
                    "Top model",
                    "…",
                    null,
                    "share of spend",
                    DeltaUp: true),
            ];
        }

        var total = overview.Total.Amount;
        // Zero active days gives 0 instead of dividing by zero.
        var avgPerActiveDay = overview.ActiveDays > 0 ? total / overview.ActiveDays : 0m;

        // The first model entry is treated as the top model here and as the largest in
        // BuildModelShares.
        var topModel = overview.Models.Count > 0 ? overview.Models[0] : null;
        // A $200 total with the top model at $150 gives 75, shown as "75% of spend".
        var topShare = total <= 0m || topModel is null ? 0m : topModel.Cost / total * 100m;

        // Order matches the design: total spend, avg / active day, busiest day, top model.
        return
        [
            new KpiCard(
                "IconCoins",
                "Total spend",
                Usd(total),
                null,
                rangeLabel,
                DeltaUp: true),
            new KpiCard(
                "IconCalendar",
                "Avg / active day",
                Usd(avgPerActiveDay),
                null,
                overview.ActiveDays.ToString(_inv) + " active days",
                DeltaUp: true),
            new KpiCard(
                "IconTrendUp",
                "Busiest day",
                Usd(overview.BusiestDayCost.Amount),
                null,
                overview.BusiestDay is { } busiestDay
                    ? busiestDay.ToString("MMM d", _inv)
                    : "n/a",
                DeltaUp: true),
            new KpiCard(
                "IconLayers",
                "Top model",
                topModel?.Name ?? "n/a",
                null,
                Pct(topShare) + " of spend",
                DeltaUp: true),
        ];
    }

    static List<ShareRow> BuildModelShares(CostOverview o)
    {
        // Bars are relative to the first entry, so models costing 80 and 40 get bars of 1.0 and
        // 0.5; percentages are relative to the overall total.
        var maxCost = o.Models.Count > 0 ? o.Models[0].Cost : 0m;
        var total = o.Total.Amount;
        var shares = new List<ShareRow>(o.Models.Count);

        foreach (var row in o.Models)
        {
            var pct = total > 0m ? row.Cost / total * 100m : 0m;
            var bar = maxCost > 0m ? (double)(row.Cost / maxCost) : 0d;

            shares.Add(new ShareRow(row.Name, ModelPalette.BrushFor(row.Name), Usd(row.Cost), Pct(pct), bar));
        }

        return shares;
    }

    static List<ShareRow> BuildSourceShares(CostOverview o)
    {
        // Same scaling as the model shares, measured against the first source.
        var maxCost = o.Sources.Count > 0 ? o.Sources[0].Cost : 0m;
        var total = o.Total.Amount;
        var shares = new List<ShareRow>(o.Sources.Count);

        foreach (var row in o.Sources)
        {
            var pct = total > 0m ? row.Cost / total * 100m : 0m;
            var bar = maxCost > 0m ? (double)(row.Cost / maxCost) : 0d;

            shares.Add(new ShareRow(row.Name, SourcePalette.BrushFor(row.Name), Usd(row.Cost), Pct(pct), bar));
        }

        return shares;
    }

    static List<ProjectCost> BuildProjects(CostOverview o)
    {
        // Bars are relative to the first project, so projects at 60 and 15 get 1.0 and 0.25.
        var top = o.Projects.Count > 0 ? o.Projects[0].Cost : 0m;
        var take = Math.Min(o.Projects.Count, MaxProjects);
        var result = new List<ProjectCost>(take);

        for (var i = 0; i < take; i++)
        {
            var project = o.Projects[i];
            var bar = top <= 0m ? 0d : (double)(project.Cost / top);

            result.Add(new ProjectCost(
                project.Name,
                _palette[i % _palette.Length],
                Usd(project.Cost),
                bar));
        }

        return result;
    }

    static IReadOnlyList<TokenTypeSlice> BuildTokenTypes(TokenTotals t)
    {
        // Converted to double so Fraction divides in floating point; when every count is zero,
        // each slice's fraction is 0.
        double sum = t.Input + t.Output + t.CacheRead + t.CacheWrite;

        // The four slices always appear in this fixed order with fixed brushes, whatever their
        // sizes.
        return
        [
            new TokenTypeSlice("Cache read", "VioletBrush", Tokens(t.CacheRead), Fraction(t.CacheRead, sum)),
            new TokenTypeSlice("Cache write", "AmberBrush", Tokens(t.CacheWrite), Fraction(t.CacheWrite, sum)),
            new TokenTypeSlice("Output", "TealBrightBrush", Tokens(t.Output), Fraction(t.Output, sum)),
            new TokenTypeSlice("Input", "BlueBrush", Tokens(t.Input), Fraction(t.Input, sum)),
        ];
    }

    static string BuildTokenMixTitle(CostOverview o)
    {
        // Names follow the order of the overview's sources; with no sources the plain title is
        // kept.
        return o.Sources.Count == 0
            ? "Token mix · by volume"
            : "Token mix · by volume · across " + HumanJoin(o.Sources.Select(s => s.Name).ToList());
    }

    /// <summary>
    /// Three or more names join as "A, B and C"; two give "A and B".
    /// </summary>
    static string HumanJoin(List<string> names) => names.Count switch
    {
        0 => string.Empty,
        1 => names[0],
        2 => names[0] + " and " + names[1],
        _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[^1],
    };

    // Only every Nth bar keeps its tick label; the rest stay empty. Target roughly a dozen labels so the
    // axis stays readable for long ranges.
    static List<CostBar> BuildBars(CostOverview o)
    {
        var max = o.Buckets.Count > 0 ? o.Buckets.Max(b => b.Total) : 0m;
        var scale = max > 0m ? PlotHeight / (double)max : 0d;
        // (count + 11) / 12 is count divided by 12 rounded up: 30 daily buckets label every 3rd
        // bar, 10 labels in all, and 12 or fewer buckets label every bar.
        var labelEvery = Math.Max(1, (o.Buckets.Count + 11) / 12);
        var bars = new List<CostBar>(o.Buckets.Count);

        for (var i = 0; i < o.Buckets.Count; i++)
        {
            var bucket = o.Buckets[i];
            var label = ChartLabel(bucket.Start, o.Granularity);

            var tick = i % labelEvery == 0 ? label : string.Empty;
            // The tooltip keeps the full label even on bars whose tick is blank.
            var tooltip = label + " · $" + bucket.Total.ToString("N2", _inv);

            // Segments use the same scale as the tallest bar, so stacked heights add up to the
            // bucket's scaled total.
            bars.Add(new CostBar(tick, BuildSegments(bucket.BySource, o.Sources, scale), tooltip));
        }

        return bars;
    }

    static List<CostRow> BuildRows(CostOverview o)
    {
        var rows = new List<CostRow>(o.Buckets.Count);

        // Walks buckets from last to first, so the table lists them in reverse of the chart's
        // order.
        for (var i = o.Buckets.Count - 1; i >= 0; i--)
        {
            var bucket = o.Buckets[i];
            var tokens = bucket.Tokens;

            rows.Add(new CostRow(
                RowLabel(bucket.Start, o.Granularity),
                string.Join(", ", bucket.Models),
                Tokens(tokens.Input),
                Tokens(tokens.Output),
                Tokens(tokens.CacheRead + tokens.CacheWrite),
                "$" + bucket.Total.ToString("N2", _inv)));
        }

        return rows;
    }

    /// <summary>
    /// Uses the overview's own totals rather than summing the displayed rows.
    /// </summary>
    static CostRow BuildTotalRow(CostOverview o)
    {
        var tokens = o.Tokens;

        return new CostRow(
            "Total",
            string.Empty,
            Tokens(tokens.Input),
            Tokens(tokens.Output),
            Tokens(tokens.CacheRead + tokens.CacheWrite),
            "$" + o.Total.Amount.ToString("N2", _inv));
    }

    static List<CostSegment> BuildSegments(
        IReadOnlyDictionary<string, decimal> bySource,
        IReadOnlyList<NamedCost> sources,
        double scale)
    {
        var segments = new List<CostSegment>();

        // Walks sources from last to first; a source missing from the bucket reads as 0 and, like
        // any zero, gets no segment.
        for (var i = sources.Count - 1; i >= 0; i--)
        {
            var name = sources[i].Name;
            var value = bySource.GetValueOrDefault(name);

            if (value > 0m)
            {
                // A $10 source with scale 3.6 draws a segment 36 high.
                segments.Add(new CostSegment((double)value * scale, SourcePalette.BrushFor(name)));
            }
        }

        return segments;
    }

    static string ChartLabel(DateOnly start, Granularity granularity)
    {
        // Any granularity other than Daily gets month-and-year labels.
        return granularity == Granularity.Daily
            ? start.ToString("MMM d", _inv)
            : start.ToString("MMM yy", _inv);
    }

    static string RowLabel(DateOnly start, Granularity granularity)
    {
        return granularity == Granularity.Daily
            ? start.ToString("MMM d", _inv)
            : start.ToString("MMM yyyy", _inv);
    }

    /// <summary>
    /// N0 rounds to whole dollars, so 1234.4 shows as "$1,234".
    /// </summary>
    static string Usd(decimal amount) => "$" + amount.ToString("N0", _inv);

    static string Pct(decimal pct)
    {
        // Non-zero shares under 1% show "<1%" rather than reading as 0%; exactly 0 shows "0%".
        return pct > 0m && pct < 1m
            ? "<1%"
            : pct.ToString("0", _inv) + "%";
    }

    /// <summary>
    /// A zero total yields 0 instead of dividing by zero.
    /// </summary>
    static double Fraction(long part, double total) => total > 0 ? part / total : 0;

    // Token counts can run into the billions, so the whole ladder is here rather than stopping at
    // millions.
    static string Tokens(long n)
    {
        // 999 stays "999", 12,345 becomes "12k", 2,500,000 becomes "2.5M", and billions use one
        // decimal with "B".
        return n >= 1_000_000
            ? n >= 1_000_000_000
                ? (n / 1_000_000_000.0).ToString("0.0", _inv) + "B"
                : (n / 1_000_000.0).ToString("0.0", _inv) + "M"
            : n >= 1_000
                ? ((double)n / 1_000).ToString("0", _inv) + "k"
                : n.ToString(_inv);
    }
}
