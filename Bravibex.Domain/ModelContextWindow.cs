namespace Bravibex.Domain;

/// <summary>
/// A model's context-window capacity — the number of tokens one session of it can hold at once —
/// keyed by the full model id.
/// </summary>
/// <remarks>
/// Model ids seen in transcripts can carry a dated suffix
/// (<c>claude-opus-4-8-20260801</c>), so lookup is by longest prefix rather than exact match — the
/// same rule as <see cref="ModelPricing"/>.
/// </remarks>
public readonly record struct ModelContextWindow(string ModelId, long Window);
