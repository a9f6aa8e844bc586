/*
 * Draws a top-down 2D map of one frame of the streaming scene and lets the user pan, zoom, hover
 * and click on it. World X/Y are mapped to screen pixels through CenterX/CenterY, MapScale and the
 * control's half size, and OnPaint refreshes the size fields on every paint, so every conversion
 * uses the size from the last paint. A paint draws, in order, the background bitmap, map data
 * (IMAP) and cullbox fills, their outlines, entity boxes, hovered and selected items on top, box
 * searches, an overlay line, the camera frustum with streaming volumes, and the tooltip. Mouse
 * moves hit-test under the cursor to fill the tooltip and the hovered fields, which a short, still
 * left click turns into a selection through the controller. The controller drives the view through
 * the IViewController members, which set Frame and FrameNumber and queue repaints on the UI
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using StreamingVisualize.Controller;
using StreamingVisualize.Model;
using System.Linq;
using StreamingVisualize.View.Components;
using System.Threading;

namespace StreamingVisualize.View
{
    public partial class EntityView : UserControl, IViewController
    {
        // View data
        const int LINE_VOLUME_RADIUS = 5;

        /// <summary>
        /// Index of the frame being shown, set by SetToFrame and OnNewFrame; the state-change
        /// filters, priority colours, tooltip and request-score lookup all read frames by this
        /// number.
        /// </summary>
        int FrameNumber;
        /// <summary>
        /// True only while EntityView_MouseUp forwards a click to the controller, so that
        /// OnSelectEntity ignores the selection this view itself started and does not recenter on
        /// it.
        /// </summary>
        bool ChangingSelection;

        /// <summary>
        /// Background map option chosen in the Map menu or at load; when it or its bitmap is null,
        /// DrawBackgroundMap draws nothing.
        /// </summary>
        BackgroundMap.MapOption BackgroundBitmap;

        // Context menu

        ViewContextMenu viewContextMenu = new ViewContextMenu();
        /// <summary>
        /// Built anew by PopulateContextMenu on every menu rebuild; the CenterAroundCamera setter
        /// writes its Checked state, so the setter needs the menu to exist, which holds once
        /// EntityView_Load has run.
        /// </summary>
        MenuItem CenterAroundCameraMenu;

        // Dragging
        int DraggingDist;
        /// <summary>
        /// Milliseconds since midnight at the last mouse press; EntityView_MouseUp treats a release
        /// within 300 ms as a click.
        /// </summary>
        double MouseDownTime;
        /// <summary>
        /// True between mouse down and mouse up; while set, EntityView_MouseMove pans the view by
        /// the pointer's movement.
        /// </summary>
        bool dragging;
        /// <summary>
        /// Pointer position at the previous drag step; each move pans by the delta from here and
        /// then stores the new position.
        /// </summary>
        int lastDragX;
        int lastDragY;

        /// <summary>
        /// World point that ConvertTo2D puts at the centre of the control.
        /// </summary>
        float CenterX;
        float CenterY;
        /// <summary>
        /// Half and full control sizes, cached at the start of OnPaint; ConvertTo2D and ConvertTo3D
        /// add or subtract the halves, and PerformCull clips against the full sizes.
        /// </summary>
        int ControlHalfWidth;
        int ControlHalfHeight;
        int FullWidth;
        int FullHeight;

        // Background image
        float BgMapX1 = -3500.0f;
        /// <summary>
        /// With BgMapX1, these give the world-space corners that the background bitmap is stretched
        /// across; DrawBackgroundMap projects both corners on each paint, so the image pans and
        /// zooms with the map.
        /// </summary>
        float BgMapY1 = -7000.0f;
        float BgMapX2 = 7300.0f;
        float BgMapY2 = 7500.0f;

        // Screen scale
        float MapScale = 1.0f;


        // Drawing settings

        uint EntityTypesToShow = 0xFFFFFFFF;

        /// <summary>
        /// Starts true, so the view follows the camera until the user drags or toggles Follow
        /// Camera.
        /// </summary>
        bool mCenterAroundCamera = true;
        bool CenterAroundCamera 
        {
            get
            {
                return mCenterAroundCamera;
            }
            // Keeps the Follow Camera menu tick in step with the flag, whether the change came
            // from the menu or from dragging.
            set
            {
                mCenterAroundCamera = value;
                CenterAroundCameraMenu.Checked = mCenterAroundCamera;
            }
        }

        /// <summary>
        /// Each toggle's Value is read while drawing and hit-testing; the context menu flips them
        /// and calls Refresh.
        /// </summary>
        ContextMenuHelper.ToggleBool ShowSelectedOnly = new ContextMenuHelper.ToggleBool(false);
        ContextMenuHelper.ToggleBool ShowVisibleOnly = new ContextMenuHelper.ToggleBool(false);
        ContextMenuHelper.ToggleBool ShowImaps = new ContextMenuHelper.ToggleBool(false);
        ContextMenuHelper.ToggleBool SolidImapBoxes = new ContextMenuHelper.ToggleBool(false);
        ContextMenuHelper.ToggleBool ShowImapPhysicalBoundsOnly = new ContextMenuHelper.ToggleBool(false);
        ContextMenuHelper.ToggleBool ShowCulledImapsOnly = new ContextMenuHelper.ToggleBool(false);
        ContextMenuHelper.ToggleBool ShowCullboxes = new ContextMenuHelper.ToggleBool(false);
        ContextMenuHelper.ToggleBool SolidCullboxBoxes = new ContextMenuHelper.ToggleBool(true);
        /// <summary>
        /// With either selection mode on, EntityView_MouseMove skips entity hit-testing, so clicks
        /// reach IMAPs or cullboxes; the cullbox mode also skips IMAP lookup.
        /// </summary>
        ContextMenuHelper.ToggleBool ImapSelectionMode = new ContextMenuHelper.ToggleBool(false);
        ContextMenuHelper.ToggleBool CullboxSelectionMode = new ContextMenuHelper.ToggleBool(false);

        /// <summary>
        /// NewColorScheme chooses between the status-and-visibility pens and the per-type pens in
        /// DrawEntity; PriorityColorScheme, when on, overrides the pen either scheme picked.
        /// </summary>
        ContextMenuHelper.ToggleBool NewColorScheme = new ContextMenuHelper.ToggleBool(true);
        ContextMenuHelper.ToggleBool PriorityColorScheme = new ContextMenuHelper.ToggleBool(false);

        ContextMenuHelper.ToggleBool CenterSelected = new ContextMenuHelper.ToggleBool(false);
        ContextMenuHelper.ToggleBool ShowBoundSphere = new ContextMenuHelper.ToggleBool(false);

        ContextMenuHelper.ToggleBool ShowRequestScore = new ContextMenuHelper.ToggleBool(false);

        /// <summary>
        /// ShowLodTypes is asked whether an entity's LOD type is enabled; for ShowFlagTypes, each
        /// key whose value is true is a flag mask that an entity's streamable must have set to be
        /// drawn.
        /// </summary>
        ContextMenuHelper.ToggleIntBoolDictionary ShowLodTypes = new ContextMenuHelper.ToggleIntBoolDictionary();
        ContextMenuHelper.ToggleIntBoolDictionary ShowFlagTypes = new ContextMenuHelper.ToggleIntBoolDictionary();

        /// <summary>
        /// Cullboxes at the stream camera position of the current frame, recomputed in
        /// OnFrameChanged; used by the culled-only IMAP filter and the IMAP tooltip.
        /// </summary>
        IList<Cullbox> activeCullboxes = new List<Cullbox>();

        /// <summary>
        /// Outline for the camera frustum, the stream camera direction line and all streaming
        /// volumes.
        /// </summary>
        Pen frustumPen = new Pen(Color.Yellow, 2);

        Pen streamingPen = new Pen(Color.Red);
        Pen selectedPen = new Pen(Color.Yellow, 2);
        Pen selectedStreamablePen = new Pen(Color.LightYellow, 3);
        Pen imapPen = new Pen(Color.Blue, 3);
        Pen CullboxPen = new Pen(Color.YellowGreen, 4);
        Pen SelectedCullboxPen = new Pen(Color.White, 4);
        /// <summary>
        /// LOD pens override the status pen in both colour schemes, so a low or missing LOD shows
        /// even on loaded entities.
        /// </summary>
        Pen lowLodPen = new Pen(Color.Red, 2);
        Pen missingLodPen = new Pen(Color.IndianRed, 4);

        /// <summary>
        /// Holds the hover text set in EntityView_MouseMove; OnPaint draws it last so it sits above
        /// everything else.
        /// </summary>
        SimpleTooltip tooltip = new SimpleTooltip();


        /// <summary>
        /// Streamable under the cursor, from the hovered entity or IMAP; reset on each mouse move
        /// and read by EntityView_MouseUp to decide what a click selects. Distinct from
        /// selectedStreamable.
        /// </summary>
        Streamable streamable = null;
        /// <summary>
        /// Streamable the controller reports as selected; its entities and map are drawn with the
        /// selected pen, forced visible when tiny, and drawn again on top.
        /// </summary>
        Streamable selectedStreamable = null;
        Cullbox selectedCullbox = null;
        /// <summary>
        /// Entity under the cursor from the last mouse move, passed to the controller on a click.
        /// </summary>
        Entity entity = null;

        // The last hoverd over things
        Entity lastHoveredEntity = null;
        /// <summary>
        /// Hover results from the last mouse move; OnPaint draws the hovered IMAP and cullbox
        /// outlines again after the entities so they are not hidden.
        /// </summary>
        MapData lastHoveredMapData = null;
        Cullbox lastHoveredCullbox = null;

        /// <summary>
        /// OnNewFrame only queues a repaint when this throttler allows it, so a fast stream of
        /// frames does not repaint on every frame.
        /// </summary>
        UpdateThrottler throttler = new UpdateThrottler(500);

        /// <summary>
        /// Indexed directly by status in the IsToBeDrawn overloads, so every status value needs a
        /// key here; the Status menu is built from these entries, and unregistered items start
        /// hidden.
        /// </summary>
        Dictionary<Streamable.Status, bool> visibleStatus = new Dictionary<Streamable.Status, bool>
        {
            {Streamable.Status.NOTLOADED, true},
            {Streamable.Status.LOADREQUESTED, true},
            {Streamable.Status.LOADING, true},
            {Streamable.Status.LOADED, true},
            {Streamable.Status.UNREGISTERED, false}
        };

        // What LOD states to show
        Dictionary<Entity.NewState.LodStates, bool> visibleLodStates = new Dictionary<Entity.NewState.LodStates, bool>
        {
            {Entity.NewState.LodStates.LOD_OK, true},
            {Entity.NewState.LodStates.LOD_LOW, true},
            {Entity.NewState.LodStates.LOD_MISSING, true},
        };

        /// <summary>
        /// Fill colour per status for the solid IMAP pass in DrawImap.
        /// </summary>
        private Dictionary<Streamable.Status, Brush> ImapBrushes = new Dictionary<Streamable.Status, Brush>
        {
            { Streamable.Status.NOTLOADED, new SolidBrush(Color.DarkRed) },
            { Streamable.Status.LOADREQUESTED, new SolidBrush(Color.DarkMagenta) },
            { Streamable.Status.LOADING, new SolidBrush(Color.DarkCyan) },
            { Streamable.Status.LOADED, new SolidBrush(Color.DarkGreen) },
            { Streamable.Status.UNREGISTERED, new SolidBrush(Color.DarkGray) },
        };

        Brush CullboxBrush = new SolidBrush(Color.DarkMagenta);

        /// <summary>
        /// Pens for the new colour scheme, chosen by an entity's loaded state and whether it is
        /// visible in the current frame.
        /// </summary>
        Dictionary<Streamable.Status, Pen> NewPensVisible = new Dictionary<Streamable.Status, Pen>
        {
            { Streamable.Status.NOTLOADED, new Pen(Color.Red, 2) },
            { Streamable.Status.LOADREQUESTED, new Pen(Color.Cyan, 2) },
            { Streamable.Status.LOADING, new Pen(Color.Turquoise, 2) },
            { Streamable.Status.LOADED, new Pen(Color.Green, 1) },
            { Streamable.Status.UNREGISTERED, new Pen(Color.DarkGray, 1) }
        };
        /// <summary>
        /// Pens for entities that are not visible; these entities are only reached when
        /// ShowVisibleOnly is off, and IsToBeDrawn already drops not-loaded invisible ones under
        /// this scheme.
        /// </summary>
        Dictionary<Streamable.Status, Pen> NewPensInvisible = new Dictionary<Streamable.Status, Pen>
        {
            { Streamable.Status.NOTLOADED, new Pen(Color.Black, 0) },
            { Streamable.Status.LOADREQUESTED, new Pen(Color.Yellow, 2) },
            { Streamable.Status.LOADING, new Pen(Color.LightGoldenrodYellow, 2) },
            { Streamable.Status.LOADED, new Pen(Color.Orange, 1) },
            { Streamable.Status.UNREGISTERED, new Pen(Color.DarkGray, 1) }
        };

        /// <summary>
        /// Indexed by the integer part of a needed-list score in DrawEntity, so scores have to lie
        /// from 0 through 9.
        /// </summary>
        List<Pen> ScorePens = new List<Pen>
        {
            new Pen(Color.Blue, 1),   // 0
            new Pen(Color.Orange, 1), // 1
            new Pen(Color.Yellow, 1), // 2
            new Pen(Color.MediumPurple, 1), // 3
            new Pen(Color.Purple, 1), // 4
            new Pen(Color.Cyan, 1), // 5
            new Pen(Color.Green, 2), // 6
            new Pen(Color.Blue, 1), // 7
            new Pen(Color.Red, 2), // 8
            new Pen(Color.Blue, 1), // 9            
        };

        /// <summary>
        /// Priority-scheme pens for entities that are fully loaded or not loaded at all; only
        /// entities in between use a score pen.
        /// </summary>
        Pen ScoreLoaded = new Pen(Color.DarkOrchid);
        Pen ScoreUnloaded = new Pen(Color.DarkBlue);

        /// <summary>
        /// Thick outline for box searches, drawn under the scene lock in OnPaint.
        /// </summary>
        Pen SearchPen = new Pen(Color.DarkRed, 5);

        /// <summary>
        /// Brush for the frame and centre text drawn at the top left.
        /// </summary>
        Brush OverlayBrush = new SolidBrush(Color.White);

        // Entities that are selected this frame
        List<Entity> TempSelectedEntities = new List<Entity>();


        // Constructor

        public EntityView()
        {
            // Builds the control and hooks the load, paint, key and mouse handlers that drive the
            // rest of this class.
            InitializeComponent();
            // Dashed outlines tell cullboxes apart from IMAP and entity boxes, which use solid
            // pens.
            CullboxPen.DashStyle = DashStyle.Dash;
            SelectedCullboxPen.DashStyle = DashStyle.Dash;
        }

        // Coordinate conversion

        bool ConvertTo2DAndCull(Vector boxMin, Vector boxMax,
                                    out int x1, out int y1, out int x2, out int y2,
                                    bool forceSmallObjects)
        {
            // Because ConvertTo2D flips Y, BoxMin lands at the bottom-left and BoxMax at the
            // top-right on screen, so for a normal box y1 is greater than y2; callers draw with
            // (x1, y2) as the top-left corner.
            ConvertTo2D(boxMin, out x1, out y1);
            ConvertTo2D(boxMax, out x2, out y2);

            return PerformCull(ref x1, ref y1, ref x2, ref y2, forceSmallObjects);
        }

        /// <summary>
        /// Rejects a box lying wholly off one side of the control, then handles boxes less than two
        /// pixels wide or high: dropped unless forceSmallObjects, in which case they grow one pixel
        /// each way. Example: x1 = 10, x2 = 11 fails x1 &lt; x2 - 1 and becomes 9..12. Y is tested
        /// as y2 against y1 because screen Y is flipped. A box crossing an edge is kept, and
        /// drawing clips it.
        /// </summary>
        bool PerformCull(ref int x1, ref int y1, ref int x2, ref int y2, bool forceSmallObjects)
        {

            // Cull rect
            if (x1 < 0 && x2 < 0) return false;
            if (y1 < 0 && y2 < 0) return false;
            if (x1 >= FullWidth && x2 >= FullWidth) return false;
            if (y1 >= FullHeight && y2 >= FullHeight) return false;

            if (x1 >= (x2 - 1) || y2 >= (y1 - 1))
            {
                if (forceSmallObjects)
                {
                    if (x1 >= (x2 - 1))
                    {
                        x1 = x1 - 1;
                        x2 = x2 + 1;
                    }
                    if (y2 >= (y1 - 1))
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
        /// Same projection and cull for boxes stored as Vector16.
        /// </summary>
        bool ConvertTo2DAndCull(Vector16 boxMin, Vector16 boxMax,
                                    out int x1, out int y1, out int x2, out int y2,
                                    bool forceSmallObjects)
        {
            ConvertTo2D(boxMin, out x1, out y1);
            ConvertTo2D(boxMax, out x2, out y2);

            return PerformCull(ref x1, ref y1, ref x2, ref y2, forceSmallObjects);
        }


        /// <summary>
        /// Drops Z; the map is a plan view of X and Y only.
        /// </summary>
        void ConvertTo2D(Vector pos3d, out int x, out int y)
        {
            ConvertTo2D(pos3d.X, pos3d.Y, out x, out y);
        }

        void ConvertTo2D(Vector16 pos3d, out int x, out int y)
        {
            ConvertTo2D(pos3d.X, pos3d.Y, out x, out y);
        }

        /// <summary>
        /// World to screen: offset from the view centre, scale, flip Y, truncate to int, then add
        /// the half size. Example: CenterX = 100, MapScale = 2, ControlHalfWidth = 400, xPos = 150
        /// gives 50 * 2 + 400 = 500; CenterY = 0, yPos = 10, ControlHalfHeight = 300 gives -20 +
        /// 300 = 280.
        /// </summary>
        void ConvertTo2D(float xPos, float yPos, out int x, out int y)
        {
            xPos -= CenterX;
            yPos -= CenterY;
            xPos *= MapScale;
            yPos *= -MapScale;

            x = (int)xPos + ControlHalfWidth;
            y = (int)yPos + ControlHalfHeight;
        }

        /// <summary>
        /// Inverse of ConvertTo2D. Since the forward conversion truncates to whole pixels, a round
        /// trip can differ by up to about 1 / MapScale world units.
        /// </summary>
        void ConvertTo3D(int x2d, int y2d, out float x3d, out float y3d)
        {
            x2d -= ControlHalfWidth;
            y2d -= ControlHalfHeight;
            float fx = x2d;
            float fy = y2d;

            fx /= MapScale;
            fy /= -MapScale;

            fx += CenterX;
            fy += CenterY;

            x3d = fx;
            y3d = fy;
        }

        /// <summary>
        /// Forced through the small-object path so that even a tiny search box stays visible at low
        /// zoom.
        /// </summary>
        void DrawBoxSearch(Graphics g, BoxSearch search)
        {
            int x1, y1, x2, y2;
            if (!ConvertTo2DAndCull(search.Aabb.BoxMin, search.Aabb.BoxMax, out x1, out y1, out x2, out y2, 
                                    true))
                return;

            g.DrawRectangle(SearchPen, x1, y2, x2 - x1, y1 - y2);
        }

        // Drawing of objects

        void DrawEntity(Graphics g, Entity entity)
        {
            // Entities with no current state have no box or status to draw.
            if (entity.CurrentState == null)
                return;

            int x1, y1, x2, y2;

            // Entities of the selected streamable are forced visible when they shrink below two
            // pixels, so a selection never vanishes when zoomed out.
            if (!ConvertTo2DAndCull(entity.PositionHistory.CurrentState.BoxMin, entity.PositionHistory.CurrentState.BoxMax,
                                    out x1, out y1, out x2, out y2, entity.Streamable == selectedStreamable))
                return;

            // Only read by the old colour scheme, for the per-type loaded and unloaded pens.
            EntityType type = Scene.GetEntityType(entity.CurrentState.EntityType);

            Entity.NewState.LodStates lodState = entity.CurrentState.LodState;

            Pen pen;

            // Pen precedence, lowest to highest: status and visibility, then LOD state, then
            // selected streamable, then hover; the priority scheme below can still replace the
            // result.
            if (NewColorScheme.Value)
            {
                Streamable.Status status = entity.CurrentState.LoadedState;
                bool visible = entity.NewHistory.CurrentState.IsVisible(Scene);

                if (visible)
                    pen = NewPensVisible[status];
                else
                    pen = NewPensInvisible[status];

                if (lodState == Entity.NewState.LodStates.LOD_LOW)
                    pen = lowLodPen;
                else if (lodState == Entity.NewState.LodStates.LOD_MISSING)
                    pen = missingLodPen;

                if (entity.Streamable == selectedStreamable)
                {
                    pen = selectedStreamablePen;
                    // Recorded so OnPaint can draw this entity a second time after all others,
                    // putting the selection on top.
                    TempSelectedEntities.Add(entity);
                }
                if (entity == lastHoveredEntity)
                    pen = selectedPen;
            }
            else
            {
                // Old scheme: the type's loaded or unloaded pen, with loading and load-requested
                // entities shown in the streaming pen.
                pen = (entity.CurrentState.LoadedState == Streamable.Status.LOADED) ? type.LoadedPen : type.UnloadedPen;

                if ((entity.CurrentState.LoadedState == Streamable.Status.LOADING) || (entity.CurrentState.LoadedState == Streamable.Status.LOADREQUESTED))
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

            // Loaded and not-loaded entities get fixed pens; anything in between takes the pen for
            // its score in this frame's needed list, and keeps the pen chosen above when it is not
            // in that list. The list is scanned once per such entity.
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
                    NeededList neededList = Scene.GetFrame(FrameNumber).NeededList;
                    foreach (var neededEntry in neededList.List)
                    {
                        if (neededEntry.entity == entity)
                        {
                            // Truncates the score, so 6.8 selects ScorePens[6].
                            int score = (int)neededEntry.score;
                            pen = ScorePens[score];
                            break;
                        }
                    }
                }
            }

            // Top-left is (x1, y2) because y2 is the screen-top edge after the Y flip.
            g.DrawRectangle(pen, x1, y2, x2 - x1, y1 - y2);

            // Bounding box sphere
            if (ShowBoundSphere.Value)
            {
                // The screen radius is found by projecting a point one sphere radius along X from
                // the centre; for example, radius 50 at MapScale 0.5 gives 25 pixels.
                Vector16 center = entity.PositionHistory.CurrentState.SphereCenter;
                int bsX, bsY;
                int bsX2, bsY2;

                ConvertTo2D(center, out bsX, out bsY);
                ConvertTo2D(center.X + entity.PositionHistory.CurrentState.SphereRadius, center.Y, out bsX2, out bsY2);
                float radius = bsX2 - bsX;

                g.DrawEllipse(pen, bsX - radius, bsY - radius, radius + radius, radius + radius);
            }

            // Lodding
            if (lodState != Entity.NewState.LodStates.LOD_OK)
            {
                // Crosses the box with both diagonals whenever the LOD state is low or missing.
                g.DrawLine(pen, x1, y1, x2, y2);
                g.DrawLine(pen, x2, y1, x1, y2);
            }
        }

        /// <summary>
        /// Rotates camDir * farClip by +fov and by -fov in world space and joins the camera to both
        /// tips, so the triangle spans 2 * fov radians. Example: camDir (1, 0), farClip 100, fov
        /// 0.5 gives tips near (87.8, 47.9) and (87.8, -47.9) from the camera. A separate 100-unit
        /// line shows the stream camera direction.
        /// </summary>
        void DrawFrustum(Graphics g, Pen pen, Vector camPos, Vector camDir, Vector streamCamPos, Vector streamCamDir, float fov, float farClip)
        {
            int x, y;

            float sin = (float)Math.Sin(fov);
            float cos = (float)Math.Cos(fov);
            float nsin = (float)Math.Sin(-fov);
            float ncos = (float)Math.Cos(-fov);

            ConvertTo2D(camPos, out x, out y);

            float ex = camDir.X * farClip;
            float ey = camDir.Y * farClip;

            float ex2 = ex * cos - ey * sin;
            float ey2 = ex * sin + ey * cos;
            float ex3 = ex * ncos - ey * nsin;
            float ey3 = ex * nsin + ey * ncos;

            int x2,y2;
            ConvertTo2D(ex2 + camPos.X, ey2 + camPos.Y, out x2, out y2);
            int x3, y3;
            ConvertTo2D(ex3 + camPos.X, ey3 + camPos.Y, out x3, out y3);

            g.DrawLine(pen, x, y, x2, y2);
            g.DrawLine(pen, x, y, x3, y3);
            g.DrawLine(pen, x2, y2, x3, y3);

            int streamCamX, streamCamY;
            float camDirToX = streamCamPos.X + streamCamDir.X * 100.0f;
            float camDirToY = streamCamPos.Y + streamCamDir.Y * 100.0f;
            int camDirEndX, camDirEndY;

            ConvertTo2D(streamCamPos, out streamCamX, out streamCamY);
            ConvertTo2D(camDirToX, camDirToY, out camDirEndX, out camDirEndY);
            g.DrawLine(pen, streamCamX, streamCamY, camDirEndX, camDirEndY);
        }

        /// <summary>
        /// Uses the frame's horizontal FOV as the half-angle passed to the general overload.
        /// </summary>
        void DrawFrustum(Graphics g, Frame frame)
        {
            DrawFrustum(g, frustumPen, frame.CamPos, frame.CamDir, frame.StreamCamPos, frame.StreamCamDir, frame.FovH, frame.FarClip);
        }

        /// <summary>
        /// Draws one streaming volume by its type; types other than sphere, frustum and line draw
        /// nothing.
        /// </summary>
        void DrawStreamingVolume(Graphics g, StreamingVolume volume)
        {
            float xPos = volume.StreamVolPos.X;
            float yPos = volume.StreamVolPos.Y;
            int centerX, centerY;
            ConvertTo2D(xPos, yPos, out centerX, out centerY);

            switch (volume.Type)
            {
                case StreamingVolume.VolumeType.SPHERE:
                    {
                        // Corner one radius below and left of the centre in world space; after
                        // projection, twice its screen offset from the centre gives the ellipse
                        // width.
                        float halfDiagX = xPos - volume.Radius;
                        float halfDiagY = yPos - volume.Radius;

                        int halfDX, halfDY;
                        ConvertTo2D(halfDiagX, halfDiagY, out halfDX, out halfDY);

                        int dX = (centerX - halfDX) * 2;
                        int dY = (centerY - halfDY) * 2;
                        g.DrawEllipse(frustumPen, halfDX, halfDY, dX, dY);

                        break;
                    }

                case StreamingVolume.VolumeType.FRUSTUM:
                    {
                        // Frustum volumes use a fixed half-angle of 1.0 radian and a far distance
                        // of 500, not the frame camera's values.
                        DrawFrustum(g, frustumPen, volume.StreamVolPos, volume.StreamVolDir, volume.StreamVolPos, volume.StreamVolDir, 1.0f, 500.0f);
                        break;
                    }

                // A line volume is 100 world units along its direction, with a small circle of
                // LINE_VOLUME_RADIUS pixels at each end.
                case StreamingVolume.VolumeType.LINE:
                    {
                        int p2X, p2Y;
                        ConvertTo2D(xPos + volume.StreamVolDir.X * 100.0f, 
                                    yPos + volume.StreamVolDir.Y * 100.0f, out p2X, out p2Y);

                        g.DrawLine(frustumPen, centerX, centerY, p2X, p2Y);
                        g.DrawEllipse(frustumPen, centerX - LINE_VOLUME_RADIUS, centerY - LINE_VOLUME_RADIUS, LINE_VOLUME_RADIUS * 2, LINE_VOLUME_RADIUS * 2);
                        g.DrawEllipse(frustumPen, p2X - LINE_VOLUME_RADIUS, p2Y - LINE_VOLUME_RADIUS, LINE_VOLUME_RADIUS * 2, LINE_VOLUME_RADIUS * 2);
                    }
                    break;
            }
        }

        /// <summary>
        /// Frames without streaming volume data skip this step.
        /// </summary>
        void DrawStreamingVolumes(Graphics g, Frame frame)
        {
            if (frame.StreamingVolumes == null)
                return;

            foreach (StreamingVolume volume in frame.StreamingVolumes)
            {
                DrawStreamingVolume(g, volume);
            }
        }

        // Change view settings

        void GoToCamera(bool refresh)
        {
            // Does nothing without a frame; OnFrameChanged passes false so that the caller can
            // queue its own refresh.
            if (Frame != null)
            {
                CenterX = Frame.CamPos.X;
                CenterY = Frame.CamPos.Y;

                if (refresh)
                    Refresh();
            }
        }

        /// <summary>
        /// Cullboxes are looked up at the stream camera position, not at the view camera.
        /// </summary>
        public void OnFrameChanged()
        {
            if (Frame != null)
                activeCullboxes = Scene.GetCullboxesAt(Frame.StreamCamPos);

            if (CenterAroundCamera)
            {
                GoToCamera(false);
            }
        }

        // Select objects
        bool IsHit(Entity entity, int x, int y)
        {
            // Screen-space point test against the projected box; the Y comparisons are reversed
            // because y1 is the bottom edge after the flip.
            if (entity.CurrentState == null)
                return false;

            int x1, y1, x2, y2;
            ConvertTo2D(entity.PositionHistory.CurrentState.BoxMin, out x1, out y1);
            ConvertTo2D(entity.PositionHistory.CurrentState.BoxMax, out x2, out y2);

            if ((x1 == y1) && (x2 == y2))
                return false;

            return (x >= x1 && x <= x2 && y <= y1 && y >= y2);
        }

        bool IsHit(Cullbox cullbox, int x, int y)
        {
            int x1, y1, x2, y2;
            ConvertTo2D(cullbox.Extents.BoxMin, out x1, out y1);
            ConvertTo2D(cullbox.Extents.BoxMax, out x2, out y2);

            if ((x1 == y1) && (x2 == y2))
                return false;

            return (x >= x1 && x <= x2 && y <= y1 && y >= y2);
        }

        bool IsHit(BoxSearch search, int x, int y)
        {
            int x1, y1, x2, y2;
            ConvertTo2D(search.Aabb.BoxMin, out x1, out y1);
            ConvertTo2D(search.Aabb.BoxMax, out x2, out y2);

            if ((x1 == y1) && (x2 == y2))
                return false;

            return (x >= x1 && x <= x2 && y <= y1 && y >= y2);
        }

        bool IsHit(MapData mapData, int x, int y)
        {
            int x1, y1, x2, y2;
            ConvertTo2D(mapData.StreamingBox.BoxMin, out x1, out y1);
            ConvertTo2D(mapData.StreamingBox.BoxMax,  out x2, out y2);

            if ((x1 == y1) && (x2 == y2))
                return false;

            return (x >= x1 && x <= x2 && y <= y1 && y >= y2);
        }

        /// <summary>
        /// A map passes when it is not filtered out, when it changed status exactly at this frame
        /// if state-changes-only is on, when an active cullbox culls it if culled-only is on, and
        /// when its current status is enabled in visibleStatus.
        /// </summary>
        bool IsToBeDrawn(MapData mapData)
        {
            Streamable streamable = Scene.GetStreamable(mapData.strIndex);

            if (Scene.Filter.IsActive() && streamable.Filtered)
                return false;

            if (showStateChangesOnly)
            {
                Streamable.State state = streamable.History.CurrentState;

                // A state recorded at frame 0 is not treated as a change.
                if (state.Frame == 0)
                    return false;

                // The current state must have been recorded at the shown frame, and its status
                // must differ from the state at the frame before.
                if (state.Frame != FrameNumber)
                    return false;

                Streamable.State prevState = streamable.History.GetStateAt(FrameNumber - 1);
                if (prevState.Status == state.Status)
                    return false;
            }

            if (ShowCulledImapsOnly.Value)
            {
                bool foundCullbox = false;
                foreach (var cullbox in activeCullboxes)
                {
                    if (cullbox.Culls(streamable))
                    {
                        foundCullbox = true;
                        break;
                    }
                }

                if (!foundCullbox)
                    return false;
            }

            return visibleStatus[streamable.GetCurrentStatus()];
        }

        /// <summary>
        /// Cullboxes are only hidden by an active name filter.
        /// </summary>
        bool IsToBeDrawn(Cullbox cullbox)
        {
            if (Scene.Filter.IsActive() && Scene.Filter.IsNameFilteredOut(cullbox.Name))
                return false;

            return true;
        }

        /// <summary>
        /// Filters run from cheapest to most specific; an entity without a streamable skips the
        /// streamable, state-change and status filters and is drawn if it passes the first four.
        /// </summary>
        bool IsToBeDrawn(Entity entity)
        {
            // One bit per entity type id in EntityTypesToShow; C# masks an int shift count to five
            // bits, so ids 32 and up reuse the bits of ids 0 to 31.
            if ((EntityTypesToShow & (1 << entity.CurrentState.EntityType)) == 0)
                return false;

            if (ShowSelectedOnly.Value && entity.Streamable != selectedStreamable)
                return false;

            if (ShowVisibleOnly.Value && !entity.NewHistory.CurrentState.IsVisible(Scene))
                return false;

            // Under the new scheme, not-loaded entities that are also not visible are left out
            // entirely.
            if (NewColorScheme.Value && entity.Streamable != null && entity.Streamable.GetCurrentStatus() == Streamable.Status.NOTLOADED
                && !entity.NewHistory.CurrentState.IsVisible(Scene))
                return false;

            if (entity.Streamable == null)
                return true;

            if (entity.Streamable != null)
            {
                if (entity.Streamable.Filtered)
                    return false;

                if (!ShowLodTypes.IsSet(entity.CurrentState.LodType))
                    return false;

                int flags = entity.Streamable.History.CurrentState.Flags;
                // Every enabled flag mask must be present in the streamable's current flags; any
                // missing one hides the entity.
                foreach (int flagType in ShowFlagTypes.Value.Keys)
                {
                    if (ShowFlagTypes.Value[flagType] && (flags & flagType) == 0)
                        return false;
                }
            }

            if (showStateChangesOnly)
            {
                Entity.NewState state = entity.NewHistory.CurrentState;

                if (state.Frame == 0)
                    return false;

                if (state.Frame != FrameNumber)
                    return false;

                Entity.NewState prevState = entity.NewHistory.GetStateAt(FrameNumber - 1);
                if (prevState.LoadedState == state.LoadedState)
                    return false;
            }

            // Both the streamable's status and the entity's LOD state must be switched on in their
            // menus.
            return visibleStatus[entity.Streamable.GetCurrentStatus()] && visibleLodStates[entity.CurrentState.LodState];
        }

        

        #region GUI event handlers

        /// <summary>
        /// Any exception thrown while painting is caught and dropped, so the rest of that paint is
        /// skipped and whatever was already drawn stays on screen.
        /// </summary>
        void EntityView_Paint(object sender, PaintEventArgs e)
        {
            try {
                OnPaint(sender, e);
            } catch (Exception) {}
        }

        /// <summary>
        /// In the solid pass the box is only filled when SolidImapBoxes is on. In the outline pass
        /// the hovered streamable gets selectedPen and the selected one selectedStreamablePen, and
        /// when streaming bounds are shown the physics box is drawn inside them without culling.
        /// </summary>
        void DrawImap(Graphics g, MapData mapData, bool solid)
        {
            if (solid && !SolidImapBoxes.Value)
                return;

            int x1, y1, x2, y2;
            Streamable streamable = Scene.GetStreamable(mapData.strIndex);

            if (ShowImapPhysicalBoundsOnly.Value)
            {
                if (!ConvertTo2DAndCull(mapData.PhysicsBox.BoxMin, mapData.PhysicsBox.BoxMax, out x1, out y1, out x2, out y2, streamable == selectedStreamable))
                    return;
            }
            else
            {
                if (!ConvertTo2DAndCull(mapData.StreamingBox.BoxMin, mapData.StreamingBox.BoxMax, out x1, out y1, out x2, out y2, streamable == selectedStreamable))
                    return;
            }

            if (solid)
            {
                Brush brush = ImapBrushes[streamable.GetCurrentStatus()];
                g.FillRectangle(brush, x1, y2, x2 - x1, y1 - y2);
            }
            else
            {

                Pen pen = (streamable == this.streamable) ? selectedPen : imapPen;
                if (streamable == selectedStreamable)
                    pen = selectedStreamablePen;
                g.DrawRectangle(pen, x1, y2, x2 - x1, y1 - y2);

                if (!ShowImapPhysicalBoundsOnly.Value)
                {
                    ConvertTo2D(mapData.PhysicsBox.BoxMin, out x1, out y1);
                    ConvertTo2D(mapData.PhysicsBox.BoxMax, out x2, out y2);
                    g.DrawRectangle(pen, x1, y2, x2 - x1, y1 - y2);
                }
            }
        }

        /// <summary>
        /// Same pattern as DrawImap: the fill only when SolidCullboxBoxes is on, otherwise a dashed
        /// outline that is highlighted while hovered.
        /// </summary>
        void DrawCullbox(Graphics g, Cullbox cullbox, bool solid)
        {
            if (solid && !SolidCullboxBoxes.Value)
                return;

            int x1, y1, x2, y2;

            if (!ConvertTo2DAndCull(cullbox.Extents.BoxMin, cullbox.Extents.BoxMax, out x1, out y1, out x2, out y2, cullbox == selectedCullbox))
                return;

            if (solid)
            {
                g.FillRectangle(CullboxBrush, x1, y2, x2 - x1, y1 - y2);
            }
            else
            {
                Pen pen = (cullbox == lastHoveredCullbox) ? SelectedCullboxPen : CullboxPen;
                g.DrawRectangle(pen, x1, y2, x2 - x1, y1 - y2);
            }
        }

        void DrawAllImaps(Graphics g, bool solid)
        {
            MapData[] mapDataArray;
            Dictionary<int, MapData> mapDatas = Scene.MapDatas;
            MapData selectedMapdata = null;
            // Snapshots the values and the selected map under the lock so drawing runs without
            // holding it and the dictionary may change meanwhile. An empty dictionary draws
            // nothing, not even the selection.
            lock (mapDatas)
            {
                if (mapDatas.Count == 0)
                    return;

                mapDataArray = new MapData[mapDatas.Count];
                mapDatas.Values.CopyTo(mapDataArray, 0);
                // Map data is keyed by the streamable's strIndex.
                if (selectedStreamable != null)
                    mapDatas.TryGetValue(selectedStreamable.StrIndex, out selectedMapdata);
            }
            // Filters run outside the lock on the snapshot taken above.
            foreach (MapData mapData in mapDataArray)
            {
                if (IsToBeDrawn(mapData))
                    DrawImap(g, mapData, solid);
            }

            // The selected map is drawn again last so it sits above overlapping maps.
            if (selectedMapdata != null)
            {
                // Drawn without IsToBeDrawn, so the selected map shows even when the filters hide
                // it.
                DrawImap(g, selectedMapdata, solid);
            }
        }

        /// <summary>
        /// Cullboxes are iterated without a snapshot; the selected one is drawn again last,
        /// whatever the name filter says.
        /// </summary>
        void DrawAllCullboxes(Graphics g, bool solid)
        {
            foreach (Cullbox cullbox in Scene.Cullboxes)
            {
                if (IsToBeDrawn(cullbox))
                    DrawCullbox(g, cullbox, solid);
            }

            if (selectedCullbox != null)
            {
                DrawCullbox(g, selectedCullbox, solid);
            }
        }

        /// <summary>
        /// Uses the camera of the shown frame number, not of Scene.CurrentFrame.
        /// </summary>
        private float ComputeDistToCamera(Vector position)
        {
            Vector camPos = Scene.GetFrame(FrameNumber).CamPos;

            return camPos.Dist(position);
        }

        /// <summary>
        /// Centre of the bounding rectangle of all current-frame entities of the streamable.
        /// Example: boxes spanning X 0..10 and 20..30 give X = 15. With no current frame or no
        /// matching entity it returns (0, 0).
        /// </summary>
        private void FindCenter(Streamable streamable, out float X, out float Y)
        {
            float minX = float.MaxValue;
            float minY = float.MaxValue;
            float maxX = float.MinValue;
            float maxY = float.MinValue;

            if (Scene.CurrentFrame != null)
            {
                foreach (Entity entity in Scene.CurrentFrame.Entities)
                {
                    if (entity.Streamable == streamable)
                    {
                        Entity.PositionState position = entity.PositionHistory.CurrentState;

                        minX = Math.Min(minX, position.BoxMin.X);
                        minY = Math.Min(minY, position.BoxMin.Y);

                        maxX = Math.Max(maxX, position.BoxMax.X);
                        maxY = Math.Max(maxY, position.BoxMax.Y);
                    }
                }
            }

            if (minX == float.MaxValue)
            {
                X = 0.0f;
                Y = 0.0f;
                return;
            }
            X = (minX + maxX) * 0.5f;
            Y = (minY + maxY) * 0.5f;
        }

        /// <summary>
        /// Centre of the entity's current box in X and Y.
        /// </summary>
        private void FindCenter(Entity entity, out float X, out float Y)
        {
            Entity.PositionState position = entity.PositionHistory.CurrentState;

            X = (position.BoxMin.X + position.BoxMax.X) * 0.5f;
            Y = (position.BoxMin.Y + position.BoxMax.Y) * 0.5f;
        }

        /// <summary>
        /// Projects both background corners; since Y is flipped, y2 is the image's top edge and y1
        /// - y2 its height in pixels.
        /// </summary>
        private void DrawBackgroundMap(Graphics g, BackgroundMap.MapOption backgroundBitmap)
        {
            if (backgroundBitmap != null && backgroundBitmap.Bitmap != null)
            {
                int x1, y1;
                ConvertTo2D(BgMapX1, BgMapY1, out x1, out y1);

                int x2, y2;
                ConvertTo2D(BgMapX2, BgMapY2, out x2, out y2);

                g.DrawImage(backgroundBitmap.Bitmap, (float)x1, (float)y2, (float)(x2 - x1), (float)(y1 - y2));
            }
        }

        /// <summary>
        /// Needs a current frame, or the whole paint is skipped. All fills come before any outline,
        /// so outlines are not covered by later fills; hover and selection are redrawn after the
        /// entities so they end up on top.
        /// </summary>
        void OnPaint(object sender, PaintEventArgs e)
        {
            if (Scene.CurrentFrame != null)
            {
                // Get control size
                ControlHalfWidth = Width / 2;
                ControlHalfHeight = Height / 2;
                FullWidth = Width;
                FullHeight = Height;

                Graphics g = e.Graphics;

                DrawBackgroundMap(g, BackgroundBitmap);

                if (ShowImaps.Value)
                    DrawAllImaps(g, true);
                if (ShowCullboxes.Value)
                    DrawAllCullboxes(g, true);
                if (ShowImaps.Value)
                    DrawAllImaps(g, false);
                if (ShowCullboxes.Value)
                    DrawAllCullboxes(g, false);

                // Draw entities
                int numEntities = Scene.CurrentFrame.Entities.Count;
                // Cleared before the entity pass, which refills it through DrawEntity.
                TempSelectedEntities.Clear();
                for (int i = 0; i < numEntities; i++)
                {
                    Entity entity = Scene.CurrentFrame.Entities[i];
                    if (IsToBeDrawn(entity))
                        DrawEntity(g, entity);
                }

                // Draw lastHovered objects manually
                if (ShowImaps.Value)
                {
                    if (lastHoveredMapData != null)
                        DrawImap(g, lastHoveredMapData, false);
                }

                if (ShowCullboxes.Value)
                {
                    if (lastHoveredCullbox != null)
                        DrawCullbox(g, lastHoveredCullbox, false);
                }

                // Draw overlays for selected
                List<Entity> selectedEntities = new List<Entity>(TempSelectedEntities);
                // Iterates a copy because each DrawEntity call here adds the entity to
                // TempSelectedEntities again, and changing the list being enumerated would throw.
                foreach (Entity entity in selectedEntities)
                {
                    DrawEntity(g, entity);
                }

                // Monitor.Enter with a ref flag lets the finally block release the lock only when
                // it was really taken. Box searches come from Scene.CurrentFrameNumber.
                bool aquired = false;
                object lockObj = Scene.LockObj;
                try
                {
                    Monitor.Enter(lockObj, ref aquired);

                    // Search boxes
                    foreach (BoxSearch search in Scene.GetFrame(Scene.CurrentFrameNumber).BoxSearches)
                    {
                        DrawBoxSearch(g, search);
                    }
                }
                finally
                {
                    if (aquired)
                        Monitor.Exit(lockObj);
                }

                // Paint overlay
                String overlayStr = String.Format("{0}/{1} {2:F1}, {3:F1}", FrameNumber, Scene.FrameCount, CenterX, CenterY);
                // Shows frame number, frame count and the world centre of the view.
                g.DrawString(overlayStr, Font, OverlayBrush, 10.0f, 10.0f);

                // Draw frustum
                if (Frame != null)
                {
                    DrawFrustum(g, Frame);
                    DrawStreamingVolumes(g, Frame);
                }

                // Paint tooltip
                tooltip.Draw(g, Control.DefaultFont, Width, Height);
            }

        }

        /// <summary>
        /// Claims the arrow keys, which the control would otherwise use for focus moves, so that
        /// EntityView_KeyDown gets them for panning.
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

        #endregion


        /// <summary>
        /// Page keys and plus/minus zoom by 10 percent per press; the arrows move the centre by 30
        /// * MapScale world units, about 30 * MapScale² pixels on screen. Ctrl+F opens the find
        /// dialog and hooks its pick to StreamableSelectedCb. Every key repaints.
        /// </summary>
        void EntityView_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.PageUp:
                case Keys.Add:
                    MapScale *= 1.1f;
                    break;
                case Keys.PageDown:
                case Keys.Subtract:
                    MapScale *= 0.9f;
                    break;

                case Keys.Left:
                    CenterX -= MapScale * 30.0f;
                    break;
                case Keys.Right:
                    CenterX += MapScale * 30.0f;
                    break;
                case Keys.Up:
                    CenterY -= MapScale * 30.0f;
                    break;
                case Keys.Down:
                    CenterY += MapScale * 30.0f;
                    break;

                case Keys.F:
                    if (e.Modifiers == Keys.Control)
                    {
                        FindStreamable.ShowDialog(Controller, Scene);
                        FindStreamable.Instance.OnItemSelectedCb = new FindStreamable.OnItemSelected(StreamableSelectedCb);
                    }
                    break;

                case Keys.End:
                break;
                case Keys.Home:
                break;
            }
            Refresh();
        }

        /// <summary>
        /// Among the drawable current-frame entities of the streamable, finds the one closest to
        /// the view centre by X plus Y distance. Slot 0 holds visible entities that are not loaded,
        /// slot 1 all others, and a hit in slot 0 wins whatever its distance. Entities 999999 or
        /// more away are never chosen.
        /// </summary>
        Entity FindClosestEntity(Streamable streamable)
        {
            if (Scene.CurrentFrame == null)
                return null;

            float[] distTable = new float[2];
            Entity[] entityTable = new Entity[2];
            for (int i = 0; i < distTable.Length; i++)
                distTable[i] = 999999.0f;
            Array.Clear(entityTable, 0, entityTable.Length);

            int numEntities = Scene.CurrentFrame.Entities.Count;

            for (int i = 0; i < numEntities; i++)
            {
                Entity entity = Scene.CurrentFrame.Entities[i];
                if (entity.CurrentState != null && entity.Streamable == streamable
                    && IsToBeDrawn(entity))
                {
                    int index = 1;
                    if (entity.CurrentState.LoadedState != Streamable.Status.LOADED && entity.CurrentState.IsVisible(Scene))
                        index = 0;

                    float xDist = Math.Abs(entity.PositionHistory.CurrentState.GetCenterX() - CenterX);
                    float yDist = Math.Abs(entity.PositionHistory.CurrentState.GetCenterY() - CenterY);
                    float dist = xDist + yDist;

                    if (dist < distTable[index])
                    {
                        entityTable[index] = entity;
                        distTable[index] = dist;
                    }
                }
            }

            for (int i = 0; i < 2; i++)
            {
                if (entityTable[i] != null)
                    return entityTable[i];
            }
            return null;
        }
        /// <summary>
        /// Called from the find dialog: hovers the closest entity, centres the view on it and tells
        /// the controller without the flag MouseUp passes, then repaints even when nothing is
        /// found.
        /// </summary>
        public void StreamableSelectedCb(Streamable streamable)
        {
            Entity entity = FindClosestEntity(streamable);
            lastHoveredEntity = entity;
            if (entity != null && entity.CurrentState != null)
            {
                CenterX = entity.PositionHistory.CurrentState.GetCenterX();
                CenterY = entity.PositionHistory.CurrentState.GetCenterY();
                Controller.OnSelectEntity(entity, false);
            }
            Refresh();
        }


        /// <summary>
        /// Among drawn maps under the point, picks the one with the smallest positive bounding
        /// size, so nested maps can be picked from inside larger ones.
        /// </summary>
        MapData FindBestImap(int x, int y)
        {
            float minSize = 999999;
            MapData foundMapData = null;
            foreach (int mapIndex in Scene.MapDatas.Keys)
            {
                MapData mapData = Scene.MapDatas[mapIndex];
                if (IsToBeDrawn(mapData) && IsHit(mapData, x, y))
                {
                    float boundingBoxSize = mapData.GetBoundingBoxSize();

                    if (boundingBoxSize > 0 && boundingBoxSize < minSize)
                    {
                        minSize = boundingBoxSize;
                        foundMapData = mapData;
                    }
                }
            }
            return foundMapData; 
        }

        /// <summary>
        /// Same smallest-box rule as FindBestImap, for cullboxes.
        /// </summary>
        Cullbox FindBestCullbox(int x, int y)
        {
            float minSize = 999999;
            Cullbox found = null;
            foreach (Cullbox cullbox in Scene.Cullboxes)
            {
                if (IsToBeDrawn(cullbox) && IsHit(cullbox, x, y))
                {
                    float boundingBoxSize = cullbox.GetBoundingBoxSize();

                    if (boundingBoxSize > 0 && boundingBoxSize < minSize)
                    {
                        minSize = boundingBoxSize;
                        found = cullbox;
                    }
                }
            }
            return found;
        }

        /// <summary>
        /// Returns the first search of the shown frame under the point, in list order.
        /// </summary>
        BoxSearch FindBestSearch(int x, int y)
        {
            foreach (BoxSearch search in Scene.GetFrame(FrameNumber).BoxSearches)
            {
                if (IsHit(search, x, y))
                    return search;
            }
            return null;
        }

        /// <summary>
        /// Smallest positive box under the point wins, but slot 0 (LOD not OK, or visible and not
        /// loaded) beats slot 1 whatever the sizes. Example: a 500-size entity with LOD_LOW is
        /// returned over a 20-size loaded one.
        /// </summary>
        Entity FindBestEntity(int x, int y)
        {
            int numEntities = Scene.CurrentFrame.Entities.Count;
            float[] sizeTable = new float[2];
            Entity[] entityTable = new Entity[2];
            for (int i = 0; i < sizeTable.Length; i++)
                sizeTable[i] = 999999.0f;
            Array.Clear(entityTable, 0, entityTable.Length);

            for (int i = 0; i < numEntities; i++)
            {
                Entity entity = Scene.CurrentFrame.Entities[i];
                if (IsToBeDrawn(entity) && IsHit(entity, x, y))
                {
                    float boundingBoxSize = entity.GetCurrentBoundingBoxSize();

                    int index = 1;
                    if (entity.CurrentState.LodState != Entity.NewState.LodStates.LOD_OK
                    || (entity.CurrentState.LoadedState != Streamable.Status.LOADED && entity.CurrentState.IsVisible(Scene)))
                        index = 0;

                    if (boundingBoxSize > 0 && boundingBoxSize < sizeTable[index])
                    {
                        sizeTable[index] = boundingBoxSize;
                        entityTable[index] = entity;
                    }
                }
            }

            for (int i = 0; i < 2; i++)
            {
                if (entityTable[i] != null)
                    return entityTable[i];
            }
            return null;
        }

        /// <summary>
        /// Builds the tooltip in stages: box searches, then the entity unless a selection mode is
        /// on, then the cullbox and the IMAP only if no entity was found, then the world
        /// coordinates. It also pans while dragging and repaints on every move.
        /// </summary>
        void EntityView_MouseMove(object sender, MouseEventArgs e)
        {
            if (Scene.CurrentFrame == null)
                return;

            string label = "";
            // Cleared on each move so a click only selects what is under the cursor now.
            streamable = null;
            entity = null;
            int x = e.X;
            int y = e.Y;

            Entity foundEntity = null;

            bool aquired = false;
            object lockObj = Scene.LockObj;
            // The list is walked under the lock, as in the paint path.
            List<BoxSearch> searches;
            try
            {
                Monitor.Enter(lockObj, ref aquired);

                // Search boxes
                searches = Scene.GetFrame(FrameNumber).BoxSearches;
                foreach (BoxSearch search in searches)
                {
                    if (IsHit(search, x, y))
                        label += "Box search " + Scene.SearchTypes.GetFlag(search.SearchType) + "\n\n";
                }
            }
            finally
            {
                if (aquired)
                    Monitor.Exit(lockObj);
            }

            if (!ImapSelectionMode.Value && !CullboxSelectionMode.Value)
            {
                foundEntity = FindBestEntity(x, y);
                if (foundEntity != null)
                {
                    streamable = foundEntity.Streamable;
                    if (streamable != null)
                    {
                        label += foundEntity.Streamable.GetNameAt(FrameNumber);
                        label += "\n";
                        label += streamable.GetCurrentStatus() + "\n";
                        label += Scene.GetEntityType(foundEntity.CurrentState.EntityType).Name + "\n";
                        label += Scene.GetLodType(foundEntity.CurrentState.LodType).Name;

                        Streamable.State state = foundEntity.Streamable.History.GetStateAt(FrameNumber);
                        String flagStr = Request.CreateFlagString(state.Flags);
                        label += "\nFlags: " + flagStr;

                        if ((foundEntity.CurrentState.EntityFlags & 0x400000) != 0)
                            label += "\n*LOW PRIORITY STREAM*";

                        label += "\nDist To Camera: " + ComputeDistToCamera(foundEntity.PositionHistory.CurrentState.GetCenter()) + "\n";
                        label += "\nVIS FLAGS: " + Scene.VisFlagsDef.CreateString(foundEntity.CurrentState.PhaseFlags, foundEntity.CurrentState.OptionFlags);
                        label += "\nLOD Distance: " + foundEntity.CurrentState.LodDistance;

                        Entity lodParent;
                        if (Scene.CurrentFrame.EntityMap.TryGetValue(foundEntity.CurrentState.ParentLodEntityId, out lodParent) && !lodParent.CurrentState.IsDeleted())
                            label += "\nParent LOD: " + lodParent.CurrentState.Streamable.CurrentName;

                        if (foundEntity.CurrentState.MapDataStreamable != null)
                            label += "\nIMAP: " + foundEntity.CurrentState.MapDataStreamable.CurrentName;
                    }

                    // Looks back at most 1000 frames from the shown one, excluding the frame at
                    // firstFrame, and reports the most recent needed-list score for this entity.
                    // Example: FrameNumber 1500 scans 1500 down to 501; at frame 0 nothing is
                    // scanned.
                    if (ShowRequestScore.Value)
                    {
                        NeededList neededList;
                        const int searchRange = 1000;
                        int firstFrame = Math.Max(FrameNumber - searchRange, 0);
                        for (int i = FrameNumber; i > firstFrame; i--)
                        {
                            Frame frame = Scene.GetFrame(i);
                            neededList = frame.NeededList;
                            bool found = false;
                            foreach (var neededEntry in neededList.List)
                            {
                                if (neededEntry.entity == foundEntity)
                                {
                                    label += String.Format("\nScore: {0:F} (Frame {1:F})", neededEntry.score, i);
                                    found = true;
                                    break;
                                }
                            }

                            if (found)
                                break;
                        }
                    }

                    entity = foundEntity;
                }
            }

            // An entity hit clears any hovered map or cullbox, so only one kind of hover is drawn.
            lastHoveredEntity = foundEntity;
            lastHoveredMapData = null;
            lastHoveredCullbox = null;


            // Cullboxes
            if (lastHoveredEntity == null && ShowCullboxes.Value)
            {
                // Stored even when null so that a stale cullbox hover is cleared.
                Cullbox cullbox = FindBestCullbox(x, y);
                lastHoveredCullbox = cullbox;
                if (cullbox != null)
                {
                    label = label + "Cullbox: " + cullbox.Name + "\n";
                    label = label + "Contents: " + cullbox.Contents.Count + " maps\n";
                }
            }


            // Imaps
            if (lastHoveredEntity == null && ShowImaps.Value && !CullboxSelectionMode.Value)
            {
                MapData foundMapData = FindBestImap(x, y);
                if (foundMapData != null)
                {
                    // Overwrites streamable, so a click over an IMAP selects the map's streamable.
                    streamable = Scene.GetStreamable(foundMapData.strIndex);
                    if (streamable != null)
                    {
                        label += streamable.GetNameAt(FrameNumber);
                        label += "\n";
                        label += streamable.GetCurrentStatus() + "\n";

                        IList<Cullbox> cullboxes = Scene.GetCullboxesCullingMap(activeCullboxes, foundMapData);
                        if (cullboxes.Count > 0)
                        {
                            label += "Culled by:\n";
                            foreach (Cullbox cullbox in cullboxes)
                            {
                                label = label + cullbox.Name + "\n";
                            }
                        }
                    }
                }

                // The IMAP branch only runs when no entity was hit, so this does not drop an
                // entity hover.
                lastHoveredEntity = null;
                lastHoveredMapData = foundMapData;
            }

            


            {
                // Adds the cursor's world position, from the size cached at the last paint.
                float cx, cy;
                ConvertTo3D(e.X, e.Y, out cx, out cy);
                label += string.Format("\n{0:F2}, {1:F2}\n", cx, cy);

                tooltip.MouseMove(e);
                tooltip.SetToolTip(label);
            }

            // Drag mouse
            if (dragging)
            {
                // Moves the view centre's screen position against the pointer delta and converts
                // it back to world space, so the map follows the pointer at any zoom. Total
                // movement goes into DraggingDist for click detection, and dragging turns off
                // camera following.
                int dragXDelta = e.X - lastDragX;
                int dragYDelta = e.Y - lastDragY;
                DraggingDist += Math.Abs(dragXDelta);
                DraggingDist += Math.Abs(dragYDelta);

                int centerScreenX, centerScreenY;
                ConvertTo2D(CenterX, CenterY, out centerScreenX, out centerScreenY);
                centerScreenX -= dragXDelta;
                centerScreenY -= dragYDelta;
                float newCenterX, newCenterY;
                ConvertTo3D(centerScreenX, centerScreenY, out newCenterX, out newCenterY);

                CenterX = newCenterX;
                CenterY = newCenterY;
                lastDragX = e.X;
                lastDragY = e.Y;

                CenterAroundCamera = false;
            }
            Refresh();
        }

        /// <summary>
        /// Queues the repaint on the UI thread, so callers on other threads can use it; BeginInvoke
        /// requires the control's handle to exist.
        /// </summary>
        public void RefreshDeferred()
        {
            this.BeginInvoke(new Action(() => { Refresh(); }));
        }

        /// <summary>
        /// Any button starts a drag and resets the click-detection distance and time.
        /// </summary>
        void EntityView_MouseDown(object sender, MouseEventArgs e)
        {
            dragging = true;
            lastDragX = e.X;
            lastDragY = e.Y;
            DraggingDist = 0;
            MouseDownTime = DateTime.Now.TimeOfDay.TotalMilliseconds;
        }

        /// <summary>
        /// One 10 percent zoom step per wheel event, whatever the size of the delta.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            if (e.Delta != 0)
            {
                MapScale *= e.Delta > 0 ? 1.1f : 0.9f;
                Refresh();
            }
            base.OnMouseWheel(e);
        }

        /// <summary>
        /// Takes focus on hover so key presses reach this control without a click.
        /// </summary>
        void EntityView_MouseHover(object sender, EventArgs e)
        {
            Focus();
        }

        /// <summary>
        /// A click needs the left button, less than 30 pixels of total movement and less than 300
        /// ms. It selects the hovered streamable, entity and cullbox, with ChangingSelection set so
        /// the controller's echo is ignored. Any release ends the drag.
        /// </summary>
        void EntityView_MouseUp(object sender, MouseEventArgs e)
        {
            if ((streamable != null || lastHoveredCullbox != null) && e.Button == MouseButtons.Left && DraggingDist < 30)
            {
                if (DateTime.Now.TimeOfDay.TotalMilliseconds - MouseDownTime < 300)
                {
                    ChangingSelection = true;
                    if (streamable != null)
                        Controller.OnSelectStreamable(streamable, true);
                    if (entity != null)
                        Controller.OnSelectEntity(entity, true);

                    if (lastHoveredCullbox != null)
                        selectedCullbox = lastHoveredCullbox;
                    ChangingSelection = false;
                }
            }
            dragging = false;
        }

        #region Menus
        /// <summary>
        /// Flips the type's bit and syncs the tick; for type 3, the mask is XORed with 8.
        /// </summary>
        void ToggleTypeVisibility(int entityType, MenuItem item)
        {
            EntityTypesToShow ^= (uint)(1 << entityType);
            item.Checked = (EntityTypesToShow & (1 << entityType)) != 0;
            Refresh();
        }
        /// <summary>
        /// Flips one status in visibleStatus and repaints; IsToBeDrawn reads the map on the next
        /// paint.
        /// </summary>
        void ToggleStatusVisibility(Streamable.Status status, MenuItem item)
        {
            bool visible = !visibleStatus[status];
            visibleStatus[status] = visible;
            item.Checked = visible;

            Refresh();
        }

        /// <summary>
        /// Same toggle as above, for LOD states.
        /// </summary>
        void ToggleLodStateVisibility(Entity.NewState.LodStates lodState, MenuItem item)
        {
            bool visible = !visibleLodStates[lodState];
            visibleLodStates[lodState] = visible;
            item.Checked = visible;
            Refresh();
        }

        void ToggleFollowCamera()
        {
            CenterAroundCamera = !CenterAroundCamera;
        }

        /// <summary>
        /// When set, the IsToBeDrawn overloads only keep items whose state changed exactly at the
        /// shown frame.
        /// </summary>
        bool showStateChangesOnly = false;
        void ToggleShowStateChangesOnly(MenuItem item)
        {
            showStateChangesOnly = !showStateChangesOnly;
            item.Checked = showStateChangesOnly;
            Refresh();
        }

        /// <summary>
        /// Adds this view's items to a menu built by viewContextMenu. Each click handler captures
        /// loop-local copies of its key and item, so every entry toggles only its own setting.
        /// </summary>
        void PopulateContextMenu(ContextMenu menu)
        {
            if (Scene != null)
            {
                MenuItem[] typeItems = new MenuItem[Scene.EntityTypeCount];
                int i = 0;
                foreach (KeyValuePair<int, EntityType> entityTypePair in Scene.EntityTypes)
                {
                    MenuItem item = new MenuItem(entityTypePair.Value.Name);
                    int entityTypeId = entityTypePair.Key;
                    item.Checked = (EntityTypesToShow & (1 << entityTypeId)) != 0;
                    item.Click += delegate(object sender, EventArgs e)
                    {
                        ToggleTypeVisibility(entityTypeId, item);
                    };
                    typeItems[i++] = item;
                }
                MenuItem typeVisibility = new MenuItem("&Types", typeItems);

                menu.MenuItems.Add(typeVisibility);
            }

            MenuItem[] statusItems = new MenuItem[visibleStatus.Count];
            int j = 0;
            foreach (KeyValuePair<Streamable.Status, bool> statusPair in visibleStatus)
            {
                MenuItem item = new MenuItem(statusPair.Key.ToString());
                item.Checked = statusPair.Value;
                Streamable.Status status = statusPair.Key;
                item.Click += delegate(object sender, EventArgs e)
                {
                    ToggleStatusVisibility(status, item);
                };
                statusItems[j++] = item;
            }
            MenuItem statusVisibility = new MenuItem("&Status", statusItems);
            menu.MenuItems.Add(statusVisibility);

            MenuItem[] lodStateItems = new MenuItem[visibleLodStates.Count];
            int k = 0;
            foreach (KeyValuePair<Entity.NewState.LodStates, bool> pair in visibleLodStates)
            {
                MenuItem item = new MenuItem(pair.Key.ToString());
                item.Checked = pair.Value;
                Entity.NewState.LodStates lodState = pair.Key;
                item.Click += delegate(object sender, EventArgs e)
                {
                    ToggleLodStateVisibility(lodState, item);
                };
                lodStateItems[k++] = item;
            }

            // The LOD Type submenu is built from the scene's LOD types and the Flags submenu from
            // the request flag types; both repaint on change.
            menu.MenuItems.Add(ContextMenuHelper.CreateCheckboxSubmenu<LodType>("&LOD Type", ShowLodTypes, Scene.LodTypes, delegate() { Refresh(); }, true));
            menu.MenuItems.Add(ContextMenuHelper.CreateCheckboxSubmenu<String>("&Flags", ShowFlagTypes, Request.FlagTypes, delegate() { Refresh(); }, false));

            MenuItem lodStateVisibility = new MenuItem("&LOD States", lodStateItems);
            menu.MenuItems.Add(lodStateVisibility);

            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("Show Sele&cted Only", ShowSelectedOnly, delegate() { Refresh(); }));
            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("Show &Visible Only", ShowVisibleOnly, delegate() { Refresh(); }));



            MenuItem[] menuImaps = new MenuItem[]
            {
                ContextMenuHelper.CreateToggleMenu("Show &IMAPs", ShowImaps, delegate() { Refresh(); }),
                ContextMenuHelper.CreateToggleMenu("Show Culled IMAPs Only", ShowCulledImapsOnly, delegate() { Refresh(); }),
                ContextMenuHelper.CreateToggleMenu("Show Physical IMAPs Bounds Only", ShowImapPhysicalBoundsOnly, delegate() { Refresh(); }),
                ContextMenuHelper.CreateToggleMenu("I&MAP Selection Mode", ImapSelectionMode, delegate() { Refresh(); }),
                ContextMenuHelper.CreateToggleMenu("&Solid IMAP Boxes", SolidImapBoxes, delegate() { Refresh(); })
            };

            menu.MenuItems.Add(new MenuItem("&IMAPs", menuImaps));

            MenuItem[] menuCullboxes = new MenuItem[]
            {
                ContextMenuHelper.CreateToggleMenu("Show &Cullboxes", ShowCullboxes, delegate() { Refresh(); }),
                ContextMenuHelper.CreateToggleMenu("Cullbox Selection Mode", CullboxSelectionMode, delegate() { Refresh(); }),
                ContextMenuHelper.CreateToggleMenu("&Solid Cullbox Boxes", SolidCullboxBoxes, delegate() { Refresh(); })
            };

            menu.MenuItems.Add(new MenuItem("Cullboxes", menuCullboxes));

            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("New &Color Scheme", NewColorScheme, delegate() { Refresh(); }));
            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("&Priority Color Scheme", PriorityColorScheme, delegate() { Refresh(); }));
            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("Center Selected", CenterSelected, delegate() { Refresh(); }));
            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("Show Bound Sphere", ShowBoundSphere, delegate() { Refresh(); }));
            menu.MenuItems.Add(ContextMenuHelper.CreateToggleMenu("Show Request Score", ShowRequestScore, delegate() { Refresh(); }));

            // A new item on each rebuild; the field then points at it, so the CenterAroundCamera
            // setter ticks the menu that is actually shown.
            CenterAroundCameraMenu = new MenuItem("&Follow Camera");
            CenterAroundCameraMenu.Click += delegate(Object sender, EventArgs e)
            {
                ToggleFollowCamera();
            };
            CenterAroundCameraMenu.Checked = CenterAroundCamera;
            menu.MenuItems.Add(CenterAroundCameraMenu);

            MenuItem goToCameraMenu = new MenuItem("&Go To Camera");
            goToCameraMenu.Click += delegate(Object sender, EventArgs e)
            {
                GoToCamera(true);
            };
            menu.MenuItems.Add(goToCameraMenu);

            MenuItem stateChangesOnly = new MenuItem("Show State &Changes Only");
            stateChangesOnly.Checked = showStateChangesOnly;
            stateChangesOnly.Click += delegate(object sender, EventArgs e)
            {
                ToggleShowStateChangesOnly(stateChangesOnly);
            };
            menu.MenuItems.Add(stateChangesOnly);

            // Map selection
            BackgroundMap.GetInstance().ReadMapList(false);
            // The map list is read again on each rebuild, and picking a map calls OnChangeMap.
            MenuItem[] menuMaps = BackgroundMap.GetInstance().CreateMenu(OnChangeMap);
            MenuItem mapItem = new MenuItem("Map", menuMaps);
            menu.MenuItems.Add(mapItem);

        }

        /// <summary>
        /// Switches the background and repaints; a null map clears the background.
        /// </summary>
        private void OnChangeMap(BackgroundMap.MapOption map)
        {
            BackgroundBitmap = map;
            Refresh();
        }


        /// <summary>
        /// Replaces the whole context menu, so ticks are re-read from the current settings.
        /// </summary>
        void RecreateContextMenu()
        {
            ContextMenu menu = viewContextMenu.CreateContextMenu(Controller, this);
            PopulateContextMenu(menu);
            ContextMenu = menu;
        }

        #endregion

        /// <summary>
        /// Loads the default map bitmap before first use, then builds the menu, which also creates
        /// CenterAroundCameraMenu.
        /// </summary>
        void EntityView_Load(object sender, EventArgs e)
        {
            BackgroundBitmap = BackgroundMap.GetInstance().GetDefaultMap();
            if (BackgroundBitmap != null)
            {
                BackgroundBitmap.LoadBitmap();
                OnChangeMap(BackgroundBitmap);
            }

            // Build menu
            RecreateContextMenu();
        }

        #region IViewController
        public MainController Controller { get; set; }
        public Scene Scene { get; set; }
        public Frame Frame { get; set; }

        /// <summary>
        /// Frame and FrameNumber only change when a scene is registered; a repaint is always
        /// queued.
        /// </summary>
        public void SetToFrame(int frameNumber)
        {
            if (Scene != null)
            {
                Frame = Scene.GetFrame(frameNumber);
                FrameNumber = frameNumber;

            }
            
            OnFrameChanged();
            RefreshDeferred();
        }

        public void OnDeviceChanged(int deviceIndex, Device device)
        {
            
        }

        /// <summary>
        /// Records the selection and, if Center Selected is on, centres on the bounding rectangle
        /// of its entities.
        /// </summary>
        public void OnSelectStreamable(Streamable streamable)
        {
            selectedStreamable = streamable;

            if (CenterSelected.Value)
                FindCenter(streamable, out CenterX, out CenterY);

            RefreshDeferred();
        }

        public void ClientInfoUpdated()
        {
        }

        /// <summary>
        /// Ignored while this view is forwarding its own click. Otherwise it only acts with Center
        /// Selected on: it centres on the entity and selects its streamable.
        /// </summary>
        public void OnSelectEntity(Entity entity)
        {
            if (ChangingSelection) return;

            if (CenterSelected.Value)
            {
                FindCenter(entity, out CenterX, out CenterY);
                selectedStreamable = entity.CurrentState.Streamable;
                Refresh();
            }
        }

        /// <summary>
        /// Same as SetToFrame, but the repaint is subject to the throttler.
        /// </summary>
        public void OnNewFrame(int frameNumber)
        {
            if (Scene != null)
            {
                Frame = Scene.GetFrame(frameNumber);
                FrameNumber = frameNumber;
            }
            
            OnFrameChanged();

            if (throttler.MayUpdate())
                RefreshDeferred();
        }

        /// <summary>
        /// Hides types the scene marks invisible, then rebuilds the menu so the new type appears
        /// under Types.
        /// </summary>
        public void OnNewEntityType(int entityTypeId, EntityType type)
        {
            if (!type.Visible)
            {
                EntityTypesToShow = EntityTypesToShow & ~((uint)1 << entityTypeId);
            }
            RecreateContextMenu();
        }

        public void OnConnectionLost()
        {
        }

        /// <summary>
        /// Must run before the view paints or handles input, since nearly every member reads Scene
        /// or Controller.
        /// </summary>
        public void Register(MainController controller, Scene scene)
        {
            Controller = controller;
            Scene = scene;
        }

        /// <summary>
        /// A repaint is enough; the filters are read while drawing.
        /// </summary>
        public void OnFilterChanged()
        {
            Refresh();
        }

        #endregion

        #region Ignored
        public void OnFrameRangeChanged(int firstFrame, int lastFrame)
        {
            
        }
        #endregion

    }
}
