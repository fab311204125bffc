/*
 * Estimates network round-trip time from captured traffic. Client chunks are reassembled into
 * length-prefixed frames, and frames of request size are queued with their wall-clock and
 * monotonic arrival times. Each server response that carries a client timestamp is turned into up
 * to four ping estimates, and the first non-null one in a fixed priority is recorded. Recorded
 * pings go into a bounded history with a running sum, min, max and jitter. All mutable state is
 * guarded by one lock, and pausing or resetting clears pending requests so that later responses
 * cannot match stale ones.
 */
namespace Obronex.Meter;

public sealed class NetworkPingTracker
{
    const long UnrealClockOffsetMs = 16777216000L;
    const long DotNetEpochOffsetMs = 62135596800000L;
    const int MaxRttMs = 9999;
    const int MaxSamples = 10000;
    readonly object gate = new();
    readonly List<byte> clientBytes = [];
    readonly Queue<(long Unix, long Mono)> requests = new();
    readonly Queue<(long Unix, int Ping)> history = new();
    long clientFirstUnix;
    long clientFirstMono;
    long? clockOffset;
    long? lastOffsetUnix;
    long? lastOffsetMono;
    long? previousOffset;
    int offsetAgreement;
    int perfMisses;
    int lastPing;
    int min = int.MaxValue;
    int max;
    bool perfDistrusted;
    bool paused;
    long lastPingMono;
    long sum;
    long jitterSum;
    int jitterPairs;
    static long MonoMs() => System.Diagnostics.Stopwatch.GetTimestamp() * 1000L /
        System.Diagnostics.Stopwatch.Frequency;

    /// <summary>
    /// Values outside 1 to 9999 ms give null, so callers fall through to another estimate; halves
    /// round away from zero, so 12.5 becomes 13.
    /// </summary>
    static int? Rtt(decimal value)
    {
        return value < 1m || value > MaxRttMs ? null :
            (int)Math.Round(value, MidpointRounding.AwayFromZero);
    }

    static int? Difference(long end, long start) => Rtt(end - (decimal)start);

    /// <summary>
    /// Reads a little-endian base-128 length prefix of at most five bytes. The frame's total size
    /// is the prefix value plus the prefix length minus 4, so a one-byte prefix of 10 gives a
    /// 7-byte frame. On success, offset moves past the whole frame; a frame shorter than prefix
    /// plus 2, over 40960 bytes, or running past the data gives false.
    /// </summary>
    static bool Frame(ReadOnlySpan<byte> data, ref int offset, out int start,
        out int size, out int header)
    {
        start = offset; int value = 0, shift = 0, length; header = 0; size = 0;
        if (offset >= data.Length) return false;
        for (int pos = 0; pos < 5; pos++)
        {
            if (offset >= data.Length) return false;
            byte next = data[offset++];
            value |= (next & 0x7F) << shift; header++;
            if ((next & 0x80) == 0)
            {
                size = value + header - 4;
                if (size < header + 2 || size > 40960 || start + size > data.Length)
                    return false;
                offset = start + size; return true;
            }
            shift += 7;
        }
        return false;
    }

    internal static int CountRequests(ReadOnlySpan<byte> payload)
    {
        // One malformed frame makes the whole payload count as zero rather than a partial count,
        // and only frames of exactly 12 or 13 bytes count as requests.
        if (payload.Length is < 12 or > 4096) return 0; int offset = 0, total = 0;
        // An optional four-byte leading marker is skipped before parsing; the same marker is
        // stripped in ObserveClientStreamAt.
        if (payload.Length >= 16 && payload[0] == 0x05 && payload[1] == 0x23 &&
            ((payload[2] == 0x0C && payload[3] == 0x0F) || (payload[2] == 0x0D && payload[3] == 0x10)))
            offset = 4;
        while (offset < payload.Length)
        {
            if (!Frame(payload, ref offset, out int _, out int size, out int header))
                return 0;
            if (size is 12 or 13) total++;
        }
        return total;
    }

    /// <summary>
    /// A response must be a single frame that fills the span exactly, with a body starting with 3,
    /// 0x36, 0, 0 and followed by a little-endian 64-bit client send time; a zero or negative time
    /// is rejected.
    /// </summary>
    internal static bool TryResponse(ReadOnlySpan<byte> frame, out long clientSent)
    {
        clientSent = 0; int offset = 0;
        if (!Frame(frame, ref offset, out int start, out int size, out int header) ||
            offset != frame.Length || size < header + 12) return false;
        int message = start + header;
        if (frame[message] != 3 || frame[message + 1] != 0x36 || frame[message + 2] != 0 || frame[message + 3] != 0)
            return false;
        clientSent = System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(
            frame.Slice(message + 4, 8));
        return clientSent > 0;
    }

    public void ObserveClientPayload(byte[] payload, long capturedAtUnixMs)
    {
        ObserveClientStreamAt(payload, capturedAtUnixMs, MonoMs());
    }

    public void ResetClientStream()
    {
        lock (gate) { clientBytes.Clear(); requests.Clear(); }
    }

