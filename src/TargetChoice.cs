/*
 * Tests whether a candidate beats the best so far: eligible, not the previous victim, within the
 * radius, and strictly nearer.
 */
namespace TorraTix
{
    internal static class TargetChoice
    {
        internal static bool Better(bool eligible, bool previousVictim, float squaredDistance, float radius, float bestSquaredDistance)
            => eligible && !previousVictim && squaredDistance >= 0f && squaredDistance <= radius * radius && squaredDistance < bestSquaredDistance;
    }
}
