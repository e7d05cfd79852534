using UnityEngine;

namespace WardMeBruh.Models
{
    /// <summary>
    /// Represents a circular area of influence for a ward.
    /// </summary>
    public readonly struct WardCoverageCircle
    {
        public readonly Vector2 Center;
        public readonly float Radius;

        public WardCoverageCircle(Vector2 center, float radius)
        {
            Center = center;
            Radius = radius;
        }

        /// <summary>
        /// Projects onto the ground plane: world X and Z become the circle's X and Y, and height is
        /// dropped.
        /// </summary>
        public WardCoverageCircle(Vector3 position, float radius)
        {
            Center = new Vector2(position.x, position.z);
            Radius = radius;
        }
    }
}
