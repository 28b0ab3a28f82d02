// Stand-in for the Core RP volume framework (Volume, VolumeProfile, VolumeComponent, VolumeParameter): plain state only, no blending.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float weight = 1f;
        public VolumeProfile sharedProfile;

        public float priority { get; set; }

        VolumeProfile m_InternalProfile;

        // Unity instantiates the shared profile on first read; here the instance starts with the shared profile's component list.
        public VolumeProfile profile
        {
            get
            {
                if (m_InternalProfile == null)
                {
                    m_InternalProfile = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null)
                    {
                        m_InternalProfile.name = sharedProfile.name;
                        m_InternalProfile.components.AddRange(sharedProfile.components);
                    }
                }
                return m_InternalProfile;
            }
            set => m_InternalProfile = value;
        }

        public bool HasInstantiatedProfile() => m_InternalProfile != null;
    }

    public sealed class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
        public bool isDirty = true;

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has(typeof(T))) throw new InvalidOperationException("Component already exists in the volume");
            var component = ScriptableObject.CreateInstance<T>();
            component.name = typeof(T).Name;
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            isDirty = true;
            return component;
        }

        public void Remove<T>() where T : VolumeComponent => Remove(typeof(T));

        public void Remove(Type type)
        {
            int index = components.FindIndex(c => c != null && c.GetType() == type);
            if (index >= 0) { components.RemoveAt(index); isDirty = true; }
        }

        public bool Has<T>() where T : VolumeComponent => Has(typeof(T));

        public bool Has(Type type) => components.Exists(c => c != null && c.GetType() == type);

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

        ReadOnlyCollection<VolumeParameter> m_Parameters;

        // Unity lists the VolumeParameter fields of the component by reflection; so does the stand-in, on first use.
        public ReadOnlyCollection<VolumeParameter> parameters
        {
            get
            {
                if (m_Parameters == null)
                {
                    var list = new List<VolumeParameter>();
                    foreach (var field in GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    {
                        if (typeof(VolumeParameter).IsAssignableFrom(field.FieldType) && field.GetValue(this) is VolumeParameter p) list.Add(p);
                    }
                    m_Parameters = list.AsReadOnly();
                }
                return m_Parameters;
            }
        }

        public virtual void SetAllOverridesTo(bool state)
        {
            foreach (var p in parameters) p.overrideState = state;
        }
    }

    public abstract class VolumeParameter
    {
        protected bool m_OverrideState;

        public virtual bool overrideState
        {
            get => m_OverrideState;
            set => m_OverrideState = value;
        }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter() : this(default, false) { }

        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        public virtual void Override(T x)
        {
            overrideState = true;
            value = x;
        }

        public override string ToString() => $"{value} ({overrideState})";
    }

    public class BoolParameter : VolumeParameter<bool>
    {
        public BoolParameter(bool value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class IntParameter : VolumeParameter<int>
    {
        public IntParameter(int value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class ClampedIntParameter : IntParameter
    {
        public int min;
        public int max;

        public ClampedIntParameter(int value, int min, int max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override int value
        {
            get => m_Value;
            set => m_Value = Math.Max(min, Math.Min(max, value));
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }

        public override float value
        {
            get => m_Value;
            set => m_Value = Math.Max(min, value);
        }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min;
        public float max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value
        {
            get => m_Value;
            set => m_Value = Math.Max(min, Math.Min(max, value));
        }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public bool hdr;
        public bool showAlpha = true;
        public bool showEyeDropper = true;

        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }

        public ColorParameter(Color value, bool hdr, bool showAlpha, bool showEyeDropper, bool overrideState = false) : base(value, overrideState)
        {
            this.hdr = hdr;
            this.showAlpha = showAlpha;
            this.showEyeDropper = showEyeDropper;
        }
    }

    public class Vector2Parameter : VolumeParameter<Vector2>
    {
        public Vector2Parameter(Vector2 value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class Vector3Parameter : VolumeParameter<Vector3>
    {
        public Vector3Parameter(Vector3 value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class Vector4Parameter : VolumeParameter<Vector4>
    {
        public Vector4Parameter(Vector4 value, bool overrideState = false) : base(value, overrideState) { }
    }

    public class TextureParameter : VolumeParameter<Texture>
    {
        public TextureParameter(Texture value, bool overrideState = false) : base(value, overrideState) { }
    }
}
