using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;
using StreamingVisualize.Controller;
using StreamingVisualize.Model;
using StreamingVisualize.View.Components;

namespace StreamingVisualize.View
{
	/// <summary>
	/// Draws every device against one shared time axis: pixel x maps to Offset + x * ZoomFactor
	/// seconds. Each device takes four lanes of BarHeight + Spacing pixels.
	/// </summary>
	public class StreamingTimeline : UserControl, IViewController
	{
		private MainController Controller;
		private Scene Scene;

		private ViewContextMenu viewContextMenu = new ViewContextMenu();
		private SimpleTooltip tooltip = new SimpleTooltip();

		private const int BarHeight = 24;
		private const int Spacing = 6;
		private const int MinVisibleWidth = 3;
		/// <summary>
		/// LastMouseX holds this until the first mouse move, and the paint code shows no frame
		/// details while it does.
		/// </summary>
		private const int NO_MOUSE = int.MaxValue;

		private int LastMouseY = 0;
		private int LastMouseX = NO_MOUSE;

		private bool IsDragging = false;
		/// <summary>
		/// Set on every mouse move from GetFrameAtTime, so it is -1 past the start of the last
		/// frame; Mark First and Mark Last do nothing then.
		/// </summary>
		private int MouseFrameNumber;
		private System.Diagnostics.Stopwatch DragTimer = new System.Diagnostics.Stopwatch();
		private int DragStartX;
		private float DragStartOffset;

		private float Offset = 0.0f; // time in seconds from left side
		/// <summary>
		/// Seconds per pixel: at 0.0002, 1000 pixels cover 0.2 s. Smaller values zoom in.
		/// </summary>
		private float ZoomFactor = 0.0002f;

		private Streamable HoverStreamable;

		/// <summary>
		/// True only inside the mouse-up handler, so a SetToFrame coming back from the controller
		/// during a click does not scroll the view.
		/// </summary>
		private bool ChangingSelection = false;

		private IContainer components = null;
		private HScrollBar Scroller;

		private Brush LabelBrush = new SolidBrush(Color.Black);
		private Pen RectangleBorder = new Pen(Color.Black, 1);
		private StringFormat barTextFormat = new StringFormat();

		// could use Color.FromArgb to create an arbitrary amount of colors
		private Brush[] OperationBrushes =
		{
			new SolidBrush(Color.LightGreen),
			new SolidBrush(Color.LightSalmon),
			new SolidBrush(Color.LightYellow),
			new SolidBrush(Color.LightBlue),
			new SolidBrush(Color.LightCoral),
			new SolidBrush(Color.White),
			new SolidBrush(Color.LightSkyBlue),
			new SolidBrush(Color.LightCyan),
			new SolidBrush(Color.LightPink),
			new SolidBrush(Color.LightGray),
			new SolidBrush(Color.LightSlateGray),
			new SolidBrush(Color.Orange),
			new SolidBrush(Color.Lime),
		};

		private Brush PrioReqBrush = new SolidBrush(Color.Red);

		private Brush FrameBg = new SolidBrush(Color.LightGray);

		private Font TrackLabel = new Font("Tahoma", 12, FontStyle.Bold);
		private Font FrameLabel = new Font("Tahoma", 36, FontStyle.Bold);
		private Brush FrameLabelBrush = new SolidBrush(Color.DarkSlateGray);
		private Brush TrackLabelBrush = new SolidBrush(Color.Black);

		public StreamingTimeline()
		{
			this.barTextFormat.Trimming = StringTrimming.EllipsisCharacter;
			InitializeComponent(); // should be after all variables are set
		}

		/// <summary>
		/// Puts the start of the frame at the left edge.
		/// </summary>
		public void SetToFrame(int frameNumber)
		{
			if (!ChangingSelection)
			{
				Frame frame = Scene.GetFrame(frameNumber);
				Offset = frame.Time;
				this.UpdateScrollbar();
				this.UpdateScrollbarPos();
				this.Refresh();
			}
		}
		public void OnDeviceChanged(int deviceIndex, StreamingVisualize.Model.Device device) { }
		public void OnSelectStreamable(Streamable streamable) { }
		public void ClientInfoUpdated() { }
		public void OnNewFrame(int frameNumber) { }
		public void OnNewEntityType(int entityTypeId, StreamingVisualize.Model.EntityType type) { }
		public void OnConnectionLost() { }

