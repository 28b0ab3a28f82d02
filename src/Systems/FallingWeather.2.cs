using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems;

/// <summary>
/// The shared part of falling things under a hole's rain or snowstorm. Each kind gives its own wind and
/// colour; the particles follow the camera and the weather's strength, and only run on a hole while that
/// weather is on.
/// </summary>
internal abstract class FallingWeather : IFeature
{
    /// <summary>
    /// The kind of weather whose particles this instance runs; any other weather stops them.
    /// </summary>
    private readonly WeatherKind _kind;
    private readonly string _logKey;
    private Vector2 _wind;

    protected readonly EnvironmentController Environment;
    protected ParticleLayer Layer { get; set; }

    public abstract string Name { get; }

    /// <summary>The sideways speed and direction the effect is drifting toward, in metres per second.</summary>
    protected abstract Vector2 WindTarget();

    /// <summary>The colour of a particle at a given darkness.</summary>
    protected abstract Color ColorAt(float darkness);

    protected FallingWeather(EnvironmentController environment, WeatherKind kind, string logKey)
    {
        Environment = environment;
        _kind = kind;
        _logKey = "hole:" + logKey;
    }

    public void Apply()
    {
        // Checked on every Apply, so leaving the hole or a change of weather stops the particles
        // at once.
        if (!GameEvents.InHole || Weather.Current != _kind)
        {
            Restore();
            return;
        }

        float strength = Weather.Strength;
        // Wind eases toward its target at 0.5 m/s per second, so a 2 m/s shift takes 4 s instead
        // of snapping.
        _wind = Vector2.MoveTowards(_wind, WindTarget(), Time.deltaTime * 0.5f);
        var color = ColorAt(Mathf.Clamp01(Environment.SceneDarkness));
        color.a = 1f;                                 // only the falling speck's own translucency dims it
        var camera = GameManager.Camera;

        // Read before Update, so "on" is logged only when the layer goes from stopped to running.
        bool wasRunning = Layer.Running;
        Layer.Update(camera, strength, color, _wind);
        if (!wasRunning && Layer.Running)
            Plugin.LogChange(_logKey, $"{Name}: on, strength {strength:0.##}.");
        AfterFall(camera, strength, color);
    }

    protected virtual void AfterFall(Camera camera, float strength, Color color) { }

    public virtual void Restore() => Layer.Stop();

    internal virtual void Destroy()
    {
        Restore();
        Layer.Destroy();
    }
}
