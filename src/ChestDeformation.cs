using System;

namespace TorraTix
{
    // Spring-driven chest bounce, depth and optional squash, driven by body
    // acceleration and the walk gait.
    internal sealed class ChestDeformation
    {
        private readonly SpringAxis bounce = new(), depth = new(), compression = new();

        public float OffsetY => bounce.Angle;
        public float OffsetZ => depth.Angle;
        public float ScaleY { get; private set; } = 1f;
        public float ScaleXZ { get; private set; } = 1f;

        public void Reset()
        {
            bounce.Reset();
            depth.Reset();
            compression.Reset();
            ScaleY = ScaleXZ = 1f;
        }

        public void Step(float accelerationY, float accelerationZ, float gaitPhase, float gaitWeight,
            float dt, float strength, float damping, bool squish)
        {
            // A cosine raised to the eighth power: a narrow smooth bell that
            // stays at zero over half of the gait cycle.
            float gaitVelocity = (float)Math.Pow(Math.Max(0d, Math.Cos(gaitPhase)), 8d)
                * Math.Max(0f, Math.Min(1f, gaitWeight));
            // Body acceleration pushes the spring against its direction. The gait bell gives one
            // short downward pulse per cycle against a constant 0.14 × weight lift.
            bounce.Step((-accelerationY * 0.9f + (.14f * gaitWeight - gaitVelocity) * 5f) * strength,
                dt, 220f, damping, 0.025f);
            depth.Step(-accelerationZ * 0.6f * strength, dt, 220f, damping, 0.015f);
            if (!squish)
            {
                compression.Reset();
                // Clear squash when squish is disabled.
                ScaleY = ScaleXZ = 1f;
                return;
            }
            // The vertical acceleration's share of the squash is capped at ±0.025.
            float vertical = Math.Max(-.025f, Math.Min(.025f, accelerationY * 0.0015f));
            compression.Step(240f * (0.065f * gaitVelocity - 0.009f * gaitWeight + vertical)
                * strength, dt, 240f, damping, 0.09f);
            // Squash is capped between 0.04 stretch and 0.09 compression. ScaleXZ = 1/sqrt(ScaleY)
            // keeps volume constant: amount 0.09 gives ScaleY 0.91 and ScaleXZ about 1.048.
            float amount = Math.Max(-0.04f, Math.Min(0.09f, compression.Angle));
            ScaleY = 1f - amount;
            ScaleXZ = 1f / (float)Math.Sqrt(ScaleY);
        }
    }
}
