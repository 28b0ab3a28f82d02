/*
 * Adds Stopwatch ticks to each registered span during a frame. At each NextFrame it sums the
 * non-step spans into LightGreen's own time, tracks the worst such frame and the frames whose
 * interval ran long, and clears the counters. Callers register once to get an index, then credit
 * time through Add or chained Lap calls between NextFrame calls. All state is static and nothing
 * locks, so all calls must come from one thread. Every ten seconds of unscaled time it logs one
 * summary line if anything went over, then resets that window.
 */
namespace LightGreen.Core;

using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Time = UnityEngine.Time;

/// Measures how long each of LightGreen's own parts takes per frame. Part(name)
/// marks a span whose ticks accumulate; Step(name) marks a stage of the
/// per-frame chain; NextFrame closes the frame and reports every ten seconds
/// what went over. Everything uses System.Diagnostics.Stopwatch ticks, so the
/// sub-millisecond parts can be summed into a frame without rounding.
internal static class WorkTiming {
    /// <summary>
    /// With a 10 MHz Stopwatch.Frequency, for example, one tick is 0.0001 ms.
    /// </summary>
    static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;
    /// A frame in which LightGreen's marked work takes longer than this is worth
    /// reporting.
    const double OverMs = 2.0;
    const float ReportEvery = 10f;
    /// <summary>
    /// Names, Ticks, WorstTicks and IsStep are parallel arrays of this size, indexed by span index;
    /// _parts counts the entries in use.
    /// </summary>
    const int MaxParts = 40;

    static int _parts;
    static readonly string[] Names = new string[MaxParts];
    static readonly long[] Ticks = new long[MaxParts];
    static readonly long[] WorstTicks = new long[MaxParts];
    static readonly bool[] IsStep = new bool[MaxParts];
    static long _frameStart;
    /// <summary>
    /// _gcSeen starts at -1, so the first frame only records the collection count and does not
    /// count every collection since startup.
    /// </summary>
    static int _gcs, _gcSeen = -1;
    // Whether a collection happened in the worst / longest frame.
    static bool _worstHadGc, _longestHadGc;
    static double _worstMs, _worstFrameMs;
    static DateTime _worstAt;
    static int _over;
    static float _nextReport = ReportEvery;

    // Frames whose interval ran far over the usual one.
    static int _long;
    static double _longestMs, _longestOursMs;
    static DateTime _longestAt;
    /// <summary>
    /// Starts at one 60 Hz frame, which gives a first long cut of max(41.75, 22.7) = 41.75 ms.
    /// </summary>
    static double _usualMs = 16.7;
    static int _consecutiveLong;
    static double _longOverMs;
    // Off by default; when on, long frames and garbage collections are
    // reported too.
    internal static bool LogLongFrames;

    // Indexes of the spans
    internal static int Part(string name) => Register(name, false);
    internal static int Step(string name) => Register(name, true);
    /// The one place a span gets an index: two callers asking for the same name
    /// share one counter, and the reports are written once per name.
    static int Register(string name, bool step) {
        // This is a linear search over the registered names, so callers should keep the returned
        // index rather than register again each frame.
        for (int i = 0; i < _parts; i++) if (Names[i] == name) return i;
        // Past the cap the extra parts share the last counter.
        if (_parts == MaxParts) return MaxParts - 1;
        Names[_parts] = name;
        IsStep[_parts] = step;
        return _parts++;
    }

    // Times work that is not in one place, and credits it to a part
    internal static long Now => Stopwatch.GetTimestamp();
    /// <summary>
    /// Unlike Lap, this does not return the end time, so each separate stretch needs its own start
    /// taken from Now.
    /// </summary>
    internal static void Add(int part, long start) =>
        Ticks[part] += Stopwatch.GetTimestamp() - start;
    /// Credits the time since start to a step and returns that time, so one stage
    /// ends where the next begins instead of their boundaries drifting apart.
    internal static long Lap(int step, long start) {
        long now = Stopwatch.GetTimestamp();
        Ticks[step] += now - start;
        return now;
    }