		// called when connection is established
		public void Register(MainController controller, StreamingVisualize.Model.Scene scene)
		{
			this.Controller = controller;
			this.Scene = scene;
			UpdateScrollbar();
		}

		public void OnFilterChanged()
		{
			this.Refresh();
		}

		public void OnFrameRangeChanged(int firstFrame, int lastFrame)
		{
			this.Refresh();
		}

		public void OnSelectEntity(Entity entity) { }

		// copy requests in the selected range to the clipboard, tab separated
		private void DumpRequests()
		{
			// The range is half-open: events in frame `last` are not included.
			int first = Scene.SelectedFirstFrame;
			int last = Scene.SelectedLastFrame;

			StringBuilder sb = new StringBuilder(65536);
			sb.Append("Frame\tTime\tDevice\tFile\tEvent\n");

			// for each device
			for (int t = 0; t < Scene.maxDeviceIndex; ++t)
			{
				StreamingVisualize.Model.Device device = Scene.GetDevice(t);
				if (device == null)
					continue;

				// iterate to first in range
				int c = device.DeviceEvents.Count;
				// Relies on DeviceEvents being ordered by frame; the scan stops at the first event
				// outside the range.
				int i = 0;
				for (; i < c; ++i)
				{
					if (device.DeviceEvents[i].Frame >= first)
						break;
				}

				// iterate through the events in range and save markers and reads
				for (; i < c; ++i)
				{
					if (device.DeviceEvents[i].Frame >= last)
						break;

					DeviceEvent e = device.DeviceEvents[i];
					if (e.Action == DeviceEvent.ActionType.MARKER)
					{
						// Markers leave the Device and File cells empty so the Event column stays
						// aligned.
						sb.Append(string.Format("{0}\t{1:F3}\t\t\t{2}\n", e.Frame, e.Time, e.Marker));
					}
					else if (e.Action == DeviceEvent.ActionType.READ)
					{
						sb.Append(string.Format("{0}\t{1:F3}\t{2}\t{3}\n", e.Frame, e.Time, device.Name, e.Streamable.GetNameAt(e.Frame)));
					}
				}
			}

			// copy to clipboard
			Clipboard.SetText(sb.ToString());

			// give feedback
			System.Windows.Forms.MessageBox.Show("Requests copied to clipboard. You can paste it into Excel.");
		}

