namespace Bravibex.Domain;

/// <summary>
/// A monetary amount. Exact decimal, not a float: a drifting cost total is a lie the
/// analytics view cannot afford to show. Carries no currency — every figure Bravibex
/// computes is USD.
/// </summary>
public readonly record struct Money(decimal Amount)
{
    /// <summary>No cost, the additive identity for folding a series of prices into a total.</summary>
    public static Money Zero => new(decimal.Zero);
}
