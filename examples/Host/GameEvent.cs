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
                    GameSettings.GraphicsSettings.Apply();
                    return true;
                default:
                    return false;
            }
        }
    }
}
