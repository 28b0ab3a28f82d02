using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using UnityEngine;
using Stopwatch = System.Diagnostics.Stopwatch;
using Time = UnityEngine.Time;

namespace LightGreen.Core
{
    /// <summary>
    /// Measures how long LightGreen's per-frame work takes, counting only its own time, so it can say how much of a
    /// frame LightGreen costs. Each piece of work is named and timed; steps are named parts inside a piece, listed
    /// apart and not added to the frame's total. A frame is measured from one call of <see cref="NextFrame"/> to the
    /// next. Every <see cref="ReportEvery"/> seconds a line is logged if any frame spent more than
    /// <see cref="OverMs"/> on LightGreen's work, listing the pieces and steps of the worst one. When
    /// <see cref="LogLongFrames"/> is on, long frames, garbage collections and the managed heap are reported too.
    /// </summary>
    internal static class WorkTiming
    {
        /// <summary>
        /// Converts Stopwatch ticks to milliseconds. At a 10 MHz frequency, one tick is 0.0001 ms.
        /// </summary>
        private static readonly double MsPerTick = 1000.0 / Stopwatch.Frequency;

        private const double OverMs = 2.0;
        private const float ReportEvery = 10f;

        /// <summary>The most pieces and steps that can be named; any past it are counted as the last one.</summary>
        private const int MaxParts = 40;

        private static readonly string[] Names = new string[MaxParts];
        private static readonly long[] Ticks = new long[MaxParts];
        private static readonly long[] WorstTicks = new long[MaxParts];
        private static readonly bool[] IsStep = new bool[MaxParts];
        private static int _parts;

        private static long _frameStart;
        /// <summary>
        /// -1 means no count has been taken yet, so the first frame is never marked as having had a
        /// collection.
        /// </summary>
        private static int _gcSeen = -1;

        // This window: the garbage collections, and the worst frame -- and what the frame was doing, on each step.
        private static int _gcs;
        private static bool _worstHadGc, _longestHadGc;
        private static double _worstMs, _worstFrameMs;
        private static DateTime _worstAt;
        private static int _over, _long;

        // The longest frame this window, when LogLongFrames is on, and how much of it was LightGreen's own work.
        private static double _longestMs, _longestOursMs;
        private static DateTime _longestAt;
        private static double _longOverMs;
        private static float _nextReport = ReportEvery;
        /// <summary>
        /// The running figure for an ordinary frame, starting at a 60 fps frame. It carries across
        /// report windows and is never reset.
        /// </summary>
        private static double _usualMs = 16.7;

        /// <summary>Off on a normal run: long frames, garbage collections and the managed heap are only counted and reported when this is on.</summary>
        internal static bool LogLongFrames;

        /// <summary>A named piece of work, counted once per frame.</summary>
        internal static int Part(string name) => Register(name, false);

        /// <summary>A named step inside a piece of work; listed apart and not added to the frame's total.</summary>
        internal static int Step(string name) => Register(name, true);

        private static int Register(string name, bool step)
        {
            // Registering a name again returns its first index and keeps the piece-or-step kind it
            // was first given.
            for (int i = 0; i < _parts; i++)
                if (Names[i] == name)
                    return i;
            if (_parts == MaxParts)
                return MaxParts - 1;  // Over: count it as the last piece rather than lose its time.
            Names[_parts] = name;
            IsStep[_parts] = step;
            return _parts++;
        }

        /// <summary>Now; pass to <see cref="Add(int, long)" /> at the end of the piece of work.</summary>
        internal static long Now => Stopwatch.GetTimestamp();

        /// <summary>Adds <paramref name="part" />'s time since <paramref name="start" />.</summary>
        internal static void Add(int part, long start) => Ticks[part] += Stopwatch.GetTimestamp() - start;

        /// <summary>Adds <paramref name="step" />'s time since <paramref name="start" />, and returns the new now, ready for the next step.</summary>
        internal static long Lap(int step, long start)
        {
            long now = Stopwatch.GetTimestamp();
            Ticks[step] += now - start;
            return now;
        }

