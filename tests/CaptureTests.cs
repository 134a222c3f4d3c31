/*
 * Checks the freeze-and-crouch capture through a full session. A bite brings the victim to 10
 * health, freezes the enemy, pins the victim against pushes and repeat bites, then releases and
 * throws them while the chase turns to another player and the victim is ignored for a while.
 * Further cases cover a lone player (the enemy goes roaming), the feature turned off (the native
 * bite damage applies) and the reach rule (the touched player is taken, and nobody beyond three
 * units).
 */
using UnityEngine;
using Xunit;

namespace TorraTix.Tests
{
    public class CaptureTests
    {
        [Fact]
        public void BiteBecomesFreezeCrouchThrowAndNewChase()
        {
            using var s = new Session();
            // Players[0] is the same avatar as s.Local; the default session builds two players, so
            // Players[1] is the bystander that the enemy should chase next.
            PlayerAvatar victim = s.Local, other = s.Level.Players[1];
            var body = PlayerController.instance.rb;
            // Bite puts the enemy half a unit behind the victim, chases for 30 frames, then fires
            // the bite trigger.
            s.Bite();
            Assert.Contains("Jenny player contact: nativeState=Chase, nativeAttackRequested=True", s.Log);
            Assert.Equal(10, victim.playerHealth.health);
            Assert.True(s.Enemy.FreezeTimer > 0);
            var held = victim.transform.position;
            // A sideways force is applied before each of the 60 frames, and the victim's position
            // is then compared with the held one.
            s.Run(1f, () => body.AddForce(new Vector3(1, 0, 0)));
            // A second bite trigger during the hold must not deal damage again, so health stays at
            // 10.
            s.Animation.ChaseBiteTrigger();
            Assert.Equal(10, victim.playerHealth.health);
            Assert.Equal(held, victim.transform.position);
            // While held, the body's constraints are something other than FreezeRotation. Once
            // velocity is cleared and 1.1 s more have run (about 2.1 s after the bite), they are
            // back to FreezeRotation and the victim has been thrown.
            Assert.NotEqual(RigidbodyConstraints.FreezeRotation, body.constraints);
            body.linearVelocity = Vector3.zero;
            s.Run(1.1f);
            Assert.Equal(RigidbodyConstraints.FreezeRotation, body.constraints);
            Vector3 thrown = victim.tumble.rb.linearVelocity;
            // The squared horizontal speed of 576 means 24 units per second across the floor, in
            // any direction, with 8 upward.
            Assert.Equal(576f, new Vector2(thrown.x, thrown.z).sqrMagnitude, 0);
            Assert.Equal(8f, thrown.y, 3);
            Assert.True(victim.tumble.isTumbling);
            // The chase has moved to the other player, and 18 frames later the enemy is closer to
            // them.
            Assert.Same(other, s.Enemy.TargetPlayerAvatar);
            float before = Vector3.Distance(s.Enemy.transform.position, other.transform.position);
            s.Run(0.3f);
            Assert.True(Vector3.Distance(s.Enemy.transform.position, other.transform.position) < before);
            // The victim is ignored by vision and chase for 8 s.
            s.Enemy.Vision.onVisionTriggeredPlayer = victim;
            // The vision event names the victim, and a direct SetChaseTarget on the victim
            // follows. Neither may take the target away from the other player while the victim is
            // ignored.
            s.Level.Headman.VisionTriggered();
            s.Enemy.SetChaseTarget(victim);
            Assert.Same(other, s.Enemy.TargetPlayerAvatar);
            s.Run(8f);
            // After the 8 s the same call is accepted and the victim becomes the target again.
            s.Enemy.SetChaseTarget(victim);
            Assert.Same(victim, s.Enemy.TargetPlayerAvatar);
        }

        [Fact]
        public void NoOtherPlayerInReachSendsTheEnemyRoaming()
        {
            using var s = new Session(players: 1);
            // With only one player there is nobody to chase after the hold. After 2.2 s (past the
            // 1 + 1.1 s hold seen in the test above), the enemy roams with no target avatar and a
            // view ID of -1.
            s.Bite();
            s.Run(2.2f);
            Assert.Equal(EnemyState.Roaming, s.Enemy.CurrentState);
            Assert.Null(s.Enemy.TargetPlayerAvatar);
            Assert.Equal(-1, s.Enemy.TargetPlayerViewID);
        }

        [Fact]
        public void FreezeAndCrouchOffKeepsTheNativeBite()
        {
            using var s = new Session();
            // The config entry is turned off before the bite, so the native damage constant is
            // subtracted from 100 and no freeze timer is started.
            s.Plugin.FreezeAttack.Value = false;
            s.Bite();
            Assert.Equal(100 - EnemyHeadAnimationSystem.NativeBiteDamage, s.Local.playerHealth.health);
            Assert.Equal(0f, s.Enemy.FreezeTimer);
        }

        [Fact]
        public void CaptureTakesTheTouchedPlayerAndOnlyWithinThreeUnits()
        {
            using (var s = new Session())
            {
                PlayerAvatar touching = s.Local, target = s.Level.Players[1];
                var enemy = s.Enemy.transform;
                // The enemy stands on the local player while its chase target is placed 2 units
                // away along x. The bite must land on the touched player, and the target keeps
                // full health.
                enemy.position = touching.transform.position;
                target.transform.position = enemy.position + new Vector3(2, 0, 0);
                s.Enemy.TargetPlayerAvatar = target;
                s.Run(0.5f);
                s.Animation.ChaseBiteTrigger();
                Assert.Equal(10, touching.playerHealth.health);
                Assert.Equal(100, target.playerHealth.health);
            }
            using var far = new Session();
            // Here the only target is 3.2 units away along z, past the three-unit reach, so the
            // bite does neither damage nor freeze.
            far.Local.transform.position = far.Enemy.transform.position + new Vector3(0, 0, 3.2f);
            far.Enemy.TargetPlayerAvatar = far.Local;
            far.Run(0.5f);
            far.Animation.ChaseBiteTrigger();
            Assert.Equal(100, far.Local.playerHealth.health);
            Assert.Equal(0f, far.Enemy.FreezeTimer);
        }
    }
}
