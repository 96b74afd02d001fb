/*
 * Checks the live view of sessions and the events derived from it. AgentPulseSource reads recently
 * written agent files into LiveSession values that carry a status, a context size and a cost per
 * model. PulseDiff.Compute compares two snapshots and reports status changes, crossed context
 * thresholds, sub-agents, and sessions that started or ended. Live and Snapshot build sessions in
 * memory, so the diff can be tested without files.
 */
using Bravibex.Domain;
using Bravibex.Infrastructure;
using Bravibex.Infrastructure.Pulse;
using Bravibex.Infrastructure.Rhythm;
using static Bravibex.Tests.AgentFiles;

namespace Bravibex.Tests;

public class PulseTests
{
    /// <summary>
    /// The context window is fixed at 1_000, so each context value reads as tenths of a percent. A
    /// nonzero spawned count becomes one Explore tool use with that count.
    /// </summary>
    static LiveSession Live(string id, string status = "busy", long context = 0, int spawned = 0, int returned = 0) =>
        new(id, AgentSource.ClaudeCode, "web-shop", "Go", DateTimeOffset.Now, status, context, 1_000, [],
            new LiveSessionDetail(0, 0, 0, 0, 0, [], [], spawned > 0 ? [new ToolUse("Explore", spawned)] : [], returned, 0, 0, 0, 0));

    static PulseSnapshot Snapshot(params LiveSession[] sessions) => new(sessions, DateTimeOffset.Now);

    [Fact]
    public async Task A_live_file_that_grows_gives_the_session_context_cost_and_status_and_the_diff_the_event()
    {
        using var files = new AgentFiles();
        var path = files.ClaudePath("s1");
        var now = DateTimeOffset.Now;
        // Haiku 4.5 at 1 / 5 with a 200K window.
        files.Append(path, Prompt("s1", now.AddMinutes(-2), "Fix the   checkout\ntest"),
            Response("s1", now.AddMinutes(-1), "m1", "claude-haiku-4-5-20251001", 100_000, 20_000, 20_000, stopReason: "tool_use",
                block: ToolUse("t1", "Task", new { subagent_type = "Explore" })));
        files.Append(files.ClaudePath("old"), Prompt("old", now.AddHours(-2), "Old"));
        // The old file's write time is set an hour back, so it is not read as live and shows up
        // only as an ended session in the history.
        File.SetLastWriteTime(files.ClaudePath("old"), DateTime.Now.AddHours(-1));
        var source = new AgentPulseSource(AgentSource.ClaudeCode, files.ClaudeRoot, TimeProvider.System);

        var first = Snapshot([.. await source.ReadSessionsAsync(CancellationToken.None)]);
        var session = Assert.Single(first.Sessions);
        // The tool_use stop reason keeps the session busy. The context is 100_000 input plus
        // 20_000 cache tokens, and the window comes from the Haiku 4.5 row.
        Assert.Equal(("busy", 120_000L, 200_000L), (session.Status, session.ContextTokens, session.ContextWindow));
        // 0.202 is 0.10 for 100k input at 1, plus 0.10 for 20k output at 5, plus 0.002 for the 20k
        // cache tokens at a tenth of the input price.
        Assert.Equal(new ModelCost("Haiku 4.5", new Money(0.202m)), Assert.Single(session.ModelCosts));

        // The tool result returns the Task sub-agent, and after the new response the session reads
        // as waiting.
        files.Append(path, ToolResult("s1", now, "t1", isError: false),
            Response("s1", now, "m2", "claude-haiku-4-5-20251001", 100_000, 1_000, 50_000));
        var second = Snapshot([.. await source.ReadSessionsAsync(CancellationToken.None)]);

        Assert.Equal("waiting", second.Sessions[0].Status);
        // The context grows to 100_000 + 50_000 = 150_000 of 200_000, which is 75%: past 70% but
        // not 90%.
        Assert.Equal(
            [(PulseEventKind.StatusChanged, "busy → waiting"), (PulseEventKind.ContextThreshold, "context passed 70%"),
             (PulseEventKind.SubAgentReturned, "1 sub-agent returned")],
            PulseDiff.Compute(first, second).Select(e => (e.Kind, e.Detail)));
        var history = await source.ReadHistoryAsync(CancellationToken.None);
        Assert.Contains(history, e => e is { Kind: PulseEventKind.Started, SessionId: "s1" });
        Assert.Contains(history, e => e is { Kind: PulseEventKind.Ended, SessionId: "old" });
    }

    [Fact]
    public void Diff_reports_new_and_gone_sessions_upward_crossings_only_and_growing_sub_agent_counts()
    {
        // Session a goes from 65% to 95% and crosses both thresholds. Session b falls from 95% to
        // 60%, which reports nothing.
        var before = Snapshot(Live("a", context: 650), Live("b", context: 950), Live("gone"));
        var after = Snapshot(Live("a", context: 950, spawned: 2), Live("b", context: 600), Live("new"));

        var events = PulseDiff.Compute(before, after).Select(e => (e.SessionId, e.Kind, e.Detail)).ToList();

        // Here the events of sessions present in both snapshots come first, then the started
        // session, then the ended one.
        Assert.Equal(
            [("a", PulseEventKind.ContextThreshold, "context passed 70%"), ("a", PulseEventKind.ContextThreshold, "context passed 90%"),
             ("a", PulseEventKind.SubAgentSpawned, "2 sub-agents spawned"), ("new", PulseEventKind.Started, "started in Claude Code"),
             ("gone", PulseEventKind.Ended, "session ended")],
            events);
    }

    [Fact]
    public void Status_is_busy_until_the_turn_ends_then_waiting_for_five_minutes_then_idle()
    {
        var now = DateTimeOffset.Now;
        // The last line was four minutes ago and the turn has not ended.
        var session = new AgentSession { LastAt = now.AddMinutes(-4) };
        Assert.Equal("busy", AgentPulseSource.StatusOf(session, now));
        session.TurnEnded = true;
        Assert.Equal("waiting", AgentPulseSource.StatusOf(session, now));
        // Six minutes after the last line, past the five-minute window, a waiting session turns
        // idle.
        Assert.Equal("idle", AgentPulseSource.StatusOf(session, now.AddMinutes(2)));
    }

    [Fact]
    public async Task Codex_session_takes_the_file_window_where_the_table_lists_none()
    {
        using var files = new AgentFiles();
        var now = DateTimeOffset.Now;
        files.Append(files.CodexPath("c1"), Codex(now, "session_meta", new { id = "c1", cwd = "/x/api" }),
            Codex(now, "turn_context", new { model = "gpt-5-codex" }), CodexTokens(now, 10, 0, 1, 136_000),
            Codex(now, "event_msg", new { type = "task_complete" }));

        var session = Assert.Single(await new AgentPulseSource(AgentSource.Codex, files.CodexRoot, TimeProvider.System)
            .ReadSessionsAsync(CancellationToken.None));

        // The table lists no window for gpt-5-codex, so the 272_000 comes from the file. The
        // task_complete line makes the status waiting and counts one turn.
        Assert.Equal(("waiting", 136_000L, 272_000L, 1), (session.Status, session.ContextTokens, session.ContextWindow, session.Detail.Turns));
    }
}
