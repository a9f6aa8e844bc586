/*
 * A clickable box for one streamable. It fills with a colour chosen by Status, draws a border and
 * shows the streamable's name as of FrameNumber. A click asks the controller to select that
 * streamable. The owner sets Streamable, Controller, Status and FrameNumber, and nothing is drawn
 * while Streamable is null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Xml.Serialization;
using StreamingVisualize.Controller;
using StreamingVisualize.Model;

namespace StreamingVisualize.View.Components
{
	public class StreamableLabel : Control
	{
		public Streamable Streamable { get; set; }
		public MainController Controller;
		public Streamable.Status Status { get; set; }
		public int FrameNumber { get; set; }

		private IContainer components = null;

		private Pen BoxPen = new Pen(Color.Black, 1);
		private Brush TextBrush = new SolidBrush(Color.Black);
		/// <summary>
		/// Painting looks up Status in this map, so every status that can be assigned needs an
		/// entry here.
		/// </summary>
		private Dictionary<Streamable.Status, Brush> Brushes = new Dictionary<Streamable.Status, Brush>
													{ { Streamable.Status.NOTLOADED, new SolidBrush(Color.Orange) },
														{ Streamable.Status.LOADREQUESTED, new SolidBrush(Color.Lavender) },
														{ Streamable.Status.LOADING, new SolidBrush(Color.Cyan) },
														{ Streamable.Status.LOADED, new SolidBrush(Color.LawnGreen) },
														{ Streamable.Status.UNREGISTERED, new SolidBrush(Color.Gray) },
													};


		public StreamableLabel()
		{
			InitializeComponent();
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			base.OnPaint(pe);
			if (Streamable != null)
			{
				// The fill is inset by one pixel and the border is drawn at width - 1 and height -
				// 1, so both stay inside the control's bounds.
				pe.Graphics.FillRectangle(Brushes[Status], 1, 1, Size.Width - 2, Size.Height - 2);

				pe.Graphics.DrawRectangle(BoxPen, 0, 0, Size.Width - 1, Size.Height - 1);
				pe.Graphics.DrawString(Streamable.IdentityHistory.GetStateAt(FrameNumber).Name, Font, TextBrush, 2, 2);
			}

		}

		/// <summary>
		/// Wired up in InitializeComponent. It depends on the owner having set Controller.
		/// </summary>
		private void StreamableLabel_Click(object sender, EventArgs e)
		{
			Controller.OnSelectStreamable(Streamable, true);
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
			this.SuspendLayout();
			this.Click += new EventHandler(this.StreamableLabel_Click);
			this.ResumeLayout(false);
		}
	}
}
