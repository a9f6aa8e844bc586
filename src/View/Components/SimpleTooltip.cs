/*
 * Draws a one-line text tooltip next to the mouse on a control's Graphics. MouseMove records the
 * cursor position, SetToolTip and ResetToolTip choose the text, and the owner calls Draw while
 * painting. An empty string draws nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace StreamingVisualize.View.Components
{
	public class SimpleTooltip
	{
		private const int Y_OFFSET = 16;

		private string tooltip = "";
		private float tooltipX = 0;
		private float tooltipY = 0.0f;
		private Brush tooltipBrush = new SolidBrush(Color.Yellow);
		private Pen tooltipBorderPen = new Pen(Color.Black);
		private Brush tooltipTextBrush = new SolidBrush(Color.Black);

		public void Draw(Graphics g, Font font, int controlWidth, int controlHeight)
		{
			if (tooltip.Length > 0)
			{
				string renderString = tooltip;
				// Text longer than 65535 characters is cut to that length before it is measured
				// and drawn.
				if (renderString.Length > 65535)
				{
					renderString = renderString.Substring(0, 65535);
				}
				var textSize = g.MeasureString(renderString, font);
				float y = tooltipY + Y_OFFSET;
				// The box moves above the cursor when it would pass the bottom edge and there is
				// room above. Example: cursor y 300, text height 20, control height 310 gives 316
				// + 20 > 310, so y becomes 279.
				if (y + textSize.Height > controlHeight && textSize.Height < tooltipY)
				{
					y = tooltipY - textSize.Height - 1;
				}
				// The box moves left of the cursor when it would pass the right edge and fits on
				// the left. The shifted value is stored in tooltipX itself and stays until the
				// next MouseMove.
				if (tooltipX + textSize.Width > controlWidth && textSize.Width < tooltipX)
				{
					tooltipX = tooltipX - textSize.Width - 1;
				}
				g.FillRectangle(tooltipBrush, tooltipX, y, textSize.Width, textSize.Height);
				g.DrawRectangle(tooltipBorderPen, tooltipX, y, textSize.Width, textSize.Height);
				g.DrawString(renderString, font, tooltipTextBrush, tooltipX, y);
			}
		}

		public void SetToolTip(String text)
		{
			tooltip = text;
		}

		public void ResetToolTip()
		{
			tooltip = "";
		}

		public void MouseMove(MouseEventArgs e)
		{
			tooltipX = e.X;
			tooltipY = e.Y;
		}
	}
}
