using System;
using UnityEngine;

namespace HmmwvMod
{
    /// <summary>
    /// Readies bundle materials for the game's shaders, drives lamp emission, and makes the plain
    /// materials the effects draw with (tracers, fire, casings).
    /// </summary>
    internal static class MaterialShaderFixer
    {
        // Words that mark a lamp material (the headlights' own renderer/material hints, without the windows' "glass").
        private static readonly string[] LampWords = { "lamp", "light", "lens", "fary", "signal", "marker" };

        private static Material _lineMaterial;
        private static Texture2D _blob;

        /// <summary>
        /// Rebinds every material under root to the game's shader of the same name. A shader the game
        /// lacks (or the pink error shader) falls back to Standard, or to a particle shader on effects.
        /// </summary>
        internal static void FixRecursive(GameObject root)
        {
            // Counts fallback uses per material slot. The count only drives the warning after the
            // loop.
            int fallback = 0;
            // Includes inactive children. Because this edits sharedMaterials, every renderer using
            // the same material asset sees the change.
            foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
            {
                // Effect renderers fall back to an unlit blended particle shader instead of
                // Standard.
                bool fx = r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer;
                foreach (Material mat in r.sharedMaterials)
                {
                    if (mat == null) continue;
                    string shaderName = mat.shader != null ? mat.shader.name : "";
                    // An empty name or the pink error shader skips the lookup and goes straight to
                    // the fallback. Looking up the error shader by name would keep the material
                    // pink.
                    Shader shader = shaderName.Length > 0 && shaderName.IndexOf("InternalError", StringComparison.OrdinalIgnoreCase) < 0
                        ? Shader.Find(shaderName)
                        : null;
                    if (shader == null)
                    {
                        shader = fx ? FxShader() : Shader.Find("Standard");
                        fallback++;
                    }

                    // With no fallback shader either, the material is left exactly as it was.
                    if (shader == null) continue;
                    // Setting the shader resets the queue: keep the authored one (glass stays transparent).
                    int queue = mat.renderQueue;
                    mat.shader = shader;
                    mat.renderQueue = queue;
                }
            }

            if (fallback > 0)
                Plugin.Log.LogWarning($"Shader fix on '{root.name}': {fallback} material slot(s) had no game shader, fallback used.");
        }

        /// <summary>Tracer/trail line: shared alpha-blended material, colour fading from start to end along the line.</summary>
        internal static void ApplyLine(LineRenderer lr, Color start, Color end)
        {
            // Created once and shared by every line, so each line's colour comes from its start
            // and end colours, not from the material.
            if (_lineMaterial == null)
                _lineMaterial = MakeFx(Color.white, false);
            lr.sharedMaterial = _lineMaterial;
            lr.startColor = start;
            lr.endColor = end;
        }

        /// <summary>Particle look: a soft blob on an effect material tinted by colour.</summary>
        internal static void ApplyParticle(ParticleSystem ps, Color color, bool additive)
        {
            // A new material on every call, so each particle system keeps its own tint.
            Material mat = MakeFx(color, additive);
            if (mat == null) return;
            mat.mainTexture = FxBlobTexture();
            ps.GetComponent<ParticleSystemRenderer>().material = mat;
        }

        /// <summary>Paints a renderer with a plain opaque material; keeps its own when Standard is missing.</summary>
        internal static void ApplySolid(Renderer r, Color color, string name)
        {
            if (r == null) return;
            Material mat = MakeSolid(color, name);
            if (mat != null) r.sharedMaterial = mat;
        }

        /// <summary>
        /// Unlit effect material tinted by colour, blended additively or by alpha, drawn in the transparent
        /// queue without depth writes. Null when no effect shader is found.
        /// </summary>
        internal static Material MakeFx(Color color, bool additive)
        {
            // When there is no additive shader, additive requests use the alpha-blend shader, with
            // One as the destination blend.
            Shader shader = (additive ? AdditiveShader() : null) ?? FxShader();
            if (shader == null) return null;
            // Queue 3000 is Unity's Transparent queue, which draws after opaque geometry.
            var mat = new Material(shader)
            {
                name = additive ? "fx_additive" : "fx_alpha",
                color = color,
                renderQueue = 3000,
            };
            mat.SetInt("_SrcBlend", 5);                    // SrcAlpha
            mat.SetInt("_DstBlend", additive ? 1 : 10);    // One / OneMinusSrcAlpha
            // No depth writes, so overlapping effect quads don't hide one another.
            mat.SetInt("_ZWrite", 0);
            return mat;
        }

