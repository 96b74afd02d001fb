namespace Bravibex.App.ViewModels;

/// Source label → palette brush key: one brush per agent, any other source the fallback.
internal static class SourcePalette
{
    public static string BrushFor(string sourceLabel) => sourceLabel switch
    {
        "Claude Code" => "AgentClaudeBrush",
        "Codex" => "AgentCodexBrush",
        _ => "AgentOtherBrush",
    };
}
