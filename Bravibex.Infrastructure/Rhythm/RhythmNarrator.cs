/*
 * Builds the Rhythm page's headline and subline from a RhythmOverview. An empty window gets a
 * fixed pair of sentences. Otherwise the subline gives the session count, the active time and the
 * busiest heatmap slot. The headline names whichever of four metrics moved furthest from its
 * baseline, or says there is no baseline yet.
 */
using System.Globalization;

namespace Bravibex.Infrastructure.Rhythm;

/// <summary>Turns a window's figures into the page's two plain sentences. Pure.</summary>
public static class RhythmNarrator
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private static readonly string[] Days = ["Mondays", "Tuesdays", "Wednesdays", "Thursdays", "Fridays", "Saturdays", "Sundays"];

    public static RhythmNarrative Narrate(RhythmOverview overview)
    {
        // The window length names the period; any length other than 14 or 30 is called a week.
        var noun = overview.WindowDays switch { 14 => "fortnight", 30 => "month", _ => "week" };
        if (overview.SessionCount == 0)
        {
            return new RhythmNarrative(
                "No sessions in the last " + overview.WindowDays.ToString(Inv) + " days.",
                "Work with Claude Code or Codex and your rhythm shows up here.");
        }

        var sub = Plural(overview.SessionCount, "session") + ", " + Active(overview.FocusMinutes.Current) +
                  " hands-on" + Peak(overview) + ".";
        // Only active time's HasBaseline is checked before all four metrics are compared.
        if (!overview.FocusMinutes.HasBaseline)
        {
            return new RhythmNarrative(
                "This is your first " + noun + " on record: there is no baseline to compare with yet.", sub);
        }

        // The largest absolute relative change wins, and on a tie MaxBy keeps the first listed.
        // Example: active time +20% and cadence −35% gives "Iteration cadence is down 35% against
        // your typical week."
        var (name, metric) = new[]
        {
            ("Active time", overview.FocusMinutes),
            ("Iteration cadence", overview.CadenceMinutes),
            ("Course-corrections", overview.CorrectionsPerSession),
            ("Tool reliability", overview.ToolReliability),
        }.MaxBy(m => Math.Abs(m.Item2.DeltaFraction));

        // A zero delta on the winner means every delta is zero, which includes metrics whose
        // baseline is 0.
        var headline = metric.DeltaFraction == 0
            ? "A steady " + noun + ": every figure is in line with your typical one."
            : name + " is " + (metric.DeltaFraction > 0 ? "up " : "down ") +
              Math.Abs(metric.DeltaFraction * 100).ToString("0", Inv) + "% against your typical " + noun + ".";
        return new RhythmNarrative(headline, sub);
    }

    /// <summary>", busiest on Tuesdays around 14:00", from the heatmap's fullest slot.</summary>
    private static string Peak(RhythmOverview overview)
    {
        // The row index is the weekday, Monday first, and the column index is the hour; the first
        // fullest slot wins, and an all-zero heatmap gives an empty string.
        var (day, hour, count) = overview.Heatmap
            .SelectMany((row, d) => row.Select((point, h) => (d, h, point.Count)))
            .MaxBy(slot => slot.Count);
        return count == 0 ? string.Empty : ", busiest on " + Days[day] + " around " + hour.ToString("00", Inv) + ":00";
    }

    /// <summary>
    /// 90 minutes gives "1.5h" and 45 gives "45m".
    /// </summary>
    private static string Active(double minutes) =>
        minutes >= 60 ? (minutes / 60).ToString("0.0", Inv) + "h" : minutes.ToString("0", Inv) + "m";

    private static string Plural(int n, string noun) => n.ToString(Inv) + " " + noun + (n == 1 ? string.Empty : "s");
}
