/*
 * Renders a spinning copy of a vehicle prefab into a 640 by 480 RenderTexture, which Texture
 * exposes. EnsureStage builds a stage far above the world, once, with a pivot, a camera and three
 * directional lights, all limited to one free layer. Show swaps and frames the model, Tick spins
 * it, Drag turns it by hand, and Dispose destroys it all.
 */
using System;
using System.IO;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Garage-card preview: a copy of the real vehicle prefab, rendered into a RenderTexture by its
    /// own camera and lights on a free layer, far offstage.
    /// </summary>
    internal sealed class VehiclePreview
    {
        private const float AutoSpinDegPerSec = 22f;
        private const float Fov = 28f;
        private static readonly Vector3 StagePos = new Vector3(0f, 7000f, 0f);

        private GameObject _stage;
        private Transform _pivot;
        private GameObject _model;
        private Camera _camera;
        private RenderTexture _rt;
        private string _defId;
        private int _layer = -1;

        private float _yaw = 200f;
        private float _resumeSpinAt;

        internal Texture Texture => _rt;
        internal bool HasModel => _model != null;

        internal void Show(HumveeVehicleDef def)
        {
            string id = def != null ? def.Id : null;
            // Skips rebuilding when the same id comes in and either a model exists or there is
            // nothing to build, so repeated calls with one def do no work.
            if (id == _defId && (_model != null || def == null || def.Prefab == null)) return;
            _defId = id;

            EnsureStage();
            if (_model != null) UnityEngine.Object.Destroy(_model);
            _model = null;

            if (def == null || def.Prefab == null) return;

            // The rotation is reset before building so the bounds are measured in the unspun pivot
            // frame.
            _pivot.localRotation = Quaternion.identity;
            _model = VehicleModelCopy.Build(def, _pivot, _layer);
            if (_model == null) return;
            _model.SetActive(true);

            // Recenter to the rendered bounds, then frame it.
            if (!VehicleModelCopy.LocalBounds(_model, _pivot, out Bounds b))
                b = new Bounds(Vector3.up, new Vector3(2.5f, 2f, 5f));

            // Shifting the model by minus the bounds centre puts that centre on the pivot, so the
            // spin stays in place.
            _model.transform.localPosition -= b.center;

            float radius = Mathf.Max(0.5f, b.extents.magnitude);
            // The distance at which a sphere of this radius fills the 28° view, brought 8% closer.
            // For radius 3 that is 3 / sin 14° ≈ 12.4, times 0.92 ≈ 11.4.
            float dist = radius / Mathf.Sin(Fov * 0.5f * Mathf.Deg2Rad) * 0.92f;
            // Points to the back side and tilts 14° upward, so the camera looks slightly down at
            // the model.
            Vector3 dir = (Quaternion.Euler(14f, 0f, 0f) * Vector3.back);
            _camera.transform.position = _pivot.position + dir * dist;
            _camera.transform.LookAt(_pivot.position);
            _camera.nearClipPlane = Mathf.Max(0.05f, dist - radius * 2f);
            _camera.farClipPlane = dist + radius * 2f;
        }

        internal void Tick(float dt)
        {
            if (_pivot == null) return;
            // Unscaled time keeps the pause timer running even when the time scale is zero; dt
            // comes from the caller.
            if (Time.unscaledTime >= _resumeSpinAt) _yaw += AutoSpinDegPerSec * dt;
            _pivot.localRotation = Quaternion.Euler(0f, _yaw, 0f);
        }

        internal void Drag(float dx)
        {
            // Each unit of drag turns the model 0.45°, and the automatic spin resumes 2.5 s after
            // the last drag.
            _yaw -= dx * 0.45f;
            _resumeSpinAt = Time.unscaledTime + 2.5f;
        }

        internal void Dispose()
        {
            // Destroying the stage removes the pivot, model, camera and lights with it; the
            // texture is released and destroyed separately.
            if (_stage != null) UnityEngine.Object.Destroy(_stage);
            if (_rt != null) { _rt.Release(); UnityEngine.Object.Destroy(_rt); }
            _stage = null; _pivot = null; _model = null; _camera = null; _rt = null; _defId = null;
        }

        private void EnsureStage()
        {
            if (_stage != null) return;

            if (_layer < 0) _layer = PickFreeLayer();

            _stage = new GameObject("VehicleGaragePreview");
            UnityEngine.Object.DontDestroyOnLoad(_stage);
            _stage.transform.position = StagePos;

            var pivotGo = new GameObject("Pivot");
            _pivot = pivotGo.transform;
            _pivot.SetParent(_stage.transform, false);

            _rt = new RenderTexture(640, 480, 24, RenderTextureFormat.ARGB32)
            {
                antiAliasing = 4,
                name = "VehiclePreviewRT"
            };
            _rt.Create();

            var camGo = new GameObject("PreviewCamera");
            camGo.transform.SetParent(_stage.transform, false);
            _camera = camGo.AddComponent<Camera>();
            _camera.clearFlags = CameraClearFlags.SolidColor;
            _camera.backgroundColor = new Color(0.075f, 0.075f, 0.085f, 1f);
            // The camera and the lights are both masked to the chosen layer, so only the model is
            // drawn and lit here.
            _camera.cullingMask = 1 << _layer;
            _camera.fieldOfView = Fov;
            _camera.targetTexture = _rt;
            _camera.allowHDR = false;
            _camera.useOcclusionCulling = false;
            _camera.depth = -50f;

            AddLight(new Vector3(40f, 140f, 0f), 1.15f, new Color(1f, 0.97f, 0.9f));
            AddLight(new Vector3(20f, -40f, 0f), 0.45f, new Color(0.7f, 0.8f, 1f));
            AddLight(new Vector3(-15f, 20f, 0f), 0.35f, Color.white);
        }

        private void AddLight(Vector3 euler, float intensity, Color color)
        {
            var go = new GameObject("PreviewLight");
            go.transform.SetParent(_stage.transform, false);
            go.transform.rotation = Quaternion.Euler(euler);
            var l = go.AddComponent<Light>();
            l.type = LightType.Directional;
            l.intensity = intensity;
            l.color = color;
            l.shadows = LightShadows.None;
            l.cullingMask = 1 << _layer;
        }

        private static int PickFreeLayer()
        {
            // Layers 0 to 7 are Unity's built-in ones, so the scan stops at 8. If every higher
            // layer is named, it falls back to 31.
            for (int l = 31; l >= 8; l--)
                if (string.IsNullOrEmpty(LayerMask.LayerToName(l))) return l;
            return 31;
        }
    }
}
