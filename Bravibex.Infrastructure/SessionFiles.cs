/*
 * Locates each agent's session folder and parses one JSONL session file into an AgentSession.
 * Lines reads the whole file under shared access and yields each parseable JSON object. ReadClaude
 * and ReadCodex walk those lines in order and mutate one session through shared helpers that keep
 * start and last times, prompts, context samples and tool calls. Claude Code sessions also fold in
 * responses from their sub-agent files, with sets of seen ids shared across all files so a
 * response is priced once. Codex usage is derived from the growth of cumulative token totals.
 */
using System.Globalization;
using System.Text.Json;
using Bravibex.Domain;

namespace Bravibex.Infrastructure;

/// <summary>
/// Where each agent keeps its session files, and the readers that turn one file into an
/// <see cref="AgentSession"/>. A line that is not valid JSON, or of a type not read here, is skipped,
/// so a file being written that ends in half a line reads as far as it is whole.
/// </summary>
public static class SessionFiles
{
    /// <summary>Claude Code's root: <c>$CLAUDE_CONFIG_DIR</c>, else <c>~/.claude</c>.</summary>
    public static string ClaudeRoot() => EnvOr("CLAUDE_CONFIG_DIR", ".claude");

    /// <summary>Codex's root: <c>$CODEX_HOME</c>, else <c>~/.codex</c>.</summary>
    public static string CodexRoot() => EnvOr("CODEX_HOME", ".codex");

    /// <summary>
    /// Any source other than ClaudeCode takes the Codex root.
    /// </summary>
    public static string RootOf(AgentSource source) =>
        source == AgentSource.ClaudeCode ? ClaudeRoot() : CodexRoot();

    /// <summary>The folder under an agent's root that holds its sessions.</summary>
    public static string SessionsFolder(AgentSource source, string root) =>
        Path.Combine(root, source == AgentSource.ClaudeCode ? "projects" : "sessions");

    /// <summary>The session files under an agent's root; a Claude Code sub-agent file is read with its session, not listed.</summary>
    public static IEnumerable<string> List(AgentSource source, string root)
    {
        var folder = SessionsFolder(source, root);
        // A missing folder gives an empty list rather than an error.
        if (!Directory.Exists(folder)) return [];
        // Claude Code keeps one folder per project with session files directly inside, so only
        // that level is scanned and files in each session's subagents folder are not listed. Codex
        // files are searched at every depth but must match the rollout- prefix.
        return source == AgentSource.ClaudeCode
            ? Directory.EnumerateDirectories(folder).SelectMany(d => Directory.EnumerateFiles(d, "*.jsonl"))
            : Directory.EnumerateFiles(folder, "rollout-*.jsonl", SearchOption.AllDirectories);
    }

    public static AgentSession Read(AgentSource source, string path) =>
        source == AgentSource.ClaudeCode ? ReadClaude(path) : ReadCodex(path);

