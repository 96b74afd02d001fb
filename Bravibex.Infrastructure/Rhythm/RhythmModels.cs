using Bravibex.Domain;

namespace Bravibex.Infrastructure.Rhythm;

/// <summary>Where the Rhythm page reads its sessions from: one source per agent.</summary>
public interface ISessionSignalsSource
{
    Task<IReadOnlyList<SessionMetrics>> LoadSessionsAsync(CancellationToken cancellationToken);
}

/// <summary>What the rhythm aggregation needs of one session.</summary>
public sealed record SessionMetrics(
    string SessionId,
    AgentSource Source,
    DateTimeOffset Start,
    DateTimeOffset End,
    IReadOnlyList<DateTimeOffset> Events,
    IReadOnlyList<DateTimeOffset> Prompts,
    IReadOnlyList<ToolCall> ToolCalls,
    int Interruptions,
    int Rejections);

/// <summary>
/// One figure of the window against its baseline, the mean over the earlier windows of the same
/// length that had sessions.
/// </summary>
public sealed record RhythmMetric(double Current, double Baseline, bool HasBaseline)
{
    /// <summary>(Current − Baseline) / Baseline, or 0 when the baseline is 0.</summary>
    public double DeltaFraction => Baseline == 0 ? 0 : (Current - Baseline) / Baseline;
}

/// <summary>Everything the Rhythm page shows for one window.</summary>
public sealed record RhythmOverview(
    int WindowDays,
    int SessionCount,
    RhythmMetric FocusMinutes,
    RhythmMetric CadenceMinutes,
    RhythmMetric CorrectionsPerSession,
    RhythmMetric ToolReliability,
    RhythmMetric ShellFailureRate,
    RhythmMetric ReworkRate,
    IReadOnlyList<double> FocusTrend,
    IReadOnlyList<double> CadenceTrend,
    IReadOnlyList<double> CorrectionsTrend,
    IReadOnlyList<double> ReliabilityTrend,
    IReadOnlyList<IReadOnlyList<HeatPoint>> Heatmap,
    IReadOnlyList<int> DurationHistogram,
    IReadOnlyList<ToolUse> ToolMix,
    IReadOnlyList<ToolUse> TopSkills,
    IReadOnlyList<ToolUse> TopSubagents,
    IReadOnlyList<ToolUse> TopRules);

/// <summary>The page's headline and the sentence under it.</summary>
public sealed record RhythmNarrative(string Headline, string Sub);
