/*
 * Checks the visible model. With the shipped asset it hides the original renderers, follows the
 * agent, stands on the floor at the configured height and turns with the configured yaw. Without a
 * skin file each joint gets its own MeshRenderer. The played clip follows the enemy's state, and
 * the Enabled setting switches between the model and the originals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TorraTix.Tests
{
    public class ModelTests
    {
        [Fact]
        public void ModelReplacesTheOriginalsFollowsAndStandsOnTheFloor()
        {
            using var s = new Session();
            Assert.All(s.Originals, r => Assert.True(r.forceRenderingOff));
            Assert.True(s.Model.gameObject.activeInHierarchy);
            Assert.Equal(9, s.Skin.bones.Length);
            var agent = s.Enemy.NavMeshAgent.Agent;
            agent.SetDestination(agent.transform.position + new Vector3(3, 0, 0));
            s.Run(1.5f);
            // After the agent has walked 3 units along x for 1.5 s, the model must be within 0.1
            // units of it horizontally (0.01 squared).
            Vector3 gap = s.Model.position - agent.transform.position;
            Assert.True(new Vector2(gap.x, gap.z).sqrMagnitude < 0.01f);
            Assert.Equal(GameLevel.FloorY, s.Skin.bounds.min.y, 3);
            // The skinned bounds start on the floor and are as tall as the Height setting, to two
            // decimals.
            Assert.Equal(s.Plugin.Height.Value, s.Skin.bounds.size.y, 2);
            Assert.Equal(90f, s.Model.eulerAngles.y, 0);
            s.Plugin.Yaw.Value = 30;
            s.Plugin.VerticalOffset.Value = 0.5f;
            s.Run(0.5f);
            // With the default yaw the model faces 90 degrees; a Yaw of 30 gives 120, and a
            // vertical offset of 0.5 lifts the bounds' bottom by the same amount.
            Assert.Equal(120f, s.Model.eulerAngles.y, 0);
            Assert.Equal(GameLevel.FloorY + 0.5f, s.Skin.bounds.min.y, 3);
        }

        [Fact]
        public void WithoutSkinEachJointGetsItsOwnMesh()
        {
            using var files = AssetSpec.FromShipped().Install(skin: false);
            using var s = new Session();
            Assert.Null(s.Skin);
            Assert.Equal(9, s.Model.GetComponentsInChildren<MeshRenderer>(true).Length);
            Assert.All(s.Originals, r => Assert.True(r.forceRenderingOff));
        }

        [Fact]
        public void ClipFollowsTheEnemyState()
        {
            // Each clip turns the Spine by a different yaw, from 10 to 50 degrees, so the playing
            // clip can be read back from the joint's rotation. Clip() gives null when no value is
            // within 1 degree.
            var degrees = new Dictionary<string, float> { ["Idle"] = 10, ["Walk"] = 20, ["Chase"] = 30, ["Attack"] = 40, ["Crouch"] = 50 };
            using var files = AssetSpec.FromShipped().Posed("Spine", c => degrees[c]).Install();
            using var s = new Session();
            string Clip() => degrees.FirstOrDefault(d => Math.Abs(d.Value - s.Joint("Spine").localRotation.eulerAngles.y) < 1).Key;
            s.Run(0.3f);
            Assert.Equal("Idle", Clip());
            var agent = s.Enemy.NavMeshAgent.Agent;
            agent.SetDestination(agent.transform.position + new Vector3(20, 0, 0));
            s.Run(0.5f);
            Assert.Equal("Walk", Clip());
            s.Enemy.SetChaseTarget(s.Level.Players[1]);
            s.Run(0.5f);
            Assert.Equal("Chase", Clip());
            // Playing the native animator's "Chase Bite" state shows the Attack clip, and going
            // back to "Chase" shows Chase.
            s.Animation.Animator.Play("Chase Bite");
            s.Run(0.3f);
            Assert.Equal("Attack", Clip());
            s.Animation.Animator.Play("Chase");
            s.Run(0.3f);
            Assert.Equal("Chase", Clip());
            s.Animation.PlayBiteStart();
            s.Run(0.5f);
            // After PlayBiteStart the Attack clip shows at 0.5 s, and by 1.2 s the model is back
            // on Chase.
            Assert.Equal("Attack", Clip());
            s.Run(0.7f);
            Assert.Equal("Chase", Clip());
            // A 2 s freeze shows the Idle clip.
            s.Enemy.Freeze(2f);
            s.Run(0.5f);
            Assert.Equal("Idle", Clip());
        }

        [Fact]
        public void DisabledShowsTheOriginalsAndHidesTheModel()
        {
            using var s = new Session();
            s.Plugin.Enabled.Value = false;
            // One frame after disabling, the originals render again and the model is inactive; one
            // frame after re-enabling, it is active again.
            s.Run(Session.Step);
            Assert.All(s.Originals, r => Assert.False(r.forceRenderingOff));
            Assert.False(s.Model.gameObject.activeSelf);
            s.Plugin.Enabled.Value = true;
            s.Run(Session.Step);
            Assert.True(s.Model.gameObject.activeSelf);
        }
    }
}
