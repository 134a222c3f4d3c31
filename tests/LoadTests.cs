/*
 * Checks how the plug-in loads its character asset. With a valid asset, every Headman, including
 * one added after load, gets exactly one Replacement. When the asset is faulty, the original
 * Headman stays fully in place: no patches, visible renderers and the native bite. The format
 * cases each change one field of the shipped asset and expect the loader to reject it.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TorraTix.Tests
{
    public class LoadTests
    {
        /// <summary>
        /// Counts Replacement components on the controller's own GameObject, including inactive
        /// ones.
        /// </summary>
        static int Replacements(EnemyHeadController c) => Resources.FindObjectsOfTypeAll<Replacement>().Count(r => r.gameObject == c.gameObject);

        [Fact]
        public void LoadAttachesEveryHeadmanOnce()
        {
            using var s = new Session(levelFirst: true);
            // This Headman is added after the plug-in has loaded and is attached explicitly,
            // followed by one frame.
            var late = GameLevel.AddHeadman(new Vector3(10, GameLevel.FloorY, 0));
            Plugin.Attach(late);
            s.Run(Session.Step);
            Assert.Contains("Loaded Jenny: 9 joints and five clips. Freeze-and-crouch player attack enabled=True", s.Log);
            Assert.Equal(1, Replacements(s.Level.Headman));
            Assert.Equal(1, Replacements(late));
            // Splitting on the message and subtracting one counts its occurrences. Two headmen
            // give exactly two, so neither was attached twice.
            Assert.Equal(2, s.Log.Split("Replaced Headman under 'Enemy - Headman'").Length - 1);
        }

        [Theory]
        [InlineData("no Crouch clip")]
        [InlineData("wrong magic")]
        [InlineData("missing file")]
        public void BadAssetKeepsTheOriginalHeadman(string fault)
        {
            var spec = AssetSpec.FromShipped();
            // The fault is part of the condition, so the Crouch clip is removed only in that case.
            spec.Clips.RemoveAll(c => c.Name == "Crouch" && fault == "no Crouch clip");
            if (fault == "wrong magic") spec.Magic = "HMR0";
            // For a missing file, the .hmr is deleted. The other faults install the changed spec.
            using var files = fault == "missing file" ? new SwappedFile("landevex.hmr", null) : spec.Install();
            using var s = new Session();
            Assert.Contains("Replacement could not load; original Headman retained", s.Log);
            Assert.False(Harmony.HasAnyPatches("local.landevex.headman"));
            Assert.Null(s.Replacement);
            Assert.All(s.Originals, r => Assert.False(r.forceRenderingOff));
            s.Bite();
            // The native bite still deals its usual damage from 100.
            Assert.Equal(100 - EnemyHeadAnimationSystem.NativeBiteDamage, s.Local.playerHealth.health);
        }

        [Theory]
        [InlineData("none")]
        [InlineData("too many joints")]
        [InlineData("no joints")]
        [InlineData("parent not earlier")]
        [InlineData("name too long")]
        [InlineData("partial triangle")]
        [InlineData("vertex index out of range")]
        [InlineData("zero duration")]
        [InlineData("NaN duration")]
        [InlineData("one frame")]
        [InlineData("duplicate clip")]
        [InlineData("no Walk clip")]
        [InlineData("trailing asset bytes")]
        [InlineData("wrong skin magic")]
        [InlineData("skin vertex count")]
        [InlineData("bone out of range")]
        [InlineData("weights not summing to one")]
        [InlineData("negative weight")]
        [InlineData("NaN weight")]
        [InlineData("no sole")]
        [InlineData("sole out of range")]
        [InlineData("trailing skin bytes")]
        public void AssetFormatRules(string fault)
        {
            var spec = AssetSpec.FromShipped();
            var body = spec.Parts[0];
            switch (fault)
            {
                // The ninth part is repeated until there are 65 parts.
                case "too many joints": while (spec.Parts.Count < 65) spec.Parts.Add(spec.Parts[8]); break;
                case "no joints": spec.Parts.Clear(); break;
                // Part 3 names itself as parent instead of an earlier part.
                case "parent not earlier": spec.Parts[3].Parent = 3; break;
                // A name of 129 characters.
                case "name too long": spec.Parts[5].Name = new string('x', 129); break;
                // Four indices, which is not a whole number of triangles.
                case "partial triangle": body.Triangles = body.Triangles.Take(4).ToArray(); break;
                // An index equal to the vertex count, one past the last valid vertex.
                case "vertex index out of range": body.Triangles[5] = body.Vertices.Length; break;
                case "zero duration": spec.Clips[1].Duration = 0; break;
                case "NaN duration": spec.Clips[1].Duration = float.NaN; break;
                // The clip keeps only its first frame.
                case "one frame": spec.Clips[2].Rotations = spec.Clips[2].Rotations.Take(1).ToArray(); break;
                // The same clip is listed twice. This case expects ArgumentException, not
                // InvalidDataException.
                case "duplicate clip": spec.Clips.Add(spec.Clips[0]); break;
                case "no Walk clip": spec.Clips.RemoveAll(c => c.Name == "Walk"); break;
                case "trailing asset bytes": spec.Tail = new byte[1]; break;
                case "wrong skin magic": spec.SkinMagic = "SKN0"; break;
                // One weight fewer, so the weight count no longer matches the vertices.
                case "skin vertex count": spec.Weights = spec.Weights.Skip(1).ToArray(); break;
                // Bone index 9 is past the last of the nine joints, which run from 0 to 8.
                case "bone out of range": spec.Weights[3].boneIndex2 = 9; break;
                case "weights not summing to one": spec.Weights[3].weight0 = 0.9f; break;
                // 1.5 and -0.5 add to one, so the negative value itself must be caught.
                case "negative weight": spec.Weights[3].weight0 = 1.5f; spec.Weights[3].weight1 = -0.5f; break;
                case "NaN weight": spec.Weights[3].weight1 = float.NaN; break;
                case "no sole": spec.Soles = new int[0]; break;
                // A sole index equal to the weight count, one past the last vertex.
                case "sole out of range": spec.Soles[1] = spec.Weights.Length; break;
                case "trailing skin bytes": spec.SkinTail = new byte[3]; break;
            }
            if (fault == "none")
            {
                var asset = spec.Load();
                Assert.Equal(9, asset.Parts.Length);
                Assert.Equal(new[] { "Attack", "Chase", "Crouch", "Idle", "Walk" }, asset.Clips.Keys.OrderBy(k => k));
                // The unchanged spec loads with 9 joints, the five clips and 4 sole vertices.
                Assert.Equal(4, asset.SoleVertices.Length);
            }
            else if (fault == "duplicate clip") Assert.Throws<ArgumentException>(() => spec.Load());
            else Assert.Throws<InvalidDataException>(() => spec.Load());
        }
    }
}
