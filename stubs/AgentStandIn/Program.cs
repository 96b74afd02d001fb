// Stand-in for the two coding agents, Claude Code and Codex, which do not run on this machine.
// It writes session files of the shapes in shared/transcripts.md so that Bravibex runs on input
// made here: `dotnet run --project stubs/AgentStandIn -- <folder> [seconds]` writes
// <folder>/claude (a CLAUDE_CONFIG_DIR) and <folder>/codex (a CODEX_HOME): ninety days of history,
// then one live session of each agent that gains a step every few seconds until stopped, or for
// the given number of seconds. Dates are relative to now; everything else is fixed, so two runs
// write the same sessions.
using System.Text.Json;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: AgentStandIn <folder> [seconds]");
    return 2;
}

var folder = Path.GetFullPath(args[0]);
var seconds = args.Length > 1 ? int.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture) : int.MaxValue;
var now = DateTimeOffset.UtcNow;
var random = new Random(42);
string[] projects = ["web-shop", "api-gateway", "data-pipeline", "docs-site"];
string[] claudeModels = ["claude-sonnet-4-5-20250929", "claude-opus-4-6", "claude-haiku-4-5-20251001", "claude-fable-5"];
string[] codexModels = ["gpt-5-codex", "gpt-5.1-codex"];

Guid NewId()
{
    var bytes = new byte[16];
    random.NextBytes(bytes);
    return new Guid(bytes);
}

// History: a session every day or two over the last 90 days, alternating the agents.
for (var day = 90; day >= 1; day -= 1 + random.Next(2))
{
    var start = now.AddDays(-day).Date.AddHours(8 + random.Next(11)).AddMinutes(random.Next(60));
    var project = projects[random.Next(projects.Length)];
    var turns = 2 + random.Next(9);
    var begin = new DateTimeOffset(start, TimeSpan.Zero);
    if (day % 2 == 0)
    {
        var claude = new ClaudeSession(folder, NewId(), project, claudeModels[random.Next(claudeModels.Length)], begin, random);
        for (var turn = 0; turn < turns; turn++) claude.Turn(turn, finish: true);
        claude.Close();
    }
    else
    {
        var codex = new CodexSession(folder, NewId(), project, codexModels[random.Next(codexModels.Length)], begin, random);
        for (var turn = 0; turn < turns; turn++) codex.Turn(turn, finish: true);
        codex.Close();
    }
}

// Live: one session of each agent, a step every few seconds with the current time.
var liveClaude = new ClaudeSession(folder, NewId(), "web-shop", "claude-haiku-4-5-20251001", DateTimeOffset.UtcNow, random) { Context = 90_000 };
var liveCodex = new CodexSession(folder, NewId(), "api-gateway", "gpt-5-codex", DateTimeOffset.UtcNow, random);
Console.WriteLine($"wrote history under {folder}; live sessions running (Ctrl+C to stop)");
var until = DateTimeOffset.UtcNow.AddSeconds(seconds);
for (var step = 0; DateTimeOffset.UtcNow < until; step++)
{
    // Odd steps end the turn (waiting), even steps start one (busy).
    liveClaude.At = liveCodex.At = DateTimeOffset.UtcNow;
    liveClaude.Turn(step, finish: step % 2 == 1);
    liveCodex.Turn(step, finish: step % 2 == 1);
    Thread.Sleep(TimeSpan.FromSeconds(Math.Min(4, Math.Max(0, (until - DateTimeOffset.UtcNow).TotalSeconds))));
}
return 0;

static class Clock
{
    public static string Stamp(DateTimeOffset at) => at.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'");
}

/// <summary>Writes one Claude Code session file, and its sub-agents' files beside it.</summary>
sealed class ClaudeSession(string folder, Guid id, string project, string model, DateTimeOffset at, Random random)
{
    readonly string _cwd = "/home/dev/" + project;
    readonly string _dir = Path.Combine(folder, "claude", "projects", ("/home/dev/" + project).Replace('/', '-').Replace('.', '-'));
    readonly List<string> _open = [];
    int _response;
    public DateTimeOffset At { get; set; } = at;
    public long Context { get; set; } = 20_000;
    string PathOf => Path.Combine(_dir, id + ".jsonl");