		// copy requests by module in the selected range to the clipboard, tab separated
		private void DumpRequestsByModule()
		{
			int first = Scene.SelectedFirstFrame;
			int last = Scene.SelectedLastFrame;

			StringBuilder sb = new StringBuilder(65536);
			sb.Append("Frame\tLength\t");

			// headers
			for (int i = 0; i < Scene.maxModuleIndex; ++i)
			{
				// Missing modules still get an empty header cell, so the header has the same
				// number of columns as the count rows.
				string h = Scene.GetModule(i) != null ? Scene.GetModule(i).Name : "";
				sb.Append(h);
				sb.Append("\t");
			}
			sb.Append("\r\n");

			// accumulate operations
			int[] count = new int[Scene.maxModuleIndex];
			int[] total = new int[Scene.maxModuleIndex];
			List<string>[] names = new List<string>[Scene.maxModuleIndex];
			Dictionary<string, int> namesAll = new Dictionary<string, int>();
			int max = 0;
			for (int i = 0; i < names.Length; ++i)
				names[i] = new List<string>();
			System.Array.Clear(total, 0, total.Length);

			// for each frame in the range
			for (int t = first; t < last; ++t)
			{
				float length = 0.0f;
				Frame f = Scene.GetFrame(t);
				System.Array.Clear(count, 0, count.Length);
				// The last frame has no following frame, so its length stays 0.
				if (t < Scene.MaxFrame)
					length = Scene.GetFrame(t + 1).Time - f.Time;

				// for each request
				foreach (Request r in f.requests)
				{
					if ((r.Flags & 0x40000000) != 0)
						continue;
					string fn = r.Streamable.GetNameAt(t);
					if (r.Streamable.VirtSize <= 0 && r.Streamable.PhysSize <= 0)
						continue;
					// Module.Index must be below maxModuleIndex to index the arrays.
					int m = r.Streamable.Module.Index;
					++count[m];
					++total[m];

					// store filenames to dump them below
					names[m].Add(fn);
					// max is the longest per-module list, which is also the number of rows in the
					// file name table below.
					max = Math.Max(max, names[m].Count);
					// and saved filenames for later checking for duplicates
					int dupVal = 0;
					if (namesAll.ContainsKey(fn))
						dupVal = namesAll[fn];
					namesAll[fn] = dupVal + 1;
				}

				// print the counts
				sb.Append(string.Format("{0}\t{1:F}\t", t, length));
				foreach (int v in count)
				{
					sb.Append(string.Format("{0}\t", v));
				}
				sb.Append("\r\n");
			}

			// print totals
			sb.Append("SUM\t \t");
			int allTotal = 0;
			foreach (int v in total)
			{
				sb.Append(string.Format("{0}\t", v));
				allTotal += v;
			}
			// Skipped when nothing was counted, which avoids dividing by zero. Totals of 3 and 1
			// print 75.00% and 25.00%.
			if (allTotal > 0)
			{
				sb.Append("\r\nPCT %\t \t");
				float tt = allTotal;
				foreach (int v in total)
				{
					sb.Append(string.Format("{0:F2}%\t", v * 100.0f / tt));
				}
			}
			sb.Append("\r\n");

			// Blank rows keep the blocks apart when pasted into a spreadsheet.
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("\r\n");

			// dump file names
			for (int f = 0; f < max; ++f)
			{
				// Two empty cells skip the Frame and Length columns, so names land under their
				// module's header.
				sb.Append(" \t \t");
				for (int m = 0; m < Scene.maxModuleIndex; ++m)
				{
					if (names[m].Count > f)
					{
						sb.Append(names[m][f]);
					}
					sb.Append("\t");
				}
				sb.Append("\r\n");
			}

			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("\r\n");
			sb.Append("\r\nMuliple loads:\r\n");
			// Counts are walked from highest to lowest. For each count above 1, one file with that
			// count is printed and removed, so files sharing a count each get a turn.
			List<int> sorted = new List<int>(namesAll.Values);
			sorted.Sort();
			for (int i = sorted.Count - 1; i >= 0; --i)
			{
				if (sorted[i] <= 1) break;
				foreach (string key in namesAll.Keys)
				{
					if (namesAll[key] == sorted[i])
					{
						sb.Append(string.Format("{0}\t{1}\r\n", sorted[i], key));
						// The break leaves the foreach right after the removal; enumerating the
						// dictionary further after changing it would throw.
						namesAll.Remove(key);
						break;
					}
				}
			}

			// copy to clipboard
			Clipboard.SetText(sb.ToString());

			// give feedback
			System.Windows.Forms.MessageBox.Show("Requests copied to clipboard. You can paste it into Excel.");
		}

		private void RecreateContextMenu()
		{
			// The shared view entries come first and the timeline's own actions are appended.
			ContextMenu contextMenu = viewContextMenu.CreateContextMenu(Controller, this);
			contextMenu.MenuItems.Add(ContextMenuHelper.CreateActionMenu("Dump Requests In Selected Range", DumpRequests));
			contextMenu.MenuItems.Add(ContextMenuHelper.CreateActionMenu("Dump Requests By Module", DumpRequestsByModule));
			contextMenu.MenuItems.Add(ContextMenuHelper.CreateActionMenu("Mark First", MarkFirst));
			contextMenu.MenuItems.Add(ContextMenuHelper.CreateActionMenu("Mark Last", MarkLast));
			this.ContextMenu = contextMenu;
		}

		private void MarkFirst()
		{
			// Keeps first <= last by pushing the last frame up when needed. Mark Last does the
			// reverse.
			if (MouseFrameNumber != -1)
			{
				Scene.SelectedFirstFrame = MouseFrameNumber;
				Scene.SelectedLastFrame = Math.Max(Scene.SelectedLastFrame, Scene.SelectedFirstFrame);
				Controller.OnFrameRangeChanged(Scene.SelectedFirstFrame, Scene.SelectedLastFrame);
			}
		}

		private void MarkLast()
		{
			if (MouseFrameNumber != -1)
			{
				Scene.SelectedLastFrame = MouseFrameNumber;
				Scene.SelectedFirstFrame = Math.Min(Scene.SelectedFirstFrame, Scene.SelectedLastFrame);
				Controller.OnFrameRangeChanged(Scene.SelectedFirstFrame, Scene.SelectedLastFrame);
			}
		}

