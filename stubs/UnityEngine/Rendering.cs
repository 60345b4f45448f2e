// Stand-in for the Unity engine's meshes, materials, textures, colliders and asset bundles: they keep what
// they are given and draw nothing. AssetBundle reads no bundle: the asset format is not rebuilt.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { On }
    public enum IndexFormat { UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Trilinear }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles = new int[0];
        public Bounds bounds;
        public Rendering.IndexFormat indexFormat;

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        /// <summary>
        /// The channel is ignored and the given list always replaces uv.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        public void SetTriangles(List<int> inTriangles, int submesh) => triangles = inTriangles.ToArray();
        /// <summary>
        /// Both are empty here; Unity computes normals and tangents from the triangles.
        /// </summary>
        public void RecalculateNormals() { }
        public void RecalculateTangents() { }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
    }

    public class MeshRenderer : Renderer
    {
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
    }

    public class LODGroup : Component { }

    public class Collider : Component { }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; }
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only "piece" is known here, as layer 10; Unity looks names up in the project's layers,
        /// and it too gives -1 for an unknown name.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName == "piece" ? 10 : -1;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Never null here; Unity returns null for a shader it can't find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        public int anisoLevel { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) => Reinitialize(width, height);

        public void Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect and pivot are ignored; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture };
    }

    // A material keeps the shader, properties, textures and keywords it is given; its shader has every property.
    public class Material : Object
    {
        private readonly Dictionary<string, object> _properties;
        private readonly HashSet<string> _keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            _properties = new Dictionary<string, object>();
            _keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Color color { get => Get("_Color", Color.white); set => SetColor("_Color", value); }

        /// <summary>
        /// Always true here; in Unity it depends on the shader.
        /// </summary>
        public bool HasProperty(string name) => true;
        public void SetFloat(string name, float value) => _properties[name] = value;
        public void SetColor(string name, Color value) => _properties[name] = value;
        public void SetTexture(string name, Texture value) => _properties[name] = value;
        public Texture GetTexture(string name) => Get<Texture>(name, null);
        public string[] GetTexturePropertyNames() => _properties.Where(p => p.Value is Texture).Select(p => p.Key).ToArray();
        public void SetTextureScale(string name, Vector2 value) => _properties[name + "_Scale"] = value;
        public Vector2 GetTextureScale(string name) => Get(name + "_Scale", Vector2.one);
        public void SetTextureOffset(string name, Vector2 value) => _properties[name + "_Offset"] = value;
        public Vector2 GetTextureOffset(string name) => Get(name + "_Offset", Vector2.zero);
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
        public void DisableKeyword(string keyword) => _keywords.Remove(keyword);

        private T Get<T>(string name, T fallback) => _properties.TryGetValue(name, out object v) && v is T t ? t : fallback;
    }

    public class AssetBundle : Object
    {
        // No bundle format is read: every file answers as one that can't be loaded.
        public static AssetBundle LoadFromFile(string path) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public T[] LoadAllAssets<T>() where T : Object => new T[0];
    }
}
