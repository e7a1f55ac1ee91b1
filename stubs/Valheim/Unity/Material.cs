// Stand-in for Unity's Material, MaterialPropertyBlock and Shader: nothing is drawn; a material keeps its shader, the
// property values it is given (colour, float, texture by property id), keywords and render queue. Shader.Find keeps
// one Shader per name. Stored collections are replaced on change, never changed in place (safe for field-wise clones).
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new();
        static readonly Dictionary<string, int> ids = new();
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Any non-empty name yields a Shader here, made once and kept; Unity's Shader.Find
            // returns null when no shader has that name.
            if (!shaders.TryGetValue(name, out var s) || !s) shaders[name] = s = new Shader { name = name };
            return s;
        }
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; } }
    }

    public partial class MaterialPropertyBlock
    {
        internal Dictionary<int, object> values = new();
        public bool isEmpty => values.Count == 0;
        public void SetColor(int id, Color value) => values[id] = value;
        public void SetFloat(int id, float value) => values[id] = value;
        public bool HasColor(int id) => values.TryGetValue(id, out var v) && v is Color;
        public bool HasFloat(int id) => values.TryGetValue(id, out var v) && v is float;
        public Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
    }

    public partial class Material : Object
    {
        Dictionary<int, object> values = new();
        HashSet<string> keywords = new();
        int queue = -1;
        public Shader shader { get; set; }
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; values = new(source.values); keywords = new(source.keywords); queue = source.queue;
        }
        /// <summary>
        /// Until set, this stub reports a fixed 2000; Unity reports the shader's own queue.
        /// </summary>
        public int renderQueue { get => queue >= 0 ? queue : 2000; set => queue = value; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        void Set(int id, object value) => values = new(values) { [id] = value };
        /// <summary>
        /// True only once a value was set on this material; Unity answers whether the shader
        /// declares the property.
        /// </summary>
        public bool HasProperty(int id) => values.ContainsKey(id);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public void SetColor(string name, Color value) => Set(Shader.PropertyToID(name), value);
        public Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public void SetFloat(string name, float value) => Set(Shader.PropertyToID(name), value);
        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
        public void SetTexture(string name, Texture value) => Set(Shader.PropertyToID(name), value);
        public Texture GetTexture(int id) => values.TryGetValue(id, out var v) ? v as Texture : null;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public void DisableKeyword(string keyword) { var k = new HashSet<string>(keywords); k.Remove(keyword); keywords = k; }
    }
}
