/*
 * Throttles incoming message sync events per key. Observe records each event under a trimmed,
 * case-insensitive key and returns a process-or-defer decision. CheckResume later reports whether
 * a pause has elapsed, and Clear discards a key's state. A pause starts when too many events fall
 * in one burst window, or when enough consecutive events carry received times older than the
 * highest seen. Every event arriving during a pause pushes the pause end out by another quiet
 * period. Per-key State objects live in a concurrent dictionary and are locked while read or
 * updated. Once CheckResume sees a pause has ended, it removes the state, so counting starts over.
 */
using System.Collections.Concurrent;

namespace Skipper.Agent.Workflows;

public sealed class IncomingMessageSyncBackoffGate
{
    private readonly Options _options;
    /// <summary>
    /// State entries are created lazily by Observe. They are removed by CheckResume when a pause
    /// ends, or by Clear.
    /// </summary>
    private readonly ConcurrentDictionary<string, State> _states = new ConcurrentDictionary<string, State>(StringComparer.OrdinalIgnoreCase);

    public IncomingMessageSyncBackoffGate(Options options = null)
    {
        // Clone builds a new Options with clamped values. Later edits to the caller's object do
        // not reach the gate.
        _options = options != null ? options.Clone() : new Options();
    }

    public IncomingMessageSyncBackoffDecision Observe(string gateKey, DateTime? receivedTimeUtc, DateTime utcNow)
    {
        var normalizedGateKey = NormalizeGateKey(gateKey);
        utcNow = NormalizeUtc(utcNow);
        receivedTimeUtc = NormalizeUtc(receivedTimeUtc);
        // GetOrAdd can race with a concurrent add, but the lock on the returned State serializes
        // all updates for that key.
        var state = _states.GetOrAdd(normalizedGateKey, static _ => new State());

        lock (state)
        {
            // While paused, the event is deferred without counting toward the window, and the
            // pause is extended from now. Example with a 2-minute quiet period: paused until
            // 10:02, an event at 10:01 moves the resume time to 10:03.
            if (state.ResumeAfterUtc.HasValue &&
                utcNow < state.ResumeAfterUtc.Value)
            {
                state.DeferredCount += 1;
                state.LastEventUtc = utcNow;
                state.ResumeAfterUtc = utcNow + _options.QuietPeriod;
                return IncomingMessageSyncBackoffDecision.Defer(
                    IncomingMessageSyncBackoffReason.AlreadyPaused,
                    state.EventCountInWindow,
                    state.DeferredCount,
                    state.ResumeAfterUtc.Value);
            }

            // The window is fixed, not sliding: it restarts only once more than BurstWindow has
            // passed since its start. An event exactly BurstWindow after the start still counts in
            // the old window.
            if (!state.WindowStartUtc.HasValue ||
                utcNow - state.WindowStartUtc.Value > _options.BurstWindow)
            {
                state.WindowStartUtc = utcNow;
                state.EventCountInWindow = 0;
            }

            state.EventCountInWindow += 1;
            state.LastEventUtc = utcNow;

            // This runs before UpdateHighestReceivedTime, so it compares against the highest time
            // from earlier events only. It also updates the older-event streak as a side effect.
            var isOlderBackfill = IsOlderBackfill(state, receivedTimeUtc);
            var reason = IncomingMessageSyncBackoffReason.None;
            // Burst takes precedence over backfill. With the defaults (10 events, 1 second), the
            // tenth event within a second of the window start is deferred as EventBurst.
            if (state.EventCountInWindow >= _options.BurstThreshold)
            {
                reason = IncomingMessageSyncBackoffReason.EventBurst;
            }
            else if (isOlderBackfill && state.OlderReceivedTimeCount >= _options.OlderReceivedTimeThreshold)
            {
                reason = IncomingMessageSyncBackoffReason.OlderReceivedTime;
            }

            UpdateHighestReceivedTime(state, receivedTimeUtc);

            if (reason == IncomingMessageSyncBackoffReason.None)
            {
                return IncomingMessageSyncBackoffDecision.Process(state.EventCountInWindow);
            }

            // The count is captured before the window resets, so the decision reports the events
            // that triggered the pause. DeferredCount starts at 1 for this event. The highest
            // received time and the older-event streak are kept across the pause.
            var eventsInWindow = state.EventCountInWindow;
            state.DeferredCount = 1;
            state.ResumeAfterUtc = utcNow + _options.QuietPeriod;
            state.WindowStartUtc = utcNow;
            state.EventCountInWindow = 0;

            return IncomingMessageSyncBackoffDecision.Defer(
                reason,
                eventsInWindow,
                state.DeferredCount,
                state.ResumeAfterUtc.Value);
        }
    }

