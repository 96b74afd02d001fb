/*
 * Compares two snapshots by session id and turns the differences into feed events stamped with the
 * newer snapshot's time. A session only in the new snapshot is Started, and one only in the old
 * snapshot is Ended. A session in both can yield status, context-threshold and sub-agent events.
 * The detail helpers are shared with AgentPulseSource's history so both feeds read alike.
 */
using Bravibex.Domain;

namespace Bravibex.Infrastructure.Pulse;

/// <summary>What changed between two snapshots, as feed events. Pure.</summary>
public static class PulseDiff
{
    /// <summary>The context fills whose upward crossing is an event.</summary>
    public static readonly double[] Thresholds = [0.70, 0.90];

    public static IReadOnlyList<PulseEvent> Compute(PulseSnapshot previous, PulseSnapshot next)
    {
        var events = new List<PulseEvent>();
        // Duplicate ids in the old snapshot keep their first entry instead of throwing.
        var before = previous.Sessions.GroupBy(s => s.SessionId, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);
        var at = next.TakenAt;

        foreach (var session in next.Sessions)
        {
            PulseEvent Event(PulseEventKind kind, string detail) => new(session.SessionId, kind, session.Project, detail, at);

            // Removing each matched session leaves only vanished ones in the dictionary for the
            // Ended loop below.
            if (!before.Remove(session.SessionId, out var old))
            {
                events.Add(Event(PulseEventKind.Started, StartedDetail(session.Source.Label())));
                continue;
            }
            // Case is ignored, so busy to Busy is not a change.
            if (!string.Equals(old.Status, session.Status, StringComparison.OrdinalIgnoreCase))
                events.Add(Event(PulseEventKind.StatusChanged, old.Status + " → " + session.Status));
            foreach (var threshold in Thresholds)
            {
                // Only upward crossings count; a fill going from 0.65 to 0.95 fires both 70% and
                // 90% in one diff.
                if (FillOf(old) < threshold && FillOf(session) >= threshold)
                    events.Add(Event(PulseEventKind.ContextThreshold, ThresholdDetail(threshold)));
            }
            // Net growth in total sub-agent uses; a drop gives no event.
            var spawned = session.Detail.SubAgents.Sum(a => a.Count) - old.Detail.SubAgents.Sum(a => a.Count);
            if (spawned > 0) events.Add(Event(PulseEventKind.SubAgentSpawned, Count(spawned, "sub-agent") + " spawned"));
            var returned = session.Detail.SubAgentsReturned - old.Detail.SubAgentsReturned;
            if (returned > 0) events.Add(Event(PulseEventKind.SubAgentReturned, Count(returned, "sub-agent") + " returned"));
        }

        foreach (var gone in before.Values)
            events.Add(new PulseEvent(gone.SessionId, PulseEventKind.Ended, gone.Project, EndedDetail, at));
        return events;
    }

    internal const string EndedDetail = "session ended";

    internal static string StartedDetail(string sourceLabel) => "started in " + sourceLabel;

    /// <summary>
    /// 0.70 becomes "context passed 70%"; the invariant culture keeps the number independent of
    /// locale.
    /// </summary>
    internal static string ThresholdDetail(double threshold) =>
        "context passed " + (threshold * 100).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// 1 gives "1 sub-agent" and 2 gives "2 sub-agents"; 0 also takes the plural.
    /// </summary>
    internal static string Count(int n, string noun) => n + " " + noun + (n == 1 ? string.Empty : "s");

    /// <summary>
    /// An unknown window (0) reads as empty, so it never crosses a threshold.
    /// </summary>
    private static double FillOf(LiveSession session) =>
        session.ContextWindow > 0 ? (double)session.ContextTokens / session.ContextWindow : 0;
}
