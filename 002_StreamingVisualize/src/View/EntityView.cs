using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using StreamingVisualize.Model;
using StreamingVisualize.Controller;
using StreamingVisualize.View.Components;
using System.Linq;

namespace StreamingVisualize.View
{
    public partial class EntityView : UserControl, IViewController
    {
        /// <summary>
        /// Pixel radius of the end circles drawn for LINE streaming volumes.
        /// </summary>
        private const int LINE_VOLUME_RADIUS = 5;

        private ViewContextMenu viewContextMenu = new ViewContextMenu();
        private int FrameNumber = 0;
        /// <summary>
        /// True only while MouseUp is passing a click selection to the controller.
        /// </summary>
        private bool ChangingSelection = false;
        private BackgroundMap.MapOption BackgroundBitmap = null;

        // Map bounds
        private float BgMapX1 = -3500;
        private float BgMapY1 = -7000;
        private float BgMapX2 = 7300;
        private float BgMapY2 = 7500;

        private int DraggingDist = 0;
        /// <summary>
        /// Milliseconds since midnight at mouse down.
        /// </summary>
        private double MouseDownTime = 0;

        private float MapScale = 1f;
        private float CenterX = 0f;
        private float CenterY = 0f;

        private int ControlHalfWidth = 0;
        private int ControlHalfHeight = 0;

        private int FullWidth = 0;
        private int FullHeight = 0;

        /// <summary>
        /// Streamable under the cursor at the last mouse move, used by MouseUp.
        /// </summary>
        private Streamable streamable = null;
        private Streamable selectedStreamable = null;
        private Cullbox selectedCullbox = null;
        private Entity entity = null;

        private Entity lastHoveredEntity = null;
        private MapData lastHoveredMapData = null;
        private Cullbox lastHoveredCullbox = null;

        private bool showStateChangesOnly = false;
        private bool dragging = false;
        private int lastDragX = 0;
        private int lastDragY = 0;

        /// <summary>
        /// One bit per entity type id. With all bits set, every type is shown.
        /// </summary>
        private uint EntityTypesToShow = uint.MaxValue;
        private MenuItem CenterAroundCameraMenu;
        private bool mCenterAroundCamera = true;

        /// <summary>
        /// Keeps the Follow Camera check mark in step with the value. It requires
        /// CenterAroundCameraMenu to exist.
        /// </summary>
        private bool CenterAroundCamera
        {
            get { return mCenterAroundCamera; }
            set
            {
                mCenterAroundCamera = value;
                CenterAroundCameraMenu.Checked = mCenterAroundCamera;
            }
        }
        private ContextMenuHelper.ToggleBool ShowSelectedOnly = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleBool ShowVisibleOnly = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleBool ShowImaps = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleBool SolidImapBoxes = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleBool ShowImapPhysicalBoundsOnly = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleBool ShowCulledImapsOnly = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleBool ShowCullboxes = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleBool SolidCullboxBoxes = new ContextMenuHelper.ToggleBool(true);
        private ContextMenuHelper.ToggleBool ImapSelectionMode = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleBool CullboxSelectionMode = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleBool NewColorScheme = new ContextMenuHelper.ToggleBool(true);
        private ContextMenuHelper.ToggleBool PriorityColorScheme = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleBool CenterSelected = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleBool ShowBoundSphere = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleBool ShowRequestScore = new ContextMenuHelper.ToggleBool(false);
        private ContextMenuHelper.ToggleIntBoolDictionary ShowLodTypes = new ContextMenuHelper.ToggleIntBoolDictionary();
        private ContextMenuHelper.ToggleIntBoolDictionary ShowFlagTypes = new ContextMenuHelper.ToggleIntBoolDictionary();

        private IList<Cullbox> activeCullboxes = new List<Cullbox>();

        // Misc
        Pen frustumPen = new Pen(Brushes.Yellow, 2);
        Pen streamingPen = new Pen(Brushes.Red, 1);
        Pen selectedPen = new Pen(Brushes.Yellow, 2);
        Pen selectedStreamablePen = new Pen(Brushes.LightYellow, 3);
        Pen imapPen = new Pen(Brushes.Blue, 3);
        Pen CullboxPen = new Pen(Brushes.YellowGreen, 4);
        Pen SelectedCullboxPen = new Pen(Brushes.White, 4);
        Pen lowLodPen = new Pen(Brushes.Red, 2);
        Pen missingLodPen = new Pen(Brushes.IndianRed, 4);
        SimpleTooltip tooltip = new SimpleTooltip();
        UpdateThrottler throttler = new UpdateThrottler(500);

        /// <summary>
        /// UNREGISTERED is hidden by default. The key set also builds the Status menu.
        /// </summary>
        Dictionary<Streamable.Status, bool> visibleStatus = new Dictionary<Streamable.Status, bool>()
        {
            {Streamable.Status.NOTLOADED, true},
            {Streamable.Status.LOADREQUESTED, true},
            {Streamable.Status.LOADING, true},
            {Streamable.Status.LOADED, true},
            {Streamable.Status.UNREGISTERED, false},
        };

        Dictionary<Entity.NewState.LodStates, bool> visibleLodStates = new Dictionary<Entity.NewState.LodStates, bool>()
        {
            {Entity.NewState.LodStates.LOD_OK, true},
            {Entity.NewState.LodStates.LOD_LOW, true},
            {Entity.NewState.LodStates.LOD_MISSING, true},
        };

        Dictionary<Streamable.Status, Brush> ImapBrushes = new Dictionary<Streamable.Status, Brush>
            {
                { Streamable.Status.NOTLOADED, new SolidBrush(Color.DarkRed) },
                { Streamable.Status.LOADREQUESTED, new SolidBrush(Color.DarkMagenta) },
                { Streamable.Status.LOADING, new SolidBrush(Color.DarkCyan) },
                { Streamable.Status.LOADED, new SolidBrush(Color.DarkGreen) },
                { Streamable.Status.UNREGISTERED, new SolidBrush(Color.DarkGray) },
            };

        Brush CullboxBrush = new SolidBrush(Color.DarkMagenta);

        Dictionary<Streamable.Status, Pen> NewPensVisible = new Dictionary<Streamable.Status, Pen>
            {
                { Streamable.Status.NOTLOADED,      new Pen(Color.Red, 2) },
                { Streamable.Status.LOADREQUESTED,  new Pen(Color.Cyan, 2) },
                { Streamable.Status.LOADING,        new Pen(Color.Turquoise, 2) },
                { Streamable.Status.LOADED,         new Pen(Color.Green, 1) },
                { Streamable.Status.UNREGISTERED,   new Pen(Color.DarkGray, 1) },
            };

        Dictionary<Streamable.Status, Pen> NewPensInvisible = new Dictionary<Streamable.Status, Pen>
            {
                { Streamable.Status.NOTLOADED,      new Pen(Color.Black, 0) },
                { Streamable.Status.LOADREQUESTED,  new Pen(Color.Yellow, 2) },
                { Streamable.Status.LOADING,        new Pen(Color.LightGoldenrodYellow, 2) },
                { Streamable.Status.LOADED,         new Pen(Color.Orange, 1) },
                { Streamable.Status.UNREGISTERED,   new Pen(Color.DarkGray, 1) },
            };

        /// <summary>
        /// Indexed by the truncated request score, 0..9.
        /// </summary>
        List<Pen> ScorePens = new List<Pen>()
            {
                new Pen(Color.Blue, 1),
                new Pen(Color.Orange, 1),
                new Pen(Color.Yellow, 1),
                new Pen(Color.MediumPurple, 1),
                new Pen(Color.Purple, 1),
                new Pen(Color.Cyan, 1),
                new Pen(Color.Green, 2),
                new Pen(Color.Blue, 1),
                new Pen(Color.Red, 2),
                new Pen(Color.Blue, 1),
            };

        Pen ScoreLoaded = new Pen(Color.DarkOrchid);
        Pen ScoreUnloaded = new Pen(Color.DarkBlue);
        Pen SearchPen = new Pen(Color.DarkRed, 5);
        Brush OverlayBrush = new SolidBrush(Color.White);

        public MainController Controller { get; set; }
        public Scene Scene { get; set; }
        public Frame Frame { get; set; }

        /// <summary>
        /// Rebuilt on every paint.
        /// </summary>
        List<Entity> TempSelectedEntities = new List<Entity>();

        public EntityView()
        {
            InitializeComponent();
            // Dashed pens set cullbox outlines apart from map outlines.
            CullboxPen.DashStyle = DashStyle.Dash;
            SelectedCullboxPen.DashStyle = DashStyle.Dash;
        }

