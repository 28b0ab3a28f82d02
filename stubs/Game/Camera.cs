// Stand-in for the game's camera modes (CameraModuleController, CameraModuleType, PhotoCameraModule): plain state only.
using UnityEngine;

/// <summary>The modes the game's camera can be in.</summary>
public enum CameraModuleType
{
    None,
    PhotoPause,
}

/// <summary>Switches the game's camera between its modes.</summary>
public class CameraModuleController : MonoBehaviour
{
    public static CameraModuleType CurrentModuleType { get; set; }
}

/// <summary>The photo mode camera.</summary>
public class PhotoCameraModule : MonoBehaviour
{
    /// <summary>Whether photo mode is on.</summary>
    public static bool Active { get; set; }
}
