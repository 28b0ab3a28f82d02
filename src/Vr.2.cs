using System.Collections.Generic;
using UnityEngine;
using UnityEngine.XR;

namespace LightGreen;

/// <summary>
/// Detects an XR (VR) session, so the lens-like screen effects can be left out while it runs.
/// Checked each frame, not sticky, so leaving VR mid-session brings them back.
/// </summary>
internal static class Vr
{
    /// <summary>
    /// One list is reused for every check, so polling each frame doesn't allocate a new one.
    /// </summary>
    private static readonly List<XRDisplaySubsystem> Displays = new();
    /// <summary>
    /// Starts at -1, which frameCount never equals, so the first read always checks.
    /// </summary>
    private static int _checkedFrame = -1;
    private static bool _running;
    /// <summary>
    /// Starts false, so nothing is logged unless VR actually starts running.
    /// </summary>
    private static bool _loggedRunning;

    /// <summary>True while any XR display is running.</summary>
    internal static bool IsRunning
    {
        get
        {
            // Cached per frame: many reads in one frame cost a single subsystem scan.
            if (_checkedFrame != Time.frameCount)
            {
                _checkedFrame = Time.frameCount;
                SubsystemManager.GetSubsystems(Displays);
                _running = false;
                foreach (var display in Displays)
                {
                    // A display that exists but isn't running doesn't count.
                    if (display != null && display.running)
                    {
                        _running = true;
                        break;
                    }
                }

                // Logged once per change.
                if (_running != _loggedRunning)
                {
                    _loggedRunning = _running;
                    Plugin.Log?.LogInfo(_running
                        ? "VR is running: lens effects off, ice glints halved."
                        : "VR stopped.");
                }
            }
            return _running;
        }
    }

    /// <summary>Checks now, so a change is noticed and logged even in a frame nothing else asks.</summary>
    internal static void Poll() => _ = IsRunning;
}
