using Bravibex.Domain;

namespace Bravibex.Infrastructure.Rhythm;

/// <summary>
/// Folds sessions into the rhythm of one window of local days ending today, each figure against
/// the four windows of the same length just before it. A session belongs to the day it started.
/// Pure.
/// </summary>
public static class RhythmAggregator
{
    /// <summary>A gap between two events longer than this is a break and adds no active time.</summary>
    public static readonly TimeSpan BreakGap = TimeSpan.FromMinutes(15);

    /// <summary>The upper edges, in minutes, of the duration histogram's buckets; the last bucket is open.</summary>
    private static readonly double[] DurationEdges = [5, 15, 30, 60, 120, 180];

    private const int BaselineWindows = 4;
    private const int TopCount = 10;

    public static RhythmOverview Aggregate(IReadOnlyList<SessionMetrics> sessions, int days, DateOnly today)
    {
        var first = today.AddDays(1 - days);
        var window = Between(sessions, first, today);

        RhythmMetric Metric(Func<List<SessionMetrics>, double> measure)
        {
            var earlier = Enumerable.Range(1, BaselineWindows)
                .Select(k => Between(sessions, first.AddDays(-k * days), today.AddDays(-k * days)))
                .Where(w => w.Count > 0)
                .Select(measure)
                .ToList();
            return new RhythmMetric(measure(window), earlier.Count > 0 ? earlier.Average() : 0, earlier.Count > 0);
        }

        List<double> Trend(Func<List<SessionMetrics>, double> measure) =>
            Enumerable.Range(0, days).Select(d => measure(Between(sessions, first.AddDays(d), first.AddDays(d)))).ToList();

        var calls = window.SelectMany(s => s.ToolCalls).ToList();
        return new RhythmOverview(
            days,
            window.Count,
            Metric(FocusMinutes),
            Metric(CadenceMinutes),
            Metric(CorrectionsPerSession),
            Metric(ToolReliability),
            Metric(ShellFailureRate),
            Metric(ReworkRate),
            Trend(FocusMinutes),
            Trend(CadenceMinutes),
            Trend(CorrectionsPerSession),
            Trend(ToolReliability),
            Heatmap(window),
            DurationEdges.Select((_, i) => i).Append(DurationEdges.Length)
                .Select(bucket => window.Count(s => BucketOf(s) == bucket)).ToList(),
            ToolUse.Rank(calls.Select(c => McpToolName.DisplayGroup(c.Name))),
            ToolUse.Rank(calls.Select(c => c.Skill)).Take(TopCount).ToList(),
            ToolUse.Rank(calls.Select(c => c.SubAgentType)).Take(TopCount).ToList(),
            ToolUse.Rank(calls.Select(c => c.RuleFile)).Take(TopCount).ToList());
    }

    private static List<SessionMetrics> Between(IReadOnlyList<SessionMetrics> sessions, DateOnly first, DateOnly last) =>
        sessions.Where(s => DayOf(s.Start) >= first && DayOf(s.Start) <= last).ToList();

    private static DateOnly DayOf(DateTimeOffset at) => DateOnly.FromDateTime(at.LocalDateTime);

    /// <summary>The gaps between consecutive times that are not breaks, in minutes.</summary>
    private static IEnumerable<double> Gaps(IEnumerable<DateTimeOffset> times)
    {
        var sorted = times.Order().ToList();
        return sorted.Skip(1).Select((t, i) => t - sorted[i]).Where(g => g <= BreakGap).Select(g => g.TotalMinutes);
    }

    private static double FocusMinutes(List<SessionMetrics> sessions) => sessions.Sum(s => Gaps(s.Events).Sum());

    /// <summary>The median minutes between a session's consecutive prompts, breaks left out.</summary>
    private static double CadenceMinutes(List<SessionMetrics> sessions)
    {
        var gaps = sessions.SelectMany(s => Gaps(s.Prompts)).Order().ToList();
        if (gaps.Count == 0) return 0;
        var mid = gaps.Count / 2;
        return gaps.Count % 2 == 1 ? gaps[mid] : (gaps[mid - 1] + gaps[mid]) / 2;
    }

    private static double CorrectionsPerSession(List<SessionMetrics> sessions) =>
        sessions.Count == 0 ? 0 : (double)sessions.Sum(s => s.Interruptions + s.Rejections) / sessions.Count;

    /// <summary>The share of tool calls without an error; sessions that made no call had nothing fail.</summary>
    private static double ToolReliability(List<SessionMetrics> sessions)
    {
        var calls = sessions.SelectMany(s => s.ToolCalls).ToList();
        return calls.Count == 0 && sessions.Count > 0 ? 1 : Share(calls, c => !c.Failed);
    }

    private static double ShellFailureRate(List<SessionMetrics> sessions) =>
        Share(sessions.SelectMany(s => s.ToolCalls).Where(c => c.IsShell).ToList(), c => c.Failed);

    /// <summary>The share of edited files that one session edited three or more times.</summary>
    private static double ReworkRate(List<SessionMetrics> sessions)
    {
        var edits = sessions
            .SelectMany(s => s.ToolCalls.Where(c => c.EditedFile is not null).GroupBy(c => c.EditedFile).Select(g => g.Count()))
            .ToList();
        return Share(edits, n => n >= 3);
    }

    private static double Share<T>(List<T> items, Func<T, bool> counted) =>
        items.Count == 0 ? 0 : (double)items.Count(counted) / items.Count;

    /// <summary>Seven rows, Monday to Sunday, of 24 local hours: the prompts and tool calls in each.</summary>
    private static List<IReadOnlyList<HeatPoint>> Heatmap(List<SessionMetrics> sessions)
    {
        var counts = new int[7, 24];
        foreach (var at in sessions.SelectMany(s => s.Prompts.Concat(s.ToolCalls.Select(c => c.At))))
        {
            var local = at.LocalDateTime;
            counts[((int)local.DayOfWeek + 6) % 7, local.Hour]++;
        }
        var max = counts.Cast<int>().Max();
        return Enumerable.Range(0, 7)
            .Select(d => (IReadOnlyList<HeatPoint>)Enumerable.Range(0, 24)
                .Select(h => new HeatPoint(max > 0 ? (double)counts[d, h] / max : 0, counts[d, h]))
                .ToList())
            .ToList();
    }

    private static int BucketOf(SessionMetrics session)
    {
        var minutes = (session.End - session.Start).TotalMinutes;
        var bucket = Array.FindIndex(DurationEdges, edge => minutes < edge);
        return bucket < 0 ? DurationEdges.Length : bucket;
    }
}
