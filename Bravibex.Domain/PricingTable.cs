namespace Bravibex.Domain;

/// <summary>
/// Read-only lookup of each model's published per-million-token rates. Point-in-time: the table
/// records the date it is effective, so a price change is a date-stamped row rather than an edit.
/// Pure.
/// </summary>
/// <remarks>
/// A model the table does not list is unpriced rather than assumed: <see cref="Find"/> gives
/// <c>null</c>, and <see cref="CostCalculator"/> passes that on, never a zero.
/// <para>
/// Longest-prefix matching mirrors <see cref="ContextWindowTable"/>: a dated model id such as
/// <c>claude-sonnet-4-5-20250929</c> still resolves to <c>claude-sonnet-4-5</c>, and a more specific
/// row always wins over the row it extends.
/// </para>
/// </remarks>
public sealed class PricingTable
{
    private readonly IReadOnlyList<ModelPricing> _entries;

    public PricingTable(DateOnly effectiveDate, IReadOnlyList<ModelPricing> entries)
    {
        EffectiveDate = effectiveDate;
        _entries = entries;
    }

    /// <summary>The date these rates were current from.</summary>
    public DateOnly EffectiveDate { get; }

    /// <summary>The rates of a model given its full id, or <c>null</c> when not listed.</summary>
    /// <remarks>Matching is by the longest listed prefix, so both the bare id and a dated variant resolve.</remarks>
    public ModelPricing? Find(string modelId)
    {
        // Blank or whitespace ids match nothing, so they never pick up a row's rates.
        if (string.IsNullOrWhiteSpace(modelId)) return null;

        ModelPricing? pricing = null;
        // As in ContextWindowTable: the first row of the longest matching length wins.
        var best = -1;
        foreach (var entry in _entries)
        {
            if (modelId.StartsWith(entry.ModelId, StringComparison.Ordinal) &&
                entry.ModelId.Length > best)
            {
                pricing = entry;
                best = entry.ModelId.Length;
            }
        }

        return pricing;
    }

    /// <summary>The table in force today: published list rates, USD per million tokens.</summary>
    public static PricingTable Current() => new(new DateOnly(2026, 7, 26),
    [
        new ModelPricing("claude-opus-4-6", 5m, 25m),
        new ModelPricing("claude-opus-4-5", 5m, 25m),
        new ModelPricing("claude-opus-4-1", 15m, 75m),
        // Opus 4 and Sonnet 4 end in "-2" so that only their dated 2025 ids match
        // (claude-opus-4-20250514), never Opus 4.5 or later.
        new ModelPricing("claude-opus-4-2", 15m, 75m),
        new ModelPricing("claude-3-opus", 15m, 75m),

        new ModelPricing("claude-sonnet-4-6", 3m, 15m),
        new ModelPricing("claude-sonnet-4-5", 3m, 15m),
        new ModelPricing("claude-sonnet-4-2", 3m, 15m),
        new ModelPricing("claude-3-7-sonnet", 3m, 15m),
        new ModelPricing("claude-3-5-sonnet", 3m, 15m),

        new ModelPricing("claude-haiku-4-5", 1m, 5m),
        new ModelPricing("claude-3-5-haiku", 0.80m, 4m),
        new ModelPricing("claude-3-haiku", 0.25m, 1.25m),

        // GPT-5.x ids this list lacks fall to the gpt-5 row by longest prefix.
        new ModelPricing("gpt-5", 1.25m, 10m),
        new ModelPricing("gpt-5-codex", 1.25m, 10m),
        new ModelPricing("gpt-5-mini", 0.25m, 2m),
        new ModelPricing("gpt-5-nano", 0.05m, 0.40m),
        new ModelPricing("gpt-5.1", 1.25m, 10m),
        new ModelPricing("gpt-5.2", 1.75m, 14m),
        new ModelPricing("o3", 2m, 8m),
        new ModelPricing("o4-mini", 1.10m, 4.40m),
    ]);
}
