/*
 * Turns one agent's session files into the live pulse. ReadSessionsAsync keeps sessions whose file
 * was written within LiveWindow and maps each to a LiveSession with status, context fill and
 * per-model cost. ReadHistoryAsync replays today's files as timestamped feed events. Both go
 * through Read, which lists the files under the root, filters them on last write time and hands
 * each to one shared SessionCache under a lock, so a file is parsed again only when it changed.
 * History reuses PulseDiff's thresholds and detail texts, so backfilled events read like those
 * PulseDiff.Compute produces from snapshots.
 */
using Bravibex.Domain;
using Bravibex.Infrastructure.Rhythm;

namespace Bravibex.Infrastructure.Pulse;

/// <summary>
/// One agent's live sessions, read from the agent's own folder (not the archive: live means now).
/// A session is live while its file was written in the last <see cref="LiveWindow"/>.
/// </summary>
public sealed class AgentPulseSource : IPulseSource
{
    /// <summary>
    /// Compared with a file's last write to decide liveness, and with a session's last event to
    /// decide whether the history adds an Ended event.
    /// </summary>
    public static readonly TimeSpan LiveWindow = TimeSpan.FromMinutes(15);

    /// <summary>How long a session that ended its turn counts as waiting before it is idle.</summary>
    public static readonly TimeSpan WaitingWindow = TimeSpan.FromMinutes(5);

    private readonly AgentSource _source;
    private readonly string _root;
    private readonly TimeProvider _time;
    /// <summary>
    /// Built once per instance from the current pricing table; ToLive uses it to price each
    /// response.
    /// </summary>
    private readonly CostCalculator _calculator = new(PricingTable.Current());
    private static readonly ContextWindowTable Windows = ContextWindowTable.Current();
    /// <summary>
    /// Shared by every Read call, so access to it goes through _lock because both async readers run
    /// on the thread pool and may overlap.
    /// </summary>
    private readonly SessionCache _parsed = new();
    private readonly Lock _lock = new();

    /// <summary>
    /// Uses the agent's configured root and the system clock; the other constructor lets a caller
    /// supply both, for example a fixed clock.
    /// </summary>
    public AgentPulseSource(AgentSource source)
        : this(source, SessionFiles.RootOf(source), TimeProvider.System)
    {
    }

    public AgentPulseSource(AgentSource source, string root, TimeProvider time)
    {
        _source = source;
        _root = root;
        _time = time;
    }