    void Write(string path, object line)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.AppendAllText(path, JsonSerializer.Serialize(line) + "\n");
    }

    void Line(string type, object message, bool isMeta = false, bool apiError = false) => Write(PathOf, new
    {
        type, uuid = Guid.NewGuid().ToString(), sessionId = id.ToString(), timestamp = Clock.Stamp(At), cwd = _cwd,
        version = "2.0.14", gitBranch = "main", isSidechain = false, isMeta, isApiErrorMessage = apiError, message,
    });

    /// <summary>
    /// Counts come from the seeded generator within fixed ranges, and the context grows by a random
    /// step on each call, whereas Claude Code records the usage the API reports for each response.
    /// </summary>
    object Usage(long output)
    {
        var write = 1_000 + random.Next(3_000);
        Context += 4_000 + random.Next(6_000);
        // Past most of a 200K window the agent compacts its context, as Claude Code does.
        if (Context > 180_000) Context = 40_000;
        return new
        {
            input_tokens = 50 + random.Next(500), output_tokens = output, cache_read_input_tokens = Context - write,
            cache_creation_input_tokens = write,
            cache_creation = new { ephemeral_5m_input_tokens = write / 2, ephemeral_1h_input_tokens = write - write / 2 },
        };
    }

    /// <summary>One turn: a prompt, a response split over a text line and a tool line, the tool's result, the closing reply.</summary>
    public void Turn(int turn, bool finish)
    {
        if (_open.Count == 0)
        {
            At = At.AddSeconds(20);
            Line("user", new { role = "user", content = turn == 0 ? $"Fix the failing checkout test in {project}" : $"Next step {turn}: keep going" });
            var messageId = "msg_" + id.ToString("N")[..8] + "_" + ++_response;
            var usage = Usage(300 + random.Next(900));
            var (name, input, failed) = Tool(turn);
            var toolId = "toolu_" + messageId;
            At = At.AddSeconds(5);
            Line("assistant", new { id = messageId, model, role = "assistant", content = new object[] { new { type = "text", text = "Looking at it." } }, stop_reason = (string?)null, usage });
            Line("assistant", new { id = messageId, model, role = "assistant", content = new object[] { new { type = "tool_use", id = toolId, name, input } }, stop_reason = "tool_use", usage });
            _open.Add(toolId + "|" + failed + "|" + name);
            if (name == "Task") SubAgent(toolId);
            if (!finish) return;
        }

        var parts = _open[0].Split('|');
        _open.Clear();
        At = At.AddSeconds(30 + random.Next(60));
        var rejected = turn == 3 && project == "docs-site";
        var result = rejected ? "The user doesn't want to proceed with this tool use. The tool use was rejected." : "done";
        Line("user", new { role = "user", content = new object[] { new { type = "tool_result", tool_use_id = parts[0], content = result, is_error = rejected || parts[1] == "True" } } });
        if (turn == 4)
        {
            At = At.AddSeconds(3);
            Line("user", new { role = "user", content = new object[] { new { type = "text", text = "[Request interrupted by user]" } } });
        }
        if (turn == 5)
        {
            Line("assistant", new { id = "msg_err_" + _response, model = "<synthetic>", role = "assistant", content = new object[] { new { type = "text", text = "API Error: 529 overloaded" } }, stop_reason = "stop_sequence", usage = new { input_tokens = 0, output_tokens = 0 } }, apiError: true);
        }
        At = At.AddSeconds(10);
        Line("assistant", new { id = "msg_" + id.ToString("N")[..8] + "_" + ++_response, model, role = "assistant", content = new object[] { new { type = "text", text = "Done." } }, stop_reason = "end_turn", usage = Usage(200 + random.Next(400)) });
        Write(PathOf, new { type = "system", subtype = "turn_duration", durationMs = 45_000 + random.Next(60_000), timestamp = Clock.Stamp(At), sessionId = id.ToString(), cwd = _cwd });
    }

    (string Name, object Input, bool Failed) Tool(int turn) => (turn % 7) switch
    {
        0 => ("Read", new { file_path = _cwd + "/CLAUDE.md" }, false),
        1 or 5 => ("Bash", new { command = "npm test" }, turn % 3 == 2),
        2 or 4 => ("Edit", new { file_path = _cwd + "/src/checkout.ts", old_string = "a", new_string = "b" }, false),
        3 => ("mcp__github__search_issues", new { query = "checkout" }, false),
        _ => random.Next(2) == 0
            ? ("Skill", new { skill = "pdf" }, false)
            : ("Task", new { subagent_type = "Explore", description = "Find the checkout code" }, false),
    };

    void SubAgent(string toolId)
    {
        var path = Path.Combine(_dir, id.ToString(), "subagents", "agent-" + toolId[^6..] + ".jsonl");
        Write(path, new
        {
            type = "assistant", uuid = Guid.NewGuid().ToString(), sessionId = id.ToString(), timestamp = Clock.Stamp(At.AddSeconds(2)),
            cwd = _cwd, isSidechain = true,
            message = new { id = "msg_sub_" + toolId, model = "claude-haiku-4-5-20251001", role = "assistant", content = new object[] { new { type = "text", text = "Found it." } }, stop_reason = "end_turn", usage = new { input_tokens = 2_000, output_tokens = 500, cache_read_input_tokens = 8_000, cache_creation_input_tokens = 0 } },
        });
    }

    /// <summary>A history file keeps the time of its last line, so it does not look live.</summary>
    public void Close() => File.SetLastWriteTimeUtc(PathOf, At.UtcDateTime);
}

