// The example host in a fresh game folder, with what the plugin prints kept for the test to read.
using System;
using System.IO;
using LightGreen.Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LightGreen.Tests;

public sealed class HostRun : IDisposable
{
    public const string Forest = "load Assets/Scenes/Holes/Forest/Forest 1.unity";
    public const string City = "load Assets/Scenes/Holes/City/City 1.unity";
    public const string Snow = "load Assets/Scenes/Holes/Snow/Snow 1.unity";
    public const string Menu = "load Assets/Scenes/Menu.unity";

    private readonly StringWriter _output = new StringWriter();
    private readonly TextWriter _console = Console.Out;

    public string GameFolder { get; } = Path.Combine(Path.GetTempPath(), "lightgreen-" + Guid.NewGuid().ToString("N"));

    public GameHost Host { get; private set; }

    public string ConfigFile => Path.Combine(Host.ConfigFolder, "com.lightgreen.cfg");

    /// <summary>Everything printed since the host started.</summary>
    public string Output => _output.ToString();

    /// <summary>Starts the host; setup runs first, on the new game folder's config folder.</summary>
    public HostRun(Action<string> setup = null)
    {
        Console.SetOut(_output);
        setup?.Invoke(Path.Combine(GameFolder, "BepInEx", "config"));
        Host = new GameHost(GameFolder);
    }

    /// <summary>Runs the host's commands, each of which must be known.</summary>
    public HostRun Run(params string[] lines)
    {
        foreach (string line in lines) Assert.True(Host.Run(line), line);
        return this;
    }

    /// <summary>Ends the plugin as the host's input ending does, and starts it again on the same folder.</summary>
    public void Restart()
    {
        Host.Dispose();
        Host = new GameHost(GameFolder);
    }

    public void Dispose()
    {
        Host?.Dispose();
        Host = null;
        Console.SetOut(_console);
        try { Directory.Delete(GameFolder, true); } catch (IOException) { }
    }
}
