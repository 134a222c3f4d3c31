/*
 * Tracks one capture at a time. Begin starts it only when none is running and the cooldown has
 * expired, and Step advances both the cooldown and the elapsed time. The end of a capture is
 * latched as a pending completion that TryConsumeCompletion reports exactly once, and damage can
 * be claimed once per capture.
 */
using System;

namespace TorraTix
{
    // Owns only capture state: cooldown, once-per-capture damage, and
    // the expiry edge consumed by the player-side release callback.
    internal sealed class CaptureTimer
    {
        private float cooldown;
        private bool damageConsumed, completionPending;

        public float Elapsed { get; private set; }
        public float Duration { get; private set; }
        public bool Active { get; private set; }
        public bool Available => !Active && cooldown <= 0f;

        public bool Begin(float duration)
        {
            if (!Available)
            {
                return false;
            }
            // Duration is clamped to 0.5..8 seconds. The cooldown starts with the capture and
            // lasts 4 s beyond it, e.g. a request of 20 becomes 8 and blocks Begin for 12 s.
            Duration = Math.Max(0.5f, Math.Min(8f, duration));
            Elapsed = 0f;
            Active = true;
            damageConsumed = completionPending = false;
            cooldown = Duration + 4f;
            return true;
        }

        public bool TryConsumeDamage()
        {
            if (!Active || damageConsumed)
            {
                return false;
            }
            damageConsumed = true;
            return true;
        }

        public void Step(float dt)
        {
            dt = Math.Max(0f, dt);
            cooldown = Math.Max(0f, cooldown - dt);
            if (!Active)
            {
                return;
            }
            Elapsed = Math.Min(Duration, Elapsed + dt);
            if (Elapsed >= Duration)
            {
                Active = false;
                completionPending = true;
            }
        }

        public bool TryConsumeCompletion()
        {
            if (!completionPending)
            {
                return false;
            }
            completionPending = false;
            return true;
        }

        public void Cancel()
        {
            Active = false;
            Elapsed = 0;
            // The cooldown is left running, so Begin stays unavailable until it runs out. Marking
            // damage consumed keeps TryConsumeDamage false.
            damageConsumed = true;
            completionPending = false;
        }
    }
}
