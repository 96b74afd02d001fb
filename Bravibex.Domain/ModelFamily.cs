namespace Bravibex.Domain;

/// <summary>
/// Maps a raw model id — exactly as it appears in a transcript — to the short name the cockpit
/// shows. Ids are matched by longest prefix so dated variants (<c>claude-opus-4-8-20260801</c>)
/// still resolve.
/// </summary>
/// <remarks>
/// Pure, like <see cref="PricingTable"/>: the same id always yields the same label, with no I/O.
/// </remarks>
public static class ModelFamily
{
    private readonly record struct ModelEntry(string Prefix, string Label, string Family);

    private static readonly ModelEntry[] Labels =
    [
        // Claude — Anthropic. Newest first within each family, purely for readability; lookup
        // always takes the longest matching prefix, so order never changes a result. Fable 5 and
        // Mythos 5 are Anthropic's frontier tier — a separate Frontier family below.
        new("claude-opus-5", "Opus 5", "Opus"),
        new("claude-opus-4-8", "Opus 4.8", "Opus"),
        new("claude-opus-4-7", "Opus 4.7", "Opus"),
        new("claude-opus-4-6", "Opus 4.6", "Opus"),
        new("claude-opus-4-5", "Opus 4.5", "Opus"),
        new("claude-opus-4-1", "Opus 4.1", "Opus"),
        new("claude-opus-4", "Opus 4", "Opus"),
        new("claude-3-opus", "Opus 3", "Opus"),
        new("claude-sonnet-5", "Sonnet 5", "Sonnet"),
        new("claude-sonnet-4-6", "Sonnet 4.6", "Sonnet"),
        new("claude-sonnet-4-5", "Sonnet 4.5", "Sonnet"),
        new("claude-sonnet-4", "Sonnet 4", "Sonnet"),
        new("claude-3-7-sonnet", "Sonnet 3.7", "Sonnet"),
        new("claude-3-5-sonnet", "Sonnet 3.5", "Sonnet"),
        new("claude-3-sonnet", "Sonnet 3", "Sonnet"),
        new("claude-haiku-4-5", "Haiku 4.5", "Haiku"),
        new("claude-3-5-haiku", "Haiku 3.5", "Haiku"),
        new("claude-3-haiku", "Haiku 3", "Haiku"),
        new("claude-fable-5", "Fable 5", "Frontier"),
        new("claude-mythos-5", "Mythos 5", "Frontier"),
        new("claude-mythos-preview", "Mythos Preview", "Frontier"),

        // GPT — OpenAI, the Codex source. Newest generation first; lookup is longest-prefix, so
        // the order never changes a result.
        new("gpt-5.6-sol", "GPT 5.6 Sol", "GPT"),
        new("gpt-5.6-terra", "GPT 5.6 Terra", "GPT"),
        new("gpt-5.6-luna", "GPT 5.6 Luna", "GPT"),
        new("gpt-5.5", "GPT 5.5", "GPT"),
        new("gpt-5.5-pro", "GPT 5.5 Pro", "GPT"),
        new("gpt-5.4", "GPT 5.4", "GPT"),
        new("gpt-5.4-mini", "GPT 5.4 Mini", "GPT"),
        new("gpt-5.4-nano", "GPT 5.4 Nano", "GPT"),
        new("gpt-5.4-pro", "GPT 5.4 Pro", "GPT"),
        new("gpt-5.3-codex", "GPT 5.3 Codex", "GPT"),
        new("gpt-5.2", "GPT 5.2", "GPT"),
        new("gpt-5.2-codex", "GPT 5.2 Codex", "GPT"),
        new("gpt-5.1", "GPT 5.1", "GPT"),
        new("gpt-5.1-codex", "GPT 5.1 Codex", "GPT"),
        new("gpt-5", "GPT 5", "GPT"),
        new("gpt-5-mini", "GPT 5 Mini", "GPT"),
        new("gpt-5-nano", "GPT 5 Nano", "GPT"),
        new("gpt-5-codex", "GPT 5 Codex", "GPT"),
        new("o4-mini", "o4-mini", "GPT"),
        new("o3", "o3", "GPT"),

    ];

    /// <summary>The label given to any model id no entry matches.</summary>
    public const string Unknown = "unknown";

    /// <summary>
    /// The display label for a raw model id: the table entry whose prefix is the longest match,
    /// or the raw id itself when nothing in the table matches (never a hardcoded generic name —
    /// the id is the honest fallback).
    /// </summary>
    public static string Of(string modelId)
    {
        // Null, empty and whitespace ids all collapse to Unknown instead of echoing a blank label
        // back to the view.
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return Unknown;
        }

        ModelEntry? best = null;
        foreach (var entry in Labels)
        {
            // Ordinal prefix test: "gpt-5.5-pro-2026" matches both "gpt-5.5" and "gpt-5.5-pro".
            // The longer prefix wins, giving "GPT 5.5 Pro", so table order never decides between
            // them.
            if (modelId.StartsWith(entry.Prefix, StringComparison.Ordinal) &&
                (best is null || entry.Prefix.Length > best.Value.Prefix.Length))
            {
                best = entry;
            }
        }

        // An id nothing matches is returned unchanged, e.g. "mistral-large" shows as itself, not
        // as Unknown.
        return best?.Label ?? modelId;
    }

    /// <summary>
    /// The model family — <c>Opus</c>, <c>Sonnet</c>, <c>Haiku</c>, <c>Frontier</c>, or <c>GPT</c> —
    /// behind a display label, or <see cref="Unknown"/> for a label the table does not recognise.
    /// Family filtering matches against this rather than exact labels, so the whole upgrade chain —
    /// every Opus version — answers to one filter.
    /// </summary>
    public static string FamilyOf(string label) =>
        Labels.Where(entry => string.Equals(entry.Label, label, StringComparison.Ordinal))
              .Select(entry => entry.Family)
              .FirstOrDefault() ?? Unknown;

    /// <summary>
    /// The position of a display label within its family in the table. <c>0</c> when the label is
    /// unrecognised. The model-upgrade pattern pairs two labels in a family by version rank rather
    /// than lexically, because string comparison puts Haiku before Opus and 4.10 before 4.9.
    /// </summary>
    public static int VersionRankOf(string label)
    {
        // FamilyOf takes a display label, not a raw id. Passing "claude-opus-4-8" gives Unknown,
        // whereas "Opus 4.8" gives "Opus".
        var family = FamilyOf(label);
        // The rank is the label's index among that family's rows in table order, so reordering the
        // table changes ranks. For example, "Opus 5" is 0, "Opus 4.8" is 1 and "Opus 4.7" is 2,
        // and an unrecognised label also yields 0 through FirstOrDefault.
        return Labels.Where(entry => string.Equals(entry.Family, family, StringComparison.Ordinal))
                     .Select((entry, index) => (entry.Label, index))
                     .Where(pair => string.Equals(pair.Label, label, StringComparison.Ordinal))
                     .Select(pair => pair.index)
                     .FirstOrDefault();
    }
}
