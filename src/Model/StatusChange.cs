/*
 * Pairs a streamable with the new status it took at a frame.
 */
namespace StreamingVisualize.Model
{
    public class StatusChange
    {
        public int Frame { get; set; }
        public Streamable Streamable { get; set; }
        public int NewStatus { get; set; }
    }
}
