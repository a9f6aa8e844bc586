namespace StreamingVisualize.Model
{
    /// <summary>
    /// An allocation for a streamable that the game could not make.
    /// </summary>
    public class FailedAlloc
    {
        public enum ReasonType
        {
            OOM,
            FRAGMENTED,
            CHURN_PROTECTION
        }

        public ReasonType Reason { get; set; }
        public Streamable Streamable { get; set; }
    }
}
