/*
 * Keeps the history of one entity as two per-frame state lists: one for its bounding box and
 * sphere and one for everything else. A change to either is recorded in its own history.
 * SetToState moves both histories to a frame, and CurrentState and Streamable read the
 * non-position state there. DeletePriorHistory trims both histories, and the entity's streamable,
 * to start at a given frame. Serialize writes the id and then both histories; the nested state
 * types hold the clone, compare and save code for one state each.
 */
using System;

namespace StreamingVisualize.Model
{
    /// <summary>
    /// One placed object of the map. Its position and everything else about it are kept per frame.
    /// </summary>
    public class Entity : IVersionedSerializable
    {
        /// <summary>
        /// Everything about an entity except its position, at one frame.
        /// </summary>
        public class NewState : IFrameState, ICloneable, IComparable<NewState>, IVersionedSerializable
        {
            public enum LodStates
            {
                LOD_OK,
                LOD_LOW,
                LOD_MISSING
            }

            /// <summary>
            /// True while the entity is absent at this frame; setting LodType, EntityType or
            /// Streamable clears it.
            /// </summary>
            private bool Deleted;
            private byte lodType;
            private byte entityType;
            /// <summary>
            /// SetDeleted and Deserialize write the backing fields directly, so the setters do not
            /// clear Deleted.
            /// </summary>
            private Streamable streamable;

            public int Frame { get; set; }
            public int EntityFlags { get; set; }
            public Streamable MapDataStreamable { get; set; }
            public int GUID { get; set; }
            public float LodDistance { get; set; }
            public int ParentLodEntityId { get; set; }
            public Streamable.Status LoadedState { get; set; }
            public LodStates LodState { get; set; }
            public int PhaseFlags { get; set; }
            public int OptionFlags { get; set; }

            // Writing the identity of an entity makes a deleted state a present one again.
            public byte LodType { get { return lodType; } set { lodType = value; Deleted = false; } }
            public byte EntityType { get { return entityType; } set { entityType = value; Deleted = false; } }
            public Streamable Streamable { get { return streamable; } set { streamable = value; Deleted = false; } }

            /// <summary>
            /// Marks the entity as not present at this frame.
            /// </summary>
            public void SetDeleted()
            {
                streamable = null;
                MapDataStreamable = null;
                LoadedState = Streamable.Status.NOTLOADED;
                LodState = LodStates.LOD_OK;
                Deleted = true;
            }

            public bool IsDeleted()
            {
                return Deleted;
            }

            public bool IsVisible(Scene scene)
            {
                // Visible when PhaseFlags shares a bit with scene.VisFlagsDef.GbufFlag; flags
                // 0b0110 against 0b0100 are visible.
                return (PhaseFlags & scene.VisFlagsDef.GbufFlag) != 0;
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
                // MemberwiseClone is shallow, so the clone shares the Streamable objects. Frame is
                // reset to 0, so the copy has no frame of its own until SetFrameNumber sets one.
                NewState clone = (NewState)MemberwiseClone();
                clone.Frame = 0;
                return clone;
            }

            /// <summary>
            /// 0 means equal, 1 means different.
            /// </summary>
            public int CompareTo(NewState o)
            {
                // Every saved field is compared and Frame is not, so states at different frames
                // with the same content count as equal. Streamables are compared with ==.
                if (Deleted == o.Deleted && lodType == o.lodType && entityType == o.entityType && streamable == o.streamable &&
                    EntityFlags == o.EntityFlags && MapDataStreamable == o.MapDataStreamable && GUID == o.GUID &&
                    LodDistance == o.LodDistance && ParentLodEntityId == o.ParentLodEntityId && LoadedState == o.LoadedState &&
                    LodState == o.LodState && PhaseFlags == o.PhaseFlags && OptionFlags == o.OptionFlags)
                    return 0;
                return 1;
            }

            public void Serialize(VersionedWriter writer)
            {
                // Thirteen values are written in this order; Deserialize reads them in the same
                // order, so the two must change together.
                writer.Write(Deleted);
                writer.Write(lodType);
                writer.Write(entityType);
                writer.WriteStreamableRef(streamable);
                writer.WriteStreamableRef(MapDataStreamable);
                writer.Write(EntityFlags);
                writer.Write(GUID);
                writer.Write(LodDistance);
                writer.Write(ParentLodEntityId);
                writer.Write((byte)LoadedState);
                writer.Write((byte)LodState);
                writer.Write(PhaseFlags);
                writer.Write(OptionFlags);
            }

