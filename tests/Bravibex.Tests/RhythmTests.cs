/*
 * Checks the rhythm overview that RhythmAggregator.Aggregate builds from session metrics, and the
 * headlines RhythmNarrator writes from it. One test reads sessions from a swept archive through
 * ArchiveSignalsSource. The others build SessionMetrics in memory with the Session helper.
 * Aggregate takes a window length in days and today's date, and compares the current window with
 * earlier windows of the same length.
 */
using Bravibex.Domain;
using Bravibex.Infrastructure;
using Bravibex.Infrastructure.Rhythm;
using static Bravibex.Tests.AgentFiles;

namespace Bravibex.Tests;

public class RhythmTests
{
    static readonly DateOnly Today = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>A session starting at noon that many days ago, with events at the given minutes after it.</summary>
    static SessionMetrics Session(int daysAgo, params double[] minutes)
    {
        var times = minutes.Select(m => Noon(daysAgo).AddMinutes(m)).ToList();
        // The first and last minutes become the start and end times. Tests that need tool calls or
        // corrections override the other fields with a with-expression.
        return new SessionMetrics("s", AgentSource.ClaudeCode, times[0], times[^1], times, times, [], 0, 0);
    }

    [Fact]
    public async Task Signal_sources_give_active_time_a_heat_cell_the_tool_mix_and_a_ranked_skill()
    {
        using var files = new AgentFiles();
        var start = Noon(1);
        files.Append(files.ClaudePath("s1"),
            Prompt("s1", start, "Go"),
            Response("s1", start.AddMinutes(2), "m1", "claude-opus-4-6", 1, 1, block: ToolUse("t1", "mcp__github__search", new { })),
            Response("s1", start.AddMinutes(4), "m2", "claude-opus-4-6", 1, 1, block: ToolUse("t2", "mcp__github__get_issue", new { })),
            Response("s1", start.AddMinutes(5), "m3", "claude-opus-4-6", 1, 1, block: ToolUse("t3", "Skill", new { skill = "pdf" })),
            // Forty minutes later: a break, which adds no active time.
            Prompt("s1", start.AddMinutes(45), "Again"),
            Response("s1", start.AddMinutes(46), "m4", "claude-opus-4-6", 1, 1, block: ToolUse("t4", "Bash", new { command = "ls" })),
            ToolResult("s1", start.AddMinutes(47), "t4", isError: true));
        var archive = await files.SweptArchiveAsync();

        var sessions = await new ArchiveSignalsSource(archive, AgentSource.ClaudeCode).LoadSessionsAsync(CancellationToken.None);
        var overview = RhythmAggregator.Aggregate(sessions, 7, Today);

        // Gaps of 2, 2 and 1 minutes give 5, the 40-minute break adds nothing, and the gaps of 1
        // and 1 add 2, for 7 in all.
        Assert.Equal(7, overview.FocusMinutes.Current);
        // Rows start on Monday: Sunday, DayOfWeek 0, maps to row 6, and Monday maps to row 0.
        var dayRow = ((int)start.DayOfWeek + 6) % 7;
        // Column 12 is the noon hour in which the whole session ran.
        Assert.Equal(new HeatPoint(1, 6), overview.Heatmap[dayRow][12]);
        // Both calls named mcp__github__ join under the single Github group.
        Assert.Equal([new ToolUse("Github", 2), new ToolUse("Bash", 1), new ToolUse("Skill", 1)], overview.ToolMix);
        Assert.Equal([new ToolUse("pdf", 1)], overview.TopSkills);
        // Three of the four calls succeeded, giving 0.75. The only shell call failed, giving 1.0.
        Assert.Equal((0.75, 1.0), (overview.ToolReliability.Current, overview.ShellFailureRate.Current));
        // The session runs from 0 to 47 minutes, which lands in bucket 3.
        Assert.Equal(1, overview.DurationHistogram[3]);
    }

