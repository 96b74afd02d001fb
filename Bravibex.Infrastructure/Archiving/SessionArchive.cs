using Bravibex.Domain;

namespace Bravibex.Infrastructure.Archiving;

/// <summary>
/// Bravibex's own copy of every session file, so a session that Claude Code deleted still counts.
/// The archive lives in the user's local data folder (<c>$XDG_DATA_HOME</c>, else
/// <c>~/.local/share</c>) under <c>Bravibex/</c>, one folder per agent that mirrors the agent's own.
/// </summary>
public sealed class SessionArchive
{
    private readonly ArchiveSweepProgress _progress;
    private readonly string _archiveRoot;
    private readonly Func<AgentSource, string> _agentRoot;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private readonly SessionCache _parsed = new();

    public SessionArchive(ArchiveSweepProgress progress)
        : this(progress, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify), "Bravibex"), SessionFiles.RootOf)
    {
    }

    public SessionArchive(ArchiveSweepProgress progress, string archiveRoot, Func<AgentSource, string> agentRoot)
    {
        _progress = progress;
        _archiveRoot = archiveRoot;
        _agentRoot = agentRoot;
    }

    /// <summary>
    /// The sweep run once at start: copies each agent's new or grown session files into the archive,
    /// then reads every archived file. <see cref="ArchiveSweepProgress.InitialSweepCompleted"/>
    /// completes when it ends, whether it worked or not.
    /// </summary>
    public async Task RunInitialSweepAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await _gate.WaitAsync(cancellationToken);
            try
            {
                await Task.Run(() =>
                {
                    _progress.CurrentPhase = ArchiveSweepPhase.ClaudeWalk;
                    Copy(AgentSource.ClaudeCode);
                    _progress.CurrentPhase = ArchiveSweepPhase.CodexWalk;
                    Copy(AgentSource.Codex);
                    _progress.CurrentPhase = ArchiveSweepPhase.AnalyzeSessions;
                    Analyze(AgentSource.ClaudeCode);
                    Analyze(AgentSource.Codex);
                }, cancellationToken);
            }
            finally
            {
                _gate.Release();
            }
        }
        finally
        {
            _progress.CurrentPhase = ArchiveSweepPhase.Completed;
            _progress.MarkInitialSweepCompleted();
        }
    }

    /// <summary>
    /// Every archived session of one agent, after bringing in the files that changed since the
    /// last read. Waits for the initial sweep, so nothing is read from a half-copied archive.
    /// </summary>
    public async Task<IReadOnlyList<AgentSession>> LoadAsync(AgentSource source, CancellationToken cancellationToken)
    {
        await _progress.InitialSweepCompleted.WaitAsync(cancellationToken);
        await _gate.WaitAsync(cancellationToken);
        try
        {
            return await Task.Run(() =>
            {
                Copy(source);
                return Analyze(source);
            }, cancellationToken);
        }
        finally
        {
            _gate.Release();
        }
    }

    private string ArchiveRootOf(AgentSource source) =>
        Path.Combine(_archiveRoot, source == AgentSource.ClaudeCode ? "claude" : "codex");

    /// <summary>Copies every session file (sub-agent files too) that is new or has grown.</summary>
    private void Copy(AgentSource source)
    {
        var from = SessionFiles.SessionsFolder(source, _agentRoot(source));
        if (!Directory.Exists(from)) return;
        var to = SessionFiles.SessionsFolder(source, ArchiveRootOf(source));

        foreach (var file in Directory.EnumerateFiles(from, "*.jsonl", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            var copy = new FileInfo(target);
            if (copy.Exists && copy.Length >= new FileInfo(file).Length) continue;
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    /// <summary>Reads the archived files of one agent, parsing again only those that changed.</summary>
    private List<AgentSession> Analyze(AgentSource source)
    {
        return SessionFiles.List(source, ArchiveRootOf(source)).Select(file => _parsed.Read(source, new FileInfo(file))).ToList();
    }
}
