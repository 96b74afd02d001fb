namespace Bravibex.Domain;

/// <summary>
/// One slot of the notification gauge: how heavy a stretch of time was and how many agent
/// notifications it produced. Both are per-slot, so the strip measures a rhythm rather than a
/// running length.
/// </summary>
public sealed record HeatPoint(double Intensity, int Count);