    [Fact]
    public void Breaks_add_nothing_and_cadence_is_the_median_prompt_gap()
    {
        var overview = RhythmAggregator.Aggregate([Session(0, 0, 2, 5, 15, 30.5, 31.5)], 7, Today);

        // Gaps 2, 3, 10, (15.5 is a break), 1: active 16 minutes, median gap 2.5.
        Assert.Equal(16, overview.FocusMinutes.Current, 6);
        Assert.Equal(2.5, overview.CadenceMinutes.Current, 6);
        // The trend holds one value per day of the window, with today last.
        Assert.Equal([0, 0, 0, 0, 0, 0, 16], overview.FocusTrend.Select(v => Math.Round(v, 6)));
    }

    [Fact]
    public void Baseline_is_the_mean_of_earlier_windows_that_had_sessions_and_absent_without_them()
    {
        // Current window: 10 minutes. Earlier windows of 7 days: 20 minutes (8 days ago), none, 40 minutes (22 days ago).
        var sessions = new[] { Session(0, 0, 10), Session(8, 0, 10, 20), Session(22, 0, 10, 20, 30, 40), Session(40, 0, 5) };

        // The baseline of 30 is the mean of 20 and 40. The window without sessions is left out
        // rather than counted as zero, and the session from 40 days ago does not enter at all.
        var overview = RhythmAggregator.Aggregate(sessions, 7, Today);
        var first = RhythmAggregator.Aggregate([Session(0, 0, 10)], 7, Today);

        Assert.Equal(new RhythmMetric(10, 30, true), overview.FocusMinutes);
        // Sessions that made no tool call had nothing fail; a window without sessions has no reliability.
        Assert.Equal(new RhythmMetric(1, 1, true), overview.ToolReliability);
        Assert.Equal(0, RhythmAggregator.Aggregate([], 7, Today).ToolReliability.Current);
        // The delta is (10 − 30) / 30 = −2/3, which the headline shows as down 67%.
        Assert.Equal(-2.0 / 3, overview.FocusMinutes.DeltaFraction, 6);
        Assert.False(first.FocusMinutes.HasBaseline);
        // Without a baseline the delta is 0.
        Assert.Equal(0, first.FocusMinutes.DeltaFraction);
        Assert.StartsWith("This is your first week", RhythmNarrator.Narrate(first).Headline);
        Assert.Equal("Active time is down 67% against your typical week.", RhythmNarrator.Narrate(overview).Headline);
        Assert.Equal("No sessions in the last 14 days.", RhythmNarrator.Narrate(RhythmAggregator.Aggregate([], 14, Today)).Headline);
    }

    [Fact]
    public void Histogram_edges_put_a_session_of_exactly_five_minutes_in_the_second_bucket_and_three_hours_in_the_last()
    {
        var overview = RhythmAggregator.Aggregate(
            [Session(0, 0, 4.9), Session(0, 0, 5), Session(1, 0, 119.9), Session(1, 0, 179.9), Session(2, 0, 180)], 7, Today);

        // 4.9 minutes falls in the first bucket and 5 in the second. 119.9 and 179.9 land in
        // buckets 4 and 5, and 180 falls in the last bucket.
        Assert.Equal([1, 1, 0, 0, 1, 1, 1], overview.DurationHistogram);
    }

    [Fact]
    public void Rework_counts_files_edited_three_times_in_one_session_and_corrections_are_per_session()
    {
        ToolCall Edit(string file) => new() { Name = "Edit", EditedFile = file, At = Noon(0) };
        var busy = Session(0, 0, 1) with { ToolCalls = [Edit("a"), Edit("a"), Edit("a"), Edit("b")], Interruptions = 2, Rejections = 1 };
        var calm = Session(0, 0, 1) with { ToolCalls = [Edit("a"), Edit("a")] };

        var overview = RhythmAggregator.Aggregate([busy, calm], 7, Today);

        // Only file a in busy reaches three edits. File b edited once and file a edited twice in
        // calm do not, so 1 of 3 session files counts as rework.
        Assert.Equal(1.0 / 3, overview.ReworkRate.Current, 6);
        // Two interruptions and one rejection over two sessions give 3 / 2 = 1.5.
        Assert.Equal(1.5, overview.CorrectionsPerSession.Current);
    }
}
