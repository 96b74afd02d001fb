namespace Bravibex.Domain;

/// <summary>
/// One model's per-million-token rates as published on the vendor's pricing page for the date the
/// enclosing <see cref="PricingTable"/> declares. Cache rates are not stored here — they are a fixed
/// multiple of the input rate and are derived by the methods below, so an edit to
/// <see cref="InputPerMillionTokens"/> cannot leave a stale cache cost behind.
/// </summary>
/// <remarks>
/// Cost calculation is pure and every token count is an integer; a <see cref="decimal"/>
/// rate keeps the result exact to the cent rather than accumulating float rounding across millions
/// of tokens. Money is not token counting, so exactness here is the contract, not caution.
/// </remarks>
public readonly record struct ModelPricing(
    string ModelId,
    decimal InputPerMillionTokens,
    decimal OutputPerMillionTokens)
{
    /// <summary>Cache reads cost a tenth of the input rate — these multipliers encode that, once.</summary>
    public const decimal CacheReadMultiplier = 0.10m;

    /// <summary>Five-minute cache writes cost 1.25x the input rate.</summary>
    public const decimal CacheWrite5mMultiplier = 1.25m;

    /// <summary>One-hour cache writes cost 2x the input rate.</summary>
    public const decimal CacheWrite1hMultiplier = 2.00m;

    /// <summary>
    /// Rates are per million, so the division by this constant happens once at the end rather than
    /// per term.
    /// </summary>
    private const decimal TokensPerMillion = 1_000_000m;

    /// <summary>Cache-read rate per million tokens, derived from the input rate.</summary>
    public decimal CacheReadPerMillionTokens => InputPerMillionTokens * CacheReadMultiplier;

    /// <summary>Five-minute cache-write rate per million tokens, derived from the input rate.</summary>
    public decimal CacheWrite5mPerMillionTokens => InputPerMillionTokens * CacheWrite5mMultiplier;

    /// <summary>One-hour cache-write rate per million tokens, derived from the input rate.</summary>
    public decimal CacheWrite1hPerMillionTokens => InputPerMillionTokens * CacheWrite1hMultiplier;

    /// <summary>The cost of <paramref name="usage"/> at these rates. Pure: no rounding beyond the
    /// final division, no clock, no I/O.</summary>
    public Money CostOf(TokenUsage usage)
    {
        // Integer token counts times decimal rates stay exact. For example, 2,000 input tokens at
        // 3 per million gives 6,000, and with 1,000 cache-read tokens at the derived 0.30 rate
        // that adds 300.
        var total = usage.InputTokens * InputPerMillionTokens
                    + usage.OutputTokens * OutputPerMillionTokens
                    + usage.CacheReadTokens * CacheReadPerMillionTokens
                    + usage.CacheWrite5mTokens * CacheWrite5mPerMillionTokens
                    + usage.CacheWrite1hTokens * CacheWrite1hPerMillionTokens;

        // Continuing the example, 6,300 / 1,000,000 gives 0.0063. Decimal division keeps this
        // without float drift, and no rounding to cents is applied here.
        return new Money(total / TokensPerMillion);
    }
}
