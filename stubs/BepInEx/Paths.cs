// Stand-in for BepInEx 5's Paths: the BepInEx folder and its config and plugins folders, set by the host.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        public static string BepInExRootPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public static string ConfigPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
        public static string PluginPath { get; private set; } = Path.Combine(Environment.CurrentDirectory, "BepInEx", "plugins");

        // Host hook: the chainloader's preloader sets these from the game folder; here the host names the BepInEx folder.
        public static void SetBepInExRoot(string bepInExRoot)
        {
            BepInExRootPath = bepInExRoot;
            ConfigPath = Path.Combine(bepInExRoot, "config");
            PluginPath = Path.Combine(bepInExRoot, "plugins");
        }
    }
}