        /// <summary>Plain Standard material of one colour; null when Standard is missing.</summary>
        internal static Material MakeSolid(Color color, string name)
        {
            Shader shader = Shader.Find("Standard");
            if (shader == null) return null;
            return new Material(shader) { name = name, color = color };
        }

        /// <summary>Soft round white blob (alpha falls off to the edge), made once.</summary>
        internal static Texture FxBlobTexture()
        {
            if (_blob == null)
            {
                // Cached in a static field, so every particle material shares this one texture.
                _blob = HumveeExhaust.CreateSmokeTexture(64);
                _blob.name = "fx_blob";
            }

            return _blob;
        }

        /// <summary>Standard in opaque mode: no blending, depth writes on, geometry queue.</summary>
        internal static void ForceOpaque(Material mat)
        {
            // _Mode 0 is Standard's Opaque mode. The blend, depth, keyword and queue settings
            // below must match it.
            mat.SetInt("_Mode", 0);
            mat.SetInt("_SrcBlend", 1);   // One
            mat.SetInt("_DstBlend", 0);   // Zero
            mat.SetInt("_ZWrite", 1);
            mat.DisableKeyword("_ALPHATEST_ON");
            mat.DisableKeyword("_ALPHABLEND_ON");
            mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            // 2000 is the Geometry queue.
            mat.renderQueue = 2000;
        }

        /// <summary>"Material.001 (Instance)" -> "material.001": lower case, without the instance suffix.</summary>
        internal static string NormalizeMatName(string name)
        {
            string n = name.ToLowerInvariant();
            int paren = n.IndexOf(" (instance)", StringComparison.Ordinal);
            // Everything from the first suffix onward is dropped, then whitespace is trimmed:
            // "Body (Instance) (Instance)" becomes "body".
            if (paren >= 0) n = n.Substring(0, paren);
            return n.Trim();
        }

        /// <summary>
        /// Turns emission on for a lamp material: the _EMISSION keyword, the map it glows through and
        /// its colour (black = dark until the lights drive it).
        /// </summary>
        internal static void SetupEmission(Material mat, Texture tex, Color color)
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetTexture("_EmissionMap", tex);
            mat.SetColor("_EmissionColor", color);
        }

        /// <summary>A lamp authored as emissive: its emission colour (any channel above 0.01) is its "on" colour.</summary>
        internal static bool TryGetLampOnColor(Material mat, out Color on)
        {
            on = Color.black;
            if (!mat.HasProperty("_EmissionColor")) return false;
            Color c = mat.GetColor("_EmissionColor");
            // Alpha is ignored, and the returned colour has alpha 1. A colour whose brightest
            // channel is 0.01 or less counts as unlit.
            if (Mathf.Max(c.r, Mathf.Max(c.g, c.b)) <= 0.01f) return false;
            on = new Color(c.r, c.g, c.b);
            return true;
        }

        /// <summary>True when the material's name holds a lamp word: lamp, light, lens, fary, signal or marker.</summary>
        internal static bool IsLampMaterialName(string name)
        {
            string n = NormalizeMatName(name);
            foreach (string word in LampWords)
            {
                // This is a substring match, so "Highlight_Mat" also counts as a lamp.
                if (n.Contains(word)) return true;
            }

            return false;
        }

        // The effect shaders the mod names, first found wins.
        private static Shader FxShader() =>
            Shader.Find("Sprites/Default")
            ?? Shader.Find("Legacy Shaders/Particles/Alpha Blended")
            ?? Shader.Find("Particles/Alpha Blended");

        // The game's additive particle shader, when it has one.
        private static Shader AdditiveShader() =>
            Shader.Find("Legacy Shaders/Particles/Additive")
            ?? Shader.Find("Particles/Additive");
    }
}
