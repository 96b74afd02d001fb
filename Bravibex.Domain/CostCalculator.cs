namespace Bravibex.Domain;

/// <summary>
/// Prices <see cref="TokenUsage"/> using a <see cref="PricingTable"/>. Pure: same inputs, same
/// cost, no I/O. The one question it answers is "what did this cost, given the rates in force" —
/// it does not decide what to do about a model with no rate, which is the caller's call
/// (never silently priced at zero).
/// </summary>
public sealed class CostCalculator
{
    private readonly PricingTable _pricing;

    public CostCalculator(PricingTable pricing)
    {
        _pricing = pricing;
    }

    /// <summary>
    /// The cost of <paramref name="usage"/> on <paramref name="modelId"/>, or <c>null</c> when the
    /// model has no rate. <c>null</c> is deliberately distinct from a computed zero — a zero-cost
    /// session that merely did not know its model must not look identical to one that was free.
    /// </summary>
    public Money? Calculate(string modelId, TokenUsage usage)
    {
        // The lookup is delegated entirely to the table, so prefix matching for dated ids is
        // whatever PricingTable.Find does.
        var pricing = _pricing.Find(modelId);
        // An unlisted model yields null rather than Money.Zero, keeping "unpriced" distinguishable
        // from "free" in any total the caller folds.
        return pricing is null ? null : pricing.Value.CostOf(usage);
    }
}
