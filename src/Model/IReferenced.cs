namespace StreamingVisualize.Model
{
    /// <summary>
    /// An object that is written as a reference, by its index.
    /// </summary>
    public interface IReferenced
    {
        int GetIndex();
    }
}
