/*
 * Turns cost entries and a date range into one overview: the total, per-bucket series, rankings,
 * the busiest day and the token totals. A range that covers few enough days is bucketed by day, a
 * longer one by month.
 */
using Bravibex.Domain;

namespace Bravibex.Infrastructure.Cost;

/// <summary>Folds priced responses into the figures of one range. Pure.</summary>
public static class CostAggregator
{
    public static CostOverview Aggregate(IEnumerable<CostEntry> entries, DateRange range, int dailyThresholdDays)
    {
        var all = entries.ToList();
        // The open range starts at the earliest entry.
        var start = range.Start == DateOnly.MinValue && all.Count > 0 ? all.Min(e => e.Day) : range.Start;
        // With an open range and no entries, the start falls back to the end, which gives a single
        // day.
        if (start == DateOnly.MinValue) start = range.End;
        var inRange = all.Where(e => e.Day >= start && e.Day <= range.End).ToList();

        // The day count includes both ends, so 1 to 31 January is 31 days. A threshold of 31 or
        // more therefore gives daily buckets.
        var granularity = range.End.DayNumber - start.DayNumber + 1 <= dailyThresholdDays
            ? Granularity.Daily
            : Granularity.Monthly;

        var buckets = new List<CostBucket>();
        // A monthly bucket starts on the 1st, so a range starting 15 March opens with a March
        // bucket that holds only entries from the 15th on. If the end is before the start, no
        // buckets are made.
        for (var bucketStart = BucketOf(start, granularity); bucketStart <= range.End; bucketStart = Next(bucketStart, granularity))
        {
            var next = Next(bucketStart, granularity);
            var inBucket = inRange.Where(e => e.Day >= bucketStart && e.Day < next).ToList();
            buckets.Add(new CostBucket(
                bucketStart,
                inBucket.Sum(CostOf),
                inBucket.GroupBy(e => e.Source).ToDictionary(g => g.Key, g => g.Sum(CostOf)),
                ByCost(inBucket, e => e.Model).Select(m => m.Name).ToList(),
                Totals(inBucket)));
        }

        // Only days that have entries count, so days.Count is the number of active days.
        var days = inRange.GroupBy(e => e.Day).Select(g => (Day: g.Key, Cost: g.Sum(CostOf))).ToList();
        // Ties go to the earlier day.
        var busiest = days.OrderByDescending(d => d.Cost).ThenBy(d => d.Day).FirstOrDefault();

        // With no days, busiest is the default tuple, so the busiest day is null and its cost is
        // 0.
        return new CostOverview(
            new Money(inRange.Sum(CostOf)),
            days.Count,
            ByCost(inRange, e => e.Model),
            ByCost(inRange, e => e.Source),
            ByCost(inRange, e => e.Project),
            days.Count > 0 ? busiest.Day : null,
            new Money(busiest.Cost),
            Totals(inRange),
            buckets,
            granularity);
    }

    /// <summary>An unpriced entry adds nothing to spend; its tokens still count.</summary>
    private static decimal CostOf(CostEntry entry) => entry.Cost?.Amount ?? 0m;

    /// <summary>
    /// Groups are ordered by cost, highest first. Ties are ordered by name using ordinal
    /// comparison, so the order stays the same from run to run.
    /// </summary>
    private static List<NamedCost> ByCost(IEnumerable<CostEntry> entries, Func<CostEntry, string> name) =>
        entries.GroupBy(name)
            .Select(g => new NamedCost(g.Key, g.Sum(CostOf)))
            .OrderByDescending(n => n.Cost)
            .ThenBy(n => n.Name, StringComparer.Ordinal)
            .ToList();

    /// <summary>
    /// Both kinds of cache write are added into the one write total.
    /// </summary>
    private static TokenTotals Totals(IReadOnlyCollection<CostEntry> entries) => new(
        entries.Sum(e => e.Tokens.InputTokens),
        entries.Sum(e => e.Tokens.OutputTokens),
        entries.Sum(e => e.Tokens.CacheReadTokens),
        entries.Sum(e => e.Tokens.CacheWrite5mTokens + e.Tokens.CacheWrite1hTokens));

    private static DateOnly BucketOf(DateOnly day, Granularity granularity) =>
        granularity == Granularity.Daily ? day : new DateOnly(day.Year, day.Month, 1);

    private static DateOnly Next(DateOnly bucketStart, Granularity granularity) =>
        granularity == Granularity.Daily ? bucketStart.AddDays(1) : bucketStart.AddMonths(1);
}
