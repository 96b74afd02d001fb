namespace Bravibex.Domain;

/// <summary>
/// Read-only lookup of each model's context-window capacity — the number of tokens one session of
/// that model can hold at once. Like <see cref="PricingTable"/> it is point-in-time: the table
/// records the date it is effective, so a launch that changes a window is a date-stamped row rather
/// than an edit. Pure.
/// </summary>
/// <remarks>
/// The figures are the published windows for the current Claude generation: Opus 4.6 and later,
/// Sonnet 4.6 and later, and Fable and Mythos are 1M-token models; Opus 4.5 and Haiku 4.5 are 200K.
/// A model the table does not list is unknown rather than assumed — it gets no window, so its
/// context fill simply shows none.
/// <para>
/// Longest-prefix matching mirrors <see cref="PricingTable"/>: a dated model id such as
/// <c>claude-opus-4-8-20260801</c> still resolves to <c>claude-opus-4-8</c>, and a more specific row
/// always wins over the row it extends.
/// </para>
/// </remarks>
public sealed class ContextWindowTable
{
    private readonly IReadOnlyList<ModelContextWindow> _entries;

    public ContextWindowTable(DateOnly effectiveDate, IReadOnlyList<ModelContextWindow> entries)
    {
        EffectiveDate = effectiveDate;
        _entries = entries;
    }

    /// <summary>The date these windows were current from — displayed so a fill percentage is dated.</summary>
    public DateOnly EffectiveDate { get; }

    /// <summary>The context-window capacity, in tokens, of a model given its full id, or <c>null</c> when not listed.</summary>
    /// <remarks>Matching is by the longest listed prefix, so both the bare id and a dated variant resolve.</remarks>
    public long? Find(string modelId)
    {
        // Blank or whitespace ids match nothing and return null before the scan, so they never
        // pick up a row's window.
        if (string.IsNullOrWhiteSpace(modelId)) return null;

        long? window = null;
        // Starting below zero lets the first matching row win whatever its length. The strict
        // greater-than keeps the earlier row when two listed prefixes have the same length, so a
        // duplicate id resolves to its first entry.
        var best = -1;
        foreach (var entry in _entries)
        {
            // Ordinal and case-sensitive, so "claude-opus-4-8-20260801" matches both
            // "claude-opus-4-8" and nothing shorter of another family. Row order in the list never
            // changes the result, only prefix length does.
            if (modelId.StartsWith(entry.ModelId, StringComparison.Ordinal) &&
                entry.ModelId.Length > best)
            {
                window = entry.Window;
                best = entry.ModelId.Length;
            }
        }

        // Null means the model is unlisted. Callers must not treat it as a zero-token window.
        return window;
    }

    /// <summary>The capacity of the 1M-token context window — Opus 4.6, Sonnet 4.6, Fable, Mythos, and later.</summary>
    public const long ExtendedWindow = 1_000_000L;

    /// <summary>The capacity of the established 200K-token context window — Opus 4.5 and Haiku 4.5.</summary>
    public const long StandardWindow = 200_000L;

    /// <summary>The table in force today, dated by when its windows were verified.</summary>
    public static ContextWindowTable Current() => new(new DateOnly(2026, 7, 26),
    [
        // Opus 4.6 onward carry the 1M-token window.
        new ModelContextWindow("claude-opus-5", ExtendedWindow),
        new ModelContextWindow("claude-opus-4-8", ExtendedWindow),
        new ModelContextWindow("claude-opus-4-7", ExtendedWindow),
        new ModelContextWindow("claude-opus-4-6", ExtendedWindow),
        // Opus 4.5 stayed on the 200K window.
        new ModelContextWindow("claude-opus-4-5", StandardWindow),

        new ModelContextWindow("claude-sonnet-5", ExtendedWindow),
        new ModelContextWindow("claude-sonnet-4-6", ExtendedWindow),

        // Haiku 4.5 has the 200K window.
        new ModelContextWindow("claude-haiku-4-5", StandardWindow),

        // Fable and Mythos run on the 1M-token window.
        new ModelContextWindow("claude-fable-5", ExtendedWindow),
        new ModelContextWindow("claude-mythos-5", ExtendedWindow),
    ]);
}
