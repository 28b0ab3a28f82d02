// The host's "show <what>" command: prints the game's state that a feature changes, for a person to read.
using System;
using UnityEngine;

namespace LightGreen.Host
{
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
                default:
                    Console.WriteLine($"[Host] Nothing to show as \"{what}\".");
                    return false;
            }
        }
    }
}
