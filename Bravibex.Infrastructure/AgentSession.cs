using Bravibex.Domain;

namespace Bravibex.Infrastructure;

/// <summary>
/// One agent session as read from its file: the plain in-memory model that the cost, pulse and
/// rhythm sources share (shared/transcripts.md says which lines give which figure).
/// </summary>
public sealed class AgentSession
{
    public string SessionId { get; set; } = string.Empty;
    public AgentSource Source { get; init; }

    /// <summary>The last segment of the session's working directory.</summary>
    public string Project { get; set; } = string.Empty;
    public string FirstPrompt { get; set; } = string.Empty;
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset LastAt { get; set; }

    /// <summary>Every priced response, each counted once.</summary>
    public List<PricedResponse> Responses { get; } = [];

    /// <summary>The times of the prompts the user typed.</summary>
    public List<DateTimeOffset> Prompts { get; } = [];

    /// <summary>The time of every timestamped line, in file order.</summary>
    public List<DateTimeOffset> Events { get; } = [];
    public List<ToolCall> ToolCalls { get; } = [];
    public int Interruptions { get; set; }
    public int Rejections { get; set; }
    public int ApiErrors { get; set; }
    public List<long> TurnDurationsMs { get; } = [];

    /// <summary>Completed turns: the agent ended its turn and handed back to the user.</summary>
    public int Turns { get; set; }

    /// <summary>Typed prompts and agent replies.</summary>
    public int MessageCount { get; set; }

    /// <summary>The context in use after the latest response, and how it grew over time.</summary>
    public long ContextTokens { get; set; }
    public List<(DateTimeOffset At, long Tokens)> ContextHistory { get; } = [];

    /// <summary>The window the file itself reports (Codex only), 0 when none.</summary>
    public long ReportedContextWindow { get; set; }
    public string LastModel { get; set; } = string.Empty;

    /// <summary>True when the latest entry ended the agent's turn, so it waits for the user.</summary>
    public bool TurnEnded { get; set; }
}

/// <summary>One response the agent was billed for.</summary>
public sealed record PricedResponse(DateTimeOffset At, string ModelId, TokenUsage Usage);

/// <summary>One tool call and what it touched; <see cref="ReturnedAt"/> is set once its result arrived.</summary>
public sealed class ToolCall
{
    public string Id { get; init; } = string.Empty;
    public DateTimeOffset At { get; init; }
    public string Name { get; init; } = string.Empty;
    public bool Failed { get; set; }
    public DateTimeOffset? ReturnedAt { get; set; }
    public bool IsShell { get; init; }
    public string? McpServer { get; init; }
    public string? EditedFile { get; init; }
    public string? Skill { get; init; }
    public string? SubAgentType { get; init; }
    public string? RuleFile { get; init; }
}
