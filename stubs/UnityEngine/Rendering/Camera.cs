// Stand-in for Unity's Camera, Light, Projector and LODGroup (not the real engine): they hold what the code sets;
// Camera.main finds the tagged camera and ViewportPointToRay casts a real ray. Nothing is rendered.
using System.Linq;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
    public enum LightShadows { None, Hard, Soft }

    public class Camera : Behaviour
    {
        /// <summary>The first enabled, active camera whose GameObject is tagged "MainCamera" (the host tags the game's).</summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled && c.gameObject.tag == "MainCamera");

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>A ray from the camera's position through a viewport point (0..1), vertical fieldOfView, 16:9 aspect.</summary>
        public Ray ViewportPointToRay(Vector3 pos)
        {
            float tan = (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            var local = new Vector3((pos.x * 2f - 1f) * tan * (16f / 9f), (pos.y * 2f - 1f) * tan, 1f);
            return new Ray(transform.position, transform.TransformDirection(local));
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public float innerSpotAngle { get; set; } = 21.8f;
        public LightShadows shadows { get; set; } = LightShadows.None;
        public LightRenderMode renderMode { get; set; } = LightRenderMode.Auto;
        public int cullingMask { get; set; } = -1;
    }

    /// <summary>Only looked for by type (decal effects are skipped).</summary>
    public class Projector : Behaviour { }

    public class LODGroup : Component
    {
        public void RecalculateBounds() { }
    }
}
