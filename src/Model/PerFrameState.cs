using System;
using System.Collections.Generic;

namespace StreamingVisualize.Model
{
    /// <summary>
    /// The history of one value: one state for each frame in which it changed, ordered by frame.
    /// PresentState is the newest state (the frame being recorded), CurrentState the state at the
    /// frame being viewed. A new history holds one default state at frame 0, so PresentState is
    /// never null.
    /// </summary>
    public class PerFrameState<T> where T : class, IFrameState, ICloneable, IComparable<T>, IVersionedSerializable, new()
    {
        private List<T> States = new List<T>();

        public T CurrentState { get; set; }

        public PerFrameState()
        {
            CurrentState = new T();
            States.Add(CurrentState);
        }

        public T PresentState
        {
            get { return States.Count == 0 ? null : States[States.Count - 1]; }
        }

        public int StateCount
        {
            get { return States.Count; }
        }

        public T GetStateForWriting(Scene scene)
        {
            return GetStateForWriting(scene.PresentFrameNumber, scene);
        }

        /// <summary>
        /// Returns the newest state if it already belongs to frame. Otherwise a clone of the newest
        /// state (or a new state) is appended for frame and returned.
        /// </summary>
        public T GetStateForWriting(int frame, Scene scene)
        {
            T present = PresentState;
            if (present != null && present.GetFrameNumber() == frame)
            {
                return present;
            }

            bool followsPresent = CurrentState == present;
            T state = (present == null) ? new T() : (T)present.Clone();
            state.SetFrameNumber(frame);
            States.Add(state);

            // The first state is always viewed; after that, the viewed state stays on the newest
            // one only while following the live capture.
            if (CurrentState == null || (followsPresent && (scene == null || scene.FollowMode)))
            {
                CurrentState = state;
            }
            return state;
        }

        /// <summary>
        /// Drops the newest state if it equals the one before it, so the history only holds
        /// changes.
        /// </summary>
        public void ValidateDupe()
        {
            int count = States.Count;
            if (count > 1 && States[count - 1].CompareTo(States[count - 2]) == 0)
            {
                if (CurrentState == States[count - 1])
                {
                    CurrentState = States[count - 2];
                }
                States.RemoveAt(count - 1);
            }
        }

        public void RemoveAllDupes()
        {
            for (int i = States.Count - 1; i > 0; i--)
            {
                if (States[i].CompareTo(States[i - 1]) == 0)
                {
                    States.RemoveAt(i);
                }
            }
        }

        public void SetToState(int frame)
        {
            CurrentState = GetStateAt(frame);
        }

        public T GetStateAt(int frame)
        {
            int index = GetStateIndexAt(frame);
            return index == -1 ? null : States[index];
        }

        /// <summary>
        /// Index of the last state whose frame is at or before frame, -1 if there is none.
        /// </summary>
        public int GetStateIndexAt(int frame)
        {
            int low = 0;
            int high = States.Count - 1;
            int result = -1;
            while (low <= high)
            {
                int mid = (low + high) / 2;
                if (States[mid].GetFrameNumber() <= frame)
                {
                    result = mid;
                    low = mid + 1;
                }
                else
                {
                    high = mid - 1;
                }
            }
            return result;
        }

        public T GetStateByIndex(int index)
        {
            return States[index];
        }

        public void DeleteAllBeforeIndex(int index)
        {
            States.RemoveRange(0, index);
        }

        public void Serialize(VersionedWriter writer)
        {
            writer.Write(States.Count);
            foreach (T state in States)
            {
                writer.Write(state.GetFrameNumber());
                state.Serialize(writer);
            }
        }

        public void Deserialize(VersionedReader reader, int version)
        {
            int count = reader.ReadInt();
            States.Clear();
            for (int i = 0; i < count; i++)
            {
                int frame = reader.ReadInt();
                T state = new T();
                state.Deserialize(reader, version);
                state.SetFrameNumber(frame);
                States.Add(state);
            }
            CurrentState = PresentState;
        }
    }
}
