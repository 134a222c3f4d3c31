/*
 * Tests the small rule types that the session tests build on, each on its own with chosen numbers:
 * a position and heading tracker, clip sampling, attack timing, a capture timer with cooldown,
 * target choice, a freeze shared by leases, spring and squish integrators, an indent falloff with
 * its easing, and a gain curve. Most of them step with a fixed 60 Hz frame. The tests that create
 * GameObjects call Simulation.ClearScene first, so objects left by other tests cannot affect them.
 */
using System;
using UnityEngine;
using Xunit;

namespace TorraTix.Tests
{
    /// <summary>The rules that the jobs rest on.</summary>
    public class RulesTests
    {
        /// <summary>
        /// One frame at 60 Hz, about 0.0167 s.
        /// </summary>
        const float Dt = 1f / 60f;

        [Fact]
        public void MotionTrackerSnapsWalksWithHysteresisAndTurnsSteadily()
        {
            var m = new MotionTracker();
            m.Reset(0, 0, 0);
            // A jump from 0 to 5 in one frame counts as a snap, and X takes the new value
            // directly.
            m.Step(5, 0, Dt);
            Assert.True(m.Snapped);
            Assert.Equal(5f, m.X);
            float x = 5;
            // Sixty frames, each moving x by Dt, is 1 unit/s along +x for one second, which reads
            // as walking with a yaw of 90.
            for (int i = 0; i < 60; i++) m.Step(x += Dt, 0, Dt);
            Assert.True(m.Walking);
            Assert.Equal(90f, m.Yaw, 0);
            // After nine still frames (0.15 s) it is still walking, so stopping has hysteresis;
            // thirty more frames end the walk.
            for (int i = 0; i < 9; i++) m.Step(x, 0, Dt);
            Assert.True(m.Walking);
            for (int i = 0; i < 30; i++) m.Step(x, 0, Dt);
            Assert.False(m.Walking);
            // A swing shorter than 0.14 s is not taken as the new heading; holding the facing keeps it.
            for (int i = 0; i < 5; i++) m.Step(x, 0, Dt, 0, 1, true);
            Assert.Equal(90f, m.Yaw, 0);
            for (int i = 0; i < 60; i++) m.Step(x, 0, Dt, 0, 1, true, true);
            Assert.Equal(90f, m.Yaw, 0);
        }

        [Fact]
        public void ClipSamplingWrapsClampsAndBlends()
        {
            Simulation.ClearScene();
            var joints = new[] { new GameObject("joint").transform };
            var parts = new[] { new CharacterAsset.Part { Name = "joint", Parent = -1, Bind = Vector3.zero } };
            var clip = new CharacterAsset.Clip
            {
                Duration = 2, Loop = true,
                Rotations = new[] { new[] { Quaternion.identity }, new[] { Quaternion.identity }, new[] { Quaternion.identity } },
                Offsets = new[] { new[] { Vector3.zero }, new[] { new Vector3(1, 0, 0) }, new[] { new Vector3(2, 0, 0) } },
            };
            // The three keys are 1 s apart over Duration 2; looping wraps 2.5 to 0.5, halfway from
            // x 0 to x 1.
            clip.Sample(2.5f, joints, parts, 1);
            Assert.Equal(0.5f, joints[0].localPosition.x, 4);
            clip.Loop = false;
            // A clip that does not loop clamps to its ends: 3 gives the last key (2) and -1 gives
            // the first (0).
            clip.Sample(3f, joints, parts, 1);
            Assert.Equal(2f, joints[0].localPosition.x, 4);
            clip.Sample(-1f, joints, parts, 1);
            Assert.Equal(0f, joints[0].localPosition.x, 4);
            // Weight 0.25 yields 0.25 toward the sampled 1; the joint's previous position and its
            // bind are both 0 here.
            clip.Sample(1f, joints, parts, 0.25f);
            Assert.Equal(0.25f, joints[0].localPosition.x, 4);
        }

