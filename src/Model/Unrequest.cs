/*
 * Records that a streamable was unrequested at a frame, with a context string, written as frame,
 * streamable reference and context. Streams older than version 26 hold the context inline instead
 * of as a string reference.
 */
namespace StreamingVisualize.Model
{
    public class Unrequest : IVersionedSerializable
    {
        public int Frame { get; set; }
        public Streamable Streamable { get; set; }
        public string Context { get; set; }

        public void Serialize(VersionedWriter writer)
        {
            writer.Write(Frame);
            writer.WriteStreamableRef(Streamable);
            writer.WriteStringRef(Context);
        }

        public void Deserialize(VersionedReader reader, int version)
        {
            Frame = reader.ReadInt();
            Streamable = reader.ReadStreamableRef();
            if (version >= 26)
                Context = reader.ReadStringRef();
            else
                Context = reader.ReadAndRegisterString();
        }
    }
}
