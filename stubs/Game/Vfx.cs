// Stand-in for the game's visual-effect classes (VfxType, VfxManager, the effect pool and the equipment/world effects): plain state only, no rendering.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>Every kind of pooled effect the code names.</summary>
public enum VfxType
{
    None,
    AncientPickupBlue,
    AncientPickupRed,
    ArcaneCatapultImpact,
    ArcaneExplosion,
    ArcaneSlowmotionIndicator,
    ArcaneSwordImpact,
    BoxRareVfx,
    BoxStaplerVfx,
    BreakableWallExplosion,
    BulletHit,
    BulletHitMetal,
    DiscBounce,
    FireDecayLarge,
    FireEruptStatic,
    FireRing,
    FireRingSmall,
    FlameEmitterAttach,
    FlameProjectileTrail,
    FlameSmall,
    FlameSmallCollectible,
    FlameSmallEquip,
    FlameVariation2,
    FreezeAnticipation,
    FreezeFalling,
    FreezeHit,
    FreezeLand,
    GeyserRocksAttach,
    GoldBoxBreak,
    HomingMissileHit,
    IceCloudSlowmotionIndicator,
    IceWallEmitterAttach,
    LaserHit,
    LaserTrail,
    LavaEruption,
    MageBoltImpact,
    MapleMageBoltImpact,
    MeleeHit,
    MetalGeyserAreaIndicator,
    MetalGeyserHitTremor,
    MetalGeyserLoopingColumn,
    MetalGeyserLoopingRocks,
    MetalGeyserRisingColumn,
    MetalGeyserRisingRocks,
    MineVfxMineExplosion,
    NinjaImpactEnd,
    Player5004_FootprintLocal,
    RailgunExplosion,
    RailgunHit,
    RailgunLaserhit,
    RailgunSlowmotionIndicator,
    RailgunSmall,
    RailgunSmartBulletEnd,
    RailgunSmartBulletImpact,
    RailgunSmartBulletPostIntensity,
    ShieldAirBurstSmall,
    ShieldEquipIndicator,
    ShieldHit,
    StaplerEffectEnd,
    VendingMachineExplosion,
    VrHallelujah,
    VrStormLight,
    WildWestBulletImpact,
    WindBoomLight,
}

/// <summary>A pooled effect: a particle system that is played where it is needed.</summary>
public class PoolableParticleSystem : MonoBehaviour
{
    /// <summary>The effect's root particle system, found on the same object when it wakes.</summary>
    public ParticleSystem Particles { get; set; }

    public void Awake()
    {
        if (Particles == null) Particles = GetComponent<ParticleSystem>();
    }

    /// <summary>Whether the effect's particles are playing.</summary>
    public bool IsPlaying => Particles != null && Particles.isPlaying;

    /// <summary>Stops the effect's particles.</summary>
    public void Stop()
    {
        if (Particles != null) Particles.Stop(true);
    }

    /// <summary>Shows the effect and plays its particles (patched).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Play(bool withChildren)
    {
        gameObject.SetActive(true);
        if (Particles != null) Particles.Play(withChildren);
    }
}

/// <summary>Holds the pooled effects across scenes.</summary>
public class VfxPersistentData : SingletonBehaviour<VfxPersistentData>
{
    private readonly Dictionary<VfxType, List<PoolableParticleSystem>> pools = new Dictionary<VfxType, List<PoolableParticleSystem>>();

    // Host hook: puts an effect into the pool for its kind (the game fills its pools from prefabs).
    public void AddPooled(VfxType vfxType, PoolableParticleSystem particleSystem)
    {
        if (!pools.TryGetValue(vfxType, out var pool)) pools[vfxType] = pool = new List<PoolableParticleSystem>();
        pool.Add(particleSystem);
    }

    /// <summary>Gives a live pooled effect of the kind, false when there is none (patched).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetPooledVfxInternal(VfxType vfxType, out PoolableParticleSystem particleSystem)
    {
        particleSystem = null;
        if (!pools.TryGetValue(vfxType, out var pool)) return false;
        pool.RemoveAll(p => p == null);
        if (pool.Count == 0) return false;
        particleSystem = pool[0];
        return true;
    }
}

/// <summary>Plays pooled effects.</summary>
public class VfxManager : MonoBehaviour
{
    /// <summary>
    /// Takes an effect of the kind from the pool, places it, hands it to the callback and plays it;
    /// null when the pool has none (patched; host-callable: an effect played).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static PoolableParticleSystem PlayPooledVfxLocalOnlyInternal(VfxType vfxType, Vector3 position, Quaternion rotation,
        Vector3 localScale, Transform parent, bool followParent, float duration, Action<PoolableParticleSystem> additionalVfxCallback)
    {
        if (!VfxPersistentData.HasInstance || !VfxPersistentData.Instance.TryGetPooledVfxInternal(vfxType, out var effect) || effect == null)
            return null;
        var t = effect.transform;
        if (followParent && parent != null) t.SetParent(parent);
        t.position = position;
        t.rotation = rotation;
        t.localScale = localScale;
        additionalVfxCallback?.Invoke(effect);
        effect.Play(true);
        return effect;
    }
}

/// <summary>A fireball in flight.</summary>
public class Fireball : Mirror.NetworkBehaviour
{
    public bool NetworkisInitialized { get; set; }

    /// <summary>Who threw it.</summary>
    public PlayerInfo Networkshooter { get; set; }

    /// <summary>Patched; called when the component is added.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

/// <summary>The railgun's effects: overload charge and team colour.</summary>
public class RailgunEquipmentVfx : MonoBehaviour
{
    /// <summary>Where the charge glows; null means the object itself.</summary>
    public Transform VisualCenter { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStartOverload(Team team) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetOverloadProgress(float progress) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEndOverload() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTeam(Team team) { }
}

/// <summary>The switcheroo projectile in flight.</summary>
public class SwitcherooProjectile : MonoBehaviour
{
    /// <summary>Patched; called when the component is added.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

/// <summary>The tether drawn between the switcheroo's user and its target.</summary>
public class SwitcherooTetherVfx : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetData(Transform user, Transform target, Vector3 userOffset, Vector3 targetOffset) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAnticipationShown(bool shown) { }
}

/// <summary>A golf cart's lamps.</summary>
public class GolfCartVfx : MonoBehaviour
{
    /// <summary>The object holding the headlight cones and lights.</summary>
    public GameObject HeadlightsContainer { get; set; }

    public bool HeadlightsAreOn { get; private set; }

    /// <summary>Switches the lamps (patched).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetHeadlightsOn(bool active) => HeadlightsAreOn = active;
}

/// <summary>An armed mine's blinking light.</summary>
public class MineVfx : MonoBehaviour
{
    private Color litColor = new Color(1f, 0.15f, 0.1f, 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayArmedBlink(bool soundOnly, float normalizedSoundPitch) { }
}

/// <summary>The rocket driver's thrusters.</summary>
public class RocketDriverEquipmentVfx : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetThrusterPower(float interpolation) { }
}

/// <summary>What a geyser throws up.</summary>
public enum GeyserType
{
    Lava,
}

/// <summary>A geyser on the course; its kind is read by field name.</summary>
public class Geyser : MonoBehaviour
{
    private GeyserType type;
}

/// <summary>A geyser's effects.</summary>
public class GeyserVfx : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAnticipation() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayEruption() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopEruption() { }
}

/// <summary>The molten-metal geyser's effects.</summary>
public class MetalGeyserVfx : GeyserVfx { }
