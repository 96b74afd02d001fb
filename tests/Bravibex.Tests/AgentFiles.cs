/*
 * Gives a test a throwaway folder tree with a claude, a codex and an archive branch, and builds
 * the lines those files hold. The static builders return anonymous objects shaped like Claude Code
 * and Codex session lines, and Append turns each into one JSON line in a file it creates if
 * needed. SweptArchiveAsync points a SessionArchive at the same tree and runs its initial sweep.
 * Dispose removes the whole tree, archive included.
 */
using System.Text.Json;
using Bravibex.Domain;
using Bravibex.Infrastructure;
using Bravibex.Infrastructure.Archiving;

namespace Bravibex.Tests;

/// <summary>A temporary home for both agents' session files and the archive, written line by line by a test.</summary>
public sealed class AgentFiles : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("bravibex-").FullName;
    public string ClaudeRoot => Path.Combine(Root, "claude");
    public string CodexRoot => Path.Combine(Root, "codex");
    public string ArchiveRoot => Path.Combine(Root, "archive");

    /// <summary>Noon, local time, <paramref name="daysAgo"/> days before today.</summary>
    public static DateTimeOffset Noon(int daysAgo) => new DateTimeOffset(DateTime.Today.AddDays(-daysAgo).AddHours(12));

    /// <summary>
    /// UTC with milliseconds and a trailing Z, the same pattern Clock.Stamp uses in the
    /// AgentStandIn program.
    /// </summary>
    public static string Stamp(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");

    /// <summary>
    /// The folder name is the cwd that Prompt writes, "/home/ana/" plus the project, with each
    /// slash turned into a dash.
    /// </summary>
    public string ClaudePath(string sessionId, string project = "web-shop") =>
        Path.Combine(ClaudeRoot, "projects", "-home-ana-" + project, sessionId + ".jsonl");

    /// <summary>
    /// The day and time in the folders and file name are fixed, whatever the timestamps inside the
    /// file say; only the session id varies.
    /// </summary>
    public string CodexPath(string sessionId) =>
        Path.Combine(CodexRoot, "sessions", "2026", "01", "01", "rollout-2026-01-01T10-00-00-" + sessionId + ".jsonl");

    public void Append(string path, params object[] lines)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A string is written as it stands, so a test can append a hand-made or malformed line.
        // Any other object is serialized, and each line ends with a newline.
        File.AppendAllLines(path, lines.Select(line => line as string ?? JsonSerializer.Serialize(line)));
    }

    public static object Prompt(string sessionId, DateTimeOffset at, string text, string project = "web-shop") => new
    {
        type = "user", sessionId, timestamp = Stamp(at), cwd = "/home/ana/" + project,
        message = new { role = "user", content = text },
    };

    /// <summary>
    /// A block replaces the default text block as the single content item. Passing stopReason: null
    /// writes a JSON null, as the pulse test does for its live Claude session.
    /// </summary>
    public static object Response(string sessionId, DateTimeOffset at, string messageId, string model, long input, long output,
        long cacheRead = 0, long cacheWrite = 0, string? stopReason = "end_turn", object? block = null) => new
    {
        type = "assistant", sessionId, timestamp = Stamp(at), cwd = "/home/ana/web-shop",
        message = new
        {
            id = messageId, model, role = "assistant", stop_reason = stopReason,
            content = new[] { block ?? new { type = "text", text = "ok" } },
            usage = new { input_tokens = input, output_tokens = output, cache_read_input_tokens = cacheRead, cache_creation_input_tokens = cacheWrite },
        },
    };

    public static object ToolUse(string id, string name, object input) => new { type = "tool_use", id, name, input };

    public static object ToolResult(string sessionId, DateTimeOffset at, string toolUseId, bool isError, string content = "ok") => new
    {
        type = "user", sessionId, timestamp = Stamp(at), cwd = "/home/ana/web-shop",
        message = new { role = "user", content = new[] { new { type = "tool_result", tool_use_id = toolUseId, content, is_error = isError } } },
    };

    public static object Codex(DateTimeOffset at, string type, object payload) => new { timestamp = Stamp(at), type, payload };

    /// <summary>
    /// The context size goes into last_token_usage, apart from the running totals. The window is
    /// always 272_000, which is where the pulse test gets its "68k / 272k".
    /// </summary>
    public static object CodexTokens(DateTimeOffset at, long input, long cached, long output, long context) =>
        Codex(at, "event_msg", new
        {
            type = "token_count",
            info = new
            {
                total_token_usage = new { input_tokens = input, cached_input_tokens = cached, output_tokens = output },
                last_token_usage = new { input_tokens = context },
                model_context_window = 272_000,
            },
        });

    /// <summary>An archive over these folders, its initial sweep run.</summary>
    public async Task<SessionArchive> SweptArchiveAsync(ArchiveSweepProgress? progress = null)
    {
        // Claude Code maps to ClaudeRoot and any other source maps to CodexRoot.
        var archive = new SessionArchive(progress ?? new ArchiveSweepProgress(), ArchiveRoot,
            source => source == AgentSource.ClaudeCode ? ClaudeRoot : CodexRoot);
        await archive.RunInitialSweepAsync();
        return archive;
    }

    public void Dispose() => Directory.Delete(Root, recursive: true);
}
