/*
 * Runs a full Session for set times and checks how the chest mesh and the spring joints move. Grab
 * marks the enemy's grab object as held by a PhysGrabber added to the local player, with the grab
 * point placed at one chest vertex. Moved measures each skinned-mesh vertex's distance from the
 * asset's rest vertex at the same index. The tests assert which vertices dent and that they
 * recover, that turning GrabImprint off keeps the mesh flat, and that walking sways the named
 * joints until JigglePhysics is switched off.
 */
using System.Linq;
using UnityEngine;
using Xunit;

namespace TorraTix.Tests
{
    public class MotionTests
    {
        /// <summary>Holds the chest at the shipped asset's front vertex (0.2, 1.5, 0.16) until released.</summary>
        static int Grab(Session s, out PhysGrabber grabber)
        {
            var vertices = s.Plugin.Asset.Parts[0].Vertices;
            // IndexOf compares with Vector3.Equals, so the literal must exactly equal an asset
            // vertex; a miss gives -1 and the next indexing throws.
            int index = System.Array.IndexOf(vertices, new Vector3(0.2f, 1.5f, 0.16f));
            var held = s.Enemy.Rigidbody.physGrabObject;
            grabber = s.Local.gameObject.AddComponent<PhysGrabber>();
            grabber.grabbed = held.grabbed = true;
            // The grab point is given in world space, so the model-space vertex goes through the
            // model's transform.
            grabber.physGrabPointPosition = s.Model.TransformPoint(vertices[index]);
            held.playerGrabbing.Add(grabber);
            return index;
        }

        /// <summary>
        /// Pairs vertices by index, so the skinned mesh must keep the asset's vertex count and
        /// order.
        /// </summary>
        static float[] Moved(Session s, Vector3[] rest) => s.Skin.sharedMesh.vertices.Select((v, i) => (v - rest[i]).magnitude).ToArray();

        [Fact]
        public void GrabDentsTheChestWhereHeldAndComesBack()
        {
            using var s = new Session();
            var rest = s.Plugin.Asset.Parts[0].Vertices;
            int center = Grab(s, out var grabber);
            s.Run(0.5f);
            var moved = Moved(s, rest);
            float radius = s.Plugin.ImprintRadius.Value;
            // Front-facing vertices (rest z above 0.15) within ImprintRadius of the held one;
            // Assert.Equal on the sequences means no other vertex may move at all.
            var expected = Enumerable.Range(0, rest.Length).Where(i => rest[i].z > 0.15f && (rest[i] - rest[center]).magnitude < radius);
            Assert.Equal(expected, Enumerable.Range(0, rest.Length).Where(i => moved[i] > 1e-6f));
            // After 0.5 s the dent at the held vertex must reach 95 to 100 percent of
            // ImprintDepth.
            Assert.InRange(moved[center], 0.95f * s.Plugin.ImprintDepth.Value, s.Plugin.ImprintDepth.Value + 1e-6f);
            // The dent pushes the vertex back along -z by more than 0.02.
            Assert.True(rest[center].z - s.Skin.sharedMesh.vertices[center].z > 0.02f);
            grabber.grabbed = false;
            // Within 1.5 s after release, every vertex must be exactly back at rest.
            s.Run(1.5f);
            Assert.All(Moved(s, rest), m => Assert.Equal(0f, m));
        }

        [Fact]
        public void GrabImprintOffLeavesTheChestFlatAndDisposalReturnsTheSharedMesh()
        {
            using var s = new Session();
            s.Plugin.GrabImprint.Value = false;
            Grab(s, out _);
            s.Run(0.5f);
            Assert.All(Moved(s, s.Plugin.Asset.Parts[0].Vertices), m => Assert.Equal(0f, m));
            var skin = s.Skin;
            // While the session runs, the skin draws a mesh of its own; Cleanup puts the asset's
            // shared mesh back on the same renderer.
            Assert.NotSame(s.Plugin.Asset.Parts[0].Mesh, skin.sharedMesh);
            s.Replacement.Cleanup();
            Assert.Same(s.Plugin.Asset.Parts[0].Mesh, skin.sharedMesh);
        }

        [Fact]
        public void WalkingSwaysTheSpringJointsAndPhysicsOffRestsThem()
        {
            using var s = new Session();
            var agent = s.Enemy.NavMeshAgent.Agent;
            agent.SetDestination(agent.transform.position + new Vector3(10, 0, 0));
            s.Run(0.7f);
            string[] springs = { "Hair.Back", "Bell", "LeftBreast", "RightBreast" };
            // Each spring must turn more than 0.1 degree while walking; the joint name is the
            // failure message.
            Assert.All(springs, n => Assert.True(Quaternion.Angle(Quaternion.identity, s.Joint(n).localRotation) > 0.1f, n));
            Assert.NotEqual(Vector3.one, s.Joint("LeftBreast").localScale);
            s.Plugin.JigglePhysics.Value = false;
            // A single step after turning physics off must reset rotation and scale exactly.
            s.Run(Session.Step);
            Assert.All(springs, n => Assert.Equal(Quaternion.identity, s.Joint(n).localRotation));
            Assert.Equal(Vector3.one, s.Joint("LeftBreast").localScale);
        }
    }
}
