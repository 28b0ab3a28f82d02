// Stand-in for the game's managers (GameManager, CourseManager, WindManager, GameSettings) and the course data they hold: plain state only.
using System;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>The game's central manager: the camera, the local player, the courses and the UI settings.</summary>
public class GameManager : MonoBehaviour
{
    public static Camera Camera { get; set; }

    public static PlayerInfo LocalPlayerInfo { get; set; }

    public static CourseCollection AllCourses { get; set; } = new CourseCollection();

    public static UiSettings UiSettings { get; set; }

    /// <summary>Wraps text so TextMeshPro shows it without parsing rich-text tags.</summary>
    public static string RichTextNoParse(string text) => "<noparse>" + text + "</noparse>";
}

/// <summary>The colour slot the plugin highlights its chat tag with.</summary>
public enum TextHighlight
{
    Info,
}

/// <summary>The game's UI settings: the chat colour of the Info highlight slot.</summary>
public class UiSettings
{
    public string ApplyColorTag(string text, TextHighlight highlight) => "<color=#66CCFF>" + text + "</color>";
}

/// <summary>Every hole of every course, indexed by the global hole index.</summary>
public class CourseCollection
{
    public HoleData[] allHoles = Array.Empty<HoleData>();
}

/// <summary>One course and its post-processing profile.</summary>
public class CourseData
{
    public VolumeProfile VolumeProfile;
}

/// <summary>One hole: the course it belongs to and its own post-processing profile, if any.</summary>
public class HoleData
{
    public CourseData ParentCourse;
    public VolumeProfile PostProcessingVolumeProfileOverride;
}

/// <summary>Which hole is being played.</summary>
public class CourseManager : MonoBehaviour
{
    private static int currentHoleGlobalIndex = -1;

    public static event Action CurrentHoleGlobalIndexChanged;

    /// <summary>Setting a different index raises CurrentHoleGlobalIndexChanged (host-callable: a hole change).</summary>
    public static int CurrentHoleGlobalIndex
    {
        get => currentHoleGlobalIndex;
        set
        {
            if (value == currentHoleGlobalIndex) return;
            currentHoleGlobalIndex = value;
            CurrentHoleGlobalIndexChanged?.Invoke();
        }
    }
}

/// <summary>The wind blowing over the hole.</summary>
public class WindManager : MonoBehaviour
{
    public static Vector3 CurrentWindDirection { get; set; }

    /// <summary>In km/h.</summary>
    public static float CurrentWindSpeed { get; set; }
}

/// <summary>The player's settings.</summary>
public static class GameSettings
{
    public static AllSettings All { get; set; }

    public static bool IsInitialized => All != null;

    public class AllSettings
    {
        public GeneralSettings General = new GeneralSettings();
        public GraphicsSettings Graphics = new GraphicsSettings();
    }

    public class GeneralSettings
    {
        public bool ExplosionFlashes = true;
        public bool CameraFlashes = true;
    }

    public class GraphicsSettings
    {
        public enum Quality
        {
            Off,
            High,
        }

        public static event Action OnGraphicsQualityApply;

        public Quality GrassQuality = Quality.High;

        // Host hook: the game applying its graphics settings raises OnGraphicsQualityApply.
        public static void Apply() => OnGraphicsQualityApply?.Invoke();
    }
}