    /// <summary>
    /// clientFirstUnix and clientFirstMono hold the arrival time of the chunk in which the current
    /// frame began. After each frame is cut off, they move to this chunk's time, because any
    /// remaining bytes arrived with it.
    /// </summary>
    internal void ObserveClientStreamAt(byte[] payload, long unixMs, long monoMs)
    {
        lock (gate)
        {
            if (paused) return;
            if (clientBytes.Count == 0) { clientFirstUnix = unixMs; clientFirstMono = monoMs; }
            // Going over 40960 buffered bytes drops both the buffer and this chunk, so parsing
            // resynchronises on the next chunk.
            if (clientBytes.Count + payload.Length > 40960) { clientBytes.Clear(); return; }
            clientBytes.AddRange(payload);
            while (clientBytes.Count > 0)
            {
                if (clientBytes.Count >= 4 && clientBytes[0] == 0x05 && clientBytes[1] == 0x23 &&
                    ((clientBytes[2] == 0x0C && clientBytes[3] == 0x0F) ||
                    (clientBytes[2] == 0x0D && clientBytes[3] == 0x10)))
                { clientBytes.RemoveRange(0, 4); continue; }
                int value = 0, consumed = 0; bool complete = false;
                for (int i = 0; i < Math.Min(5, clientBytes.Count); i++)
                {
                    byte next = clientBytes[i];
                    value |= (next & 0x7F) << (7 * i); consumed++;
                    if ((next & 0x80) == 0) { complete = true; break; }
                }
                // A prefix cut short waits for more data, but five bytes without a terminating
                // byte cannot be a valid prefix, so the buffer is dropped.
                if (!complete) { if (consumed >= 5) clientBytes.Clear(); return; }
                int size = value + consumed - 4;
                if (size < consumed + 2 || size > 40960) { clientBytes.Clear(); return; }
                // A partial frame stays buffered until later chunks complete it.
                if (clientBytes.Count < size) return;
                byte[] frame = clientBytes.GetRange(0, size).ToArray();
                clientBytes.RemoveRange(0, size);
                // Each frame is passed on its own, so CountRequests counts it only if it is 12 or
                // 13 bytes long.
                ObserveClientPayloadAt(frame, clientFirstUnix, clientFirstMono);
                clientFirstUnix = unixMs; clientFirstMono = monoMs;
            }
        }
    }

    internal void ObserveClientPayloadAt(ReadOnlySpan<byte> payload, long unixMs,
        long monoMs)
    {
        int count = CountRequests(payload);
        if (count == 0) return;
        lock (gate)
        {
            if (paused) return;
            Expire(monoMs);
            for (int i = 0; i < count; i++)
            {
                // The queue is capped at 32 by dropping the oldest entry, so unanswered requests
                // cannot grow it without bound.
                if (requests.Count >= 32) requests.Dequeue();
                requests.Enqueue((unixMs, monoMs));
            }
        }
    }

    public void ObserveServerFrame(byte[] frame, long capturedAtUnixMs)
    {
        ObserveServerFrameAt(frame, capturedAtUnixMs, MonoMs(), MonoMs());
    }

    internal void ObserveServerFrameAt(ReadOnlySpan<byte> frame, long unixMs,
        long monoMs, long counterMs)
    {
        if (!TryResponse(frame, out long sent)) return;
        lock (gate)
        {
            if (paused) return;
            Expire(monoMs);
            // If wall-clock time has moved more than 25 ms differently from monotonic time since
            // the offset was learned, the wall clock has jumped, so the learned offset is
            // discarded.
            if (clockOffset is long _ && lastOffsetUnix is long offsetUnix && lastOffsetMono is long offsetMono &&
                Math.Abs(unixMs - offsetUnix - (monoMs - offsetMono)) > 25)
                ClearOffset();
            int? perf = perfDistrusted ? null : Rtt(counterMs - ((decimal)sent -
                UnrealClockOffsetMs));
            int? ordered = null;
            if (requests.Count > 0)
            {
                // With a learned offset, the first queued request whose wall time minus the
                // response timestamp lies within 15 ms of it is chosen; otherwise the oldest is
                // chosen. The chosen request and every older one are dequeued, so they cannot be
                // matched again.
                var known = requests.ToArray(); int selected = 0;
                if (clockOffset is long offset)
                    for (int i = 0; i < known.Length; i++)
                        if (Math.Abs(known[i].Unix - sent - offset) <= 15) { selected = i; break; }
                var request = known[selected];
                for (int i = 0; i <= selected; i++) requests.Dequeue();
                int? primary = Difference(unixMs, request.Unix);
                int? counter = Difference(monoMs, request.Mono);
                // The wall-clock difference is preferred, but when both differences exist and
                // disagree by more than 25 ms the monotonic one is used; for example, 40 against
                // 80 gives 80.
                int? candidate = primary is null || counter is null ||
                    Math.Abs(primary.Value - counter.Value) <= 25 ? primary ?? counter : counter.Value;
                ordered = candidate;
                if (candidate is not null)
                    LearnOffset(request.Unix - sent, request.Unix, request.Mono);
            }
            if (perf is not null && ordered is not null)
            {
                // A single disagreement of more than 25 ms only drops the counter estimate for
                // this response, two in a row disable it until Reset, and an agreeing pair clears
                // the count.
                if (Math.Abs(perf.Value - ordered.Value) > 25)
                {
                    if (++perfMisses >= 2) perfDistrusted = true;
                    perf = null;
                }
                else perfMisses = 0;
            }
            // These fallbacks matter only when nothing was matched: one treats the timestamp as
            // offset by DotNetEpochOffsetMs, the other applies the learned offset.
            int? unixSecond = sent <= DotNetEpochOffsetMs ? null :
                Rtt(unixMs - (decimal)(sent - DotNetEpochOffsetMs));
            int? offsetSecond = clockOffset is long fixedOffset
                ? Rtt(unixMs - (sent + (decimal)fixedOffset)) : null;
            int? ping = perf ?? ordered ?? unixSecond ?? offsetSecond;
            if (ping is not null) Record(unixMs, monoMs, ping.Value);
        }
    }

