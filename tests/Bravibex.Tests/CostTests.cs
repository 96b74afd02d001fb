/*
 * Checks how cost entries are loaded and aggregated into an overview. The first test loads priced
 * entries for both agents from a swept archive through ArchiveCostSource, then aggregates them
 * over an open range and over the last 30 days. The other tests pass hand-built CostEntry values
 * straight to CostAggregator.Aggregate to check the range edges, the switch from daily to monthly
 * buckets, unpriced models and an empty input.
 */
using Bravibex.Domain;
using Bravibex.Infrastructure.Cost;
using static Bravibex.Tests.AgentFiles;

namespace Bravibex.Tests;

public class CostTests
{
    static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>
    /// Builds one entry for web-shop dated the given number of days before today. A null cost
    /// becomes an entry with no Money, the same as an unpriced model.
    /// </summary>
    static CostEntry Entry(int daysAgo, decimal? cost, string model = "Opus 4.6", string source = "Claude Code", long input = 10) =>
        new(Today.AddDays(-daysAgo), source, "web-shop", model, new TokenUsage(input, 1, 2, 3, 4), cost is null ? null : new Money(cost.Value));

    [Fact]
    public async Task Cost_sources_over_both_agents_give_total_top_model_and_busiest_day_and_a_range_drops_older_sessions()
    {
        using var files = new AgentFiles();
        // Opus 4.6 at 5 / 25: 1M input + 100k output = $7.50, priced once across its two lines.
        files.Append(files.ClaudePath("s1"),
            Prompt("s1", Noon(2), "Go"),
            Response("s1", Noon(2), "m1", "claude-opus-4-6", 1_000_000, 100_000, stopReason: null),
            Response("s1", Noon(2), "m1", "claude-opus-4-6", 1_000_000, 100_000));
        // GPT-5 Codex at 1.25 / 10: 800k uncached + 200k cached at 0.125 + 100k output = 1 + 0.025 + 1 = $2.025.
        files.Append(files.CodexPath("c1"),
            Codex(Noon(5), "turn_context", new { model = "gpt-5-codex" }),
            CodexTokens(Noon(5), 1_000_000, 200_000, 100_000, 5));
        // An older session, 60 days back: $10 of Sonnet 4.5 output.
        files.Append(files.ClaudePath("s0"), Response("s0", Noon(60), "m0", "claude-sonnet-4-5", 0, 666_667));
        var archive = await files.SweptArchiveAsync();
        ICostSource[] sources = [new ArchiveCostSource(archive, AgentSource.ClaudeCode), new ArchiveCostSource(archive, AgentSource.Codex)];
        // Both sources load in parallel, and their entry lists are flattened into a single list.
        var entries = (await Task.WhenAll(sources.Select(s => s.LoadEntriesAsync(CancellationToken.None)))).SelectMany(e => e).ToList();

        // DateOnly.MinValue leaves the start of the range open. The last argument is the longest
        // range, in days, that is still bucketed day by day.
        var all = CostAggregator.Aggregate(entries, new DateRange(DateOnly.MinValue, Today), 31);
        var month = CostAggregator.Aggregate(entries, new DateRange(Today.AddDays(-29), Today), 31);

        // 19.525005 is 7.50 for Opus, plus 2.025 for Codex, plus 10.000005 for Sonnet, since
        // 666_667 output tokens at 15 per million come to 10.000005.
        Assert.Equal(19.525005m, all.Total.Amount);
        Assert.Equal(new NamedCost("Sonnet 4.5", 10.000005m), all.Models[0]);
        // The 30-day range drops the session from 60 days ago, which leaves 7.50 + 2.025.
        Assert.Equal(9.525m, month.Total.Amount);
        Assert.Equal("Opus 4.6", month.Models[0].Name);
        // Two days ago holds the larger amount, 7.50, against 2.025 five days ago.
        Assert.Equal(Today.AddDays(-2), month.BusiestDay);
        Assert.Equal(["Claude Code", "Codex"], month.Sources.Select(s => s.Name));
        Assert.Equal(2, month.ActiveDays);
        // The 1_800_000 input tokens are 1M from Opus plus the 800k uncached Codex tokens. Output
        // is 100k from each agent, and the 200k cached Codex tokens fill the third total.
        Assert.Equal(new TokenTotals(1_800_000, 200_000, 200_000, 0), month.Tokens);
    }

