namespace StreamingVisualize.Model
{
    /// <summary>
    /// One resource-streaming event of a streamable. The time fields are in the game's clock, the
    /// same as DeviceEvent.Time.
    /// </summary>
    public class RscEvent : IVersionedSerializable
    {
        /// <summary>
        /// Stored as one byte. REQUEST comes first, so it is also the default action.
        /// </summary>
        public enum ActionType
        {
            REQUEST,
            UNREQUEST,
            REGISTER,
            UNREGISTER,
            LoadRequested,
            Loading,
            Loaded,
            Unloaded,
            FlagsChange,
            CANCEL
        }

        public enum ReasonType
        {
            NONE
        }

        public ActionType Action { get; set; }
        public ReasonType Reason { get; set; }
        public int FrameNumber { get; set; }
        public string Context { get; set; }
        public int Flags { get; set; }
        public float StartTime { get; set; }
        public float Score { get; set; }
        public float IssueTime { get; set; }
        public float ProcessTime { get; set; }
        public float LoadTime { get; set; }

        /// <summary>
        /// The status this event sets. INVALID means the event changed no status.
        /// </summary>
        public Streamable.Status GetStatusChange()
        {
            switch (Action)
            {
                case ActionType.Loaded: return Streamable.Status.LOADED;
                case ActionType.Unloaded: return Streamable.Status.NOTLOADED;
                case ActionType.LoadRequested: return Streamable.Status.LOADREQUESTED;
                case ActionType.Loading: return Streamable.Status.LOADING;
                case ActionType.UNREGISTER: return Streamable.Status.UNREGISTERED;
            }
            return Streamable.Status.INVALID;
        }

        public void Serialize(VersionedWriter writer)
        {
            writer.Write((byte)Action);
            writer.Write((byte)Reason);
            writer.Write(FrameNumber);
            // Context may be null, and is not always in the string pool.
            writer.Write(Context != null);
            if (Context != null)
                writer.Write(Context);
            writer.Write(Flags);
            writer.Write(StartTime);
            writer.Write(Score);
            writer.Write(IssueTime);
            writer.Write(ProcessTime);
            writer.Write(LoadTime);
        }

        public void Deserialize(VersionedReader reader, int version)
        {
            Action = (ActionType)reader.ReadByte();
            Reason = (ReasonType)reader.ReadByte();
            FrameNumber = reader.ReadInt();
            if (reader.ReadBool())
                Context = reader.ReadAndRegisterString();
            Flags = reader.ReadInt();
            StartTime = reader.ReadFloat();
            Score = reader.ReadFloat();
            IssueTime = reader.ReadFloat();
            ProcessTime = reader.ReadFloat();
            LoadTime = reader.ReadFloat();
        }
    }
}
