// Stand-in for BepInEx 5's BepInPlugin attribute: the plugin's GUID and name, plain state only (the version is taken, and nothing reads it).
using System;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
        }
    }
}
