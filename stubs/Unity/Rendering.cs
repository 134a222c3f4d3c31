// Stand-in for the Unity engine's rendering types: meshes, renderers, materials, textures, the
// camera and the animator. Nothing is drawn; each keeps what it is given.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public enum SkinQuality { Auto, Bone1, Bone2, Bone4 }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }

    public sealed class Mesh : Object
    {
        Vector3[] vertexArray = new Vector3[0], normalArray = new Vector3[0];
        Vector2[] uvArray = new Vector2[0];
        int[] triangleArray = new int[0];
        BoneWeight[] weightArray = new BoneWeight[0];
        Matrix4x4[] bindposeArray = new Matrix4x4[0];
        public Rendering.IndexFormat indexFormat;
        public Bounds bounds;
        // As in the engine, the arrays go in and come out as copies.
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])normalArray.Clone(); set => normalArray = (Vector3[])value.Clone(); }
        public Vector2[] uv { get => (Vector2[])uvArray.Clone(); set => uvArray = (Vector2[])value.Clone(); }
        /// <summary>
        /// Unity rejects an index list whose length is not a multiple of three, or which points
        /// past the vertices, and logs an error. This stub stores any list as given.
        /// </summary>
        public int[] triangles { get => (int[])triangleArray.Clone(); set => triangleArray = (int[])value.Clone(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weightArray.Clone(); set => weightArray = (BoneWeight[])value.Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindposeArray.Clone(); set => bindposeArray = (Matrix4x4[])value.Clone(); }
        public void RecalculateBounds() { bounds = Bounds.Around(vertexArray); }
        public void MarkDynamic() { }
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Returns a new shader for any name, whereas Unity returns null when no shader has that
        /// name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        readonly HashSet<string> keywords = new HashSet<string>();
        public Material(Shader shader) { name = shader.name; }
        public Material(Material source) { name = source.name; foreach (var p in source.properties) properties[p.Key] = p.Value; }
        /// <summary>
        /// Always true here, whereas Unity answers whether the material's shader declares the
        /// property.
        /// </summary>
        public bool HasProperty(string property) => true;
        public void SetTexture(string property, Texture2D value) { properties[property] = value; }
        public void SetColor(string property, Color value) { properties[property] = value; }
        public void SetFloat(string property, float value) { properties[property] = value; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
    }

    public sealed class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public FilterMode filterMode;
        public TextureWrapMode wrapMode;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
    }

    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        /// <summary>PNG only: checks the signature and the IHDR chunk and takes the size from it.</summary>
        public static bool LoadImage(Texture2D texture, byte[] data)
        {
            // Unlike Unity, which also decodes JPG data and fills the texture's pixels, this stub
            // rejects JPG and keeps only the width and height.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(Signature) || System.Text.Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
            int width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19], height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            if (width <= 0 || height <= 0) return false;
            texture.width = width;
            texture.height = height;
            return true;
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public bool forceRenderingOff;
        public Material sharedMaterial;
        internal virtual Mesh drawn => GetComponent<MeshFilter>()?.sharedMesh;
        /// <summary>The world box around the drawn mesh's corners.</summary>
        public Bounds bounds
        {
            get
            {
                var mesh = drawn;
                if (!mesh) return new Bounds(transform.position, Vector3.zero);
                Vector3 min = mesh.bounds.min, max = mesh.bounds.max;
                var matrix = transform.localToWorldMatrix;
                return Bounds.Around(Enumerable.Range(0, 8).Select(i =>
                    matrix.MultiplyPoint3x4(new Vector3((i & 1) == 0 ? min.x : max.x, (i & 2) == 0 ? min.y : max.y, (i & 4) == 0 ? min.z : max.z))));
            }
        }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh;
        public Transform[] bones;
        public Transform rootBone;
        public SkinQuality quality;
        public bool updateWhenOffscreen;
        public Bounds localBounds;
        internal override Mesh drawn => sharedMesh;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main => Resources.FindObjectsOfTypeAll<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.tag == "MainCamera");
    }

    public struct AnimatorStateInfo
    {
        internal string state;
        public float normalizedTime { get; internal set; }
        public bool IsName(string name) => state == name;
    }

    /// <summary>Plays the named state; its normalized time runs one a second, never in transition.</summary>
    public sealed class Animator : Behaviour
    {
        string state = "";
        float since;
        public AnimatorCullingMode cullingMode;
        public void Play(string stateName) { state = stateName; since = Time.time; }
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layer) => new AnimatorStateInfo { state = state, normalizedTime = Time.time - since };
        public bool IsInTransition(int layer) => false;
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layer) => default;
    }
}
