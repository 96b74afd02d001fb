/*
 * Loads one agent's archived sessions and copies each into a SessionMetrics for the Rhythm page,
 * dropping sessions with no recorded events.
 */
using Bravibex.Domain;
using Bravibex.Infrastructure.Archiving;

namespace Bravibex.Infrastructure.Rhythm;

/// <summary>One agent's sessions for the Rhythm page, read from the archive.</summary>
public sealed class ArchiveSignalsSource : ISessionSignalsSource
{
    private readonly SessionArchive _archive;
    private readonly AgentSource _source;

    public ArchiveSignalsSource(SessionArchive archive, AgentSource source)
    {
        _archive = archive;
        _source = source;
    }

    public async Task<IReadOnlyList<SessionMetrics>> LoadSessionsAsync(CancellationToken cancellationToken)
    {
        var sessions = await _archive.LoadAsync(_source, cancellationToken);
        // The spreads copy the event, prompt and tool-call lists into new collections held by the
        // metrics.
        return sessions
            .Where(s => s.Events.Count > 0)
            .Select(s => new SessionMetrics(s.SessionId, s.Source, s.StartedAt, s.LastAt, [.. s.Events], [.. s.Prompts],
                [.. s.ToolCalls], s.Interruptions, s.Rejections))
            .ToList();
    }
}
