namespace Bravibex.Domain;

/// <summary>
/// Reads an MCP server identity out of a raw tool name, and turns a server identity into the
/// label the gallery shows.
/// </summary>
/// <remarks>
/// Claude Code names an MCP tool in the <c>mcp__server__tool</c> form, and a built-in tool carries
/// no server at all.
/// </remarks>
public static class McpToolName
{
    private const string Prefix = "mcp__";

    /// <summary>Whether a tool name is a Claude Code MCP call at all.</summary>
    public static bool IsMcpTool(string? toolName) =>
        toolName is not null && toolName.StartsWith(Prefix, StringComparison.Ordinal);

    /// <summary>
    /// The server identity a tool name carries, e.g. <c>github</c> for
    /// <c>mcp__github__search_issues</c>. <c>false</c> both for a built-in name, which has no
    /// server, and for a bare MCP prefix.
    /// </summary>
    public static bool TryGetServer(string? toolName, out string server)
    {
        server = string.Empty;
        // Null and non-MCP names stop here, with server left empty, so callers can rely on the out
        // value never being null.
        if (!IsMcpTool(toolName)) return false;

        // The null-forgiving operator holds because IsMcpTool already returned false for null.
        var rest = toolName![Prefix.Length..];
        // Only the first "__" after the prefix splits server from tool, so
        // "mcp__github__search__issues" gives "github".
        var separator = rest.IndexOf("__", StringComparison.Ordinal);
        // With no separator the whole remainder is the server: "mcp__github" yields "github". A
        // bare "mcp__" yields the empty string and the method returns false.
        server = separator > 0 ? rest[..separator] : rest;
        return server.Length > 0;
    }

    /// <summary>The display label for a server identity — its first letter uppercased.</summary>
    /// <remarks>
    /// <paramref name="server"/> is meant to come from <see cref="TryGetServer"/>, which never
    /// yields the empty string. The empty case still returns the original string so the method
    /// stays total.
    /// </remarks>
    public static string ServerLabel(string server) =>
        string.IsNullOrEmpty(server) ? server : char.ToUpperInvariant(server[0]) + server[1..];

    /// <summary>
    /// The display group a tool name belongs to — the server's label for an MCP call, the raw name
    /// for anything else (a built-in, or a name that is not MCP at all).
    /// </summary>
    public static string? DisplayGroup(string? toolName) =>
        TryGetServer(toolName, out var server) ? ServerLabel(server) : toolName;
}
