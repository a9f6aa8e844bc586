/*
 * Holds a named box and the map data streamables it culls, and answers whether a point lies inside
 * the box and whether a given streamable is culled. It saves and loads itself through the
 * versioned writer and reader, storing the streamables as references.
 */
using System.Collections.Generic;

namespace StreamingVisualize.Model
{
    /// <summary>
    /// A box that culls the map data streamables in Contents while the streaming camera is
    /// inside it.
    /// </summary>
    public class Cullbox : IVersionedSerializable
    {
        public string Name { get; set; }
        public Box Extents { get; set; }
        public List<Streamable> Contents { get; set; }

        public Cullbox()
        {
            Contents = new List<Streamable>();
        }

        /// <summary>
        /// The bounds are inclusive: a point exactly on a face counts as inside.
        /// </summary>
        public bool Contains(Vector point)
        {
            return point.X >= Extents.BoxMin.X && point.X <= Extents.BoxMax.X &&
                   point.Y >= Extents.BoxMin.Y && point.Y <= Extents.BoxMax.Y &&
                   point.Z >= Extents.BoxMin.Z && point.Z <= Extents.BoxMax.Z;
        }

        public bool Culls(Streamable mapDataStreamable)
        {
            // A linear search of Contents.
            return Contents.Contains(mapDataStreamable);
        }

        public float GetBoundingBoxSize()
        {
            // The same measure as Box.GetSize, the sum of the three extents.
            return Extents.GetSize();
        }

        public void Serialize(VersionedWriter writer)
        {
            writer.Write(Name);
            writer.Write(Extents);
            // The count is written before the references so Deserialize knows how many to read.
            writer.Write(Contents.Count);
            foreach (Streamable streamable in Contents)
            {
                writer.WriteStreamableRef(streamable);
            }
        }

        public void Deserialize(VersionedReader reader, int version)
        {
            // Reads in the order Serialize writes; version is not used.
            Name = reader.ReadAndRegisterString();
            Extents = reader.ReadBox();
            int count = reader.ReadInt();
            for (int i = 0; i < count; i++)
            {
                // Appends to the list the constructor made.
                Contents.Add(reader.ReadStreamableRef());
            }
        }
    }
}
