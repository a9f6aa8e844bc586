using System.Collections.Generic;

namespace StreamingVisualize.Model
{
    /// <summary>
    /// Every entity ever seen, and the lookup by entity id. Deleted entities stay in both.
    /// </summary>
    public class Keyframe
    {
        public Dictionary<int, Entity> EntityMap = new Dictionary<int, Entity>();
        public ConcurrentList<Entity> Entities = new ConcurrentList<Entity>();
    }
}