    /// <summary>
    /// An unknown key returns NotPaused without creating state.
    /// </summary>
    public IncomingMessageSyncBackoffResume CheckResume(string gateKey, DateTime utcNow)
    {
        var normalizedGateKey = NormalizeGateKey(gateKey);
        utcNow = NormalizeUtc(utcNow);
        if (!_states.TryGetValue(normalizedGateKey, out var state))
        {
            return IncomingMessageSyncBackoffResume.NotPaused();
        }

        lock (state)
        {
            if (!state.ResumeAfterUtc.HasValue)
            {
                return IncomingMessageSyncBackoffResume.NotPaused();
            }

            if (utcNow < state.ResumeAfterUtc.Value)
            {
                return IncomingMessageSyncBackoffResume.Wait(
                    state.DeferredCount,
                    state.ResumeAfterUtc.Value);
            }

            // The pause has ended because now is at or after ResumeAfterUtc. The whole State is
            // dropped, including the highest received time, and the number of events deferred
            // during the pause is handed back to the caller.
            var deferredCount = state.DeferredCount;
            _states.TryRemove(normalizedGateKey, out State removedState);
            return IncomingMessageSyncBackoffResume.Resume(deferredCount);
        }
    }

    /// <summary>
    /// Removes the key's state whether or not it is paused. An absent key is ignored.
    /// </summary>
    public void Clear(string gateKey)
    {
        _states.TryRemove(NormalizeGateKey(gateKey), out State state);
    }

    /// <summary>
    /// An event counts as older only when both times are known and it was received earlier than the
    /// highest time minus the tolerance. Any other event resets the streak to zero, so the
    /// threshold counts consecutive older events.
    /// </summary>
    private bool IsOlderBackfill(State state, DateTime? receivedTimeUtc)
    {
        if (!receivedTimeUtc.HasValue ||
            !state.HighestReceivedTimeUtc.HasValue ||
            receivedTimeUtc.Value >= state.HighestReceivedTimeUtc.Value - _options.OlderReceivedTimeTolerance)
        {
            state.OlderReceivedTimeCount = 0;
            return false;
        }

        state.OlderReceivedTimeCount += 1;
        return true;
    }

    /// <summary>
    /// The highest received time only moves forward. Events without a received time leave it
    /// unchanged.
    /// </summary>
    private static void UpdateHighestReceivedTime(State state, DateTime? receivedTimeUtc)
    {
        if (!receivedTimeUtc.HasValue)
        {
            return;
        }

        if (!state.HighestReceivedTimeUtc.HasValue ||
            receivedTimeUtc.Value > state.HighestReceivedTimeUtc.Value)
        {
            state.HighestReceivedTimeUtc = receivedTimeUtc.Value;
        }
    }

    /// <summary>
    /// All null or blank keys share a single "&lt;unknown&gt;" bucket.
    /// </summary>
    private static string NormalizeGateKey(string value)
    {
        return string.IsNullOrWhiteSpace(value)
            ? "<unknown>"
            : value.Trim();
    }

    private static DateTime? NormalizeUtc(DateTime? value)
    {
        return value.HasValue ? NormalizeUtc(value.Value) : (DateTime?)null;
    }

    /// <summary>
    /// Unspecified values are taken as already UTC. Local values are converted to UTC.
    /// </summary>
    private static DateTime NormalizeUtc(DateTime value)
    {
        return value.Kind == DateTimeKind.Unspecified
            ? DateTime.SpecifyKind(value, DateTimeKind.Utc)
            : value.ToUniversalTime();
    }

    public sealed class Options
    {
        public TimeSpan BurstWindow { get; set; } = TimeSpan.FromSeconds(1);

        public int BurstThreshold { get; set; } = 10;

        public TimeSpan QuietPeriod { get; set; } = TimeSpan.FromMinutes(2);

        public TimeSpan OlderReceivedTimeTolerance { get; set; } = TimeSpan.FromMinutes(1);

        public int OlderReceivedTimeThreshold { get; set; } = 2;

