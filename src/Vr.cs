/*
 * Reports whether any XR display subsystem is running, and caches that answer for the current
 * frame so that many reads in one frame query the subsystems only once. Poll forces one read a
 * frame, so a headset starting or stopping is logged even when no effect asks that frame.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

namespace LightGreen;

/// <summary>
/// Whether the game is in VR right now, so effects that don't suit a headset (lens flare) or cost too much there
/// can step back.
/// </summary>
/// <remarks>
/// Asks the XR display subsystems directly, at most once a frame.
/// </remarks>
internal static class Vr
{
    private static bool _running;
    private static bool _loggedRunning;

    /// <summary>Is a VR headset showing the game right now?</summary>
    internal static bool IsRunning
    {
        get
        {
            // _checkedFrame starts at -1, which never matches Time.frameCount, so the first read
            // always queries.
            if (_checkedFrame == Time.frameCount) return _running;
            _checkedFrame = Time.frameCount;
            try
            {
                SubsystemManager.GetSubsystems(Displays);
                _running = false;
                foreach (XRDisplaySubsystem display in Displays)
                {
                    // One running display is enough; null entries in the list are skipped.
                    if (display != null && display.running) { _running = true; break; }
                }
            }
            catch (System.Exception ex)
            {
                _running = false;  // don't step back for something it couldn't be sure of
                Core.CoreLog.FailedOnce("vr:subsystems", "Couldn't check whether a VR headset is running; assuming flat screen", ex);
            }

            // Logs only on a change. _loggedRunning starts false, so a flat-screen start logs
            // nothing.
            if (_running != _loggedRunning)
            {
                _loggedRunning = _running;
                Plugin.Log?.LogInfo(_running
                    ? "VR is running: lens effects off, ice glints halved."
                    : "VR stopped.");
            }
            return _running;
        }
    }

    /// <summary>
    /// Checks whether a headset is running this frame, so a change is noticed and logged.
    /// </summary>
    internal static void Poll()
    {
        _ = IsRunning;
    }

    private static readonly List<XRDisplaySubsystem> Displays = new List<XRDisplaySubsystem>();
    private static int _checkedFrame = -1;
}