/// <summary>Writes one Codex rollout file.</summary>
sealed class CodexSession
{
    readonly string _path;
    readonly string _model;
    readonly Random _random;
    readonly string _project;
    long _input, _cached, _output;
    public DateTimeOffset At { get; set; }

    public CodexSession(string folder, Guid id, string project, string model, DateTimeOffset at, Random random)
    {
        (_model, _random, _project, At) = (model, random, project, at);
        var local = at.ToLocalTime();
        _path = Path.Combine(folder, "codex", "sessions", local.ToString("yyyy"), local.ToString("MM"), local.ToString("dd"),
            $"rollout-{local:yyyy-MM-dd'T'HH-mm-ss}-{id}.jsonl");
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, string.Empty);
        Line("session_meta", new { id = id.ToString(), cwd = "/home/dev/" + project, timestamp = Clock.Stamp(at), cli_version = "0.46.0" });
        Line("turn_context", new { model, cwd = "/home/dev/" + project });
    }

    void Line(string type, object payload) =>
        File.AppendAllText(_path, JsonSerializer.Serialize(new { timestamp = Clock.Stamp(At), type, payload }) + "\n");

    public void Turn(int turn, bool finish)
    {
        At = At.AddSeconds(20);
        Line("event_msg", new { type = "user_message", message = turn == 0 ? $"Add rate limiting to {_project}" : $"Continue with step {turn}" });
        var callId = "call_" + turn;
        // Every call here is the same command, its output is always "ok" and its exit code depends
        // only on the turn number, whereas Codex records what the command really printed and how
        // it exited.
        Line("response_item", new { type = "function_call", name = "shell", arguments = JsonSerializer.Serialize(new { command = new[] { "cargo", "test" } }), call_id = callId });
        At = At.AddSeconds(15);
        var exit = turn % 4 == 3 ? 1 : 0;
        Line("response_item", new { type = "function_call_output", call_id = callId, output = JsonSerializer.Serialize(new { output = "ok", metadata = new { exit_code = exit } }) });
        _input += 8_000 + _random.Next(4_000);
        _cached += 5_000 + _random.Next(2_000);
        _output += 600 + _random.Next(900);
        object Tokens() => new
        {
            total_token_usage = new { input_tokens = _input, cached_input_tokens = _cached, output_tokens = _output, reasoning_output_tokens = _output / 3, total_tokens = _input + _output },
            last_token_usage = new { input_tokens = 30_000 + 6_000 * turn, cached_input_tokens = 0, output_tokens = 0, reasoning_output_tokens = 0, total_tokens = 0 },
            model_context_window = 272_000,
        };
        Line("event_msg", new { type = "token_count", info = Tokens() });
        // The same totals are often written twice.
        Line("event_msg", new { type = "token_count", info = Tokens() });
        if (!finish) return;
        At = At.AddSeconds(10);
        if (turn == 2)
        {
            Line("event_msg", new { type = "turn_aborted", reason = "interrupted" });
            return;
        }
        Line("event_msg", new { type = "agent_message", message = "Done." });
        Line("event_msg", new { type = "task_complete" });
    }

    public void Close() => File.SetLastWriteTimeUtc(_path, At.UtcDateTime);
}
