// Stand-in for UnityEngine's scene components and settings (Camera, Light, Renderer and its kinds, Canvas,
// Terrain, RenderSettings, SystemInfo, Physics): plain state only, no rendering.
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Game is not 0, so camera data that is reset (0) is not taken for the game's camera.
    public enum CameraType { Game = 1 }

    public class Camera : Behaviour
    {
        public bool stereoEnabled { get; set; }
    }

    public enum LightType { Spot, Directional, Point }

    public enum LightShadows { None, Soft }

    public enum LightRenderMode { ForcePixel }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; }
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; }
        public LightRenderMode renderMode { get; set; }
    }

    public class Renderer : Component
    {
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; }

        public bool receiveShadows { get; set; }

        // Set by whoever builds the scene; nothing is measured.
        public Bounds bounds { get; set; }

        // One material per renderer here.
        public Material sharedMaterial { get; set; }

        public void GetSharedMaterials(List<Material> m)
        {
            m.Clear();
            if (sharedMaterial is not null) m.Add(sharedMaterial);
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
        public static float fogEndDistance { get; set; }
        public static SphericalHarmonicsL2 ambientProbe { get; set; }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Every format and usage reports supported in this stub, unlike Unity, which answers from
        /// the graphics device.
        /// </summary>
        public static bool IsFormatSupported(GraphicsFormat format, GraphicsFormatUsage usage) => true;
    }

    public enum QueryTriggerInteraction { Ignore }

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

        /// <summary>
        /// Only the flat ground at groundHeight can be hit, and layerMask and
        /// queryTriggerInteraction are ignored. Unity tests the scene's colliders against both.
        /// Example: origin y 5, direction (0,-2,0) and ground 0 give length 2, dy -1 and t 5, so a
        /// hit at distance 5.
        /// </summary>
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
