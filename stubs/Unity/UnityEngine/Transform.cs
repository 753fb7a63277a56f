// Stand-in for UnityEngine.Transform: parent and children, local and world position, rotation
// and scale (a child's world values follow its parents).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// World position, rotation and scale are computed from the parent chain on every read.
    /// SetParent keeps each parent's Children list in step and refreshes the behaviours of the
    /// moved subtree.
    /// </summary>
    public enum Space
    {
        World,
        Self
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        internal Transform() { }

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 lossyScale => parent == null ? localScale : Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + parent.rotation * Scale(parent.lossyScale, localPosition);
            set
            {
                if (parent == null)
                {
                    localPosition = value;
                    return;
                }
                Vector3 unrotated = Quaternion.Inverse(parent.rotation) * (value - parent.position);
                Vector3 scale = parent.lossyScale;
                localPosition = new Vector3(unrotated.x / scale.x, unrotated.y / scale.y, unrotated.z / scale.z);
            }
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // Unity supports worldPositionStays true and keeps the world pose, but this stub
            // throws instead.
            if (worldPositionStays) throw new NotSupportedException("SetParent keeping the world position is not used.");
            for (Transform t = newParent; t != null; t = t.parent)
            {
                if (t == this) throw new InvalidOperationException("A transform cannot be parented under itself.");
            }
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
            RefreshBehaviours();
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            Vector3 n = axis.normalized;
            float half = angle * (float)Math.PI / 360f;
            float s = (float)Math.Sin(half);
            var turn = new Quaternion(n.x * s, n.y * s, n.z * s, (float)Math.Cos(half));
            if (relativeTo == Space.World) rotation = turn * rotation;
            else localRotation = localRotation * turn;
        }

        internal void RefreshBehaviours()
        {
            foreach (Component component in gameObject.Components.ToArray())
            {
                if (component is MonoBehaviour behaviour) behaviour.Refresh();
            }
            foreach (Transform child in Children.ToArray()) child.RefreshBehaviours();
        }

        private static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    }
}
