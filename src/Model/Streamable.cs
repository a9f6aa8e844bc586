/*
 * Holds one streamable's load status and flags and its identity (name, dependency and dependent
 * lists, LOD type) as two per-frame histories, alongside its event list and attached entities.
 * SetStatus writes the status history, keeps the present frame's request counters in step, and
 * passes the status on to every entity. The residency and request queries walk the status history
 * by state index, or the event list in stored order. Serialize and Deserialize must stay in the
 * same field order, and Deserialize branches on the stream version to fill fields that older
 * streams lack.
 */
using System.Collections.Generic;

namespace StreamingVisualize.Model
{
    public class Streamable : IVersionedSerializable
    {
        public bool Filtered;
        public enum Status
        {
            NOTLOADED,
            LOADED,
            LOADREQUESTED,
            LOADING,
            UNREGISTERED,
            INVALID
        };

        public class State : IFrameState, System.ICloneable, IVersionedSerializable, System.IComparable<State>
        {
            public int Frame { get; set; }
            public Status Status { get; set; }
            public int Flags { get; set; }

            public void Serialize(VersionedWriter writer)
            {
                writer.Write((byte)Status);
                writer.Write(Flags);
            }

            /// <summary>
            /// Flags exist only from version 38 on; older streams leave Flags unchanged.
            /// </summary>
            public void Deserialize(VersionedReader reader, int version)
            {
                Status = (Status)reader.ReadByte();

                if (version >= 38)
                    Flags = reader.ReadInt();
            }

            public int GetFrameNumber()
            {
                return Frame;
            }

            public void SetFrameNumber(int frameNumber)
            {
                Frame = frameNumber;
            }

            /// <summary>
            /// Frame is not copied, so the copy's frame stays 0 until SetFrameNumber sets it.
            /// </summary>
            public object Clone()
            {
                return new State { Status = Status, Flags = Flags };
            }

            /// <summary>
            /// Works only as an equality test: 0 when the statuses match, otherwise 1, never
            /// negative, and Flags are ignored.
            /// </summary>
            public int CompareTo(State o)
            {
                if (Status == o.Status)
                    return 0;
                return 1;
            }
        }

        public class Identity : IFrameState, System.ICloneable, IVersionedSerializable, System.IComparable<Identity>
        {
            public int Frame { get; set; }
            public string Name { get; set; }
            public int LodTypeId { get; set; }

            /// <summary>
            /// The counts are written as shorts and LodTypeId as a byte, so -1 is written as 255,
            /// which Deserialize turns back into -1.
            /// </summary>
            public void Serialize(VersionedWriter writer)
            {
                writer.WriteStringRef(Name);
                int cnt = Dependencies.Count;
                writer.Write((short)cnt);
                for (int i = 0; i < cnt; ++i)
                    writer.WriteStreamableRef(Dependencies[i]);
                cnt = Dependents.Count;
                writer.Write((short)cnt);
                for (int i = 0; i < cnt; ++i)
                    writer.WriteStreamableRef(Dependents[i]);
                writer.Write((byte)LodTypeId);
            }

            public void Deserialize(VersionedReader reader, int version)
            {
                // Before version 26 the name is stored inline and registered as it is read, not
                // read as a string reference.
                if (version >= 26)
                    Name = reader.ReadStringRef();
                else
                    Name = reader.ReadAndRegisterString();
                int cnt = reader.ReadShort();
                for (int i = 0; i < cnt; ++i)
                    reader.AddStreamableRefNowOrLater(Dependencies);
                // Dependents are stored only from version 15, and LodTypeId only from version 21.
                if (version >= 15)
                {
                    cnt = reader.ReadShort();
                    for (int i = 0; i < cnt; ++i)
                        reader.AddStreamableRefNowOrLater(Dependents);
                }
                if (version >= 21)
                {
                    LodTypeId = reader.ReadByte();
                    if (LodTypeId == 255)
                        LodTypeId = -1;
                }
            }

