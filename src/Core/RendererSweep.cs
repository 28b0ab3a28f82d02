/*
 * Spreads per-renderer work across frames. Start snapshots all Renderer objects and counts the
 * search time. Each frame the caller calls BeginFrame, pulls renderers with Next until it returns
 * false, then calls EndFrame, which returns true once the snapshot is used up. All timing is in
 * Stopwatch ticks.
 */
using System.Diagnostics;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LightGreen.Core
{
    // Collects every Renderer once at start, then hands them out one at a time under a
    // per-frame wall-clock budget.
    internal sealed class RendererSweep
    {
        internal const double BudgetMs = 0.5;

        /// <summary>
        /// The budget in ticks: with a 10,000,000 Hz Stopwatch frequency, 0.5 ms becomes 5,000
        /// ticks.
        /// </summary>
        private static readonly long Budget = (long)(BudgetMs * Stopwatch.Frequency / 1000.0);

        private Renderer[] _renderers;
        private int _next;

        private long _deadline;
        private long _spent;
        private long _frameStart;

        internal bool Running => _renderers != null;
        internal int Count { get; private set; }
        internal int Frames { get; private set; }
        internal double TotalMs => _spent * 1000.0 / Stopwatch.Frequency;

        internal void Start(FindObjectsInactive inactive)
        {
            long start = Stopwatch.GetTimestamp();
            _renderers = Object.FindObjectsByType<Renderer>(inactive, FindObjectsSortMode.None);
            _next = 0;
            Count = _renderers.Length;
            Frames = 0;
            // The search time is included in TotalMs.
            _spent = Stopwatch.GetTimestamp() - start;
        }

        internal void BeginFrame()
        {
            _frameStart = Stopwatch.GetTimestamp();
            _deadline = _frameStart + Budget;
            Frames++;
        }

        // Reads the clock only every 16 renderers; destroyed renderers are skipped.
        internal bool Next(out Renderer renderer)
        {
            renderer = null;
            if (_renderers == null) return false;

            // The deadline is tested only when _next is a positive multiple of 16, so a frame can
            // run past the budget. Skipped null entries can also move _next past a checkpoint.
            if ((_next & 15) == 0 && _next > 0 && Stopwatch.GetTimestamp() > _deadline) return false;

            while (_next < _renderers.Length)
            {
                renderer = _renderers[_next++];
                if (renderer != null) return true;
            }

            return false;
        }

        internal bool EndFrame()
        {
            _spent += Stopwatch.GetTimestamp() - _frameStart;

            // Clearing the array makes Running false.
            if (_renderers == null || _next < _renderers.Length) return false;

            _renderers = null;
            return true;
        }

        internal void Stop()
        {
            _renderers = null;
        }
    }
}
