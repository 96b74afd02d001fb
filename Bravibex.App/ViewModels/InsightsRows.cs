namespace Bravibex.App.ViewModels;

using System;
using System.Collections.Generic;

/// <summary>One line of the Pulse page's live feed.</summary>
/// <param name="Time">Local time of day.</param>
/// <param name="DotBrushKey">Brush key of the timeline dot colour.</param>
/// <param name="Title">Short event title.</param>
/// <param name="Description">One-line description.</param>
public sealed record FeedEvent(string Time, string DotBrushKey, string Title, string Description);

/// <summary>One bar in the friction ranking, plus the short explanation surfaced on hover.</summary>
/// <param name="Label">Row label, for example "Shell failures".</param>
/// <param name="Sub">Grey secondary line, for example "files edited 3+ times in a session".</param>
/// <param name="Fill">Bar fill for this window, 0..1.</param>
/// <param name="Baseline">Your own baseline, 0..1, shown as a tick beside the bar.</param>
/// <param name="Value">Mono figure, for example "1,034 (6.0&#37;)".</param>
/// <param name="Tag">Short tag shown beside the row.</param>
/// <param name="TagClass">Tag tone: "amber", "teal", or "idle".</param>
/// <param name="Tip">One-line explanation shown on hover: what the measure is and why it is not an indictment.</param>
public sealed record FrictionRow(
    string Label,
    string Sub,
    double Fill,
    double Baseline,
    string Value,
    string Tag,
    string TagClass,
    string Tip)
{
    /// <summary>True when the tag is the amber "driver" tone.</summary>
    public bool IsAmber => string.Equals(this.TagClass, "amber", StringComparison.Ordinal);

    /// <summary>True when the tag is the bright-teal "strength" tone.</summary>
    public bool IsTeal => string.Equals(this.TagClass, "teal", StringComparison.Ordinal);

    /// <summary>True when the tag is the neutral "idle" tone.</summary>
    public bool IsIdle => string.Equals(this.TagClass, "idle", StringComparison.Ordinal);

    /// <summary>Brush key of this row's bar fill, by tag tone.</summary>
    public string FillBrushKey => this.TagClass switch
    {
        "amber" => "AmberBrush",
        "teal" => "TealBrightBrush",
        _ => "TextDimBrush",
    };
}

/// <summary>One hour-of-day prompt cell in the session-rhythm heat map.</summary>
/// <param name="Intensity">Prompt intensity, 0..1, drawn as an opacity ramp on the canvas.</param>
/// <param name="Tip">Tooltip for this hour.</param>
public sealed record HeatCell(double Intensity, string Tip);

/// <summary>One day-of-week row of 24 hour cells in the session-rhythm heat map.</summary>
/// <param name="Day">Day label, "Mon" to "Sun".</param>
/// <param name="Cells">24 hour cells, midnight to 23:00 local.</param>
public sealed record HeatRow(string Day, IReadOnlyList<HeatCell> Cells);
