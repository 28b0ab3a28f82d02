// The example host's entry: reads one command a line from standard input until it ends, then
// destroys the plugin. The argument names the game folder (BepInEx/config goes under it).
using System;

namespace LightGreen.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            using var host = new GameHost(args.Length > 0 ? args[0] : "host-game") { KeepPace = true };
            string line;
            while ((line = Console.ReadLine()) != null)
                host.Run(line);
            return 0;
        }
    }
}
