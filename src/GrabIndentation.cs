/*
 * Dents the chest region of the skinned body mesh where players hold any of the given grab
 * objects. The constructor swaps a private copy of the renderer's mesh into the renderer. It also
 * precomputes per-vertex breast-bone weights, the chest vertex list, and a forward-facing subset
 * that serves as dent-center candidates. Each Step skins those candidates on the CPU to find the
 * vertex nearest each grab point, eases one dent per grabber toward it, and ramps it with
 * IndentKernel.Envelope. Vertices are then displaced and normals tilted in bind space, so the
 * renderer's skinning carries the dents along. Reset and Dispose restore the rest data, and the
 * asset must have skin data loaded.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TorraTix
{
    // A separately deformed mesh copy avoids mutating the shared skinned
    // mesh. One dent per grabber holding one of the given objects; each dent
    // is spread softly over the chest region.
    internal sealed class GrabIndentation
    {
        /// <summary>
        /// Center and Normal are rest-pose mesh coordinates. Amount is the ramped strength, and
        /// Held records whether the grabber touched the chest this step.
        /// </summary>
        private sealed class Dent
        {
            public Vector3 Center, Normal;
            public float Amount;
            public bool Held;
        }

        private readonly CharacterAsset asset;
        private readonly Transform[] bones;
        private readonly Matrix4x4[] matrices;
        private readonly PhysGrabObject[] objects;
        private readonly SkinnedMeshRenderer renderer;
        private readonly Mesh mesh;
        private readonly Vector3[] original, normals, vertices, workingNormals;
        private readonly float[] mask;
        private readonly List<int> chest = new(), front = new();
        private readonly Dictionary<PhysGrabber, Dent> dents = new();
        private readonly List<PhysGrabber> expired = new();
        private bool dirty;
        public int ChestVertices => chest.Count;
        public int GrabObjects => objects.Length;
        public bool Held
        {
            get
            {
                foreach (var item in objects)
                {
                    if (item && item.grabbed) return true;
                }
                return false;
            }
        }

        public GrabIndentation(CharacterAsset asset, Transform[] bones,
            SkinnedMeshRenderer renderer, PhysGrabObject[] objects)
        {
            this.asset = asset;
            this.bones = bones;
            this.renderer = renderer;
            this.objects = objects;
            mesh = Object.Instantiate(renderer.sharedMesh);
            mesh.name = "JennyGrabDeformMesh";
            mesh.MarkDynamic();
            renderer.sharedMesh = mesh;
            // This references the asset's own rest positions. They are only read here and serve as
            // the base that every step rebuilds from.
            original = asset.Parts[0].Vertices;
            normals = mesh.normals;
            vertices = new Vector3[original.Length];
            workingNormals = new Vector3[original.Length];
            mask = new float[original.Length];
            matrices = new Matrix4x4[bones.Length];
            for (int i = 0; i < mask.Length; i++)
            {
                BoneWeight weight = asset.SkinWeights[i];
                // The summed weight on the LeftBreast and RightBreast bones. Vertices above 0.02
                // join chest, and those whose rest normal points along +z by more than 0.05 also
                // join front.
                mask[i] = ChestWeight(weight.boneIndex0, weight.weight0)
                    + ChestWeight(weight.boneIndex1, weight.weight1)
                    + ChestWeight(weight.boneIndex2, weight.weight2)
                    + ChestWeight(weight.boneIndex3, weight.weight3);
                if (mask[i] > 0.02f)
                {
                    chest.Add(i);
                    if (normals[i].z > 0.05f) front.Add(i);
                }
            }
        }

        private float ChestWeight(int index, float weight)
        {
            string name = asset.Parts[index].Name;
            return name == "LeftBreast" || name == "RightBreast" ? weight : 0f;
        }

        /// <summary>
        /// Skins one vertex the way SoleHeight does. Step must have filled matrices first.
        /// </summary>
        private Vector3 Position(int index)
        {
            BoneWeight weight = asset.SkinWeights[index];
            Vector3 source = original[index];
            return matrices[weight.boneIndex0].MultiplyPoint3x4(source) * weight.weight0
                + matrices[weight.boneIndex1].MultiplyPoint3x4(source) * weight.weight1
                + matrices[weight.boneIndex2].MultiplyPoint3x4(source) * weight.weight2
                + matrices[weight.boneIndex3].MultiplyPoint3x4(source) * weight.weight3;
        }

        public void Reset()
        {
            dents.Clear();
            // The mesh is rewritten only if a step actually modified it.
            if (dirty && mesh)
            {
                mesh.vertices = original;
                mesh.normals = normals;
                dirty = false;
            }
        }

        public void Step(float dt, bool enabled, float radius, float depth)
        {
            // With no front vertices, no dent can ever be placed, so the step just resets.
            if (!enabled || front.Count == 0)
            {
                Reset();
                return;
            }
            if (dt <= 0f) return;
            // Dents are cleared to unheld first, so those whose grabber let go start fading in the
            // envelope below.
            foreach (Dent dent in dents.Values) dent.Held = false;
            if (Held)
            {
                // Skinned positions are needed only for the nearest-vertex search, so the bone
                // matrices are rebuilt only while something is held.
                for (int i = 0; i < bones.Length; i++)
                {
                    matrices[i] = bones[i].localToWorldMatrix * asset.SkinBindposes[i];
                }
                foreach (PhysGrabObject grabObject in objects)
                {
                    if (!grabObject || !grabObject.grabbed
                        || grabObject.playerGrabbing == null) continue;
                    foreach (PhysGrabber grabber in grabObject.playerGrabbing)
                    {
                        if (!grabber || !grabber.grabbed) continue;
                        Vector3 point = grabber.grabbedObjectTransform
                            ? grabber.grabbedObjectTransform.TransformPoint(grabber.localGrabPosition)
                            : grabber.physGrabPointPosition;
                        int nearest = -1;
                        float best = float.PositiveInfinity;
                        // A linear search over every front vertex, repeated for each active
                        // grabber.
                        foreach (int candidate in front)
                        {
                            float sqr = (Position(candidate) - point).sqrMagnitude;
                            if (sqr < best)
                            {
                                best = sqr;
                                nearest = candidate;
                            }
                        }
                        if (nearest < 0) continue;
                        if (!dents.TryGetValue(grabber, out Dent dent))
                        {
                            dent = new Dent { Center = original[nearest], Normal = normals[nearest] };
                            dents.Add(grabber, dent);
                        }
                        // Frame-rate-independent smoothing: at dt 1/60, amount ≈ 0.28, so the
                        // center covers about 28% of the remaining gap each frame.
                        float amount = 1f - Mathf.Exp(-dt * 20f);
                        dent.Center = Vector3.Lerp(dent.Center, original[nearest], amount);
                        dent.Normal = Vector3.Slerp(dent.Normal, normals[nearest], amount).normalized;
                        dent.Held = true;
                    }
                }
            }
            expired.Clear();
            foreach (KeyValuePair<PhysGrabber, Dent> item in dents)
            {
                item.Value.Amount = IndentKernel.Envelope(item.Value.Amount, item.Value.Held, dt);
                // A dent is dropped only after release, once its strength has faded below 0.001.
                // Removal happens in a second loop because a Dictionary cannot change while it is
                // enumerated.
                if (!item.Value.Held && item.Value.Amount < 0.001f) expired.Add(item.Key);
            }
            foreach (PhysGrabber grabber in expired) dents.Remove(grabber);
            if (dents.Count == 0)
            {
                if (dirty)
                {
                    mesh.vertices = original;
                    mesh.normals = normals;
                    dirty = false;
                }
                return;
            }
            // Each step starts from fresh rest copies, so displacements never accumulate across
            // frames.
            System.Array.Copy(original, vertices, original.Length);
            System.Array.Copy(normals, workingNormals, normals.Length);
            foreach (int index in chest)
            {
                Vector3 displacement = Vector3.zero, normalCorrection = Vector3.zero;
                foreach (Dent dent in dents.Values)
                {
                    Vector3 offset = original[index] - dent.Center;
                    float along = Vector3.Dot(offset, dent.Normal);
                    // Restricts each dent to a slab of thickness radius centred on it along its
                    // normal.
                    if (Mathf.Abs(along) > radius * 0.5f)
                    {
                        continue;
                    }
                    Vector3 lateral = offset - dent.Normal * along;
                    float squaredDistance = lateral.sqrMagnitude;
                    // Strength is scaled by the dent's ramp and the vertex's breast weight, so
                    // vertices with little breast-bone influence barely move.
                    float push = IndentKernel.Depth(squaredDistance, radius, depth) * dent.Amount * mask[index];
                    if (push <= 0f) continue;
                    displacement -= dent.Normal * push;
                    // d/dr(1 - (r/R)^2)^2 = 4(1 - (r/R)^2) r / R^2
                    float derivative = 4f * depth * (1f - squaredDistance / (radius * radius))
                        / (radius * radius) * dent.Amount * mask[index];
                    // Multiplying by lateral supplies the r factor and the direction, tilting
                    // normals so the dent's rim shades as a slope.
                    normalCorrection -= lateral * derivative;
                }
                // The summed push is clamped to depth, so overlapping dents never sink a vertex
                // deeper than one dent.
                vertices[index] = original[index] + Vector3.ClampMagnitude(displacement, depth);
                workingNormals[index] = (normals[index] + normalCorrection).normalized;
            }
            mesh.vertices = vertices;
            mesh.normals = workingNormals;
            dirty = true;
        }

        public void Dispose()
        {
            Reset();
            // The renderer is pointed back at the asset's shared mesh before the copy is
            // destroyed.
            if (renderer) renderer.sharedMesh = asset.Parts[0].Mesh;
            if (mesh) Object.Destroy(mesh);
        }
    }
}
