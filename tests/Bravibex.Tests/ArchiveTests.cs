/*
 * Checks the session archive and the per-file readers against JSONL files written by the
 * AgentFiles helper. The archive tests sweep the agent folders into a copy and then read through
 * SessionArchive, so a session survives the deletion of its source file and new files still
 * appear. One test makes the sweep fail and checks which phases it reached. The reader tests call
 * SessionFiles.Read directly on a single Claude Code or Codex file and assert how its lines become
 * responses, token usage, tool calls, prompts and corrections.
 */
using Bravibex.Domain;
using Bravibex.Infrastructure;
using Bravibex.Infrastructure.Archiving;
using static Bravibex.Tests.AgentFiles;

namespace Bravibex.Tests;

public class ArchiveTests
{
    [Fact]
    public async Task A_deleted_session_is_still_read_from_the_archive_and_a_new_one_joins_on_the_next_read()
    {
        using var files = new AgentFiles();
        var path = files.ClaudePath("s1");
        files.Append(path, Prompt("s1", Noon(3), "Fix the build"), Response("s1", Noon(3).AddMinutes(1), "m1", "claude-opus-4-6", 100, 10));
        var progress = new ArchiveSweepProgress();
        // The sweep runs before the source file is deleted, so the archive already holds a copy of
        // s1 when the file disappears.
        var archive = await files.SweptArchiveAsync(progress);

        Assert.True(progress.InitialSweepCompleted.IsCompletedSuccessfully);
        Assert.Equal(ArchiveSweepPhase.Completed, progress.CurrentPhase);
        File.Delete(path);
        // s2 is written only after the sweep, so finding it below shows that LoadAsync also picks
        // up files the sweep never copied.
        files.Append(files.ClaudePath("s2"), Prompt("s2", Noon(1), "Add a test"));

        var sessions = await archive.LoadAsync(AgentSource.ClaudeCode, CancellationToken.None);
        Assert.Equal(["s1", "s2"], sessions.Select(s => s.SessionId).Order());
        // The first prompt of s1 can only come from the archived copy, because the original file
        // is gone.
        Assert.Equal("Fix the build", sessions.Single(s => s.SessionId == "s1").FirstPrompt);
    }

