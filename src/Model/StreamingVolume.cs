namespace StreamingVisualize.Model
{
    /// <summary>
    /// A volume the game streams in around. A sphere uses the position and radius, a frustum or
    /// line the position and direction.
    /// </summary>
    public class StreamingVolume
    {
        public enum VolumeType
        {
            SPHERE,
            FRUSTUM,
            LINE
        }

        public VolumeType Type { get; set; }
        public Vector StreamVolPos { get; set; }
        public Vector StreamVolDir { get; set; }
        public float Radius { get; set; }
    }
}
