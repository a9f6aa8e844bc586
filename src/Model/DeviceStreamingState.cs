/*
 * Holds, for one frame, which streamables are queued and which are streaming, each entry with a
 * priority and a finished flag. Requests add or mark entries. Finished entries are dropped when
 * the state is cloned, so the lists carry only unfinished work forward. Two states compare equal
 * only by their Streaming entries, and both lists are saved through the versioned writer.
 */
using System;
using System.Collections.Generic;
using StreamingVisualize.Algorithm;

namespace StreamingVisualize.Model
{
	public class DeviceStreamingState : IFrameState, IVersionedSerializable, ICloneable, IComparable<DeviceStreamingState>
	{
		#region IFrameState Members

		public int FrameNumber { get; set; }

		#endregion

		/// <summary>
		/// AddQueued and AddStreaming reuse an existing entry for the same streamable instead of
		/// adding a second one.
		/// </summary>
		public class StreamableEntry
		{
			public Streamable Streamable { get; set; }
			public bool Finished { get; set; }
			public bool Priority { get; set; }

			public int RequestedAtFrame { get; set; }
			public float RequestedAtTime { get; set; }
		}

		public List<StreamableEntry> Streaming = new List<StreamableEntry>();
		public List<StreamableEntry> Queued = new List<StreamableEntry>();

		/// <summary>
		/// Copies each unfinished entry into a new entry object, keeping Streamable and Priority.
		/// RequestedAtFrame and RequestedAtTime are not copied and read 0 in the copy.
		/// </summary>
		public List<StreamableEntry> CloneStreamableList(List<StreamableEntry> src)
		{
			List<StreamableEntry>    res = new List<StreamableEntry>();

			foreach (StreamableEntry se in src)
			{
				// skip finished ones
				if (se.Finished)
					continue;

				StreamableEntry	    clone = new StreamableEntry();

				clone.Streamable = se.Streamable;
				clone.Priority = se.Priority;
				clone.Finished = false;

				res.Add(clone);
			}

			return res;
		}

		#region IFrameState Members

		public int GetFrameNumber()
		{
			return FrameNumber;
		}

		public void SetFrameNumber(int frameNumber)
		{
			FrameNumber = frameNumber;
		}
		#endregion 

		public void AddQueued(Streamable streamable, bool priority, int requestFrame, float requestTime)
		{
			// The lookup compares streamables by reference in one linear pass.
			StreamableEntry		e = Queued.Find((StreamableEntry	query) => query.Streamable == streamable);

			if (e != null)
			{
				e.Finished = false;	// in case the Finish message was sent e.g. by locked triangles even though really the stream wasn't there yet.
				// Priority is OR-ed, so once an entry has priority a later request without it does
				// not clear it; the first request's frame and time are kept.
				e.Priority |= priority;
            }
			else
			{
				e = new StreamableEntry();

				e.Streamable = streamable;
				e.Finished = false;
				e.Priority = priority;
                e.RequestedAtFrame = requestFrame;
                e.RequestedAtTime = requestTime;

				Queued.Add(e);
			}
		}

		public void AddStreaming(Streamable streamable, bool priority, int requestFrame, float requestTime)
		{
            StreamableEntry e = Streaming.Find((StreamableEntry query) => query.Streamable == streamable);

			if (e != null)
			{
				e.Finished = false;	// in case the Finish message was sent e.g. by locked triangles even though really the stream wasn't there yet.

                // in case the streaming task was given a different priority while it is already active - do this before removing from the queue!
                e.Priority |= priority;
			}
			else
			{
				e = new StreamableEntry();

				e.Streamable = streamable;
				e.Finished = false;
                e.Priority = priority;
				e.RequestedAtFrame = requestFrame;
				e.RequestedAtTime = requestTime;

				Streaming.Add(e);
			}

			// The queue entry is marked finished so the next Clone drops it from Queued; this
			// happens after the Streaming entry has taken its priority.
			e = Queued.Find((StreamableEntry query) => query.Streamable == streamable);

			e.Finished = true;
		}

		public void FinishStreaming(Streamable streamable)
		{
            StreamableEntry e = Streaming.Find((StreamableEntry query) => query.Streamable == streamable);

            // The entry stays in Streaming until the next Clone leaves it out.
            e.Finished = true;
		}

		public object Clone()
		{
			DeviceStreamingState	clone = new DeviceStreamingState();

			clone.Streaming = CloneStreamableList(Streaming);
			clone.Queued    = CloneStreamableList(Queued);
			// FrameNumber is copied unchanged.
			clone.FrameNumber  = FrameNumber;

			return clone;
		}

		/// <summary>
		/// Entries are compared by reference through object.Equals, so equality needs the same
		/// entry objects in the same order; Queued is not compared. 0 means equal and 1 means
		/// different.
		/// </summary>
		public int CompareTo(DeviceStreamingState o)
		{
			if (ListHelper.IsEqualShallow(Streaming, o.Streaming))
				return 0;

			return 1;
		}

		public void WriteStreamableList(VersionedWriter writer, List<StreamableEntry> list)
		{
			// The count is written as a short. Each entry is written as its streamable reference,
			// Finished and Priority; the request frame and time are not saved.
			writer.Write((short)list.Count);

			foreach (StreamableEntry se in list)
			{
				writer.WriteStreamableRef(se.Streamable);
				writer.Write(se.Finished);
				writer.Write(se.Priority);
			}
		}

		public void ReadStreamableList(VersionedReader reader, int version, List<StreamableEntry> list)
		{
			int count = reader.ReadShort();

			for (int i = 0; i < count; ++i)
			{
				StreamableEntry	se = new StreamableEntry();

				se.Streamable = reader.ReadStreamableRef();				
				se.Finished = reader.ReadBool();
				// Version 1 files have no priority byte, so their entries load with Priority
				// false.
				if (version > 1)
					se.Priority = reader.ReadBool();

				list.Add(se);
			}
		}

		public void Serialize(VersionedWriter writer)
		{
			// Queued is written first. Deserialize reads in the same order and appends to the
			// existing lists.
			WriteStreamableList(writer, Queued);
			WriteStreamableList(writer, Streaming);
		}

		public void Deserialize(VersionedReader reader, int version)
		{
			ReadStreamableList(reader, version, Queued);
			ReadStreamableList(reader, version, Streaming);
		}
	}
}
