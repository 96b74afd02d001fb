using Bravibex.Domain;

namespace Bravibex.Infrastructure.Cost;

/// <summary>Where the Costs page reads its priced responses from: one source per agent.</summary>
public interface ICostSource
{
    Task<IReadOnlyList<CostEntry>> LoadEntriesAsync(CancellationToken cancellationToken);
}

/// <summary>
/// One priced response: its local calendar day, source label, project, model label, tokens, and
/// cost, which is <c>null</c> for a model without a rate (never a zero).
/// </summary>
public sealed record CostEntry(DateOnly Day, string Source, string Project, string Model, TokenUsage Tokens, Money? Cost);

/// <summary>A range of calendar days, both ends included; a <see cref="DateOnly.MinValue"/> start is open ("all").</summary>
public sealed record DateRange(DateOnly Start, DateOnly End);

public enum Granularity
{
    Daily,
    Monthly,
}

/// <summary>A name and what it cost, for the model, source and project lists.</summary>
public sealed record NamedCost(string Name, decimal Cost);

/// <summary>Token counts by kind, with both kinds of cache write in <see cref="CacheWrite"/>.</summary>
public sealed record TokenTotals(long Input, long Output, long CacheRead, long CacheWrite);

/// <summary>One day (or month) of the chart and the table.</summary>
public sealed record CostBucket(
    DateOnly Start,
    decimal Total,
    IReadOnlyDictionary<string, decimal> BySource,
    IReadOnlyList<string> Models,
    TokenTotals Tokens);

/// <summary>Everything the Costs page shows for one range.</summary>
public sealed record CostOverview(
    Money Total,
    int ActiveDays,
    IReadOnlyList<NamedCost> Models,
    IReadOnlyList<NamedCost> Sources,
    IReadOnlyList<NamedCost> Projects,
    DateOnly? BusiestDay,
    Money BusiestDayCost,
    TokenTotals Tokens,
    IReadOnlyList<CostBucket> Buckets,
    Granularity Granularity);
