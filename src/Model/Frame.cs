/*
 * Holds everything recorded for one captured frame: marker flags and text, the render and
 * streaming cameras, requests and unrequests, box searches, needed entities, failed allocations
 * and streaming volumes. The Add methods fill the lists while a frame is recorded, and DeleteData
 * empties them again while keeping the camera and counts. Serialize and Deserialize walk the
 * fields in one fixed order, so a field added to one must go in at the same place in the other,
 * behind a version check when reading.
 */
using System.Collections.Generic;

namespace StreamingVisualize.Model
{
    /// <summary>
    /// One captured frame: its camera, the requests made in it, and what the game reported about
    /// it.
    /// </summary>
    public class Frame : IVersionedSerializable
    {
        /// <summary>
        /// Request counts are saved only from file version 40 on; frames read from older files keep
        /// 0.
        /// </summary>
        public int Reqs;
        public int RealReqs;
        /// <summary>
        /// See Scene.AddMarker for the bits.
        /// </summary>
        public int Flags;
        public string MarkerText;
        public float Time;

        public Vector CamPos = new Vector();
        public Vector CamDir = new Vector();
        public Vector CamUp = new Vector();
        public float FovV;
        public float FovH;
        public float FarClip;
        public Vector StreamCamPos = new Vector();
        public Vector StreamCamDir = new Vector();

        public List<Request> requests = new List<Request>();
        public List<Unrequest> unrequests = new List<Unrequest>();
        public List<BoxSearch> BoxSearches = new List<BoxSearch>();
        /// <summary>
        /// Created on the first bad LOD entity, so it is null, not empty, for frames without one,
        /// and DeleteData sets it back to null.
        /// </summary>
        public List<Entity> BadLodEntities;
        public NeededList NeededList = new NeededList();
        public List<FailedAlloc> FailedAllocs = new List<FailedAlloc>();
        public List<StreamingVolume> StreamingVolumes = new List<StreamingVolume>();

        /// <summary>
        /// Bit 0 of Flags marks a frame with a marker; for Flags = 5, 5 &amp; 1 = 1, so HasMarker
        /// is true.
        /// </summary>
        public bool HasMarker
        {
            get { return (Flags & 1) != 0; }
        }

        public void AddRequest(Streamable streamable, int frame, int flags, float score, string context)
        {
            requests.Add(new Request { Frame = frame, Streamable = streamable, Flags = flags, Score = score, Context = context });
        }

        public void AddUnrequest(Streamable streamable, int frame, string context)
        {
            unrequests.Add(new Unrequest { Frame = frame, Streamable = streamable, Context = context });
        }

        /// <summary>
        /// Missing-LOD and low-LOD entities share one list, so which kind an entity was is not
        /// kept.
        /// </summary>
        public void AddMissingLodEntity(Entity entity)
        {
            AddBadLodEntity(entity);
        }

        public void AddLowLodEntity(Entity entity)
        {
            AddBadLodEntity(entity);
        }

        private void AddBadLodEntity(Entity entity)
        {
            if (BadLodEntities == null)
                BadLodEntities = new List<Entity>();
            // Contains is a linear search, so each entity is listed once per frame however often
            // it is reported.
            if (!BadLodEntities.Contains(entity))
                BadLodEntities.Add(entity);
        }

        /// <summary>
        /// Frees the per-frame lists; the frame itself, its camera and its counts stay.
        /// </summary>
        public void DeleteData()
        {
            requests.Clear();
            unrequests.Clear();
            BoxSearches.Clear();
            BadLodEntities = null;
            // Locking on the NeededList object keeps this clear from running alongside any other
            // code that locks the same object, as Serialize does.
            lock (NeededList)
            {
                NeededList.List.Clear();
            }
            FailedAllocs.Clear();
            StreamingVolumes.Clear();
        }

