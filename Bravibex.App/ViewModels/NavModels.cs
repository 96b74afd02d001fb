/*
 * Row data for the left navigation panel: NavLink holds a page key, title, icon key and the shared
 * select command, and the main window's Navigate sets IsActive true only on the link whose Key
 * matches the page it moved to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bravibex.App.ViewModels;

public sealed record NavHeader(string Label);

/// One top-tier row of the left panel. `Badge` is an optional count chip on the row itself.
public sealed partial class NavLink : ObservableObject
{
    public NavLink(string key, string title, string iconKey, IRelayCommand selectCommand, string? badge = null)
    {
        Key = key;
        Title = title;
        IconKey = iconKey;
        SelectCommand = selectCommand;
        Badge = badge;
    }

    public string Key { get; }
    public string Title { get; }
    public string IconKey { get; }
    public IRelayCommand SelectCommand { get; }
    public string? Badge { get; }
    /// <summary>
    /// Badge never changes after construction, so this needs no change notification.
    /// </summary>
    public bool HasBadge => Badge is not null;

    [ObservableProperty] private bool _isActive;
}

public sealed record ProjectCost(string Project, string BrushKey, string Usd, double BarFraction);
