namespace StreamingVisualize.Model
{
    /// <summary>
    /// A device a streamable is read from.
    /// </summary>
    public class StreamDevice
    {
    }
}
