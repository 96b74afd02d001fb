namespace Bravibex.Infrastructure.Archiving;

/// <summary>The steps of the archive sweep, in the order it runs them.</summary>
public enum ArchiveSweepPhase
{
    Starting,
    ClaudeWalk,
    CodexWalk,
    AnalyzeSessions,
    Completed,
}

/// <summary>
/// What the archive sweep is doing now, and a task that completes, also on failure, once the
/// first sweep has ended.
/// </summary>
public sealed class ArchiveSweepProgress
{
    private readonly TaskCompletionSource _initialSweep = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private volatile ArchiveSweepPhase _currentPhase;

    public ArchiveSweepPhase CurrentPhase
    {
        get => _currentPhase;
        set => _currentPhase = value;
    }

    public Task InitialSweepCompleted => _initialSweep.Task;

    public void MarkInitialSweepCompleted() => _initialSweep.TrySetResult();
}