            /// <summary>
            /// Walks the dependency graph depth first, using each dependency's identity at the same
            /// frame; the Contains check means no object is added or expanded twice, so cycles end.
            /// </summary>
            public void AddDependencies(int frameNumber, List<Streamable> result)
            {
                foreach (Streamable s in Dependencies)
                {
                    if (!result.Contains(s))
                    {
                        result.Add(s);
                        s.IdentityHistory.GetStateAt(frameNumber).AddDependencies(frameNumber, result);
                    }
                }
            }

            // Will get all objects which this object requires, but does not itself require
            public List<Streamable> GetIndirectDependencies()
            {
                // Each direct dependency adds its own dependencies but not itself. Example: if A
                // depends on B and C, and B depends on C, the result is [C]; if A depends only on
                // B, the result is B's dependencies.
                int frame = GetFrameNumber();
                List<Streamable> result = new List<Streamable>();
                foreach (Streamable s in Dependencies)
                    s.IdentityHistory.GetStateAt(frame).AddDependencies(frame, result);
                return result;
            }

            public int GetFrameNumber()
            {
                return Frame;
            }

            public void SetFrameNumber(int frameNumber)
            {
                Frame = frameNumber;
            }

            public object Clone()
            {
                return new Identity { Name = Name, LodTypeId = LodTypeId, Dependencies = new List<Streamable>(Dependencies), Dependents = new List<Streamable>(Dependents) };
            }

            // 0 means they are equal but 1 means present non-equal.
            public int CompareTo(Identity o)
            {
                // Only Name and the order of Dependencies are compared; Dependents and LodTypeId
                // do not affect the result.
                if (Dependencies.Count != o.Dependencies.Count || !Name.Equals(o.Name))
                    return 1;
                for (int i = 0; i < Dependencies.Count; ++i)
                    if (Dependencies[i] != o.Dependencies[i])
                        return 1;
                return 0;
            }
            public List<Streamable> Dependencies = new List<Streamable>();
            public List<Streamable> Dependents = new List<Streamable>();
        }

        public int Index { get; set; }
        public int StrIndex { get; set; }
        public Module Module { get; set; }
        public int VirtSize { get; set; }
        public int PhysSize { get; set; }
        public int FileSize { get; set; }
        public StreamDevice StreamDevice { get; set; }
        public Streamable ParentFile { get; set; }
        public int LSN { get; set; }
        
        /// <summary>
        /// This property and the two after it fall back to an empty string or NOTLOADED when the
        /// history has no current state.
        /// </summary>
        public string CurrentName
        {
            get
            {
                if (IdentityHistory.CurrentState == null)
                    return "";
                return IdentityHistory.CurrentState.Name;
            }
        }

        public string CurrentFlags
        {
            get
            {
                if (History.CurrentState == null)
                    return "";
                return Request.CreateFlagString(History.CurrentState.Flags);
            }
        }

        
        public Status CurrentStatus
        {
            get
            {
                if (History.CurrentState == null)
                    return Status.NOTLOADED;
                return History.CurrentState.Status;
            }
        }

        public PerFrameState<State> History = new PerFrameState<State>();
        public PerFrameState<Identity> IdentityHistory = new PerFrameState<Identity>();
        public List<RscEvent> Events = new List<RscEvent>();
        public List<Entity> Entities = new List<Entity>();


        public Streamable()
        {
            // Seeds the history with a NOTLOADED state at frame 0, so PresentState has a state for
            // SetStatus to compare against.
            History.GetStateForWriting(0, null).Status = Status.NOTLOADED;
        }

		public override string ToString()
		{
			return CurrentName;
		}

        public string GetNameAt(int frameNumber)
        {
            return IdentityHistory.GetStateAt(frameNumber).Name;
        }

        public Status GetCurrentStatus()
        {
            if (History.CurrentState != null)
                return History.CurrentState.Status;
            return Status.NOTLOADED;
        }

        public RscEvent GetLastRequest()
        {
            // Scans from the newest event back and returns the latest REQUEST, or null if there is
            // none.
            for (int i = Events.Count - 1; i >= 0; --i)
            {
                RscEvent evt = Events[i];
                if (evt.Action == RscEvent.ActionType.REQUEST)
                    return evt;
            }
            return null;
        }

