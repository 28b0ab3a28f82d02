// Stand-in for BepInEx 5's SettingChangedEventArgs: the arguments of ConfigFile.SettingChanged, whose handlers
// here don't ask which setting changed.
using System;

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
    }
}
