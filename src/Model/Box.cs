namespace StreamingVisualize.Model
{
    /// <summary>
    /// An axis-aligned box in world units.
    /// </summary>
    public class Box
    {
        public Vector BoxMin { get; set; }
        public Vector BoxMax { get; set; }

        /// <summary>
        /// Sum of the extents along the three axes. Used to prefer the smallest box when several
        /// overlap.
        /// </summary>
        public float GetSize()
        {
            return (BoxMax.X - BoxMin.X) + (BoxMax.Y - BoxMin.Y) + (BoxMax.Z - BoxMin.Z);
        }
    }
}
