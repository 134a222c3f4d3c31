/*
 * Builds the world each test runs in and the asset files it loads. Session redirects the console
 * into a log, clears the simulated scene and the Photon state, then creates the level and the
 * plug-in in the order asked for and steps two 1/60 s frames. Disposing it destroys the plug-in
 * and fails the test if an exception was logged. SwappedFile and AssetSpec write replacement files
 * next to the plug-in's DLL; they must be in place before the Session is created, because the
 * plug-in reads them as it loads. The scene, the console and those files are all process-wide,
 * which is why test parallelization is disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using TorraTix;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorraTix.Tests
{
    /// <summary>
    /// Loads the plug-in as the loader does, in a cleared scene with the game's level, and destroys it
    /// at the end whatever happens. The plug-in's log is captured.
    /// </summary>
    internal sealed class Session : IDisposable
    {
        /// <summary>
        /// Sixty frames per second, so Run(1f) steps 60 frames.
        /// </summary>
        public const float Step = 1f / 60f;
        /// <summary>
        /// The real console is kept so that Dispose can restore it after the redirect.
        /// </summary>
        readonly TextWriter console = Console.Out;
        readonly StringWriter log = new StringWriter();
        public readonly GameObject Manager;
        public readonly Plugin Plugin;
        public readonly GameLevel Level;

        public Session(int players = 2, bool levelFirst = false)
        {
            // The console is redirected first, so that the plug-in's load messages, written during
            // this constructor, are already in Log.
            Console.SetOut(log);
            Simulation.ClearScene();
            PhotonNetwork.InRoom = false;
            PhotonNetwork.Outbox.Clear();
            if (levelFirst) Level = GameLevel.Build(players);
            Manager = new GameObject("BepInEx_Manager");
            Plugin = Manager.AddComponent<Plugin>();
            Level ??= GameLevel.Build(players);
            // Two frames run before the test body, so the test begins after the plug-in's first
            // frames.
            Run(2 * Step);
        }

        public string Log => log.ToString();
        /// <summary>
        /// The Enemy is found as a parent of the level's Headman, not on the Headman itself.
        /// </summary>
        public Enemy Enemy => Level.Headman.GetComponentInParent<Enemy>();
        public EnemyHeadAnimationSystem Animation => Level.Headman.AnimationSystem;
        public Replacement Replacement => Level.Headman.GetComponent<Replacement>();
        public PlayerAvatar Local => Level.Players[0];
        public Transform Model => Named<Transform>("JennyHeadmanVisual");
        public Transform Joint(string name) => Named<Transform>(name, Model);
        public SkinnedMeshRenderer Skin => Model.GetComponentInChildren<SkinnedMeshRenderer>(true);
        public Renderer[] Originals => Level.Headman.GetComponentsInChildren<MeshRenderer>(true);

        /// <summary>
        /// Returns the first match by name among all loaded objects. With under null the ancestor
        /// test is skipped, and otherwise the object must be under, or be, that transform, since
        /// IsChildOf counts the transform itself.
        /// </summary>
        public static T Named<T>(string name, Transform under = null) where T : Component =>
            Resources.FindObjectsOfTypeAll<T>().FirstOrDefault(c => c.name == name && (!under || c.transform.IsChildOf(under)));

        public void Run(float seconds, Action each = null)
        {
            // The frame count is seconds divided by Step and rounded. 0.5 s gives 30 frames, 2.2 s
            // gives 132, and Run(Step) gives exactly one. The callback runs before each frame.
            for (int i = 0; i < Math.Round(seconds / Step); i++) { each?.Invoke(); Simulation.Frame(Step); }
        }

        /// <summary>Puts the enemy on the local player and bites as the game does.</summary>
        public void Bite(PlayerAvatar target = null)
        {
            target ??= Local;
            // The agent's transform, not the enemy's, is moved 0.5 units behind the target along
            // z. After 30 frames of chase, the bite trigger is fired by hand.
            Enemy.NavMeshAgent.Agent.transform.position = target.transform.position + new Vector3(0, 0, -0.5f);
            Enemy.SetChaseTarget(target);
            Run(0.5f);
            Animation.ChaseBiteTrigger();
        }

        public void Dispose()
        {
            // One more frame is stepped after Destroy. The finally block resets InRoom and the
            // console even when the destroy or that frame throws.
            try { if (Manager) { UnityEngine.Object.Destroy(Manager); Simulation.Frame(Step); } }
            finally { PhotonNetwork.InRoom = false; Console.SetOut(console); }
            // This runs only after a clean teardown. It fails the test if anything in the whole
            // captured log carried the [Exception] marker, even when every other assertion passed.
            Assert.DoesNotContain("[Exception]", Log);
        }
    }

    /// <summary>Replaces one of the plug-in's files next to its DLL (null removes it) until disposed.</summary>
    internal sealed class SwappedFile : IDisposable
    {
        readonly string path;
        readonly byte[] original;
        public SwappedFile(string name, byte[] bytes)
        {
            // The file sits in the folder of the plug-in assembly, where the shipped asset is
            // loaded from.
            path = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), name);
            // The original is read before it is replaced, so a file that does not exist cannot be
            // swapped: ReadAllBytes throws.
            original = File.ReadAllBytes(path);
            if (bytes == null) File.Delete(path); else File.WriteAllBytes(path, bytes);
        }
        /// <summary>
        /// Writing the saved bytes back also recreates a file that was deleted.
        /// </summary>
        public void Dispose() { File.WriteAllBytes(path, original); }
    }

    /// <summary>The loader's asset format, written from parts that a test may change; starts as the shipped asset.</summary>
    internal sealed class AssetSpec
    {
        /// <summary>
        /// Parent is the index of another part in Parts. Triangles holds vertex indices within the
        /// part's own Vertices.
        /// </summary>
        public sealed class PartSpec { public string Name; public int Parent; public Vector3 Bind; public Vector3[] Vertices, Normals; public int[] Triangles; }
        /// <summary>
        /// Rotations and Offsets are indexed by frame first, then by joint.
        /// </summary>
        public sealed class ClipSpec { public string Name; public float Duration; public bool Loop; public Quaternion[][] Rotations; public Vector3[][] Offsets; }
        /// <summary>
        /// Each magic is written as its raw ASCII bytes with no length prefix, so a 4-character
        /// value takes 4 bytes.
        /// </summary>
        public string Magic = "HMR1", SkinMagic = "SKN1";
        public List<PartSpec> Parts = new List<PartSpec>();
        public List<ClipSpec> Clips = new List<ClipSpec>();
        public BoneWeight[] Weights;
        public int[] Soles;
        /// <summary>
        /// Bytes appended after the body. Both are empty by default, and the trailing-bytes cases
        /// set them.
        /// </summary>
        public byte[] Tail = new byte[0], SkinTail = new byte[0];

        public static string Shipped => Path.GetDirectoryName(typeof(Plugin).Assembly.Location);

        public static AssetSpec FromShipped()
        {
            var asset = CharacterAsset.Load(Shipped);
            var spec = new AssetSpec { Weights = asset.SkinWeights, Soles = asset.SoleVertices };
            foreach (var p in asset.Parts)
            {
                var triangles = p.Mesh.triangles;
                // Only the first half of the loaded mesh's index list is kept: a mesh holding 600
                // indices is written back with 300.
                spec.Parts.Add(new PartSpec { Name = p.Name, Parent = p.Parent, Bind = p.Bind, Vertices = p.Vertices, Normals = p.Mesh.normals, Triangles = triangles.Take(triangles.Length / 2).ToArray() });
            }
            foreach (var c in asset.Clips.Values)
                spec.Clips.Add(new ClipSpec { Name = c.Name, Duration = c.Duration, Loop = c.Loop, Rotations = c.Rotations, Offsets = c.Offsets });
            return spec;
        }

        /// <summary>Every clip holds one pose: the named joint turned about y by the given degrees.</summary>
        public AssetSpec Posed(string joint, Func<string, float> degrees)
        {
            // If no part has that name, index is -1 and no rotation is changed, since i never
            // equals -1. Otherwise each frame's entry for that joint gets the same yaw, chosen by
            // clip name.
            int index = Parts.FindIndex(p => p.Name == joint);
            foreach (var c in Clips)
                c.Rotations = c.Rotations.Select(frame => frame.Select((r, i) => i == index ? Quaternion.Euler(0, degrees(c.Name), 0) : r).ToArray()).ToArray();
            return this;
        }

        /// <summary>
        /// The length prefix is the UTF-8 byte count as a 4-byte integer, not the character count.
        /// </summary>
        static void Text(BinaryWriter w, string s) { var b = System.Text.Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); }
        static void Vec(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }

        /// <summary>A file of the format: its magic, the body, then any trailing bytes.</summary>
        static byte[] Write(string magic, byte[] tail, Action<BinaryWriter> body)
        {
            var m = new MemoryStream();
            var w = new BinaryWriter(m);
            w.Write(System.Text.Encoding.ASCII.GetBytes(magic));
            body(w);
            w.Write(tail);
            return m.ToArray();
        }

        /// <summary>
        /// Layout: the part count; then for each part its name, parent, bind position, vertex count
        /// and index count, 32 bytes per vertex (position, normal and two zero floats), and the
        /// indices. Then the clip count; for each clip its name, duration, loop as an int 1 or 0,
        /// and frame count, followed by 28 bytes per joint per frame (quaternion x, y, z, w and an
        /// offset). The joint count of a frame is not written; each frame writes as many entries as
        /// its row holds.
        /// </summary>
        public byte[] Hmr() => Write(Magic, Tail, w =>
        {
            w.Write(Parts.Count);
            foreach (var p in Parts)
            {
                Text(w, p.Name); w.Write(p.Parent); Vec(w, p.Bind);
                w.Write(p.Vertices.Length); w.Write(p.Triangles.Length);
                for (int v = 0; v < p.Vertices.Length; v++) { Vec(w, p.Vertices[v]); Vec(w, p.Normals[v]); w.Write(0f); w.Write(0f); }
                foreach (int t in p.Triangles) w.Write(t);
            }
            w.Write(Clips.Count);
            foreach (var c in Clips)
            {
                Text(w, c.Name); w.Write(c.Duration); w.Write(c.Loop ? 1 : 0); w.Write(c.Rotations.Length);
                for (int f = 0; f < c.Rotations.Length; f++)
                    for (int j = 0; j < c.Rotations[f].Length; j++)
                    {
                        var r = c.Rotations[f][j];
                        w.Write(r.x); w.Write(r.y); w.Write(r.z); w.Write(r.w); Vec(w, c.Offsets[f][j]);
                    }
            }
        });

        /// <summary>
        /// Layout: the weight count, 32 bytes per weight (four int bone indices, then four float
        /// weights), then the count and indices of the sole vertices.
        /// </summary>
        public byte[] Skin() => Write(SkinMagic, SkinTail, w =>
        {
            w.Write(Weights.Length);
            foreach (var b in Weights)
            {
                w.Write(b.boneIndex0); w.Write(b.boneIndex1); w.Write(b.boneIndex2); w.Write(b.boneIndex3);
                w.Write(b.weight0); w.Write(b.weight1); w.Write(b.weight2); w.Write(b.weight3);
            }
            w.Write(Soles.Length);
            foreach (int s in Soles) w.Write(s);
        });

        /// <summary>Loads this spec from a folder of its own, beside the shipped texture.</summary>
        public CharacterAsset Load()
        {
            // A fresh temporary folder per call, so the shipped files are never touched.
            var dir = Directory.CreateTempSubdirectory("landevex").FullName;
            File.WriteAllBytes(Path.Combine(dir, "landevex.hmr"), Hmr());
            File.WriteAllBytes(Path.Combine(dir, "landevex.skin"), Skin());
            // The spec writes no texture, so the shipped PNG is copied in beside the two written
            // files.
            File.Copy(Path.Combine(Shipped, "landevex.png"), Path.Combine(dir, "landevex.png"));
            // The finally runs after Load returns or throws, so the folder is deleted in both
            // cases and the files are only read while it exists.
            try { return CharacterAsset.Load(dir); } finally { Directory.Delete(dir, true); }
        }

        /// <summary>Puts this spec in place of the shipped asset while the plug-in loads.</summary>
        public IDisposable Install(bool skin = true)
        {
            // With skin false the skin file is deleted, so the plug-in finds only the .hmr. Both
            // files are swapped at once, and the returned object puts both back.
            var files = new[] { new SwappedFile("landevex.hmr", Hmr()), new SwappedFile("landevex.skin", skin ? Skin() : null) };
            return new Undo(() => { foreach (var f in files) f.Dispose(); });
        }

        sealed class Undo : IDisposable { readonly Action a; public Undo(Action a) { this.a = a; } public void Dispose() => a(); }
    }
}