        public void Serialize(VersionedWriter writer)
        {
            writer.Write(Flags);
            // A presence flag goes before the text so that a null MarkerText can be saved;
            // Deserialize reads the flag to know whether a string follows.
            writer.Write(MarkerText != null);
            if (MarkerText != null)
                writer.Write(MarkerText);
            writer.Write(Time);
            writer.Write(CamPos);
            writer.Write(CamDir);
            writer.Write(CamUp);
            writer.Write(FovV);
            writer.Write(FovH);
            writer.Write(FarClip);
            writer.Write(StreamCamPos);
            writer.Write(StreamCamDir);
            writer.Write(requests);
            writer.Write(unrequests);

            // Each nested list is written as its count followed by its items, and that count
            // drives the matching loop in Deserialize.
            writer.Write(BoxSearches.Count);
            foreach (BoxSearch search in BoxSearches)
            {
                writer.Write(search.SearchType);
                writer.Write(search.Aabb);
            }
            lock (NeededList)
            {
                writer.Write(NeededList.List.Count);
                foreach (NeededList.Entry entry in NeededList.List)
                {
                    writer.WriteEntityRef(entry.entity);
                    writer.Write(entry.score);
                    writer.Write(entry.flags);
                }
            }
            writer.Write(FailedAllocs.Count);
            foreach (FailedAlloc alloc in FailedAllocs)
            {
                // The reason is stored as its enum number, so reordering ReasonType would change
                // the meaning of saved files.
                writer.Write((int)alloc.Reason);
                writer.WriteStreamableRef(alloc.Streamable);
            }
            writer.Write(StreamingVolumes.Count);
            foreach (StreamingVolume volume in StreamingVolumes)
            {
                // The volume type is narrowed to a byte, matching the ReadByte in Deserialize.
                writer.Write((byte)volume.Type);
                writer.Write(volume.StreamVolPos);
                writer.Write(volume.StreamVolDir);
                writer.Write(volume.Radius);
            }
            // The counts go last, so everything before them keeps the layout of files older than
            // version 40.
            writer.Write(Reqs);
            writer.Write(RealReqs);
        }

        /// <summary>
        /// Bad LOD entities are not read here; Scene.Deserialize rebuilds them from the entities'
        /// LOD states. Request counts are stored from version 40.
        /// </summary>
        public void Deserialize(VersionedReader reader, int version)
        {
            Flags = reader.ReadInt();
            // When the flag is false, MarkerText is left as it was, which is null on a new frame.
            if (reader.ReadBool())
                MarkerText = reader.ReadString();
            Time = reader.ReadFloat();
            CamPos = reader.ReadVector();
            CamDir = reader.ReadVector();
            CamUp = reader.ReadVector();
            FovV = reader.ReadFloat();
            FovH = reader.ReadFloat();
            FarClip = reader.ReadFloat();
            StreamCamPos = reader.ReadVector();
            StreamCamDir = reader.ReadVector();
            // Items are appended to the existing lists, so this expects a new frame whose lists
            // are still empty.
            reader.ReadList(requests);
            reader.ReadList(unrequests);

            int count = reader.ReadInt();
            for (int i = 0; i < count; i++)
            {
                BoxSearch search = new BoxSearch();
                search.SearchType = reader.ReadInt();
                search.Aabb = reader.ReadBox16();
                BoxSearches.Add(search);
            }
            count = reader.ReadInt();
            for (int i = 0; i < count; i++)
            {
                NeededList.Entry entry = new NeededList.Entry();
                entry.entity = reader.ReadEntityRef();
                entry.score = reader.ReadFloat();
                entry.flags = reader.ReadByte();
                NeededList.List.Add(entry);
            }
            count = reader.ReadInt();
            for (int i = 0; i < count; i++)
            {
                FailedAlloc alloc = new FailedAlloc();
                alloc.Reason = (FailedAlloc.ReasonType)reader.ReadInt();
                alloc.Streamable = reader.ReadStreamableRef();
                FailedAllocs.Add(alloc);
            }
            count = reader.ReadInt();
            for (int i = 0; i < count; i++)
            {
                StreamingVolume volume = new StreamingVolume();
                volume.Type = (StreamingVolume.VolumeType)reader.ReadByte();
                volume.StreamVolPos = reader.ReadVector();
                volume.StreamVolDir = reader.ReadVector();
                volume.Radius = reader.ReadFloat();
                StreamingVolumes.Add(volume);
            }
            // Older files end the frame before these counts, so reading them unconditionally would
            // take bytes from the next record.
            if (version >= 40)
            {
                Reqs = reader.ReadInt();
                RealReqs = reader.ReadInt();
            }
        }
    }
}