            public void Deserialize(VersionedReader reader, int version)
            {
                // Fields are assigned instead of properties so the Deleted value just read stays
                // as it was saved.
                Deleted = reader.ReadBool();
                lodType = reader.ReadByte();
                entityType = reader.ReadByte();
                streamable = reader.ReadStreamableRef();
                MapDataStreamable = reader.ReadStreamableRef();
                EntityFlags = reader.ReadInt();
                GUID = reader.ReadInt();
                LodDistance = reader.ReadFloat();
                ParentLodEntityId = reader.ReadInt();
                LoadedState = (Streamable.Status)reader.ReadByte();
                LodState = (LodStates)reader.ReadByte();
                PhaseFlags = reader.ReadInt();
                OptionFlags = reader.ReadInt();
            }
        }

        /// <summary>
        /// The bounding box and sphere of an entity at one frame.
        /// </summary>
        public class PositionState : IFrameState, ICloneable, IComparable<PositionState>, IVersionedSerializable
        {
            /// <summary>
            /// A plain field, reached only through GetFrameNumber and SetFrameNumber.
            /// </summary>
            private int Frame;

            public Vector16 BoxMin { get; set; }
            public Vector16 BoxMax { get; set; }
            public Vector16 SphereCenter { get; set; }
            public float SphereRadius { get; set; }

            public PositionState()
            {
                // A new position starts as an empty box at the origin.
                BoxMin = Vector16.Zero;
                BoxMax = Vector16.Zero;
                SphereCenter = Vector16.Zero;
            }

            /// <summary>
            /// An entity with no position is put in the far corner of the map, where no view
            /// shows or hits it.
            /// </summary>
            public void SetDeleted()
            {
                // short.MinValue, -32768, on every axis puts the box and the sphere at a single
                // point in that corner, with radius 0; BoxMax and SphereCenter are built from
                // BoxMin.
                BoxMin = new Vector16(short.MinValue, short.MinValue, short.MinValue);
                BoxMax = new Vector16(BoxMin);
                SphereCenter = new Vector16(BoxMin);
                SphereRadius = 0.0f;
            }

            /// <summary>
            /// Puts the smaller coordinates into BoxMin and the larger ones into BoxMax.
            /// </summary>
            public void AdjustPosition()
            {
                // The minimum is taken first, while BoxMax still holds its old value.
                Vector16 min = BoxMin.Min(BoxMax);
                BoxMax = BoxMin.Max(BoxMax);
                BoxMin = min;
            }

            public float GetCenterX()
            {
                // The midpoint of the two corners: for BoxMin.X -10 and BoxMax.X 30 the center is
                // 10.
                return (BoxMin.X + BoxMax.X) * 0.5f;
            }

            public float GetCenterY()
            {
                return (BoxMin.Y + BoxMax.Y) * 0.5f;
            }

            public Vector GetCenter()
            {
                return new Vector { X = GetCenterX(), Y = GetCenterY(), Z = (BoxMin.Z + BoxMax.Z) * 0.5f };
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
                // Frame is left at 0, as in NewState.Clone.
                return new PositionState { BoxMin = BoxMin, BoxMax = BoxMax, SphereCenter = SphereCenter, SphereRadius = SphereRadius };
            }

            public int CompareTo(PositionState o)
            {
                // Frame is ignored, as in NewState.CompareTo; 0 means equal and 1 means different.
                if (BoxMin.Equals(o.BoxMin) && BoxMax.Equals(o.BoxMax) && SphereCenter.Equals(o.SphereCenter) && SphereRadius == o.SphereRadius)
                    return 0;
                return 1;
            }

            public void Serialize(VersionedWriter writer)
            {
                // Three Vector16 values and then the radius, read back in the same order.
                writer.Write(BoxMin);
                writer.Write(BoxMax);
                writer.Write(SphereCenter);
                writer.Write(SphereRadius);
            }

            public void Deserialize(VersionedReader reader, int version)
            {
                BoxMin = reader.ReadVector16();
                BoxMax = reader.ReadVector16();
                SphereCenter = reader.ReadVector16();
                SphereRadius = reader.ReadFloat();
            }
        }

