using Bravibex.Domain;
using Bravibex.Infrastructure.Rhythm;

namespace Bravibex.Infrastructure.Pulse;

/// <summary>The sessions running now on this machine, read from one agent's own folder.</summary>
public interface IPulseSource
{
    Task<IReadOnlyList<LiveSession>> ReadSessionsAsync(CancellationToken cancellationToken);

    /// <summary>Today's events, each at its own time, to backfill the live feed.</summary>
    Task<IReadOnlyList<PulseEvent>> ReadHistoryAsync(CancellationToken cancellationToken);
}

/// <summary>
/// One live session. <see cref="Status"/> is "busy", "waiting" or "idle"; <see cref="ContextWindow"/>
/// is 0 when no window is known.
/// </summary>
public sealed record LiveSession(
    string SessionId,
    AgentSource Source,
    string Project,
    string FirstPrompt,
    DateTimeOffset StartedAt,
    string Status,
    long ContextTokens,
    long ContextWindow,
    IReadOnlyList<ModelCost> ModelCosts,
    LiveSessionDetail Detail);

/// <summary>What one priced model cost in a session.</summary>
public sealed record ModelCost(string ModelLabel, Money Cost);

/// <summary>The counts the focus panel and the chips show.</summary>
public sealed record LiveSessionDetail(
    long OutputTokens,
    int Turns,
    long LastTurnDurationMs,
    int MessageCount,
    int NativeToolCalls,
    IReadOnlyList<ToolUse> McpServers,
    IReadOnlyList<ToolUse> Skills,
    IReadOnlyList<ToolUse> SubAgents,
    int SubAgentsReturned,
    int Interruptions,
    int Rejections,
    int ToolErrors,
    int ApiErrors);

public sealed record PulseSnapshot(IReadOnlyList<LiveSession> Sessions, DateTimeOffset TakenAt);

public enum PulseEventKind
{
    Started,
    Ended,
    StatusChanged,
    ContextThreshold,
    SubAgentSpawned,
    SubAgentReturned,
}

/// <summary>One line of the live feed; <see cref="Detail"/> is the text it shows.</summary>
public sealed record PulseEvent(string SessionId, PulseEventKind Kind, string Project, string Detail, DateTimeOffset At);
