// Stand-in for Unity's Material and Shader (not the real engine): a material holds the named values set on it
// (a new one holds "_Color" = white); Shader.Find gives one named shader per name.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Material : Object
    {
        private Dictionary<string, Color> m_Colors = new Dictionary<string, Color> { ["_Color"] = Color.white };
        private Dictionary<string, Vector4> m_Vectors = new Dictionary<string, Vector4>();
        private Dictionary<string, float> m_Floats = new Dictionary<string, float>();
        private Dictionary<string, Texture> m_Textures = new Dictionary<string, Texture>();
        private HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            renderQueue = source.renderQueue;
            CopyValuesFrom(source);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public Vector2 mainTextureOffset
        {
            get { Vector4 st = GetVector("_MainTex_ST"); return new Vector2(st.z, st.w); }
            set => SetTextureOffset("_MainTex", value);
        }

        /// <summary>
        /// Unity answers from the shader's declared properties; here only names that have been set
        /// count, plus "_Color" from construction, and the shader is not looked at.
        /// </summary>
        public bool HasProperty(string name) =>
            m_Colors.ContainsKey(name) || m_Vectors.ContainsKey(name) || m_Floats.ContainsKey(name) || m_Textures.ContainsKey(name);

        public void SetColor(string name, Color value) => m_Colors[name] = value;
        public Color GetColor(string name) => m_Colors.TryGetValue(name, out Color c) ? c : default;
        public void SetVector(string name, Vector4 value) => m_Vectors[name] = value;
        public Vector4 GetVector(string name) => m_Vectors.TryGetValue(name, out Vector4 v) ? v : default;
        public void SetInt(string name, int value) => m_Floats[name] = value;
        public void SetTexture(string name, Texture value) => m_Textures[name] = value;
        public Texture GetTexture(string name) => m_Textures.TryGetValue(name, out Texture t) ? t : null;
        public string[] GetTexturePropertyNames() => m_Textures.Keys.ToArray();

        /// <summary>Kept as the texture's "NAME_ST" vector (scale x, y, offset x, y), as the shaders see it.</summary>
        public void SetTextureOffset(string name, Vector2 value)
        {
            Vector4 st = m_Vectors.TryGetValue(name + "_ST", out Vector4 v) ? v : new Vector4(1f, 1f, 0f, 0f);
            m_Vectors[name + "_ST"] = new Vector4(st.x, st.y, value.x, value.y);
        }

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_Keywords.Remove(keyword);

        private void CopyValuesFrom(Material source)
        {
            m_Colors = new Dictionary<string, Color>(source.m_Colors);
            m_Vectors = new Dictionary<string, Vector4>(source.m_Vectors);
            m_Floats = new Dictionary<string, float>(source.m_Floats);
            m_Textures = new Dictionary<string, Texture>(source.m_Textures);
            m_Keywords = new HashSet<string>(source.m_Keywords);
        }

        internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.CopyValuesFrom(this);
            return copy;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Found = new Dictionary<string, Shader>();

        private Shader() { }

        /// <summary>
        /// Never null here: any name gets a shader, one cached per name. Unity gives null for a
        /// shader it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!s_Found.TryGetValue(name, out Shader s)) s_Found[name] = s = new Shader { name = name };
            return s;
        }
    }
}
