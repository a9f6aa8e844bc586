using System;

namespace StreamingVisualize.Model
{
    /// <summary>
    /// A position or direction in world units.
    /// </summary>
    public class Vector
    {
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }

        /// <summary>
        /// Returns the distance between two vectors
        /// </summary>
        public float Dist(Vector o)
        {
            return (float)Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y) + (Z - o.Z) * (Z - o.Z));
        }
    }
}
