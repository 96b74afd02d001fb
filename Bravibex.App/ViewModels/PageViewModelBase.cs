/*
 * Base for each navigable page: the key the main window indexes pages by, display text, and a
 * one-shot first-load signal the startup overlay awaits before hiding.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Bravibex.App.ViewModels;

public abstract class PageViewModelBase : ViewModelBase
{
    /// <summary>
    /// Asynchronous continuations keep awaiting code from running inline inside
    /// MarkFirstLoadComplete.
    /// </summary>
    private readonly TaskCompletionSource _firstLoadCompleted =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    protected PageViewModelBase(string navKey, string title, string subtitle, bool showBackToInsights = false)
    {
        NavKey = navKey;
        Title = title;
        Subtitle = subtitle;
        ShowBackToInsights = showBackToInsights;
    }

    public string NavKey { get; }
    public string Title { get; }
    public string Subtitle { get; }
    public bool ShowBackToInsights { get; }
    public Task FirstLoadCompleted => _firstLoadCompleted.Task;

    public virtual void OnActivated()
    {
    }

    public virtual void OnDeactivated()
    {
    }

    /// <summary>
    /// TrySetResult makes repeat calls harmless; only the first completes the task.
    /// </summary>
    protected void MarkFirstLoadComplete() => _firstLoadCompleted.TrySetResult();
}
