namespace Bravibex.App.ViewModels;

/// <summary>One ranked row of a Rhythm top-10 list (skills, subagents, rules).
/// Pure formatted strings — the gold #1 rows keep their accent via the badge brush keys.</summary>
public sealed record RankedItem(
    string Rank, string Name, string Count,
    string BadgeBrushKey, string BadgeTextBrushKey);
