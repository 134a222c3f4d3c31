/*
 * Destroys the plugin's manager in the middle of a capture and checks that the game is put back:
 * the player's constraints, the original renderers, the Harmony patches, the Photon event handler,
 * the native voice cue and the native bite damage. It then adds a fresh Plugin on a new manager
 * object to check that the model returns, and destroys it in finally so later tests start without
 * it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace TorraTix.Tests
{
    public class UnloadTests
    {
        [Fact]
        public void UnloadMidCapturePutsTheGameBackAndReloadWorks()
        {
            using var s = new Session();
            var body = PlayerController.instance.rb;
            var constraints = body.constraints;
            s.Bite();
            Assert.NotEqual(constraints, body.constraints);
            UnityEngine.Object.Destroy(s.Manager);
            // Unity destroys objects at the end of a frame, so one step must run before the
            // checks.
            s.Run(Session.Step);
            Assert.Equal(constraints, body.constraints);
            Assert.All(s.Originals, r => Assert.False(r.forceRenderingOff));
            Assert.Null(s.Model);
            Assert.False(Harmony.HasAnyPatches("local.landevex.headman"));
            // A null EventReceived backing field means no handler is left subscribed.
            var handlers = typeof(LoadBalancingClient).GetField("EventReceived", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(PhotonNetwork.NetworkingClient);
            Assert.Null(handlers);
            var cue = s.Animation.ChaseBegin;
            Assert.Same(cue.Source, cue.Play(Vector3.zero));
            Assert.True(cue.Source.isPlaying);
            s.Enemy.TargetPlayerAvatar = s.Level.Players[1];
            s.Animation.ChaseBiteTrigger();
            Assert.Equal(100 - EnemyHeadAnimationSystem.NativeBiteDamage, s.Level.Players[1].playerHealth.health);

            var again = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
            try
            {
                // The new plugin gets two steps to rebuild the model and hide the originals.
                s.Run(2 * Session.Step);
                Assert.True(s.Model.gameObject.activeInHierarchy);
                Assert.All(s.Originals, r => Assert.True(r.forceRenderingOff));
            }
            finally { UnityEngine.Object.Destroy(again.gameObject); s.Run(Session.Step); }
        }
    }
}
