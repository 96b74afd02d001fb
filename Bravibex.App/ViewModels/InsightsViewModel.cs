namespace Bravibex.App.ViewModels;

/// <summary>
/// Insights. These compute from the whole indexed history, not a default 30-day view, so the range
/// selector is hidden.
/// </summary>
public sealed class InsightsViewModel : PageViewModelBase
{
    public InsightsViewModel()
        : base(
            "insights",
            "Insights",
            "Everything at a glance: computed across your full 187-day history, not just 30 days",
            showBackToInsights: false)
    {
        // As on History, the constructor loads nothing, so the first load is marked complete
        // straight away.
        MarkFirstLoadComplete();
    }
}
