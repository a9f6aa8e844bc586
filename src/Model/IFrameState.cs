namespace StreamingVisualize.Model
{
    /// <summary>
    /// A state kept in a PerFrameState history. The frame number is not part of the state's own
    /// Serialize; PerFrameState stores it.
    /// </summary>
    public interface IFrameState
    {
        int GetFrameNumber();
        void SetFrameNumber(int frameNumber);
    }
}
