// Stand-in for the game's players, balls, carts and thunderstorms (PlayerInfo, PlayerVfx, PlayerMovementVfx, GolfBall, Thunderstorm...): plain state only.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>A player's team.</summary>
public enum Team
{
    None,
    Red,
    Blue,
}

/// <summary>The ground layers of the terrain.</summary>
public enum TerrainLayer
{
    Grass,
    PermafrostSnow,
    Snow_1,
    Snow_2,
    Snow_3,
}

/// <summary>A player.</summary>
public class PlayerInfo : Mirror.NetworkBehaviour
{
    public Team team;

    public PlayerMovement Movement { get; set; }

    /// <summary>The golf cart seat the player sits in; not valid when on foot.</summary>
    public GolfCartSeat ActiveGolfCartSeat { get; set; }

    public Team GetEffectiveTeam() => team;

    /// <summary>No smoke bombs here: every player is seen.</summary>
    public bool CanDetectSmokeBombInvisiblePlayer(PlayerInfo player) => player != null;
}

/// <summary>How a player moves, and the ground under them.</summary>
public class PlayerMovement : MonoBehaviour
{
    public TerrainLayer GroundTerrainDominantGlobalLayer { get; set; }
}

/// <summary>A seat in a golf cart.</summary>
public struct GolfCartSeat
{
    public GolfCartInfo golfCart;

    public bool IsValid() => golfCart != null;
}

/// <summary>A golf cart.</summary>
public class GolfCartInfo : Mirror.NetworkBehaviour
{
    public GolfCartVfx Vfx { get; set; }
}

/// <summary>A player's effects.</summary>
public class PlayerVfx : MonoBehaviour
{
    /// <summary>The player these effects belong to, found above it when it wakes.</summary>
    public PlayerInfo PlayerInfo { get; set; }

    public void Awake()
    {
        if (PlayerInfo == null) PlayerInfo = GetComponentInParent<PlayerInfo>();
    }
}

/// <summary>The effects of a player's movement: footprints.</summary>
public class PlayerMovementVfx : MonoBehaviour
{
    private PlayerVfx playerVfx;

    /// <summary>Finds the player's effects on this object or above it.</summary>
    public void Awake() => playerVfx = GetComponentInParent<PlayerVfx>();

    /// <summary>Leaves a footprint where the player stands (patched; host-callable: a footstep).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowFootprint() =>
        VfxManager.PlayPooledVfxLocalOnlyInternal(VfxType.Player5004_FootprintLocal, transform.position, transform.rotation,
            Vector3.one, null, false, 0f, null);
}

/// <summary>A golf ball.</summary>
public class GolfBall : MonoBehaviour
{
    public PlayerInfo Owner { get; set; }

    public bool IsHidden { get; set; }

    /// <summary>Patched; called when the component is added (a ball made).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake() { }
}

/// <summary>A thunderstorm over the hole.</summary>
public class Thunderstorm : Mirror.NetworkBehaviour { }

/// <summary>One lightning strike; it stands at the ground impact.</summary>
public class ThunderstormLightningStrike : Mirror.NetworkBehaviour
{
    public Thunderstorm NetworkowningThunderstorm { get; set; }

    /// <summary>Plays the strike's effects (patched; host-callable: a lightning strike).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayLightningStrikeEffectsInternal() { }
}
