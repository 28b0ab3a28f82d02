// The host's "show <what>" command: prints the game's state that a feature changes, for a person to read.
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LightGreen.Host
{
    /// <summary>
    /// Prints readable state for the named subject, one or more "[Host]" lines to the console, and
    /// returns true, or prints a notice and returns false for a name it does not know. Most cases
    /// look up live objects with FindObjectsByType when called, so they report what the features
    /// have left in the scene at that moment. The last group of cases hands off to the Describe or
    /// summary methods of SceneHud, SceneChat, ConfigText and SceneLook. Of those, "ao" also
    /// reports what the latest SceneLook.RenderAo call recorded.
    /// </summary>
    public static class Show
    {
        /// <summary>Prints the named state; false for a name that is none.</summary>
        public static bool Print(string what)
        {
            switch (what)
            {
                case "sun":
                    Light sun = RenderSettings.sun;
                    Console.WriteLine(sun
                        ? $"[Host] sun: pointing {sun.transform.forward}, colour {sun.color}, intensity {sun.intensity:0.###}"
                        : "[Host] sun: none");
                    return true;
                case "sky":
                    Material sky = RenderSettings.skybox;
                    Game.Rendering.Fog.EnvironmentFogOverride fog = null;
                    // Keeps the first active, enabled volume whose profile holds an active fog
                    // override. A failed TryGet leaves fog null, but a found override that is
                    // inactive would stay set, so the else resets it before the next volume.
                    foreach (var volume in Object.FindObjectsByType<UnityEngine.Rendering.Volume>(FindObjectsSortMode.None))
                        if (volume.isActiveAndEnabled && volume.sharedProfile && volume.sharedProfile.TryGet(out fog) && fog.active) break;
                        else fog = null;
                    // The ambient figure is coefficient 0 of the red channel of the ambient probe,
                    // a single number and not a colour.
                    Console.WriteLine((sky
                        ? $"[Host] sky: top {sky.GetColor("_SkyColor")}, horizon {sky.GetColor("_HorizonColor")}, clouds {sky.GetFloat("_Cutoff"):0.###}, "
                          + $"stars {sky.GetFloat("_StarsExposure"):0.###}, disc {sky.GetFloat("_SunSize"):0.###}"
                        : "[Host] sky: none") + $"; ambient {RenderSettings.ambientProbe[0, 0]:0.###}; "
                        + (fog ? $"fog {fog.fogColor.value} {fog.fogStart.value:0}-{fog.fogEnd.value:0} m" : "fog: the scene's own"));
                    return true;
                case "weather":
                    // Inactive objects are included so that a weather root the plugin has switched
                    // off still prints, as "stopped".
                    foreach (GameObject root in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        // A weather effect is a root object named "LightGreen ..." with at least
                        // one particle system under it. Child objects and roots without particles
                        // are skipped.
                        if (!root.name.StartsWith("LightGreen ") || root.transform.parent != null) continue;
                        var layers = root.GetComponentsInChildren<ParticleSystem>(true);
                        if (layers.Length == 0) continue;
                        int particles = 0;
                        float rate = 0f;
                        Vector3 centre = Vector3.zero;
                        // GetParticles copies at most the buffer's length, so each layer counts at
                        // most 10000 particles.
                        var buffer = new ParticleSystem.Particle[10000];
                        foreach (ParticleSystem ps in layers)
                        {
                            int n = ps.GetParticles(buffer);
                            for (int i = 0; i < n; i++) centre += buffer[i].position;
                            particles += n;
                            // Only layers still emitting add to the rate, using the constant of
                            // their rate over time.
                            rate += ps.isEmitting ? ps.emission.rateOverTime.constant : 0f;
                        }
                        // Drift is read from the first layer only, as the midpoint of each axis's
                        // range. For example, x from 1 to 3 prints 2.
                        var drift = layers[0].velocityOverLifetime;
                        // "falling" needs the root active, the first layer playing and at least
                        // one live particle. The centre is the mean position and is printed only
                        // when particles > 0, which avoids dividing by zero.
                        Console.WriteLine($"[Host] {root.name}: " + (root.activeSelf && layers[0].isPlaying && particles > 0 ? "falling" : "stopped")
                            + $", {particles} particles" + (particles > 0 ? $" around {centre / particles}" : "") + $", {rate:0}/s, drift "
                            + $"({(drift.x.constantMin + drift.x.constantMax) / 2f:0.##}, {(drift.z.constantMin + drift.z.constantMax) / 2f:0.##})");
                    }
                    return true;
                case "lights":
                    // The plugin's pooled lights that are on, then the golf cart's own lamps.
                    int lit = 0;
                    foreach (Light light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                    {
                        // Only enabled lights whose name starts "LightGreen light" count, so when
                        // every pooled light is off the line below prints "none on".
                        if (!light.enabled || !light.name.StartsWith("LightGreen light")) continue;
                        lit++;
                        Console.WriteLine($"[Host] {light.name}: {light.type}{(light.type == LightType.Spot ? $" {light.spotAngle:0}°" : "")}, "
                            + $"colour {light.color}, intensity {light.intensity:0.##}, range {light.range:0.#}, at {light.transform.position}"
                            + (light.shadows != LightShadows.None ? ", shadows" : ""));
                    }
                    if (lit == 0) Console.WriteLine("[Host] lights: none on");
                    GolfCartVfx cart = Object.FindAnyObjectByType<GolfCartVfx>();
                    // TrueForAll is true for an empty array, so a lamp container with no renderers
                    // prints "shown" and one with no lights prints "on".
                    if (cart && cart.HeadlightsContainer)
                        Console.WriteLine($"[Host] cart lamps: {(cart.HeadlightsAreOn ? "on" : "off")}, own cones "
                            + (Array.TrueForAll(cart.HeadlightsContainer.GetComponentsInChildren<MeshRenderer>(true), r => r.enabled) ? "shown" : "hidden")
                            + ", own light " + (Array.TrueForAll(cart.HeadlightsContainer.GetComponentsInChildren<Light>(true), l => l.enabled) ? "on" : "off"));
                    return true;
                case "glow":
                    // Each toon renderer: its material's emissive switch and colour, and the colour in its own property block.
                    var block = new MaterialPropertyBlock();
                    foreach (MeshRenderer r in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
                    {
                        Material m = r.sharedMaterial;
                        // Toon renderers are recognised by shader name alone, matching the shaders
                        // SceneLook.Toon creates.
                        if (!m || !m.shader || m.shader.name != SceneLook.ToonShader) continue;
                        // The one block is refilled from each renderer in turn, so the block
                        // colour printed is this renderer's own.
                        r.GetPropertyBlock(block);
                        // "on" follows the _EMISSIVEENABLE_ON keyword, not the _EmissiveEnable
                        // float.
                        Console.WriteLine($"[Host] {r.name} ({m.name}): emissive {(m.IsKeywordEnabled("_EMISSIVEENABLE_ON") ? "on" : "off")}, "
                            + $"colour {m.GetColor("_EmissiveColor")}" + (block.HasColor("_EmissiveColor") ? $", block colour {block.GetColor("_EmissiveColor")}" : ""));
                    }
                    return true;
                case "prints":
                    // The footprint effect's prints: how long they last, their colour and their fade.
                    foreach (PoolableParticleSystem effect in Object.FindObjectsByType<PoolableParticleSystem>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                    {
                        // The footprint effect is found by its object name equalling the enum
                        // member's name. Its child systems other than its own Particles are the
                        // prints.
                        if (effect.name != nameof(VfxType.Player5004_FootprintLocal)) continue;
                        foreach (ParticleSystem print in effect.GetComponentsInChildren<ParticleSystem>(true))
                            if (print != effect.Particles)
                                Console.WriteLine($"[Host] {print.name}: {(print.isPlaying ? "playing" : "stopped")}, lifetime {print.main.startLifetime.constant:0.#} s, "
                                    + $"colour {print.main.startColor.color}, fade {(print.colorOverLifetime.enabled ? "on" : "off")}");
                    }
                    return true;
                case "filter":
                    // The .cfg's filter, and the table in the ColorLookup of LightGreen's own volume: what it makes of pure red and of white.
                    string filter = ConfigText.Value("Filters", "Filter");
                    UnityEngine.Rendering.Universal.ColorLookup lookup = null;
                    foreach (UnityEngine.Rendering.Volume volume in Object.FindObjectsByType<UnityEngine.Rendering.Volume>(FindObjectsSortMode.None))
                        if (volume.gameObject.name == "LightGreen volumes" && volume.sharedProfile.TryGet(out lookup)) break;
                    // The table is read as a strip N² wide and N high. Pure red is at (N-1, 0) and
                    // white is the far corner. For N = 32 that means 1024x32, with red at (31, 0)
                    // and white at (1023, 31).
                    Console.WriteLine(lookup && lookup.active && lookup.texture.value is Texture2D table
                        ? $"[Host] filter: {filter}, {table.width}x{table.height} table at {lookup.contribution.value:0.##}: "
                          + $"red gives {table.GetPixel(table.height - 1, 0)}, white {table.GetPixel(table.width - 1, table.height - 1)}"
                        : $"[Host] filter: {filter}, no table in use");
                    return true;
                // These cases only add a label to a summary string built elsewhere.
                case "hud":
                    Console.WriteLine("[Host] hud: " + SceneHud.Describe());
                    return true;
                case "chat":
                    Console.WriteLine("[Host] chat: " + SceneChat.Describe());
                    return true;
                case "config":
                    Console.WriteLine("[Host] config: " + ConfigText.Describe());
                    return true;
                case "volumes":
                    Console.WriteLine("[Host] volumes: " + SceneLook.Volumes());
                    return true;
                case "materials":
                    Console.WriteLine("[Host] materials: " + SceneLook.Materials());
                    return true;
                case "shadows":
                    Console.WriteLine("[Host] shadows: " + SceneLook.Shadows());
                    return true;
                case "grass":
                    Console.WriteLine("[Host] grass: " + SceneLook.Grass());
                    return true;
                // The depth and pass count come from the latest RenderAo. Before any call they
                // read "nothing yet" and 0 passes.
                case "ao":
                    Console.WriteLine("[Host] ao: " + SceneLook.AmbientOcclusion());
                    return true;
                // Returning false lets the caller tell an unknown name from a shown one.
                default:
                    Console.WriteLine($"[Host] Nothing to show as \"{what}\".");
                    return false;
            }
        }
    }
}
