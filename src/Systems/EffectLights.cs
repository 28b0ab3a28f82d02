/*
 * Turns game visual effects, projectiles and props into short requests for dynamic lights from a
 * shared LightPool. Harmony postfixes on game methods reach the single live instance through the
 * static _instance and record what they see: pooled effects go into _pending by instance ID, then
 * into _incoming when played, and fireballs, railgun overloads, switcheroos, tethers, cart
 * headlights, thrusters and lava geysers go into capped tracking lists. Each Apply call with a
 * positive strength runs Update, which moves _incoming into _active, fades and expires those
 * entries, then asks every Update* method to send its tracked objects as requests. Restore,
 * OnHoleChanged and OnBiomeChanged clear this state in widening steps, and cart headlights hidden
 * here are always shown again before their entry is dropped.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using LightGreen.Core;
using UnityEngine;

namespace LightGreen.Systems
{
    /// <summary>
    /// Short lights that mark ability and equipment effects. Effects taken from the pool are queued and only
    /// get a light once they actually play; only the recognised effect types are lit.
    /// </summary>
    internal sealed class EffectLights : IFeature, IMapAware
    {
        /// <summary>
        /// Light colours for the looks and tracked objects; the three-argument Color constructor
        /// leaves alpha at 1, and each component stays within 0..1.
        /// </summary>
        private static readonly Color Fire = new Color(1f, 0.58f, 0.28f);
        private static readonly Color FireballTravel = new Color(1f, 0.46f, 0.14f);
        private static readonly Color FireballBlue = new Color(0.35f, 0.68f, 1f);
        private static readonly Color Lava = new Color(1f, 0.42f, 0.16f);
        private static readonly Color Flash = new Color(1f, 0.82f, 0.55f);
        private static readonly Color Laser = new Color(0.62f, 0.8f, 1f);
        private static readonly Color RailgunWarm = new Color(1f, 0.54f, 0.2f);
        private static readonly Color RailgunHot = new Color(1f, 0.82f, 0.48f);
        private static readonly Color RailgunBlue = new Color(0.5f, 0.82f, 1f);
        private static readonly Color RailgunBlueHot = new Color(0.82f, 0.95f, 1f);
        private static readonly Color Shield = new Color(0.45f, 0.78f, 1f);
        private static readonly Color ShieldTint = new Color(0.18f, 0.52f, 1f);
        private static readonly Color WarmPlayerTint = new Color(1f, 0.36f, 0.08f);
        private static readonly Color Storm = new Color(0.68f, 0.84f, 1f);
        private static readonly Color CameraFlash = new Color(0.95f, 0.97f, 1f);
        private static readonly Color Ice = new Color(0.55f, 0.85f, 1f);
        private static readonly Color Arcane = new Color(0.72f, 0.45f, 1f);
        private static readonly Color Gold = new Color(1f, 0.72f, 0.3f);
        private static readonly Color Emerald = new Color(0.4f, 1f, 0.65f);
        private static readonly Color Cyan = new Color(0.55f, 0.9f, 1f);
        private static readonly Color BoxGold = new Color(1f, 0.85f, 0.4f);
        private static readonly Color BoxCyan = new Color(0.45f, 0.9f, 1f);
        private static readonly Color BoxGreen = new Color(0.45f, 1f, 0.55f);
        private static readonly Color MineRed = new Color(1f, 0.3f, 0.15f);
        private static readonly Color MineBlinkFallback = new Color(1f, 0.18f, 0.12f);
        private static readonly Color WallGold = new Color(1f, 0.78f, 0.45f);
        private static readonly Color Headlight = new Color(1f, 0.96f, 0.86f);
        /// <summary>
        /// Cart-local lamp positions used when no cone named Left or Right is found; x sets the
        /// side, y the height and z how far forward of the cart origin.
        /// </summary>
        private static readonly Vector3 LeftLampFallback = new Vector3(-0.64f, 0.85f, 1.25f);
        private static readonly Vector3 RightLampFallback = new Vector3(0.64f, 0.85f, 1.25f);
        private static readonly Vector3 CenterLampLocal = new Vector3(0f, 0.85f, 1.4f);
        /// <summary>
        /// Beam tilts applied in cart space after cartRot: a 2 degree pitch turns each beam
        /// slightly downward, and the ±2 degree yaw spreads the two beams apart.
        /// </summary>
        private static readonly Quaternion HeadlightLeftRot = Quaternion.Euler(2f, -2f, 0f);
        private static readonly Quaternion HeadlightRightRot = Quaternion.Euler(2f, 2f, 0f);
        private static readonly Quaternion HeadlightCenterRot = Quaternion.Euler(2f, 0f, 0f);
        /// <summary>
        /// Shared look for armed mine blinks; only its 0.16 second fade, priority 0.9 and default
        /// 0.5 lift take effect, since Update reads strength and reach from each Active entry,
        /// which MineBlinkPatch fills from the blink's pitch.
        /// </summary>
        private static readonly EffectLook MineBlinkLook = new EffectLook
        {
            Color = MineBlinkFallback,
            Intensity = 3f,
            Range = 3.5f,
            Seconds = 0.16f,
            Priority = 0.9f
        };

        /// <summary>
        /// How one effect type is lit: colour, peak intensity, range and fade time, plus flags read
        /// by Update and PlayedPatch.
        /// </summary>
        private sealed class EffectLook
        {
            internal Color Color;
            /// <summary>
            /// HeightOffset lifts the light above the effect's position by that many units (0.5
            /// unless a look sets it); Priority is passed to the pool with every request the look
            /// makes.
            /// </summary>
            internal float Intensity, Range, Seconds, HeightOffset = 0.5f, Priority;
            /// <summary>
            /// Shadows asks the pool for a shadowed light; Follows keeps the light on the effect's
            /// transform while it plays; VrSoft softens the flash in VR or with camera flashes off;
            /// TeamBlueRailgun lets PlayedPatch swap in the blue railgun colour.
            /// </summary>
            internal bool Shadows, Follows, VrSoft, TeamBlueRailgun;
        }

        /// <summary>
        /// One live light in _incoming or _active; Color, Intensity and Range are copied per entry
        /// so a hook can override the look's values.
        /// </summary>
        private sealed class Active
        {
            internal EffectLook Look;
            internal Color Color;
            internal float Intensity, Range;
            internal Vector3 Position;
            internal Transform Follow;
            internal PoolableParticleSystem Effect;
            /// <summary>
            /// Start is the Time.time at which the effect played; Stopped stays at -1 while a
            /// follower is still playing and is set to the time its fade began.
            /// </summary>
            internal float Start, Stopped = -1f;
            /// <summary>
            /// Set once a follower has been seen playing, so a later stop starts a fade instead of
            /// removing the light at once.
            /// </summary>
            internal bool HasPlayed;
        }

        /// <summary>
        /// Only effect types with a key here ever get a light; PoolPatch returns at once for any
        /// other VfxType.
        /// </summary>
        private static readonly Dictionary<VfxType, EffectLook> Looks = new Dictionary<VfxType, EffectLook>
        {
            // Larger attack effects get shadowed lights.
            { VfxType.FlameSmall, new EffectLook { Color = Fire, Intensity = 14f, Range = 14f, Seconds = 0.45f, Shadows = true, Priority = 3f } },
            { VfxType.FlameVariation2, new EffectLook { Color = Fire, Intensity = 14f, Range = 15f, Seconds = 0.45f, Shadows = true, Priority = 3f } },
            { VfxType.LaserHit, new EffectLook { Color = Laser, Intensity = 18f, Range = 20f, Seconds = 0.7f, Shadows = true, Priority = 3f } },
            { VfxType.FlameSmallEquip, new EffectLook { Color = Fire, Intensity = 14f, Range = 14f, Seconds = 0.45f, Shadows = true, Priority = 3f } },
            { VfxType.FlameSmallCollectible, new EffectLook { Color = Fire, Intensity = 14f, Range = 14f, Seconds = 0.45f, Shadows = true, Priority = 3f } },
            { VfxType.RailgunSmall, new EffectLook { Color = RailgunWarm, Intensity = 16f, Range = 16f, Seconds = 0.55f, Shadows = true, Priority = 3f } },
            { VfxType.ShieldAirBurstSmall, new EffectLook { Color = Shield, Intensity = 14f, Range = 14f, Seconds = 0.45f, Shadows = true, Priority = 3f } },
            // Close visual cues. Shadowless lights keep busy fights from changing the shadow topology
            // too often while still marking where impacts and startup cues occurred.
            { VfxType.BulletHit, new EffectLook { Color = Flash, Intensity = 6f, Range = 6f, Seconds = 0.12f, Priority = 2f } },
            { VfxType.BulletHitMetal, new EffectLook { Color = Flash, Intensity = 5f, Range = 6f, Seconds = 0.15f, Priority = 2f } },
            { VfxType.MeleeHit, new EffectLook { Color = Flash, Intensity = 5f, Range = 4f, Seconds = 0.08f, Priority = 2f } },
            { VfxType.FreezeHit, new EffectLook { Color = Ice, Intensity = 4f, Range = 4f, Seconds = 0.12f, Priority = 2f } },
            { VfxType.FreezeLand, new EffectLook { Color = Ice, Intensity = 8f, Range = 8f, Seconds = 0.35f, Priority = 2f } },
            { VfxType.FreezeAnticipation, new EffectLook { Color = Ice, Intensity = 4.5f, Range = 5.5f, Seconds = 0.25f, Priority = 1.4f } },
            { VfxType.FreezeFalling, new EffectLook { Color = Ice, Intensity = 4.5f, Range = 5.5f, Seconds = 0.25f, Priority = 1.4f } },
            { VfxType.RailgunExplosion, new EffectLook { Color = RailgunWarm, Intensity = 8f, Range = 8f, Seconds = 0.15f, Priority = 2f } },
            { VfxType.RailgunHit, new EffectLook { Color = RailgunWarm, Intensity = 10f, Range = 11f, Seconds = 0.25f, Priority = 2.2f } },
            { VfxType.RailgunSmartBulletImpact, new EffectLook { Color = RailgunWarm, Intensity = 7f, Range = 7f, Seconds = 0.2f, Priority = 2f } },
            { VfxType.RailgunSmartBulletPostIntensity, new EffectLook { Color = RailgunWarm, Intensity = 7f, Range = 7f, Seconds = 0.2f, Priority = 2f } },
            { VfxType.RailgunSmartBulletEnd, new EffectLook { Color = RailgunWarm, Intensity = 7f, Range = 7f, Seconds = 0.2f, Priority = 2f } },
            { VfxType.LaserTrail, new EffectLook { Color = Laser, Intensity = 10f, Range = 14f, Seconds = 0.35f, Priority = 2.5f } },
            { VfxType.HomingMissileHit, new EffectLook { Color = Laser, Intensity = 3f, Range = 4f, Seconds = 0.2f, Priority = 1.2f } },
            { VfxType.ShieldHit, new EffectLook { Color = Shield, Intensity = 7f, Range = 7f, Seconds = 0.18f, Priority = 2f } },
            { VfxType.DiscBounce, new EffectLook { Color = Shield, Intensity = 4f, Range = 5f, Seconds = 0.2f, Priority = 1.2f } },
            { VfxType.VrHallelujah, new EffectLook { Color = CameraFlash, Intensity = 12f, Range = 12f, Seconds = 0.15f, VrSoft = true, Priority = 2.5f } },
            { VfxType.WindBoomLight, new EffectLook { Color = WarmPlayerTint, Intensity = 3.5f, Range = 7f, Seconds = 0.25f, HeightOffset = 1.5f, Priority = 1.8f } },
            { VfxType.FireDecayLarge, new EffectLook { Color = Fire, Intensity = 5f, Range = 5f, Seconds = 0.25f, Priority = 1.5f } },
            { VfxType.FireEruptStatic, new EffectLook { Color = Fire, Intensity = 6f, Range = 6f, Seconds = 0.25f, Priority = 1.8f } },
            { VfxType.FireRingSmall, new EffectLook { Color = Fire, Intensity = 7f, Range = 7f, Seconds = 0.25f, Priority = 1.8f } },
            { VfxType.FireRing, new EffectLook { Color = Fire, Intensity = 7f, Range = 8f, Seconds = 0.3f, Priority = 1.8f } },
            { VfxType.LavaEruption, new EffectLook { Color = Lava, Intensity = 6f, Range = 7f, Seconds = 0.25f, Priority = 1.5f } },
            { VfxType.MetalGeyserRisingColumn, new EffectLook { Color = Lava, Intensity = 10f, Range = 10f, Seconds = 0.35f, Priority = 2f } },
            { VfxType.MetalGeyserLoopingColumn, new EffectLook { Color = Lava, Intensity = 10f, Range = 10f, Seconds = 0.35f, Priority = 2f } },
            { VfxType.MetalGeyserHitTremor, new EffectLook { Color = Lava, Intensity = 2.5f, Range = 3.5f, Seconds = 0.2f, Priority = 0.9f } },
            { VfxType.MetalGeyserRisingRocks, new EffectLook { Color = Lava, Intensity = 4f, Range = 5f, Seconds = 0.25f, Priority = 1f } },
            { VfxType.MetalGeyserLoopingRocks, new EffectLook { Color = Lava, Intensity = 7f, Range = 8f, Seconds = 0.35f, Priority = 1.5f } },
            { VfxType.ArcaneExplosion, new EffectLook { Color = Arcane, Intensity = 5f, Range = 5f, Seconds = 0.12f, Priority = 2f } },
            { VfxType.ArcaneSwordImpact, new EffectLook { Color = Arcane, Intensity = 7f, Range = 7f, Seconds = 0.25f, Priority = 2f } },
            { VfxType.ArcaneCatapultImpact, new EffectLook { Color = Arcane, Intensity = 9f, Range = 9f, Seconds = 0.35f, Priority = 2f } },
            { VfxType.MageBoltImpact, new EffectLook { Color = Arcane, Intensity = 5f, Range = 5.5f, Seconds = 0.25f, Priority = 1.5f } },
            { VfxType.MapleMageBoltImpact, new EffectLook { Color = Arcane, Intensity = 5f, Range = 5.5f, Seconds = 0.25f, Priority = 1.5f } },
            { VfxType.MineVfxMineExplosion, new EffectLook { Color = MineRed, Intensity = 3.5f, Range = 4f, Seconds = 0.25f, Priority = 1.2f } },
            { VfxType.VendingMachineExplosion, new EffectLook { Color = WallGold, Intensity = 5f, Range = 7f, Seconds = 0.3f, Priority = 1.5f } },
            { VfxType.BreakableWallExplosion, new EffectLook { Color = WallGold, Intensity = 5f, Range = 7f, Seconds = 0.3f, Priority = 1.5f } },
            { VfxType.WildWestBulletImpact, new EffectLook { Color = Emerald, Intensity = 6f, Range = 7f, Seconds = 0.4f, Priority = 1.5f } },
            { VfxType.NinjaImpactEnd, new EffectLook { Color = Cyan, Intensity = 5f, Range = 6f, Seconds = 0.25f, Priority = 1.3f } },
            { VfxType.GoldBoxBreak, new EffectLook { Color = BoxGold, Intensity = 4f, Range = 4.5f, Seconds = 0.25f, Priority = 1f } },
            { VfxType.BoxRareVfx, new EffectLook { Color = BoxGold, Intensity = 4f, Range = 4.5f, Seconds = 0.25f, Priority = 1f } },
            { VfxType.BoxStaplerVfx, new EffectLook { Color = BoxCyan, Intensity = 4f, Range = 4.5f, Seconds = 0.25f, Priority = 1f } },
            { VfxType.StaplerEffectEnd, new EffectLook { Color = BoxCyan, Intensity = 4f, Range = 4.5f, Seconds = 0.25f, Priority = 1f } },
            { VfxType.AncientPickupRed, new EffectLook { Color = BoxGreen, Intensity = 4f, Range = 4.5f, Seconds = 0.25f, Priority = 1f } },
            { VfxType.AncientPickupBlue, new EffectLook { Color = BoxGreen, Intensity = 4f, Range = 4.5f, Seconds = 0.25f, Priority = 1f } },

            // Effects anchored to a moving or recycled object. The smaller local radii, shorter tails, and
            // lower priorities preserve the important projectile/player cues when several compete for one slot.
            { VfxType.FlameProjectileTrail, new EffectLook { Color = Fire, Intensity = 4f, Range = 6f, Seconds = 0.25f, Follows = true, Priority = 1f } },
            { VfxType.FlameEmitterAttach, new EffectLook { Color = Fire, Intensity = 2.5f, Range = 4f, Seconds = 0.25f, Follows = true, Priority = 1f } },
            { VfxType.IceWallEmitterAttach, new EffectLook { Color = Ice, Intensity = 2.5f, Range = 4f, Seconds = 0.25f, Follows = true, Priority = 1f } },
            { VfxType.GeyserRocksAttach, new EffectLook { Color = Lava, Intensity = 3.5f, Range = 5.5f, Seconds = 0.25f, Follows = true, Priority = 1f } },
            { VfxType.MetalGeyserAreaIndicator, new EffectLook { Color = WarmPlayerTint, Intensity = 2.2f, Range = 6.5f, Seconds = 0.25f, Follows = true, HeightOffset = 1.6f, Priority = 1.3f } },
            { VfxType.RailgunLaserhit, new EffectLook { Color = Laser, Intensity = 8f, Range = 11f, Seconds = 0.3f, Follows = true, Priority = 2f } },
            { VfxType.ShieldEquipIndicator, new EffectLook { Color = ShieldTint, Intensity = 1.6f, Range = 6.5f, Seconds = 0.25f, Follows = true, HeightOffset = 1.6f, Priority = 1.2f } },
            { VfxType.RailgunSlowmotionIndicator, new EffectLook { Color = RailgunWarm, Intensity = 5.5f, Range = 6.5f, Seconds = 0.25f, Follows = true, TeamBlueRailgun = true, Priority = 1.4f } },
            { VfxType.VrStormLight, new EffectLook { Color = Storm, Intensity = 5f, Range = 7f, Seconds = 0.2f, Follows = true, Priority = 2.2f } },
            { VfxType.IceCloudSlowmotionIndicator, new EffectLook { Color = WarmPlayerTint, Intensity = 1.4f, Range = 5f, Seconds = 0.2f, Follows = true, HeightOffset = 0.9f, Priority = 0.9f } },
            { VfxType.ArcaneSlowmotionIndicator, new EffectLook { Color = WarmPlayerTint, Intensity = 2f, Range = 6.5f, Seconds = 0.2f, Follows = true, HeightOffset = 1.4f, Priority = 0.9f } }
        };

        /// <summary>
        /// Shared pool that receives every request; the final light count and choice rest with it.
        /// </summary>
        private readonly LightPool _pool;
        /// <summary>
        /// Optional; when null the headlights skip day dimming and burn at full strength.
        /// </summary>
        private readonly EnvironmentController _environment;
        /// <summary>
        /// Effects taken from the game's pool but not yet played, keyed by the particle system's
        /// GetInstanceID and holding the look picked for its type.
        /// </summary>
        private readonly Dictionary<int, EffectLook> _pending = new Dictionary<int, EffectLook>();
        /// <summary>
        /// Entries made by the hooks wait here until the next Update appends them to _active.
        /// </summary>
        private readonly List<Active> _incoming = new List<Active>();
        /// <summary>
        /// Timed lights being faded; Update walks it backwards so RemoveAt does not skip any entry.
        /// </summary>
        private readonly List<Active> _active = new List<Active>();
        /// <summary>
        /// The tracking lists hold game objects or small value structs; Unity objects that have
        /// been destroyed compare equal to null, which is how stale entries are found and removed.
        /// </summary>
        private readonly List<Fireball> _fireballs = new List<Fireball>();
        private readonly List<RailgunState> _railguns = new List<RailgunState>();
        private readonly List<RailgunTeamState> _railgunTeams = new List<RailgunTeamState>();
        private readonly List<SwitcherooProjectile> _switcheroos = new List<SwitcherooProjectile>();
        private readonly List<TetherState> _tethers = new List<TetherState>();
        private readonly List<CartState> _headlights = new List<CartState>();
        private readonly List<ThrusterState> _thrusters = new List<ThrusterState>();
        private readonly List<GeyserState> _geysers = new List<GeyserState>();
        /// <summary>
        /// Reflection handle for Geyser's private field "type"; AccessTools.Field yields null when
        /// the field is absent, and IsLavaGeyser then accepts only MetalGeyserVfx.
        /// </summary>
        private readonly static FieldInfo GeyserTypeField = AccessTools.Field(typeof(Geyser), "type");
        /// <summary>
        /// Cap on each tracking list; objects that arrive while a list is full are not tracked and
        /// get no light.
        /// </summary>
        private const int MaxTracked = 64;
        /// <summary>
        /// Carts within this many units of the camera get two beams instead of one;
        /// UpdateHeadlights compares squared distances against 60 × 60 = 3600.
        /// </summary>
        private const float DualBeamDistance = 60f;
        /// <summary>
        /// True only after Update has run and false again after Restore; the pooled-effect and mine
        /// hooks queue nothing while it is false.
        /// </summary>
        private bool _listening;
        /// <summary>
        /// The most recently constructed instance; the static patch classes reach the feature only
        /// through this field.
        /// </summary>
        private static EffectLights _instance;

        /// <summary>
        /// Registers itself as _instance, so hooks that fired before construction did nothing and
        /// every hook afterwards feeds this object.
        /// </summary>
        internal EffectLights(LightPool pool, EnvironmentController environment = null)
        {
            _pool = pool;
            _environment = environment;
            _instance = this;
        }

        public string Name { get { return "Effect lights"; } }

        /// <summary>
        /// Static so the hooks can be installed before any instance exists; until the constructor
        /// runs they see a null _instance and return.
        /// </summary>
        internal static void ApplyPatches(Harmony harmony, ManualLogSource log)
        {
            new PatchModule(typeof(PoolPatch), "Hook: Effects pooled").TryApply(harmony, log);
            new PatchModule(typeof(PlayedPatch), "Hook: Effects played").TryApply(harmony, log);
            new PatchModule(typeof(FireballPatch), "Hook: Fireballs").TryApply(harmony, log);
            new PatchModule(typeof(RailgunOverloadStartPatch), "Hook: Railgun overload start").TryApply(harmony, log);
            new PatchModule(typeof(RailgunOverloadProgressPatch), "Hook: Railgun overload progress").TryApply(harmony, log);
            new PatchModule(typeof(RailgunOverloadEndPatch), "Hook: Railgun overload end").TryApply(harmony, log);
            new PatchModule(typeof(RailgunSetTeamPatch), "Hook: Railgun team colour").TryApply(harmony, log);
            new PatchModule(typeof(SwitcherooPatch), "Hook: Switcheroo projectiles").TryApply(harmony, log);
            new PatchModule(typeof(SwitcherooTetherDataPatch), "Hook: Switcheroo tethers").TryApply(harmony, log);
            new PatchModule(typeof(SwitcherooTetherAnticipationPatch), "Hook: Switcheroo tether anticipation").TryApply(harmony, log);
            new PatchModule(typeof(GolfCartHeadlightsPatch), "Hook: Golf cart headlights").TryApply(harmony, log);
            new PatchModule(typeof(MineBlinkPatch), "Hook: Armed mine blinks").TryApply(harmony, log);
            new PatchModule(typeof(RocketDriverPatch), "Hook: Rocket driver thrusters").TryApply(harmony, log);
            new PatchModule(typeof(GeyserAnticipationPatch), "Hook: Lava geyser anticipation").TryApply(harmony, log);
            new PatchModule(typeof(GeyserEruptionPatch), "Hook: Lava geyser eruption").TryApply(harmony, log);
            new PatchModule(typeof(GeyserStopPatch), "Hook: Lava geyser stop").TryApply(harmony, log);
        }

        /// <summary>
        /// Settings.EffectLights is used as a strength multiplier for every request; at zero or
        /// below, or outside a hole, each call runs Restore instead, so queued lights are dropped
        /// and cart lamps come back.
        /// </summary>
        public void Apply()
        {
            float strength = Settings.EffectLights.Value;
            if (!GameEvents.InHole || strength <= 0f) { Restore(); return; }
            Update(_pool, strength);
        }

        /// <summary>
        /// Full reset for a new biome: Restore stops listening and drops timed lights, then
        /// ClearTracked shows any hidden cart lamps again and empties every tracking list.
        /// </summary>
        public void OnBiomeChanged()
        {
            Restore();
            ClearTracked();
        }

        /// <summary>
        /// Drops the timed lights and queued effects but keeps tracked objects that are still
        /// alive; _listening is left as it is, so hooks keep queueing.
        /// </summary>
        public void OnHoleChanged()
        {
            _pending.Clear();
            _incoming.Clear();
            _active.Clear();
            PruneTracked();
        }

        /// <summary>
        /// Scans from the end so RemoveAt keeps the index valid; a duplicate ends the scan early,
        /// leaving older destroyed entries for a later pass.
        /// </summary>
        private void TrackFireball(Fireball fireball)
        {
            for (int i = _fireballs.Count - 1; i >= 0; i--)
            {
                if (_fireballs[i] == fireball) return;
                if (_fireballs[i] == null) _fireballs.RemoveAt(i);
            }
            if (_fireballs.Count < MaxTracked) _fireballs.Add(fireball);
        }

        /// <summary>
        /// Records a railgun's team in both lists: a live overload entry is recoloured at once, and
        /// _railgunTeams keeps the team for an overload that is added later.
        /// </summary>
        private void SetRailgunTeam(RailgunEquipmentVfx vfx, bool isBlueTeam)
        {
            for (int i = _railguns.Count - 1; i >= 0; i--)
            {
                // This loop has no early return, so destroyed entries are pruned along the whole
                // list.
                if (_railguns[i].Vfx == vfx)
                {
                    // RailgunState is a struct, so the list holds a copy; the change must be
                    // written back into the list.
                    RailgunState s = _railguns[i];
                    s.IsBlueTeam = isBlueTeam;
                    _railguns[i] = s;
                }
                else if (_railguns[i].Vfx == null) _railguns.RemoveAt(i);
            }
            for (int i = _railgunTeams.Count - 1; i >= 0; i--)
            {
                if (_railgunTeams[i].Vfx == vfx)
                {
                    RailgunTeamState s = _railgunTeams[i];
                    s.IsBlueTeam = isBlueTeam;
                    _railgunTeams[i] = s;
                    return;
                }
                if (_railgunTeams[i].Vfx == null) _railgunTeams.RemoveAt(i);
            }
            // A railgun seen for the first time is remembered only while the team list has room
            // under MaxTracked.
            if (_railgunTeams.Count < MaxTracked)
                _railgunTeams.Add(new RailgunTeamState { Vfx = vfx, IsBlueTeam = isBlueTeam });
        }

        /// <summary>
        /// Returns the team set through SetTeam for this railgun, or false (the warm colours) when
        /// none was recorded; destroyed entries met during the scan are pruned.
        /// </summary>
        private bool KnownRailgunBlueTeam(RailgunEquipmentVfx vfx)
        {
            for (int i = _railgunTeams.Count - 1; i >= 0; i--)
            {
                if (_railgunTeams[i].Vfx == vfx) return _railgunTeams[i].IsBlueTeam;
                if (_railgunTeams[i].Vfx == null) _railgunTeams.RemoveAt(i);
            }
            return false;
        }

        /// <summary>
        /// Updates the progress of a tracked railgun, and its team only when updateTeam is set; if
        /// it is untracked and addIfMissing holds, it is added with the given team or, failing
        /// that, the one recorded in _railgunTeams.
        /// </summary>
        private void SetRailgunOverload(RailgunEquipmentVfx vfx, float progress, bool addIfMissing, bool isBlueTeam, bool updateTeam)
        {
            for (int i = _railguns.Count - 1; i >= 0; i--)
            {
                if (_railguns[i].Vfx == vfx)
                {
                    RailgunState s = _railguns[i];
                    s.Progress = progress;
                    if (updateTeam) s.IsBlueTeam = isBlueTeam;
                    _railguns[i] = s;
                    return;
                }
                if (_railguns[i].Vfx == null) _railguns.RemoveAt(i);
            }

            // The progress hook asks to add only above 0.01, so an overload that never passed
            // OnStartOverload still shows once it is clearly charging.
            if (addIfMissing && _railguns.Count < MaxTracked)
            {
                bool knownBlueTeam = updateTeam ? isBlueTeam : KnownRailgunBlueTeam(vfx);
                _railguns.Add(new RailgunState { Vfx = vfx, Progress = progress, IsBlueTeam = knownBlueTeam });
            }
        }

        /// <summary>
        /// Removes every entry for this railgun along with any destroyed ones, so a stale overload
        /// light cannot survive OnEndOverload.
        /// </summary>
        private void RemoveRailgunOverload(RailgunEquipmentVfx vfx)
        {
            for (int i = _railguns.Count - 1; i >= 0; i--)
            {
                if (_railguns[i].Vfx == vfx || _railguns[i].Vfx == null) _railguns.RemoveAt(i);
            }
        }

        /// <summary>
        /// Same duplicate check and pruning as TrackFireball; the projectile's live position is
        /// read each Update by UpdateSwitcheroos.
        /// </summary>
        private void TrackSwitcheroo(SwitcherooProjectile projectile)
        {
            for (int i = _switcheroos.Count - 1; i >= 0; i--)
            {
                if (_switcheroos[i] == projectile) return;
                if (_switcheroos[i] == null) _switcheroos.RemoveAt(i);
            }
            if (_switcheroos.Count < MaxTracked) _switcheroos.Add(projectile);
        }

        /// <summary>
        /// A tether already known is replaced whole, which also resets Anticipation to false; a new
        /// one is added only when both ends exist and the list has room.
        /// </summary>
        private void TrackTether(SwitcherooTetherVfx vfx, Transform user, Transform target, Vector3 userOffset, Vector3 targetOffset)
        {
            for (int i = _tethers.Count - 1; i >= 0; i--)
            {
                if (_tethers[i].Vfx == vfx)
                {
                    // Replacing the entry even with a null end is allowed; UpdateTethers drops it
                    // on its next pass.
                    _tethers[i] = new TetherState
                    {
                        Vfx = vfx,
                        User = user,
                        Target = target,
                        UserOffset = userOffset,
                        TargetOffset = targetOffset,
                        Anticipation = false
                    };
                    return;
                }
                if (_tethers[i].Vfx == null) _tethers.RemoveAt(i);
            }
            if (user != null && target != null && _tethers.Count < MaxTracked)
                _tethers.Add(new TetherState { Vfx = vfx, User = user, Target = target, UserOffset = userOffset, TargetOffset = targetOffset });
        }

        /// <summary>
        /// Only changes a tether already tracked; a call for an unknown tether does nothing.
        /// </summary>
        private void SetTetherAnticipation(SwitcherooTetherVfx vfx, bool shown)
        {
            for (int i = _tethers.Count - 1; i >= 0; i--)
            {
                if (_tethers[i].Vfx == vfx)
                {
                    TetherState s = _tethers[i];
                    s.Anticipation = shown;
                    _tethers[i] = s;
                    return;
                }
                if (_tethers[i].Vfx == null) _tethers.RemoveAt(i);
            }
        }

        /// <summary>
        /// Reacts to the game switching a cart's lamps: switching on a tracked cart does nothing,
        /// switching off shows its own lamps again and drops it, and a newly lit cart has its lamp
        /// parts collected and is added.
        /// </summary>
        private void SetCartHeadlights(GolfCartVfx cart, bool active)
        {
            for (int i = _headlights.Count - 1; i >= 0; i--)
            {
                if (_headlights[i].Cart == cart)
                {
                    if (!active)
                    {
                        CartState stopped = _headlights[i];
                        SetCartVanillaVisible(ref stopped, true);
                        _headlights.RemoveAt(i);
                    }
                    return;
                }
                if (_headlights[i].Cart == null) _headlights.RemoveAt(i);
            }
            if (!active || _headlights.Count >= MaxTracked) return;

            // Searches the container including inactive children, so lamp transforms are found
            // even under a disabled object.
            GameObject container = cart.HeadlightsContainer;
            MeshRenderer[] cones = container != null ? container.GetComponentsInChildren<MeshRenderer>(true) : null;
            Light[] stockLights = container != null ? container.GetComponentsInChildren<Light>(true) : null;
            Transform leftLamp = null, rightLamp = null;
            List<MeshRenderer> enabledCones = null;
            if (cones != null)
            {
                for (int i = 0; i < cones.Length; i++)
                {
                    MeshRenderer cone = cones[i];
                    if (cone == null) continue;
                    string name = cone.gameObject.name;
                    // Lamp mounts are picked by a case-insensitive "Left" or "Right" in the object
                    // name; when several match, the last one found wins, and none found means the
                    // fallback positions are used.
                    if (name.IndexOf("Left", StringComparison.OrdinalIgnoreCase) >= 0)
                        leftLamp = cone.transform;
                    else if (name.IndexOf("Right", StringComparison.OrdinalIgnoreCase) >= 0)
                        rightLamp = cone.transform;
                    // Track and restore only cones that were actually visible, so a beam
                    // that was hidden to begin with is never switched on.
                    if (!cone.enabled) continue;
                    // The list is created only when a visible cone exists, so a cart with none
                    // stores a null array and SetCartVanillaVisible skips it.
                    if (enabledCones == null) enabledCones = new List<MeshRenderer>(cones.Length);
                    enabledCones.Add(cone);
                }
            }
            // Only stock lights that are enabled now are kept, for the same reason as the cones:
            // restoring never switches on a light that was off.
            List<Light> enabledStockLights = null;
            if (stockLights != null)
            {
                for (int i = 0; i < stockLights.Length; i++)
                {
                    Light light = stockLights[i];
                    if (light == null || !light.enabled) continue;
                    if (enabledStockLights == null)
                        enabledStockLights = new List<Light>(stockLights.Length);
                    enabledStockLights.Add(light);
                }
            }

            // A new entry starts with VanillaHidden false; the cart's own parts are hidden only
            // when UpdateHeadlights first emits beams for it, so they stay visible if the pool
            // cannot render.
            _headlights.Add(new CartState
            {
                Cart = cart,
                ConeRenderers = enabledCones != null ? enabledCones.ToArray() : null,
                StockLights = enabledStockLights != null ? enabledStockLights.ToArray() : null,
                LeftLamp = leftLamp,
                RightLamp = rightLamp
            });
        }

        /// <summary>
        /// Hide the cart's own headlight cones and lights while the lamp is active, then
        /// restore only the components touched here when this light closes.
        /// </summary>
        private static void SetCartVanillaVisible(ref CartState state, bool visible)
        {
            // Showing is skipped unless this code hid the parts, so a restore never turns on parts
            // it never turned off; hiding always walks the arrays, which turns off any part the
            // game has enabled again.
            if (visible && !state.VanillaHidden) return;
            state.VanillaHidden = !visible;
            if (state.ConeRenderers != null)
            {
                for (int i = 0; i < state.ConeRenderers.Length; i++)
                {
                    MeshRenderer cone = state.ConeRenderers[i];
                    // The enabled flag is written only when it differs, so repeated calls every
                    // update leave unchanged parts untouched.
                    if (cone != null && cone.enabled != visible) cone.enabled = visible;
                }
            }
            if (state.StockLights != null)
            {
                for (int i = 0; i < state.StockLights.Length; i++)
                {
                    Light light = state.StockLights[i];
                    if (light != null && light.enabled != visible) light.enabled = visible;
                }
            }
        }

        /// <summary>
        /// Track rocket-driver thrusters while they push. A tiny amount of thrust is ignored
        /// so only clearly visible exhaust creates dynamic lights.
        /// </summary>
        private void SetThrusterPower(RocketDriverEquipmentVfx vfx, float interpolation)
        {
            // Thrust at or below 0.02, or any call outside a hole, counts as stopped; for example
            // 0.015 removes the entry while 0.3 keeps it with Power 0.3.
            bool thrusting = interpolation > 0.02f && GameEvents.InHole;
            for (int i = _thrusters.Count - 1; i >= 0; i--)
            {
                if (_thrusters[i].Vfx == vfx)
                {
                    if (!thrusting) _thrusters.RemoveAt(i);
                    else
                    {
                        ThrusterState s = _thrusters[i];
                        s.Power = interpolation;
                        _thrusters[i] = s;
                    }
                    return;
                }
                if (_thrusters[i].Vfx == null) _thrusters.RemoveAt(i);
            }

            // A stopped thruster that was never tracked is not added, so only pushing thrusters
            // occupy the list.
            if (thrusting && _thrusters.Count < MaxTracked)
                _thrusters.Add(new ThrusterState { Vfx = vfx, Power = interpolation });
        }

        /// <summary>
        /// Anticipation passes false and eruption true; a geyser already tracked only changes
        /// state, so the lava test runs once, when the geyser is first seen.
        /// </summary>
        private void SetGeyserState(GeyserVfx vfx, bool erupting)
        {
            for (int i = _geysers.Count - 1; i >= 0; i--)
            {
                if (_geysers[i].Vfx == vfx)
                {
                    GeyserState s = _geysers[i];
                    s.Erupting = erupting;
                    _geysers[i] = s;
                    return;
                }
                if (_geysers[i].Vfx == null) _geysers.RemoveAt(i);
            }

            // Non-lava geysers are never added, so every hook call for them repeats the lava test
            // and returns without a light.
            if (_geysers.Count < MaxTracked && IsLavaGeyser(vfx))
                _geysers.Add(new GeyserState { Vfx = vfx, Erupting = erupting });
        }

        private void RemoveGeyser(GeyserVfx vfx)
        {
            for (int i = _geysers.Count - 1; i >= 0; i--)
            {
                if (_geysers[i].Vfx == vfx || _geysers[i].Vfx == null) _geysers.RemoveAt(i);
            }
        }

        /// <summary>
        /// A MetalGeyserVfx always counts as lava; any other GeyserVfx needs a Geyser on itself or
        /// a parent whose private type field holds GeyserType.Lava, which reflection reads as a
        /// boxed enum.
        /// </summary>
        private static bool IsLavaGeyser(GeyserVfx vfx)
        {
            if (vfx is MetalGeyserVfx) return true;
            if (GeyserTypeField == null) return false;
            Geyser geyser = vfx.GetComponentInParent<Geyser>();
            return geyser != null && (GeyserType)GeyserTypeField.GetValue(geyser) == GeyserType.Lava;
        }

        /// <summary>
        /// Scales an HDR colour so its largest channel is 1 and forces alpha to 1; for example (2,
        /// 0.5, 0.25) becomes (1, 0.25, 0.125), colours already within range keep their channels,
        /// and a maximum below 0.01 returns the fallback.
        /// </summary>
        private static Color NormalizeHdr(Color color, Color fallback)
        {
            float maximum = Mathf.Max(color.r, Mathf.Max(color.g, color.b));
            if (maximum < 0.01f) return fallback;
            if (maximum > 1f)
                return new Color(color.r / maximum, color.g / maximum, color.b / maximum, 1f);
            return new Color(color.r, color.g, color.b, 1f);
        }

        /// <summary>
        /// Marks the feature as listening, animates the timed lights, then emits every tracked
        /// object; all intensities are multiplied by strength, the Settings.EffectLights value
        /// passed in by Apply.
        /// </summary>
        private void Update(LightPool pool, float strength)
        {
            _listening = true;
            // Moving the queue in here is what starts a light: hooks only append to _incoming, and
            // their entries first shine on the following Update.
            if (_incoming.Count > 0) { _active.AddRange(_incoming); _incoming.Clear(); }
            if (_active.Count > 0)
            {
                // With flashes off (or, for VR-soft looks, in VR or with camera flashes off)
                // the light is halved, eases in and fades over a longer time.
                bool suppressed = GameFlashes.ExplosionFlashesOff, cameraFlashesOff = GameFlashes.CameraFlashesOff;
                // Read once per call so the VR and flash settings are the same for every entry in
                // this pass.
                bool vrRuntime = Vr.IsRunning;
                float now = Time.time;
                for (int i = _active.Count - 1; i >= 0; i--)
                {
                    Active a = _active[i];
                    // An entry whose Start lies after the current time is held without a request
                    // until that time is reached.
                    if (now < a.Start) continue;
                    Vector3 position = a.Position;
                    float current;
                    // Followers live as long as their effect plays and then fade over
                    // Look.Seconds; other looks run a fixed timeline from Start.
                    if (a.Look.Follows)
                    {
                        if (a.Stopped < 0f)
                        {
                            // A follower counts as playing only while its particle component is
                            // active and enabled and IsPlaying holds; a destroyed effect compares
                            // equal to null and fails this.
                            bool actuallyPlaying = a.Effect != null && a.Effect.isActiveAndEnabled
                                && a.Effect.IsPlaying;
                            if (actuallyPlaying)
                            {
                                a.HasPlayed = true;
                                // Keep the light on the effect while it plays.
                                if (a.Follow != null) position = a.Position = a.Follow.position;
                            }
                            else if (!a.HasPlayed)
                            {
                                // Keep the short startup window, but never let a follower
                                // that never plays hold a dynamic light.
                                if (a.Effect != null && now - a.Start <= 0.1f)
                                    continue;
                                _active.RemoveAt(i);
                                continue;
                            }
                            else
                            {
                                // The first update after a played follower stops starts its fade;
                                // later updates keep this time, since the Stopped < 0 branch no
                                // longer runs.
                                a.Stopped = now;
                            }
                        }
                        // Fades in over 0.05 s; after a stop it scales down linearly over
                        // Look.Seconds, e.g. Seconds 0.25 and 0.1 s after the stop gives 1 × (1 −
                        // 0.4) = 0.6.
                        current = Mathf.Clamp01((now - a.Start) / 0.05f);
                        if (a.Stopped >= 0f) current *= 1f - (now - a.Stopped) / a.Look.Seconds;
                        // Ends a finished fade, and caps any follower at 30 s after Start even if
                        // its effect keeps playing.
                        if ((a.Stopped >= 0f && current <= 0f) || now - a.Start > 30f)
                        {
                            _active.RemoveAt(i);
                            continue;
                        }
                        if (current <= 0f) continue;
                    }
                    else
                    {
                        // Softening applies to every look when flashes are off, and to VrSoft
                        // looks also in VR or with camera flashes off; it stretches the lifetime
                        // by 1.5.
                        float age = now - a.Start;
                        bool softened = suppressed || a.Look.VrSoft && (vrRuntime || cameraFlashesOff);
                        float limit = softened ? a.Look.Seconds * 1.5f : a.Look.Seconds;
                        if (age >= limit) { _active.RemoveAt(i); continue; }
                        float fade = 1f - age / limit;
                        // Normal: a 0.03 s rise times fade², e.g. BulletHit (0.12 s) at 0.03 s
                        // gives 1 × 0.75² ≈ 0.56. Softened: half strength with a 0.1 s SmoothStep
                        // rise over 0.18 s, e.g. at 0.05 s 0.5 × 0.5 × 0.72² ≈ 0.13.
                        current = softened
                            ? 0.5f * Mathf.SmoothStep(0f, 1f, age / 0.1f) * fade * fade
                            : Mathf.Clamp01(age / 0.03f) * fade * fade;
                    }
                    // Each active entry sends one request per Update; the requested intensity is
                    // the entry's peak scaled by strength and the current fade factor.
                    pool.Request(new LightRequest
                    {
                        Position = position + Vector3.up * a.Look.HeightOffset,
                        Color = a.Color,
                        Intensity = a.Intensity * strength * current,
                        Range = a.Range,
                        Shadows = a.Look.Shadows,
                        Priority = a.Look.Priority
                    });
                }
            }

            // Tracked objects are emitted after the timed lights on every Update, each list
            // pruning its own stale entries as it goes.
            UpdateFireballs(pool, strength);
            UpdateRailguns(pool, strength);
            UpdateSwitcheroos(pool, strength);
            UpdateTethers(pool, strength);
            UpdateHeadlights(pool, strength);
            UpdateThrusters(pool, strength);
            UpdateGeysers(pool, strength);
        }

        /// <summary>
        /// Each live fireball sends one request per Update; inactive or destroyed ones are removed
        /// from tracking.
        /// </summary>
        private void UpdateFireballs(LightPool pool, float strength)
        {
            if (_fireballs.Count == 0) return;
            // With flashes off or in VR the flicker is dropped and the light stays steady.
            bool suppressed = GameFlashes.ExplosionFlashesOff || Vr.IsRunning;
            float now = Time.time;
            for (int i = _fireballs.Count - 1; i >= 0; i--)
            {
                Fireball fireball = _fireballs[i];
                if (fireball == null || !fireball.isActiveAndEnabled)
                {
                    _fireballs.RemoveAt(i);
                    continue;
                }

                // Fireballs with NetworkisInitialized set get the large shadowed light (36
                // intensity, 26 range, priority 2.4); others get a small shadowless one (12, 12,
                // 1.5).
                bool local = fireball.NetworkisInitialized;
                // A shooter whose effective team is Blue gives a blue fireball light; a missing
                // shooter keeps the orange colour.
                bool blue = fireball.Networkshooter != null
                    && fireball.Networkshooter.GetEffectiveTeam() == Team.Blue;
                // The flicker stays between 0.84 and 1.0, since the sine-cosine product lies in
                // −1..1; the i × 1.7 phase keeps neighbouring fireballs out of step.
                float flicker = suppressed
                    ? 1f
                    : 0.92f + 0.08f * Mathf.Sin(now * 23f + i * 1.7f)
                        * Mathf.Cos(now * 13f);
                pool.Request(new LightRequest
                {
                    Position = fireball.transform.position,
                    Color = blue ? FireballBlue : FireballTravel,
                    Intensity = (local ? 36f : 12f) * flicker * strength,
                    Range = local ? 26f : 12f,
                    Shadows = local,
                    Priority = local ? 2.4f : 1.5f
                });
            }
        }

        /// <summary>
        /// Each overload sends one light that warms up as it charges; inactive or destroyed
        /// railguns are removed here.
        /// </summary>
        private void UpdateRailguns(LightPool pool, float strength)
        {
            for (int i = _railguns.Count - 1; i >= 0; i--)
            {
                RailgunState state = _railguns[i];
                RailgunEquipmentVfx vfx = state.Vfx;
                if (vfx == null || !vfx.isActiveAndEnabled)
                {
                    _railguns.RemoveAt(i);
                    continue;
                }

                // Progress is clamped to 0..1 for the lerps; 0.5 gives intensity 7.5 × strength,
                // range 7.5 and a colour halfway between the cold and hot pair.
                float progress = Mathf.Clamp01(state.Progress);
                // Uses the VisualCenter transform when it exists, otherwise the effect's own
                // transform.
                Transform source = vfx.VisualCenter != null ? vfx.VisualCenter : vfx.transform;
                Color cold = state.IsBlueTeam ? RailgunBlue : RailgunWarm;
                Color hot = state.IsBlueTeam ? RailgunBlueHot : RailgunHot;
                pool.Request(new LightRequest
                {
                    Position = source.position,
                    Color = Color.Lerp(cold, hot, progress),
                    Intensity = Mathf.Lerp(3f, 12f, progress) * strength,
                    Range = Mathf.Lerp(5f, 10f, progress),
                    Priority = 2f
                });
            }
        }

        /// <summary>
        /// Each live projectile sends one steady arcane light at its current position; inactive or
        /// destroyed ones are removed.
        /// </summary>
        private void UpdateSwitcheroos(LightPool pool, float strength)
        {
            for (int i = _switcheroos.Count - 1; i >= 0; i--)
            {
                SwitcherooProjectile projectile = _switcheroos[i];
                if (projectile == null || !projectile.isActiveAndEnabled)
                {
                    _switcheroos.RemoveAt(i);
                    continue;
                }
                pool.Request(new LightRequest
                {
                    Position = projectile.transform.position,
                    Color = Arcane,
                    Intensity = 4.5f * strength,
                    Range = 6.5f,
                    Priority = 1.3f
                });
            }
        }

        /// <summary>
        /// A tether sends two requests, one at each end, with the stored offsets turned into world
        /// points through each end's transform; anticipation raises intensity from 3.5 to 6 and
        /// priority from 1.2 to 1.6.
        /// </summary>
        private void UpdateTethers(LightPool pool, float strength)
        {
            for (int i = _tethers.Count - 1; i >= 0; i--)
            {
                TetherState tether = _tethers[i];
                if (tether.Vfx == null || !tether.Vfx.isActiveAndEnabled ||
                    tether.User == null || tether.Target == null)
                {
                    _tethers.RemoveAt(i);
                    continue;
                }
                float intensity = (tether.Anticipation ? 6f : 3.5f) * strength;
                float priority = tether.Anticipation ? 1.6f : 1.2f;
                pool.Request(new LightRequest
                {
                    Position = tether.User.TransformPoint(tether.UserOffset),
                    Color = Arcane,
                    Intensity = intensity,
                    Range = 5.5f,
                    Priority = priority
                });
                pool.Request(new LightRequest
                {
                    Position = tether.Target.TransformPoint(tether.TargetOffset),
                    Color = Arcane,
                    Intensity = intensity,
                    Range = 5.5f,
                    Priority = priority
                });
            }
        }

        /// <summary>
        /// Thrusters keep the last power from SetThrusterPower, clamped to 0..1; power 0.5 gives
        /// intensity 1.35 × strength and range 5.5.
        /// </summary>
        private void UpdateThrusters(LightPool pool, float strength)
        {
            for (int i = _thrusters.Count - 1; i >= 0; i--)
            {
                ThrusterState t = _thrusters[i];
                if (t.Vfx == null || !t.Vfx.isActiveAndEnabled)
                {
                    _thrusters.RemoveAt(i);
                    continue;
                }

                // Add a modest warm spill onto the driver. The plume itself stays the
                // visible source; this light only describes nearby surfaces.
                float power = Mathf.Clamp01(t.Power);
                // Lifted 0.9 units above the effect's transform.
                pool.Request(new LightRequest
                {
                    Position = t.Vfx.transform.position + Vector3.up * 0.9f,
                    Color = WarmPlayerTint,
                    Intensity = Mathf.Lerp(0.8f, 1.9f, power) * strength,
                    Range = Mathf.Lerp(4.5f, 6.5f, power),
                    Priority = 1.1f
                });
            }
        }

        /// <summary>
        /// An erupting geyser sends a brighter, higher and wider light (7, lifted 1.5, range 9)
        /// than one in anticipation (2.5, 0.8, 5).
        /// </summary>
        private void UpdateGeysers(LightPool pool, float strength)
        {
            for (int i = _geysers.Count - 1; i >= 0; i--)
            {
                GeyserState geyser = _geysers[i];
                if (geyser.Vfx == null || !geyser.Vfx.isActiveAndEnabled)
                {
                    _geysers.RemoveAt(i);
                    continue;
                }

                pool.Request(new LightRequest
                {
                    Position = geyser.Vfx.transform.position
                        + Vector3.up * (geyser.Erupting ? 1.5f : 0.8f),
                    Color = Lava,
                    Intensity = (geyser.Erupting ? 7f : 2.5f) * strength,
                    Range = geyser.Erupting ? 9f : 5f,
                    Priority = 1.2f
                });
            }
        }

        /// <summary>
        /// Replaces each lit cart's own cones and stock lights with pool spot lights every Update,
        /// and gives them back whenever the pool cannot render or the cart stops qualifying.
        /// </summary>
        private void UpdateHeadlights(LightPool pool, float strength)
        {
            if (_headlights.Count == 0) return;
            // The entries stay tracked here, so the cart parts are hidden again as soon as the
            // pool can render once more.
            if (!pool.CanRender)
            {
                // Without pool lights the carts get their own lamps back.
                RestoreCartHeadlights();
                return;
            }
            // Beams are dimmed in bright surroundings and reach full strength in the dark.
            float dayDim = _environment != null ? Mathf.Lerp(0.2f, 1f, Mathf.InverseLerp(0f, 0.45f, _environment.Darkness)) : 1f;
            // The cart in the local player's active seat, if any; it always gets two shadowed
            // beams.
            GolfCartVfx local = null;
            PlayerInfo info = GameManager.LocalPlayerInfo;
            if (info != null && info.ActiveGolfCartSeat.IsValid()) local = info.ActiveGolfCartSeat.golfCart.Vfx;
            Camera cam = GameManager.Camera;
            Vector3 camPos = cam != null ? cam.transform.position : Vector3.zero;
            float sqrDualBeamDistance = DualBeamDistance * DualBeamDistance;
            // Without a camera every cart gets two beams, since there is no distance to test.
            bool hasCamera = cam != null;
            for (int i = _headlights.Count - 1; i >= 0; i--)
            {
                CartState state = _headlights[i];
                GolfCartVfx vfx = state.Cart;
                // A cart destroyed, inactive, without a container or with its lamps off gets its
                // own parts shown again and leaves tracking.
                if (vfx == null || !vfx.isActiveAndEnabled || vfx.HeadlightsContainer == null || !vfx.HeadlightsAreOn)
                {
                    SetCartVanillaVisible(ref state, true);
                    _headlights.RemoveAt(i); continue;
                }
                // The spot lights stand in for the cart's own cones and lights. The own cart and
                // carts near the camera get two beams (shadowed only for the own cart); others get one.
                SetCartVanillaVisible(ref state, false);
                // CartState is a struct; writing the copy back keeps VanillaHidden true for the
                // later restore.
                _headlights[i] = state;

                Transform tr = vfx.transform;
                // A rotation facing the cart's forward with its up, so the beam tilts below follow
                // the cart's roll and pitch.
                Quaternion cartRot = Quaternion.LookRotation(tr.forward, tr.up);
                bool isLocal = vfx == local;
                // For example a cart 50 units away has a squared distance of 2500, within 3600,
                // and gets two beams; one 70 units away (4900) gets one.
                bool dual = isLocal || !hasCamera ||
                    (tr.position - camPos).sqrMagnitude <= sqrDualBeamDistance;
                if (dual)
                {
                    // Pull the projector a little ahead of the lamp so light is
                    // created in the empty space after the glass instead of inside its mesh.
                    Vector3 lampOffset = tr.forward * 0.15f;
                    // Lamp positions come from the named cone transforms when found, otherwise
                    // from the cart-local fallbacks.
                    Vector3 left = (state.LeftLamp != null ? state.LeftLamp.position : tr.TransformPoint(LeftLampFallback))
                        + lampOffset;
                    Vector3 right = (state.RightLamp != null ? state.RightLamp.position : tr.TransformPoint(RightLampFallback))
                        + lampOffset;
                    // With dayDim 0.6 and strength 1 each beam gets 57; the two beams differ only
                    // in position, yaw and a slightly lower right-beam priority for other carts.
                    float intensity = 95f * dayDim * strength;
                    pool.Request(new LightRequest { Position = left, Color = Headlight, Intensity = intensity, Range = 48f,
                        SpotAngle = 56f, HasRotation = true, Rotation = cartRot * HeadlightLeftRot, Shadows = isLocal, Priority = isLocal ? 1.8f : 1.4f });
                    pool.Request(new LightRequest { Position = right, Color = Headlight, Intensity = intensity, Range = 48f,
                        SpotAngle = 56f, HasRotation = true, Rotation = cartRot * HeadlightRightRot, Shadows = isLocal, Priority = isLocal ? 1.8f : 1.35f });
                }
                else
                {
                    // A distant cart sends one brighter, wider, shadowless beam (135, 62 degrees)
                    // from the middle of its front, so it needs one pool light instead of two.
                    pool.Request(new LightRequest { Position = tr.TransformPoint(CenterLampLocal), Color = Headlight,
                        Intensity = 135f * dayDim * strength, Range = 44f, SpotAngle = 62f, HasRotation = true,
                        Rotation = cartRot * HeadlightCenterRot, Shadows = false, Priority = 1.3f });
                }
            }
        }
        /// <summary>
        /// Shows the cart parts again but keeps the entries, so lighting can resume later; only
        /// entries whose cart is destroyed are dropped.
        /// </summary>
        private void RestoreCartHeadlights()
        {
            for (int i = _headlights.Count - 1; i >= 0; i--)
            {
                CartState state = _headlights[i];
                if (state.Cart == null) { _headlights.RemoveAt(i); continue; }
                SetCartVanillaVisible(ref state, true);
                _headlights[i] = state;
            }
        }

        /// <summary>
        /// Carts are restored before the lists are emptied, since a cart dropped while hidden would
        /// keep its own lamps off.
        /// </summary>
        private void ClearTracked()
        {
            RestoreCartHeadlights();
            _fireballs.Clear();
            _railguns.Clear();
            _railgunTeams.Clear();
            _switcheroos.Clear();
            _tethers.Clear();
            _headlights.Clear();
            _thrusters.Clear();
            _geysers.Clear();
        }

        /// <summary>
        /// Removes entries for destroyed or inactive objects in every list; the team list only
        /// checks for null so a railgun's team survives while it is inactive, and carts leaving
        /// tracking get their parts shown again.
        /// </summary>
        private void PruneTracked()
        {
            for (int i = _fireballs.Count - 1; i >= 0; i--)
                if (_fireballs[i] == null || !_fireballs[i].isActiveAndEnabled) _fireballs.RemoveAt(i);
            for (int i = _railguns.Count - 1; i >= 0; i--)
                if (_railguns[i].Vfx == null || !_railguns[i].Vfx.isActiveAndEnabled) _railguns.RemoveAt(i);
            for (int i = _railgunTeams.Count - 1; i >= 0; i--)
                if (_railgunTeams[i].Vfx == null) _railgunTeams.RemoveAt(i);
            for (int i = _switcheroos.Count - 1; i >= 0; i--)
                if (_switcheroos[i] == null || !_switcheroos[i].isActiveAndEnabled) _switcheroos.RemoveAt(i);
            for (int i = _tethers.Count - 1; i >= 0; i--)
                if (_tethers[i].Vfx == null || !_tethers[i].Vfx.isActiveAndEnabled) _tethers.RemoveAt(i);
            for (int i = _headlights.Count - 1; i >= 0; i--)
            {
                CartState state = _headlights[i];
                if (state.Cart == null || !state.Cart.isActiveAndEnabled ||
                    state.Cart.HeadlightsContainer == null || !state.Cart.HeadlightsAreOn)
                {
                    SetCartVanillaVisible(ref state, true);
                    _headlights.RemoveAt(i);
                }
            }
            for (int i = _thrusters.Count - 1; i >= 0; i--)
                if (_thrusters[i].Vfx == null || !_thrusters[i].Vfx.isActiveAndEnabled) _thrusters.RemoveAt(i);
            for (int i = _geysers.Count - 1; i >= 0; i--)
                if (_geysers[i].Vfx == null || !_geysers[i].Vfx.isActiveAndEnabled) _geysers.RemoveAt(i);
        }

        /// <summary>
        /// Leaves the tracking lists intact: the hooks that feed them do not check _listening, and
        /// their objects light again on the next Update.
        /// </summary>
        public void Restore()
        {
            // Stop listening so no hook queues a light while the feature is off.
            _listening = false;
            _pending.Clear();
            _incoming.Clear();
            _active.Clear();
            RestoreCartHeadlights();
        }

        // Patches are nested and applied one by one through ApplyPatches, so one broken target
        // doesn't stop the rest. The postfixes run for every effect played and must stay allocation-light.
        [HarmonyPatch(typeof(VfxPersistentData), "TryGetPooledVfxInternal")]
        internal static class PoolPatch
        {
            /// <summary>
            /// Each hook checks Guard.Broken first and hands any exception to Guard.Fail, so an
            /// error never reaches the game's own method.
            /// </summary>
            private static readonly PatchGuard Guard = new PatchGuard("Effect lights pool hook");

            /// <summary>
            /// Harmony fills parameters by name: vfxType and particleSystem are the original
            /// arguments, and __result is the original method's return value.
            /// </summary>
            private static void Postfix(VfxType vfxType, ref PoolableParticleSystem particleSystem, bool __result)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    // Needs a live feature that is listening, a successful pool take and a
                    // particle system to key on.
                    if (lights == null || !lights._listening || !__result || particleSystem == null) return;
                    EffectLook look;
                    if (!Looks.TryGetValue(vfxType, out look)) return;

                    // Only the pool request carries the effect type, so candidates are queued
                    // here and turned into lights when they are played.
                    if (lights._pending.Count > 512) lights._pending.Clear();
                    // A reused particle system keeps the same instance ID, so a new take
                    // overwrites the previous look for it.
                    lights._pending[particleSystem.GetInstanceID()] = look;
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Targets the Play overload that takes one bool.
        /// </summary>
        [HarmonyPatch(typeof(PoolableParticleSystem), "Play", new Type[] { typeof(bool) })]
        internal static class PlayedPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Effect lights hook");

            private static void Postfix(PoolableParticleSystem __instance)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights == null || !lights._listening || __instance == null) return;
                    int id = __instance.GetInstanceID();
                    EffectLook look;
                    // Only effects recorded by PoolPatch are lit, and the ID is removed so a later
                    // replay needs a fresh pool take.
                    if (!lights._pending.TryGetValue(id, out look)) return;
                    lights._pending.Remove(id);

                    Color color = look.Color;
                    // Only looks flagged TeamBlueRailgun check the owning PlayerInfo on the effect
                    // or its parents; any other team, or no owner, keeps the warm colour.
                    if (look.TeamBlueRailgun)
                    {
                        // Blue-team owners get the cold railgun colour.
                        PlayerInfo owner = __instance.GetComponentInParent<PlayerInfo>();
                        if (owner != null && owner.GetEffectiveTeam() == Team.Blue) color = RailgunBlue;
                    }

                    // Followers keep their transform and effect for tracking and playback checks;
                    // other looks keep a fixed world position taken when they played.
                    lights._incoming.Add(new Active
                    {
                        Look = look,
                        Color = color,
                        Intensity = look.Intensity,
                        Range = look.Range,
                        Position = __instance.transform.position,
                        Follow = look.Follows ? __instance.transform : null,
                        Effect = look.Follows ? __instance : null,
                        Start = Time.time
                    });
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Tracking starts when a fireball wakes inside a hole; UpdateFireballs removes it once it
        /// is inactive or destroyed.
        /// </summary>
        [HarmonyPatch(typeof(Fireball), "Awake")]
        internal static class FireballPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Fireball light hook");

            private static void Postfix(Fireball __instance)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights == null || __instance == null || !GameEvents.InHole) return;
                    lights.TrackFireball(__instance);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Starting an overload adds the railgun at progress 0 and always sets its team from the
        /// team argument.
        /// </summary>
        [HarmonyPatch(typeof(RailgunEquipmentVfx), "OnStartOverload")]
        internal static class RailgunOverloadStartPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Railgun overload start hook");

            private static void Postfix(RailgunEquipmentVfx __instance, Team team)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights == null || __instance == null || !GameEvents.InHole) return;
                    lights.SetRailgunOverload(__instance, 0f, true, team == Team.Blue, true);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Progress updates keep the stored team; above 0.01 they can also add a railgun that was
        /// not yet tracked.
        /// </summary>
        [HarmonyPatch(typeof(RailgunEquipmentVfx), "SetOverloadProgress")]
        internal static class RailgunOverloadProgressPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Railgun overload progress hook");

            private static void Postfix(RailgunEquipmentVfx __instance, float progress)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights == null || __instance == null || !GameEvents.InHole) return;
                    lights.SetRailgunOverload(__instance, progress, progress > 0.01f, false, false);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Has no hole check, so an overload ending outside a hole still removes its entry.
        /// </summary>
        [HarmonyPatch(typeof(RailgunEquipmentVfx), "OnEndOverload")]
        internal static class RailgunOverloadEndPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Railgun overload end hook");

            private static void Postfix(RailgunEquipmentVfx __instance)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights == null || __instance == null) return;
                    lights.RemoveRailgunOverload(__instance);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Records the team even outside a hole, so the colour is known before any overload starts.
        /// </summary>
        [HarmonyPatch(typeof(RailgunEquipmentVfx), "SetTeam")]
        internal static class RailgunSetTeamPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Railgun team colour hook");

            private static void Postfix(RailgunEquipmentVfx __instance, Team team)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights == null || __instance == null) return;
                    lights.SetRailgunTeam(__instance, team == Team.Blue);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Projectiles woken inside a hole are tracked until they become inactive or destroyed.
        /// </summary>
        [HarmonyPatch(typeof(SwitcherooProjectile), "Awake")]
        internal static class SwitcherooPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Switcheroo projectile light hook");

            private static void Postfix(SwitcherooProjectile __instance)
            {
                if (Guard.Broken) return;
                try { if (_instance != null && __instance != null && GameEvents.InHole) _instance.TrackSwitcheroo(__instance); }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// The user and target transforms and offsets become the two light positions in
        /// UpdateTethers.
        /// </summary>
        [HarmonyPatch(typeof(SwitcherooTetherVfx), "SetData")]
        internal static class SwitcherooTetherDataPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Switcheroo tether light hook");

            private static void Postfix(SwitcherooTetherVfx __instance, Transform user, Transform target, Vector3 userOffset, Vector3 targetOffset)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights != null && __instance != null && GameEvents.InHole)
                        lights.TrackTether(__instance, user, target, userOffset, targetOffset);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Has no hole check; it only changes tethers that are already tracked.
        /// </summary>
        [HarmonyPatch(typeof(SwitcherooTetherVfx), "SetAnticipationShown")]
        internal static class SwitcherooTetherAnticipationPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Switcheroo tether anticipation hook");

            private static void Postfix(SwitcherooTetherVfx __instance, bool shown)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights != null && __instance != null) lights.SetTetherAnticipation(__instance, shown);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Held by value in _headlights; every change to VanillaHidden must be written back into
        /// the list.
        /// </summary>
        private struct CartState
        {
            internal GolfCartVfx Cart;
            // Cart-owned lens cones and Light components that were enabled when the lamp came on.
            internal MeshRenderer[] ConeRenderers;
            internal Light[] StockLights;
            // Lamp mounts found by name; fallback positions are used when they are missing.
            internal Transform LeftLamp, RightLamp;
            /// <summary>
            /// True while this code has the cart's own parts switched off; the restore path shows
            /// them only when it is true.
            /// </summary>
            internal bool VanillaHidden;
        }

        /// <summary>
        /// Erupting picks the bright light; false means anticipation.
        /// </summary>
        private struct GeyserState { internal GeyserVfx Vfx; internal bool Erupting; }

        /// <summary>
        /// Progress is the last overload progress received, clamped only when it is used.
        /// </summary>
        private struct RailgunState
        {
            internal RailgunEquipmentVfx Vfx;
            internal float Progress;
            internal bool IsBlueTeam;
        }

        /// <summary>
        /// Team per railgun, kept apart from overload state so it outlasts OnEndOverload.
        /// </summary>
        private struct RailgunTeamState
        {
            internal RailgunEquipmentVfx Vfx;
            internal bool IsBlueTeam;
        }

        /// <summary>
        /// Offsets are local to User and Target; Anticipation picks the stronger, higher-priority
        /// light.
        /// </summary>
        private struct TetherState
        {
            internal SwitcherooTetherVfx Vfx;
            internal Transform User;
            internal Transform Target;
            internal Vector3 UserOffset;
            internal Vector3 TargetOffset;
            internal bool Anticipation;
        }
        /// <summary>
        /// Power is the last thrust interpolation above the 0.02 threshold.
        /// </summary>
        private struct ThrusterState { internal RocketDriverEquipmentVfx Vfx; internal float Power; }

        /// <summary>
        /// Has no hole or listening check, so lamps switched off anywhere are always shown again.
        /// </summary>
        [HarmonyPatch(typeof(GolfCartVfx), "SetHeadlightsOn")]
        internal static class GolfCartHeadlightsPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Golf cart headlights hook");

            private static void Postfix(GolfCartVfx __instance, bool active)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights == null || __instance == null) return;
                    lights.SetCartHeadlights(__instance, active);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Adds a short light in the mine's lit colour each time an armed mine blinks.
        /// </summary>
        [HarmonyPatch(typeof(MineVfx), "PlayArmedBlink")]
        internal static class MineBlinkPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Armed mine blink hook");

            /// <summary>
            /// ___litColor is Harmony's access to the mine's private litColor field; blinks that
            /// only play a sound get no light.
            /// </summary>
            private static void Postfix(MineVfx __instance, bool soundOnly,
                float normalizedSoundPitch, Color ___litColor)
            {
                if (Guard.Broken || soundOnly) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights == null || !lights._listening || __instance == null) return;
                    // Pitch is clamped to 0..1 and scales intensity from 2.5 to 4 and range from
                    // 2.8 to 4; for example 0.5 gives 3.25 and 3.4.
                    float pitch = Mathf.Clamp01(normalizedSoundPitch);
                    lights._incoming.Add(new Active
                    {
                        Look = MineBlinkLook,
                        Color = NormalizeHdr(___litColor, MineBlinkFallback),
                        Intensity = Mathf.Lerp(2.5f, 4f, pitch),
                        Range = Mathf.Lerp(2.8f, 4f, pitch),
                        Position = __instance.transform.position,
                        Start = Time.time
                    });
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Every thrust change is forwarded, including drops to zero, which remove the thruster
        /// from tracking.
        /// </summary>
        [HarmonyPatch(typeof(RocketDriverEquipmentVfx), "SetThrusterPower")]
        internal static class RocketDriverPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Rocket driver thruster hook");

            private static void Postfix(RocketDriverEquipmentVfx __instance, float interpolation)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights == null || __instance == null) return;
                    lights.SetThrusterPower(__instance, interpolation);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Anticipation starts tracking a lava geyser with its dim light, or dims one already
        /// erupting.
        /// </summary>
        [HarmonyPatch(typeof(GeyserVfx), "PlayAnticipation")]
        internal static class GeyserAnticipationPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Lava geyser anticipation hook");

            private static void Postfix(GeyserVfx __instance)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights == null || __instance == null || !GameEvents.InHole) return;
                    lights.SetGeyserState(__instance, false);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Eruption switches a tracked geyser to its bright light, or adds a lava geyser straight
        /// into that state.
        /// </summary>
        [HarmonyPatch(typeof(GeyserVfx), "PlayEruption")]
        internal static class GeyserEruptionPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Lava geyser eruption hook");

            private static void Postfix(GeyserVfx __instance)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights == null || __instance == null || !GameEvents.InHole) return;
                    lights.SetGeyserState(__instance, true);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }

        /// <summary>
        /// Has no hole check, so a stopping geyser always leaves tracking and loses its light.
        /// </summary>
        [HarmonyPatch(typeof(GeyserVfx), "StopEruption")]
        internal static class GeyserStopPatch
        {
            private static readonly PatchGuard Guard = new PatchGuard("Lava geyser stop hook");

            private static void Postfix(GeyserVfx __instance)
            {
                if (Guard.Broken) return;
                try
                {
                    EffectLights lights = _instance;
                    if (lights == null || __instance == null) return;
                    lights.RemoveGeyser(__instance);
                }
                catch (Exception ex) { Guard.Fail(ex); }
            }
        }
    }
}
