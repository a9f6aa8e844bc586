using System.Drawing;

namespace StreamingVisualize.Model
{
    /// <summary>
    /// An entity type of the game, with the pens the entity map draws it with.
    /// </summary>
    public class EntityType : IVersionedSerializable
    {
        private int ArgbColor;

        public string Name { get; set; }
        public bool Visible { get; set; }
        public Pen LoadedPen { get; private set; }
        public Pen UnloadedPen { get; private set; }

        public EntityType()
        {
            SetColor(0);
        }

        /// <summary>
        /// color is ARGB as sent by the game. Loaded entities are drawn opaque, unloaded ones
        /// faded.
        /// </summary>
        public void SetColor(int color)
        {
            this.ArgbColor = color;
            Color rgb = Color.FromArgb(color);
            LoadedPen = new Pen(Color.FromArgb(255, rgb));
            UnloadedPen = new Pen(Color.FromArgb(96, rgb));
        }

        public void Serialize(VersionedWriter writer)
        {
            writer.Write(Name);
            writer.Write(ArgbColor);
            writer.Write(Visible);
        }

        public void Deserialize(VersionedReader reader, int version)
        {
            Name = reader.ReadString();
            SetColor(reader.ReadInt());
            Visible = reader.ReadBool();
        }
    }
}