        #region Conversions

        /// <summary>
        /// Culling: http://stackoverflow.com/questions/4916935/formula-to-check-if-a-line-segment-lies-in-a-square-2-d/6993241#6993241
        /// For example, partial cull:
        /// x1 < x2
        /// y1 > y2
        /// x1 < 0 (or something)
        /// x2 > 0
        /// 
        /// Remember Y is inversed so the cullbox is technically in the top right of coordinates.
        /// </summary>
        private bool ConvertTo2DAndCull(Vector boxMin, Vector boxMax, out int x1, out int y1, out int x2, out int y2, bool forceSmallObjects)
        {
            // Because ConvertTo2D flips Y, BoxMin lands on the bottom-left screen corner and
            // BoxMax on the top-right. So y1 > y2 for any box with height.
            ConvertTo2D(boxMin, out x1, out y1);
            ConvertTo2D(boxMax, out x2, out y2);
            return PerformCull(ref x1, ref y1, ref x2, ref y2, forceSmallObjects);
        }

        /// <summary>
        /// Returns false when the box lies wholly past one edge of the control. Unless
        /// forceSmallObjects is set, it also returns false when the box spans at most one pixel on
        /// either axis. It expects x1 &lt;= x2 and y1 &gt;= y2, as produced from BoxMin/BoxMax.
        /// With forceSmallObjects, a thin axis is widened by one pixel each way, e.g. x1 = x2 = 100
        /// becomes 99..101, so selected items stay visible when zoomed far out.
        /// </summary>
        private bool PerformCull(ref int x1, ref int y1, ref int x2, ref int y2, bool forceSmallObjects)
        {
            // Fully cull
            if (x1 < 0 && x2 < 0)
                return false;
            if (y1 < 0 && y2 < 0)
                return false;
            if (x1 >= FullWidth && x2 >= FullWidth)
                return false;
            if (y1 >= FullHeight && y2 >= FullHeight)
                return false;

            if (x1 >= x2 - 1 || y2 >= y1 - 1) // Too small to even draw the top left/bottom right lines
            {
                if (forceSmallObjects)
                {
                    if (x1 >= x2 - 1)
                    {
                        x1 = x1 - 1;
                        x2 = x2 + 1;
                    }
                    if (y2 >= y1 - 1)
                    {
                        y2 = y2 - 1;
                        y1 = y1 + 1;
                    }
                }
                else
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Returns false if the box is totally culled away.
        /// </summary>
        private bool ConvertTo2DAndCull(Vector16 boxMin, Vector16 boxMax, out int x1, out int y1, out int x2, out int y2, bool forceSmallObjects)
        {
            ConvertTo2D(boxMin, out x1, out y1);
            ConvertTo2D(boxMax, out x2, out y2);
            return PerformCull(ref x1, ref y1, ref x2, ref y2, forceSmallObjects);
        }

        /// <summary>
        /// Convert a 3D world position to a 2D screen location.
        /// </summary>
        private void ConvertTo2D(Vector pos3d, out int x, out int y)
        {
            ConvertTo2D(pos3d.X, pos3d.Y, out x, out y);
        }

        private void ConvertTo2D(Vector16 pos3d, out int x, out int y)
        {
            ConvertTo2D(pos3d.X, pos3d.Y, out x, out y);
        }

        /// <summary>
        /// Maps world X/Y to control pixels. It subtracts the view center, scales by MapScale,
        /// flips Y so larger world Y is higher on screen, then shifts to the control's middle.
        /// Example: center (100, 50), MapScale 2 and an 800x600 control send world (110, 40) to x =
        /// 20 + 400 = 420 and y = 20 + 300 = 320.
        /// </summary>
        private void ConvertTo2D(float xPos, float yPos, out int x, out int y)
        {
            xPos -= CenterX;
            yPos -= CenterY;
            xPos *= MapScale;
            yPos *= -MapScale;

            // The cast truncates toward zero before the half-size offset. Positions therefore snap
            // to whole pixels, and ConvertTo3D cannot recover the lost fraction.
            x = (int)xPos + ControlHalfWidth;
            y = (int)yPos + ControlHalfHeight;
        }

        /// <summary>
        /// Convert a 2D screen position to a 3D world position.
        /// </summary>
        private void ConvertTo3D(int x2d, int y2d, out float x3d, out float y3d)
        {
            x2d -= ControlHalfWidth;
            y2d -= ControlHalfHeight;

            float x2 = x2d;
            float y2 = y2d;

            // Dividing by the negated scale undoes both the zoom and the Y flip. With the settings
            // in the ConvertTo2D example, pixel (420, 320) maps back to world (110, 40).
            x2 /= MapScale;
            y2 /= -MapScale;

            x2 += CenterX;
            y2 += CenterY;

            x3d = x2;
            y3d = y2;
        }
        #endregion

        #region Drawing

        private void DrawBoxSearch(Graphics g, BoxSearch search)
        {
            int boxMinX, boxMinY;
            int boxMaxX, boxMaxY;
            if (!ConvertTo2DAndCull(search.Aabb.BoxMin, search.Aabb.BoxMax, out boxMinX, out boxMinY, out boxMaxX, out boxMaxY, true))
                return;

            g.DrawRectangle(SearchPen, boxMinX, boxMaxY, boxMaxX - boxMinX, boxMinY - boxMaxY);
        }

        /// <summary>
        /// Pen precedence, where later assignments win: load status (visible or invisible set in
        /// the new scheme, type pens in the old one), then low or missing LOD, then the selected
        /// streamable, then hover. The priority scheme overrides all of them.
        /// </summary>
        private void DrawEntity(Graphics g, Entity entity)
        {
            if (entity.CurrentState == null)
                return;

            int boxMinX, boxMinY;
            int boxMaxX, boxMaxY;
            if (!ConvertTo2DAndCull(entity.PositionHistory.CurrentState.BoxMin,
                                    entity.PositionHistory.CurrentState.BoxMax,
                                    out boxMinX, out boxMinY, out boxMaxX, out boxMaxY, entity.Streamable == selectedStreamable))
                return;

            EntityType type = this.Scene.GetEntityType(entity.CurrentState.EntityType);
            Entity.NewState.LodStates lodState = entity.CurrentState.LodState;
            Pen pen;

            if (NewColorScheme.Value)
            {
                Streamable.Status loadedState = entity.CurrentState.LoadedState;

                // Find pen
                if (entity.NewHistory.CurrentState.IsVisible(this.Scene))
                {
                    pen = NewPensVisible[loadedState];
                }
                else
                {
                    pen = NewPensInvisible[loadedState];
                }

                if (lodState == Entity.NewState.LodStates.LOD_LOW)
                    pen = lowLodPen;
                else if (lodState == Entity.NewState.LodStates.LOD_MISSING)
                    pen = missingLodPen;

                if (entity.Streamable == selectedStreamable)
                {
                    pen = selectedStreamablePen;
                    TempSelectedEntities.Add(entity);
                }

                if (entity == lastHoveredEntity)
                    pen = selectedPen;
            }
            else
            {
                pen = (entity.CurrentState.LoadedState == Streamable.Status.LOADED) ? type.LoadedPen : type.UnloadedPen;

                if (entity.CurrentState.LoadedState == Streamable.Status.LOADING || entity.CurrentState.LoadedState == Streamable.Status.LOADREQUESTED)
                    pen = streamingPen;

                if (lodState == Entity.NewState.LodStates.LOD_LOW)
                    pen = lowLodPen;
                else if (lodState == Entity.NewState.LodStates.LOD_MISSING)
                    pen = missingLodPen;

                if (entity.Streamable == selectedStreamable)
                {
                    pen = selectedStreamablePen;
                    TempSelectedEntities.Add(entity);
                }

                if (entity == lastHoveredEntity)
                    pen = selectedPen;
            }

            if (PriorityColorScheme.Value)
            {
                if (entity.CurrentState.LoadedState == Streamable.Status.LOADED)
                {
                    pen = ScoreLoaded;
                }
                else if (entity.CurrentState.LoadedState == Streamable.Status.NOTLOADED)
                {
                    pen = ScoreUnloaded;
                }
                else
                {
                    // Only entities that are neither LOADED nor NOTLOADED get a score pen. If the
                    // entity is not in this frame's needed list, the pen chosen above stays.
                    foreach (NeededList.Entry e in this.Scene.GetFrame(this.FrameNumber).NeededList.List)
                    {
                        if (e.entity == entity)
                        {
                            // ScorePens has ten entries, so the truncated score must lie in 0..9.
                            // A score of 6.8 selects index 6, the 2-pixel green pen.
                            int scorei = (int)e.score;
                            pen = ScorePens[scorei];
                            break;
                        }
                    }
                }
            }

            // Draw
            g.DrawRectangle(pen, boxMinX, boxMaxY, boxMaxX - boxMinX, boxMinY - boxMaxY);
            if (ShowBoundSphere.Value)
            {
                // The pixel radius comes from projecting a point SphereRadius world units along X.
                // X and Y share MapScale, so the same radius holds vertically. Example: radius 15
                // at MapScale 2 gives 30 pixels and a 60x60 ellipse.
                Vector16 pos = entity.PositionHistory.CurrentState.SphereCenter;
                ConvertTo2D(pos, out boxMinX, out boxMinY);
                ConvertTo2D(pos.X + entity.PositionHistory.CurrentState.SphereRadius, pos.Y, out boxMaxX, out boxMaxY);
                float sphereRadiusPixels = boxMaxX - boxMinX;
                g.DrawEllipse(pen, boxMinX - sphereRadiusPixels, boxMinY - sphereRadiusPixels, sphereRadiusPixels + sphereRadiusPixels, sphereRadiusPixels + sphereRadiusPixels);
            }

            if (lodState != Entity.NewState.LodStates.LOD_OK)
            {
                g.DrawLine(pen, boxMinX, boxMinY, boxMaxX, boxMaxY);
                g.DrawLine(pen, boxMaxX, boxMinY, boxMinX, boxMaxY);
            }
        }

        /// <summary>
        /// Does nothing until a frame is set. Frame changes pass false because their callers redraw
        /// afterwards.
        /// </summary>
        private void GoToCamera(bool refresh)
        {
            if (this.Frame != null)
            {
                this.CenterX = this.Frame.CamPos.X;
                this.CenterY = this.Frame.CamPos.Y;

                if (refresh)
                    this.Refresh();
            }
        }

        /// <summary>
        /// Active cullboxes are looked up at the streaming camera position, not the render camera.
        /// </summary>
        public void OnFrameChanged()
        {
            if (this.Frame != null)
            {
                this.activeCullboxes = this.Scene.GetCullboxesAt(this.Frame.StreamCamPos);
            }

            if (CenterAroundCamera)
            {
                GoToCamera(false);
            }
        }
        #endregion

        private bool IsHit(Entity entity, int x, int y)
        {
            if (entity.CurrentState == null)
                return false;

            int boxMinX, boxMinY;
            ConvertTo2D(entity.PositionHistory.CurrentState.BoxMin, out boxMinX, out boxMinY);

            int boxMaxX, boxMaxY;
            ConvertTo2D(entity.PositionHistory.CurrentState.BoxMax, out boxMaxX, out boxMaxY);

            if (boxMinX == boxMinY && boxMaxX == boxMaxY)
                return false;

            // The Y test is reversed relative to X because BoxMin projects below BoxMax on screen.
            // No minimum size is applied, so a box that projects to one pixel is hit only on that
            // pixel.
            return (x >= boxMinX && x <= boxMaxX && y <= boxMinY && y >= boxMaxY);
        }

        private bool IsHit(Cullbox cullbox, int x, int y)
        {
            int boxMinX, boxMinY;
            ConvertTo2D(cullbox.Extents.BoxMin, out boxMinX, out boxMinY);

            int boxMaxX, boxMaxY;
            ConvertTo2D(cullbox.Extents.BoxMax, out boxMaxX, out boxMaxY);

            if (boxMinX == boxMinY && boxMaxX == boxMaxY)
                return false;

            return (x >= boxMinX && x <= boxMaxX && y <= boxMinY && y >= boxMaxY);
        }

        private bool IsHit(BoxSearch search, int x, int y)
        {
            int boxMinX, boxMinY;
            ConvertTo2D(search.Aabb.BoxMin, out boxMinX, out boxMinY);

            int boxMaxX, boxMaxY;
            ConvertTo2D(search.Aabb.BoxMax, out boxMaxX, out boxMaxY);

            if (boxMinX == boxMinY && boxMaxX == boxMaxY)
                return false;

            return (x >= boxMinX && x <= boxMaxX && y <= boxMinY && y >= boxMaxY);
        }

        private bool IsHit(MapData mapData, int x, int y)
        {
            int boxMinX, boxMinY;
            ConvertTo2D(mapData.StreamingBox.BoxMin, out boxMinX, out boxMinY);

            int boxMaxX, boxMaxY;
            ConvertTo2D(mapData.StreamingBox.BoxMax, out boxMaxX, out boxMaxY);

            if (boxMinX == boxMinY && boxMaxX == boxMaxY)
                return false;

            return (x >= boxMinX && x <= boxMaxX && y <= boxMinY && y >= boxMaxY);
        }

        /// <summary>
        /// Checks run in this order: the name filter, state-change mode, culled-only mode, and
        /// finally the status toggle.
        /// </summary>
        private bool IsToBeDrawn(MapData mapData)
        {
            Streamable streamable = this.Scene.GetStreamable(mapData.strIndex);

            if (this.Scene.Filter.IsActive() && streamable.Filtered)
                return false;    // Filtered out

            if (this.showStateChangesOnly)
            {
                Streamable.State state = streamable.History.CurrentState;

                // Only show state changes
                if (state.Frame == 0) // No entity data
                    return false;

                if (state.Frame != this.FrameNumber) // Not a state change for this frame
                    return false;

                // Only frames where the status differs from the previous frame's status count as
                // changes.
                if (streamable.History.GetStateAt(this.FrameNumber - 1).Status == state.Status)
                    return false;  // Not a state change
            }

            if (ShowCulledImapsOnly.Value)
            {
                // Only show imaps that are being culled
                bool isCulled = false;
                foreach (Cullbox cullbox in this.activeCullboxes)
                {
                    if (cullbox.Culls(streamable))
                    {
                        isCulled = true;
                        break;
                    }
                }

                if (!isCulled)
                    return false;
            }

            // visibleStatus must hold every status a streamable can report. A missing key throws
            // KeyNotFoundException.
            return visibleStatus[streamable.GetCurrentStatus()];
        }

        private bool IsToBeDrawn(Cullbox cullbox)
        {
            if (this.Scene.Filter.IsActive() && this.Scene.Filter.IsNameFilteredOut(cullbox.Name))
                return false;    // Filtered out

            return true;
        }

        /// <summary>
        /// Entity types are bits of EntityTypesToShow, so type ids 0..31 are usable. C# masks the
        /// shift count, so id 32 would test bit 0. Entities without a streamable are shown once the
        /// type, selection and visibility checks pass; they skip the LOD, flag, state-change and
        /// status filters.
        /// </summary>
        private bool IsToBeDrawn(Entity entity)
        {
            // Draw only the types we want
            if ((EntityTypesToShow & (1 << entity.CurrentState.EntityType)) != 0)
            {
                // We only want selected
                if (ShowSelectedOnly.Value)
                {
                    if (entity.Streamable != selectedStreamable)
                    {
                        return false;
                    }
                }

                // We only want visible imaps or not
                if (ShowVisibleOnly.Value)
                {
                    if (!entity.NewHistory.CurrentState.IsVisible(this.Scene))
                    {
                        return false;
                    }
                }

                // Under the new scheme, invisible entities whose streamable is NOTLOADED are
                // hidden. This test runs before the null-streamable return, so it guards against
                // null itself.
                if (NewColorScheme.Value && entity.Streamable != null && entity.Streamable.GetCurrentStatus() == Streamable.Status.NOTLOADED && !entity.NewHistory.CurrentState.IsVisible(this.Scene))
                {
                    return false;
                }

                if (entity.Streamable == null) // Null entities
                {
                    return true;
                }
                else if (entity.Streamable.Filtered)
                    return false;    // Filtered out

                // We want certain LOD types
                if (!ShowLodTypes.IsSet(entity.CurrentState.LodType))
                {
                    return false;
                }

                // We want certain flags
                int flags = entity.Streamable.History.CurrentState.Flags;

                // Every checked flag must be set on the streamable. Unchecked flags impose
                // nothing, so checking none shows everything.
                foreach (int flagname in ShowFlagTypes.Value.Keys)
                {
                    if (ShowFlagTypes.Value[flagname])
                    {
                        if ((flags & flagname) == 0)
                        {
                            return false;
                        }
                    }
                }

                // A change means the loaded state differs from the one a frame earlier.
                if (this.showStateChangesOnly)
                {
                    Entity.NewState state = entity.NewHistory.CurrentState;

                    // Only show state changes
                    if (state.Frame == 0) // No entity data
                        return false;

                    if (state.Frame != this.FrameNumber) // Not a state change for this frame
                        return false;

                    if (entity.NewHistory.GetStateAt(this.FrameNumber - 1).LoadedState == state.LoadedState)
                        return false;  // Not a state change
                }

                // We only want certain statuses
                return visibleStatus[entity.Streamable.GetCurrentStatus()] && visibleLodStates[entity.CurrentState.LodState];
            }
            else
            {
                return false;
            }
        }

        private void EntityView_Paint(object sender, PaintEventArgs e)
        {
            // Forms silently eat exceptions, but 99% of the time we're calling this from the main UI thread which is the right place to see exceptions.
            try
            {
                OnPaint(sender, e);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each map is drawn twice per paint, once in the solid pass and once in the outline pass.
        /// With physical-bounds-only, the physics box replaces the streaming box. Otherwise the
        /// physics box is outlined inside it with no culling.
        /// </summary>
        private void DrawImap(Graphics g, MapData mapData, bool solid)
        {
            if (solid && !SolidImapBoxes.Value)
                return;

            int boxMinX, boxMinY;
            int boxMaxX, boxMaxY;

            Streamable streamable = this.Scene.GetStreamable(mapData.strIndex);

            // Streaming - area that terrain v_streaming can touch
            if (ShowImapPhysicalBoundsOnly.Value)
            {
                if (!ConvertTo2DAndCull(mapData.PhysicsBox.BoxMin, mapData.PhysicsBox.BoxMax, out boxMinX, out boxMinY, out boxMaxX, out boxMaxY, streamable == selectedStreamable))
                    return;
            }
            else
            {
                if (!ConvertTo2DAndCull(mapData.StreamingBox.BoxMin, mapData.StreamingBox.BoxMax, out boxMinX, out boxMinY, out boxMaxX, out boxMaxY, streamable == selectedStreamable))
                    return;
            }


            Brush brush;
            if (solid)
            {
                brush = ImapBrushes[streamable.GetCurrentStatus()];
                g.FillRectangle(brush, boxMinX, boxMaxY, boxMaxX - boxMinX, boxMinY - boxMaxY);
            }
            else
            {
                // this.streamable is whatever was under the cursor at the last mouse move. The
                // selected streamable's pen overrides it.
                Pen pen = (streamable == this.streamable) ? selectedPen : imapPen;
                if (streamable == selectedStreamable)
                {
                    pen = selectedStreamablePen;
                }
                g.DrawRectangle(pen, boxMinX, boxMaxY, boxMaxX - boxMinX, boxMinY - boxMaxY);

                if (!ShowImapPhysicalBoundsOnly.Value)
                {
                    // Physics - area the player can walk on
                    ConvertTo2D(mapData.PhysicsBox.BoxMin, out boxMinX, out boxMinY);
                    ConvertTo2D(mapData.PhysicsBox.BoxMax, out boxMaxX, out boxMaxY);
                    g.DrawRectangle(pen, boxMinX, boxMaxY, boxMaxX - boxMinX, boxMinY - boxMaxY);
                }
            }
        }

        private void DrawCullbox(Graphics g, Cullbox cullbox, bool solid)
        {
            if (solid && !SolidCullboxBoxes.Value)
                return;

            int boxMinX, boxMinY;
            int boxMaxX, boxMaxY;

            if (!ConvertTo2DAndCull(cullbox.Extents.BoxMin, cullbox.Extents.BoxMax, out boxMinX, out boxMinY, out boxMaxX, out boxMaxY, cullbox == selectedCullbox))
                return;

            if (solid)
            {
                g.FillRectangle(CullboxBrush, boxMinX, boxMaxY, boxMaxX - boxMinX, boxMinY - boxMaxY);
            }
            else
            {
                Pen pen = (cullbox == lastHoveredCullbox) ? SelectedCullboxPen : CullboxPen;
                g.DrawRectangle(pen, boxMinX, boxMaxY, boxMaxX - boxMinX, boxMinY - boxMaxY);
            }
        }

        /// <summary>
        /// The selected map is drawn a second time after the loop so it stays above overlapping
        /// maps.
        /// </summary>
        private void DrawAllImaps(Graphics g, bool solid)
        {
            // Clone to prevent threading issues
            MapData[] mapDatas;
            
            lock (Scene.MapDatas)
            {
                if (Scene.MapDatas.Count == 0)
                    return;

                mapDatas = new MapData[Scene.MapDatas.Count];
                Scene.MapDatas.Values.CopyTo(mapDatas, 0);
            }
            foreach (MapData mapData in mapDatas)
            {
                if (IsToBeDrawn(mapData))
                {
                    DrawImap(g, mapData, solid);
                }
            }

            // IsToBeDrawn is not applied to the selected map, so filters do not hide it.
            MapData selected;
            if (selectedStreamable != null && Scene.MapDatas.TryGetValue(selectedStreamable.Index, out selected))
            {
                DrawImap(g, selected, solid);
            }
        }

        private void DrawAllCullboxes(Graphics g, bool solid)
        {
            foreach (Cullbox cullbox in this.Scene.Cullboxes)
            {
                if (IsToBeDrawn(cullbox))
                {
                    DrawCullbox(g, cullbox, solid);
                }
            }

            // Drawn again last so the selected cullbox stays above overlapping ones, regardless of
            // the name filter.
            if (selectedCullbox != null)
            {
                DrawCullbox(g, selectedCullbox, solid);
            }
        }

        /// <summary>
        /// Uses the render camera position of the shown frame.
        /// </summary>
        private float ComputeDistToCamera(Vector position)
        {
            return this.Scene.GetFrame(FrameNumber).CamPos.Dist(position);
        }

        /// <summary>
        /// minX still at float.MaxValue means no entity matched. Example: boxes (0,0)-(10,10) and
        /// (20,5)-(30,15) give center (15, 7.5).
        /// </summary>
        private void FindCenter(Streamable streamable, out float X, out float Y)
        {
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;

            if (this.Scene.CurrentFrame != null)
            {
                foreach (Entity entity in this.Scene.CurrentFrame.Entities)
                {
                    if (entity.Streamable == streamable)
                    {
                        Entity.PositionState posState = entity.PositionHistory.CurrentState;

                        minX = Math.Min(minX, posState.BoxMin.X);
                        minY = Math.Min(minY, posState.BoxMin.Y);
                        maxX = Math.Max(maxX, posState.BoxMax.X);
                        maxY = Math.Max(maxY, posState.BoxMax.Y);
                    }
                }
            }

            if (minX == float.MaxValue)
            {
                X = 0;
                Y = 0;
            }
            else
            {
                X = (minX + maxX) * 0.5f;
                Y = (minY + maxY) * 0.5f;
            }
        }

        private void FindCenter(Entity entity, out float X, out float Y)
        {
            Entity.PositionState posState = entity.PositionHistory.CurrentState;
            X = (posState.BoxMin.X + posState.BoxMax.X) * 0.5f;
            Y = (posState.BoxMin.Y + posState.BoxMax.Y) * 0.5f;
        }

        /// <summary>
        /// Stretches the image over the world rectangle BgMapX1..BgMapX2 by BgMapY1..BgMapY2. Its
        /// top edge is at BgMapY2 because screen Y is flipped.
        /// </summary>
        private void DrawBackgroundMap(Graphics g, BackgroundMap.MapOption backgroundBitmap)
        {
            if (backgroundBitmap == null)
                return;

            if (backgroundBitmap.Bitmap == null)
                return;

            int origX1, origY2;
            int newX1, newY1;

            ConvertTo2D(BgMapX1, BgMapY1, out origX1, out origY2);
            ConvertTo2D(BgMapX2, BgMapY2, out newX1, out newY1);

            g.DrawImage(backgroundBitmap.Bitmap, (float)origX1, (float)newY1, (float)(newX1 - origX1), (float)(origY2 - newY1));
        }

        /// <summary>
        /// Layer order matters because later draws cover earlier ones. The order is: background,
        /// solid map fills, solid cullbox fills, map outlines, cullbox outlines, entities, the
        /// hovered map and cullbox, selected entities, box searches, the info line, frustum and
        /// streaming volumes, and the tooltip last.
        /// </summary>
        private void OnPaint(object sender, PaintEventArgs e)
        {
            if (Scene.CurrentFrame == null)
                return;

            // Half sizes are refreshed here before any conversion. Mouse handlers running between
            // paints use the values from the last paint.
            ControlHalfWidth = this.Width / 2;
            ControlHalfHeight = this.Height / 2;

            FullWidth = this.Width;
            FullHeight = this.Height;

            Graphics g = e.Graphics;

            DrawBackgroundMap(g, this.BackgroundBitmap);

            if (ShowImaps.Value)
                DrawAllImaps(g, true);

            if (ShowCullboxes.Value)
                DrawAllCullboxes(g, true);

            if (ShowImaps.Value)
                DrawAllImaps(g, false);

            if (ShowCullboxes.Value)
                DrawAllCullboxes(g, false);

            int entityCount = Scene.CurrentFrame.Entities.Count;

            // Cleared before the entity loop because DrawEntity refills it with the entities of
            // the selected streamable.
            TempSelectedEntities.Clear();

            for (int i = 0; i < entityCount; i++)
            {
                Entity entity = Scene.CurrentFrame.Entities[i];

                if (IsToBeDrawn(entity))
                    DrawEntity(g, entity);
            }

            if (ShowImaps.Value && lastHoveredMapData != null)
            {
                DrawImap(g, lastHoveredMapData, false);
            }

            if (ShowCullboxes.Value && lastHoveredCullbox != null)
            {
                DrawCullbox(g, lastHoveredCullbox, false);
            }

            // Draw the selected entities again on top
            foreach (Entity entity in new List<Entity>(TempSelectedEntities))
            {
                // DrawEntity adds these entities to TempSelectedEntities again, which is why the
                // loop walks a copy. Enumerating the live list would throw once it changed.
                DrawEntity(g, entity);
            }

            lock (Scene.LockObj)
            {
                foreach (BoxSearch search in this.Scene.GetFrame(this.Scene.CurrentFrameNumber).BoxSearches)
                {
                    DrawBoxSearch(g, search);
                }
            }

            // Debugging info
            string info = string.Format("{0}/{1} {2:F1}, {3:F1}", FrameNumber, Scene.FrameCount, CenterX, CenterY);

            g.DrawString(info, this.Font, OverlayBrush, 10, 10);

            // Show frustum for the frame
            if (Frame != null)
            {
                DrawFrustum(g, Frame);
                DrawStreamingVolumes(g, Frame);
            }

            this.tooltip.Draw(g, Control.DefaultFont, Width, Height);
        }

        /// <summary>
        /// Rotates camDir, scaled by farClip, by +fov and -fov to get the two far corners, then
        /// joins camera and corners into a triangle. Example: camDir (1, 0), farClip 100 and fov
        /// 0.5 give corners near (87.8, 47.9) and (87.8, -47.9). The stream camera gets a separate
        /// 100-unit direction line.
        /// </summary>
        private void DrawFrustum(Graphics g, Pen pen, Vector camPos, Vector camDir, Vector streamCamPos, Vector streamCamDir, float fov, float farClip)
        {
            // Camera pos
            int px, py;
            // fov is in radians, as Math.Cos expects, and each edge is turned by the full fov.
            float cosTheta = (float)Math.Cos(fov);
            float sinTheta = (float)Math.Sin(fov);
            float cosThetaInv = (float)Math.Cos(-fov);
            float sinThetaInv = (float)Math.Sin(-fov);
            ConvertTo2D(camPos, out px, out py);

            float rotatedDirX = (camDir.X * farClip);
            float rotatedDirY = (camDir.Y * farClip);

            // Cam dir is actually "side dir", so we need to reproduce dirs from there.
            float newLeftX = rotatedDirX * cosTheta - rotatedDirY * sinTheta;
            float newLeftY = rotatedDirX * sinTheta + rotatedDirY * cosTheta;

            float newRightX = rotatedDirX * cosThetaInv - rotatedDirY * sinThetaInv;
            float newRightY = rotatedDirX * sinThetaInv + rotatedDirY * cosThetaInv;

            int lx, ly;
            int rx, ry;
            ConvertTo2D(newLeftX + camPos.X, newLeftY + camPos.Y, out lx, out ly);
            ConvertTo2D(newRightX + camPos.X, newRightY + camPos.Y, out rx, out ry);

            g.DrawLine(pen, px, py, lx, ly);
            g.DrawLine(pen, px, py, rx, ry);
            g.DrawLine(pen, lx, ly, rx, ry);

            int spx, spy;
            float x1 = streamCamPos.X + streamCamDir.X * 100;
            float y1 = streamCamPos.Y + streamCamDir.Y * 100;

            ConvertTo2D(streamCamPos, out spx, out spy);
            int sdx, sdy;
            ConvertTo2D(x1, y1, out sdx, out sdy);
            g.DrawLine(pen, spx, spy, sdx, sdy);
        }

        private void DrawFrustum(Graphics g, Frame frame)
        {
            DrawFrustum(g, frustumPen, frame.CamPos, frame.CamDir, frame.StreamCamPos, frame.StreamCamDir, frame.FovH, frame.FarClip);
        }

        /// <summary>
        /// FRUSTUM volumes use a fixed 1-radian angle and 500-unit length. LINE volumes show 100
        /// units along the direction, with a circle at each end.
        /// </summary>
        private void DrawStreamingVolume(Graphics g, StreamingVolume volume)
        {
            float x1 = volume.StreamVolPos.X;
            float y1 = volume.StreamVolPos.Y;
            int x1i, y1i;
            ConvertTo2D(x1, y1, out x1i, out y1i);
            switch (volume.Type)
            {
                case StreamingVolume.VolumeType.SPHERE:
                    float rx1 = x1 - volume.Radius;
                    float ry1 = y1 - volume.Radius;
                    int rx1i, ry1i;
                    ConvertTo2D(rx1, ry1, out rx1i, out ry1i);

                    int wcx = x1i - rx1i;
                    int wcy = y1i - ry1i;

                    int wx = wcx * 2;
                    int wy = wcy * 2;

                    g.DrawEllipse(frustumPen, rx1i, ry1i, wx, wy);
                    break;
                case StreamingVolume.VolumeType.FRUSTUM:
                    DrawFrustum(g, frustumPen, volume.StreamVolPos, volume.StreamVolDir, volume.StreamVolPos, volume.StreamVolDir, 1.0f, 500);
                    break;
                case StreamingVolume.VolumeType.LINE:
                    int x2i, y2i;
                    ConvertTo2D(x1 + (volume.StreamVolDir.X * 100), y1 + (volume.StreamVolDir.Y * 100), out x2i, out y2i);
                    g.DrawLine(frustumPen, x1i, y1i, x2i, y2i);

                    g.DrawEllipse(frustumPen, x1i - LINE_VOLUME_RADIUS, y1i - LINE_VOLUME_RADIUS, 2 * LINE_VOLUME_RADIUS, 2 * LINE_VOLUME_RADIUS);
                    g.DrawEllipse(frustumPen, x2i - LINE_VOLUME_RADIUS, y2i - LINE_VOLUME_RADIUS, 2 * LINE_VOLUME_RADIUS, 2 * LINE_VOLUME_RADIUS);
                    break;
            }
        }

        private void DrawStreamingVolumes(Graphics g, Frame frame)
        {
            if (frame.StreamingVolumes == null)
                return;

            foreach (StreamingVolume volume in frame.StreamingVolumes)
            {
                DrawStreamingVolume(g, volume);
            }
        }

        #region Event Handlers

        /// <summary>
        /// Without this, arrow keys are taken for focus navigation and never reach
        /// EntityView_KeyDown.
        /// </summary>
        protected override bool IsInputKey(Keys keyData)
        {
            switch (keyData)
            {
                case Keys.Left:
                case Keys.Right:
                case Keys.Up:
                case Keys.Down:
                    return true;
            }
            return base.IsInputKey(keyData);
        }

        private void EntityView_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Prior:
                case Keys.Add:
                    // Zoom steps of 1.1 and 0.9 do not cancel: one step in and one out leaves
                    // MapScale at 0.99 of its value.
                    MapScale *= 1.1f;
                    break;
                case Keys.Next:
                case Keys.Subtract:
                    MapScale *= 0.9f;
                    break;
                case Keys.Left:
                    // Pans move the center by MapScale × 30 world units, e.g. 60 units (120
                    // pixels) at MapScale 2. Up lowers CenterY, moving toward lower world Y.
                    CenterX -= MapScale * 30f;
                    break;
                case Keys.Right:
                    CenterX += MapScale * 30f;
                    break;
                case Keys.Up:
                    CenterY -= MapScale * 30f;
                    break;
                case Keys.Down:
                    CenterY += MapScale * 30f;
                    break;
                case Keys.F:
                    if (e.Modifiers == Keys.Control)
                    {
                        FindStreamable.ShowDialog(Controller, this.Scene);
                        FindStreamable.Instance.OnItemSelectedCb = StreamableSelectedCb;
                    }
                    break;
            }

            this.Refresh();
        }

        /// <summary>
        /// Among drawable entities of the streamable, picks the one nearest the view center by |dx|
        /// + |dy|. Entities that are visible but not loaded form bucket 0 and win regardless of
        /// distance. Candidates 999999 or more away are ignored.
        /// </summary>
        private Entity FindClosestEntity(Streamable streamable)
        {
            if (this.Scene.CurrentFrame == null)
                return null;

            float[] dists = new float[2];
            Entity[] bestEntities = new Entity[2];

            for (int i = 0; i < dists.Length; i++)
            {
                dists[i] = 999999f;
            }
            Array.Clear(bestEntities, 0, bestEntities.Length);

            int entityCount = this.Scene.CurrentFrame.Entities.Count;
            for (int i = 0; i < entityCount; i++)
            {
                Entity entity = this.Scene.CurrentFrame.Entities[i];

                if (entity.CurrentState == null)
                    continue;

                if (entity.Streamable != streamable)
                    continue;

                if (IsToBeDrawn(entity))
                {
                    int dex = 1;
                    if (entity.CurrentState.LoadedState != Streamable.Status.LOADED && entity.CurrentState.IsVisible(this.Scene))
                        dex = 0;

                    // Example: center (0, 0) and entity center (30, -40) give a distance of 70.
                    float dist = Math.Abs(entity.PositionHistory.CurrentState.GetCenterX() - CenterX) + Math.Abs(entity.PositionHistory.CurrentState.GetCenterY() - CenterY);
                    if (dist < dists[dex])
                    {
                        bestEntities[dex] = entity;
                        dists[dex] = dist;
                    }
                }
            }

            for (int i = 0; i < 2; i++)
            {
                if (bestEntities[i] != null)
                    return bestEntities[i];
            }

            return null;
        }

        /// <summary>
        /// Hovers and centers on the closest drawable entity of the streamable. With none found,
        /// the hover is cleared and only a redraw happens.
        /// </summary>
        public void StreamableSelectedCb(Streamable streamable)
        {
            Entity entity = FindClosestEntity(streamable);

            lastHoveredEntity = entity;

            if (entity != null && entity.CurrentState != null)
            {
                CenterX = entity.PositionHistory.CurrentState.GetCenterX();
                CenterY = entity.PositionHistory.CurrentState.GetCenterY();
                this.Controller.OnSelectEntity(entity, false);
            }
            this.Refresh();
        }

        /// <summary>
        /// The smallest drawable map containing the pixel wins, so with nested maps the innermost
        /// is picked. Zero-area maps are never picked.
        /// </summary>
        private MapData FindBestImap(int x, int y)
        {
            float bestArea = 999999f;
            MapData bestMapData = null;

            foreach (int key in Scene.MapDatas.Keys)
            {
                MapData mapData = Scene.MapDatas[key];
                if (IsToBeDrawn(mapData) == false)
                    continue;

                if (IsHit(mapData, x, y))
                {
                    float area = mapData.GetBoundingBoxSize();

                    if (area > 0 && area < bestArea)
                    {
                        bestArea = area;
                        bestMapData = mapData;
                    }
                }
            }

            return bestMapData;
        }

        /// <summary>
        /// The smallest drawable cullbox containing the pixel wins. Zero-area boxes are never
        /// picked.
        /// </summary>
        private Cullbox FindBestCullbox(int x, int y)
        {
            float bestArea = 999999f;
            Cullbox bestCullbox = null;

            foreach (Cullbox cullbox in Scene.Cullboxes)
            {
                if (IsToBeDrawn(cullbox) == false)
                    continue;

                if (IsHit(cullbox, x, y))
                {
                    float area = cullbox.GetBoundingBoxSize();

                    if (area > 0 && area < bestArea)
                    {
                        bestArea = area;
                        bestCullbox = cullbox;
                    }
                }
            }

            return bestCullbox;
        }

        /// <summary>
        /// Returns the first hit in list order, with no ranking by area.
        /// </summary>
        private BoxSearch FindBestSearch(int x, int y)
        {
            foreach (BoxSearch search in this.Scene.GetFrame(this.FrameNumber).BoxSearches)
            {
                if (IsHit(search, x, y))
                {
                    return search;
                }
            }

            return null;
        }

        /// <summary>
        /// Among drawable entities under the pixel, the one with the smallest bounding box wins, so
        /// small objects inside large ones stay pickable. Entities with a non-OK LOD, or visible
        /// but not loaded, go in bucket 0 and beat every other entity. Zero-area boxes are never
        /// picked.
        /// </summary>
        private Entity FindBestEntity(int x, int y)
        {
            int entityCount = this.Scene.CurrentFrame.Entities.Count;

            float[] bestAreas = new float[2];
            Entity[] bestEntities = new Entity[2];

            for (int i = 0; i < bestAreas.Length; i++)
            {
                bestAreas[i] = 999999f;
            }

            Array.Clear(bestEntities, 0, bestEntities.Length);

            for (int i = 0; i < entityCount; i++)
            {
                Entity entity = this.Scene.CurrentFrame.Entities[i];

                if (IsToBeDrawn(entity) == false)
                    continue;

                if (IsHit(entity, x, y))
                {
                    float area = entity.GetCurrentBoundingBoxSize();
                    int dex = 1;

                    if (entity.CurrentState.LodState != Entity.NewState.LodStates.LOD_OK ||
                        (entity.CurrentState.LoadedState != Streamable.Status.LOADED && entity.CurrentState.IsVisible(this.Scene)))
                        dex = 0;

                    if (area > 0 && area < bestAreas[dex])
                    {
                        bestAreas[dex] = area;
                        bestEntities[dex] = entity;
                    }
                }
            }

            for (int i = 0; i < 2; i++)
            {
                if (bestEntities[i] != null)
                    return bestEntities[i];
            }

            return null;
        }

        #endregion

        /// <summary>
        /// streamable and entity are reset on every move, so MouseUp selects only what was under
        /// the cursor at the last move. Tooltip text collects box searches first, then entity
        /// details, or cullbox and map details when no entity is under the cursor.
        /// </summary>
        private void EntityView_MouseMove(object sender, MouseEventArgs e)
        {
            if (Scene.CurrentFrame == null)
                return;

            string text = "";

            streamable = null;
            entity = null;

            int x = e.X;
            int y = e.Y;

            Entity bestEntity = null;

            List<BoxSearch> searches;
            lock (Scene.LockObj)
            {
                searches = this.Scene.GetFrame(FrameNumber).BoxSearches;
            }
            foreach (BoxSearch search in searches)
            {
                if (IsHit(search, x, y))
                {
                    text += "Box search " + Scene.SearchTypes.GetFlag(search.SearchType) + "\n\n";
                }
            }

            // Either selection mode skips entity picking, so maps or cullboxes lying beneath
            // entities can be hovered.
            if (!ImapSelectionMode.Value && !CullboxSelectionMode.Value)
            {
                bestEntity = FindBestEntity(x, y);
                if (bestEntity != null)
                {
                    streamable = bestEntity.Streamable;

                    if (streamable != null)
                    {
                        text += bestEntity.Streamable.GetNameAt(this.FrameNumber);
                        text += "\n";
                        text += streamable.GetCurrentStatus() + "\n";
                        text += Scene.GetEntityType(bestEntity.CurrentState.EntityType).Name + "\n";
                        text += Scene.GetLodType(bestEntity.CurrentState.LodType).Name;

                        // Show the flags string
                        string flagsStr = Request.CreateFlagString(bestEntity.Streamable.History.GetStateAt(this.FrameNumber).Flags);
                        text += "\nFlags: " + flagsStr;

                        if ((bestEntity.CurrentState.EntityFlags & (1 << 22)) != 0)
                        {
                            text += "\n*LOW PRIORITY STREAM*";
                        }

                        text += "\nDist To Camera: " + ComputeDistToCamera(bestEntity.PositionHistory.CurrentState.GetCenter()) + "\n";

                        text += "\nVIS FLAGS: " + Scene.VisFlagsDef.CreateString(bestEntity.CurrentState.PhaseFlags, bestEntity.CurrentState.OptionFlags);

                        text += "\nLOD Distance: " + bestEntity.CurrentState.LodDistance;

                        Entity parentEnt;
                        if (this.Scene.CurrentFrame.EntityMap.TryGetValue(bestEntity.CurrentState.ParentLodEntityId, out parentEnt) && !parentEnt.CurrentState.IsDeleted())
                        {
                            text += "\nParent LOD: " + parentEnt.CurrentState.Streamable.CurrentName;
                        }

                        if (bestEntity.CurrentState.MapDataStreamable != null)
                        {
                            text += "\nIMAP: " + bestEntity.CurrentState.MapDataStreamable.CurrentName;
                        }
                    }

                    if (ShowRequestScore.Value)
                    {
                        // Searches back from the current frame, newest first, through at most 1000
                        // frames, and reports only the most recent score. Setting i to -1 also
                        // ends the outer loop.
                        int minFrame = Math.Max(FrameNumber - 1000, 0);
                        for (int i = FrameNumber; i > minFrame; i--)
                        {
                            Frame frame = Scene.GetFrame(i);
                            foreach (NeededList.Entry e2 in frame.NeededList.List)
                            {
                                if (e2.entity == bestEntity)
                                {
                                    text += String.Format("\nScore: {0:F} (Frame {1:F})", e2.score, i);
                                    i = -1;
                                    break;
                                }
                            }
                        }
                    }

                    entity = bestEntity;
                }
            }

            lastHoveredEntity = bestEntity;

            lastHoveredMapData = null;
            lastHoveredCullbox = null;

            // Not an entity, check cullboxes and imaps.
            if (lastHoveredEntity == null)
            {
                if (ShowCullboxes.Value)
                {
                    Cullbox bestCullbox = FindBestCullbox(x, y);
                    lastHoveredCullbox = bestCullbox;
                    if (bestCullbox != null)
                    {
                        text += "Cullbox: " + bestCullbox.Name + "\n";
                        text += "Contents: " + bestCullbox.Contents.Count + " maps\n";
                    }
                }

                // In cullbox selection mode maps are not hovered.
                if (lastHoveredEntity == null && ShowImaps.Value && !CullboxSelectionMode.Value)
                {
                    MapData bestMapData = FindBestImap(x, y);

                    if (bestMapData != null)
                    {
                        // Setting streamable to the map's streamable lets a click on the map
                        // select it.
                        streamable = Scene.GetStreamable(bestMapData.strIndex);

                        if (streamable != null)
                        {
                            text += streamable.GetNameAt(FrameNumber);
                            text += "\n";
                            text += streamable.GetCurrentStatus() + "\n";

                            IList<Cullbox> cullboxes = Scene.GetCullboxesCullingMap(this.activeCullboxes, bestMapData);

                            if (cullboxes.Count > 0)
                            {
                                text += "Culled by:\n";
                                foreach (Cullbox cullbox in cullboxes)
                                {
                                    text += cullbox.Name + "\n";
                                }
                            }
                        }
                    }

                    lastHoveredEntity = null;
                    lastHoveredMapData = bestMapData;
                }
            }

            float posX;
            float posY;
            this.ConvertTo3D(e.X, e.Y, out posX, out posY);
            text += String.Format("\n{0:F2}, {1:F2}\n", (object)posX, (object)posY);

            this.tooltip.MouseMove(e);
            this.tooltip.SetToolTip(text);

            if (dragging)
            {
                int dX = e.X - lastDragX;
                int dY = e.Y - lastDragY;

                // Total |dx| + |dy| pixel travel since mouse down. MouseUp uses it to tell a click
                // from a drag.
                DraggingDist += Math.Abs(dX);
                DraggingDist += Math.Abs(dY);

                float x1;
                float y1;
                int x2;
                int y2; 

                // Projects the current center to pixels, shifts it against the mouse delta and
                // projects it back, so the map follows the cursor. Example: dragging 10 pixels
                // right at MapScale 2 lowers CenterX by 5 world units.
                ConvertTo2D(CenterX, CenterY, out x2, out y2);
                x2 -= dX;
                y2 -= dY;
                ConvertTo3D(x2, y2, out x1, out y1);

                CenterX = x1;
                CenterY = y1;

                lastDragX = e.X;
                lastDragY = e.Y;

                // Turning follow-camera off stops the next frame from snapping the view back to
                // the camera.
                CenterAroundCamera = false;
            }

            this.Refresh();
        }

        /// <summary>
        /// BeginInvoke queues Refresh on the control's UI thread and returns at once. It needs the
        /// window handle to exist.
        /// </summary>
        public void RefreshDeferred()
        {
            this.BeginInvoke((Action)(() => Refresh()));
        }

        private void EntityView_MouseDown(object sender, MouseEventArgs e)
        {
            dragging = true;
            lastDragX = e.X;
            lastDragY = e.Y;
            DraggingDist = 0;
            MouseDownTime = DateTime.Now.TimeOfDay.TotalMilliseconds;
        }

        /// <summary>
        /// Zooms about the view center, not the cursor. Only the sign of Delta matters, so each
        /// event is one step.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta != 0)
            {
                MapScale *= (e.Delta > 0) ? 1.1f : 0.9f;
                this.Refresh();
            }

            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Takes focus on hover so arrow and zoom keys reach this control without a click.
        /// </summary>
        private void EntityView_MouseHover(object sender, EventArgs e)
        {
            this.Focus();
        }

        /// <summary>
        /// A press counts as a click only with under 30 pixels of travel and under 300 ms held.
        /// ChangingSelection is set around the controller calls so OnSelectEntity, if called back,
        /// does not recenter on the clicked item. Nothing is selected when no streamable was under
        /// the cursor.
        /// </summary>
        private void EntityView_MouseUp(object sender, MouseEventArgs e)
        {
            if (streamable != null && e.Button == MouseButtons.Left)
            {
                if (DraggingDist < 30)
                {
                    if (DateTime.Now.TimeOfDay.TotalMilliseconds - MouseDownTime < 300)
                    {
                        ChangingSelection = true;
                        this.Controller.OnSelectStreamable(streamable, true);

                        if (entity != null)
                            this.Controller.OnSelectEntity(entity, true);

                        if (lastHoveredCullbox != null)
                        {
                            selectedCullbox = lastHoveredCullbox;
                        }
                        ChangingSelection = false;
                    }   
                }
            }

            dragging = false;
        }

        /// <summary>
        /// XOR flips one type's bit, and the check mark is read back from the mask.
        /// </summary>
        private void ToggleTypeVisibility(int entityType, MenuItem item)
        {
            EntityTypesToShow ^= (1u << entityType);
            item.Checked = (EntityTypesToShow & (1u << entityType)) != 0;
            this.Refresh();
        }

        private void ToggleStatusVisibility(Streamable.Status status, MenuItem item)
        {
            bool visible = !this.visibleStatus[status];
            visibleStatus[status] = visible;
            item.Checked = visible;
            this.Refresh();
        }

        private void ToggleLodStateVisibility(Entity.NewState.LodStates lodState, MenuItem item)
        {
            bool visible = !this.visibleLodStates[lodState];
            visibleLodStates[lodState] = visible;
            item.Checked = visible;
            this.Refresh();
        }

        private void ToggleFollowCamera()
        {
            CenterAroundCamera = !CenterAroundCamera;
        }

        private void ToggleShowStateChangesOnly(MenuItem item)
        {
            showStateChangesOnly = !showStateChangesOnly;
            item.Checked = showStateChangesOnly;
            this.Refresh();
        }

        /// <summary>
        /// Each loop copies its key into a local before the lambda, so every menu item captures its
        /// own value. Under C# 4 rules, a closure over the foreach variable itself shares one
        /// variable across iterations.
        /// </summary>
        private void PopulateContextMenu(ContextMenu menu)
        {
            if (Scene != null)
            {
                // Sized from EntityTypeCount, which must equal the number of entries in
                // Scene.EntityTypes.
                MenuItem[] entityMenus = new MenuItem[Scene.EntityTypeCount];
                int menuIndex = 0;
                
                // Entity types
                foreach (KeyValuePair<int, EntityType> pair in Scene.EntityTypes)
                {
                    MenuItem item = new MenuItem(pair.Value.Name);
                    int entityTypeId = pair.Key;

                    item.Checked = (this.EntityTypesToShow & (1 << entityTypeId)) != 0;
                    item.Click += (sender, e) => ToggleTypeVisibility(entityTypeId, item);
                    entityMenus[menuIndex++] = item;
                }

                MenuItem entityTypeMenu = new MenuItem("&Types", entityMenus);
                menu.MenuItems.Add(entityTypeMenu);
            }

            // Status
            {
                MenuItem[] statusMenus = new MenuItem[visibleStatus.Count];
                int menuIndex = 0;

                foreach (KeyValuePair<Streamable.Status, bool> pair in visibleStatus)
                {
                    MenuItem item = new MenuItem(pair.Key.ToString());
                    item.Checked = pair.Value;

                    Streamable.Status status = pair.Key;
                    item.Click += (sender, e) => ToggleStatusVisibility(status, item);
                    statusMenus[menuIndex++] = item;
                }

                menu.MenuItems.Add(new MenuItem("&Status", statusMenus));
            }

            // LOD
            {
                MenuItem[] lodMenus = new MenuItem[visibleLodStates.Count];
                int menuIndex = 0;

                foreach (KeyValuePair<Entity.NewState.LodStates, bool> pair in visibleLodStates)
                {
                    MenuItem item = new MenuItem(pair.Key.ToString());
                    item.Checked = pair.Value;

                    Entity.NewState.LodStates lodState = pair.Key;
                    item.Click += (sender, e) => ToggleLodStateVisibility(lodState, item);
                    lodMenus[menuIndex++] = item;
                }

                menu.MenuItems.Add(ContextMenuHelper.CreateCheckboxSubmenu<LodType>("&LOD Type", ShowLodTypes, Scene.LodTypes, () => this.Refresh(), true));
                menu.MenuItems.Add(ContextMenuHelper.CreateCheckboxSubmenu<string>("&Flags", ShowFlagTypes, Request.FlagTypes, () => this.Refresh(), false));
                menu.MenuItems.Add(new MenuItem("&LOD States", lodMenus));
            }

            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("Show Sele&cted Only", ShowSelectedOnly, () => this.Refresh()));
            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("Show &Visible Only", ShowVisibleOnly, () => this.Refresh()));

            menu.MenuItems.Add(new MenuItem("&IMAPs", new MenuItem[] {
                ContextMenuHelper.CreateToggleMenu("Show &IMAPs", ShowImaps, () => this.Refresh()),
                ContextMenuHelper.CreateToggleMenu("Show Culled IMAPs Only", ShowCulledImapsOnly, () => this.Refresh()),
                ContextMenuHelper.CreateToggleMenu("Show Physical IMAPs Bounds Only", ShowImapPhysicalBoundsOnly, () => this.Refresh()),
                ContextMenuHelper.CreateToggleMenu("I&MAP Selection Mode", ImapSelectionMode, () => this.Refresh()),
                ContextMenuHelper.CreateToggleMenu("&Solid IMAP Boxes", SolidImapBoxes, () => this.Refresh())
            }));

            menu.MenuItems.Add(new MenuItem("Cullboxes", new MenuItem[] {
                ContextMenuHelper.CreateToggleMenu("Show &Cullboxes", ShowCullboxes, () => this.Refresh()),
                ContextMenuHelper.CreateToggleMenu("Cullbox Selection Mode", CullboxSelectionMode, () => this.Refresh()),
                ContextMenuHelper.CreateToggleMenu("&Solid Cullbox Boxes", SolidCullboxBoxes, () => this.Refresh()),
            }));

            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("New &Color Scheme", NewColorScheme, () => this.Refresh()));
            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("&Priority Color Scheme", PriorityColorScheme, () => this.Refresh()));

            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("Center Selected", CenterSelected, () => this.Refresh()));

            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("Show Bound Sphere", ShowBoundSphere, () => this.Refresh()));
            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("Show Request Score", ShowRequestScore, () => this.Refresh()));
            // The CenterAroundCamera setter writes to this menu item, so the menu must be built
            // before that property is assigned.
            CenterAroundCameraMenu = new MenuItem("&Follow Camera");
            CenterAroundCameraMenu.Click += (sender, e) => ToggleFollowCamera();
            CenterAroundCameraMenu.Checked = CenterAroundCamera;
            menu.MenuItems.Add(CenterAroundCameraMenu);
            
            MenuItem item1 = new MenuItem("&Go To Camera");
            item1.Click += (sender, e) => GoToCamera(true);
            menu.MenuItems.Add(item1);

            // Toggle show state changes only
            MenuItem stateChangesOnly = new MenuItem("Show State &Changes Only");
            stateChangesOnly.Checked = showStateChangesOnly;
            stateChangesOnly.Click += (sender, e) => ToggleShowStateChangesOnly(stateChangesOnly);
            menu.MenuItems.Add(stateChangesOnly);

            // Background map
            BackgroundMap.GetInstance().ReadMapList(false);
            MenuItem[] mapMenus = BackgroundMap.GetInstance().CreateMenu(OnChangeMap);
            MenuItem mapMenu = new MenuItem("Map", mapMenus);
            menu.MenuItems.Add(mapMenu);
        }

        private void OnChangeMap(BackgroundMap.MapOption map)
        {
            this.BackgroundBitmap = map;
            this.Refresh();
        }

        private void RecreateContextMenu()
        {
            ContextMenu menu = viewContextMenu.CreateContextMenu(this.Controller, this);
            PopulateContextMenu(menu);
            this.ContextMenu = menu;
        }

        /// <summary>
        /// The default map's bitmap is loaded before it is shown. Building the context menu here is
        /// what makes CenterAroundCamera settable.
        /// </summary>
        private void EntityView_Load(object sender, EventArgs e)
        {
            BackgroundBitmap = BackgroundMap.GetInstance().GetDefaultMap();
            if (BackgroundBitmap != null)
            {
                BackgroundBitmap.LoadBitmap();
                OnChangeMap(BackgroundBitmap);
            }
            RecreateContextMenu();
        }

        /// <summary>
        /// Same as OnNewFrame, except the redraw is never throttled.
        /// </summary>
        public void SetToFrame(int frameNumber)
        {
            if (Scene != null)
            {
                this.Frame = Scene.GetFrame(frameNumber);
                FrameNumber = frameNumber;
            }

            OnFrameChanged();
            RefreshDeferred();
        }

        public void OnDeviceChanged(int deviceIndex, Device device)
        {
        }

        /// <summary>
        /// With CenterSelected on, centers on the union of the streamable's entity boxes in the
        /// current frame. If none are found, FindCenter yields (0, 0) and the view jumps to the
        /// world origin.
        /// </summary>
        public void OnSelectStreamable(Streamable streamable)
        {
            this.selectedStreamable = streamable;

            if (CenterSelected.Value)
                FindCenter(streamable, out CenterX, out CenterY);

            RefreshDeferred();
        }

        public void ClientInfoUpdated()
        {
        }

        /// <summary>
        /// Recenters only when CenterSelected is on and the selection did not come from a click in
        /// this view. It also makes the entity's streamable the selected one.
        /// </summary>
        public void OnSelectEntity(Entity entity)
        {
            if (!ChangingSelection && CenterSelected.Value)
            {
                FindCenter(entity, out CenterX, out CenterY);
                selectedStreamable = entity.CurrentState.Streamable;
                Refresh();
            }
        }

        /// <summary>
        /// Frame, active cullboxes and camera centering update on every call. Only the redraw goes
        /// through the throttler.
        /// </summary>
        public void OnNewFrame(int frameNumber)
        {
            if (Scene != null)
            {
                this.Frame = Scene.GetFrame(frameNumber);
                FrameNumber = frameNumber;
            }

            OnFrameChanged();

            if (throttler.MayUpdate())
                RefreshDeferred();
        }
        /// <summary>
        /// Types marked invisible start with their bit cleared. The menu is rebuilt so the new type
        /// gets an entry.
        /// </summary>
        public void OnNewEntityType(int entityTypeId, EntityType type)
        {
            if (type.Visible == false)
                EntityTypesToShow &= ~((uint)(1 << entityTypeId));

            RecreateContextMenu();
        }

        public void OnConnectionLost()
        {
        }

        public void Register(MainController controller, Scene scene)
        {
            this.Controller = controller;
            this.Scene = scene;
        }

        public void OnFilterChanged()
        {
            this.Refresh();
        }

        public void OnFrameRangeChanged(int firstFrame, int lastFrame)
        {
        }
    }
}
