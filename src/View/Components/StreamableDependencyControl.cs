/*
 * Shows a streamable's dependency tree as rows of clickable StreamableLabel boxes. SetStreamable
 * clears the old labels and builds a Node tree from the dependencies recorded at the given frame.
 * It then adds one label per node, sets each label's status and lays them out. Resizing lays them
 * out again. UpdateStatus(int) refreshes status and frame on the existing labels without
 * rebuilding. Each parent sits one row above its children, centred over them and to the right of
 * earlier subtrees.
 */
using StreamingVisualize.Controller;
using StreamingVisualize.Model;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace StreamingVisualize.View.Components
{
	public class StreamableDependencyControl : UserControl
	{
		/// <summary>
		/// One box in the tree. X and Y hold its laid-out position. PrevSibling links to the
		/// previous kept child of the same parent, so layout can place this box after that subtree.
		/// </summary>
		class Node
		{
			public StreamableLabel Label;
			public List<Node> Children = new List<Node>();
			public int MaxWidth;
			public int X, Y;
			public Node Parent;
			public Node PrevSibling;
		}

		public MainController Controller;

		private Streamable Streamable;
		private int Frame;
		private Node Root;

		private IContainer components = null;

		private int BoxHeight = 16;
		private int VertMargin = 8;
		private int HorizMargin = 16;
		private int BoxWidth = 192;

		public StreamableDependencyControl()
		{
			InitializeComponent();
		}

		private Node CreateNodeTree(Streamable Streamable, Scene scene, bool showMapDeps)
		{
			Node nodeTree = new Node();
			nodeTree.Label = new StreamableLabel();
			nodeTree.Label.Streamable = Streamable;
			nodeTree.Label.Controller = Controller;
			nodeTree.PrevSibling = null;

			// Dependencies are read at the current Frame, so SetStreamable stores the frame before
			// building the tree.
			var deps = Streamable.IdentityHistory.GetStateAt(Frame).Dependencies;

			// MaxWidth starts at the unfiltered dependency count and grows to the largest child
			// MaxWidth. Layout never reads it.
			int MaxWidth = deps.Count;
			int depIndex = 0;
			for (int i = 0; i < deps.Count; i++)
			{
				// Dependencies in the scene's map-data module are skipped unless showMapDeps is
				// true. depIndex counts only kept children, so PrevSibling links pass over the
				// skipped ones.
				if (showMapDeps || deps[i].Module != scene.GetModule(scene.MapDataModuleIndex))
				{
					Node depNode = CreateNodeTree(deps[i], scene, showMapDeps);
					depNode.Parent = nodeTree;
					if (depIndex > 0)
					{
						depNode.PrevSibling = nodeTree.Children[depIndex - 1];
					}
					nodeTree.Children.Add(depNode);
					MaxWidth = Math.Max(MaxWidth, nodeTree.Children[depIndex++].MaxWidth);
				}
			}

			nodeTree.MaxWidth = MaxWidth;
			return nodeTree;
		}

		private void AddNodes(Node Node)
		{
			Controls.Add(Node.Label);

			for (int i = 0; i < Node.Children.Count; i++)
			{
				AddNodes(Node.Children[i]);
			}
		}

		private void UpdateStatus(Node Node, int frame)
		{
			Node.Label.Status = Node.Label.Streamable.GetCurrentStatus();
			Node.Label.FrameNumber = frame;

			for (int i = 0; i < Node.Children.Count; i++)
			{
				UpdateStatus(Node.Children[i], frame);
			}
		}

		/// <summary>
		/// Children are placed first so that the parent can centre over their final X values. Every
		/// child goes one row (BoxHeight + VertMargin) lower than its parent.
		/// </summary>
		private void PositionNode(Node Node, int xPos, int yPos, int width, int height, int siblingCount)
		{
			// position children first
			for (int i = 0; i < Node.Children.Count; i++)
			{
				PositionNode(Node.Children[i], xPos, yPos + BoxHeight + VertMargin, width, height, 0);
			}

			// The largest of the four candidates wins. Helpers with no answer return -1 and lose
			// to HorizMargin, so no box sits left of the margin.
			int[] possibleX = { XPosByOwnChildren(Node), XPosByParentPreviousSibling(Node), XPosByPreviousSibling(Node), HorizMargin };
			Array.Sort(possibleX);
			xPos = possibleX[3];

			Node.X = xPos;
			Node.Y = yPos;
			Node.Label.Size = new Size(BoxWidth, BoxHeight);
			Node.Label.Location = new Point(possibleX[3], yPos);
		}

		private int XPosByOwnChildren(Node Node)
		{
			int xPos = -1;
			int numChildren = Node.Children.Count;
			if (numChildren > 0)
			{
				int firstChildPos = Node.Children[0].X;
				// Centres over the span from the first child's left edge to the last child's right
				// edge. Example: children at 16 and 224 with BoxWidth 192 give (416 - 16) / 2 - 96
				// + 16 = 120.
				xPos = (((Node.Children[numChildren - 1].X + BoxWidth) - firstChildPos) / 2) - (BoxWidth / 2) + firstChildPos;
			}
			return xPos;
		}

		private int XPosByPreviousSibling(Node Node)
		{
			int xPos = -1;
			if (Node.PrevSibling != null)
			{
				int numChildren = Node.PrevSibling.Children.Count;
				if (numChildren > 0)
				{
					// Takes the leaf reached by following last children through the previous
					// sibling's subtree and starts one box plus margin past it.
					xPos = MaxOfChildren(Node.PrevSibling.Children[numChildren - 1]) + BoxWidth + HorizMargin;
				}
				else
				{
					xPos = Node.PrevSibling.X + BoxWidth + HorizMargin;
				}
			}
			return xPos;
		}

		/// <summary>
		/// Checks the grandparent's previous sibling, then moves up through further ancestors by
		/// recursion. It returns one box plus margin past the last leaf of the first such sibling's
		/// subtree, or -1 when no such sibling exists.
		/// </summary>
		private int XPosByParentPreviousSibling(Node Node)
		{
			int xPos = -1;
			int threshold = -1;
			if (Node.Parent != null)
			{
				Node prevSib = null;
				if (Node.Parent.Parent != null)
				{
					prevSib = Node.Parent.Parent.PrevSibling;
				}
				if (prevSib != null)
				{
					if (prevSib.Children.Count > 0)
					{
						threshold = MaxOfChildren(prevSib.Children[prevSib.Children.Count - 1]);
					}
					else
					{
						threshold = prevSib.X;
					}
					xPos = threshold + BoxWidth + HorizMargin;
				}
				else
				{
					xPos = XPosByParentPreviousSibling(Node.Parent);
				}
			}
			return xPos;
		}

		/// <summary>
		/// Follows last children down to a leaf and returns its X, which serves as the right extent
		/// of that subtree.
		/// </summary>
		private int MaxOfChildren(Node Node)
		{
			while (Node.Children.Count > 0)
			{
				Node = Node.Children[Node.Children.Count - 1];
			}
			return Node.X;
		}

		private void RepositionNodes()
		{
			// Box height follows the current font, so each layout pass picks up font changes.
			BoxHeight = Font.Height + 10;
			
			PositionNode(Root, 0, 0, Width, Height, 1);
			
		}

		/// <summary>
		/// Before SetStreamable has built a tree, this only stores the frame.
		/// </summary>
		public void UpdateStatus(int Frame)
		{
			this.Frame = Frame;

			if (Root == null)
			{
				return;
			}
			UpdateStatus(Root, Frame);
			Invalidate(true);
		}

		public void SetStreamable(Streamable Streamable, int frame, Scene scene, bool showMapDeps)
		{
			// Batches the control removals, additions and moves into one layout pass.
			SuspendLayout();

			this.Streamable = Streamable;
			this.Frame = frame;

			// Disposing a label removes it from Controls.
			while (Controls.Count > 0)
				Controls[0].Dispose();

			Root = CreateNodeTree(Streamable, scene, showMapDeps);
			AddNodes(Root);
			UpdateStatus(Root, Frame);
			RepositionNodes();

			ResumeLayout();
		}

		private void StreamableDependencyControl_Resize(object sender, EventArgs e)
		{
			RepositionNodes();
		}

		private void StreamableDependencyControl_Layout(object sender, LayoutEventArgs e)
		{

		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// AutoScroll lets the user reach labels that are placed beyond the visible area.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			this.AutoScaleDimensions = new SizeF(6F, 13F);
			this.AutoScaleMode = AutoScaleMode.Font;
			this.AutoScroll = true;
			this.AutoSizeMode = AutoSizeMode.GrowAndShrink;
			this.Name = "StreamableDependencyControl";
			this.ResumeLayout(false);
		}
	}
}
