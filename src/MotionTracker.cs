/*
 * Smooths a stream of raw x/z positions into a filtered position, a speed, a walking flag and a
 * yaw. Reset seeds all state. Step is called each frame with a new raw position, and the first
 * call or a jump over 3 units snaps to it and sets Snapped. A new heading is accepted only after
 * it stays within 25° for 0.14 s, and Yaw then turns toward it at no more than 240° per second.
 */
namespace TorraTix;

using System;

internal sealed class MotionTracker {
    public float X;
    public float Z;
    public float Speed;
    public float Yaw;
    public bool Walking;
    public bool Snapped;
    private float rawX;
    private float rawZ;
    private float vx;
    private float vz;
    private float stoppedTime;
    private bool initialized;
    private float faceX;
    private float faceZ;
    private float pendingYaw;
    private float pendingTime;
    private float acceptedYaw;
    private bool hasPending;

    public void Reset(float x, float z, float yaw) {
        X = rawX = x;
        Z = rawZ = z;
        Yaw = yaw;
        vx = vz = Speed = stoppedTime = 0f;
        Walking = false;
        initialized = true;
        faceX = x;
        faceZ = z;
        pendingYaw = acceptedYaw = yaw;
        pendingTime = 0f;
        hasPending = false;
    }

    public void Step(float x, float z, float dt, float steeringX = 0f, float steeringZ = 0f,
        bool useSteering = false, bool holdFacing = false) {
        Snapped = false;
        if (!initialized) { Reset(x, z, 0f); Snapped = true; return; }
        if (dt <= 0f) return;
        float rawStepX = x - rawX;
        float rawStepZ = z - rawZ;
        rawX = x;
        rawZ = z;
        // 9 is 3 squared, so a raw step longer than 3 units counts as a teleport.
        if (rawStepX * rawStepX + rawStepZ * rawStepZ > 9f) {
            Reset(x, z, Yaw);
            Snapped = true;
            return;
        }
        const float positionTime = 0.065f;
        // Exponential smoothing with a 0.065 s time constant, e.g. dt 0.0165 gives a blend of
        // about 0.224.
        float positionBlend = 1f - (float)Math.Exp(-dt / positionTime);
        X += (x - X) * positionBlend;
        Z += (z - Z) * positionBlend;
        float velocityBlend = 1f - (float)Math.Exp(-dt * 9f);
        vx += (rawStepX / dt - vx) * velocityBlend;
        vz += (rawStepZ / dt - vz) * velocityBlend;
        Speed = (float)Math.Sqrt(vx * vx + vz * vz);
        // Hysteresis: above 0.18 counts as walking, while walking stops only after the speed stays
        // below 0.08 for more than 0.2 s; speeds in between reset the timer.
        if (Speed > 0.18f) { Walking = true; stoppedTime = 0f; }
        else if (Speed < 0.08f) { stoppedTime += dt; if (stoppedTime > 0.20f) Walking = false; }
        else stoppedTime = 0f;
        if (holdFacing) return;
        float headingX = useSteering ? steeringX : vx;
        float headingZ = useSteering ? steeringZ : vz;
        float squaredDistance = (x - faceX) * (x - faceX) + (z - faceZ) * (z - faceZ);
        // 0.0324 is 0.18 squared, so the heading must exceed the walking speed; without steering,
        // the position must also be 0.1 units from where the facing was last accepted.
        if (headingX * headingX + headingZ * headingZ > 0.0324f && (useSteering || squaredDistance >= 0.01f)) {
            float candidate = (float)(Math.Atan2(headingX, headingZ) * 180.0 / Math.PI);
            // Wraps the difference into [-180, 180), e.g. candidate 350 and pending 10 give (340 +
            // 540) % 360 − 180 = −20.
            float change = ((candidate - pendingYaw + 540f) % 360f) - 180f;
            if (!hasPending || Math.Abs(change) > 25f) { pendingTime = 0f; hasPending = true; }
            else pendingTime += dt;
            pendingYaw = candidate;
            if (pendingTime >= 0.14f) { acceptedYaw = candidate; faceX = x; faceZ = z; }
        } else {
            hasPending = false;
            pendingTime = 0f;
        }
        float delta = ((acceptedYaw - Yaw + 540f) % 360f) - 180f;
        float maximum = 240f * dt;
        // Approaches the accepted yaw exponentially at rate 10, is limited to 240·dt per step, and
        // is wrapped into [0, 360).
        Yaw = (Yaw + Math.Max(-maximum, Math.Min(maximum, delta * (1f - (float)Math.Exp(-dt * 10f))))) % 360f;
        if (Yaw < 0f) Yaw += 360f;
    }
}
