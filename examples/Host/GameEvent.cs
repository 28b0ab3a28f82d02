// The game's events that the plugin's hooks follow, one host command each.
using System;

namespace LightGreen.Host
{
    public static class GameEvent
    {
        /// <summary>Raises the named event; false for a name that is none.</summary>
        public static bool Run(string name, string argument)
        {
            switch (name)
            {
                case "hole":
                    CourseManager.CurrentHoleGlobalIndex++;
                    return true;
                case "graphics":
                    SceneLook.SetShadowResolution(argument);
                    GameSettings.GraphicsSettings.Apply();
                    return true;
                case "camera":
                    float[] at = Array.ConvertAll(argument.Split(' ', StringSplitOptions.RemoveEmptyEntries),
                        v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture));
                    GameManager.Camera.transform.position = new UnityEngine.Vector3(at[0], at[1], at[2]);
                    return true;
                case "chat":
                    // The player opens the chat box to type in it, or closes it.
                    if (argument != "open" && argument != "close") return false;
                    TextChatUi.IsOpen = argument == "open";
                    return true;
                case "effect":
                    return SceneLights.Effect(argument);
                case "lightning":
                    return SceneLights.Lightning();
                case "ball":
                    return SceneLights.Ball();
                case "step":
                    return SceneLights.Step();
                case "vr":
                    // The headset's display: made known once, then started (on) or stopped (off).
                    var displays = new System.Collections.Generic.List<UnityEngine.XR.XRDisplaySubsystem>();
                    UnityEngine.SubsystemManager.GetSubsystems(displays);
                    if (displays.Count == 0) UnityEngine.SubsystemManager.Register(new UnityEngine.XR.XRDisplaySubsystem());
                    UnityEngine.SubsystemManager.GetSubsystems(displays);
                    if (argument == "on") displays[0].Start();
                    else if (argument == "off") displays[0].Stop();
                    else return false;
                    return true;
                case "hitch":
                    // The game stalls for the given milliseconds before the next frame.
                    if (!int.TryParse(argument, out int stall)) return false;
                    System.Threading.Thread.Sleep(stall);
                    return true;
                case "edit":
                    return ConfigText.Edit(argument);
                case "hold":
                    return ConfigText.Hold(argument != "off");
                case "grass":
                    SceneLook.DrawGrass();
                    return true;
                case "ao":
                    SceneLook.RenderAo();
                    return true;
                default:
                    return false;
            }
        }
    }
}
