/*
 * A Windows Forms user control that draws device events from a Scene as a horizontal, zoomable
 * timeline. Behind everything it draws shaded frame columns with frame numbers, then a block of
 * four rows per device: low-level I/O, streamer thread, main-thread requests and main-thread
 * markers. An x position maps to seconds through Offset and ZoomFactor, and dragging, the
 * scrollbar, the mouse wheel and Ctrl+Left/Right change those values and repaint. Each mouse move
 * repaints, and the paint pass records the streamable under the pointer in HoverStreamable while
 * building tooltip text; a short left click then hands that streamable and the clicked frame to
 * the controller. The context menu exports request lists to the clipboard as tab-separated text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Diagnostics;
using StreamingVisualize.Controller;
using StreamingVisualize.Model;
using StreamingVisualize.View.Components;
using System.Windows.Forms;
using System.Drawing;

namespace StreamingVisualize.View
{
	public partial class StreamingTimeline : UserControl, IViewController
	{
		/// <summary>
		/// Height in pixels of every bar row; Spacing is the vertical gap between rows and is also
		/// used for the horizontal nudge of overlapping bars.
		/// </summary>
		const int BarHeight = 24;
		const int Spacing = 6;
		const int MinVisibleWidth = 3; // Minimum number of pixels per event bar

		MainController Controller = null;
		Scene Scene = null;
		/// <summary>
		/// Starts at NO_MOUSE so the paint pass adds no time/frame tooltip line until the pointer
		/// has moved over the control.
		/// </summary>
		int LastMouseX = NO_MOUSE;
		int LastMouseY = 0;
		bool IsDragging = false;
		/// <summary>
		/// Frame under the pointer at the last mouse move, or -1 when the pointer is at or past the
		/// start of the last frame; MarkFirst and MarkLast do nothing on -1.
		/// </summary>
		int MouseFrameNumber = 0;
		/// <summary>
		/// DragTimer and DragStartX are set on every mouse press and let MouseUp tell a short click
		/// from a drag.
		/// </summary>
		Stopwatch DragTimer = new Stopwatch();
		int DragStartX = 0;
		float DragStartOffset = 0;
		/// <summary>
		/// Seconds per pixel: 0.0002 gives 5000 pixels per second. Offset is the time in seconds
		/// shown at x = 0.
		/// </summary>
		float ZoomFactor = 0.0002f;
		float Offset = 0;
		ViewContextMenu viewContextMenu = new ViewContextMenu();
		SimpleTooltip tooltip = new SimpleTooltip();
		/// <summary>
		/// Set during painting when a drawn bar lies under the pointer, and cleared before each
		/// mouse-move repaint.
		/// </summary>
		Streamable HoverStreamable = null;
		/// <summary>
		/// True while MouseUp passes a click to the controller, so a SetToFrame call arriving in
		/// that window leaves the view where it is.
		/// </summary>
		bool ChangingSelection = false;

		Brush LabelBrush = new SolidBrush(Color.Black);
		Pen RectangleBorder = new Pen(Color.Black, 1);
		StringFormat barTextFormat = new StringFormat();
		/// <summary>
		/// Indexed by a hash of the event handle in GetBrushFromHandle, so all bars for one handle
		/// share a colour.
		/// </summary>
		Brush[] OperationBrushes = new Brush[]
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
		Brush PrioReqBrush = new SolidBrush(Color.Red);
		Brush FrameBg = new SolidBrush(Color.LightGray);
		Font TrackLabel = new Font("Tahoma", 12, FontStyle.Bold);
		Font FrameLabel = new Font("Tahoma", 36, FontStyle.Bold);
		Brush FrameLabelBrush = new SolidBrush(Color.DarkSlateGray);
		Brush TrackLabelBrush = new SolidBrush(Color.Black);

		/// <summary>
		/// int.MaxValue, meaning that no pointer position has been recorded yet.
		/// </summary>
		const int NO_MOUSE = 0x7FFFFFFF;

		public StreamingTimeline()
		{
			// Bar labels that are too long for their bar are cut with an ellipsis.
			barTextFormat.Trimming = StringTrimming.EllipsisCharacter;

			InitializeComponent();
		}

		/// <summary>
		/// Scrolls so the given frame starts at the left edge, unless the control is itself
		/// handling a click. Scene must already be set by Register.
		/// </summary>
		public void SetToFrame(int frameNumber)
		{
			if (!ChangingSelection)
			{
				Offset = Scene.GetFrame(frameNumber).Time;
				// Maximum is refreshed first so the clamp in UpdateScrollbarPos uses the current
				// last-frame time.
				UpdateScrollbar();
				UpdateScrollbarPos();

				Refresh();
			}
		}

		public void OnDeviceChanged(int deviceIndex, Device device)
		{

		}

		public void OnSelectStreamable(Streamable streamable)
		{

		}

		public void ClientInfoUpdated()
		{
		}

		public void OnNewFrame(int frameNumber)
		{
		}

		public void OnNewEntityType(int entityTypeId, EntityType type)
		{

		}

		public void OnConnectionLost()
		{
		}

		/// <summary>
		/// Until this runs Scene is null: painting draws nothing and the scrollbar keeps its
		/// designer range.
		/// </summary>
		public void Register(MainController controller, Scene scene)
		{
			this.Controller = controller;
			this.Scene = scene;
			UpdateScrollbar();
		}

		public void OnFilterChanged()
		{
			Refresh();
		}

		public void OnFrameRangeChanged(int firstFrame, int lastFrame)
		{
			Refresh();
		}

		public void OnSelectEntity(Entity entity)
		{

		}

		/// <summary>
		/// Copies one line per MARKER or READ event whose frame lies in [SelectedFirstFrame,
		/// SelectedLastFrame). Marker lines leave the device and file columns empty.
		/// </summary>
		private void DumpRequests()
		{
			// Dump requests
			int first = Scene.SelectedFirstFrame;
			int last = Scene.SelectedLastFrame;

			StringBuilder output = new StringBuilder( 65536 );
			output.Append( "Frame\tTime\tDevice\tFile\tEvent\n" );

			for( int i = 0; i < Scene.maxDeviceIndex; i++ )
			{
				Device device = Scene.GetDevice( i );
				if( device == null )
					continue;

				int maxEvents = device.DeviceEvents.Count;

				for( int evId = 0; evId < maxEvents; evId++ )
				{
					if( device.DeviceEvents[evId].Frame < first )
						continue;

					// Within one device, the first event at or past the last frame ends the scan,
					// so events after it are not examined.
					while( evId < maxEvents && device.DeviceEvents[evId].Frame < last )
					{
						DeviceEvent ev = device.DeviceEvents[evId];
						if( ev.Action == DeviceEvent.ActionType.MARKER )
							output.Append( string.Format( "{0}\t{1:F3}\t\t\t{2}\n", ev.Frame, ev.Time, ev.Marker ) );
						else if( ev.Action == DeviceEvent.ActionType.READ )
							output.Append( string.Format( "{0}\t{1:F3}\t{2}\t{3}\n", ev.Frame, ev.Time, device.Name, ev.Streamable.GetNameAt( ev.Frame ) ) );
						evId++;
					}
					// Leaves the event loop for this device once the in-range run has been
					// written, or once the events run out.
					break;
				}
			}

			Clipboard.SetText( output.ToString() );
			MessageBox.Show( "Requests copied to clipboard. You can paste it into Excel." );
		}

		/// <summary>
		/// Builds a tab-separated table: one row per frame with its length and a count of requests
		/// per module, then SUM and PCT rows, then the request names listed in one column per
		/// module, and finally the names requested more than once, in descending order of count.
		/// </summary>
		private void DumpRequestsByModule()
		{
			// Dump requests
			int first = Scene.SelectedFirstFrame;
			int last = Scene.SelectedLastFrame;

			StringBuilder output = new StringBuilder( 65536 );
			output.Append( "Frame\tLength\t" );
			for( int i = 0; i < Scene.maxModuleIndex; i++ )
			{
				string moduleName = Scene.GetModule( i ) != null ? Scene.GetModule( i ).Name : "";
				output.Append( moduleName );
				output.Append( "\t" );
			}
			output.Append( "\r\n" );

			int[] counts = new int[Scene.maxModuleIndex];
			int[] moduleTotals = new int[Scene.maxModuleIndex];
			List<string>[] moduleRequests = new List<string>[Scene.maxModuleIndex];
			Dictionary<string, int> multipleLoads = new Dictionary<string, int>();
			int maxModuleRequests = 0;

			for( int i = 0; i < moduleRequests.Length; i++ )
			{
				moduleRequests[i] = new List<string>();
			}

			Array.Clear( moduleTotals, 0, moduleTotals.Length );

			for( int frame = first; frame < last; frame++ )
			{
				float duration = 0;
				Frame sceneFrame = Scene.GetFrame( frame );

				Array.Clear( counts, 0, counts.Length );

				// Frame length in seconds is the next frame's start minus this one's, and it stays
				// 0 for frame MaxFrame. Example: starts at 1.00 and 1.05 print 0.05.
				if( frame < Scene.MaxFrame )
					duration = Scene.GetFrame( frame + 1 ).Time - sceneFrame.Time;

				foreach( Request req in sceneFrame.requests )
				{
					// Doomed requests and, below, streamables with neither virtual nor physical
					// size are left out of every count and list.
					if( ( req.Flags & Request.DOOMED ) > 0 )
						continue;

					string name = req.Streamable.GetNameAt( frame );
					
					if( req.Streamable.VirtSize <= 0 && req.Streamable.PhysSize <= 0 )
						continue;

					// Module.Index is used directly as the array slot, so it has to be below
					// maxModuleIndex.
					int module = req.Streamable.Module.Index;
					counts[module]++;
					moduleTotals[module]++;
					
					moduleRequests[module].Add( name );
					maxModuleRequests = Math.Max( maxModuleRequests, moduleRequests[module].Count );
					int loadCount = 0;
					// multipleLoads counts how often each name is requested across the whole
					// range.
					if( multipleLoads.ContainsKey( name ) )
						loadCount = multipleLoads[name];
					multipleLoads[name] = loadCount + 1;
				}

				output.Append( string.Format( "{0}\t{1:F}\t", frame, duration ) );
				foreach( int count in counts )
				{
					output.Append( string.Format( "{0}\t", count ) );
				}
				output.Append( "\r\n" );

			}

			output.Append( "SUM\t \t" );
			int total = 0;
			foreach( int v in moduleTotals )
			{
				output.Append( string.Format( "{0}\t", v ) );
				total += v;
			}

			// Skipped when nothing was counted, which avoids dividing by zero. Example: totals 3
			// and 1 print 75.00% and 25.00%.
			if( total > 0 )
			{
				output.Append( "\r\nPCT %\t \t" );
				foreach( int v in moduleTotals )
				{
					output.Append( string.Format( "{0:F2}%\t", v * 100.0f / total ) );
				}
			}
			output.Append( "\r\n" );

			output.Append( "\r\n" );
			output.Append( "\r\n" );
			output.Append( "\r\n" );
			output.Append( "\r\n" );
			output.Append( "\r\n" );
			output.Append( "\r\n" );
			// One row per list position: a module whose list is shorter than the row index gets an
			// empty cell.
			for( int i = 0; i < maxModuleRequests; i++ )
			{
				output.Append( " \t \t" );
				for( int m = 0; m < Scene.maxModuleIndex; m++ )
				{
					if( moduleRequests[m].Count > i )
						output.Append( moduleRequests[m][i] );
					output.Append( "\t" );
				}
				output.Append( "\r\n" );
			}
			output.Append( "\r\n" );
			output.Append( "\r\n" );
			output.Append( "\r\n" );
			output.Append( "\r\n" );
			output.Append( "\r\n" );
			output.Append( "\r\n" );
			output.Append( "\r\n" );
			output.Append( "\r\nMuliple loads:\r\n" );

			// The counts are sorted ascending and walked from the largest. For each count, the
			// first name with that count is written and then removed, so an equal count further
			// down picks a different name. The walk stops at the first count of 1.
			List<int> sortedLoads = new List<int>( multipleLoads.Values );
			sortedLoads.Sort();
			for( int i = sortedLoads.Count - 1; i >= 0; i-- )
			{
				if( sortedLoads[i] <= 1 )
					break;
				foreach( string file in multipleLoads.Keys )
				{
					if( multipleLoads[file] == sortedLoads[i] )
					{
						output.Append( string.Format( "{0}\t{1}\r\n", sortedLoads[i], file ) );
						multipleLoads.Remove( file );
						break;
					}
				}
			}

			Clipboard.SetText( output.ToString() );
			MessageBox.Show( "Requests copied to clipboard. You can paste it into Excel." );
		}

		/// <summary>
		/// Builds on the shared view menu and adds the export and range-marking actions; it runs
		/// once on Load.
		/// </summary>
		private void RecreateContextMenu()
		{
			ContextMenu menu = viewContextMenu.CreateContextMenu( Controller, this );
			menu.MenuItems.Add( ContextMenuHelper.CreateActionMenu( "Dump Requests In Selected Range", DumpRequests ) );
			menu.MenuItems.Add( ContextMenuHelper.CreateActionMenu( "Dump Requests By Module", DumpRequestsByModule ) );
			menu.MenuItems.Add( ContextMenuHelper.CreateActionMenu( "Mark First", MarkFirst ) );
			menu.MenuItems.Add( ContextMenuHelper.CreateActionMenu( "Mark Last", MarkLast ) );

			ContextMenu = menu;
		}

		/// <summary>
		/// Uses the frame under the pointer at the last move, which for a context-menu action is
		/// where the right click happened. It raises the last frame if needed: with a range of
		/// 10–20, marking first at 25 gives 25–25.
		/// </summary>
		private void MarkFirst()
		{
			if( MouseFrameNumber != -1 )
			{
				Scene.SelectedFirstFrame = MouseFrameNumber;
				Scene.SelectedLastFrame = Math.Max( Scene.SelectedLastFrame, Scene.SelectedFirstFrame );
				Controller.OnFrameRangeChanged( Scene.SelectedFirstFrame, Scene.SelectedLastFrame );
			}
		}

		/// <summary>
		/// It lowers the first frame if needed: with a range of 10–20, marking last at 5 gives 5–5.
		/// </summary>
		private void MarkLast()
		{
			if( MouseFrameNumber != -1 )
			{
				Scene.SelectedLastFrame = MouseFrameNumber;
				Scene.SelectedFirstFrame = Math.Min( Scene.SelectedFirstFrame, Scene.SelectedLastFrame );
				Controller.OnFrameRangeChanged( Scene.SelectedFirstFrame, Scene.SelectedLastFrame );
			}
		}

		private void StreamingTimeline_Load( object sender, EventArgs e )
		{
			RecreateContextMenu();
		}

		/// <summary>
		/// Example: with x 500, ZoomFactor 0.0002 and Offset 2.0, this gives 2.1 s. GetXPos is the
		/// inverse and truncates to whole pixels.
		/// </summary>
		private float GetSeconds( int xPos )
		{
			return xPos * ZoomFactor + Offset;
		}

		private int GetXPos( float seconds )
		{
			return (int)( ( seconds - Offset ) / ZoomFactor );
		}

		/// <summary>
		/// Searches backwards from the event before eventIndex for the nearest event on layerType,
		/// so a bar that began left of the view and runs into it is still drawn. If none lies
		/// before it, it scans forward from index 0. It returns -1 only when the device has no
		/// event on that layer.
		/// </summary>
		static private int GetFirstEvent( Device device, int eventIndex, DeviceEvent.LayerType layerType )
		{
			while( eventIndex > 0 )
			{
				eventIndex--;
				if( device.DeviceEvents[eventIndex].Layer == layerType )
					return eventIndex;
			}

			while( eventIndex < device.DeviceEvents.Count )
			{
				if( device.DeviceEvents[eventIndex].Layer == layerType )
					return eventIndex;
				eventIndex++;
			}

			return -1;
		}

		/// <summary>
		/// Folds the bits above bit 6 into the low bits, then takes the result modulo the brush
		/// count. Example: for handle 100, 100 ^ 1 = 101, and 101 % 13 = 10 selects LightSlateGray.
		/// </summary>
		Brush GetBrushFromHandle( int handle )
		{
			return OperationBrushes[( handle ^ ( handle >> 6 ) ) % ( OperationBrushes.Length )];
		}

		/// <summary>
		/// Bar ends are converted to pixels separately, so the width is the difference of two
		/// truncated positions. With prio set, a red band 2 px taller at top and bottom is drawn
		/// first and shows as a red outline.
		/// </summary>
		private void RenderBar( Graphics g, float startSecond, float endSecond, int yPos, Brush brush, string label, bool prio )
		{
			int xPos = GetXPos( startSecond );
			int width = GetXPos( endSecond ) - xPos;

			if( prio )
				g.FillRectangle( PrioReqBrush, xPos, yPos - 2, width, BarHeight + 4 );
			g.FillRectangle( brush, xPos, yPos, width, BarHeight );
			g.DrawRectangle( RectangleBorder, xPos, yPos, width, BarHeight );
			// Labels are drawn only on bars wider than 30 px, inside a rectangle inset by 2 px.
			if( width > 30 )
			{
				Rectangle barRect = new Rectangle( xPos + 2, yPos + 2, width - 4, 20 );
				g.DrawString( label, Font, LabelBrush, barRect, barTextFormat );
			}
		}

		/// <summary>
		/// Draws the four rows for one device, starting at yPos, and appends a tooltip entry for
		/// every drawn bar under the pointer. Each row starts from GetFirstEvent on the first event
		/// at or after the left edge, so a bar that began off-screen is still drawn.
		/// </summary>
		private void RenderDevice( Graphics g, Device device, int yPos, float height, StringBuilder toolTipText )
		{
			float firstSecond = GetSeconds(0);
			float mouseSecond = GetSeconds( LastMouseX );

			int maxEvents = device.DeviceEvents.Count;
			if( maxEvents == 0 )
				return;

			g.DrawString( device.Name + " Low-level I/O", TrackLabel, TrackLabelBrush, 10, yPos + 2 );
			g.DrawString( device.Name + " Streamer Thread", TrackLabel, TrackLabelBrush, 10, yPos + BarHeight + Spacing + 2 );
			g.DrawString( device.Name + " Main Thread", TrackLabel, TrackLabelBrush, 10, yPos + BarHeight + Spacing + BarHeight + Spacing + 2 );

			int evId = -1;

			for( int i = 0; i < maxEvents; i++ )
			{
				if( device.DeviceEvents[i].Time >= firstSecond )
				{
					evId = i;
					break;
				}
			}

			// When every event lies left of the view, only the row labels are drawn.
			if( evId == -1 )
				return;

			int firstEvId = evId;

			// Draw low level I/O
			evId = GetFirstEvent( device, firstEvId, DeviceEvent.LayerType.PHYSICAL );
			if( evId != -1 )
			{
				// Only LOWREAD events start a bar. The bar ends at the next PHYSICAL-layer event,
				// and a read with no such event after it is not drawn.
				while( evId < maxEvents )
				{
					DeviceEvent ev = device.DeviceEvents[evId];
					if( ev.Action != DeviceEvent.ActionType.LOWREAD )
					{
						evId++;
						continue;
					}
					if( GetXPos( ev.Time ) > Width )
						break;

					while( ++evId < maxEvents && device.DeviceEvents[evId].Layer != DeviceEvent.LayerType.PHYSICAL )
					{ }

					if( evId == maxEvents )
						break;

					Streamable curStreamable = ev.Streamable;
					Streamable realStreamable = curStreamable;

					// Go back searching for stream open
					for( int prev = evId; --prev >= 0; )
					{
						DeviceEvent prevEvent = device.DeviceEvents[prev];
						// The label comes from the most recent OPEN with the same handle before
						// the ending event. The tooltip's File line still shows the read event's
						// own streamable.
						if( prevEvent.Action == DeviceEvent.ActionType.OPEN && prevEvent.Handle == ev.Handle )
						{
							realStreamable = prevEvent.Streamable;
							break;
						}
					}

					string label = realStreamable.GetNameAt( ev.Frame );
					float startTime = ev.Time;
					float endTime = device.DeviceEvents[evId].Time;

					if( realStreamable.Filtered == true )
						continue;

					RenderBar( g, startTime, endTime, yPos, GetBrushFromHandle( ev.Handle ), label, false );

					// The bar counts as hovered when the pointer time lies within its span and the
					// pointer is inside this row vertically.
					if( startTime <= mouseSecond && mouseSecond <= endTime )
					{
						if( LastMouseY >= yPos && LastMouseY < yPos + BarHeight )
						{
							HoverStreamable = realStreamable;

							toolTipText.Append( string.Format( "{0}: {1}\n", ev.Action, label ) );
							toolTipText.Append( string.Format( "File: {1}\n", ev.Action, curStreamable.GetNameAt( ev.Frame ) ) );
							toolTipText.Append( string.Format( "{0:F2}s-{1:F2}s ({2:F1}ms)\n", startTime, endTime, ( endTime - startTime ) * 1000 ) );
							// Size is in bytes. Example: 524288 bytes over 0.25 s gives 512.0KB
							// and 2.0MB/s.
							if( ev.Size > 0 && startTime != endTime )
								toolTipText.Append( string.Format( "{0:F1}KB ({1:F1}MB/s)\n", ev.Size / 1024.0f, ( ev.Size / 1048576.0f ) / ( endTime - startTime ) ) );
							toolTipText.Append( string.Format( "Handle {0}\n", ev.Handle ) );
						}
					}
				}
			}

			yPos += BarHeight + Spacing;
			// Start x of the previous bar in this row; -1000 keeps the first bar from ever being
			// shifted.
			int XRenderLimit = -1000;

			// Draw streamer thread
			evId = GetFirstEvent( device, firstEvId, DeviceEvent.LayerType.STREAMER );
			if( evId != -1 )
			{
				// READ and DECOMPRESS events start a bar, which ends at the next STREAMER-layer
				// event.
				while( evId < maxEvents )
				{
					DeviceEvent ev = device.DeviceEvents[evId];
					if( ev.Action != DeviceEvent.ActionType.READ )
					{
						if( ev.Action != DeviceEvent.ActionType.DECOMPRESS )
						{
							evId++;
							continue;
						}
					}
					if( GetXPos( ev.Time ) > Width )
						break;

					// Skip ahead until next streamer event
					while( ++evId < maxEvents && device.DeviceEvents[evId].Layer != DeviceEvent.LayerType.STREAMER )
					{ }

					if( evId == maxEvents )
						break;

					float startTime = ev.Time;
					float endTime = device.DeviceEvents[evId].Time;

					if( ev.Action == DeviceEvent.ActionType.OPEN )
						endTime = Math.Max( endTime, startTime + 0.005f );

					int startX = GetXPos( startTime );
					// Only when the ending event is an OPEN, a start closer than 3 px (Spacing /
					// 2) to the previous start is pushed right. Example: a previous start at x =
					// 100 and a new one at 101 moves the bar to 103, with its end at least at 106.
					if( startX < ( XRenderLimit + Spacing / 2 ) && evId > 0 && device.DeviceEvents[evId].Action == DeviceEvent.ActionType.OPEN )
					{
						startX = XRenderLimit + Spacing / 2;

						startTime = GetSeconds( XRenderLimit + Spacing / 2 );
						endTime = Math.Max( endTime, GetSeconds( startX + Spacing / 2 ) );
					}
					// XRenderLimit is updated before the filter check, so a hidden bar still
					// pushes the next one right.
					XRenderLimit = startX;

					if( ev.Streamable.Filtered == true )
						continue;

					RenderBar( g, startTime, endTime, yPos, GetBrushFromHandle( ev.Handle ), ev.Streamable.GetNameAt( ev.Frame ), false );
					if( startTime <= mouseSecond && mouseSecond <= endTime )
						if( LastMouseY >= yPos && LastMouseY < yPos + BarHeight )
						{
							HoverStreamable = ev.Streamable;
							toolTipText.Append( string.Format( "{0}: {1}\n", ev.Action, ev.Streamable.GetNameAt( ev.Frame ) ) );
							toolTipText.Append( string.Format( "{0:F2}s-{1:F2}s ({2:F1}ms)\n", startTime, endTime, ( endTime - startTime ) * 1000 ) );
							toolTipText.Append( string.Format( "File Size: {0}KB\n", ev.Streamable.FileSize / 1024 ) );
							toolTipText.Append( string.Format( "Handle {0}\n", ev.Handle ) );
						}
				}
			}

			// Draw main thread
			for( int pass = 0; pass < 2; ++pass )
			{
				yPos += BarHeight + Spacing;
				evId = GetFirstEvent( device, firstEvId, DeviceEvent.LayerType.MAIN );
				XRenderLimit = -1000;
				if( evId != -1 )
				{
					for( ; evId < maxEvents; evId++ )
					{
						DeviceEvent ev = device.DeviceEvents[evId];

						// The width test comes before the layer test, so the first event of any
						// layer past the right edge ends the pass.
						if( GetXPos( ev.Time ) > Width )
							break;

						if( ev.Layer != DeviceEvent.LayerType.MAIN )
							continue;

						int evPass = ev.Action == DeviceEvent.ActionType.MARKER ? 1 : 0;
						if( pass != evPass )
							continue;

						float startTime = ev.Time;
						float endTime = startTime + 0.005f; // use min width so all markers are clickable

						string label = "";
						if( ev.Action == DeviceEvent.ActionType.MARKER )
							label = ev.Marker;
						else if( ev.Streamable != null )
							label = ev.Streamable.GetNameAt( ev.Frame );

						int startX = GetXPos( startTime );
						// Unlike the streamer row, this nudge applies to every event. Each 5 ms
						// bar (25 px at the default zoom) starts at least 3 px after the previous
						// start.
						if( startX < ( XRenderLimit + Spacing / 2 ) )
						{
							startX = XRenderLimit + Spacing / 2;

							startTime = GetSeconds( XRenderLimit + Spacing / 2 );
							endTime = Math.Max( endTime, GetSeconds( startX + Spacing / 2 ) );
						}
						XRenderLimit = startX;

						if( ev.Streamable != null && ev.Streamable.Filtered == true )
							continue;

						RenderBar( g, startTime, endTime, yPos, GetBrushFromHandle( ev.Handle ), label, false );
						if( startTime <= mouseSecond && mouseSecond <= endTime )
							if( LastMouseY >= yPos && LastMouseY < yPos + BarHeight )
							{
								if( ev.Streamable != null )
								{
									HoverStreamable = ev.Streamable;
									toolTipText.Append( string.Format( "{0}: {1}\n", ev.Action, ev.Streamable.GetNameAt( ev.Frame ) ) );
								}
								else
								{
									toolTipText.Append( label );
									toolTipText.Append( '\n' );
								}
							}
					}
				}
			}
		}

		/// <summary>
		/// Linear scan that returns the frame whose start is at or before seconds and whose next
		/// frame starts after it. Example: with starts 0, 0.033 and 0.066, 0.05 gives 1. A time
		/// before frame 0 gives 0, and any time at or past the last start gives -1.
		/// </summary>
		private int GetFrameAtTime( float seconds )
		{
			for( int i = 0; i < Scene.FrameCount; i++ )
			{
				if( Scene.GetFrame( i ).Time > seconds )
					return i > 0 ? i - 1 : i;
			}

			return -1; // not found
		}

		/// <summary>
		/// Draws the frame backgrounds and labels first, then the device rows, then the tooltip on
		/// top.
		/// </summary>
		private void StreamingTimeline_Paint( object sender, PaintEventArgs e )
		{
			int yPos = 0;

			if( Scene != null )
			{
				StringBuilder text = new StringBuilder( 2048 );
				float firstSecond = GetSeconds(0);
				int firstFrame = GetFrameAtTime(firstSecond);
				float mouseSecond = GetSeconds( LastMouseX );
				int mouseFrame = GetFrameAtTime(mouseSecond);
				int lastLabelX = -1000;

				if( firstFrame != -1 )
				{
					// Stepping back one frame covers a column that begins left of the edge.
					if( firstFrame > 0 )
						firstFrame--;

					int startFrame = firstFrame;
					float curTime = Scene.GetFrame( firstFrame ).Time;
					int curX = GetXPos(curTime);

					// Each step shades the column from the previous frame's start to the current
					// one's when the current index is odd, so even-numbered frames get the grey
					// background.
					while( curX < this.Width && ++firstFrame < Scene.FrameCount )
					{
						float nextTime = Scene.GetFrame( firstFrame ).Time;
						int nextX = GetXPos(nextTime);
						if( ( firstFrame & 1 ) == 1 )
							e.Graphics.FillRectangle( FrameBg, curX, 0, nextX - curX, Height );

						curX = nextX;
					}

					firstFrame = startFrame;

					curX = GetXPos(curTime);
					float labelPos = Scroller.Top - 70;
					// The second pass labels each frame at its start, 70 px above the scrollbar,
					// skipping a label that would fall within 100 px of the previous one.
					while( curX < Width && ++firstFrame < Scene.FrameCount )
					{
						float nextTime = Scene.GetFrame( firstFrame ).Time;
						int nextX = GetXPos(nextTime);

						if( ( curX - lastLabelX ) > 100 )
						{
							e.Graphics.DrawString(string.Format("{0}", firstFrame - 1), FrameLabel, FrameLabelBrush, curX + 5, labelPos);
							lastLabelX = curX;
						}

						curX = nextX;
					}
				}

				if( LastMouseX != NO_MOUSE && mouseFrame >= 0 )
				{
					// Compute time of frame, this is weird
					float frameDurationMs = 0.0f;
					// The last frame has no next start, so its length is shown as 0.
					if( Scene.FrameCount > mouseFrame + 1 )
					{
						frameDurationMs = ( Scene.GetFrame( mouseFrame + 1 ).Time - Scene.GetFrame( mouseFrame ).Time ) * 1000;
					}

					text.Append( string.Format( "Time: {0:F3}s, Frame {1}, Length: {2}ms\n\n", GetSeconds( LastMouseX ), mouseFrame, frameDurationMs ) );
				}

				for( int i = 0; i < Scene.maxDeviceIndex; i++ )
				{
					Device device = Scene.GetDevice( i );
					if( device != null )
					{
						RenderDevice( e.Graphics, device, yPos, Scroller.Top, text );
						// Each device takes four rows of 30 px (BarHeight + Spacing), 120 px in
						// all; null device slots take no space.
						yPos += ( BarHeight + Spacing ) * 4;
					}
				}

				tooltip.SetToolTip( text.ToString() );
				tooltip.Draw( e.Graphics, DefaultFont, Width, Height );
			}
		}

		/// <summary>
		/// Scrollbar units are milliseconds: a last frame starting at 12.5 s gives a Maximum of
		/// 12500.
		/// </summary>
		private void UpdateScrollbar()
		{
			if( Scene != null )
			{
				float lastSecond = Scene.GetFrame( Scene.FrameCount - 1 ).Time;
				Scroller.Maximum = (int)( lastSecond * 1000);
			}
		}

		private void UpdateScrollbarPos()
		{
			if( Scene != null )
			{
				// Clamped to [0, Maximum]. Dragging before time 0 leaves Offset negative while the
				// thumb stays at 0.
				Scroller.Value = Math.Min( Math.Max( (int)( Offset * 1000), 0 ), Scroller.Maximum );
			}
		}

		private void Scroller_Scroll( object sender, ScrollEventArgs e )
		{
			// Example: a Value of 2500 sets Offset to 2.5 s.
			Offset = Scroller.Value / 1000.0f;
			Refresh();
		}

		protected override void OnMouseWheel( MouseEventArgs e )
		{
			if( e.Delta != 0 )
			{
				// Scrolling down raises seconds per pixel by 10% (zoom out), and scrolling up
				// lowers it by 10%. Offset is unchanged, so the left edge stays at the same time.
				ZoomFactor *= ( e.Delta < 0 ? 1.1f : 0.9f );

				UpdateScrollbar();
				Refresh();
			}

			base.OnMouseWheel( e );
		}

		private void StreamingTimeline_MouseMove( object sender, MouseEventArgs e )
		{
			LastMouseX = e.X;
			LastMouseY = e.Y;

			MouseFrameNumber = GetFrameAtTime( GetSeconds( LastMouseX ) );

			if( IsDragging )
			{
				// Example: dragging 100 px right at 0.0002 s/px moves Offset 0.02 s earlier, so
				// the content follows the pointer.
				int dragXOffset = e.X - DragStartX;
				float dragSceneOffset = dragXOffset * ZoomFactor;
				Offset = DragStartOffset - dragSceneOffset;
				UpdateScrollbarPos();
			}

			tooltip.MouseMove( e );

			// Cleared before the repaint so that only a bar under the new pointer position sets it
			// again.
			HoverStreamable = null;
			Refresh();
		}

		private void StreamingTimeline_MouseHover( object sender, EventArgs e )
		{
			// Taking focus on hover lets the Ctrl+arrow keys reach KeyDown without a click first.
			Focus();
		}

		private void StreamingTimeline_MouseUp( object sender, MouseEventArgs e )
		{
			ChangingSelection = true;

			IsDragging = false;
			// A click is a left-button release within 1000 ms of the press that moved less than 5
			// px horizontally. It selects the hovered streamable if any, then jumps to the frame
			// under the click.
			if(e.Button == MouseButtons.Left && DragTimer.ElapsedMilliseconds < 1000 && Math.Abs(e.X - DragStartX) < 5 )
			{
				if(HoverStreamable != null)
				{
					Controller.OnSelectStreamable(HoverStreamable, true);
				}

				float clickSecond = GetSeconds( e.X );
				int clickFrame = GetFrameAtTime( clickSecond );
				if( clickFrame != -1 )
				{
					Controller.SetToFrame( clickFrame, true );
				}
			}

			ChangingSelection = false;
		}

		private void StreamingTimeline_MouseDown( object sender, MouseEventArgs e )
		{
			// A drag starts only when the press is not over a bar. The start x and the timer are
			// recorded in every case, so clicks on bars are still detected.
			if( HoverStreamable == null )
			{
				DragStartOffset = Offset;
				IsDragging = true;
			}

			DragStartX = e.X;
			DragTimer.Restart();
		}

		private void GoToNextMarker( int stride )
		{
			Device device = Scene.GetDevice( 0 );
			int maxEvents = device.DeviceEvents.Count;

			// Find current frame
			int evId = -1;

			// Uses device 0 only. It finds the first marker at or after Offset, or the last marker
			// when none is later, then steps by stride to the next marker. A marker found on the
			// side stride points to is itself that next marker, so the step starts beside it.
			for( int i = 0; i < maxEvents; i++ )
			{
				DeviceEvent ev = device.DeviceEvents[i];
				if( ev.Action == DeviceEvent.ActionType.MARKER )
				{
					evId = i;
					if( ev.Time >= Offset )
						break;
				}
			}

			if( evId == -1 )
				return;

			if( ( device.DeviceEvents[evId].Time - Offset ) * stride > 0 )
				evId -= stride;

			// Go one step forwards or backwards
			int end = stride > 0 ? maxEvents - 1 : 0;
			while( evId != end )
			{
				evId += stride;
				DeviceEvent ev = device.DeviceEvents[evId];
				if( ev.Action == DeviceEvent.ActionType.MARKER )
				{
					Offset = ev.Time;
					UpdateScrollbarPos();
					Refresh();
					break;
				}
			}
		}

		protected override bool IsInputKey( Keys keyData )
		{
			// Without this, Left and Right, with or without Ctrl, are handled as dialog navigation
			// keys and never reach KeyDown.
			switch( keyData & Keys.KeyCode )
			{
				case Keys.Left:
				case Keys.Right:
					return true;
				default:
					return base.IsInputKey( keyData );
			}
		}

		private void StreamingTimeline_KeyDown( object sender, KeyEventArgs e )
		{
			// Only Ctrl+Left and Ctrl+Right act; plain arrow keys are accepted but ignored.
			switch( e.KeyCode )
			{
				case Keys.Left:
					if( e.Control )
						GoToNextMarker( -1 );
					break;

				case Keys.Right:
					if( e.Control )
						GoToNextMarker( 1 );
					break;
			}
		}
	}

	/// <summary>
	/// A time gate that allows at most one update per interval.
	/// </summary>
	class UpdateThrottler
	{
		int minMsBetweenUpdates;
		Stopwatch stopwatch = new Stopwatch();

		public UpdateThrottler( int minMsBetweenUpdates )
		{
			this.minMsBetweenUpdates = minMsBetweenUpdates;
			stopwatch.Start();
		}

		/// <summary>
		/// Returns true only when more than minMsBetweenUpdates have passed since construction or
		/// the last true result, and restarts the clock when it does. Example with 100: calls at 50
		/// ms, 120 ms, 150 ms and 230 ms return false, true, false and true.
		/// </summary>
		public bool MayUpdate()
		{
			if(stopwatch.ElapsedMilliseconds > minMsBetweenUpdates )
			{
				stopwatch.Restart();
				return true;
			}

			return false;
		}
	}
}
