// Stand-in for Unity's Transform: world-space pose and scale with a child list. Moving a parent
// moves its children by the same offset; rotations are not propagated.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Vector3 _position;

        public Vector3 position
        {
            get => _position;
            set
            {
                Vector3 delta = value - _position;
                _position = value;
                foreach (Transform child in Children)
                {
                    child.position += delta;
                }
            }
        }

        public Quaternion rotation { get; set; } = Quaternion.identity;

        public Vector3 eulerAngles
        {
            get => rotation.eulerAngles;
            set => rotation = Quaternion.Euler(value.x, value.y, value.z);
        }

        /// <summary>
        /// A parent's localScale here never affects its children, unlike Unity, where a child's
        /// world scale and offset from its parent scale with it.
        /// </summary>
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get; private set; }
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];

        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        public void SetPositionAndRotation(Vector3 newPosition, Quaternion newRotation)
        {
            position = newPosition;
            rotation = newRotation;
        }
    }
}
