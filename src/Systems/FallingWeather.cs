/*
 * Base for a falling weather effect. Each Apply stops the particles unless a hole is being played
 * and the current weather is this instance's kind. While active, it eases the wind toward the
 * subclass's target, tints the particles by the scene's darkness at full alpha, creates the layer
 * on first use and updates it around the game camera. It logs once each time the layer starts.
 */
using LightGreen.Core;
using Mirror;
using UnityEngine;

namespace LightGreen.Systems
{
    /// <summary>
    /// A weather that falls past the player, drawn as particles around the camera while its kind of
    /// weather is on during a hole.
    /// </summary>
    internal abstract class FallingWeather : IFeature
    {
        protected readonly EnvironmentController Environment;
        private readonly WeatherKind _kind;
        private readonly string _logKey;
        private Vector2 _wind;

        protected FallingWeather(EnvironmentController environment, WeatherKind kind, string logKey)
        {
            Environment = environment;
            _kind = kind;
            _logKey = "hole:" + logKey;
        }

        public abstract string Name { get; }

        protected ParticleLayer Layer { get; private set; }

        protected abstract ParticleLayer CreateLayer();

        protected abstract Vector2 WindTarget();

        /// <summary>The particles' tint at this darkness; its alpha is replaced.</summary>
        protected abstract Color ColorAt(float darkness);

        public void Apply()
        {
            if (!GameEvents.InHole || Weather.Current != _kind) { Restore(); return; }

            float strength = Weather.Strength;
            // The wind moves at most 0.5 units per second toward its target, so a changed target
            // eases in.
            _wind = Vector2.MoveTowards(_wind, WindTarget(), Time.deltaTime * 0.5f);

            Color color = ColorAt(Mathf.Clamp01(Environment.SceneDarkness));
            color.a = 1f;

            // If CreateLayer returns null, nothing is drawn and creation is tried again on the
            // next call.
            Layer ??= CreateLayer();
            if (Layer == null) { return; }

            Camera camera = GameManager.Camera;
            // Checking before and after the update means the log fires only on the call that
            // starts the layer.
            bool startedIt = !Layer.Running;
            Layer.Update(camera, strength, color, _wind);
            if (startedIt && Layer.Running)
            {
                Plugin.LogChange(_logKey, string.Format("{0}: on, strength {1:0.##}.", Name, strength));
            }
            AfterFall(camera, strength, color);
        }

        /// <summary>Work a weather does around its own particles, once they have been updated.</summary>
        protected virtual void AfterFall(Camera camera, float strength, Color color) { }

        /// <summary>
        /// Stop keeps the layer for reuse; Destroy also releases it.
        /// </summary>
        public virtual void Restore() { Layer?.Stop(); }

        internal virtual void Destroy()
        {
            Restore();
            Layer?.Destroy();
            Layer = null;
        }
    }
}
