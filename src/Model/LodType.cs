namespace StreamingVisualize.Model
{
    /// <summary>
    /// A LOD type of the game. LodTypeId is the key in Scene.LodTypes and is not saved.
    /// </summary>
    public class LodType : IVersionedSerializable
    {
        public string Name { get; set; }
        public int LodTypeId { get; set; }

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
