namespace Bravibex.App.ViewModels;

/// <summary>Settings. A placeholder screen for now, so its first load is complete at once.</summary>
public sealed class SettingsViewModel : PageViewModelBase
{
    public SettingsViewModel()
        : base("settings", "Settings", "How Bravibex reads your agents' sessions")
    {
        MarkFirstLoadComplete();
    }
}
