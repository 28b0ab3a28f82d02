// Stand-in for the game's singleton base classes (SingletonBehaviour<T>, SingletonNetworkBehaviour<T>): plain state only.
using UnityEngine;

/// <summary>A MonoBehaviour with one live instance, registered when it wakes.</summary>
public abstract class SingletonBehaviour<T> : MonoBehaviour where T : SingletonBehaviour<T>
{
    public static T Instance { get; private set; }

    /// <summary>True while an instance is registered and not destroyed.</summary>
    public static bool HasInstance => Instance != null;

    protected virtual void Awake() => Instance = (T)this;

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}

/// <summary>A Mirror NetworkBehaviour with one live instance, registered when it wakes.</summary>
public abstract class SingletonNetworkBehaviour<T> : Mirror.NetworkBehaviour where T : SingletonNetworkBehaviour<T>
{
    public static T Instance { get; private set; }

    public static bool HasInstance => Instance != null;

    protected virtual void Awake() => Instance = (T)this;

    protected virtual void OnDestroy()
    {
        if (ReferenceEquals(Instance, this)) Instance = null;
    }
}
