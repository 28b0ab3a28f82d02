// The lights' part of a hole: the game's effect pool, the local player with their effects, the equipment and course effects
// that the light hooks follow, a storm's strike, and on a City hole the window materials and lampposts; and the game's
// events that reach them (effects played, a strike, a ball made, a footstep).
using System;
using System.Globalization;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace LightGreen.Host
{
    internal static class SceneLights
    {
        /// <summary>Builds the objects while the hole's scene is the active one.</summary>
        internal static void Build(Scene scene)
        {
            // The game's pool: one effect of each kind, waiting inactive until it is played.
            var pool = new GameObject("Vfx Persistent Data").AddComponent<VfxPersistentData>();
            foreach (VfxType type in Enum.GetValues(typeof(VfxType)))
            {
                if (type == VfxType.None) continue;
                var effect = new GameObject(type.ToString(), typeof(ParticleSystem));
                // The footprint effect's prints are particle systems below its root.
                if (type == VfxType.Player5004_FootprintLocal)
                    new GameObject("Print", typeof(ParticleSystem)).transform.SetParent(effect.transform, false);
                pool.AddPooled(type, effect.AddComponent<PoolableParticleSystem>());
                effect.SetActive(false);
            }

            // The local player, standing on the hole's ground, with their effects and rocket driver.
            var player = new GameObject("Player");
            player.transform.position = new Vector3(0f, 0f, 4f);
            var info = player.AddComponent<PlayerInfo>();
            info.isLocalPlayer = true;
            info.team = Team.Red;
            info.Movement = player.AddComponent<PlayerMovement>();
            info.Movement.GroundTerrainDominantGlobalLayer = scene.path.Contains("/Snow/") ? TerrainLayer.Snow_1 : TerrainLayer.Grass;
            GameManager.LocalPlayerInfo = info;
            Child(player, "Player Vfx", Vector3.zero, typeof(PlayerVfx), typeof(PlayerMovementVfx));
            Child(player, "Rocket Driver", new Vector3(0.4f, 1f, 0f), typeof(RocketDriverEquipmentVfx));
            Child(player, "Railgun", new Vector3(0.4f, 1.2f, 0.3f), typeof(RailgunEquipmentVfx));
            Child(player, "Switcheroo Tether", Vector3.zero, typeof(SwitcherooTetherVfx));

            // A golf cart ahead, its lamp cones and stock light under the headlights container.
            var cart = new GameObject("Golf Cart");
            cart.transform.position = new Vector3(3f, 0f, 12f);
            var lamps = Child(cart, "Headlights", Vector3.zero);
            cart.AddComponent<GolfCartVfx>().HeadlightsContainer = lamps;
            Child(lamps, "Headlight Left", new Vector3(-0.6f, 0.85f, 1.3f), typeof(MeshRenderer));
            Child(lamps, "Headlight Right", new Vector3(0.6f, 0.85f, 1.3f), typeof(MeshRenderer));
            Child(lamps, "Headlight Light", new Vector3(0f, 0.85f, 1.3f), typeof(Light));

            Child(null, "Mine", new Vector3(-3f, 0f, 8f), typeof(MineVfx));

            // A lava geyser: its kind is the Geyser's, its effects on a child.
            var geyser = new GameObject("Lava Geyser");
            geyser.transform.position = new Vector3(-6f, 0f, 14f);
            AccessTools.Field(typeof(Geyser), "type").SetValue(geyser.AddComponent<Geyser>(), GeyserType.Lava);
            Child(geyser, "Geyser Vfx", Vector3.zero, typeof(GeyserVfx));

            // A storm over the hole and the strike it throws down.
            var storm = Child(null, "Thunderstorm", new Vector3(10f, 40f, 30f), typeof(Thunderstorm)).GetComponent<Thunderstorm>();
            Child(null, "Lightning Strike", new Vector3(10f, 0f, 30f), typeof(ThunderstormLightningStrike))
                .GetComponent<ThunderstormLightningStrike>().NetworkowningThunderstorm = storm;

            if (scene.path.Contains("/City/")) BuildCity();
        }

        /// <summary>A building whose windows can glow, a bus station that can't, and two lampposts.</summary>
        private static void BuildCity()
        {
            var windows = Toon("M_Buildings_Windows");
            windows.SetTexture("_EmissiveTex", new Texture2D(4, 4));
            windows.SetColor("_EmissiveColor", new Color(1f, 0.8f, 0.5f));
            var station = Toon("Bus Station Roof");
            station.SetTexture("_EmissiveTex", new Texture2D(4, 4));
            Child(null, "Building", new Vector3(-20f, 0f, 40f), typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = windows;
            Child(null, "Bus Station", new Vector3(20f, 0f, 40f), typeof(MeshRenderer)).GetComponent<MeshRenderer>().sharedMaterial = station;

            foreach (var at in new[] { new Vector3(-8f, 0f, 20f), new Vector3(8f, 0f, 20f) })
            {
                var post = Child(null, "Lamppost", at);
                // A 6 m post whose arm reaches 0.6 m out: the renderer's bounds give the light's place.
                Child(post, "Post", Vector3.zero, typeof(MeshRenderer)).GetComponent<MeshRenderer>().bounds =
                    new Bounds(at + new Vector3(0.6f, 3f, 0f), new Vector3(1.4f, 6f, 0.3f));
            }
        }

        /// <summary>A toon material with the emissive channel switched off, as the game's skins come.</summary>
        private static Material Toon(string name)
        {
            var material = new Material(SceneLook.Toon()) { name = name };
            material.SetColor("_BaseColor", Color.white);
            material.SetFloat("_EmissiveEnable", 0f);
            material.SetColor("_EmissiveColor", Color.black);
            return material;
        }

        private static GameObject Child(GameObject parent, string name, Vector3 localPosition, params Type[] components)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = localPosition;
            // Added once the object is in place, as a prefab's components wake in their hierarchy.
            foreach (Type t in components) go.AddComponent(t);
            return go;
        }

        private static T Find<T>() where T : Object
        {
            T[] all = Object.FindObjectsByType<T>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            T found = all.Length > 0 ? all[0] : null;
            if (found == null) Console.WriteLine($"[Host] No {typeof(T).Name} in the scene.");
            return found;
        }

        // =====================================================================
        // The game's events
        // =====================================================================

        /// <summary>
        /// "effect &lt;VfxType&gt; [stop]" plays (or stops) the pooled effect; the rest drive the equipment and course
        /// effects: fireball [end], switcheroo [end], railgun start [&lt;Team&gt;]|&lt;progress&gt;|end|team &lt;Team&gt;,
        /// tether [anticipation|end], cart on|off, mine [&lt;pitch&gt;], thruster &lt;power&gt;, geyser anticipation|eruption|stop.
        /// </summary>
        internal static bool Effect(string argument)
        {
            string[] words = argument.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            string kind = words.Length > 0 ? words[0] : "";
            string what = words.Length > 1 ? words[1] : "";
            switch (kind)
            {
                case "fireball" or "switcheroo" when what == "end":
                    // The projectile lands: it is gone.
                    Object gone = kind == "fireball" ? Find<Fireball>() : Find<SwitcherooProjectile>();
                    if (gone) Object.Destroy(gone);
                    return true;
                case "fireball":
                    // A fireball thrown by the local player wakes at their side.
                    var fireball = new GameObject("Fireball");
                    fireball.transform.position = new Vector3(1f, 1f, 6f);
                    fireball.AddComponent<Fireball>().Networkshooter = GameManager.LocalPlayerInfo;
                    return true;
                case "switcheroo":
                    var projectile = new GameObject("Switcheroo Projectile");
                    projectile.transform.position = new Vector3(-1f, 1f, 7f);
                    projectile.AddComponent<SwitcherooProjectile>();
                    return true;
                case "railgun":
                    var railgun = Find<RailgunEquipmentVfx>();
                    if (railgun == null) return true;
                    // The team named after start or team; Red when none is.
                    Team team = words.Length > 2 && Enum.TryParse(words[2], true, out Team named) ? named : Team.Red;
                    if (what == "start") railgun.OnStartOverload(team);
                    else if (what == "end") railgun.OnEndOverload();
                    else if (what == "team") railgun.SetTeam(team);
                    else if (Number(what, out float progress)) railgun.SetOverloadProgress(progress);
                    return true;
                case "tether":
                    var tether = Find<SwitcherooTetherVfx>();
                    var target = Find<GolfCartVfx>();
                    if (tether == null || target == null) return true;
                    if (what == "anticipation") tether.SetAnticipationShown(true);
                    else if (what == "end") tether.gameObject.SetActive(false);
                    else
                    {
                        tether.gameObject.SetActive(true);
                        tether.SetData(tether.transform.parent, target.transform, Vector3.up, Vector3.up);
                    }
                    return true;
                case "cart":
                    Find<GolfCartVfx>()?.SetHeadlightsOn(what != "off");
                    return true;
                case "mine":
                    float pitch = 0.5f;
                    if (what.Length == 0 || Number(what, out pitch)) Find<MineVfx>()?.PlayArmedBlink(false, pitch);
                    return true;
                case "thruster":
                    if (Number(what, out float power)) Find<RocketDriverEquipmentVfx>()?.SetThrusterPower(power);
                    return true;
                case "geyser":
                    var geyser = Find<GeyserVfx>();
                    if (geyser == null) return true;
                    if (what == "anticipation") geyser.PlayAnticipation();
                    else if (what == "eruption") geyser.PlayEruption();
                    else geyser.StopEruption();
                    return true;
                default:
                    if (!Enum.TryParse(kind, out VfxType type) || type == VfxType.None)
                    {
                        Console.WriteLine($"[Host] No effect kind \"{kind}\".");
                        return true;
                    }
                    if (what == "stop")
                    {
                        // The effect stops playing (a trail's projectile landed, an indicator went away).
                        foreach (var played in Object.FindObjectsByType<PoolableParticleSystem>(FindObjectsSortMode.None))
                            if (played.name == kind) played.Stop();
                        return true;
                    }
                    // Played on the local player, a little ahead of them, as an ability's effect is.
                    Transform user = GameManager.LocalPlayerInfo != null ? GameManager.LocalPlayerInfo.transform : null;
                    if (VfxManager.PlayPooledVfxLocalOnlyInternal(type, new Vector3(0f, 0f, 6f), Quaternion.identity, Vector3.one,
                            user, user != null, 0f, null) == null)
                        Console.WriteLine($"[Host] No pooled {type} effect.");
                    return true;
            }
        }

        /// <summary>The storm's strike plays its effects.</summary>
        internal static bool Lightning()
        {
            Find<ThunderstormLightningStrike>()?.PlayLightningStrikeEffectsInternal();
            return true;
        }

        /// <summary>The game makes the local player's ball: its renderer, then the GolfBall waking.</summary>
        internal static bool Ball()
        {
            var ball = new GameObject("Golf Ball");
            ball.transform.position = new Vector3(0.5f, 0f, 5f);
            ball.AddComponent<MeshRenderer>().sharedMaterial = Toon("Ball");
            ball.AddComponent<GolfBall>().Owner = GameManager.LocalPlayerInfo;
            return true;
        }

        /// <summary>The local player takes a step, which shows a footprint.</summary>
        internal static bool Step()
        {
            Find<PlayerMovementVfx>()?.ShowFootprint();
            return true;
        }

        private static bool Number(string text, out float value)
        {
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
            Console.WriteLine($"[Host] \"{text}\" is not a number.");
            return false;
        }
    }
}
