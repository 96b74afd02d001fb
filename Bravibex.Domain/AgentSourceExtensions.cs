namespace Bravibex.Domain;

/// <summary>
/// Presentation helpers for <see cref="AgentSource"/> — the human label each source is shown
/// under wherever the cockpit offers a source filter.
/// </summary>
public static class AgentSourceExtensions
{
    /// <summary>The display name a source is shown under in a filter or a source badge.</summary>
    /// <remarks>The real product names — "Claude Code" and "Codex" — rather than the bare enum
    /// names, so a person scanning the analytics sees what the tools are called.</remarks>
    public static string Label(this AgentSource source) => source switch
    {
        AgentSource.ClaudeCode => "Claude Code",
        AgentSource.Codex => "Codex",
        _ => source.ToString(),
    };
}
