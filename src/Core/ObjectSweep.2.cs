namespace LightGreen.Core
{
    using System;
    using System.Diagnostics;
    using UnityEngine;

    /// <summary>
    /// A re-walk of every object of a type, spread over frames with a per-frame time budget: it
    /// stops once the budget is spent and continues on the next frame, until the walk has gone all
    /// the way around.  Whether a walk is in progress is <see cref="Running"/>.
    /// </summary>
    internal sealed class ObjectSweep<T> where T : UnityEngine.Object
    {
        internal const double BudgetMs = 0.5;
        /// <summary>
        /// This is in Stopwatch ticks; at 10,000,000 ticks per second, 0.5 ms is 5,000 ticks.
        /// </summary>
        private static readonly long Budget = (long)(BudgetMs * Stopwatch.Frequency / 1000d);

        private T[] _objects;
        private int _next;
        private long _deadline;
        private long _spent;
        private long _frameStart;

        internal bool Running { get { return _objects != null; } }

        internal int Count { get; private set; }

        internal int Frames { get; private set; }

        internal double TotalMs { get { return _spent * 1000d / Stopwatch.Frequency; } }

        internal void Start(FindObjectsInactive inactive)
        {
            long start = Stopwatch.GetTimestamp();
            // This is a snapshot: objects created later wait for the next walk, and Count includes
            // items destroyed since.
            _objects = UnityEngine.Object.FindObjectsByType<T>(inactive, FindObjectsSortMode.None);
            _next = 0;
            Count = _objects.Length;
            Frames = 0;
            // The find's own cost counts in TotalMs but in no frame's budget.
            _spent = Stopwatch.GetTimestamp() - start;
        }

        internal void BeginFrame()
        {
            _frameStart = Stopwatch.GetTimestamp();
            // BeginFrame must precede Next each frame, or an old deadline ends the frame at once.
            _deadline = _frameStart + Budget;
            Frames++;
        }

        /// <summary>
        /// Next live item of this frame's budget, or false when the walk is done or the frame's budget
        /// is spent.  The clock is read only every 16 items.
        /// </summary>
        internal bool Next(out T item)
        {
            // The clock is read only at indexes 16, 32, ..., so a frame can run up to 15 items
            // past its budget.
            if (_objects != null && (_next & 15) == 0 && _next > 0 && Stopwatch.GetTimestamp() > _deadline)
            {
                item = null;
                return false;
            }
            while (_objects != null && _next < _objects.Length)
            {
                item = _objects[_next++];
                if (item == null) continue;  // destroyed since the walk started
                return true;
            }
            item = null;
            return false;
        }

        /// <summary>Account the frame's cost; true on the frame the walk finishes, which releases it.</summary>
        internal bool EndFrame()
        {
            _spent += Stopwatch.GetTimestamp() - _frameStart;
            // Items are left, so the walk continues next frame.
            if (_objects == null || _next < _objects.Length) return false;
            _objects = null;
            return true;
        }

        internal void Stop()
        {
            _objects = null;
        }
    }
}
