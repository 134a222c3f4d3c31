// Stand-in for the Unity engine's Transform: a parent chain of local positions, rotations and scales.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Transform : Component
    {
        Transform parentLink;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentLink;
        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentLink ? parentLink.localToWorldMatrix * local : local;
            }
        }
        /// <summary>
        /// Multiplies the scales axis by axis and ignores rotations between levels. Unity's
        /// lossyScale takes rotated parents with non-uniform scale into account.
        /// </summary>
        public Vector3 lossyScale => parentLink ? Vector3.Scale(parentLink.lossyScale, localScale) : localScale;
        public Vector3 position
        {
            get => parentLink ? parentLink.TransformPoint(localPosition) : localPosition;
            set
            {
                if (!parentLink) { localPosition = value; return; }
                Vector3 local = Quaternion.Inverse(parentLink.rotation) * (value - parentLink.position), scale = parentLink.lossyScale;
                localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }
        public Quaternion rotation
        {
            get => parentLink ? parentLink.rotation * localRotation : localRotation;
            set => localRotation = parentLink ? Quaternion.Inverse(parentLink.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value.x, value.y, value.z); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 TransformPoint(Vector3 point) => localToWorldMatrix.MultiplyPoint3x4(point);
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public bool IsChildOf(Transform other)
        {
            for (var t = this; t; t = t.parentLink) if (t == other) return true;
            return false;
        }
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            Detach();
            parentLink = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }
        internal void Detach()
        {
            parentLink?.children.Remove(this);
            parentLink = null;
        }
    }
}
