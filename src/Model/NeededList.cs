using System.Collections.Generic;

namespace StreamingVisualize.Model
{
    /// <summary>
    /// The entities the game needed in one frame, with their scores.
    /// </summary>
    public class NeededList
    {
        public class Entry
        {
            public Entity entity;
            public float score;
            public byte flags;
        }

        public List<Entry> List = new List<Entry>();
    }
}
