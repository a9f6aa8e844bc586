namespace StreamingVisualize.Model
{
    /// <summary>
    /// An axis-aligned box stored as fixed-point vectors.
    /// </summary>
    public class Box16
    {
        public Vector16 BoxMin { get; set; }
        public Vector16 BoxMax { get; set; }
    }
}
