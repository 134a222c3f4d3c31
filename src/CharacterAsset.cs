/*
 * Reads a binary joint-and-mesh file, then an optional skin file and a PNG texture from one
 * folder, and builds Unity meshes and keyframed clips from them. Load checks counts, indices and
 * trailing bytes, and throws InvalidDataException on any mismatch after disposing whatever it
 * already created. Skin data attaches bone weights and bindposes to the first part's mesh only.
 * The same weights and sole vertex list let SoleHeight skin selected vertices on the CPU.
 * Clip.Sample writes blended local poses onto a caller's joint array, which must line up index for
 * index with Parts.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace TorraTix
{
    // Loads the segmented character asset: joints with mesh segments,
    // animation clips, optional skin weights and the texture.
    internal sealed class CharacterAsset
    {
        /// <summary>
        /// Parent is the index of an earlier part or -1 for a root, and Bind is the local offset
        /// from that parent. Vertices keeps the loaded positions for CPU-side skinning.
        /// </summary>
        internal sealed class Part
        {
            public string Name;
            public int Parent;
            public Vector3 Bind;
            public Mesh Mesh;
            public Vector3[] Vertices;
        }

        /// <summary>
        /// Rotations and Offsets are indexed [frame][part], with at least two frames spaced evenly
        /// over Duration.
        /// </summary>
        internal sealed class Clip
        {
            public string Name;
            public float Duration;
            public bool Loop;
            public Quaternion[][] Rotations;
            public Vector3[][] Offsets;

            /// <summary>
            /// joints.Length must not exceed the part count, because each joint reads the frame
            /// entry at its own index.
            /// </summary>
            public void Sample(float time, Transform[] joints, Part[] parts, float blend)
            {
                float sampleTime = Loop ? Mathf.Repeat(time, Duration)
                    : Mathf.Clamp(time, 0f, Duration);
                // With 5 frames and Duration 2, time 1.25 gives rate 2.5, so frames 2 and 3 are
                // mixed half and half. A looping clip repeats time into [0, Duration), while a
                // clamped clip at its end lands exactly on the last frame.
                float rate = sampleTime / Duration * (Rotations.Length - 1);
                int a = Mathf.Min((int)rate, Rotations.Length - 1);
                int b = Mathf.Min(a + 1, Rotations.Length - 1);
                for (int i = 0; i < joints.Length; i++)
                {
                    Quaternion rot = Quaternion.Slerp(Rotations[a][i], Rotations[b][i], rate - a);
                    // Keyframe offsets are relative to the bind position, not absolute local
                    // positions.
                    Vector3 offset = parts[i].Bind
                        + Vector3.Lerp(Offsets[a][i], Offsets[b][i], rate - a);
                    // A blend of 1 snaps to the sampled pose. Smaller values move only part of the
                    // way, so repeated calls ease toward it.
                    joints[i].localRotation = Quaternion.Slerp(joints[i].localRotation, rot, blend);
                    joints[i].localPosition = Vector3.Lerp(joints[i].localPosition, offset, blend);
                }
            }
        }

        /// <summary>
        /// Keyed by clip name, and Load requires Idle, Walk, Chase and Attack. SkinWeights,
        /// SkinBindposes and SoleVertices stay null when no skin file exists.
        /// </summary>
        public readonly Dictionary<string, Clip> Clips = new();
        public Part[] Parts;
        public Texture2D Texture;
        public BoneWeight[] SkinWeights;
        public Matrix4x4[] SkinBindposes;
        public int[] SoleVertices;

        /// <summary>
        /// Must run after Parts is loaded. The file holds a header, one four-bone weight record per
        /// vertex of the first part, and then the sole vertex indices.
        /// </summary>
        private void LoadSkin(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path)))
            {
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "SKN1")
                {
                    throw new InvalidDataException("Unknown skin version");
                }
                // The weight count must equal the first part's vertex count exactly, because the
                // weights are assigned to that mesh.
                int vertices = Count(r, 200000);
                if (vertices != Parts[0].Vertices.Length)
                {
                    throw new InvalidDataException("Skin vertex count mismatch");
                }
                SkinWeights = new BoneWeight[vertices];
                for (int i = 0; i < vertices; i++)
                {
                    int a = r.ReadInt32(), b = r.ReadInt32(), c = r.ReadInt32(), d = r.ReadInt32();
                    float wa = r.ReadSingle(), wb = r.ReadSingle(), wc = r.ReadSingle(), wd = r.ReadSingle();
                    // Indices must address an existing part, and weights must be non-negative and
                    // sum to 1 within 0.001. The explicit NaN check is needed because every
                    // comparison with NaN is false.
                    if (a < 0 || b < 0 || c < 0 || d < 0
                        || a >= Parts.Length || b >= Parts.Length
                        || c >= Parts.Length || d >= Parts.Length
                        || wa < 0 || wb < 0 || wc < 0 || wd < 0
                        || float.IsNaN(wa + wb + wc + wd) || Mathf.Abs(wa + wb + wc + wd - 1f) > 0.001f)
                    {
                        throw new InvalidDataException("Invalid skin weights");
                    }
                    SkinWeights[i] = new BoneWeight
                    {
                        boneIndex0 = a, boneIndex1 = b, boneIndex2 = c, boneIndex3 = d,
                        weight0 = wa, weight1 = wb, weight2 = wc, weight3 = wd,
                    };
                }
                // There can be at most one sole entry per vertex, and at least one is required, so
                // SoleHeight never returns infinity.
                int soleCount = Count(r, vertices);
                if (soleCount == 0)
                {
                    throw new InvalidDataException("No sole vertices");
                }
                SoleVertices = new int[soleCount];
                for (int i = 0; i < soleCount; i++)
                {
                    SoleVertices[i] = r.ReadInt32();
                    if (SoleVertices[i] < 0 || SoleVertices[i] >= vertices)
                    {
                        throw new InvalidDataException("Invalid sole vertex");
                    }
                }
                if (r.BaseStream.Position != r.BaseStream.Length)
                {
                    throw new InvalidDataException("Trailing skin bytes");
                }
            }
            // Bindposes are the inverse absolute joint positions.
            SkinBindposes = new Matrix4x4[Parts.Length];
            // Parents always precede children (Load enforces it), so one forward pass accumulates
            // positions. E.g. parent (0,1,0) with child Bind (0,0.5,0) gives absolute (0,1.5,0)
            // and bindpose Translate(0,-1.5,0). The bindposes carry translation only.
            Vector3[] absolute = new Vector3[Parts.Length];
            for (int i = 0; i < Parts.Length; i++)
            {
                absolute[i] = Parts[i].Bind
                    + (Parts[i].Parent >= 0 ? absolute[Parts[i].Parent] : Vector3.zero);
                SkinBindposes[i] = Matrix4x4.Translate(-absolute[i]);
            }
            // Only the first part's mesh becomes skinned.
            Parts[0].Mesh.boneWeights = SkinWeights;
            Parts[0].Mesh.bindposes = SkinBindposes;
        }

        // Exact world sole after skinning, independent of clipping planes.
        public float SoleHeight(Transform[] bones, Matrix4x4[] matrices)
        {
            // matrices must be at least bones.Length long, with bones index-aligned to Parts. Each
            // bone's world matrix times its bindpose is stored there, and each sole vertex is
            // skinned as the weighted sum of its four transformed positions; the lowest world y
            // wins. This requires the skin file to have been loaded.
            for (int i = 0; i < bones.Length; i++)
            {
                matrices[i] = bones[i].localToWorldMatrix * SkinBindposes[i];
            }
            float low = float.PositiveInfinity;
            foreach (int index in SoleVertices)
            {
                BoneWeight weight = SkinWeights[index];
                Vector3 source = Parts[0].Vertices[index];
                Vector3 world = matrices[weight.boneIndex0].MultiplyPoint3x4(source) * weight.weight0
                    + matrices[weight.boneIndex1].MultiplyPoint3x4(source) * weight.weight1
                    + matrices[weight.boneIndex2].MultiplyPoint3x4(source) * weight.weight2
                    + matrices[weight.boneIndex3].MultiplyPoint3x4(source) * weight.weight3;
                low = Mathf.Min(low, world.y);
            }
            return low;
        }

        /// <summary>
        /// Rejects negative or oversized counts before any array is allocated from them.
        /// </summary>
        private static int Count(BinaryReader r, int max)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > max)
            {
                throw new InvalidDataException("Invalid asset count: " + n);
            }
            return n;
        }

        /// <summary>
        /// Names are UTF-8 with at most 128 bytes. A short read throws instead of yielding a
        /// truncated name.
        /// </summary>
        private static string String(BinaryReader r)
        {
            int length = Count(r, 128);
            byte[] bytes = r.ReadBytes(length);
            if (bytes.Length != length)
            {
                throw new EndOfStreamException();
            }
            return Encoding.UTF8.GetString(bytes);
        }

        private static Vector3 Vector(BinaryReader r)
        {
            return new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        public static CharacterAsset Load(string folder)
        {
            var asset = new CharacterAsset();
            // Any exception, including a missing file, disposes the meshes and texture made so far
            // before being rethrown.
            try
            {
                // Layout: header, part count 1..64, then for each part its name, parent, bind,
                // vertex count, index count, position/normal/uv records and indices. Then comes a
                // clip count 0..16 and, per clip, its name, duration, loop flag, frame count and a
                // rotation plus offset for every part in every frame.
                using (var r = new BinaryReader(File.OpenRead(Path.Combine(folder, "landevex.hmr"))))
                {
                    if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "HMR1")
                    {
                        throw new InvalidDataException("Unknown asset version");
                    }
                    int partCount = Count(r, 64);
                    if (partCount == 0)
                    {
                        throw new InvalidDataException("No joints");
                    }
                    asset.Parts = new Part[partCount];
                    for (int i = 0; i < partCount; i++)
                    {
                        var part = new Part { Name = String(r), Parent = r.ReadInt32(), Bind = Vector(r) };
                        asset.Parts[i] = part;
                        // Requiring Parent < i keeps the hierarchy acyclic and ordered
                        // parent-first.
                        if (part.Parent < -1 || part.Parent >= i)
                        {
                            throw new InvalidDataException("Invalid joint parent");
                        }
                        int vertexCount = Count(r, 200000);
                        int indexCount = Count(r, 600000);
                        // Indices must form whole triangles.
                        if (indexCount % 3 != 0)
                        {
                            throw new InvalidDataException("Invalid triangles");
                        }
                        var vertices = new Vector3[vertexCount];
                        var normals = new Vector3[vertexCount];
                        var uvs = new Vector2[vertexCount];
                        for (int v = 0; v < vertexCount; v++)
                        {
                            vertices[v] = Vector(r);
                            normals[v] = Vector(r);
                            uvs[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                        }
                        // Every triangle is also added with reversed winding,
                        // so the faces render from both sides.
                        var triangles = new int[indexCount * 2];
                        for (int t = 0; t < indexCount; t++)
                        {
                            int vertex = r.ReadInt32();
                            if (vertex < 0 || vertex >= vertexCount)
                            {
                                throw new InvalidDataException("Invalid vertex index");
                            }
                            triangles[t] = vertex;
                        }
                        for (int t = 0; t < indexCount; t += 3)
                        {
                            // Triangle (a,b,c) stored at t gets its reversed copy (c,b,a) at
                            // indexCount + t.
                            triangles[indexCount + t] = triangles[t + 2];
                            triangles[indexCount + t + 1] = triangles[t + 1];
                            triangles[indexCount + t + 2] = triangles[t];
                        }
                        // 32-bit indices are required because a part may have up to 200000
                        // vertices, beyond the 65535 reachable with 16-bit indices.
                        part.Mesh = new Mesh { name = "Landevex_" + part.Name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
                        part.Mesh.vertices = vertices;
                        part.Mesh.normals = normals;
                        part.Mesh.uv = uvs;
                        part.Vertices = vertices;
                        part.Mesh.triangles = triangles;
                        part.Mesh.RecalculateBounds();
                    }
                    int clipCount = Count(r, 16);
                    for (int c = 0; c < clipCount; c++)
                    {
                        var clip = new Clip { Name = String(r), Duration = r.ReadSingle(), Loop = r.ReadInt32() != 0 };
                        // Writing the test as !(Duration > 0) also rejects NaN, and infinity is
                        // rejected separately.
                        if (!(clip.Duration > 0) || float.IsInfinity(clip.Duration))
                        {
                            throw new InvalidDataException("Invalid duration");
                        }
                        int frames = Count(r, 10000);
                        // Sample interpolates between neighbouring frames, so a clip needs at
                        // least two.
                        if (frames < 2)
                        {
                            throw new InvalidDataException("Clip needs two samples");
                        }
                        clip.Rotations = new Quaternion[frames][];
                        clip.Offsets = new Vector3[frames][];
                        for (int f = 0; f < frames; f++)
                        {
                            clip.Rotations[f] = new Quaternion[partCount];
                            clip.Offsets[f] = new Vector3[partCount];
                            for (int p = 0; p < partCount; p++)
                            {
                                clip.Rotations[f][p] = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                                clip.Offsets[f][p] = Vector(r);
                            }
                        }
                        // A duplicate clip name makes Dictionary.Add throw, which fails the whole
                        // load.
                        asset.Clips.Add(clip.Name, clip);
                    }
                    if (r.BaseStream.Position != r.BaseStream.Length)
                    {
                        throw new InvalidDataException("Trailing asset bytes");
                    }
                }
                foreach (var required in new[] { "Idle", "Walk", "Chase", "Attack" })
                {
                    if (!asset.Clips.ContainsKey(required))
                    {
                        throw new InvalidDataException("Missing clip " + required);
                    }
                }
                string skin = Path.Combine(folder, "landevex.skin");
                // The skin file is optional, but a skin file that is present and invalid still
                // fails the load.
                if (File.Exists(skin))
                {
                    asset.LoadSkin(skin);
                }
                // The 2×2 size is only a starting size, because LoadImage resizes the texture to
                // the PNG. Point filtering and clamping keep texels sharp and prevent edge
                // bleeding.
                asset.Texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "LandevexArmor" };
                asset.Texture.filterMode = FilterMode.Point;
                asset.Texture.wrapMode = TextureWrapMode.Clamp;
                if (!ImageConversion.LoadImage(asset.Texture, File.ReadAllBytes(Path.Combine(folder, "landevex.png"))))
                {
                    throw new InvalidDataException("Texture could not be loaded");
                }
                return asset;
            }
            catch
            {
                asset.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Tolerates a partially loaded asset with null parts, meshes or texture. Object.Destroy
        /// defers the actual destruction until the end of the frame.
        /// </summary>
        public void Dispose()
        {
            if (Parts != null)
            {
                foreach (var part in Parts)
                {
                    if (part?.Mesh) UnityEngine.Object.Destroy(part.Mesh);
                }
            }
            if (Texture) UnityEngine.Object.Destroy(Texture);
        }
    }
}