		private void StreamingTimeline_Load(object sender, EventArgs e)
		{
			RecreateContextMenu();
		}

		private float GetSeconds(int xPos)
		{
			return xPos * ZoomFactor + Offset;
		}

		private int GetXPos(float seconds)
		{
			// Inverse of GetSeconds, truncated toward zero. With Offset 10 and ZoomFactor 0.0002,
			// 10.1 s maps to x = 500.
			return (int)((seconds - Offset) / ZoomFactor);
		}

		// search backwards for an event of the given layer, otherwise forwards
		private static int GetFirstEvent(StreamingVisualize.Model.Device device, int frame, DeviceEvent.LayerType layerType)
		{
			// frame is an event index. Indices below it are searched nearest first. If none match,
			// frame ends at 0 and the forward scan covers the whole list. Returns -1 when the
			// layer never occurs.
			while (frame > 0)
			{
				--frame;
				if (device.DeviceEvents[frame].Layer == layerType)
					return frame;
			}
			for (; frame < device.DeviceEvents.Count; ++frame)
			{
				if (device.DeviceEvents[frame].Layer == layerType)
					return frame;
			}
			return -1;
		}

		private Brush GetBrushFromHandle(int handle)
		{
			// Derived only from the handle, so a request's bars have the same colour in every
			// lane.
			return OperationBrushes[(handle ^ (handle >> 6)) % OperationBrushes.Length];
		}

 		/// <summary>
 		/// A priority bar gets a red rim 2 px wider on each side. Labels are drawn only above 30 px
 		/// width and are trimmed with an ellipsis.
 		/// </summary>
 		private void RenderBar(Graphics g, float startSecond, float endSecond, int yPos, Brush brush, string label, bool prio)
 		{
			int startX = GetXPos(startSecond);
			int width = GetXPos(endSecond) - startX;
			if (prio)
				g.FillRectangle(this.PrioReqBrush, startX, yPos - 2, width, BarHeight + 4);
			g.FillRectangle(brush, startX, yPos, width, BarHeight);
			g.DrawRectangle(RectangleBorder, startX, yPos, width, BarHeight);
			if (width > 30)
			{
				Rectangle rect = new Rectangle(startX + 2, yPos + 2, width - 4, BarHeight - 4);
				g.DrawString(label, this.Font, this.LabelBrush, rect, barTextFormat);
			}
		}

