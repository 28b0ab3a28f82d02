// Stand-in for BepInEx 5's Paths: the config folder, set by the host.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string ConfigPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");

        // Host hook: the chainloader's preloader sets this from the game folder; here the host names the BepInEx folder.
        public static void SetBepInExRoot(string bepInExRoot)
        {
            ConfigPath = Path.Combine(bepInExRoot, "config");
        }
    }
}