    [Fact]
    public async Task The_sweep_walks_each_agent_then_analyzes_and_completes_even_when_it_fails()
    {
        var progress = new ArchiveSweepProgress();
        var seen = new List<ArchiveSweepPhase>();
        // The third argument maps each agent source to its root folder. The lambda records the
        // current phase on every call, so the list shows how far the sweep got before it failed.
        var archive = new SessionArchive(progress, "/dev/null/archive", source =>
        {
            seen.Add(progress.CurrentPhase);
            // The archive folder cannot be made under /dev/null, so copying the first file fails.
            var root = Directory.CreateTempSubdirectory().FullName;
            // Codex roots keep their files under sessions and Claude Code roots under projects.
            // Each root gets one small JSONL file so the sweep has something to copy.
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(root, source == AgentSource.Codex ? "sessions" : "projects", "p")).FullName, "a.jsonl"), "{}");
            return root;
        });

        // ThrowsAnyAsync also accepts any type derived from IOException, not only IOException
        // itself.
        await Assert.ThrowsAnyAsync<IOException>(() => archive.RunInitialSweepAsync());
        // Only ClaudeWalk was recorded, so the failing copy ended the sweep before the Codex root
        // was ever requested.
        Assert.Equal([ArchiveSweepPhase.ClaudeWalk], seen);
        // The test checks IsCompleted rather than IsCompletedSuccessfully: the task still
        // completes when the sweep throws, so anything awaiting it is released.
        Assert.True(progress.InitialSweepCompleted.IsCompleted);
    }

    [Fact]
    public void A_claude_response_split_over_lines_counts_once_and_broken_lines_are_skipped()
    {
        using var files = new AgentFiles();
        var path = files.ClaudePath("s1");
        // The file holds a prompt, a first part of message m1 with no stop reason, a malformed
        // line, a second part of m1 carrying a Bash tool use, a failed result for that call, and a
        // truncated final line.
        files.Append(path,
            Prompt("s1", Noon(0), "Go"),
            Response("s1", Noon(0), "m1", "claude-sonnet-4-5", 100, 20, 1_000, 400, stopReason: null),
            "{ not json",
            Response("s1", Noon(0), "m1", "claude-sonnet-4-5", 100, 20, 1_000, 400, block: ToolUse("t1", "Bash", new { command = "ls" })),
            ToolResult("s1", Noon(0).AddSeconds(5), "t1", isError: true),
            "{\"type\":\"assistant\",\"timestamp\":\"2026-");

        var session = SessionFiles.Read(AgentSource.ClaudeCode, path);

        // Both m1 lines share one message id, so together they make a single response and its
        // usage is counted once rather than doubled to 200 input.
        var response = Assert.Single(session.Responses);
        Assert.Equal(new TokenUsage(100, 20, 1_000, 400, 0), response.Usage);
        // 1_500 is the 100 input tokens plus the 1_000 and 400 cache counts. The 20 output tokens
        // are not part of the context.
        Assert.Equal(1_500, session.ContextTokens);
        Assert.Equal("web-shop", session.Project);
        // The Bash call is marked as a shell call, and its error result marks it as failed.
        Assert.True(Assert.Single(session.ToolCalls) is { IsShell: true, Failed: true });
        // The malformed and truncated lines are skipped without throwing, and the session is not
        // marked as having ended its turn.
        Assert.False(session.TurnEnded);
    }

    [Fact]
    public void Claude_reader_tells_prompts_corrections_and_tool_kinds_apart()
    {
        using var files = new AgentFiles();
        var path = files.ClaudePath("s1");
        var at = Noon(0);
        files.Append(path,
            new { type = "user", isMeta = true, timestamp = Stamp(at), message = new { role = "user", content = "<command-name>/clear" } },
            Prompt("s1", at, "<local-command-stdout>x"),
            Prompt("s1", at, "[Request interrupted by user for tool use]"),
            Response("s1", at, "m1", "claude-opus-4-6", 1, 1, block: ToolUse("t1", "Edit", new { file_path = "/a.cs" })),
            ToolResult("s1", at, "t1", isError: true, "The user doesn't want to proceed with this tool use."),
            Response("s1", at, "m2", "claude-opus-4-6", 1, 1, block: ToolUse("t2", "Task", new { subagent_type = "Explore" })),
            Response("s1", at, "m3", "claude-opus-4-6", 1, 1, block: ToolUse("t3", "Read", new { file_path = "/p/.claude/rules/style.md" })),
            Response("s1", at, "m4", "claude-opus-4-6", 1, 1, block: ToolUse("t4", "Skill", new { command = "pdf" })),
            new { type = "assistant", isApiErrorMessage = true, timestamp = Stamp(at), message = new { id = "e1", model = "<synthetic>", usage = new { input_tokens = 0 } } });
        // A sub-agent file sits in a folder named after the session, next to the main file, and is
        // read into the same session.
        files.Append(Path.Combine(Path.GetDirectoryName(path)!, "s1", "subagents", "agent-1.jsonl"),
            Response("s1", at, "sub1", "claude-haiku-4-5", 50, 5));

        var session = SessionFiles.Read(AgentSource.ClaudeCode, path);

        // Neither the meta line holding a /clear command nor the prompt holding local command
        // output counts as a user prompt.
        Assert.Empty(session.Prompts);
        // The interrupt marker, the rejection message on t1 and the line flagged isApiErrorMessage
        // each count exactly once.
        Assert.Equal((1, 1, 1), (session.Interruptions, session.Rejections, session.ApiErrors));
        // A rejected tool use counts as a rejection and not as a failed call, even though its
        // result has isError set.
        Assert.False(session.ToolCalls[0].Failed);
        Assert.Equal("/a.cs", session.ToolCalls[0].EditedFile);
        Assert.Equal(["Explore", "/p/.claude/rules/style.md", "pdf"],
            new[] { session.ToolCalls[1].SubAgentType!, session.ToolCalls[2].RuleFile!, session.ToolCalls[3].Skill! });
        Assert.Equal(5, session.Responses.Count);
        Assert.Equal(4, session.Turns);
    }

    [Fact]
    public void Codex_usage_is_the_growth_of_its_totals_split_by_model()
    {
        using var files = new AgentFiles();
        var path = files.CodexPath("c1");
        var at = Noon(0);
        files.Append(path,
            Codex(at, "session_meta", new { id = "c1", cwd = "/home/ana/api" }),
            Codex(at, "turn_context", new { model = "gpt-5-codex" }),
            Codex(at, "event_msg", new { type = "user_message", message = "Add limits" }),
            Codex(at, "event_msg", new { type = "token_count", info = (object?)null }),
            CodexTokens(at, 1_000, 400, 100, 900),
            CodexTokens(at, 1_000, 400, 100, 900),
            Codex(at, "turn_context", new { model = "gpt-5.1-codex" }),
            CodexTokens(at, 3_000, 1_400, 300, 2_500),
            Codex(at, "response_item", new { type = "function_call", name = "shell", arguments = "{\"command\":[\"ls\"]}", call_id = "k1" }),
            Codex(at, "response_item", new { type = "function_call_output", call_id = "k1", output = "{\"metadata\":{\"exit_code\":2}}" }),
            Codex(at, "event_msg", new { type = "turn_aborted" }),
            Codex(at, "event_msg", new { type = "task_complete" }));

        var session = SessionFiles.Read(AgentSource.Codex, path);

        // Usage is the growth of the running totals. The first totals of 1_000 input, 400 cached
        // and 100 output give 600 uncached input, 100 output and 400 cache read. The repeated
        // totals add nothing. After the model switch the totals of 3_000, 1_400 and 300 grow by
        // 2_000, 1_000 and 200, which gives 1_000 uncached input, 200 output and 1_000 cache read
        // under gpt-5.1-codex.
        Assert.Equal(
            [new PricedResponse(at, "gpt-5-codex", new TokenUsage(600, 100, 400, 0, 0)),
             new PricedResponse(at, "gpt-5.1-codex", new TokenUsage(1_000, 200, 1_000, 0, 0))],
            session.Responses);
        // The project is the last segment of the cwd, so api comes from the session_meta path.
        Assert.Equal(("c1", "api", "Add limits"), (session.SessionId, session.Project, session.FirstPrompt));
        // The context comes from the fourth value of the last totals line, 2_500, not from the
        // summed usage.
        Assert.Equal((2_500, 272_000), (session.ContextTokens, session.ReportedContextWindow));
        // Exit code 2 in the function output marks the shell call as failed.
        Assert.True(session.ToolCalls.Single() is { IsShell: true, Failed: true });
        // turn_aborted counts as one interruption, and task_complete marks the turn as ended.
        Assert.Equal((1, 1, true), (session.Interruptions, session.Turns, session.TurnEnded));
    }
}
