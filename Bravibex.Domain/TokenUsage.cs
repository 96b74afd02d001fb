namespace Bravibex.Domain;

/// <summary>
/// Whole token counts of one priced response (or a sum of them), split the way the rates are:
/// input, output, cache reads, and the two kinds of cache writes.
/// </summary>
public readonly record struct TokenUsage(
    long InputTokens,
    long OutputTokens,
    long CacheReadTokens,
    long CacheWrite5mTokens,
    long CacheWrite1hTokens);
