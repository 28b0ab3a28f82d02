// Stand-in for the Core RP volume framework (Volume, VolumeProfile, VolumeComponent, VolumeParameter): plain state only, no blending.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        public float priority { get; set; }

        // Unity copies the shared profile into this one on first read; nothing here reads it unless it is already set.
        public VolumeProfile profile { get; set; }

        public bool HasInstantiatedProfile() => profile != null;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        // A new component's parameters start without overrides, which is all any caller asks for.
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            var component = ScriptableObject.CreateInstance<T>();
            component.name = typeof(T).Name;
            components.Add(component);
            return component;
        }

        public bool Has<T>() where T : VolumeComponent => TryGet(out T _);

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
            {
                if (c != null && c.GetType() == typeof(T)) { component = (T)c; return true; }
            }
            component = null;
            return false;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active { get; set; } = true;
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        public VolumeParameter() { }

        public VolumeParameter(T value) => this.value = value;

        public T value { get; set; }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value) : base(value) { }
    }

    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value) : base(value) { }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value) : base(value) { }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value) : base(value) { }
    }
}