        /// <summary>Called each frame, before that frame's work. Measures the frame from the end of the last one.</summary>
        internal static void NextFrame()
        {
            long now = Stopwatch.GetTimestamp();
            // The first frame has no end to measure from; borrow Unity's own figure for it.
            double frameMs = _frameStart != 0 ? (now - _frameStart) * MsPerTick
                                              : Time.unscaledDeltaTime * 1000.0;
            _frameStart = now;

            // A change in the count means at least one collection since the last frame.
            int gc = GC.CollectionCount(0);
            bool hadGc = _gcSeen >= 0 && gc != _gcSeen;
            if (hadGc)
                _gcs += gc - _gcSeen;
            _gcSeen = gc;

            // Steps are skipped because their time already lies inside a piece; adding them would
            // count it twice.
            long sum = 0;
            for (int i = 0; i < _parts; i++)
                if (!IsStep[i])
                    sum += Ticks[i];
            double ourMs = sum * MsPerTick;

            if (ourMs > OverMs)
                _over++;
            if (ourMs > _worstMs)
            {
                _worstMs = ourMs;
                _worstFrameMs = frameMs;
                _worstAt = DateTime.UtcNow;
                _worstHadGc = hadGc;
                // Copied now because Ticks is cleared below on every frame.
                Array.Copy(Ticks, WorstTicks, _parts);
            }

            // A long frame: past 2.5x the usual one and at least 6 ms past it. Only frames that aren't long move
            // the usual one.
            double slow = Math.Max(_usualMs * 2.5, _usualMs + 6.0);
            bool longFrame = frameMs > slow && LogLongFrames;
            // The frameMs > 0 check keeps a zero first-frame figure out of the average.
            if (frameMs <= slow && frameMs > 0)
                _usualMs += (frameMs - _usualMs) * 0.002;
            if (longFrame)
            {
                _long++;
                if (frameMs > _longestMs)
                {
                    _longestMs = frameMs;
                    _longestOursMs = ourMs;
                    _longestAt = DateTime.UtcNow;
                    _longOverMs = slow;
                    _longestHadGc = hadGc;
                }
            }

            // Only registered entries can be non-zero. This runs before the early return, so every
            // frame starts from zero.
            Array.Clear(Ticks, 0, _parts);

            if (Time.unscaledTime < _nextReport)
                return;
            // Scheduled from now rather than from the last deadline, so a long stall can't cause
            // back-to-back reports.
            _nextReport = Time.unscaledTime + ReportEvery;
            // Report only when there is something to say: a frame over the limit, a long frame, or, when on,
            // a garbage collection.
            if (_over > 0 || _long > 0 || (LogLongFrames && _gcs > 0))
                CoreLog.Source?.LogInfo(Report());

            // Reset every window whether or not a line was logged. The other worst and longest
            // fields are overwritten whenever these are next beaten.
            _worstMs = 0;
            _over = 0;
            _long = 0;
            _longestMs = 0;
            _gcs = 0;
            _worstHadGc = _longestHadGc = false;
        }

        private static string Report()
        {
            var report = new StringBuilder("Timing (last ");
            report.Append(ReportEvery + " s): ");
            if (_over > 0)
            {
                string pieces = Listed(steps: false);
                string steps = Listed(steps: true);
                report.Append($"{_over} frame{(_over == 1 ? "" : "s")} with over {OverMs:0} ms of LightGreen's work; the most " +
                              $"{_worstMs:0.0} ms at {_worstAt:HH:mm:ss}Z, in a {_worstFrameMs:0.0} ms frame ({pieces})" +
                              (steps.Length > 0 ? $" [steps: {steps}]" : "") +
                              (_worstHadGc && LogLongFrames ? ", with a garbage collection" : ""));
            }
            else
                report.Append($"LightGreen's work under {OverMs:0} ms in every frame (the most {_worstMs:0.0} ms)");
            if (_long > 0)
                report.Append($"; {_long} long frame{(_long == 1 ? "" : "s")} (over {_longOverMs:0.0} ms; usual {_usualMs:0.0} ms), the longest " +
                              $"{_longestMs:0.0} ms at {_longestAt:HH:mm:ss}Z, LightGreen's share of it {_longestOursMs:0.0} ms" +
                              (_longestHadGc ? ", with a garbage collection" : ""));
            // The heap is what collections clear, so it belongs with the count; it is the managed heap only --
            // not the game's full memory, which is what the OS counter would measure.
            if (LogLongFrames)
                report.Append($"; {_gcs} garbage collection{(_gcs == 1 ? "" : "s")}, managed heap {GC.GetTotalMemory(false) / (1024.0 * 1024.0):0} MB");

            return report.Append('.').ToString();
        }

        /// <summary>The pieces, or the steps, of the worst frame this window that took at least 0.05 ms, with their times, most first.</summary>
        private static string Listed(bool steps) =>
            string.Join(", ", Enumerable.Range(0, _parts)
                .Where(i => IsStep[i] == steps && WorstTicks[i] * MsPerTick >= 0.05)
                .OrderByDescending(i => WorstTicks[i])
                .Select(i => $"{Names[i]} {WorstTicks[i] * MsPerTick:0.0}"));
    }
}
