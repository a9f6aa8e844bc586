/*
 * Describes one map data node: its physics and streaming boxes, its index, its parent's index (-1
 * when it has none) and a per-frame history of the entities it holds. Each history state is a
 * Contents with an ordered entity list, which is saved as a short count followed by entity
 * references.
 */
using System;
using System.Collections.Generic;

namespace StreamingVisualize.Model
{
	public class MapData : IVersionedSerializable
	{
		public class Contents : IFrameState, ICloneable, IComparable<Contents>, IVersionedSerializable
		{
			#region IFrameState Members
			public int Frame { get; set; }
			#endregion

			public void Serialize(VersionedWriter writer)
			{
                int count = Entities.Count;
				writer.Write((short)count);

				for (int i = 0; i < count; ++i)
				{
					writer.WriteEntityRef(Entities[i]);
				}
			}

			public void Deserialize(VersionedReader reader, int version)
			{
				// Files before version 18 stored contents in another layout; it is read to move
				// past it and then dropped, so those states come back empty.
				if (version < 18)
				{   //--- old code path ---
					List<Entity> dummyList = new List<Entity>();
					reader.ReadList(dummyList);
				}
				else
				{
					int numEntries = reader.ReadShort();

					for (int i = 0; i < numEntries; ++i)
					{
						Entities.Add(reader.ReadEntityRef());
					}
				}
			}

			#region IFrameState Members
			public int GetFrameNumber()
			{
				return Frame;
			}

			public void SetFrameNumber(int frameNumber)
			{
				Frame = frameNumber;
			}
			#endregion

			public object Clone()
			{
				Contents	clone = new Contents();

				return clone;
			}

			/// <summary>
			/// Only zero versus nonzero matters: 0 when both lists hold the same entities by
			/// reference in the same order, otherwise 1, which lets PerFrameState drop repeated
			/// states.
			/// </summary>
			public int CompareTo(Contents o)
			{
				if (Entities.Count == o.Entities.Count)
				{
					for (int i = 0; i < Entities.Count; ++i)
					{
						if (Entities[i] != o.Entities[i])
							return 1;
					}

					return 0;
				}

				return 1;
			}

			public List<Entity> Entities = new List<Entity>();
		};

        public Box PhysicsBox { get; set; }
		public Box StreamingBox { get; set; }
		public int strIndex { get; set; }
		public int ParentStrIndex { get; set; }

		public List<MapData>		Children = new List<MapData>();
		public PerFrameState<Contents>	History = new PerFrameState<Contents>();

		public MapData()
		{
			ParentStrIndex = -1;
		}

		public float GetBoundingBoxSize()
		{
			return StreamingBox.GetSize();
		}

		public void Serialize(VersionedWriter writer)
		{
			writer.Write(PhysicsBox);
			writer.Write(StreamingBox);
            writer.Write(strIndex);
			History.Serialize(writer);
			writer.Write(ParentStrIndex);
		}

		public void Deserialize(VersionedReader reader, int version)
		{
            PhysicsBox = reader.ReadBox();
            StreamingBox = reader.ReadBox();
            strIndex = reader.ReadInt();
            reader.ReadPerFrameState(History);

			// Files before version 42 lack the parent index, so it stays -1 from the constructor.
			if (version >= 42)
				ParentStrIndex = reader.ReadInt();
		}
	}
}
