// Stand-in for Unity's built-in components: Animator, audio, colliders, renderers, the
// NavMeshAgent (which walks toward its destination each frame unless stopped) and LookAtConstraint.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Animator : Behaviour
    {
        private Dictionary<string, object> _parameters = new Dictionary<string, object>();

        internal override void OnCloned() => _parameters = new Dictionary<string, object>(_parameters);

        public void SetBool(string name, bool value) => _parameters[name] = value;
        public void SetFloat(string name, float value) => _parameters[name] = value;
        public void SetInteger(string name, int value) => _parameters[name] = value;
        public bool GetBool(string name) => _parameters.TryGetValue(name, out object v) && (bool)v;
        public float GetFloat(string name) => _parameters.TryGetValue(name, out object v) ? (float)v : 0f;
        public int GetInteger(string name) => _parameters.TryGetValue(name, out object v) ? (int)v : 0;

        public void Play(string stateName)
        {
            Debug.Log($"{gameObject.name} animator: plays {stateName}");
        }
    }

    public class AudioClip : Object
    {
    }

    public class AudioSource : Behaviour
    {
        public void PlayOneShot(AudioClip clip) => Debug.Log($"{gameObject.name} plays sound {clip?.name}");
    }

    public class Collider : Component
    {
    }

    public class CharacterController : Collider
    {
        public Vector3 velocity { get; private set; }

        /// <summary>
        /// Moves by the full motion with no collision test and returns nothing, unlike Unity's
        /// CharacterController.Move, which stops at colliders and returns CollisionFlags.
        /// </summary>
        public void Move(Vector3 motion)
        {
            transform.position += motion;
            velocity = Time.deltaTime > 0f ? motion / Time.deltaTime : Vector3.zero;
        }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        public bool isStopped { get; set; }
        public Vector3 velocity { get; set; }
        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public Vector3 destination { get; private set; }

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return true;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            destination = newPosition;
            return true;
        }

        private void Awake() => destination = transform.position;

        /// <summary>
        /// Walks in a straight line toward the destination at a constant speed, with no path search
        /// and no acceleration, and it ignores angularSpeed, unlike Unity's agent, which follows a
        /// path over the NavMesh.
        /// </summary>
        private void Update()
        {
            if (isStopped)
            {
                velocity = Vector3.zero;
                return;
            }

            Vector3 next = Vector3.MoveTowards(transform.position, destination, speed * Time.deltaTime);
            velocity = (next - transform.position) / Time.deltaTime;
            transform.position = next;
        }
    }
}

namespace UnityEngine.Animations
{
    public class LookAtConstraint : Behaviour
    {
    }
}
