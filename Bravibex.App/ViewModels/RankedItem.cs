namespace Bravibex.App.ViewModels;

/// <summary>One ranked row of a wrap-up card (top project / top by-tag / top client).
/// Pure formatted strings — the gold #1 rows keep their accent via the badge brush keys.</summary>
public sealed record RankedItem(
    string Rank, string Name, string Count,
    string BadgeBrushKey, string BadgeTextBrushKey);