        [Fact]
        public void AttackPlaybackFollowsTheAnimatorElseAnEventClock()
        {
            var a = new AttackPlayback();
            // With no Signal, the event clock does not run.
            Assert.False(a.Step(Dt, false, 0, 1, false));
            a.Signal();
            Assert.True(a.Step(0.5f, false, 0, 1, false));
            a.Signal();
            // With the last argument true, this 0.25 s step leaves Time at 0.5.
            Assert.True(a.Step(0.25f, false, 0, 1, true));
            Assert.Equal(0.5f, a.Time, 4);
            // When the animator flag is set, Time follows the animator: 0.5 times 2 gives 1.
            Assert.True(a.Step(Dt, true, 0.5f, 2, false));
            Assert.Equal(1f, a.Time, 4);
            Assert.False(a.Step(Dt, false, 0, 2, false));
            a.Signal();
            // A 2 s step runs past the length of 1 and ends the playback within that same step.
            Assert.False(a.Step(2f, false, 0, 1, false));
        }

        [Fact]
        public void CaptureTimerDamagesOnceCompletesOnceAndCoolsDown()
        {
            var c = new CaptureTimer();
            Assert.True(c.Begin(3));
            // A second Begin while a capture is active is refused, and both damage and completion
            // can be consumed only once.
            Assert.False(c.Begin(3));
            Assert.True(c.TryConsumeDamage());
            Assert.False(c.TryConsumeDamage());
            c.Step(3);
            Assert.False(c.Active);
            Assert.True(c.TryConsumeCompletion());
            Assert.False(c.TryConsumeCompletion());
            c.Step(3.9f);
            Assert.False(c.Available);
            // The cooldown ends between 3.9 s and 4.1 s after completion; a request for 20 s is
            // capped to 8.
            c.Step(0.2f);
            Assert.True(c.Begin(20));
            Assert.Equal(8f, c.Duration);
            c.Cancel();
            Assert.False(c.TryConsumeDamage());
            // After Cancel, neither damage nor completion fires, and 8 s later the timer is still
            // not available.
            c.Step(8);
            Assert.False(c.TryConsumeCompletion());
            Assert.False(c.Available);
        }

        [Fact]
        public void TargetChoiceTakesTheNearestEligibleInRadius()
        {
            // Rejected cases: first flag false, second flag true, 10 with an infinite best, a
            // negative distance, and a tie with the best, so ties do not replace it.
            Assert.True(TargetChoice.Better(true, false, 4, 3, 9));
            Assert.False(TargetChoice.Better(false, false, 4, 3, 9));
            Assert.False(TargetChoice.Better(true, true, 4, 3, 9));
            Assert.False(TargetChoice.Better(true, false, 10, 3, float.PositiveInfinity));
            Assert.False(TargetChoice.Better(true, false, -1, 3, 9));
            Assert.False(TargetChoice.Better(true, false, 4, 3, 4));
        }

        [Fact]
        public void PlayerFreezeHoldsUntilTheLastLeaseAndRestoresOnlyItsBits()
        {
            Simulation.ClearScene();
            var go = new GameObject("player");
            var body = go.AddComponent<Rigidbody>();
            var controller = go.AddComponent<PlayerController>();
            controller.rb = body;
            body.constraints = RigidbodyConstraints.FreezePositionY;
            var freeze = go.AddComponent<PlayerFreeze>();
            // Two leases: owner 1 for 1 s and owner 2 for 3 s.
            freeze.Begin(controller, 1f, 1);
            freeze.Begin(controller, 3f, 2);
            body.constraints |= RigidbodyConstraints.FreezeRotation;
            body.linearVelocity = new Vector3(5, 0, 0);
            Simulation.Frame(0.5f);
            // The player keeps its place despite a velocity of 5 on X.
            Assert.Equal(Vector3.zero, go.transform.position);
            freeze.ReleaseOwner(2);
            Simulation.Frame(0.1f);
            // Owner 1's lease still holds after owner 2 lets go, and the rotation bits set during
            // the freeze are kept.
            Assert.Equal(RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionY | RigidbodyConstraints.FreezePositionZ, body.constraints);
            freeze.ReleaseOwner(1);
            // The last release clears only X and Z; Y was frozen before the freeze began, so it
            // stays.
            Assert.Equal(RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePositionY, body.constraints);
            freeze.Begin(controller, 0.5f, 3);
            // A 0.5 s lease ends by itself inside a 0.6 s frame and also leaves the other bits
            // alone.
            Simulation.Frame(0.6f);
            Assert.Equal(RigidbodyConstraints.FreezeRotation | RigidbodyConstraints.FreezePositionY, body.constraints);
            Simulation.ClearScene();
        }

