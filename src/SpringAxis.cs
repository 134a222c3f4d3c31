/*
 * Integrates one damped angular spring with unit mass, clamped to plus or minus the limit,
 * splitting each frame into substeps of at most 1/240 s.
 */
using System;

namespace TorraTix
{
    internal sealed class SpringAxis
    {
        public float Angle;
        public float Velocity;
        public void Reset() { Angle = Velocity = 0f; }
        public void Step(float drive, float dt, float stiffness, float damping, float limit)
        {
            // Any non-finite or out-of-range argument, or a frame longer than 0.12 s, zeroes the
            // spring instead of stepping it.
            if (!Finite(drive) || !Finite(dt) || !Finite(stiffness) || !Finite(damping) ||
                !Finite(limit) || stiffness <= 0f || damping < 0f || limit < 0f || dt > .12f)
            {
                Reset();
                return;
            }
            if (dt <= 0f) return;
            // At dt = 1/60 this gives 4 substeps, and at dt = 0.12 it gives ceil(28.8) = 29.
            var steps = (int)Math.Ceiling(dt * 240f);
            var stepDt = dt / steps;
            // With unit mass, 2·damping·√stiffness makes damping 1 critically damped.
            var coefficient = 2f * damping * (float)Math.Sqrt(stiffness);
            for (var index = 0; index < steps; index++)
            {
                // Velocity is updated first, and the angle then uses the new velocity.
                Velocity += (drive - stiffness * Angle - coefficient * Velocity) * stepDt;
                Angle += Velocity * stepDt;
                // At a limit, only velocity pushing further outward is cancelled.
                if (Angle > limit)
                {
                    Angle = limit;
                    if (Velocity > 0f) Velocity = 0f;
                }
                else if (Angle < -limit)
                {
                    Angle = -limit;
                    if (Velocity < 0f) Velocity = 0f;
                }
            }
        }
        private static bool Finite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
