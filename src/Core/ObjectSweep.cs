/*
 * Start takes the full object list and counts its cost. Each frame the caller must call
 * BeginFrame, call Next until it returns false, then call EndFrame. EndFrame returns true once
 * every entry has been passed, and it drops the list. TotalMs adds up the listing cost and each
 * frame's time between BeginFrame and EndFrame, including the caller's work on each object.
 */
namespace LightGreen.Core;

using System;
using System.Diagnostics;
using UnityEngine;

// Walks every object of a type across frames, handing the game back whatever that costs this frame.
//
// The listing is taken once; the work on each object is spread across frames within a small time budget, so no
// single frame stalls. An object that becomes `== null` mid-walk is skipped, never trusted.
internal sealed class ObjectSweep<T> where T : UnityEngine.Object
{
    internal const double BudgetMs = 0.5;
    /// <summary>
    /// The budget in Stopwatch ticks. At a frequency of 10,000,000 ticks per second, 0.5 ms is
    /// 5,000 ticks.
    /// </summary>
    private static readonly long Budget = (long)(BudgetMs * Stopwatch.Frequency / 1000.0);

    private T[] _objects;
    private int _next;
    private long _deadline;
    private long _spent;
    private long _frameStart;

    internal bool Running => _objects != null;
    internal int Count { get; private set; }
    internal int Frames { get; private set; }
    internal double TotalMs => _spent * 1000.0 / Stopwatch.Frequency;

    internal void Start(FindObjectsInactive inactive)
    {
        // The listing itself is paid once, up front: it cannot be spread.
        long begun = Stopwatch.GetTimestamp();
        _objects = UnityEngine.Object.FindObjectsByType<T>(inactive, FindObjectsSortMode.None);
        _next = 0;
        Count = _objects.Length;
        Frames = 0;
        _spent = Stopwatch.GetTimestamp() - begun;
    }

    internal void BeginFrame()
    {
        _frameStart = Stopwatch.GetTimestamp();
        _deadline = _frameStart + Budget;
        Frames++;
    }

    // Yields the next live object, or false once the frame's share is spent or the walk is done.
    internal bool Next(out T item)
    {
        item = null;
        if (_objects == null) return false;
        // The clock is read only when _next reaches a multiple of 16, which keeps timestamp calls
        // rare. A frame that resumes at index 20 runs to at least index 32, and a run of destroyed
        // entries is skipped without any clock check.
        if ((_next & 15) == 0 && _next > 0 && Stopwatch.GetTimestamp() > _deadline) return false;
        while (_next < _objects.Length)
        {
            item = _objects[_next++];
            if (item != null) return true;
        }
        return false;
    }

    // Adds the frame's time to the total; returns true once the walk has finished.
    internal bool EndFrame()
    {
        _spent += Stopwatch.GetTimestamp() - _frameStart;
        // A frame that ends with entries left returns false, and the walk continues on the next
        // BeginFrame.
        if (_objects == null || _next < _objects.Length) return false;
        _objects = null;
        return true;
    }

    /// <summary>
    /// Stop drops the list: Running becomes false, Next yields nothing and EndFrame returns false.
    /// </summary>
    internal void Stop() => _objects = null;
}
