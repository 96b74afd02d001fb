namespace Bravibex.Domain;

/// <summary>
/// One slot of the working-rhythm heatmap: how heavy a stretch of time was and how many agent
/// events it held. Both are per-slot, so the map measures a rhythm rather than a
/// running length.
/// </summary>
public sealed record HeatPoint(double Intensity, int Count);