    /// <summary>
    /// Call once per frame; the ticks credited since the previous call make up this frame's
    /// figures.
    /// </summary>
    internal static void NextFrame() {
        long now = Stopwatch.GetTimestamp();
        // The first frame has no clock to read back, so it takes the time the
        // game itself measured for it rather than reporting a fictitious 0 ms.
        double frameMs = _frameStart != 0
            ? (now - _frameStart) * MsPerTick
            : Time.unscaledDeltaTime * 1000.0;
        _frameStart = now;

        // Counts the generation 0 collections since the last frame.
        int collections = GC.CollectionCount(0);
        // No collection is flagged on the first call, while _gcSeen is still -1, and the
        // difference can be more than one if several collections ran in one frame.
        bool gc = _gcSeen >= 0 && collections != _gcSeen;
        if (gc) _gcs += collections - _gcSeen;
        _gcSeen = collections;

        // Sums the parts; the steps cover the same work between them and are
        // listed next to the sum instead.
        long sum = 0;
        for (int i = 0; i < _parts; i++) if (!IsStep[i]) sum += Ticks[i];
        double ms = sum * MsPerTick;
        if (ms > OverMs) _over++;
        if (ms > _worstMs) {
            _worstMs = ms;
            _worstFrameMs = frameMs;
            _worstAt = DateTime.UtcNow;
            _worstHadGc = gc;
            // Copies only the spans in use; WorstTicks keeps this frame's breakdown for Listed
            // until a worse frame comes or the report resets _worstMs.
            Array.Copy(Ticks, WorstTicks, _parts);
        }

        // "Long" means the frame interval ran past 2.5 times the usual one or
        // past it by 6 ms. The usual is a slowly moving average of the frame
        // intervals; after 30 long frames in a row it follows them faster.
        double longCut = Math.Max(_usualMs * 2.5, _usualMs + 6.0);
        // Long frames are counted only when LogLongFrames is on, but the usual interval below
        // adapts either way.
        bool longFrame = frameMs > longCut && LogLongFrames;
        // frameMs > 0 keeps a zero interval from pulling the average down; with a usual 16.7 ms
        // and a 20 ms frame, the average becomes 16.7 + 3.3 * 0.002 ≈ 16.707.
        if (frameMs <= longCut && frameMs > 0) {
            _consecutiveLong = 0;
            _usualMs += (frameMs - _usualMs) * 0.002;
        } else if (frameMs > longCut) {
            // A long frame leaves the average alone until the run reaches 30; after that, a
            // lasting 50 ms rate against 16.7 moves it 5% of the gap, about 1.67 ms, each frame.
            if (++_consecutiveLong >= 30) _usualMs += (frameMs - _usualMs) * 0.05;
        }
        if (longFrame) {
            _long++;
            if (frameMs > _longestMs) {
                _longestMs = frameMs;
                _longestOursMs = sum * MsPerTick;
                _longestAt = DateTime.UtcNow;
                // Stores the cut that applied to this frame, which the report shows next to the
                // usual interval.
                _longOverMs = longCut;
                _longestHadGc = gc;
            }
        }
        // Clears only the spans in use, so the next frame's counts start from zero.
        Array.Clear(Ticks, 0, _parts);

        // _nextReport starts at ten seconds of unscaled time, so no report is checked before then.
        if (Time.unscaledTime < _nextReport) return;
        _nextReport = Time.unscaledTime + ReportEvery;
        // Logs only when something is worth reporting, and nothing is logged while CoreLog.Source
        // is null; the counters below are reset either way, so a quiet window is dropped.
        if (_over > 0 || _long > 0 || (LogLongFrames && _gcs > 0)) CoreLog.Source?.LogInfo(Report());
        // _usualMs and _consecutiveLong are not reset and carry on across windows.
        _worstMs = 0;
        _over = 0;
        _long = 0;
        _longestMs = 0;
        _gcs = 0;
        _worstHadGc = _longestHadGc = false;
    }

    /// One line for the last ten seconds: the frames in which LightGreen's own
    /// work went over the budget, the long frames with LightGreen's share of
    /// them, and, when long frames are logged, the garbage collections.
    static string Report() {
        var b = new StringBuilder("Timing (last 10 s): ");
        // The frame of the worst own-time count, listed by the parts measured in
        // it, plus the steps on their own rather than added in.
        if (_over > 0) {
            // Both lists come from WorstTicks, so they describe the single worst frame, not the
            // whole window.
            string named = Listed(steps: false), steps = Listed(steps: true);
            b.Append($"{_over} frame{(_over == 1 ? "" : "s")} with over {OverMs:0} ms of LightGreen's work; the most " +
                $"{_worstMs:0.0} ms at {_worstAt:HH:mm:ss}Z, in a {_worstFrameMs:0.0} ms frame ({named})" +
                (steps.Length > 0 ? " [steps: " + steps + "]" : "") +
                (_worstHadGc && LogLongFrames ? ", with a garbage collection" : ""));
        } else b.Append($"LightGreen's work under {OverMs:0} ms in every frame (the most {_worstMs:0.0} ms)");

        if (_long > 0) b.Append(
            $"; {_long} long frame{(_long == 1 ? "" : "s")} (over {_longOverMs:0.0} ms; usual {_usualMs:0.0} ms), the longest " +
            $"{_longestMs:0.0} ms at {_longestAt:HH:mm:ss}Z, LightGreen's share of it {_longestOursMs:0.0} ms" +
            (_longestHadGc ? ", with a garbage collection" : ""));
        // GetTotalMemory(false) reads the heap size without forcing a collection, and dividing by
        // 1048576 turns bytes into MB.
        if (LogLongFrames) b.Append($"; {_gcs} garbage collection{(_gcs == 1 ? "" : "s")}, managed heap {GC.GetTotalMemory(false) / 1048576.0:0} MB");
        return b.Append('.').ToString();
    }

    /// The spans of one of the two kinds with their time in the worst
    /// frame, largest first; a span that measured under 0.05 ms in that
    /// frame is left out.
    static string Listed(bool steps) => string.Join(", ", Enumerable.Range(0, _parts)
        .Where(i => IsStep[i] == steps && WorstTicks[i] * MsPerTick >= 0.05)
        .OrderByDescending(i => WorstTicks[i])
        .Select(i => $"{Names[i]} {WorstTicks[i] * MsPerTick:0.0}"));
}
