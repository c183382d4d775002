// Stand-in for Unity's navigation (UnityEngine.AI): the stand-in world's navmesh is its flat
// ground (y = 0), and an agent walks straight toward its destination at its speed each frame.
namespace UnityEngine.AI
{
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        public static bool SamplePosition(Vector3 source, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = new Vector3(source.x, 0f, source.z) };
            return Mathf.Abs(source.y) <= maxDistance;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        private Vector3 _destination;
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool hasPath { get; private set; }
        /// <summary>
        /// Always false in this stub; in Unity it is true while a path asked for by SetDestination
        /// is still being worked out.
        /// </summary>
        public bool pathPending => false;
        public NavMeshPathStatus pathStatus => NavMeshPathStatus.PathComplete;
        public Vector3 velocity { get; private set; }
        public bool isOnNavMesh => NavMesh.SamplePosition(transform.position, out _, 0.05f, NavMesh.AllAreas);
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, _destination) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh || !NavMesh.SamplePosition(target, out var hit, 2f, NavMesh.AllAreas)) return false;
            _destination = hit.position;
            hasPath = true;
            return true;
        }

        public void ResetPath() { hasPath = false; velocity = Vector3.zero; }

        public bool Warp(Vector3 position)
        {
            ResetPath();
            transform.position = position;
            return true;
        }

        /// <summary>
        /// Acceleration, angularSpeed and autoBraking are ignored here, though Unity's agent uses
        /// them to speed up, turn and slow down.
        /// </summary>
        private void Update()
        {
            float remaining = remainingDistance;
            if (!hasPath || remaining <= stoppingDistance || Time.deltaTime <= 0f) { velocity = Vector3.zero; return; }
            Vector3 direction = (_destination - transform.position).normalized;
            float step = Mathf.Min(speed * Time.deltaTime, remaining);
            transform.position += direction * step;
            velocity = direction * (step / Time.deltaTime);
            if (updateRotation) transform.rotation = Quaternion.LookRotation(new Vector3(direction.x, 0f, direction.z));
        }
    }
}
