// Job 23: General.TimingLog adds the long frames and the garbage collections to the ten-second timing report.
using Xunit;
using static LightGreen.Tests.HostRun;

namespace LightGreen.Tests;

public class TimingTests
{
    [Fact]
    public void TimingLog_reports_a_long_frame_and_the_garbage_collections()
    {
        using var run = new HostRun();
        Settings.TimingLog.Value = true;
        run.Run(Forest, "hitch 150", "wait 10");
        Assert.Contains(run.Output.Split('\n'), line => line.Contains("Timing (last 10 s): ")
            && line.Contains(" long frame") && line.Contains(" garbage collection"));
    }
}
