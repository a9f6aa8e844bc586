namespace StreamingVisualize.Model
{
    /// <summary>
    /// A box the game searched in one frame. SearchType is a key of Scene.SearchTypes.
    /// </summary>
    public class BoxSearch
    {
        public int SearchType { get; set; }
        public Box16 Aabb { get; set; }
    }
}
