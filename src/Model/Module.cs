namespace StreamingVisualize.Model
{
    /// <summary>
    /// A streaming module of the game. Index is its slot in the scene and is not saved.
    /// </summary>
    public class Module : IVersionedSerializable
    {
        public string Name { get; set; }
        public int Index { get; set; }

        public override string ToString()
        {
            return Name;
        }

        public void Serialize(VersionedWriter writer)
        {
            writer.Write(Name);
        }

        public void Deserialize(VersionedReader reader, int version)
        {
            Name = reader.ReadString();
        }
    }
}
