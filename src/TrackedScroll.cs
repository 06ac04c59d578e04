/*
 * Scrolls the tread textures of a vehicle's left and right tracks each frame, in proportion to
 * each side's linear speed. Bind turns the given renderers into slots: a readable mesh gets its
 * own copy whose UVs are rewritten, and any other renderer has its offset set through a property
 * block and its materials. LateUpdate reads both side speeds from the parent controller, advances
 * and wraps the two offsets, applies them, and passes the faster side's speed to the track audio.
 * Until Bind supplies renderers, LateUpdate returns early.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace HmmwvMod
{
    internal class TrackedScroll : MonoBehaviour
    {
        // Per-track texture offsets, advanced with the forward speed of the
        // corresponding track side.
        private float _leftOff, _rightOff;
        private Slot[] _left = new Slot[0], _right = new Slot[0];
        private float _length = 4f, _repeats = 8f;

        private HumveeVehicleController _controller;
        private GunnerAudio _trackAudio;
        private readonly MaterialPropertyBlock _block = new MaterialPropertyBlock();

        internal void Bind(Renderer[] left, Renderer[] right, float length, float repeats)
        {
            _left = Collect(left);
            _right = Collect(right);
            // The clamps keep texture units per metre, repeats divided by length, bounded; the
            // defaults give 8 / 4 = 2.
            _length = Mathf.Max(1.2f, length);
            _repeats = Mathf.Max(2f, repeats);
            _controller = GetComponentInParent<HumveeVehicleController>();
        }

        // Readable meshes get a private per-instance copy whose UVs are scrolled;
        // all other renderers fall back to the material path.
        private static Slot[] Collect(Renderer[] src)
        {
            var list = new System.Collections.Generic.List<Slot>();
            if (src == null) return list.ToArray();
            for (int i = 0; i < src.Length; i++)
            {
                var r = src[i];
                if (r == null) continue;
                // Renderer.materials returns per-renderer material instances, so offsets written
                // to them later leave other renderers' materials untouched.
                var slot = new Slot { renderer = r, useU = TrackUvScrollsOnU(r), mats = r.materials };
                var mf = r.GetComponent<MeshFilter>();
                if (mf != null && mf.sharedMesh != null && mf.sharedMesh.isReadable)
                {
                    try
                    {
                        var copy = UnityEngine.Object.Instantiate(mf.sharedMesh);
                        copy.name = mf.sharedMesh.name + "_scroll";
                        // Assigning the copy to the filter means the shared mesh asset is never
                        // rewritten.
                        mf.mesh = copy; // per-instance instance, non-static
                        slot.mesh = copy;
                        slot.baseUv = copy.uv;
                        // With no UVs, workUv stays null and Apply uses the material path for this
                        // slot.
                        if (slot.baseUv != null && slot.baseUv.Length > 0) slot.workUv = new Vector2[slot.baseUv.Length];
                    }
                    catch { slot.mesh = null; } // fall back to the material path below
                }
                list.Add(slot);
            }
            return list.ToArray();
        }

        // The band axis is the bounds' longest axis. Vertices extremal along that axis
        // map to the two ends of the strip, so the UV channel with the larger spread
        // across those ends is the along-axis one.
        private static bool TrackUvScrollsOnU(Renderer r)
        {
            try
            {
                var mf = r != null ? r.GetComponent<MeshFilter>() : null;
                if (mf == null || mf.sharedMesh == null) return true;
                var mesh = mf.sharedMesh;
                var uv = mesh.uv;
                var verts = mesh.vertices;
                if (uv == null || verts == null || uv.Length != verts.Length || verts.Length < 8) return true;

                var size = mesh.bounds.size;
                // Ties are settled by check order: x wins over z, and z over y; for a size of (2,
                // 1, 2), axis ends as 0.
                int axis = 1; // Y up
                if (size.z >= size.x && size.z >= size.y) axis = 2;
                if (size.x >= size.y && size.x >= size.z) axis = 0;

                float lo = float.MaxValue, hi = float.MinValue;
                Vector2 uLo = Vector2.zero, uHi = Vector2.zero;
                // Samples about 256 vertices at most; for 1000 vertices the step is 3.
                int step = Mathf.Max(1, verts.Length / 256);
                for (int i = 0; i < verts.Length; i += step)
                {
                    float a = axis == 1 ? verts[i].y : (axis == 0 ? verts[i].x : verts[i].z);
                    if (a < lo) { lo = a; uLo = uv[i]; }
                    if (a > hi) { hi = a; uHi = uv[i]; }
                }
                // An equal spread counts as U.
                return Mathf.Abs(uHi.x - uLo.x) >= Mathf.Abs(uHi.y - uLo.y);
            }
            catch { return true; }
        }

        private void LateUpdate()
        {
            if ((_left == null || _left.Length == 0) && (_right == null || _right.Length == 0)) return;
            // Retried each frame in case the controller was not yet a parent when Bind ran.
            if (_controller == null) _controller = GetComponentInParent<HumveeVehicleController>();
            float dt = Time.deltaTime;
            float perMeterU = _repeats / _length;
            float vL = _controller != null ? _controller.TrackSideLinearSpeed(true) : 0f;
            float vR = _controller != null ? _controller.TrackSideLinearSpeed(false) : 0f;
            // same direction as the wheels: moving forward runs the tread rearward.
            _leftOff = Wrap(_leftOff - vL * dt * perMeterU);
            _rightOff = Wrap(_rightOff - vR * dt * perMeterU);
            Apply(_left, _leftOff);
            Apply(_right, _rightOff);
            // Tick against the fastest side.
            if (_controller != null)
            {
                // The audio lookup is cached once found and retried each frame until then.
                if (_trackAudio == null) _trackAudio = GunnerAudio.Of(_controller);
                if (_trackAudio != null)
                    _trackAudio.TickTracks(Mathf.Max(Mathf.Abs(vL), Mathf.Abs(vR)));
            }
        }

        /// <summary>
        /// Keeps the offset in [0, 8); for example -0.2 becomes 7.8.
        /// </summary>
        private static float Wrap(float v) { v %= 8f; return v < 0f ? v + 8f : v; }

        /// <summary>
        /// A struct, so Apply works on a copy, but its arrays and mesh are references and the
        /// writes reach the stored ones.
        /// </summary>
        private struct Slot
        {
            internal Renderer renderer;
            internal Material[] mats;
            internal bool useU;
            internal Mesh mesh;             // null = MPB path
            internal Vector2[] baseUv;
            internal Vector2[] workUv;
        }

        private void Apply(Slot[] slots, float offset)
        {
            if (slots == null) return;
            Vector2 off = Vector2.zero;
            for (int k = 0; k < slots.Length; k++)
            {
                var slot = slots[k];
                off = slot.useU ? new Vector2(offset, 0f) : new Vector2(0f, offset);
                if (slot.mesh != null && slot.baseUv != null && slot.workUv != null)
                {
                    // Rebuilt from the untouched base UVs each frame, so the offset is absolute
                    // and does not pile up.
                    for (var i = 0; i < slot.baseUv.Length; i++) slot.workUv[i] = slot.baseUv[i] + off;
                    slot.mesh.uv = slot.workUv;
                    continue;
                }
                if (slot.renderer != null)
                {
                    // Reading the block first keeps any other properties already set on the
                    // renderer.
                    slot.renderer.GetPropertyBlock(_block);
                    // Both the built-in _MainTex_ST and the URP _BaseMap_ST names are set, with
                    // tiling forced to 1, 1.
                    _block.SetVector("_MainTex_ST", new Vector4(1f, 1f, off.x, off.y));
                    _block.SetVector("_BaseMap_ST", new Vector4(1f, 1f, off.x, off.y));
                    slot.renderer.SetPropertyBlock(_block);
                }
                if (slot.mats != null) for (int i = 0; i < slot.mats.Length; i++)
                {
                    var m = slot.mats[i];
                    if (m == null) continue;
                    m.mainTextureOffset = off;
                    // Offsets every texture property of the material; if listing the names throws,
                    // only _MainTex and _BaseMap are set.
                    try { string[] texNames = m.GetTexturePropertyNames(); for (int k2 = 0; k2 < texNames.Length; k2++) m.SetTextureOffset(texNames[k2], off); }
                    catch { if (m.HasProperty("_MainTex")) m.SetTextureOffset("_MainTex", off); if (m.HasProperty("_BaseMap")) m.SetTextureOffset("_BaseMap", off); }
                    // Unlike the property block, this keeps the material's own tiling in xy and
                    // replaces only the offset in zw.
                    if (m.HasProperty("_MainTex_ST")) { var st = m.GetVector("_MainTex_ST"); st.z = off.x; st.w = off.y; m.SetVector("_MainTex_ST", st); }
                }
            }
        }
    }
}