    /// <summary>
    /// An offset is adopted only after two consecutive observations within 15 ms of each other. For
    /// example, 1000 then 1010 adopts 1010; a following 1040 is 30 away, which clears everything
    /// and restarts agreement at 1.
    /// </summary>
    void LearnOffset(long offset, long unixMs, long monoMs)
    {
        if (clockOffset is long existing && Math.Abs(offset - existing) > 15) ClearOffset();
        if (previousOffset is long previous && Math.Abs(offset - previous) <= 15) offsetAgreement++;
        else offsetAgreement = 1;
        previousOffset = offset;
        if (offsetAgreement >= 2) clockOffset = offset;
        // These anchor the clock-jump check in ObserveServerFrameAt.
        lastOffsetUnix = unixMs; lastOffsetMono = monoMs;
    }

    void ClearOffset()
    {
        clockOffset = lastOffsetUnix = lastOffsetMono = previousOffset = null; offsetAgreement = 0;
    }

    /// <summary>
    /// A request older than MaxRttMs could only produce an out-of-range ping, so it is dropped
    /// before matching.
    /// </summary>
    void Expire(long monoMs)
    {
        while (requests.Count > 0 && monoMs - requests.Peek().Mono > MaxRttMs) requests.Dequeue();
    }

    /// <summary>
    /// Running totals spare snapshots a scan: pings 20, 30, 25 give jitterSum 15 over 2 pairs. Past
    /// MaxSamples, the oldest sample and its pair with the new head are removed, and min and max
    /// are rescanned only if the removed value was one of them.
    /// </summary>
    void Record(long unixMs, long monoMs, int ping)
    {
        if (history.Count > 0) { jitterSum += Math.Abs(ping - lastPing); jitterPairs++; }
        history.Enqueue((unixMs, ping)); sum += ping; lastPing = ping; lastPingMono = monoMs;
        min = Math.Min(min, ping); max = Math.Max(max, ping);
        if (history.Count <= MaxSamples) return;
        var removed = history.Dequeue(); sum -= removed.Ping;
        if (history.Count > 0) { jitterSum -= Math.Abs(history.Peek().Ping - removed.Ping); jitterPairs--; }
        if (removed.Ping == min || removed.Ping == max)
        {
            min = history.Min(x => x.Ping); max = history.Max(x => x.Ping);
        }
    }

    public NetworkPingSnapshot Snapshot() => SnapshotAt(MonoMs());

    internal NetworkPingSnapshot SnapshotAt(long monoMs)
    {
        lock (gate) {
            int count = history.Count;
            // The last ping is reported only if it was recorded within 15 s of monotonic time.
            int? last = count > 0 && monoMs - lastPingMono <= 15000 ? lastPing : null;
            // Math.Round on a double rounds ties to even, so a sum of 125 over 2 samples gives 62.
            int? average = count > 0 ? (int)Math.Round((double)sum / count) : null;
            int? minimum = count > 0 ? min : null;
            int? maximum = count > 0 ? max : null;
            int? jitter = jitterPairs > 0 ? (int)Math.Round((double)jitterSum / jitterPairs) : null;
            return new NetworkPingSnapshot(last, average, minimum, maximum, jitter, count);
        }
    }

    public IReadOnlyList<(long X, int Y)> GetHistory(long startMs, long endMs)
    {
        // Both bounds are inclusive and are compared with the wall-clock capture time.
        lock (gate) return history.Where(x => x.Unix >= startMs && x.Unix <= endMs).ToArray();
    }

    public void SetPaused(bool value)
    {
        // Pausing and resuming both clear pending requests and the partial stream, while the
        // history is kept.
        lock (gate) { paused = value; requests.Clear(); clientBytes.Clear(); }
    }

    public void Reset()
    {
        lock (gate)
        {
            requests.Clear(); clientBytes.Clear();
            // Reset also re-enables the performance-counter estimate.
            history.Clear(); ClearOffset(); perfMisses = lastPing = max = jitterPairs = 0; min = int.MaxValue;
            sum = jitterSum = lastPingMono = 0; perfDistrusted = false;
        }
    }

    internal bool PerformanceCounterDistrusted { get { lock (gate) return perfDistrusted; } }
}
