// Stand-in for Unity's subsystems and XR display subsystem (SubsystemManager, ISubsystem,
// UnityEngine.XR.XRDisplaySubsystem): plain running state; no headset.
using System.Collections.Generic;

namespace UnityEngine
{
    // What SubsystemManager lists.
    public interface ISubsystem
    {
    }

    public static class SubsystemManager
    {
        private static readonly List<ISubsystem> Subsystems = new List<ISubsystem>();

        public static void GetSubsystems<T>(List<T> subsystems) where T : ISubsystem
        {
            subsystems.Clear();
            foreach (ISubsystem s in Subsystems)
                if (s is T t) subsystems.Add(t);
        }

        // Host hook: makes a subsystem known, as a loaded XR plug-in would.
        public static void Register(ISubsystem subsystem) => Subsystems.Add(subsystem);
    }
}

namespace UnityEngine.XR
{
    public class XRDisplaySubsystem : ISubsystem
    {
        public bool running { get; private set; }
        public void Start() => running = true;
        public void Stop() => running = false;
    }
}
