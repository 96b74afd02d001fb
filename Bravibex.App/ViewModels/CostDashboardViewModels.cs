using CommunityToolkit.Mvvm.ComponentModel;

namespace Bravibex.App.ViewModels;

/// <summary>One bar of the cost chart: a date, its stacked segments,
/// and the day's figures in the hover readout.</summary>
/// <param name="AxisLabel">The short date shown under the bar.</param>
/// <param name="Segments">The bar's stacked segments.</param>
/// <param name="Tooltip">The day's detail shown on hover.</param>
public sealed record CostBar(
    string AxisLabel,
    IReadOnlyList<CostSegment> Segments,
    string Tooltip);

/// <summary>One stacked segment — its pixel height within the chart and the key of its brush.</summary>
public sealed record CostSegment(double Px, string BrushKey);

/// <summary>One day's spend for the breakdown table, every figure already formatted.</summary>
public sealed record CostRow(
    string Date,
    string Models,
    string Input,
    string Output,
    string Cache,
    string Total);