    public Task<IReadOnlyList<LiveSession>> ReadSessionsAsync(CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<LiveSession>>(() =>
        {
            // One instant per call, so the file filter and every session's status are judged
            // against the same now.
            var now = _time.GetLocalNow();
            // The comparison is inclusive: a file written exactly LiveWindow ago still counts as
            // live.
            return Read(written => now - written <= LiveWindow).Select(s => ToLive(s, now)).ToList();
        }, cancellationToken);

    public Task<IReadOnlyList<PulseEvent>> ReadHistoryAsync(CancellationToken cancellationToken) =>
        Task.Run<IReadOnlyList<PulseEvent>>(() =>
        {
            var now = _time.GetLocalNow();
            // Local calendar date of now; both the file filter and the final event filter compare
            // local dates with it.
            var today = now.Date;
            var events = new List<PulseEvent>();
            // Only files last written today are replayed, so a session that began yesterday but is
            // still being written is included, and its earlier events are removed by the filter at
            // the end.
            foreach (var session in Read(written => written.LocalDateTime.Date == today))
            {
                void Add(PulseEventKind kind, string detail, DateTimeOffset at) =>
                    events.Add(new PulseEvent(session.SessionId, kind, session.Project, detail, at));

                Add(PulseEventKind.Started, PulseDiff.StartedDetail(_source.Label()), session.StartedAt);
                foreach (var call in session.ToolCalls.Where(c => c.SubAgentType is not null))
                {
                    // Each sub-agent call gives its own spawn event of one, plus a return event if
                    // its result came back.
                    Add(PulseEventKind.SubAgentSpawned, PulseDiff.Count(1, "sub-agent") + " spawned", call.At);
                    if (call.ReturnedAt is { } returned) Add(PulseEventKind.SubAgentReturned, PulseDiff.Count(1, "sub-agent") + " returned", returned);
                }
                // The window can be 0 when neither the table nor the file gives one; fill then
                // stays 0 and no threshold fires.
                var window = WindowOf(session);
                var fill = 0.0;
                // Walks the context samples in order and fires at the sample where fill first
                // rises across a threshold; a fall below and a later rise fires again. Example:
                // with a 200000 window, samples 100000, 150000 and 190000 give fills 0.5, 0.75 and
                // 0.95, firing 70% at the second sample and 90% at the third.
                foreach (var (at, tokens) in session.ContextHistory)
                {
                    var next = window > 0 ? (double)tokens / window : 0;
                    foreach (var threshold in PulseDiff.Thresholds.Where(t => fill < t && next >= t))
                        Add(PulseEventKind.ContextThreshold, PulseDiff.ThresholdDetail(threshold), at);
                    fill = next;
                }
                // A session quiet for longer than LiveWindow is shown as ended at its last event;
                // a session still live gets no Ended event.
                if (now - session.LastAt > LiveWindow) Add(PulseEventKind.Ended, PulseDiff.EndedDetail, session.LastAt);
            }
            // Drops events from earlier days, such as the start of a session that ran past
            // midnight.
            return events.Where(e => e.At.LocalDateTime.Date == today).ToList();
        }, cancellationToken);

    /// <summary>"busy" while the agent works, "waiting" once it ended its turn and for five minutes after, then "idle".</summary>
    public static string StatusOf(AgentSession session, DateTimeOffset now) =>
        !session.TurnEnded ? "busy" : now - session.LastAt <= WaitingWindow ? "waiting" : "idle";

    /// <summary>The sessions whose file's last write passes the filter, each parsed again only when it changed.</summary>
    private List<AgentSession> Read(Func<DateTimeOffset, bool> written)
    {
        // Listing, filtering and parsing all happen inside the lock.
        lock (_lock)
        {
            // The UTC write time is wrapped as an offset, so the filter compares instants with the
            // local now.
            return SessionFiles.List(_source, _root)
                .Select(file => new FileInfo(file))
                .Where(info => written(new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero)))
                .Select(info => _parsed.Read(_source, info))
                .ToList();
        }
    }

    /// <summary>The table's window for the session's model; for Codex, the file's own where the table lists none.</summary>
    private static long WindowOf(AgentSession session) =>
        Windows.Find(session.LastModel) ?? session.ReportedContextWindow;

    /// <summary>
    /// Builds what the live view shows for one session: the counters go into LiveSessionDetail, and
    /// costs are grouped by model family.
    /// </summary>
    private LiveSession ToLive(AgentSession session, DateTimeOffset now)
    {
        var calls = session.ToolCalls;
        // Native tool calls exclude MCP, skill and sub-agent calls and any call named Skill or
        // Task. The returned count takes sub-agent calls that have a result time. The three lists
        // are ranked with the most used first.
        var detail = new LiveSessionDetail(
            session.Responses.Sum(r => r.Usage.OutputTokens),
            session.Turns,
            session.TurnDurationsMs.LastOrDefault(),
            session.MessageCount,
            calls.Count(c => c.McpServer is null && c.Skill is null && c.SubAgentType is null && c.Name is not ("Skill" or "Task")),
            ToolUse.Rank(calls.Select(c => c.McpServer is null ? null : McpToolName.ServerLabel(c.McpServer))),
            ToolUse.Rank(calls.Select(c => c.Skill)),
            ToolUse.Rank(calls.Select(c => c.SubAgentType)),
            calls.Count(c => c.SubAgentType is not null && c.ReturnedAt is not null),
            session.Interruptions,
            session.Rejections,
            calls.Count(c => c.Failed),
            session.ApiErrors);

        // Responses the calculator cannot price are left out rather than counted as zero; the rest
        // are summed per family label, so several model ids of one family share a row.
        var costs = session.Responses
            .Select(r => (Label: ModelFamily.Of(r.ModelId), Cost: _calculator.Calculate(r.ModelId, r.Usage)))
            .Where(r => r.Cost is not null)
            .GroupBy(r => r.Label)
            .Select(g => new ModelCost(g.Key, new Money(g.Sum(r => r.Cost!.Value.Amount))))
            .ToList();

        // The status uses the same now as the liveness filter.
        return new LiveSession(session.SessionId, _source, session.Project, session.FirstPrompt, session.StartedAt,
            StatusOf(session, now), session.ContextTokens, WindowOf(session), costs, detail);
    }
}
