/*
 * Simulates secondary motion for hair, bell and chest joints by swinging each joint against the
 * acceleration of a probe point fixed in its parent's space. The constructor selects joints by
 * part name, and Step is then called once per frame. Each bone keeps its previous probe position,
 * velocity and smoothed acceleration between calls. That acceleration becomes a drive for three
 * SpringAxis integrators, and breast joints also receive position and scale offsets from a
 * ChestDeformation.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorraTix
{
    internal sealed class SecondaryMotion
    {
        private readonly List<Bone> bones = new List<Bone>();
        public int Count => bones.Count;
        public SecondaryMotion(Transform[] joints, CharacterAsset.Part[] parts)
        {
            // Joints and parts are paired by index, so joints needs at least as many entries as
            // parts.
            for (var index = 0; index < parts.Length; index++)
            {
                var name = parts[index].Name;
                var hair = name.StartsWith("Hair.");
                // The bottoms share the chest probe and stiffness, but only breasts get the Chest
                // flag, so only breasts use the chest strength and damping and get deformation.
                var chest = name == "LeftBreast" || name == "RightBreast" || name == "LeftBottom" || name == "RightBottom";
                var bell = name == "Bell";
                var breast = name == "LeftBreast" || name == "RightBreast";
                if (!hair && !chest && !bell) continue;
                bones.Add(new Bone { Joint = joints[index], Bind = parts[index].Bind,
                    Chest = breast,
                    Probe = hair ? Vector3.down * 0.18f : bell ? Vector3.down * 0.07f : Vector3.forward * 0.12f,
                    Stiffness = hair ? 100f : bell ? 160f : 220f,
                    Response = hair ? 32f : bell ? 24f : 18f,
                    Limit = hair ? 15f : bell ? 18f : 6f,
                    Damping = hair ? 0.85f : bell ? 0.9f : 1f});
            }
        }
        public void Reset() { foreach (var bone in bones) bone.Reset(); }
        public void Step(float dt, bool enabled, float strength, float damping, float gaitPhase, float gaitWeight, float chestStrength, float chestDamping, bool chestSquish)
        {
            // Being disabled, having zero strength, or a frame longer than 0.12 s returns every
            // bone to its bind pose rather than integrating a large step.
            if (!enabled || strength <= 0f || dt > .12f) { Reset(); return; }
            if (dt <= 0f) return;
            foreach (var bone in bones)
            {
                var joint = bone.Joint; if (!joint || !joint.parent) continue;
                var point = joint.parent.TransformPoint(bone.Bind + bone.Probe); var movement = point - bone.Previous;
                // On the first frame, or after a jump of more than one unit such as a teleport,
                // the probe is reseeded instead of producing a huge velocity.
                if (!bone.Initialized || movement.sqrMagnitude > 1f) { bone.Reset(); bone.Previous = point; bone.Initialized = true; continue; }
                var velocity = movement / dt; var acceleration = (velocity - bone.Velocity) / dt;
                bone.Previous = point; bone.Velocity = velocity;
                // Acceleration is clamped to 30 and then exponentially smoothed: at dt = 1/60 the
                // blend factor is 1 - e^(-14/60), about 0.21.
                bone.Acceleration = Vector3.Lerp(bone.Acceleration, Vector3.ClampMagnitude(acceleration, 30f), 1f - Mathf.Exp(-dt * 14f));
                var local = joint.parent.InverseTransformDirection(bone.Acceleration);
                var amount = strength * (bone.Chest ? chestStrength : 1f);
                var dampingRatio = bone.Chest ? chestDamping : damping * bone.Damping;
                // Crossing the probe direction with the negated acceleration makes the probe trail
                // the motion. Hair (probe down) accelerated along +z gets a positive X drive,
                // which swings its tip backwards.
                var drive = Vector3.Cross(bone.Probe.normalized, -local) * bone.Response * amount;
                bone.X.Step(drive.x, dt, bone.Stiffness, dampingRatio, bone.Limit);
                // The Y spring gets 60% of the limit.
                bone.Y.Step(drive.y, dt, bone.Stiffness, dampingRatio, bone.Limit * .6f);
                bone.Z.Step(drive.z, dt, bone.Stiffness, dampingRatio, bone.Limit);
                // The angles are in degrees and replace the local rotation outright, so bind
                // rotation is taken as identity, as in Reset.
                joint.localRotation = Quaternion.Euler(bone.X.Angle, bone.Y.Angle, bone.Z.Angle);
                if (bone.Chest)
                {
                    bone.Deformation.Step(local.y, local.z, gaitPhase, gaitWeight, dt, amount, dampingRatio, chestSquish);
                    joint.localPosition = bone.Bind + new Vector3(0f, bone.Deformation.OffsetY, bone.Deformation.OffsetZ);
                    joint.localScale = new Vector3(bone.Deformation.ScaleXZ, bone.Deformation.ScaleY, bone.Deformation.ScaleXZ);
                }
            }
        }
        private sealed class Bone
        {
            public Transform Joint; public Vector3 Probe; public Vector3 Bind; public bool Chest; public float Stiffness;
            public float Response; public float Limit; public float Damping; public Vector3 Previous; public Vector3 Velocity;
            public Vector3 Acceleration; public bool Initialized;
            public readonly ChestDeformation Deformation = new ChestDeformation();
            public readonly SpringAxis X = new SpringAxis();
            public readonly SpringAxis Y = new SpringAxis();
            public readonly SpringAxis Z = new SpringAxis();
            /// <summary>
            /// Clearing Initialized makes the next Step reseed Previous before any velocity is
            /// computed.
            /// </summary>
            public void Reset()
            {
                X.Reset(); Y.Reset(); Z.Reset(); Velocity = Acceleration = Vector3.zero; Initialized = false; Deformation.Reset();
                if (Joint) { Joint.localRotation = Quaternion.identity; Joint.localPosition = Bind; Joint.localScale = Vector3.one; }
            }
        }
    }
}
