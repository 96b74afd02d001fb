using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Bravibex.App.ViewModels;

/// <summary>One per-session card: its live state, tokens, context, cost, elapsed time, project,
/// source badge and insight.</summary>
public sealed partial class SessionCard : ObservableObject
{
    /// <summary>Per-session "Enter focus mode" command (set by
    /// <see cref="PulseViewModel"/> when it materializes the card).</summary>
    public IRelayCommand SelectCommand { get; }

    /// <summary>
    /// The select command comes from the list view model rather than being built here, so each card
    /// can enter focus mode through its owner without holding a reference back to it.
    /// </summary>
    public SessionCard(string sessionId, IRelayCommand selectCommand)
    {
        // Assigned once and never changed afterwards. Card identity and the stable card order both
        // rely on this id staying fixed for the card's lifetime.
        SessionId = sessionId;
        // Get-only, so the command stays fixed for the card's lifetime. To swap it, build a new
        // card.
        SelectCommand = selectCommand;
    }

    /// <summary>Stable session id (card order stays put).</summary>
    public string SessionId { get; }

    /// <summary>Project breadcrumb text (omitted for outer-loop).</summary>
    [ObservableProperty]
    public partial string Project { get; set; } = string.Empty;

    /// <summary>Source badge text (e.g. "⌨ Interactive" / "⚙ outer-loop").</summary>
    [ObservableProperty]
    public partial string SourceLabel { get; set; } = string.Empty;

    /// <summary>The card's source-accent border brush key.</summary>
    [ObservableProperty]
    public partial string SourceBrushKey { get; set; } = "TealBrightBrush";

    /// <summary>Session title (display-name override else ai-title else the
    /// session-id fallback).</summary>
    [ObservableProperty]
    public partial string SessionTitle { get; set; } = string.Empty;

    /// <summary>Hover state label: Running / Waiting / Idle (transcript-derived).</summary>
    [ObservableProperty]
    public partial string StatusLabel { get; set; } = string.Empty;

    /// <summary>Status-dot brush key.</summary>
    [ObservableProperty]
    public partial string DotBrushKey { get; set; } = "TextFaintBrush";

    /// <summary>
    /// One of three separate state flags beside StatusLabel and DotBrushKey. This class does not
    /// keep them exclusive, so each re-derive must write all three together.
    /// </summary>
    [ObservableProperty]
    public partial bool IsBusy { get; set; }

    /// <summary>
    /// Nothing here clears IsBusy or IsIdle when this one is set. The caller owns keeping exactly
    /// one of the three true.
    /// </summary>
    [ObservableProperty]
    public partial bool IsWaiting { get; set; }

    /// <summary>
    /// Defaults to false like the other two, so a freshly made card shows no live state until the
    /// first re-derive sets one.
    /// </summary>
    [ObservableProperty]
    public partial bool IsIdle { get; set; }

    /// <summary>h:mm since the session's first event (live, refreshed each
    /// re-derive).</summary>
    [ObservableProperty]
    public partial string Elapsed { get; set; } = string.Empty;

    /// <summary>Cost label ("~$1.24 spent, 31%"), or empty when the context window
    /// is unknown (the cost readout is hidden).</summary>
    [ObservableProperty]
    public partial string CostLabel { get; set; } = string.Empty;

    /// <summary>Context fill fraction 0..1 toward the effective limit.</summary>
    [ObservableProperty]
    public partial double ContextFraction { get; set; }

    /// <summary>"Context" label + the token count, e.g. "120k / 200k".</summary>
    [ObservableProperty]
    public partial string ContextLabel { get; set; } = string.Empty;

    /// <summary>Context-bar fill brush key ("green" &lt;50%, "orange" 50–80%,
    /// "red" &gt;80%; blue when 1M).</summary>
    [ObservableProperty]
    public partial string ContextFillBrushKey { get; set; } = "TealBrightBrush";

    /// <summary>
    /// The session's self-set window title from its latest Ghostty OSC ("this tab is
    /// doing X"), or empty when the session has published none.
    /// </summary>
    [ObservableProperty]
    public partial string Title { get; set; } = string.Empty;

    /// <summary>"145,125 / 200,000 tokens used" (separators always present).</summary>
    [ObservableProperty]
    public partial string CapacityLabel { get; set; } = string.Empty;

    /// <summary>"72.6% toward auto-compact threshold".</summary>
    [ObservableProperty]
    public partial string PercentLabel { get; set; } = string.Empty;

    /// <summary>"auto-compact ~86%".</summary>
    [ObservableProperty]
    public partial string AutoCompactLabel { get; set; } = "auto-compact ~86%";

    /// <summary>Where the auto-compact marker sits, 0..1 (0.86 default).</summary>
    [ObservableProperty]
    public partial double CompactFraction { get; set; } = 0.86;

    /// <summary>The plain-English headline, e.g. "Working in 'X' — it's used 72% of its
    /// context window (compacts ~86%) and has spent ~$Y this session."</summary>
    [ObservableProperty]
    public partial string Insight { get; set; } = string.Empty;

    /// <summary>Whether this card is the one shown in focus mode.</summary>
    [ObservableProperty]
    public partial bool IsFocused { get; set; }

    /// <summary>Context-saving chips.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<LeanChip> LeanChips { get; set; } = [];

    /// <summary>What the session spent on.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<LeanChip> SpendChips { get; set; } = [];

    /// <summary>
    /// Set apart from SpendChips, and nothing in this class keeps the two in step, so whoever
    /// assigns SpendChips must also update this flag or the view can show an empty section or hide
    /// a filled one.
    /// </summary>
    [ObservableProperty]
    public partial bool HasSpend { get; set; }

    /// <summary>Hover "how it works" line: "Chars written (estimate): 88,800"
    /// or "…: none yet".</summary>
    [ObservableProperty]
    public partial string WrittenLabel { get; set; } = string.Empty;

    /// <summary>Hover "how it works" line: "Turns completed: 9" or
    /// "Turns completed: none yet".</summary>
    [ObservableProperty]
    public partial string TurnsLabel { get; set; } = string.Empty;

    /// <summary>Hover "how it works" line: "Turn time — last: 42s · 1h 23m total"
    /// (or "last: none yet · 1h 23m total").</summary>
    [ObservableProperty]
    public partial string LastTurnLabel { get; set; } = string.Empty;

    /// <summary>Hover chip-zone line: "Messages: 312 user, 489 assistant".</summary>
    [ObservableProperty]
    public partial string MessagesLabel { get; set; } = string.Empty;

    /// <summary>Hover chip-zone line: "Sub-agents: 3 spawned, 2 finished".</summary>
    [ObservableProperty]
    public partial string SubAgentsLabel { get; set; } = string.Empty;

    /// <summary>Hover chip-zone line: "Worked: 2h 14m" (gated in
    /// the view model: only >= 30s).</summary>
    [ObservableProperty]
    public partial string WorkedLabel { get; set; } = string.Empty;

    /// <summary>Session-health chips (gated in the view model —
    /// empty unless some count is nonzero).</summary>
    [ObservableProperty]
    public partial IReadOnlyList<LeanChip> HealthChips { get; set; } = [];

    /// <summary>
    /// Also set apart from HealthChips. The view model gates the chips to non-empty only when some
    /// count is nonzero, so this flag has to be written alongside them to keep the health zone from
    /// showing with no chips.
    /// </summary>
    [ObservableProperty]
    public partial bool HasHealth { get; set; }
}