        public int EntityId { get; set; }
        /// <summary>
        /// Position changes and the other state changes go into separate histories.
        /// </summary>
        public PerFrameState<PositionState> PositionHistory = new PerFrameState<PositionState>();
        public PerFrameState<NewState> NewHistory = new PerFrameState<NewState>();

        // Capture bookkeeping of MissingLod and BeginNewFrame; not saved.
        public NewState.LodStates PrevLodState { get; set; }
        public NewState.LodStates CurrentLodState { get; set; }
        public bool IsOnWatchList { get; set; }

        public NewState CurrentState
        {
            get { return NewHistory.CurrentState; }
        }

        public Streamable Streamable
        {
            // Null when there is no current state, so callers need not check CurrentState first.
            get { return CurrentState == null ? null : CurrentState.Streamable; }
        }

        /// <summary>
        /// Both histories move together, so the position and the other state describe the same
        /// frame.
        /// </summary>
        public void SetToState(int frameNumber)
        {
            NewHistory.SetToState(frameNumber);
            PositionHistory.SetToState(frameNumber);
        }

        /// <summary>
        /// Drops the states before the one in effect at frame, along with the older history of the
        /// entity's streamable. The history still starts with a deleted state at frame 0 (made of
        /// the state before the one in effect), so earlier frames show the entity as not present.
        /// </summary>
        public void DeletePriorHistory(int frame)
        {
            // The streamable's history is trimmed at the same frame as the entity's own.
            NewState state = NewHistory.GetStateAt(frame);
            if (state != null && state.Streamable != null)
                state.Streamable.DeletePriorHistory(frame);

            int stateIndex = NewHistory.GetStateIndexAt(frame);
            // At index 0 there is nothing older to drop, so the history is left as it is.
            if (stateIndex > 0)
            {
                // Keeping one state before the one in effect gives the deleted placeholder without
                // building a new state. With states at frames 0, 10, 20 and 30 and frame 25, the
                // index is 2. The states from frame 10 on remain, and the state from frame 10
                // becomes a deleted state at frame 0.
                NewHistory.DeleteAllBeforeIndex(stateIndex - 1);
                NewHistory.GetStateByIndex(0).SetDeleted();
                NewHistory.GetStateByIndex(0).SetFrameNumber(0);
            }
            // The position history is trimmed the same way, and its placeholder gets the
            // far-corner position from PositionState.SetDeleted.
            stateIndex = PositionHistory.GetStateIndexAt(frame);
            if (stateIndex > 0)
            {
                PositionHistory.DeleteAllBeforeIndex(stateIndex - 1);
                PositionHistory.GetStateByIndex(0).SetDeleted();
                PositionHistory.GetStateByIndex(0).SetFrameNumber(0);
            }
        }

        public void ChangeLoadedState(int frameNumber, Streamable.Status status, Scene scene)
        {
            // Nothing is written when there is no present state or the status already matches, so
            // GetStateForWriting is called only for a real change.
            if (NewHistory.PresentState != null && NewHistory.PresentState.LoadedState != status)
            {
                // The status goes into the state GetStateForWriting returns for frameNumber, and
                // ValidateDupe runs after the write.
                NewHistory.GetStateForWriting(frameNumber, scene).LoadedState = status;
                NewHistory.ValidateDupe();
            }
        }

        public float GetCurrentBoundingBoxSize()
        {
            PositionState position = PositionHistory.CurrentState;
            if (position == null)
                return 0.0f;
            // The sum of the three extents, as in Box.GetSize: extents of 4, 2 and 1 give 7. A
            // deleted position has size 0 because its corners coincide.
            Vector16 size = position.BoxMax.Sub(position.BoxMin);
            return size.X + size.Y + size.Z;
        }

        public void Serialize(VersionedWriter writer)
        {
            writer.Write(EntityId);
            // Positions are written before the other states, and Deserialize reads them in this
            // order.
            PositionHistory.Serialize(writer);
            NewHistory.Serialize(writer);
        }

        public void Deserialize(VersionedReader reader, int version)
        {
            // The same version is passed to both histories.
            EntityId = reader.ReadInt();
            PositionHistory.Deserialize(reader, version);
            NewHistory.Deserialize(reader, version);
        }
    }
}