        public void SetStatus(int frameNumber, Status status, Scene scene)
        {
            // The comparison is made against the present state, not the state at frameNumber.
            Status prev = History.PresentState.Status;
            if (prev != status)
            {
                bool wasTrying = prev == Status.LOADREQUESTED || prev == Status.LOADING;
                bool nowTrying = status == Status.LOADREQUESTED || status == Status.LOADING;
                bool hasSize = VirtSize > 0 || PhysSize > 0;

                // Counters change only when the object enters or leaves the requested-or-loading
                // group. Example: NOTLOADED to LOADREQUESTED adds one to Reqs, LOADREQUESTED to
                // LOADING changes nothing, and LOADING to LOADED takes one away; RealReqs follows
                // along only while neither size is known.
                if (wasTrying != nowTrying)
                {
                    if (nowTrying)
                    {
                        ++scene.GetPresentFrame().Reqs;
                        if (!hasSize)
                            ++scene.GetPresentFrame().RealReqs;
                    }
                    else
                    {
                        --scene.GetPresentFrame().Reqs;
                        if (!hasSize)
                            --scene.GetPresentFrame().RealReqs;
                    }
                }
                History.GetStateForWriting(frameNumber, scene).Status = status;
                History.ValidateDupe();
            }
            // Entities are told the status even when it did not change.
            for (int i = 0; i < Entities.Count; ++i)
            {
                Entities[i].ChangeLoadedState(frameNumber, status, scene);
            }
        }

        /// <summary>
        /// Starts at the state before the one covering currentFrame and walks back until it meets a
        /// non-LOADED state, then returns the frame of the state just after it. Example: states
        /// NOTLOADED@0, LOADED@10, LOADED@20 and currentFrame 25 give 10. Returns 0 if every
        /// earlier state is LOADED, and -1 if no state covers currentFrame.
        /// </summary>
        public int GetFrameBecameResident(int currentFrame)
        {
            int stateIndex = History.GetStateIndexAt(currentFrame);
            if (stateIndex == -1)
                return -1;
            --stateIndex;
            while (stateIndex >= 0)
            {
                if (History.GetStateByIndex(stateIndex).Status != Status.LOADED)
                    return History.GetStateByIndex(stateIndex + 1).Frame;
                --stateIndex;
            }
            return 0;
        }

        /// <summary>
        /// Uses the same backward walk and results as GetFrameBecameResident.
        /// </summary>
        public int GetFrameBecameOrWasResident(int currentFrame)
        {
            int stateIndex = History.GetStateIndexAt(currentFrame);
            if (stateIndex == -1)
                return -1;
            --stateIndex;
            while (stateIndex >= 0)
            {
                if (History.GetStateByIndex(stateIndex).Status != Status.LOADED)
                {
                    return History.GetStateByIndex(stateIndex + 1).Frame;
                }
                --stateIndex;
            }
            return 0;
        }

        public int GetFrameBecameOrWillBeResident(int currentFrame)
        {
            int stateIndex = History.GetStateIndexAt(currentFrame);
            if (stateIndex == -1)
                return -1;
            // If the object is loaded now, this gives the start of the loaded run; otherwise it
            // scans forward and gives the frame of the next LOADED state, or -1 if an UNREGISTERED
            // state or the end of the history comes first.
            if (History.GetStateByIndex(stateIndex).Status == Status.LOADED)
                return GetFrameBecameResident(currentFrame);
            int count = History.StateCount;
            while (stateIndex < count)
            {
                if (History.GetStateByIndex(stateIndex).Status == Status.UNREGISTERED)
                    return -1;
                if (History.GetStateByIndex(stateIndex).Status == Status.LOADED)
                    return History.GetStateByIndex(stateIndex).Frame;
                ++stateIndex;
            }
            return -1;
        }

