namespace StreamingVisualize.Model
{
    /// <summary>
    /// An object that writes itself to a capture file and reads itself back. version is the
    /// file's version, so older layouts can still be read.
    /// </summary>
    public interface IVersionedSerializable
    {
        void Serialize(VersionedWriter writer);
        void Deserialize(VersionedReader reader, int version);
    }
}