		/// <summary>
		/// Draws the low-level, streamer, main-thread and marker lanes from yPos down. Also appends
		/// tooltip lines and sets HoverStreamable for the bar under the mouse.
		/// </summary>
		private void RenderDevice(Graphics g, StreamingVisualize.Model.Device device, int yPos, float height, StringBuilder toolTipText)
		{
			float timeStart = GetSeconds(0);
			float timeEnd = GetSeconds(this.Width);
			float mouseTime = GetSeconds(LastMouseX);
			int deviceEventCount = device.DeviceEvents.Count;

			if (deviceEventCount == 0)
				return;

			g.DrawString(string.Format("{0} Low-level I/O", device.Name), this.TrackLabel, this.TrackLabelBrush, 10.0f, yPos + 2);
			g.DrawString(string.Format("{0} Streamer Thread", device.Name), this.TrackLabel, this.TrackLabelBrush, 10.0f, yPos + BarHeight + Spacing + 2);
			g.DrawString(string.Format("{0} Main Thread", device.Name), this.TrackLabel, this.TrackLabelBrush, 10.0f, yPos + BarHeight * 2 + Spacing * 2 + 2);

			// i is the first event at or after the left edge. If all events lie before it, nothing
			// is drawn.
			int i = -1;
			for (int n = 0; n < deviceEventCount; ++n) // apparently mono doesn't support binary search here with List<T>
			{
				if (device.DeviceEvents[n].Time >= timeStart)
				{
					i = n;
					break;
				}
			}

			if (i == -1)
				return;

			int layerBacktrackIndex;
			// render lowlevel read requests in their own lane
			{
				// find the previous event and continue at that index, since events can span the view area
				// but will always have been issued after an event before the start time.
				layerBacktrackIndex = GetFirstEvent(device, i, DeviceEvent.LayerType.PHYSICAL);
				if (layerBacktrackIndex != -1)
				{
					int n = layerBacktrackIndex;
					while (n < deviceEventCount)
					{
						DeviceEvent e = device.DeviceEvents[n];
						if (e.Action == DeviceEvent.ActionType.LOWREAD)
						{
							if (this.GetXPos(e.Time) > this.Width)
								break;
							// A bar ends at the next event of the same layer. If there is none,
							// the read is still open and drawing stops.
							for (++n; n < deviceEventCount && device.DeviceEvents[n].Layer != DeviceEvent.LayerType.PHYSICAL; ++n) ;
							if (n == deviceEventCount)
								break;
							Streamable s = e.Streamable;
							// backtrack until we find a match
							Streamable origin = s;
							int b = n;
							int handle = e.Handle;
							// The label and filtering use the streamable of the matching REQUEST;
							// the tooltip's File line keeps the read's own one.
							while (--b >= 0)
							{
								DeviceEvent c = device.DeviceEvents[b];
								if (c.Action == DeviceEvent.ActionType.REQUEST && c.Handle == handle)
								{
									origin = c.Streamable;
									break;
								}
							}
							string label = origin.GetNameAt(e.Frame);
							float start = e.Time;
							float end = device.DeviceEvents[n].Time;
							// n has already moved on, so skipping here does not loop forever.
							if (origin.Filtered)
								continue;
							RenderBar(g, start, end, yPos, GetBrushFromHandle(e.Handle), label, false);
							if (start <= mouseTime && mouseTime <= end)
							{
								if (LastMouseY >= yPos && LastMouseY < yPos + BarHeight) // y range
								{
									HoverStreamable = origin;
									toolTipText.Append($"{e.Action}: {label}\n");
									toolTipText.Append($"File: {s.GetNameAt(e.Frame)}\n");
									toolTipText.Append($"{start:F2}s-{end:F2}s ({(end - start) * 1000.0f:F1}ms)\n");
									// Guards against dividing by zero. For example, 1048576 bytes
									// over 0.5 s shows 1024.0KB (2.0MB/s).
									if (e.Size > 0 && start != end)
										toolTipText.Append($"{e.Size / 1024.0f:F1}KB ({e.Size / 1048576.0f / (end - start):F1}MB/s)\n");
									toolTipText.Append($"Handle {e.Handle}\n");
								}
							}
						}
						else
							++n;
					}
				}
			}
			yPos += BarHeight + Spacing; // render next layer lower

			// render io thread reads and decompress
			float barOverlap = 0.005f;
			// Starts far left so the first bar is never shifted.
			int lastXEnd2 = -1000;
			layerBacktrackIndex = GetFirstEvent(device, i, DeviceEvent.LayerType.STREAMER);
			if (layerBacktrackIndex != -1)
			{
				int n = layerBacktrackIndex;
				while (n < deviceEventCount)
				{
					DeviceEvent e = device.DeviceEvents[n];
					if (e.Action != DeviceEvent.ActionType.READ && e.Action != DeviceEvent.ActionType.DECOMPRESS)
					{
						++n;
						continue;
					}
					if (this.GetXPos(e.Time) > this.Width)
						break;
					for (++n; n < deviceEventCount && device.DeviceEvents[n].Layer != DeviceEvent.LayerType.STREAMER; ++n) ;
					if (n == deviceEventCount)
						break;
					float start = e.Time;
					float end = device.DeviceEvents[n].Time;
					if (e.Action == DeviceEvent.ActionType.REQUEST)
						end = Math.Max(end, start + barOverlap);
					int startXPos = this.GetXPos(start);
					// When the next streamer event is a REQUEST and this bar would start within
					// MinVisibleWidth pixels of the previous one, it is pushed right and made at
					// least MinVisibleWidth wide so dense bars stay distinguishable.
					if (startXPos < (lastXEnd2 + MinVisibleWidth) && n > 0 && device.DeviceEvents[n].Action == DeviceEvent.ActionType.REQUEST)
					{
						startXPos = lastXEnd2 + MinVisibleWidth;
						start = GetSeconds(lastXEnd2 + MinVisibleWidth);
						end = Math.Max(end, GetSeconds(startXPos + MinVisibleWidth));
					}
					// Holds the previous bar's start x, not its end.
					lastXEnd2 = startXPos;
					if (e.Streamable.Filtered)
						continue;
					RenderBar(g, start, end, yPos, GetBrushFromHandle(e.Handle), e.Streamable.GetNameAt(e.Frame), false);
					if (start <= mouseTime && mouseTime <= end)
					{
						if (LastMouseY >= yPos && LastMouseY < yPos + BarHeight) // y range
						{
							HoverStreamable = e.Streamable;
							toolTipText.Append($"{e.Action}: {e.Streamable.GetNameAt(e.Frame)}\n");
							toolTipText.Append($"{start:F2}s-{end:F2}s ({(end - start)*1000.0f:F1}ms)\n");
							toolTipText.Append($"File Size: {e.Streamable.FileSize / 1024}KB\n");
							toolTipText.Append($"Handle {e.Handle}\n");
						}
					}
				}
			}

			// main thread details and user-marked regions
			for (int layer = 0; layer < 2; ++layer)
			{
				yPos += BarHeight + Spacing;

				int startIndexOfLayer = GetFirstEvent(device, i, DeviceEvent.LayerType.MAIN);
				int lastXEndL3 = -1000;
				if (startIndexOfLayer != -1)
				{
					for (int n = startIndexOfLayer; n < deviceEventCount; ++n)
					{
						DeviceEvent e = device.DeviceEvents[n];
						if (this.GetXPos(e.Time) > this.Width)
							break;

						if (e.Layer == DeviceEvent.LayerType.MAIN)
						{
							int eventLayer = e.Action == DeviceEvent.ActionType.MARKER ? 1 : 0;
							if (layer != eventLayer)
								continue;

							float start = e.Time;
							float end = start + barOverlap;
							string label = "";
							if (e.Action == DeviceEvent.ActionType.MARKER)
								label = e.Marker;
							else if (e.Streamable != null)
								label = e.Streamable.GetNameAt(e.Frame);

							// check if too close to the last one, offset or shorten
							int startX = GetXPos(start);
							if (startX < (lastXEndL3 + MinVisibleWidth))
							{
								startX = lastXEndL3 + MinVisibleWidth;
								start = GetSeconds(lastXEndL3 + MinVisibleWidth);
								end = Math.Max(end, GetSeconds(startX + MinVisibleWidth));
							}
							lastXEndL3 = startX;

							if (e.Streamable != null && e.Streamable.Filtered)
								continue;
							RenderBar(g, start, end, yPos, GetBrushFromHandle(e.Handle), label, false);
							if (start <= mouseTime && mouseTime <= end)
							{
								if (LastMouseY >= yPos && LastMouseY < yPos + BarHeight) // y range
								{
									if (e.Streamable != null)
									{
										HoverStreamable = e.Streamable;
										toolTipText.Append($"{e.Action}: {e.Streamable.GetNameAt(e.Frame)}\n");
									}
									else
									{
										toolTipText.Append(label);
										toolTipText.Append('\n');
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Returns the last frame starting at or before seconds; times before frame 1 give 0.
		/// Returns -1 at or past the last frame's start or with no frames. With frames at 0, 1 and
		/// 2: 1.5 gives 1 and 2.5 gives -1.
		/// </summary>
		private int GetFrameAtTime(float seconds)
		{
			for (int i = 0; i < Scene.FrameCount; ++i)
			{
				if (Scene.GetFrame(i).Time > seconds)
				{
					return i > 0 ? (i - 1) : i;
				}
			}
			return -1;
		}

		private void StreamingTimeline_Paint(object sender, PaintEventArgs e)
		{
			if (Scene != null) // rendering can happen before the Scene is actually set
			{
				// Content ends at the scrollbar; frame numbers sit 70 px above it.
				int VisibleHeight = Scroller.Top;

				int currentY = 0;
				StringBuilder toolTipText = new StringBuilder(2048);

				float visibleStartSecs = GetSeconds(0);
				int visibleStartFrame = GetFrameAtTime(visibleStartSecs);

				float visibleMouseSecs = GetSeconds(LastMouseX);
				int visibleMouseFrame = GetFrameAtTime(visibleMouseSecs);

				int lastLabelX = -1000;

				// render frames

				if (visibleStartFrame != -1)
				{
					// make the frame before the first visible one partly visible as well
					if (visibleStartFrame > 0)
						visibleStartFrame--;

					int currFrame = visibleStartFrame;
					float ftime = Scene.GetFrame(visibleStartFrame).Time;
					int currXPos = GetXPos(ftime);
					// Each step covers frame currFrame - 1, so even-numbered frames are shaded.
					// The last frame has no end time and is left out.
					while ((currXPos < this.Width) && ((++currFrame) < Scene.FrameCount))
					{
						float nftime = Scene.GetFrame(currFrame).Time;
						int nextXPos = GetXPos(nftime);
						if ((currFrame & 1) != 0)
							e.Graphics.FillRectangle(FrameBg, currXPos, 0, nextXPos - currXPos, this.Height);
						currXPos = nextXPos;
					}

					currFrame = visibleStartFrame;
					currXPos = GetXPos(ftime);
					float y = (float)VisibleHeight - 70;
					while ((currXPos < this.Width) && ((++currFrame) < Scene.FrameCount))
					{
						float nftime = Scene.GetFrame(currFrame).Time;
						int nextXPos = GetXPos(nftime);

						// Labels are kept at least 100 px apart so they don't overlap when zoomed
						// out.
						if (currXPos - lastLabelX > 100)
						{
							e.Graphics.DrawString(string.Format("{0}", currFrame - 1), FrameLabel, FrameLabelBrush, currXPos + 5, y);
							lastLabelX = currXPos;
						}
						currXPos = nextXPos;
					}
				}

				if (LastMouseX != NO_MOUSE)
				{
					if (visibleMouseFrame >= 0)
					{
						float length = 0.0f;
						if (Scene.FrameCount > visibleMouseFrame+1)
							length = (Scene.GetFrame(visibleMouseFrame + 1).Time - Scene.GetFrame(visibleMouseFrame).Time) * 1000.0f;
						toolTipText.Append($"Time: {GetSeconds(LastMouseX):F3}s, Frame {visibleMouseFrame}, Length: {length}ms\n\n");
					}
				}

				// render each device
				for (int deviceIndex = 0; deviceIndex < Scene.maxDeviceIndex; ++deviceIndex)
				{
					StreamingVisualize.Model.Device device = Scene.GetDevice(deviceIndex);
					if (device != null)
					{
						RenderDevice(e.Graphics, device, currentY, VisibleHeight, toolTipText);
						// Advances even for devices without events, so every device keeps its four
						// lanes.
						currentY += (BarHeight + Spacing) * 4;
					}
				}

				// draw tooltip
				tooltip.SetToolTip(toolTipText.ToString());
				tooltip.Draw(e.Graphics, Control.DefaultFont, Width, Height);
			}
		}

		private void UpdateScrollbar()
		{
			if (Scene != null)
			{
				float finalTime = Scene.GetFrame(Scene.FrameCount - 1).Time;
				// Scrollbar units are milliseconds: a final frame at 125.4 s gives Maximum 125400.
				// Needs at least one frame.
				Scroller.Maximum = (int)(finalTime * 1000);
			}
		}

		private void UpdateScrollbarPos()
		{
			if (Scene != null)
				Scroller.Value = Math.Min(Math.Max((int)(Offset * 1000), 0), Scroller.Maximum);
		}

		private void Scroller_Scroll(object sender, ScrollEventArgs e)
		{
			Offset = Scroller.Value / 1000.0f;
			this.Refresh();
		}

		protected override void OnMouseWheel(MouseEventArgs e)
		{
			if (e.Delta != 0)
			{
				// Wheel down zooms out by 10% per notch; wheel up zooms in.
				ZoomFactor *= e.Delta < 0 ? 1.1f : 0.9f;
				UpdateScrollbar();
				this.Refresh();
			}
			base.OnMouseWheel(e);
		}

		private void StreamingTimeline_MouseMove(object sender, MouseEventArgs e)
		{
			LastMouseX = e.X;
			LastMouseY = e.Y;
			MouseFrameNumber = GetFrameAtTime(GetSeconds(LastMouseX));

			if (this.IsDragging)
			{
				// The view moves opposite to the mouse so the content follows the pointer.
				float diff = (e.X - DragStartX) * this.ZoomFactor;
				Offset = DragStartOffset - diff;
				UpdateScrollbarPos();
			}

			this.tooltip.MouseMove(e);
			// Cleared before Refresh: painting sets it again only if the pointer is over a bar.
			this.HoverStreamable = null;
			this.Refresh();
		}

		private void StreamingTimeline_MouseHover(object sender, EventArgs e)
		{
			// Takes focus on hover so Ctrl+Left and Ctrl+Right work without a click.
			this.Focus();
		}

		private void StreamingTimeline_MouseUp(object sender, MouseEventArgs e)
		{
			this.ChangingSelection = true;
			this.IsDragging = false;
			// when we are in the drag timeout range or didn't move the mouse
			if (e.Button == MouseButtons.Left && DragTimer.ElapsedMilliseconds < 1000 && Math.Abs(e.X - DragStartX) < 5)
			{
				if (this.HoverStreamable != null)
				{
					Controller.OnSelectStreamable(HoverStreamable, true);
				}
				float seconds = GetSeconds(e.X);
				int frame = GetFrameAtTime(seconds);
				if (frame != -1)
				{
					if (frame > 0)
						frame--;
					Controller.SetToFrame(frame, true);
				}
			}
			this.ChangingSelection = false;
		}

		private void StreamingTimeline_MouseDown(object sender, MouseEventArgs e)
		{
			// A press over a bar never starts a drag. The start position and timer are always
			// recorded for click detection.
			if (this.HoverStreamable == null)
			{
				this.DragStartOffset = this.Offset;
				this.IsDragging = true;
			}

			this.DragStartX = e.X;
			this.DragTimer.Restart();
		}

		/// <summary>
		/// Uses device 0 only. Starts at the first marker at or after Offset, or the last marker if
		/// none, then steps by stride (+1 or -1) to the next marker in that direction.
		/// </summary>
		private void GoToNextMarker(int stride)
		{
			StreamingVisualize.Model.Device device = Scene.GetDevice(0);
			int deviceEventCount = device.DeviceEvents.Count;

			int i = -1;
			for (int n = 0; n < deviceEventCount; ++n)
			{
				if (device.DeviceEvents[n].Action == DeviceEvent.ActionType.MARKER)
				{
					i = n;
					if (device.DeviceEvents[n].Time >= this.Offset)
						break;
				}
			}

			if (i != -1)
			{
				// The loop stops at the list end, so i stays in range.
				int end = stride > 0 ? deviceEventCount - 1 : 0;
				while (i != end)
				{
					i += stride;
					if (device.DeviceEvents[i].Action == DeviceEvent.ActionType.MARKER)
					{
						this.Offset = device.DeviceEvents[i].Time;
						UpdateScrollbarPos();
						this.Refresh();
						return;
					}
				}
				return;
			}
		}

		// react to keydown event by ourselves
		protected override bool IsInputKey(Keys keyData)
		{
			// Arrow keys would otherwise move focus instead of reaching KeyDown.
			if (keyData == Keys.Left || keyData == Keys.Right)
				return true;
			return base.IsInputKey(keyData);
		}

		private void StreamingTimeline_KeyDown(object sender, KeyEventArgs e)
		{
			switch (e.KeyCode)
			{
				case Keys.Left:
					if (e.Control)
						this.GoToNextMarker(-1);
					break;
				case Keys.Right:
					if (e.Control)
						this.GoToNextMarker(1);
					break;
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.Scroller = new System.Windows.Forms.HScrollBar();
			this.SuspendLayout();
			// 
			// Scroller
			// 
			this.Scroller.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
			| System.Windows.Forms.AnchorStyles.Right)));
			this.Scroller.Location = new System.Drawing.Point(0, 283);
			this.Scroller.Name = "Scroller";
			this.Scroller.Size = new System.Drawing.Size(383, 17);
			this.Scroller.TabIndex = 0;
			this.Scroller.Scroll += new System.Windows.Forms.ScrollEventHandler(this.Scroller_Scroll);
			// 
			// StreamingTimeline
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
			this.Controls.Add(this.Scroller);
			this.DoubleBuffered = true;
			this.Name = "StreamingTimeline";
			this.Size = new System.Drawing.Size(383, 300);
			this.Load += new System.EventHandler(this.StreamingTimeline_Load);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.StreamingTimeline_Paint);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.StreamingTimeline_KeyDown);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.StreamingTimeline_MouseDown);
			this.MouseHover += new System.EventHandler(this.StreamingTimeline_MouseHover);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.StreamingTimeline_MouseMove);
			this.MouseUp += new System.Windows.Forms.MouseEventHandler(this.StreamingTimeline_MouseUp);
			this.ResumeLayout(false);
		}
	}
}
