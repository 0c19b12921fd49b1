// Stand-in for the Unity engine's meshes, renderers, materials and textures. Nothing is drawn:
// settings only a renderer would use just keep their values, and what a caller reads back, such as
// bounds and decoded image sizes, is computed.
using System;
using System.Collections.Generic;
using StbImageSharp;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }

    public enum TextureWrapMode { Repeat, Clamp, Mirror }

    public enum FilterMode { Point, Bilinear, Trilinear }

    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 = 4 }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public class Mesh : Object
    {
        readonly List<(string name, float weight, Vector3[] deltaVertices, Vector3[] deltaNormals)> blendShapes = new List<(string, float, Vector3[], Vector3[])>();
        int[][] subMeshes = new int[1][];

        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; }
        public Vector2[] uv { get; set; }
        public Vector2[] uv2 { get; set; }
        public BoneWeight[] boneWeights { get; set; }
        public Matrix4x4[] bindposes { get; set; }
        public Bounds bounds { get; private set; }

        public int subMeshCount
        {
            get => subMeshes.Length;
            set => Array.Resize(ref subMeshes, value);
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds)
        {
            subMeshes[submesh] = triangles;
            if (calculateBounds) RecalculateBounds();
        }

        /// <summary>
        /// deltaTangents is ignored here, while Unity stores the tangent deltas with each frame.
        /// </summary>
        public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
        {
            blendShapes.Add((shapeName, frameWeight, deltaVertices, deltaNormals));
        }

        public void RecalculateBounds()
        {
            var result = vertices.Length > 0 ? new Bounds(vertices[0], Vector3.zero) : new Bounds();
            foreach (var vertex in vertices) result.Encapsulate(vertex);
            bounds = result;
        }

        /// <summary>
        /// Tangents only matter to a renderer.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool receiveShadows { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> blendShapeWeights = new Dictionary<int, float>();

        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Mesh sharedMesh { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public Bounds localBounds { get; set; }

        /// <summary>
        /// The world box around localBounds placed by the root bone, or by this renderer without one.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                var matrix = (rootBone != null ? rootBone : transform).localToWorldMatrix;
                Vector3 low = localBounds.min, high = localBounds.max;
                var result = new Bounds(matrix.MultiplyPoint3x4(low), Vector3.zero);
                for (int corner = 1; corner < 8; corner++)
                    result.Encapsulate(matrix.MultiplyPoint3x4(new Vector3((corner & 1) != 0 ? high.x : low.x, (corner & 2) != 0 ? high.y : low.y, (corner & 4) != 0 ? high.z : low.z)));
                return result;
            }
        }

        public void SetBlendShapeWeight(int index, float value) { blendShapeWeights[index] = value; }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

        /// <summary>
        /// Any name yields a shader here, made on first request and shared afterward; Unity returns
        /// null for a name it cannot find.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!shaders.TryGetValue(name, out var shader)) shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    /// <summary>
    /// A material has the properties that were set on it or on the material it was copied from.
    /// </summary>
    public class Material : Object
    {
        readonly Dictionary<string, object> properties;
        readonly HashSet<string> keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            properties = new Dictionary<string, object>();
            keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            properties = new Dictionary<string, object>(source.properties);
            keywords = new HashSet<string>(source.keywords);
        }

        public Shader shader { get; set; }

        /// <summary>
        /// True here only for names passed to the setters, with scale and offset under suffixed
        /// keys; Unity instead answers whether the material's shader declares the property, set or
        /// not.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetTexture(string name, Texture2D value) { properties[name] = value; }
        public void SetTextureScale(string name, Vector2 value) { properties[name + "_Scale"] = value; }
        public void SetTextureOffset(string name, Vector2 value) { properties[name + "_Offset"] = value; }
        public void SetColor(string name, Color value) { properties[name] = value; }
        public void SetFloat(string name, float value) { properties[name] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { keywords.Remove(keyword); }
    }

    public class Texture2D : Object
    {
        /// <summary>
        /// Format, mip chain and linear are dropped and only the size is kept; Unity records the
        /// format and allocates the pixel data.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            this.width = width;
            this.height = height;
        }

        public static Texture2D whiteTexture { get; } = new Texture2D(4, 4, TextureFormat.RGBA32, false, false) { name = "UnityWhite" };

        public int width { get; internal set; }
        public int height { get; internal set; }
        public TextureWrapMode wrapModeU { get; set; }
        public TextureWrapMode wrapModeV { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Takes the texture's size from the image; false when the data does not decode.
        /// </summary>
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            try
            {
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.width = image.Width;
                tex.height = image.Height;
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
