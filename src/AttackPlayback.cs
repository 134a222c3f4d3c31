/*
 * Produces an attack position in seconds from one of two sources. The animator's normalized time
 * takes priority and cancels any event clock, and otherwise a clock armed by Signal advances until
 * it reaches the duration. Step reports whether an attack is running, and Time then holds its
 * position.
 */
using System;

namespace TorraTix
{
    // Follows the animator's attack progress, or advances an event-started
    // clock while not frozen.
    internal sealed class AttackPlayback
    {
        private float eventTime = -1f;
        public float Time { get; private set; }

        public void Signal()
        {
            if (eventTime < 0f)
            {
                eventTime = 0f;
            }
        }

        public void Reset()
        {
            eventTime = -1f;
            Time = 0f;
        }

        public bool Step(float dt, bool animatorAttack, float normalizedTime, float duration,
            bool frozen)
        {
            if (animatorAttack)
            {
                eventTime = -1f;
                // Normalized time is clamped to 0..1 first, e.g. 1.3 with duration 2 gives Time 2.
                Time = Math.Max(0f, Math.Min(1f, normalizedTime)) * duration;
                return true;
            }
            if (eventTime < 0f)
            {
                return false;
            }
            if (!frozen)
            {
                eventTime += Math.Max(0f, dt);
            }
            // A finished event clock disarms itself, so another Signal is needed before Step
            // returns true again.
            if (eventTime >= duration)
            {
                eventTime = -1f;
                return false;
            }
            Time = eventTime;
            return true;
        }
    }
}
