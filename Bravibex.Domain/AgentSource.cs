namespace Bravibex.Domain;

/// <summary>The coding agent whose session files a figure was read from.</summary>
public enum AgentSource
{
    ClaudeCode,
    Codex,
}