        /// <summary>
        /// Clamps settings to usable values. A non-positive BurstWindow becomes 1 second, and a
        /// non-positive QuietPeriod becomes 1 minute. A negative tolerance becomes zero, and both
        /// thresholds become at least 1.
        /// </summary>
        public Options Clone()
        {
            return new Options
            {
                BurstWindow = BurstWindow <= TimeSpan.Zero ? TimeSpan.FromSeconds(1) : BurstWindow,
                BurstThreshold = Math.Max(1, BurstThreshold),
                QuietPeriod = QuietPeriod <= TimeSpan.Zero ? TimeSpan.FromMinutes(1) : QuietPeriod,
                OlderReceivedTimeTolerance = OlderReceivedTimeTolerance < TimeSpan.Zero
                    ? TimeSpan.Zero
                    : OlderReceivedTimeTolerance,
                OlderReceivedTimeThreshold = Math.Max(1, OlderReceivedTimeThreshold)
            };
        }
    }

    /// <summary>
    /// Mutable per-key counters. They are read and written only while holding a lock on the
    /// instance.
    /// </summary>
    private sealed class State
    {
        public DateTime? WindowStartUtc { get; set; }

        public int EventCountInWindow { get; set; }

        public DateTime? ResumeAfterUtc { get; set; }

        public DateTime? LastEventUtc { get; set; }

        public DateTime? HighestReceivedTimeUtc { get; set; }

        public int OlderReceivedTimeCount { get; set; }

        public int DeferredCount { get; set; }
    }
}

/// <summary>
/// Result of Observe. Process carries a DeferredCount of 0 and no resume time. Defer carries the
/// reason, the window count, the deferred count and the time the pause ends.
/// </summary>
public sealed class IncomingMessageSyncBackoffDecision
{
    private IncomingMessageSyncBackoffDecision(
        bool shouldDefer,
        IncomingMessageSyncBackoffReason reason,
        int eventsInWindow,
        int deferredCount,
        DateTime? resumeAfterUtc)
    {
        ShouldDefer = shouldDefer;
        Reason = reason;
        EventsInWindow = eventsInWindow;
        DeferredCount = deferredCount;
        ResumeAfterUtc = resumeAfterUtc;
    }

    public bool ShouldDefer { get; }

    public IncomingMessageSyncBackoffReason Reason { get; }

    public int EventsInWindow { get; }

    public int DeferredCount { get; }

    public DateTime? ResumeAfterUtc { get; }

    public static IncomingMessageSyncBackoffDecision Process(int eventsInWindow)
    {
        return new IncomingMessageSyncBackoffDecision(
            false,
            IncomingMessageSyncBackoffReason.None,
            eventsInWindow,
            0,
            null);
    }

    public static IncomingMessageSyncBackoffDecision Defer(
        IncomingMessageSyncBackoffReason reason,
        int eventsInWindow,
        int deferredCount,
        DateTime resumeAfterUtc)
    {
        return new IncomingMessageSyncBackoffDecision(
            true,
            reason,
            eventsInWindow,
            deferredCount,
            resumeAfterUtc);
    }
}

/// <summary>
/// Result of CheckResume. NotPaused has both flags false. Wait is paused and carries the resume
/// time. Resume is no longer paused, should resume, and carries the number of events deferred
/// during the pause.
/// </summary>
public sealed class IncomingMessageSyncBackoffResume
{
    private IncomingMessageSyncBackoffResume(bool isPaused, bool shouldResume, int deferredCount, DateTime? resumeAfterUtc)
    {
        IsPaused = isPaused;
        ShouldResume = shouldResume;
        DeferredCount = deferredCount;
        ResumeAfterUtc = resumeAfterUtc;
    }

    public bool IsPaused { get; }

    public bool ShouldResume { get; }

    public int DeferredCount { get; }

    public DateTime? ResumeAfterUtc { get; }

    public static IncomingMessageSyncBackoffResume NotPaused()
    {
        return new IncomingMessageSyncBackoffResume(false, false, 0, null);
    }

    public static IncomingMessageSyncBackoffResume Wait(int deferredCount, DateTime resumeAfterUtc)
    {
        return new IncomingMessageSyncBackoffResume(true, false, deferredCount, resumeAfterUtc);
    }

    public static IncomingMessageSyncBackoffResume Resume(int deferredCount)
    {
        return new IncomingMessageSyncBackoffResume(false, true, deferredCount, null);
    }
}
