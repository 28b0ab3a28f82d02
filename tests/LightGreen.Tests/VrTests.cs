// Job 22: the VR poll notices a running XR display, and the features step back while it runs.
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

public class VrTests
{
    [Fact]
    public void A_running_XR_display_is_logged_and_turns_ambient_occlusion_off_until_it_stops()
    {
        using var run = new HostRun().Run(Forest, "wait 0.2");
        Volume occlusion = Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).Single(v => v.name == "LightGreen ambient occlusion");
        Assert.True(occlusion.enabled);

        run.Run("vr on");
        Assert.Contains("VR is running: lens effects off, ice glints halved.", run.Output);
        Assert.False(occlusion.enabled);

        run.Run("vr off");
        Assert.Contains("VR stopped.", run.Output);
        Assert.True(occlusion.enabled);
    }
}
