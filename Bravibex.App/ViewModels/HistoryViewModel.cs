namespace Bravibex.App.ViewModels;

/// <summary>
/// History and recall. Search works even over sessions Claude Code has already deleted.
/// </summary>
public sealed class HistoryViewModel : PageViewModelBase
{
    public HistoryViewModel()
        : base(
            "history",
            "History & Recall",
            "Search your full archive, including sessions Claude Code already deleted",
            showBackToInsights: true)
    {
        // Nothing is fetched during construction, so the first load is marked complete
        // immediately.
        MarkFirstLoadComplete();
    }
}
