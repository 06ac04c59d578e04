/*
 * Draws a missile's flight effects. Bind, which must run before the first LateUpdate, picks a core
 * and a smoke LineRenderer from the hierarchy and builds four flame quads trailing the root,
 * saving their starting scales. Each LateUpdate then stretches both lines backward from the
 * object, turns every flame to face the main camera and pulses all flames by one shared factor.
 * The quad mesh is created once and shared by every flame of every instance.
 */
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// In-flight visuals for the TOW missile prefab.
    /// Core = engine flash line, Smoke = trail line, Fire = billboard flames.
    /// </summary>
    internal sealed class MissileFlightFx : MonoBehaviour
    {
        private LineRenderer _core;
        private LineRenderer _smoke;
        private Transform[] _flames;
        private Vector3[] _flameScale;

        private static Mesh _quad;

        /// <summary>
        /// A null root falls back to this component's own GameObject.
        /// </summary>
        internal void Bind(GameObject root)
        {
            if (root == null)
            {
                root = gameObject;
            }

            LineRenderer[] all = root.GetComponentsInChildren<LineRenderer>(true);
            for (int i = 0; i < all.Length; i++)
            {
                string name = all[i] != null ? all[i].gameObject.name : "";
                // Both tests run on every renderer, so a name containing both words fills both
                // slots, and a later match replaces an earlier one.
                if (name.IndexOf("core", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _core = all[i];
                }

                if (name.IndexOf("smoke", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _smoke = all[i];
                }
            }

            // Unnamed setups fall back to the first and second renderers; with a single renderer
            // the smoke slot stays empty unless its name matched.
            if (_core == null && all.Length > 0)
            {
                _core = all[0];
            }

            if (_smoke == null && all.Length > 1)
            {
                _smoke = all[1];
            }

            Transform t = root.transform;
            // The blobs sit along local -Z from 0.82 to 3.10 behind the root, going from
            // near-white through orange to a fainter glow at the tail.
            _flames = new[]
            {
                MakeBlob(t, new Vector3(0f, 0f, -0.82f), 1.25f, new Color(1f, 1f, 0.92f, 1f)),
                MakeBlob(t, new Vector3(0f, 0f, -1.35f), 1.70f, new Color(1f, 0.62f, 0.12f, 1f)),
                MakeBlob(t, new Vector3(0f, 0f, -2.15f), 2.15f, new Color(1f, 0.28f, 0.04f, 0.95f)),
                MakeBlob(t, new Vector3(0f, 0f, -3.10f), 1.45f, new Color(1f, 0.88f, 0.50f, 0.72f))
            };
            // Base scales are kept so the pulse multiplies the original size instead of
            // compounding frame after frame.
            _flameScale = new Vector3[_flames.Length];
            for (int i = 0; i < _flames.Length; i++)
            {
                _flameScale[i] = _flames[i].localScale;
            }
        }

        private void LateUpdate()
        {
            Vector3 aft = transform.position;
            Vector3 back = -transform.forward;

            if (_core != null)
            {
                _core.SetPosition(0, aft);
                _core.SetPosition(1, aft + back * 6.2f);
            }

            if (_smoke != null)
            {
                _smoke.SetPosition(0, aft);
                _smoke.SetPosition(1, aft + back * 16f);
            }

            Camera cam = Camera.main;
            // PingPong keeps its term in 0..1, so the factor swings between 0.82 and 1.10, one
            // full cycle every 2/18 ≈ 0.11 s.
            float wobble = 0.82f + 0.28f * Mathf.PingPong(Time.time * 18f, 1f);
            for (int i = 0; i < _flames.Length; i++)
            {
                Transform flame = _flames[i];
                if (flame == null)
                {
                    continue;
                }

                if (cam != null)
                {
                    // Aiming local +Z away from the camera puts the quad's front face toward it;
                    // with no main camera, a flame keeps its last rotation.
                    flame.rotation = Quaternion.LookRotation(flame.position - cam.transform.position, cam.transform.up);
                }

                flame.localScale = _flameScale[i] * wobble;
            }
        }

        private static Transform MakeBlob(Transform parent, Vector3 localPos, float size, Color color)
        {
            GameObject go = new GameObject("missile_fire");
            // false keeps localPos relative to the parent.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = Vector3.one * size;

            MeshFilter mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = Quad();
            MeshRenderer mr = go.AddComponent<MeshRenderer>();
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            // If no material comes back, the renderer keeps none assigned; the texture is set only
            // when the shader has _MainTex.
            Material mat = MaterialShaderFixer.MakeFx(color, true);
            if (mat != null)
            {
                if (mat.HasProperty("_MainTex"))
                {
                    mat.SetTexture("_MainTex", MaterialShaderFixer.FxBlobTexture());
                }

                mr.material = mat;
            }

            return go.transform;
        }

        private static Mesh Quad()
        {
            if (_quad != null)
            {
                return _quad;
            }

            // DontSave keeps the cached mesh out of scene saving; it lives in a static field
            // shared by all instances.
            _quad = new Mesh { name = "missile_fire_quad", hideFlags = HideFlags.DontSave };
            _quad.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f)
            };
            _quad.uv = new[]
            {
                new Vector2(0f, 0f),
                new Vector2(1f, 0f),
                new Vector2(0f, 1f),
                new Vector2(1f, 1f)
            };
            // Two triangles wound clockwise when seen looking along +Z, which is the side the
            // billboard rotation turns toward the camera.
            _quad.triangles = new[] { 0, 2, 1, 2, 3, 1 };
            _quad.RecalculateBounds();
            return _quad;
        }
    }
}
