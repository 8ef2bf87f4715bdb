// Stand-in for the engine's navigation (UnityEngine.AI). The walkable surface is the set of boxes
// that the scene adds with NavMesh.AddWalkableArea, the stand-in's bake; agents move only when
// warped, since nothing simulates them.
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position;
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;
        private static readonly List<Bounds> WalkableAreas = new List<Bounds>();

        public static void AddWalkableArea(Bounds area) => WalkableAreas.Add(area);

        /// <summary>The nearest point of the walkable surface within maxDistance; false where there is none.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            float best = float.PositiveInfinity;
            foreach (Bounds area in WalkableAreas)
            {
                Vector3 point = area.ClosestPoint(sourcePosition);
                float distance = Vector3.Distance(point, sourcePosition);
                if (distance <= maxDistance && distance < best)
                {
                    best = distance;
                    hit.position = point;
                }
            }
            return best <= maxDistance;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        public int areaMask = NavMesh.AllAreas;
        public Vector3 destination { get; set; }
        public Vector3 velocity { get; set; }

        /// <summary>Its position lies on the walkable surface.</summary>
        public bool isOnNavMesh => NavMesh.SamplePosition(transform.position, out _, 0.01f, areaMask);

        public bool SetDestination(Vector3 target)
        {
            destination = target;
            return true;
        }

        public void ResetPath() => destination = transform.position;

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            return true;
        }
    }
}
