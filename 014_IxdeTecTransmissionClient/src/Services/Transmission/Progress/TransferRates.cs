using IxdeTec.Client.LiveConnection;

namespace IxdeTec.Transmission.Client.Services.Transmission.Progress;

/// <summary>
/// Fills a progress snapshot with smoothed speed / seconds-left / stall
/// detection. Speed is the bytes gained per second over a sliding window.
/// </summary>
public sealed class TransferRates
{
    private const long SpeedWindowMs = 20_000;     // sliding window the rate is computed over
    private const long MinSpeedSpanMs = 6_000;     // minimum window span before a rate is shown
    private const long StallAfterMs = 60_000;      // no bytes for this long → stalled

    /// <summary>
    /// This is rebuilt from scratch on every Update. State for a transfer missing from one call is
    /// discarded, so if it returns it starts over with a new StartedAt.
    /// </summary>
    private Dictionary<string, State> _states = new();

    /// <summary>
    /// Updates the rates across <paramref name="transfers"/> and returns them
    /// ordered downloads first plus the transfers that just stalled across the
    /// threshold - each worth one dedicated event.
    /// </summary>
    public (List<TransferProgress> ordered, List<TransferProgress> newlyStalled) Update(
        IEnumerable<TransferProgress> transfers, long nowMs)
    {
        var newlyStalled = new List<TransferProgress>();
        var updates = new List<(TransferProgress Progress, long StartedAt)>();
        var next = new Dictionary<string, State>();
        foreach (var progress in transfers)
        {
            if (!_states.TryGetValue(progress.TransferId, out var state))
            {
                // A transfer seen for the first time counts as having just moved, so it cannot
                // report a stall for StallAfterMs.
                state = new State { StartedAt = nowMs, MovedAt = nowMs };
            }
            else if (progress.BytesDone > state.BytesDone)
            {
                // MovedAt only advances when the byte count grows. An unchanged or lower count
                // leaves it alone, which is what drives stall detection.
                state.MovedAt = nowMs;
            }
            state.BytesDone = progress.BytesDone;

            state.Samples.Enqueue((nowMs, progress.BytesDone));
            // The queue cannot be empty here because a sample was just enqueued. Samples older
            // than 20 s are dropped, and the newest one always stays.
            while (nowMs - state.Samples.Peek().AtMs > SpeedWindowMs)
            {
                state.Samples.Dequeue();
            }

            // If BytesTotal is 0, meaning the size is unknown, the transfer never counts as
            // finished, so it can still stall.
            var finished = progress.BytesTotal > 0 && progress.BytesDone >= progress.BytesTotal;
            progress.Stalled = !finished && nowMs - state.MovedAt > StallAfterMs;
            // A stall is reported only on the transition into the stalled state. Once bytes move
            // again, StallReported resets and a later stall is reported again.
            if (progress.Stalled && !state.StallReported)
            {
                newlyStalled.Add(progress);
            }
            state.StallReported = progress.Stalled;

            var spanMs = nowMs - state.MovedAt;
            if (spanMs <= MinSpeedSpanMs)
            {
                var rate = Speed(state);
                if (rate is >= 1)
                {
                    progress.BytesPerSecond = (ulong)rate;
                    if (progress.BytesTotal > 0 && !finished)
                    {
                        // Remaining time is rounded up to whole seconds. For example, with
                        // 10,000,000 total, 4,000,000 done and 250,000 B/s, this gives 24 s.
                        progress.SecondsLeft = (int)Math.Ceiling((progress.BytesTotal - progress.BytesDone) / rate.Value);
                    }
                }
            }
            next[progress.TransferId] = state;
            updates.Add((progress, state.StartedAt));
        }
        // Swapping in the new dictionary is what drops state for transfers that were not passed
        // in.
        _states = next;

        // False sorts before true, so downloads come first. Within each direction, the transfer
        // first seen earliest comes first.
        var ordered = updates
            .OrderBy(t => t.Progress.Direction != TransferDirection.Download)
            .ThenBy(t => t.StartedAt)
            .Select(t => t.Progress)
            .ToList();
        return (ordered, newlyStalled);
    }

    private static double? Speed(State state)
    {
        var (firstAt, firstDone) = state.Samples.Peek();
        var spanMs = state.Samples.Last().AtMs - firstAt;
        // Speed is measured from the oldest to the newest sample. For example, going from
        // 1,000,000 to 7,000,000 bytes over 6,000 ms gives 1,000,000 B/s. A span under 6 s returns
        // null, and no speed is set.
        return spanMs >= MinSpeedSpanMs ? (state.BytesDone - firstDone) / (spanMs / 1000.0) : null;
    }

    private sealed class State
    {
        public readonly Queue<(long AtMs, ulong BytesDone)> Samples = new();
        public long StartedAt;
        public long MovedAt;
        public ulong BytesDone;
        public bool StallReported;
    }
}
