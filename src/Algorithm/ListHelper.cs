using System.Collections.Generic;

namespace StreamingVisualize.Algorithm
{
    public static class ListHelper
    {
        /// <summary>
        /// True if both lists hold the same elements in the same order. Elements are compared
        /// with Equals, not deeply.
        /// </summary>
        public static bool IsEqualShallow<T>(List<T> a, List<T> b)
        {
            if (a.Count != b.Count)
                return false;

            for (int i = 0; i < a.Count; i++)
            {
                if (!object.Equals(a[i], b[i]))
                    return false;
            }
            return true;
        }
    }
}