        [Fact]
        public void SpringAxisKeepsItsLimitAndResetsOnBadInput()
        {
            var s = new SpringAxis();
            for (int i = 0; i < 60; i++) s.Step(1e6f, Dt, 100, 0.5f, 15);
            // A huge target pins the angle exactly at the limit of 15.
            Assert.Equal(15f, s.Angle);
            s.Step(-1e6f, Dt, 100, 0.5f, 15);
            Assert.True(s.Angle < 15f);
            s.Step(float.NaN, Dt, 100, 0.5f, 15);
            // A NaN input resets the angle to 0.
            Assert.Equal(0f, s.Angle);
            s.Step(1e6f, Dt, 100, 0.5f, 15);
            // A 0.2 s step also resets the angle, while a zero step leaves it unchanged.
            s.Step(1e6f, 0.2f, 100, 0.5f, 15);
            Assert.Equal(0f, s.Angle);
            s.Step(100, Dt, 100, 0.5f, 15);
            float angle = s.Angle;
            s.Step(100, 0, 100, 0.5f, 15);
            Assert.Equal(angle, s.Angle);
        }

        [Fact]
        public void ChestSquishKeepsVolumeAndIsOffWhenDisabled()
        {
            var c = new ChestDeformation();
            for (int i = 0; i < 20; i++) c.Step(-20, 5, 0, 1, Dt, 1, 0.65f, true);
            Assert.NotEqual(1f, c.ScaleY);
            Assert.InRange(c.ScaleY, 0.91f, 1.04f);
            // Volume is kept: ScaleXZ² × ScaleY stays 1 while ScaleY moves within 0.91 to 1.04.
            Assert.Equal(1f, c.ScaleXZ * c.ScaleXZ * c.ScaleY, 4);
            Assert.NotEqual(0f, c.OffsetY);
            c.Step(-20, 5, 0, 1, Dt, 1, 0.65f, false);
            // When disabled, both scales return to 1 at once.
            Assert.Equal(1f, c.ScaleY);
            Assert.Equal(1f, c.ScaleXZ);
        }

        [Fact]
        public void IndentKernelFallsOffAndTheEnvelopeEases()
        {
            // At a quarter of the radius the depth is 45 percent of 0.1; at the center it is the
            // full depth.
            Assert.Equal(0.045f, IndentKernel.Depth(0.25f, 1, 0.1f), 5);
            Assert.Equal(0.05f, IndentKernel.Depth(0, 1, 0.05f), 5);
            // The result is zero past the radius and for NaN distance, zero radius or infinite
            // depth.
            Assert.Equal(0f, IndentKernel.Depth(1.1f, 1, 0.05f));
            Assert.Equal(0f, IndentKernel.Depth(float.NaN, 1, 0.05f));
            Assert.Equal(0f, IndentKernel.Depth(0, 0, 0.05f));
            Assert.Equal(0f, IndentKernel.Depth(0, 1, float.PositiveInfinity));
            // Rising from 0 over 1 s gives 1 − e^−2.4, and falling from 1 over 0.1 s gives e^−0.7,
            // so the easing is faster on release; a zero step leaves the value alone.
            Assert.Equal(1 - Math.Exp(-2.4), IndentKernel.Envelope(0, true, 1f), 4);
            Assert.Equal(Math.Exp(-0.7), IndentKernel.Envelope(1, false, 0.1f), 4);
            Assert.Equal(0.3f, IndentKernel.Envelope(0.3f, true, 0));
        }

        [Fact]
        public void VoiceGainIsLinearBelowTheKneeAndSoftAbove()
        {
            // Below the knee the gain is linear (0.1 × 8 = 0.8); −0.125 × 8 = −1 is softened to
            // −0.926.
            Assert.Equal(0.8f, VoiceGain.Apply(0.1f, 8), 5);
            Assert.Equal(-0.926f, VoiceGain.Apply(-0.125f, 8), 3);
            Assert.InRange(VoiceGain.Apply(100f, 16), 0.99f, 1f);
            // A negative gain, a NaN sample or an infinite gain gives silence.
            Assert.Equal(0f, VoiceGain.Apply(0.5f, -2));
            Assert.Equal(0f, VoiceGain.Apply(float.NaN, 8));
            Assert.Equal(0f, VoiceGain.Apply(0.5f, float.PositiveInfinity));
        }
    }
}