    static string EnvOr(string variable, string homeFolder)
    {
        var value = Environment.GetEnvironmentVariable(variable);
        // An unset or empty variable falls back to the folder under the user profile.
        return string.IsNullOrEmpty(value)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), homeFolder)
            : value;
    }

    static IEnumerable<JsonElement> Lines(string path)
    {
        List<string> lines;
        // Shared read: the agent may be appending while this reads.
        using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var reader = new StreamReader(stream))
        {
            // All lines are read first, so the file is closed before any parsing starts.
            lines = [];
            while (reader.ReadLine() is { } line) lines.Add(line);
        }

        foreach (var line in lines)
        {
            JsonElement element;
            try
            {
                using var doc = JsonDocument.Parse(line);
                // Clone detaches the element from the document that the using disposes.
                element = doc.RootElement.Clone();
            }
            catch (JsonException)
            {
                // A malformed or half-written line is skipped.
                continue;
            }
            // Only objects are yielded; a line holding an array, string or number is dropped.
            if (element.ValueKind == JsonValueKind.Object) yield return element;
        }
    }

    /// <summary>
    /// Gives an Undefined element when e is not an object or lacks the property, so nested Get
    /// calls on missing data end in null or 0 instead of throwing.
    /// </summary>
    static JsonElement Get(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;

    static string? Str(JsonElement e, string name) =>
        Get(e, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;

    /// <summary>
    /// Missing, non-numeric or non-integer values, such as 1.5 or a number beyond long range, read
    /// as 0.
    /// </summary>
    static long Num(JsonElement e, string name) =>
        Get(e, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetInt64(out var n) ? n : 0;

    /// <summary>
    /// Only a JSON true counts; the string "true" does not.
    /// </summary>
    static bool Flag(JsonElement e, string name) => Get(e, name).ValueKind == JsonValueKind.True;

    /// <summary>
    /// A timestamp without an offset is read as UTC; a missing or unparsable one gives null, and
    /// the callers skip that line.
    /// </summary>
    static DateTimeOffset? Time(JsonElement e, string name) =>
        DateTimeOffset.TryParse(Str(e, name), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var t) ? t : null;

    static void Touch(AgentSession session, DateTimeOffset at)
    {
        // The first event sets the start even if a later one is earlier, and any earlier event
        // then moves it back; LastAt only moves forward.
        if (session.Events.Count == 0 || at < session.StartedAt) session.StartedAt = at;
        if (at > session.LastAt) session.LastAt = at;
        session.Events.Add(at);
    }

    static void SetProject(AgentSession session, string? cwd)
    {
        // Trailing separators are trimmed, so "/home/u/app/" gives "app"; a null or empty cwd
        // leaves the project as it was.
        if (!string.IsNullOrEmpty(cwd)) session.Project = Path.GetFileName(cwd.TrimEnd('/', '\\'));
    }

    static void AddPrompt(AgentSession session, DateTimeOffset at, string text)
    {
        // Keeps the first prompt's text; a new prompt gives the agent work again, so the turn is
        // no longer ended.
        if (session.Prompts.Count == 0) session.FirstPrompt = text;
        session.Prompts.Add(at);
        session.MessageCount++;
        session.TurnEnded = false;
    }

    static void AddContext(AgentSession session, DateTimeOffset at, long tokens)
    {
        // ContextTokens holds the latest sample, and the history keeps every sample for the
        // threshold replay.
        session.ContextTokens = tokens;
        session.ContextHistory.Add((at, tokens));
    }

    /// <summary>One tool call, classified by name and input the way shared/transcripts.md reads them.</summary>
    static ToolCall NewToolCall(string id, DateTimeOffset at, string name, JsonElement input)
    {
        var filePath = Str(input, "file_path");
        // A rule file is a Read of a path ending in CLAUDE.md or lying under a .claude/rules
        // folder; backslashes are normalised so Windows paths match.
        var isRule = name == "Read" && filePath is not null &&
                     (filePath.EndsWith("CLAUDE.md", StringComparison.Ordinal) ||
                      filePath.Replace('\\', '/').Contains("/.claude/rules/", StringComparison.Ordinal));
        // Each category is set only for its tool name: the edited file for Edit, MultiEdit or
        // Write, the skill for Skill (its skill input, else command), and the sub-agent type for
        // Task. Shell covers both the Bash and shell names.
        return new ToolCall
        {
            Id = id,
            At = at,
            Name = name,
            IsShell = name is "Bash" or "shell",
            McpServer = McpToolName.TryGetServer(name, out var server) ? server : null,
            EditedFile = name is "Edit" or "MultiEdit" or "Write" ? filePath : null,
            Skill = name == "Skill" ? Str(input, "skill") ?? Str(input, "command") : null,
            SubAgentType = name == "Task" ? Str(input, "subagent_type") : null,
            RuleFile = isRule ? filePath : null,
        };
    }

    static AgentSession ReadClaude(string path)
    {
        var session = new AgentSession { Source = AgentSource.ClaudeCode };
        // counted holds the ids of priced responses and API errors, and ended holds the ids whose
        // turn end was counted; both are shared with the sub-agent pass so repeats across files
        // count once.
        var counted = new HashSet<string>(StringComparer.Ordinal);
        var ended = new HashSet<string>(StringComparer.Ordinal);
        ReadClaudeLines(session, path, counted, ended, subAgent: false);

        // A session's sub-agents write files of their own beside it; their responses are its cost.
        var subAgents = Path.Combine(Path.GetDirectoryName(path)!, Path.GetFileNameWithoutExtension(path), "subagents");
        if (Directory.Exists(subAgents))
        {
            // Sub-agent files are read in ordinal name order, so repeated reads add responses in
            // the same order.
            foreach (var file in Directory.EnumerateFiles(subAgents, "*.jsonl").Order(StringComparer.Ordinal))
                ReadClaudeLines(session, file, counted, ended, subAgent: true);
        }
        // Falls back to the file name when no line carried a sessionId.
        if (session.SessionId.Length == 0) session.SessionId = Path.GetFileNameWithoutExtension(path);
        return session;
    }

    static void ReadClaudeLines(AgentSession session, string path, HashSet<string> counted, HashSet<string> ended, bool subAgent)
    {
        foreach (var line in Lines(path))
        {
            var type = Str(line, "type");
            // Lines of other types, or without a parsable timestamp, are ignored entirely and do
            // not touch the session.
            if (type is not ("user" or "assistant" or "system") || Time(line, "timestamp") is not { } at) continue;
            var message = Get(line, "message");

            if (subAgent)
            {
                // Sub-agent files add only assistant usage, with no events, prompts, tool calls or
                // context samples, so they add cost without moving the session's timing or status.
                if (type == "assistant") AddClaudeUsage(session, line, message, at, counted);
                continue;
            }

            // Taken from the first line that carries a sessionId; lines before it leave the id
            // empty.
            if (session.SessionId.Length == 0) session.SessionId = Str(line, "sessionId") ?? string.Empty;
            SetProject(session, Str(line, "cwd"));
            Touch(session, at);

            if (type == "system")
            {
                // Durations are kept in line order, and ToLive shows the last one.
                if (Str(line, "subtype") == "turn_duration") session.TurnDurationsMs.Add(Num(line, "durationMs"));
            }
            else if (type == "user")
            {
                ReadClaudeUser(session, line, Get(message, "content"), at);
            }
            else
            {
                ReadClaudeAssistant(session, line, message, at, counted, ended);
            }
        }
    }

    static void ReadClaudeUser(AgentSession session, JsonElement line, JsonElement content, DateTimeOffset at)
    {
        // String content is a typed prompt; array content can mix text blocks and tool results.
        if (content.ValueKind == JsonValueKind.String)
        {
            ReadClaudeText(session, line, content.GetString()!, at);
            return;
        }
        if (content.ValueKind != JsonValueKind.Array) return;

        foreach (var block in content.EnumerateArray())
        {
            var blockType = Str(block, "type");
            if (blockType == "text")
            {
                ReadClaudeText(session, line, Str(block, "text") ?? string.Empty, at);
            }
            else if (blockType == "tool_result")
            {
                // A tool result means the agent is working again.
                session.TurnEnded = false;
                // Matches the latest call with that id; a result with no matching call can still
                // count a rejection but records no times.
                var call = session.ToolCalls.LastOrDefault(c => c.Id == Str(block, "tool_use_id"));
                var rejected = ResultText(Get(block, "content"))
                    .StartsWith("The user doesn't want to proceed with this tool use", StringComparison.Ordinal);
                if (rejected) session.Rejections++;
                if (call is null) continue;
                call.ReturnedAt = at;
                // A rejected call is not counted as failed even when it is flagged as an error.
                call.Failed = Flag(block, "is_error") && !rejected;
            }
        }
    }

    /// <summary>
    /// Array results are joined from their text blocks; blocks without text add nothing.
    /// </summary>
    static string ResultText(JsonElement content) => content.ValueKind switch
    {
        JsonValueKind.String => content.GetString()!,
        JsonValueKind.Array => string.Concat(content.EnumerateArray().Select(b => Str(b, "text"))),
        _ => string.Empty,
    };

    static void ReadClaudeText(AgentSession session, JsonElement line, string text, DateTimeOffset at)
    {
        if (text.StartsWith("[Request interrupted by user", StringComparison.Ordinal))
        {
            // Interruption markers are counted but are not prompts.
            session.Interruptions++;
            // The agent stopped: it waits for the user again.
            session.TurnEnded = true;
            return;
        }
        // Meta lines and command wrapper texts are not prompts either.
        if (Flag(line, "isMeta") || text.StartsWith("<command-", StringComparison.Ordinal) ||
            text.StartsWith("<local-command-", StringComparison.Ordinal))
        {
            return;
        }
        AddPrompt(session, at, text);
    }

    static void ReadClaudeAssistant(AgentSession session, JsonElement line, JsonElement message, DateTimeOffset at,
        HashSet<string> counted, HashSet<string> ended)
    {
        var id = Str(message, "id") ?? string.Empty;
        if (Flag(line, "isApiErrorMessage"))
        {
            // Errors are deduplicated on message id plus the round-trip timestamp, so repeated
            // lines of one error count once.
            if (counted.Add("error:" + id + at.ToString("O"))) session.ApiErrors++;
        }
        else if (AddClaudeUsage(session, line, message, at, counted))
        {
            // Only the first line of each response adds a message and a context sample. The
            // context is the full prompt size: fresh input plus cache reads and writes. Example:
            // 1200 input, 50000 cache read and 3000 written gives 54200.
            session.MessageCount++;
            var usage = Get(message, "usage");
            AddContext(session, at, Num(usage, "input_tokens") + Num(usage, "cache_read_input_tokens") +
                                    Num(usage, "cache_creation_input_tokens"));
        }

        var content = Get(message, "content");
        // Content that is not an array gives no tool calls.
        foreach (var block in content.ValueKind == JsonValueKind.Array ? content.EnumerateArray() : [])
        {
            if (Str(block, "type") == "tool_use" && Str(block, "name") is { } name)
                session.ToolCalls.Add(NewToolCall(Str(block, "id") ?? string.Empty, at, name, Get(block, "input")));
        }

        // Each line of a response can repeat its stop reason; a turn ends once.
        var endTurn = Str(message, "stop_reason") == "end_turn";
        // TurnEnded follows the latest assistant line, so a later line without end_turn reopens
        // the turn.
        session.TurnEnded = endTurn;
        // Repeated end_turn lines for one id add a single turn.
        if (endTurn && ended.Add(id)) session.Turns++;
    }

    /// <summary>Adds a response's usage the first time its message id is seen; true when it did.</summary>
    static bool AddClaudeUsage(AgentSession session, JsonElement line, JsonElement message, DateTimeOffset at, HashSet<string> counted)
    {
        // The key falls back from the message id to the line's requestId and then to its uuid.
        var id = Str(message, "id") ?? Str(line, "requestId") ?? Str(line, "uuid") ?? string.Empty;
        // Error lines never add usage, and an id already seen returns false, so the repeated lines
        // of one response are priced once.
        if (Flag(line, "isApiErrorMessage") || !counted.Add(id)) return false;

        var usage = Get(message, "usage");
        var model = Str(message, "model") ?? string.Empty;
        var cacheWrite = Num(usage, "cache_creation_input_tokens");
        var split = Get(usage, "cache_creation");
        // Where the split is absent, every cache write is a five-minute write.
        var write1h = Num(split, "ephemeral_1h_input_tokens");
        // With the split present, both write kinds come from it; otherwise the whole total is a
        // five-minute write and the one-hour write is 0. Example: a total of 4000 with no split
        // gives 4000 and 0.
        var write5m = split.ValueKind == JsonValueKind.Object ? Num(split, "ephemeral_5m_input_tokens") : cacheWrite;
        session.Responses.Add(new PricedResponse(at, model,
            new TokenUsage(Num(usage, "input_tokens"), Num(usage, "output_tokens"), Num(usage, "cache_read_input_tokens"), write5m, write1h)));
        session.LastModel = model;
        return true;
    }

    static AgentSession ReadCodex(string path)
    {
        var session = new AgentSession { Source = AgentSource.Codex };
        var model = string.Empty;
        // Running maxima of the cumulative totals seen so far; model is taken from the latest
        // turn_context.
        long input = 0, cached = 0, output = 0;

        foreach (var line in Lines(path))
        {
            // Lines without a parsable timestamp are skipped before their type is read.
            if (Time(line, "timestamp") is not { } at) continue;
            var type = Str(line, "type");
            var payload = Get(line, "payload");
            var kind = Str(payload, "type");

            switch (type, kind)
            {
                case ("session_meta", _):
                    // A missing id keeps whatever was already set.
                    session.SessionId = Str(payload, "id") ?? session.SessionId;
                    SetProject(session, Str(payload, "cwd"));
                    break;
                case ("turn_context", _):
                    // The model carries forward to later responses until the next turn_context.
                    model = Str(payload, "model") ?? model;
                    session.LastModel = model;
                    SetProject(session, Str(payload, "cwd"));
                    break;
                case ("response_item", "function_call"):
                    session.TurnEnded = false;
                    // Arguments arrive as a JSON string; unparsable arguments give an empty input,
                    // so no file, skill or sub-agent is classified.
                    session.ToolCalls.Add(NewToolCall(Str(payload, "call_id") ?? string.Empty, at,
                        Str(payload, "name") ?? string.Empty, ParseJson(Str(payload, "arguments"))));
                    break;
                case ("response_item", "function_call_output"):
                    session.TurnEnded = false;
                    if (session.ToolCalls.LastOrDefault(c => c.Id == Str(payload, "call_id")) is { } call)
                    {
                        call.ReturnedAt = at;
                        // A call fails on a non-zero metadata.exit_code in the output JSON;
                        // unparsable output or a missing code reads as 0, so not failed.
                        call.Failed = Num(Get(ParseJson(Str(payload, "output")), "metadata"), "exit_code") != 0;
                    }
                    break;
                case ("event_msg", "user_message"):
                    AddPrompt(session, at, Str(payload, "message") ?? string.Empty);
                    break;
                case ("event_msg", "agent_message"):
                    session.MessageCount++;
                    session.TurnEnded = false;
                    break;
                case ("event_msg", "turn_aborted"):
                    session.Interruptions++;
                    session.TurnEnded = true;
                    break;
                case ("event_msg", "task_complete"):
                    // Each task_complete counts a turn and leaves the agent waiting for the user.
                    session.Turns++;
                    session.TurnEnded = true;
                    break;
                case ("event_msg", "token_count"):
                    var info = Get(payload, "info");
                    // continue here skips Touch, so a token_count without info is not an event.
                    if (info.ValueKind != JsonValueKind.Object) continue;
                    var total = Get(info, "total_token_usage");
                    // The totals are cumulative and can repeat: only their growth is new usage.
                    var (newInput, newCached, newOutput) = (Num(total, "input_tokens"), Num(total, "cached_input_tokens"), Num(total, "output_tokens"));
                    // Example: totals of 1000 input, 200 cached and 50 output after 600, 100 and
                    // 20 give deltas of 400, 100 and 30, priced as 300 fresh input, 100 cache read
                    // and 30 output. Keeping the maxima means a repeated or smaller total yields
                    // no negative delta against a later one.
                    var (dInput, dCached, dOutput) = (newInput - input, newCached - cached, newOutput - output);
                    (input, cached, output) = (Math.Max(input, newInput), Math.Max(cached, newCached), Math.Max(output, newOutput));
                    // Growth in cached tokens alone adds no response.
                    if (dInput > 0 || dOutput > 0)
                    {
                        dCached = Math.Max(0, dCached);
                        session.Responses.Add(new PricedResponse(at, model,
                            new TokenUsage(Math.Max(0, dInput - dCached), Math.Max(0, dOutput), dCached, 0, 0)));
                    }
                    // Overwritten by each token_count, and 0 when the line lacks a window.
                    session.ReportedContextWindow = Num(info, "model_context_window");
                    // The context sample is the last request's input tokens.
                    AddContext(session, at, Num(Get(info, "last_token_usage"), "input_tokens"));
                    break;
                default:
                    // Unhandled kinds skip Touch and so are not events.
                    continue;
            }
            // Only the handled line kinds reach this point.
            Touch(session, at);
        }
        // Falls back to the file name when no session_meta line gave an id.
        if (session.SessionId.Length == 0) session.SessionId = Path.GetFileNameWithoutExtension(path);
        return session;
    }

    static JsonElement ParseJson(string? text)
    {
        try
        {
            using var doc = JsonDocument.Parse(text ?? string.Empty);
            return doc.RootElement.Clone();
        }
        catch (JsonException)
        {
            // Empty or invalid text gives a default element, which Get and Str treat as missing.
            return default;
        }
    }
}
