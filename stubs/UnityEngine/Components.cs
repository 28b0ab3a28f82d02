// Stand-in for UnityEngine's scene components and settings (Camera, Light, Renderer and its kinds, Canvas,
// CanvasGroup, Terrain, RenderSettings, SystemInfo): plain state only, no rendering.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public class Camera : Behaviour
    {
        public CameraType cameraType { get; set; } = CameraType.Game;
        public bool stereoEnabled { get; set; }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3, Disc = 4 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public enum LightRenderMode { Auto = 0, ForcePixel = 1, ForceVertex = 2 }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public LightRenderMode renderMode { get; set; }
    }

    public class Renderer : Component
    {
        private Material[] _materials = new Material[0];
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public bool receiveShadows { get; set; } = true;

        // Set by whoever builds the scene; nothing is measured.
        public Bounds bounds { get; set; }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = value != null ? (Material[])value.Clone() : new Material[0];
        }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            m.AddRange(_materials);
        }

        public bool HasPropertyBlock() => _block != null && !_block.isEmpty;

        public void GetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (_block == null) properties.Clear();
            else _block.CopyTo(properties);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                _block = null;
                return;
            }
            _block ??= new MaterialPropertyBlock();
            properties.CopyTo(_block);
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Canvas : Behaviour
    {
        public delegate void WillRenderCanvases();

        public static event WillRenderCanvases willRenderCanvases;

        // Host hook: raises willRenderCanvases, as Unity does before it draws the canvases each frame.
        public static void RaiseWillRenderCanvases() => willRenderCanvases?.Invoke();
    }

    public class Terrain : Behaviour
    {
        public Material materialTemplate { get; set; }

        // The enabled terrains on active GameObjects.
        public static Terrain[] activeTerrains
        {
            get
            {
                var list = new List<Terrain>();
                foreach (Terrain t in Object.FindObjectsByType<Terrain>(FindObjectsSortMode.None))
                    if (t.enabled) list.Add(t);
                return list.ToArray();
            }
        }
    }

    public static class RenderSettings
    {
        public static Light sun { get; set; }
        public static Material skybox { get; set; }
        public static Color fogColor { get; set; }
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
    }

    public static class SystemInfo
    {
        public static bool IsFormatSupported(GraphicsFormat format, GraphicsFormatUsage usage) => true;
    }

    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        // Host hook: the height of a flat ground that rays hit everywhere; null for no colliders at all.
        public static float? groundHeight { get; set; }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance,
            int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default;
            float length = (float)Math.Sqrt(direction.x * direction.x + direction.y * direction.y + direction.z * direction.z);
            if (groundHeight == null || length == 0f) return false;
            float dy = direction.y / length;
            if (dy == 0f) return false;
            float t = (groundHeight.Value - origin.y) / dy;
            if (t < 0f || t > maxDistance) return false;
            hitInfo = new RaycastHit
            {
                point = new Vector3(origin.x + direction.x / length * t, groundHeight.Value, origin.z + direction.z / length * t),
                normal = new Vector3(0f, 1f, 0f),
                distance = t,
            };
            return true;
        }
    }
}
