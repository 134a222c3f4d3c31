/*
 * Pure math helpers: Depth gives a radial dent that falls off quadratically and is capped at 0.08,
 * and Envelope eases a value toward 1 or 0 at a rate independent of frame rate.
 */
namespace TorraTix;

using System;

internal static class IndentKernel {
    public static float Depth(float squaredDistance, float radius, float depth) {
        if (radius <= 0f || depth <= 0f || squaredDistance < 0f || float.IsNaN(squaredDistance) ||
            float.IsInfinity(squaredDistance) || float.IsNaN(radius) || float.IsInfinity(radius) ||
            float.IsNaN(depth) || float.IsInfinity(depth)) return 0f;
        float falloff = 1f - squaredDistance / (radius * radius);
        if (!(falloff > 0f)) return 0f;
        // E.g. radius 1, squaredDistance 0.25 and depth 0.1 give falloff 0.75, so 0.08 × 0.5625 =
        // 0.045.
        return Math.Min(depth, 0.08f) * falloff * falloff;
    }

    public static float Envelope(float value, bool held, float dt) {
        if (dt <= 0f) return value;
        // Rises with rate 24 while held and falls with rate 7 when released; dt is capped at 0.1
        // s.
        return value + ((held ? 1f : 0f) - value) * (1f - (float)Math.Exp(-(held ? 24f : 7f) * Math.Min(dt, 0.1f)));
    }
}