        /// <summary>
        /// Tracks the first frame of the latest run of consecutive REQUEST events. Any other action
        /// ends the run but keeps prev; only UNREGISTER clears it. Example: REQUEST@5, REQUEST@8,
        /// Loaded@9, REQUEST@12 with currentFrame 10 returns 5. If no run has begun by
        /// currentFrame, the scan goes on and can return a later request.
        /// </summary>
        public int GetFirstRequestBefore(int currentFrame)
        {
            int prev = -1;
            bool inSeq = false;
            for (int i = 0, count = Events.Count; i < count; ++i)
            {
                int frame = Events[i].FrameNumber;
                if (frame > currentFrame && prev != -1)
                    return prev;
                switch (Events[i].Action)
                {
                    case RscEvent.ActionType.UNREGISTER:
                        if (frame > currentFrame)
                            return -1;
                        inSeq = false;
                        prev = -1;
                        break;
                    case RscEvent.ActionType.REQUEST:
                        if (!inSeq)
                            prev = frame;
                        inSeq = true;
                        break;
                    case RscEvent.ActionType.Loading:
                    case RscEvent.ActionType.Unloaded:
                    case RscEvent.ActionType.Loaded:
                    case RscEvent.ActionType.UNREQUEST:
                        inSeq = false;
                        break;
                }
            }
            return prev;
        }

        public void Serialize(VersionedWriter writer)
        {
            writer.Write(Index);
            writer.Write(VirtSize);
            writer.Write(PhysSize);
            // The present status is still written, although Deserialize uses it only for streams
            // older than version 12.
            writer.Write((int)History.PresentState.Status);
            writer.WriteModuleRef(this.Module);
            writer.Write(StrIndex);
            writer.Write(FileSize);
            writer.WriteStreamableRef(ParentFile);
            writer.Write(Events);
            IdentityHistory.Serialize(writer);
            History.Serialize(writer);
        }

        public void Deserialize(VersionedReader reader, int version)
        {
            // Before version 13 the name comes first in the stream and is put into the identity
            // history after the events have been read.
            string nameForVersion12 = null;
            if (version < 13)
                nameForVersion12 = reader.ReadString();
            Index = reader.ReadInt();
            VirtSize = reader.ReadInt();
            PhysSize = reader.ReadInt();
            Status status = (Status)reader.ReadInt();
            if (version < 12) // this field was removed in version 12, and the state inside was added
                History.GetStateForWriting(0, null).Status = status;
            this.Module = reader.ReadModuleRef();
            // Older streams have no separate string index and reuse Index; before version 7
            // FileSize is the sum of the two sizes.
            if (version >= 31)
                StrIndex = reader.ReadInt();
            else
                StrIndex = Index;
            
            if (version >= 7)
                FileSize = reader.ReadInt();
            else
                FileSize = VirtSize + PhysSize;
            if (version >= 8)
                ParentFile = reader.ReadStreamableRef();
            reader.ReadList(Events);

            if (version >= 13)
                IdentityHistory.Deserialize(reader, version);
            else
                IdentityHistory.GetStateForWriting(0, null).Name = nameForVersion12;
            if (version >= 11 && version < 13)
            {
                // version 13 moves the dependency list into the identity object. Previously it was
                // a special case.
                int dependencies = reader.ReadShort();
                for (int i = 0; i < dependencies; ++i)
                    IdentityHistory.PresentState.Dependencies.Add(reader.ReadStreamableRef());
            }
            
            // Status history is stored only from version 12 on; streams up to version 25 can hold
            // repeated equal states, which are removed here.
            if (version >= 12)
            {
                History.Deserialize(reader, version);
                if (version <= 25)
                    History.RemoveAllDupes();
            }
        }

        /// <summary>
        /// Keeps the state that covers frame and drops the states before it, then removes every
        /// event before the first event at or after frame; if no event qualifies, the events are
        /// left as they are.
        /// </summary>
        public void DeletePriorHistory(int frame)
        {
            int stateIndex = History.GetStateIndexAt(frame);
            if (stateIndex > 0)
            {
                History.DeleteAllBeforeIndex(stateIndex);
            }
            for (int i = 0; i < Events.Count; ++i)
            {
                if (Events[i].FrameNumber >= frame)
                {
                    if (i > 0)
                        Events.RemoveRange(0, i);
                    break;
                }
            }
        }

    }
}
