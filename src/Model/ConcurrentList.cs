/*
 * Wraps a List<T> so that each IList<T> member runs under one private lock, which lets several
 * threads add to and read the list. Enumeration takes the lock again for each MoveNext rather than
 * for the whole loop, so a foreach does not block writers but can see the list change between
 * items.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace StreamingVisualize.Model
{
    public class ConcurrentList<T> : IList<T>
    {
        /// <summary>
        /// Only touched while m_Lock is held.
        /// </summary>
        private List<T> m_List;
        private Object m_Lock = new Object();

        public ConcurrentList() { m_List = new List<T>(); }
        /// <summary>
        /// Copies the source items into a new list.
        /// </summary>
        public ConcurrentList(IEnumerable<T> enm) { m_List = new List<T>(enm); }
        public Int32 IndexOf(T item) { lock (m_Lock) { return m_List.IndexOf(item); } }
        public void Insert(Int32 index, T item) { lock (m_Lock) { m_List.Insert(index, item); } }
        public void RemoveAt(Int32 index) { lock (m_Lock) { m_List.RemoveAt(index); } }
        public T this[Int32 index] { get { lock (m_Lock) { return m_List[index]; } } set { lock (m_Lock) { m_List[index] = value; } } }
        public void Add(T item) { lock (m_Lock) { m_List.Add(item); } }
        public void Clear() { lock (m_Lock) { m_List.Clear(); } }
        public Boolean Contains(T item) { lock (m_Lock) { return m_List.Contains(item); } }
        public void CopyTo(T[] array, Int32 arrayIndex) { lock (m_Lock) { m_List.CopyTo(array, arrayIndex); } }
        public Int32 Count { get { lock (m_Lock) { return m_List.Count; } } }
        /// <summary>
        /// Always false; the list can be changed.
        /// </summary>
        public Boolean IsReadOnly { get { lock (m_Lock) { return false; } } }
        public Boolean Remove(T item) { lock (m_Lock) { return m_List.Remove(item); } }
        /// <summary>
        /// Each call returns a new enumerator positioned before the first item.
        /// </summary>
        public IEnumerator<T> GetEnumerator() { return new Enumerator(this); }

        IEnumerator IEnumerable.GetEnumerator() { return new Enumerator(this); }

        private class Enumerator : IEnumerator<T>
        {
            private ConcurrentList<T> m_Owner;
            /// <summary>
            /// Index of the current item; -1 before the first MoveNext.
            /// </summary>
            private Int32 m_Index;
            private T m_Current;

            public Enumerator(ConcurrentList<T> lst) { m_Owner = lst; Reset(); }
            public T Current { get { return m_Current; } }
            public void Dispose() { m_Owner = null; Reset(); }
            Object IEnumerator.Current { get { return m_Current; } }

            public Boolean MoveNext()
            {
                // The count check and the read share one lock, so the index is valid when it is
                // read. A removal between steps can make the loop skip an item, and an insert
                // before the index can make one repeat.
                lock (m_Owner.m_Lock)
                {
                    m_Index++;

                    if (m_Index < m_Owner.m_List.Count)
                    {
                        m_Current = m_Owner.m_List[m_Index];
                        return true;
                    }
                    else
                    {
                        // Past the end, Current becomes default(T).
                        m_Current = default(T); return false;
                    }
                }
            }
            public void Reset() { m_Index = -1; m_Current = default(T); }
        }
    }
}
