namespace Bravibex.Infrastructure.Rhythm;

/// <summary>A tool, skill, sub-agent type or rule file, and how often it was used.</summary>
public sealed record ToolUse(string Name, int Count)
{
    /// <summary>The names with their counts, most used first; nulls are not counted.</summary>
    internal static List<ToolUse> Rank(IEnumerable<string?> names) =>
        names.OfType<string>()
            .GroupBy(n => n, StringComparer.Ordinal)
            .Select(g => new ToolUse(g.Key, g.Count()))
            .OrderByDescending(t => t.Count)
            .ThenBy(t => t.Name, StringComparer.Ordinal)
            .ToList();
}