    [Fact]
    public void Range_edges_are_both_included_and_empty_days_keep_their_bucket()
    {
        var entries = new[] { Entry(10, 1m), Entry(9, 2m), Entry(5, 4m), Entry(4, 8m) };

        // The entries from 10 and 4 days ago fall outside the range. Those from 9 and 5 days ago
        // sit on its edges and both count, so the total is 2 + 4 = 6.
        var overview = CostAggregator.Aggregate(entries, new DateRange(Today.AddDays(-9), Today.AddDays(-5)), 31);

        Assert.Equal(6m, overview.Total.Amount);
        Assert.Equal(Granularity.Daily, overview.Granularity);
        // Each of the five days gets its own bucket, and the three days without entries hold zero.
        Assert.Equal([2m, 0m, 0m, 0m, 4m], overview.Buckets.Select(b => b.Total));
        Assert.Empty(overview.Buckets[1].Models);
        Assert.Equal(Today.AddDays(-9), overview.Buckets[0].Start);
    }

    [Fact]
    public void A_range_longer_than_the_threshold_is_monthly_and_the_open_range_starts_at_the_earliest_entry()
    {
        var first = new DateOnly(2026, 1, 31);
        CostEntry At(DateOnly day, decimal cost) => new(day, "Codex", "api", "GPT 5", new TokenUsage(1, 0, 0, 0, 0), new Money(cost));
        var entries = new[] { At(first, 1m), At(new DateOnly(2026, 3, 2), 2m), At(new DateOnly(2026, 3, 30), 3m) };

        // The open start is replaced by the earliest entry, 31 January, so the buckets begin with
        // January.
        var open = CostAggregator.Aggregate(entries, new DateRange(DateOnly.MinValue, new DateOnly(2026, 3, 31)), 31);
        var thirtyOne = CostAggregator.Aggregate(entries, new DateRange(new DateOnly(2026, 3, 1), new DateOnly(2026, 3, 31)), 31);

        Assert.Equal(Granularity.Monthly, open.Granularity);
        Assert.Equal([new DateOnly(2026, 1, 1), new DateOnly(2026, 2, 1), new DateOnly(2026, 3, 1)], open.Buckets.Select(b => b.Start));
        // March holds 2 + 3 = 5. February has no entries but still keeps its zero bucket.
        Assert.Equal([1m, 0m, 5m], open.Buckets.Select(b => b.Total));
        // 1 to 31 March is exactly 31 days, equal to the threshold, so the range stays daily.
        Assert.Equal(Granularity.Daily, thirtyOne.Granularity);
        Assert.Equal(31, thirtyOne.Buckets.Count);
    }

    [Fact]
    public void An_unpriced_model_adds_no_spend_but_its_tokens_count_and_no_entries_give_no_busiest_day()
    {
        var overview = CostAggregator.Aggregate([Entry(1, null, "Fable 5", input: 500), Entry(1, 3m)], new DateRange(Today.AddDays(-6), Today), 31);
        var empty = CostAggregator.Aggregate([], new DateRange(Today.AddDays(-6), Today), 31);

        Assert.Equal(3m, overview.Total.Amount);
        // The unpriced Fable 5 entry adds nothing to the spend of 3, but its 500 input tokens join
        // the other entry's 10.
        Assert.Equal(510, overview.Tokens.Input);
        Assert.Equal(14, overview.Tokens.CacheWrite);
        Assert.Equal(new NamedCost("Fable 5", 0m), overview.Models[^1]);
        Assert.Null(empty.BusiestDay);
        // With no entries at all, the seven-day range still gives one bucket per day.
        Assert.Equal(7, empty.Buckets.Count);
        Assert.Equal(0, empty.ActiveDays);
    }
}
