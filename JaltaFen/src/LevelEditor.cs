/*
 * Runs a gamepad-driven level editor over a straight-down camera, editing the lists in
 * Game.GameMan.CurLevelInfo in place through object references. Each frame Update moves the cursor
 * and camera, handles the right-stick and X creation actions, and then either takes a panel click
 * or dispatches to the placement method for the current Mode. Most placement methods share one
 * pattern: search for the nearest item when nothing is dragged, start a drag while A is held,
 * delete on the press edge of B, and move the dragged item to the cursor's world point. Drag and
 * highlight fields persist between frames and are read by Render to mark selected items. The Save
 * button runs CullUselessPaths, then SetPathDistances, then saves the level, in that order.
 * LoadContent must run before Update or Render, since both read LE_Panel and Render draws the
 * loaded textures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace JaltaFen
{
    /// <summary>
    /// Holds the cursor, camera and drag state that carries over from frame to frame. The level
    /// data it edits lives in Game.GameMan.CurLevelInfo and Game.GameMan.ObjectManager rather than
    /// in this class.
    /// </summary>
    public class LevelEditor
    {
        /// <summary>
        /// A checkpoint is the line from Begin to End. SetPathDistances tests spline segments for
        /// crossing it in XY and measures distances to its midpoint, and its position in the
        /// Checkpoints list is its place in the lap order.
        /// </summary>
        public class CheckPoint
        {
            /// <summary>
            /// Both ends are placed at the cursor's world point, so after a drag they lie on z=0.
            /// </summary>
            public Vector3 Begin;
            public Vector3 End;
        };

        /// <summary>
        /// A bridge point is a two-ended segment that is placed, picked, dragged, deleted and drawn
        /// the same way as a barrier point. This class gives it no behaviour beyond that.
        /// </summary>
        public class BridgePoint
        {
            public Vector3 Begin;
            public Vector3 End;
        };

        /// <summary>
        /// A barrier point is a two-ended segment. It is picked within 5 units in XY and shares the
        /// end flag BP_HighlightEnd with bridge points.
        /// </summary>
        public class BarrierPoint
        {
            public Vector3 Begin;
            public Vector3 End;
        };

        /// <summary>
        /// A spline point is a control point of the main loop or of a side path. Its two derived
        /// fields are filled in only by SetPathDistances, so between saves they can be out of date,
        /// as the labels drawn in spline mode show.
        /// </summary>
        public class SplinePoint
        {
            /// <summary>
            /// This is a world position. Dragging or placing sets it from LE_WorldPoint, so its Z
            /// becomes 0.
            /// </summary>
            public Vector3 Point;
            /// <summary>
            /// This is the distance to the midpoint of the checkpoint named by NextCheckpoint,
            /// measured along the spline's straight segments and then a final straight leg to that
            /// midpoint.
            /// </summary>
            public float DistToCheckpoint;
            /// <summary>
            /// This is an index into CurLevelInfo.Checkpoints. It wraps to 0 after the last
            /// checkpoint, so 0 also means the end of a lap.
            /// </summary>
            public int NextCheckpoint;
        };

        /// <summary>
        /// A side path branches off the main spline after main point FirstPt and rejoins it at main
        /// point LastPt. LastPt stays -1 while the path is still open for editing.
        /// </summary>
        public class Path
        {
            /// <summary>
            /// These are the branch's own points only. The main points at FirstPt and LastPt are
            /// referenced by index and aren't copied in here.
            /// </summary>
            public List<SplinePoint> Splinepoints = new List<SplinePoint>();
            /// <summary>
            /// This is an index into CurLevelInfo.Splinepoints. Inserting or deleting a main point
            /// shifts it so that it keeps naming the same point.
            /// </summary>
            public int FirstPt;
            /// <summary>
            /// This is -1 until a second right-stick click on a main point closes the path.
            /// CullUselessPaths removes any path still at -1.
            /// </summary>
            public int LastPt;
            /// <summary>
            /// This is the length of the branch: both connector legs plus its internal segments, as
            /// computed by SetPathDistances.
            /// </summary>
            public float PathLength;
            /// <summary>
            /// This is the main-spline distance from FirstPt forward to LastPt without wrapping. It
            /// is 0 when LastPt is not past FirstPt.
            /// </summary>
            public float MainPathLength;
        }

        /// <summary>
        /// An object point is the saved record of a placed object. The live PlacedObject holds its
        /// own Transform and copies it back here whenever the object is edited.
        /// </summary>
        public class ObjectPoint
        {
            /// <summary>
            /// Matrix is a value type, so each holder keeps a separate copy. That is why edits are
            /// copied across explicitly.
            /// </summary>
            public Matrix Transform;
            /// <summary>
            /// This holds the PlaceableObjectDef ID used at placement. GetPlaceableObject maps such
            /// an ID back to its definition.
            /// </summary>
            public int ObjectType;
        }

        /// <summary>
        /// The panel buttons choose the mode, and Update dispatches on it once per frame. ShiftMode
        /// moves the whole level instead of editing single items.
        /// </summary>
        public enum eLE_Mode
        {
            SpawnerPlacement,
            CheckpointPlacement,
            SplinePlacement,
            BridgepointPlacement,
            BarrierpointPlacement,
            ObjectPlacement,
            ShiftMode
        };

        /// <summary>
        /// This is the width in pixels of the screen-edge band. Pushing the cursor into it pins the
        /// cursor and scrolls the camera target instead.
        /// </summary>
        float LE_Border = 30;
        /// <summary>
        /// This is the cursor in scaled render pixels, with the origin at top left and Y pointing
        /// down.
        /// </summary>
        public Vector2 LE_CursorPos = Vector2.Zero;
        /// <summary>
        /// This is the top-left corner of the editor panel in screen pixels. Every button hit box
        /// is measured from it.
        /// </summary>
        public Vector2 LE_PromptPos = new Vector2(500,650);
        /// <summary>
        /// This is the world XY point the camera looks straight down at. LE_WorldPoint treats it as
        /// the world point under the screen centre.
        /// </summary>
        public Vector2 LE_CamTargetPos = Vector2.Zero;
        /// <summary>
        /// This is the camera height above the z=0 plane. A larger value shows more of the world,
        /// and LE_WorldPoint scales cursor offsets in proportion to it.
        /// </summary>
        public float LE_CamZ = 150;

        public eLE_Mode Mode;

        /// <summary>
        /// This is the definition placed by X in object mode and stepped by the next and previous
        /// buttons. Render and placement dereference it in object mode, so it needs a value before
        /// that mode is chosen.
        /// </summary>
        public PlaceableObjectDef      CurObject;

        /// <summary>
        /// This is the zero-based gamepad index, recomputed at the start of every Update from
        /// player 0.
        /// </summary>
        int PadIndex;

        /// <summary>
        /// This is the spawner whose velocity arrow is being dragged. It is set while A is held and
        /// cleared once A is released.
        /// </summary>
        GameManager.VortonSpawner VelDragSpawner = null;
        /// <summary>
        /// This is the spawner whose radius ring is being dragged. It follows the same A-held rule
        /// as the velocity drag.
        /// </summary>
        GameManager.VortonSpawner SizeDragSpawner = null;

        /// <summary>
        /// While a Drag field is set, its placement method skips the nearest-item search. The
        /// dragged item therefore stays selected even if a fast cursor moves it past the pick
        /// radius.
        /// </summary>
        BarrierPoint            DragBarrierpoint = null;
        BridgePoint             DragBridgepoint = null;
        CheckPoint              DragCheckpoint = null;
        SplinePoint             DragSplinepoint = null;
        PlacedObject            DragObjectpoint = null;

        /// <summary>
        /// This is the PlacedObjects index of the object found by the last highlight search. Edits
        /// themselves work through the object reference.
        /// </summary>
        int                     DragObjectIndex;

        /// <summary>
        /// This is the side path that X adds points to. It is set by a right-stick click on a main
        /// point or by grabbing a path point. While it is null, X edits the main spline.
        /// </summary>
        public Path             CurPath = null;

        /// <summary>
        /// This is the path owning the highlighted spline point, or null when that point is on the
        /// main spline. Delete and grab use it to decide which list to change.
        /// </summary>
        public Path DragSplinePointHighlightPath = null;
        /// <summary>
        /// The highlight fields are public so drawing code can mark the selected item. Render uses
        /// the checkpoint, bridge, barrier and spawner ones.
        /// </summary>
        public SplinePoint DragSplinepointHighlight = null;
        public CheckPoint DragCheckpointHighlight = null;
        public BridgePoint DragBridgepointHighlight = null;
        public BarrierPoint DragBarrierpointHighlight = null;
        public PlacedObject DragObjectpointHighlight = null;

        /// <summary>
        /// When this is true the highlighted checkpoint's End is selected; when false its Begin is.
        /// Both the drag and Render's selected-end sprite read it.
        /// </summary>
        bool CP_HighlightEnd = false;
        /// <summary>
        /// This end flag is shared by bridge and barrier points. Only one placement mode runs per
        /// frame, so each search sets it before its own drag reads it.
        /// </summary>
        bool BP_HighlightEnd = false;

        /// <summary>
        /// Both spawner highlights are cleared near the end of every Update before the spawner
        /// search runs. They therefore describe only the current frame.
        /// </summary>
        public GameManager.VortonSpawner VelDragSpawnerHighlight = null;
        public GameManager.VortonSpawner SizeDragSpawnerHighlight = null;

        /// <summary>
        /// These textures are set by LoadContent. Render draws the pointers, glints, arrows and
        /// checkpoint sprites from them.
        /// </summary>
        public Texture2D Pointer;
        public Texture2D PanelPointer;
        public Texture2D Glint;
        public Texture2D GlintArrow;
        public Texture2D GlintSelected;
        public Texture2D GlintArrowSelected;

        /// <summary>
        /// The panel texture's Width and Height define the panel's hit area in CursorOverPanel and
        /// where the object name is placed.
        /// </summary>
        public Texture2D LE_Panel;

        public Texture2D CPEnd;
        public Texture2D CPLine;
        public Texture2D CPEndSelected;
        public Texture2D CPArrow;

        /// <summary>
        /// This centres the cursor on the screen, centres the camera target on the world's
        /// dimensions, and restores the default height of 150.
        /// </summary>
        public void LE_ResetPos()
        {
            LE_CursorPos.X = Game.MenuMan.GetScaledRenderWidth() * 0.5f;
            LE_CursorPos.Y = Game.MenuMan.GetScaledRenderHeight() * 0.5f;

            LE_CamTargetPos.X = Game.GameMan.WorldDims.X * 0.5f;
            LE_CamTargetPos.Y = Game.GameMan.WorldDims.Y * 0.5f;

            LE_CamZ = 150;
        }

        /// <summary>
        /// Converts the cursor to a world point on the z=0 plane under the camera. The screen
        /// offset from centre, with Y flipped, is scaled by the visible height at distance LE_CamZ,
        /// which is 2·CamZ·tan(fov/2) over the render height in pixels. For example, with CamZ 150
        /// and a 90° field of view, a cursor 100 px right of centre on a 720 px screen maps to
        /// about 41.7 units right of the target.
        /// </summary>
        public Vector3 LE_WorldPoint()
        {
            // The result starts at the world point under the screen centre and always has Z 0, so
            // anything placed from it sits on the ground plane.
            Vector3 WorldPoint = new Vector3(LE_CamTargetPos.X, LE_CamTargetPos.Y, 0);

            // This is the cursor offset from the screen centre, with Y flipped so that screen up
            // becomes world +Y. On a 1280x720 screen, a cursor at (740, 300) gives (100, 60).
            Vector3 CursCorrected = new Vector3(LE_CursorPos.X - Game.MenuMan.GetScaledRenderWidth() * 0.5f, Game.MenuMan.GetScaledRenderHeight() * 0.5f - LE_CursorPos.Y, 0);

            WorldPoint += 2 * CursCorrected * LE_CamZ * (float)Math.Tan(GameFramework.GameFrame.GameRenderer.ProjAng * 0.5f) / Game.MenuMan.GetScaledRenderHeight();

            return WorldPoint;
        }
        
        /// <summary>
        /// This acceleration factor is shared by cursor motion, edge scrolling and zoom. Each held
        /// input raises it, and Update eases it back toward 0.5 every frame.
        /// </summary>
        float InputSpeed;

        /// <summary>
        /// This loads the editor textures through the framework's content manager by asset path.
        /// CPLine is not among the assets loaded here.
        /// </summary>
        public void LoadContent()
        {
            Pointer = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/FE/pointer");
            PanelPointer = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/LevelEditor/PanelPointer");
            Glint = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/LevelEditor/Glint");
            GlintArrow = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/LevelEditor/GlintArrow");
            GlintSelected = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/LevelEditor/GlintSelected");
            GlintArrowSelected = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/LevelEditor/GlintArrowSelected");
            LE_Panel = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/LevelEditor/LE_Panel");
            CPEnd = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/LevelEditor/CPEnd");
            CPEndSelected = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/LevelEditor/CPEndSelected");
            CPArrow = GameFramework.GameFrame.content.Load<Texture2D>("Gfx/LevelEditor/CPArrow");
        }

        /// <summary>
        /// This is a linear search of PlaceableObjectList for the first definition with a matching
        /// ID. It returns null when none matches.
        /// </summary>
        public PlaceableObjectDef GetPlaceableObject(int ID)
        {
            for(int i=0; i<Game.GameMan.ObjectManager.PlaceableObjectList.Count; i++)
            {
                if( Game.GameMan.ObjectManager.PlaceableObjectList[i].ID == ID )
                {
                    return Game.GameMan.ObjectManager.PlaceableObjectList[i];
                }
            }

            return null;
        }

        /// <summary>
        /// This puts the camera straight above LE_CamTargetPos at height LE_CamZ, looking at z=0
        /// with world +Y as screen up. That is the view LE_WorldPoint assumes when it maps the
        /// cursor.
        /// </summary>
        public void UpdateCamera()
        {
            GameFramework.GameFrame.GameCamera.mTarget = new Vector3(LE_CamTargetPos.X, LE_CamTargetPos.Y, 0);
            GameFramework.GameFrame.GameCamera.mPos = new Vector3(LE_CamTargetPos.X, LE_CamTargetPos.Y, LE_CamZ);
            GameFramework.GameFrame.GameCamera.mUp = new Vector3(0, 1, 0);
        }
    
        /// <summary>
        /// This is a strict rectangle test against the panel texture's size at LE_PromptPos, so a
        /// cursor exactly on an edge counts as outside.
        /// </summary>
        bool CursorOverPanel()
        {
            if(LE_CursorPos.X < LE_PromptPos.X + LE_Panel.Width && 
               LE_CursorPos.X > LE_PromptPos.X &&
               LE_CursorPos.Y > LE_PromptPos.Y && 
               LE_CursorPos.Y < LE_PromptPos.Y + LE_Panel.Height)
            {
                return true;
            }

            return false;
        }
    
        /// <summary>
        /// The button tests below share one layout. X bounds are measured from LE_PromptPos.X + 60
        /// and Y bounds run from 11 to 61 pixels below LE_PromptPos.Y, all exclusive. With the
        /// prompt at x=500, this box spans x 1046 to 1091.
        /// </summary>
        bool CursorOverShift()
        {
            if(LE_CursorPos.X < LE_PromptPos.X + 60 + 531 && 
               LE_CursorPos.X > LE_PromptPos.X + 60 + 486 &&
               LE_CursorPos.Y > LE_PromptPos.Y + 11 && 
               LE_CursorPos.Y < LE_PromptPos.Y + 61)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The object-mode button sits at offsets 286 to 331, just left of the previous and next
        /// arrows.
        /// </summary>
        bool CursorOverObject()
        {
            if(LE_CursorPos.X < LE_PromptPos.X + 60 + 331 && 
               LE_CursorPos.X > LE_PromptPos.X + 60 + 286 &&
               LE_CursorPos.Y > LE_PromptPos.Y + 11 && 
               LE_CursorPos.Y < LE_PromptPos.Y + 61)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The next-object arrow spans offsets 395 to 435. Update checks it after Shift and Object,
        /// so where boxes touch, the earlier test in Update wins.
        /// </summary>
        bool CursorOverNextObject()
        {
            if(LE_CursorPos.X < LE_PromptPos.X + 60 + 435 && 
               LE_CursorPos.X > LE_PromptPos.X + 60 + 395 &&
               LE_CursorPos.Y > LE_PromptPos.Y + 11 && 
               LE_CursorPos.Y < LE_PromptPos.Y + 61)
            {
                return true;
            }

            return false;
        }
    
        /// <summary>
        /// The previous-object arrow spans offsets 331 to 384, which begins where the object
        /// button's box ends.
        /// </summary>
        bool CursorOverPrevObject()
        {
            if(LE_CursorPos.X < LE_PromptPos.X + 60 + 384 && 
               LE_CursorPos.X > LE_PromptPos.X + 60 + 331 &&
               LE_CursorPos.Y > LE_PromptPos.Y + 11 && 
               LE_CursorPos.Y < LE_PromptPos.Y + 61)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The spline button's box stops 56 pixels below the prompt rather than 61, which makes it
        /// shorter than the others.
        /// </summary>
        bool CursorOverSpline()
        {
            if(LE_CursorPos.X < LE_PromptPos.X + 60 + 112 && 
               LE_CursorPos.X > LE_PromptPos.X + 60 + 69 &&
               LE_CursorPos.Y > LE_PromptPos.Y + 11 && 
               LE_CursorPos.Y < LE_PromptPos.Y + 56)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This box spans offsets 126 to 171. Clicking it centres the camera on player 0.
        /// </summary>
        bool CursorOverFindPlayer()
        {
            if (LE_CursorPos.X < LE_PromptPos.X + 60 + 171 &&
               LE_CursorPos.X > LE_PromptPos.X + 60 + 126 &&
               LE_CursorPos.Y > LE_PromptPos.Y + 11 &&
               LE_CursorPos.Y < LE_PromptPos.Y + 61)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// This box extends left of the +60 origin, covering x from LE_PromptPos.X + 11 to + 64.
        /// </summary>
        bool CursorOverSpawner()
        {
            if(LE_CursorPos.X < LE_PromptPos.X + 60 + 4 && 
               LE_CursorPos.X > LE_PromptPos.X + 60 - 49 &&
               LE_CursorPos.Y > LE_PromptPos.Y + 11 && 
               LE_CursorPos.Y < LE_PromptPos.Y + 61)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The checkpoint button spans offsets 15 to 60 and overlaps the spawner box between 15 and
        /// 64. Update tests the spawner box first, so the spawner wins in that overlap.
        /// </summary>
        bool CursorOverCheck()
        {
            if(LE_CursorPos.X < LE_PromptPos.X + 60 + 60 && 
               LE_CursorPos.X > LE_PromptPos.X + 60 + 15 &&
               LE_CursorPos.Y > LE_PromptPos.Y + 11 && 
               LE_CursorPos.Y < LE_PromptPos.Y + 61)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The bridge button spans offsets 234 to 279.
        /// </summary>
        bool CursorOverBridge()
        {
            if(LE_CursorPos.X < LE_PromptPos.X + 60 + 279 && 
               LE_CursorPos.X > LE_PromptPos.X + 60 + 234 &&
               LE_CursorPos.Y > LE_PromptPos.Y + 11 && 
               LE_CursorPos.Y < LE_PromptPos.Y + 61)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The barrier button spans offsets 439 to 483.
        /// </summary>
        bool CursorOverBarrier()
        {
            if(LE_CursorPos.X < LE_PromptPos.X + 60 + 483 && 
               LE_CursorPos.X > LE_PromptPos.X + 60 + 439 &&
               LE_CursorPos.Y > LE_PromptPos.Y + 11 && 
               LE_CursorPos.Y < LE_PromptPos.Y + 61)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The save button spans offsets 183 to 228. A click on it writes the level file.
        /// </summary>
        bool CursorOverSave()
        {
            if (LE_CursorPos.X < LE_PromptPos.X + 60 + 228 &&
               LE_CursorPos.X > LE_PromptPos.X + 60 + 183 &&
               LE_CursorPos.Y > LE_PromptPos.Y + 11 &&
               LE_CursorPos.Y < LE_PromptPos.Y + 61)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// ShiftMode applies the raw right stick only beyond a 0.3 dead zone, measured on the stick
        /// vector's length.
        /// </summary>
        void UpdateShift()
        {
            // The stick vector is passed unscaled by frame time, so the level moves by up to one
            // world unit per frame.
            if (Math.Abs(GameFramework.GameFrame.CurrentPadState[PadIndex].ThumbSticks.Right.Length()) > 0.3f)
            {
                ShiftEverything(GameFramework.GameFrame.CurrentPadState[PadIndex].ThumbSticks.Right);
            }
        }

        /// <summary>
        /// Objects are picked within 15 units in XY only, so height doesn't affect selection. The
        /// right stick Y moves height and X scales the object by about 1 ± t/10 per frame. The
        /// shoulder buttons rotate it about Z by the frame time in radians, and rotation and scale
        /// are pre-multiplied so they act about the object's own axes.
        /// </summary>
        void UpdateObjectPlacement(ref Vector3 WorldPoint)
        {
            // The search runs only when nothing is being dragged. Otherwise the dragged object
            // keeps the highlight whatever the cursor distance.
            if(DragObjectpoint == null)
            {
                DragObjectpointHighlight = null;

                // The null check inside the loop stops the search at the first object in range, so
                // list order decides between overlapping objects.
                for(int i=0; i<Game.GameMan.ObjectManager.PlacedObjects.Count; i++)
                {
                    if(DragObjectpointHighlight == null)
                    {
                        PlacedObject Objectpoint = Game.GameMan.ObjectManager.PlacedObjects[i];

                        Vector3 Diff = Objectpoint.Transform.Translation - WorldPoint;
                        // Zeroing Z makes the pick test work in XY only, so an object raised high
                        // above the ground can still be picked from the top-down view.
                        Diff.Z = 0;

                        if(Diff.LengthSquared() < 15*15)
                        {
                            DragObjectpointHighlight = Objectpoint;
                            DragObjectIndex = i;
                        }
                    }
                }
            }
            else
            {
                // While dragging, the highlight is pinned to the dragged object, so the stick and
                // shoulder edits below keep acting on it.
                DragObjectpointHighlight = DragObjectpoint;
            }

            if (DragObjectpointHighlight != null)
            {
                // Pushing the stick up lowers the object, at 5 units per unit of elapsed time. For
                // example, stick Y 1 over an elapsed time of 0.016 lowers M43 by 0.08.
                if (Math.Abs(GameFramework.GameFrame.CurrentPadState[PadIndex].ThumbSticks.Right.Y) > 0.2f)
                {
                    DragObjectpointHighlight.Transform.M43 -= 5 * GameFramework.GameFrame.CurrentPadState[PadIndex].ThumbSticks.Right.Y * Game.GameMan.ElapsedGameTime();
                }

                if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.LeftShoulder == ButtonState.Pressed)
                {
                    // The left shoulder turns the object counterclockwise about Z and the right
                    // shoulder clockwise. Holding both cancels out within a frame.
                    Matrix R = Matrix.CreateRotationZ(Game.GameMan.ElapsedGameTime());
                    Matrix.Multiply(ref R, ref DragObjectpointHighlight.Transform, out DragObjectpointHighlight.Transform);
                }
                if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.RightShoulder == ButtonState.Pressed)
                {
                    Matrix R = Matrix.CreateRotationZ(-Game.GameMan.ElapsedGameTime());
                    Matrix.Multiply(ref R, ref DragObjectpointHighlight.Transform, out DragObjectpointHighlight.Transform);
                }

                if (Math.Abs(GameFramework.GameFrame.CurrentPadState[PadIndex].ThumbSticks.Right.X) > 0.2f)
                {
                    // Stick X of 1 with elapsed time 0.016 gives a factor of 1.0016, which repeats
                    // every frame the stick is held. Stick left shrinks the object.
                    float ScaleFactor = 1 + GameFramework.GameFrame.CurrentPadState[PadIndex].ThumbSticks.Right.X * Game.GameMan.ElapsedGameTime()/10;

                    Matrix S = Matrix.CreateScale(ScaleFactor);
                    Matrix.Multiply(ref S, ref DragObjectpointHighlight.Transform, out DragObjectpointHighlight.Transform);
                }

                // The PlacedObject's transform is copied into its ObjectPoint each frame, because
                // the ObjectPoint is what gets saved with the level.
                DragObjectpointHighlight.ObjectPoint.Transform = DragObjectpointHighlight.Transform;

                // A held keeps or starts the drag. Otherwise, the press edge of B deletes the
                // object, and with neither the drag ends.
                if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.A == ButtonState.Pressed)
                {
                    DragObjectpoint = DragObjectpointHighlight;
                }
                else
                {
                    // Deleting an object removes both the live PlacedObject and its saved
                    // ObjectPoint, so the two lists stay in step.
                    if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.B == ButtonState.Pressed &&
                        GameFramework.GameFrame.LastPadState[PadIndex].Buttons.B == ButtonState.Released)
                    {
                        Game.GameMan.ObjectManager.PlacedObjects.Remove(DragObjectpointHighlight);
                        Game.GameMan.CurLevelInfo.Objectpoints.Remove(DragObjectpointHighlight.ObjectPoint);
                    }
                    else
                    {
                        DragObjectpoint = null;
                    }
                }
            }

            // The new position is read fresh from the cursor so the object follows the pointer
            // exactly, at ground-plane X and Y.
            if (DragObjectpoint != null)
            {
                // Dragging replaces only X and Y of the translation. Height, rotation and scale
                // are kept.
                Vector3 NewPos = LE_WorldPoint();
                DragObjectpoint.Transform.M41 = NewPos.X;
                DragObjectpoint.Transform.M42 = NewPos.Y;
                DragObjectpointHighlight.ObjectPoint.Transform = DragObjectpoint.Transform;
            }
        }

        /// <summary>
        /// The velocity handle sits along SpawnVel at 0.44 times its length. The radius handle is
        /// any point within 23 units of the circle of radius SpawnRadius*0.5. The highlights are
        /// cleared in Update before this runs, so the first spawner in list order wins.
        /// </summary>
        void UpdateSpawnerPlacement(ref Vector3 WorldPoint)
        {
            // Handles are searched only when neither kind of spawner drag is active. During a drag
            // the dragged spawner's highlight is restored instead.
            if(VelDragSpawner == null && SizeDragSpawner == null)
            {
                for(int i=0; i<Game.GameMan.CurLevelInfo.SpawnPoints.Count; i++)
                {
                    if(VelDragSpawnerHighlight == null)
                    {
                        GameManager.VortonSpawner VortonSpawner = Game.GameMan.CurLevelInfo.SpawnPoints[i];

                        // The velocity handle lies 0.44 of the speed along SpawnVel's direction. A
                        // spawner at the origin with SpawnVel (20,0,0) has its handle at
                        // (8.8,0,0).
                        float Length = VortonSpawner.SpawnVel.Length() * 0.44f;

                        Vector3 Dir = VortonSpawner.SpawnVel;
                        GameFramework.FrameworkGameManager.SafeNormalize(ref Dir);
                        Vector3 Slider = VortonSpawner.SpawnPos + Dir * Length;

                        Vector3 Diff = Slider - WorldPoint;

                        // The velocity handle uses a 15-unit pick radius in full 3D. When it is
                        // hit, any ring highlight set earlier this frame is cleared.
                        if(Diff.LengthSquared() < 15*15)
                        {   
                            VelDragSpawnerHighlight = VortonSpawner;
                            SizeDragSpawnerHighlight = null;
                        }
                        else
                        {
                            Diff = VortonSpawner.SpawnPos - WorldPoint;
                            // The ring band is the drawn radius plus or minus 23. With SpawnRadius
                            // 80, a cursor from 17 to 63 units from the centre selects the ring.
                            if (Math.Abs(VortonSpawner.SpawnRadius * 0.5f - Diff.Length()) < 23)
                            {
                                SizeDragSpawnerHighlight = VortonSpawner;
                            }
                        }

                    }
                }
            }
            else
            {
                if(VelDragSpawner != null)
                {
                    VelDragSpawnerHighlight = VelDragSpawner;
                }
                else if(SizeDragSpawner != null)
                {
                    SizeDragSpawnerHighlight = SizeDragSpawner;
                }
            }

            if(SizeDragSpawnerHighlight != null)
            {
                // SpawnLife changes by 0.25 every frame a shoulder is held, with no press-edge
                // test. The new value is shown in the spawner's label in Render.
                if(GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.LeftShoulder == ButtonState.Pressed)
                {
                    SizeDragSpawnerHighlight.SpawnLife -= 0.25f;
                }
                if(GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.RightShoulder == ButtonState.Pressed)
                {
                    SizeDragSpawnerHighlight.SpawnLife += 0.25f;
                }
            }

            // Holding A keeps a drag going; releasing it ends the drag. B on its press edge
            // deletes the highlighted spawner and rebuilds the spawn area, and the delete also
            // ends any drag.
            if(GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.A == ButtonState.Pressed)
            {
                // A starts a drag of only one handle type at a time. A velocity drag isn't started
                // while a radius drag is active, and the reverse also holds.
                if(VelDragSpawnerHighlight != null && SizeDragSpawner == null)
                {
                    VelDragSpawner = VelDragSpawnerHighlight;
                }
                else if(SizeDragSpawnerHighlight != null && VelDragSpawner == null)
                {
                    SizeDragSpawner = SizeDragSpawnerHighlight;
                }
            }
            else
            {
                if(GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.B == ButtonState.Pressed)
                {
                    if(GameFramework.GameFrame.LastPadState[PadIndex].Buttons.B == ButtonState.Released)
                    {
                        if(VelDragSpawnerHighlight != null)
                        {
                            Game.GameMan.CurLevelInfo.SpawnPoints.Remove(VelDragSpawnerHighlight);
                            // SetSpawnArea is called after every spawner add or remove in this
                            // class, so any area derived from the spawn list tracks the change.
                            Game.GameMan.CurLevelInfo.SetSpawnArea();
                        }
                        else if(SizeDragSpawnerHighlight != null)
                        {
                            Game.GameMan.CurLevelInfo.SpawnPoints.Remove(SizeDragSpawnerHighlight);
                            Game.GameMan.CurLevelInfo.SetSpawnArea();
                        }
                    }
                }
                VelDragSpawner = null;
                SizeDragSpawner = null;
            }

            if(VelDragSpawner != null)
            {
                Vector3 NewCursorWorldPoint = LE_WorldPoint();

                Vector3 Diff = NewCursorWorldPoint - VelDragSpawner.SpawnPos;
                // Dragging sets SpawnVel so the drawn arrow, scaled by 0.45, reaches the cursor.
                // For example, a cursor 9 units away gives a speed of 20. The pick test uses 0.44,
                // so the handle sits slightly inside the arrow tip.
                float Length = Diff.Length() / 0.45f;
                GameFramework.FrameworkGameManager.SafeNormalize(ref Diff);
                VelDragSpawner.SpawnVel = Length * Diff;
            }

            if (SizeDragSpawner != null)
            {
                Vector3 NewCursorWorldPoint = LE_WorldPoint();

                Vector3 Diff = NewCursorWorldPoint - SizeDragSpawner.SpawnPos;
                float Length = Diff.Length();

                // The radius is twice the cursor distance because the circle is drawn at
                // SpawnRadius*0.5. A cursor 40 units out sets SpawnRadius to 80.
                SizeDragSpawner.SpawnRadius = Length*2;
            }
        }

        /// <summary>
        /// This sums straight segment lengths of the main spline from FirstPt up to LastPt without
        /// wrapping, and LastPt must be a valid index. For points (0,0), (3,4) and (3,10), the
        /// distance from 0 to 2 is 5 + 6 = 11.
        /// </summary>
        public float MainPathDistBetween(int FirstPt, int LastPt)
        {
            float ReturnVal = 0;

            for(int i=FirstPt; i<LastPt; i++)
            {
                Vector3 Diff = Game.GameMan.CurLevelInfo.Splinepoints[i].Point - Game.GameMan.CurLevelInfo.Splinepoints[i+1].Point;
                ReturnVal += Diff.Length();
            }

            return ReturnVal;
        }

        /// <summary>
        /// Tests whether segment a1-a2 crosses segment b1-b2 in the XY plane only; Z is ignored in
        /// the cross products. Parallel or collinear segments return false even if they overlap.
        /// When the result is false, intersection is left at zero.
        /// </summary>
        public bool Intersects(Vector3 a1, Vector3 a2, Vector3 b1, Vector3 b2, out Vector3 intersection)
        {
            intersection = Vector3.Zero;

            // b and d are the two segments as direction vectors, so the fractions t and u below
            // are measured against their full lengths.
            Vector3 b = a2 - a1;
            Vector3 d = b2 - b1;
            // This is the 2D cross product of b and d. It is zero exactly when the segments are
            // parallel in XY, and the parallel test just below returns early in that case.
            float bDotDPerp = b.X * d.Y - b.Y * d.X;

            // if b dot d == 0, it means the lines are parallel so have infinite intersection points
            if (bDotDPerp == 0)
                return false;

            // c runs from the start of segment a to the start of segment b. Both fractions are
            // solved from it.
            Vector3 c = b1 - a1;
            // t is the fraction along a1-a2 and u the fraction along b1-b2. Both must lie in
            // [0,1], ends included, so a spline point that sits exactly on a checkpoint line
            // counts as a crossing. For example, a1=(0,0), a2=(10,0), b1=(5,-5), b2=(5,5) gives a
            // denominator of 100, t=0.5, u=0.5 and an intersection at (5,0).
            float t = (c.X * d.Y - c.Y * d.X) / bDotDPerp;
            if (t < 0 || t > 1)
                return false;

            float u = (c.X * b.Y - c.Y * b.X) / bDotDPerp;
            if (u < 0 || u > 1)
                return false;

            // The crossing point is placed along segment a, so its Z is interpolated from a1 and
            // a2 rather than from b.
            intersection = a1 + t * b;

            return true;
        }

        /// <summary>
        /// Called before saving. For every main spline point and side-path point it works out the
        /// index of the next checkpoint and the distance to it. The method assumes at least two
        /// checkpoints, since it indexes Checkpoints[0] and [1]. It also assumes at least one main
        /// spline point and that every path has valid FirstPt and LastPt values, so
        /// CullUselessPaths must run first.
        /// </summary>
        public void SetPathDistances()
        {
            // The first pass measures each side path. It reads main points at FirstPt and LastPt
            // and its own first and last points, so every path must have at least one point.
            for (int i = 0; i < Game.GameMan.CurLevelInfo.PathPoints.Count; i++)
            {
                Path P = Game.GameMan.CurLevelInfo.PathPoints[i];

                // A side path's length is its internal segments plus the two connector legs from
                // main point FirstPt to its first point and from its last point back to main point
                // LastPt.
                Vector3 Diff = P.Splinepoints[0].Point - Game.GameMan.CurLevelInfo.Splinepoints[P.FirstPt].Point;
                Vector3 Diff2 = P.Splinepoints[P.Splinepoints.Count - 1].Point - Game.GameMan.CurLevelInfo.Splinepoints[P.LastPt].Point;
                float Dist0 = Diff.Length();
                float DistLast = Diff2.Length();
                // Example: connector legs of 3 and 4 plus internal segments totalling 10 give a
                // PathLength of 17.
                float PathLength = Dist0 + DistLast;

                for (int j = 0; j < P.Splinepoints.Count - 1; j++)
                {
                    Vector3 Diff3 = P.Splinepoints[j].Point - P.Splinepoints[j + 1].Point;
                    PathLength += Diff3.Length();
                }

                P.PathLength = PathLength;
                // MainPathLength only sums forward from FirstPt to LastPt. When LastPt <= FirstPt
                // the loop never runs and the value is 0.
                P.MainPathLength = MainPathDistBetween(P.FirstPt, P.LastPt);
            }

            // This is the midpoint of checkpoint 0. The start spline index is the main point
            // nearest to it, found by squared distance; on a tie the earliest point wins.
            Vector3 Checkpoint0Mid = Game.GameMan.CurLevelInfo.Checkpoints[0].Begin + (Game.GameMan.CurLevelInfo.Checkpoints[0].End - Game.GameMan.CurLevelInfo.Checkpoints[0].Begin) * 0.5f;

            // The search starts from the largest float, so the first main point always becomes the
            // initial best.
            float ClosestSoFar = float.MaxValue;
            Game.GameMan.CurLevelInfo.StartSplineIndex = 0;

            for (int i = 0; i < Game.GameMan.CurLevelInfo.Splinepoints.Count; i++)
            {
                Vector3 Dif = Checkpoint0Mid - Game.GameMan.CurLevelInfo.Splinepoints[i].Point;

                if (Dif.LengthSquared() < ClosestSoFar)
                {
                    Game.GameMan.CurLevelInfo.StartSplineIndex = i;
                    ClosestSoFar = Dif.LengthSquared();
                }
            }

            Vector3 TestIntersection = new Vector3();
            Vector3 EndPoint;

            // If the segment leaving the nearest point already crosses checkpoint 0, that point
            // lies before the line. The start moves one step forward, wrapping to 0 at the end, so
            // counting begins past checkpoint 0.
            int NextIndex = Game.GameMan.CurLevelInfo.StartSplineIndex;
            // The last main point's outgoing segment wraps to point 0, matching the closed loop
            // drawn in Render.
            if (NextIndex < Game.GameMan.CurLevelInfo.Splinepoints.Count - 1)
            {
                EndPoint = Game.GameMan.CurLevelInfo.Splinepoints[NextIndex + 1].Point;
            }
            else
            {
                EndPoint = Game.GameMan.CurLevelInfo.Splinepoints[0].Point;
            }

            if (Intersects(Game.GameMan.CurLevelInfo.Splinepoints[NextIndex].Point, EndPoint, Game.GameMan.CurLevelInfo.Checkpoints[0].Begin, Game.GameMan.CurLevelInfo.Checkpoints[0].End, out TestIntersection))
            {
                if(NextIndex < Game.GameMan.CurLevelInfo.Splinepoints.Count - 1)
                {
                    Game.GameMan.CurLevelInfo.StartSplineIndex += 1;
                }
                else
                {
                    Game.GameMan.CurLevelInfo.StartSplineIndex = 0;
                }
            }

            // The first target after the start is checkpoint 1. Each point is labelled with the
            // checkpoint still ahead of it, and only then is its outgoing segment tested. So the
            // point just before a line keeps the old target and the point after it gets the next
            // one.
            int NextCheckpoint = 1;
            // The first loop runs from the start index to the end of the list, and the next loop
            // continues from 0. Every main point is labelled exactly once, in lap order.
            for (int i = Game.GameMan.CurLevelInfo.StartSplineIndex; i < Game.GameMan.CurLevelInfo.Splinepoints.Count; i++)
            {
                Game.GameMan.CurLevelInfo.Splinepoints[i].NextCheckpoint = NextCheckpoint;

                if (i < Game.GameMan.CurLevelInfo.Splinepoints.Count - 1)
                {
                    EndPoint = Game.GameMan.CurLevelInfo.Splinepoints[i + 1].Point;
                }
                else
                {
                    EndPoint = Game.GameMan.CurLevelInfo.Splinepoints[0].Point;
                }

                // Only the current target checkpoint is tested. A segment that also crosses a
                // later checkpoint's line doesn't advance the target twice.
                if (Intersects(Game.GameMan.CurLevelInfo.Splinepoints[i].Point, EndPoint, Game.GameMan.CurLevelInfo.Checkpoints[NextCheckpoint].Begin, Game.GameMan.CurLevelInfo.Checkpoints[NextCheckpoint].End, out TestIntersection))
                {
                    NextCheckpoint++;

                    // The next-checkpoint index wraps to 0 after the last checkpoint. Checkpoint 0
                    // is therefore both the start line and the final target of a lap.
                    if (NextCheckpoint >= Game.GameMan.CurLevelInfo.Checkpoints.Count)
                    {
                        NextCheckpoint = 0;
                    }
                }
            }

            // This is the second half of the lap walk: points before the start index, continuing
            // with the same NextCheckpoint counter. The last main point's segment wraps to point
            // 0, so the spline is treated as a closed loop.
            for (int i = 0; i < Game.GameMan.CurLevelInfo.StartSplineIndex; i++)
            {
                Game.GameMan.CurLevelInfo.Splinepoints[i].NextCheckpoint = NextCheckpoint;

                if (i < Game.GameMan.CurLevelInfo.Splinepoints.Count - 1)
                {
                    EndPoint = Game.GameMan.CurLevelInfo.Splinepoints[i + 1].Point;
                }
                else
                {
                    EndPoint = Game.GameMan.CurLevelInfo.Splinepoints[0].Point;
                }

                if (Intersects(Game.GameMan.CurLevelInfo.Splinepoints[i].Point, EndPoint, Game.GameMan.CurLevelInfo.Checkpoints[NextCheckpoint].Begin, Game.GameMan.CurLevelInfo.Checkpoints[NextCheckpoint].End, out TestIntersection))
                {
                    NextCheckpoint++;

                    if (NextCheckpoint >= Game.GameMan.CurLevelInfo.Checkpoints.Count)
                    {
                        NextCheckpoint = 0;
                    }
                }
            }

            // This looks backwards from the start index for the first point whose target differs
            // from the start point's. Distances are accumulated walking backwards from there, so
            // each run of points that share a target is entered from its end nearest the
            // checkpoint.
            int StartIndex = -1;

            if (Game.GameMan.CurLevelInfo.Splinepoints.Count > 0)
            {
                // The loop starts at StartSplineIndex itself, which always matches, so the first
                // real comparison is with the point before it.
                for (int i = Game.GameMan.CurLevelInfo.StartSplineIndex; i >= 0; i--)
                {
                    if (Game.GameMan.CurLevelInfo.Splinepoints[i].NextCheckpoint != Game.GameMan.CurLevelInfo.Splinepoints[Game.GameMan.CurLevelInfo.StartSplineIndex].NextCheckpoint)
                    {
                        StartIndex = i;
                        break;
                    }
                }
            }

            // If no change was found going back to index 0, the search continues from the top of
            // the list down to just past the start index.
            if (StartIndex < 0)
            {
                for (int i = Game.GameMan.CurLevelInfo.Splinepoints.Count - 1; i > Game.GameMan.CurLevelInfo.StartSplineIndex; i--)
                {
                    if (Game.GameMan.CurLevelInfo.Splinepoints[i].NextCheckpoint != Game.GameMan.CurLevelInfo.Splinepoints[Game.GameMan.CurLevelInfo.StartSplineIndex].NextCheckpoint)
                    {
                        StartIndex = i;
                        break;
                    }
                }
            }

            // If every point shares one target (for example with only two checkpoints and no
            // crossing found), the walk begins at 0.
            if (StartIndex < 0)
            {
                StartIndex = 0;
            }

            float DistToCheckpoint = 0;

            int LastCheckpoint = -1;
            Vector3 LastPoint = new Vector3();

            // This walks backwards, wrapping from 0 to Count-1, without resetting LastCheckpoint
            // between the two loops. The first point of each run takes the straight-line distance
            // to its checkpoint's midpoint. Every earlier point adds its segment length to the
            // running total. Example: a point 30 from the midpoint followed backwards by points 10
            // and then 20 apart gives distances 30, 40 and 60.
            if (Game.GameMan.CurLevelInfo.Splinepoints.Count > 0)
            {
                // Walking backwards means each run of points with the same target is met first at
                // its point nearest that checkpoint. The distance is then built up away from the
                // line.
                for (int i = StartIndex; i >= 0; i--)
                {
                    if (LastCheckpoint != Game.GameMan.CurLevelInfo.Splinepoints[i].NextCheckpoint)
                    {
                        LastCheckpoint = Game.GameMan.CurLevelInfo.Splinepoints[i].NextCheckpoint;
                        Vector3 Dif = Game.GameMan.CurLevelInfo.Splinepoints[i].Point - (Game.GameMan.CurLevelInfo.Checkpoints[LastCheckpoint].Begin + (Game.GameMan.CurLevelInfo.Checkpoints[LastCheckpoint].End - Game.GameMan.CurLevelInfo.Checkpoints[LastCheckpoint].Begin) * 0.5f);
                        DistToCheckpoint = Dif.Length();

                        Game.GameMan.CurLevelInfo.Splinepoints[i].DistToCheckpoint = DistToCheckpoint;

                        LastPoint = Game.GameMan.CurLevelInfo.Splinepoints[i].Point;
                    }
                    else
                    {
                        Vector3 Dif = Game.GameMan.CurLevelInfo.Splinepoints[i].Point - LastPoint;
                        DistToCheckpoint += Dif.Length();

                        LastPoint = Game.GameMan.CurLevelInfo.Splinepoints[i].Point;

                        Game.GameMan.CurLevelInfo.Splinepoints[i].DistToCheckpoint = DistToCheckpoint;
                    }
                }
            }

            // This continues the backward walk from the top of the list down to just past
            // StartIndex, so every main point gets a distance once.
            for (int i = Game.GameMan.CurLevelInfo.Splinepoints.Count-1; i > StartIndex; i--)
            {
                if (LastCheckpoint != Game.GameMan.CurLevelInfo.Splinepoints[i].NextCheckpoint)
                {
                    LastCheckpoint = Game.GameMan.CurLevelInfo.Splinepoints[i].NextCheckpoint;
                    Vector3 Dif = Game.GameMan.CurLevelInfo.Splinepoints[i].Point - (Game.GameMan.CurLevelInfo.Checkpoints[LastCheckpoint].Begin + (Game.GameMan.CurLevelInfo.Checkpoints[LastCheckpoint].End - Game.GameMan.CurLevelInfo.Checkpoints[LastCheckpoint].Begin) * 0.5f);
                    DistToCheckpoint = Dif.Length();

                    Game.GameMan.CurLevelInfo.Splinepoints[i].DistToCheckpoint = DistToCheckpoint;

                    LastPoint = Game.GameMan.CurLevelInfo.Splinepoints[i].Point;
                }
                else
                {
                    Vector3 Dif = Game.GameMan.CurLevelInfo.Splinepoints[i].Point - LastPoint;
                    DistToCheckpoint += Dif.Length();

                    LastPoint = Game.GameMan.CurLevelInfo.Splinepoints[i].Point;

                    Game.GameMan.CurLevelInfo.Splinepoints[i].DistToCheckpoint = DistToCheckpoint;
                }
            }

            // Side-path points are walked backwards from the join at main point LastPt, inheriting
            // that point's target and distance. A segment that crosses the line of the checkpoint
            // behind the current target makes the target step back to it, wrapping to the last
            // one. The distance then restarts from that checkpoint's midpoint, and j++ retests the
            // same point against the checkpoint behind the new target.
            for (int i = 0; i < Game.GameMan.CurLevelInfo.PathPoints.Count; i++)
            {
                Path P = Game.GameMan.CurLevelInfo.PathPoints[i];

                // A side path is seeded from its rejoin point: it starts with that main point's
                // target and distance and walks back toward FirstPt.
                Vector3 EndPoint2 = Game.GameMan.CurLevelInfo.Splinepoints[P.LastPt].Point;
                int NextCheckpoint2 = Game.GameMan.CurLevelInfo.Splinepoints[P.LastPt].NextCheckpoint;
                float DistToCheckpoint2 = Game.GameMan.CurLevelInfo.Splinepoints[P.LastPt].DistToCheckpoint;

                for (int j = P.Splinepoints.Count - 1; j >= 0; j--)
                {
                    Vector3 StartPoint = P.Splinepoints[j].Point;

                    // This is the checkpoint behind the current target, wrapping below zero. With
                    // 4 checkpoints and target 0, it is checkpoint 3.
                    int PrevCheckpoint2 = (NextCheckpoint2 + Game.GameMan.CurLevelInfo.Checkpoints.Count - 1) % Game.GameMan.CurLevelInfo.Checkpoints.Count;
                    if (Intersects(EndPoint2, StartPoint, Game.GameMan.CurLevelInfo.Checkpoints[PrevCheckpoint2].Begin, Game.GameMan.CurLevelInfo.Checkpoints[PrevCheckpoint2].End, out TestIntersection))
                    {
                        DistToCheckpoint2 = 0;
                        NextCheckpoint2 -= 1;

                        if (NextCheckpoint2 < 0)
                        {
                            NextCheckpoint2 = Game.GameMan.CurLevelInfo.Checkpoints.Count - 1;
                        }

                        DistToCheckpoint2 = 0;
                        EndPoint2 = Game.GameMan.CurLevelInfo.Checkpoints[NextCheckpoint2].Begin + 0.5f * (Game.GameMan.CurLevelInfo.Checkpoints[NextCheckpoint2].End - Game.GameMan.CurLevelInfo.Checkpoints[NextCheckpoint2].Begin);
                        // j++ cancels the loop's j--, so the same path point is measured again,
                        // now from the checkpoint midpoint.
                        j++;
                    }
                    else
                    {
                        // The distance grows by the leg from the point just processed, or from a
                        // checkpoint midpoint after a crossing, back to this point.
                        Vector3 Dif = EndPoint2 - StartPoint;
                        DistToCheckpoint2 += Dif.Length();
                        P.Splinepoints[j].DistToCheckpoint = DistToCheckpoint2;
                        P.Splinepoints[j].NextCheckpoint = NextCheckpoint2;
                        EndPoint2 = P.Splinepoints[j].Point;
                    }
                }
            }
        }

        /// <summary>
        /// Removes paths that were never closed (LastPt -1), have a negative start, or have no
        /// points. i-- keeps the index on the element that moved into the removed slot.
        /// </summary>
        public void CullUselessPaths()
        {
            // Paths are dropped on three conditions: an open end, a negative start, or no points.
            // The null test comes before Count, so a null list is removed rather than
            // dereferenced.
            for(int i=0; i<Game.GameMan.CurLevelInfo.PathPoints.Count; i++)
            {
                Path path = Game.GameMan.CurLevelInfo.PathPoints[i];
                if(path.LastPt < 0 || 
                   path.FirstPt < 0 ||
                   path.Splinepoints == null ||
                   path.Splinepoints.Count == 0)
                {
                    Game.GameMan.CurLevelInfo.PathPoints.Remove(path);
                    i--;
                }
            }
        }

        /// <summary>
        /// Main spline points take priority over side-path points when highlighting; both use a
        /// 5-unit pick radius. DragSplinePointHighlightPath stays null for a main point.
        /// </summary>
        void UpdateSplinepointPlacement(ref Vector3 WorldPoint)
        {
            if(DragSplinepoint == null)
            {
                DragSplinepointHighlight = null;
                DragSplinePointHighlightPath = null;

                // Main points are searched first in list order. The side-path search below only
                // fills the highlight if no main point was within 5 units.
                for(int i=0; i<Game.GameMan.CurLevelInfo.Splinepoints.Count; i++)
                {
                    if(DragSplinepointHighlight == null)
                    {
                        SplinePoint Splinepoint = Game.GameMan.CurLevelInfo.Splinepoints[i];

                        // The pick distance here is full 3D, unlike the XY-only tests for objects,
                        // bridges and barriers.
                        Vector3 Diff = Splinepoint.Point - WorldPoint;

                        if(Diff.LengthSquared() < 5*5)
                        {   
                            DragSplinepointHighlight = Splinepoint;
                        }
                    }
                }

                foreach (Path p in Game.GameMan.CurLevelInfo.PathPoints)
                {
                    for(int i=0; i<p.Splinepoints.Count; i++)
                    {
                        if(DragSplinepointHighlight == null)
                        {
                            SplinePoint Splinepoint = p.Splinepoints[i];

                            Vector3 Diff = Splinepoint.Point - WorldPoint;

                            if(Diff.LengthSquared() < 5*5)
                            {   
                                DragSplinepointHighlight = Splinepoint;
                                DragSplinePointHighlightPath = p;
                            }
                        }
                    }
                }
            }
            else
            {
                DragSplinepointHighlight = DragSplinepoint;
            }

            if(GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.A == ButtonState.Pressed)
            {
                if(DragSplinepointHighlight != null)
                {
                    DragSplinepoint = DragSplinepointHighlight;
                    // Grabbing a point also sets CurPath to its owning path, or to null for a main
                    // point. X then edits that list, and any path left open keeps LastPt -1 until
                    // CullUselessPaths drops it at save.
                    CurPath = DragSplinePointHighlightPath;
                }
            }
            else
            {
                if(GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.B == ButtonState.Pressed &&
                   GameFramework.GameFrame.LastPadState[PadIndex].Buttons.B == ButtonState.Released)
                {
                    if(DragSplinepointHighlight != null)
                    {
                        // Deleting a main point shifts every path's FirstPt and LastPt that lie
                        // after it down by one, so they keep pointing at the same points. A path
                        // anchored on the deleted point itself is left with its index unchanged.
                        if(DragSplinePointHighlightPath == null)
                        {
                            for(int i=0; i<Game.GameMan.CurLevelInfo.Splinepoints.Count; i++)
                            {
                                if(Game.GameMan.CurLevelInfo.Splinepoints[i] == DragSplinepointHighlight)
                                {
                                    foreach (Path p in Game.GameMan.CurLevelInfo.PathPoints)
                                    {
                                        if(p.FirstPt > i) p.FirstPt--;
                                        if(p.LastPt > i) p.LastPt--;
                                    }
                                    break;
                                }
                            }

                            // The removal happens after the index fix-up so the search above can
                            // still find the point's position.
                            Game.GameMan.CurLevelInfo.Splinepoints.Remove(DragSplinepointHighlight);
                        }
                        else
                        {
                            // Removing a side-path point needs no index fix-up, because paths
                            // refer only to main points by index.
                            DragSplinePointHighlightPath.Splinepoints.Remove(DragSplinepointHighlight);
                        }
                    }
                }
                else
                {
                    DragSplinepoint = null;
                }
            }

            if(DragSplinepoint != null)
            {
                Vector3 NewCursorWorldPoint = LE_WorldPoint();
                // The dragged point takes the cursor's world point, which always has Z 0.
                DragSplinepoint.Point = NewCursorWorldPoint;
            }
        }

        /// <summary>
        /// A checkpoint's End is tested before its Begin, with a 25-unit radius on full 3D
        /// distance. When both ends are in range, End wins. CP_HighlightEnd records which end a
        /// drag moves.
        /// </summary>
        void UpdateCheckpointPlacement(ref Vector3 WorldPoint)
        {
            if(DragCheckpoint == null)
            {
                DragCheckpointHighlight = null;

                for(int i=0; i<Game.GameMan.CurLevelInfo.Checkpoints.Count; i++)
                {
                    if(DragCheckpointHighlight == null)
                    {
                        CheckPoint Checkpoint = Game.GameMan.CurLevelInfo.Checkpoints[i];

                        // The End is tested first with a 25-unit radius, a wider pick than the 5
                        // units used for spline, bridge and barrier points.
                        Vector3 Diff = Checkpoint.End - WorldPoint;

                        if(Diff.LengthSquared() < 25*25)
                        {   
                            DragCheckpointHighlight = Checkpoint;
                            CP_HighlightEnd = true;
                        }
                        else
                        {
                            Diff = Diff = Checkpoint.Begin - WorldPoint;

                            if(Diff.LengthSquared() < 25*25)
                            {   
                                DragCheckpointHighlight = Checkpoint;
                                CP_HighlightEnd = false;
                            }
                        }
                    }
                }
            }
            else
            {
                // While a checkpoint is dragged it stays highlighted, and CP_HighlightEnd keeps
                // the end chosen when the drag began.
                DragCheckpointHighlight = DragCheckpoint;
            }

            if(GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.A == ButtonState.Pressed)
            {
                if( DragCheckpointHighlight != null )
                {
                    DragCheckpoint = DragCheckpointHighlight;
                }
            }
            else
            {
                if(GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.B == ButtonState.Pressed &&
                   GameFramework.GameFrame.LastPadState[PadIndex].Buttons.B == ButtonState.Released)
                {
                    if(DragCheckpointHighlight != null)
                    {
                        Game.GameMan.CurLevelInfo.Checkpoints.Remove(DragCheckpointHighlight);
                    }
                }
                else
                {
                    // When neither A nor the B press edge is present, the drag ends. Holding B
                    // after its first frame also ends it.
                    DragCheckpoint = null;
                }
            }

            // The shoulder buttons move the highlighted checkpoint one place earlier or later in
            // the list, once per press. List order is the lap order used by SetPathDistances and
            // the numbers drawn on screen. The search loop leaves i equal to Count when the item
            // isn't found, which the bounds checks reject.
            if (DragCheckpointHighlight != null)
            {
                if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.LeftShoulder == ButtonState.Pressed)
                {
                    if (GameFramework.GameFrame.LastPadState[PadIndex].Buttons.LeftShoulder == ButtonState.Released)
                    {
                        int i = 0;
                        for (i = 0; i < Game.GameMan.CurLevelInfo.Checkpoints.Count; i++)
                        {
                            if (Game.GameMan.CurLevelInfo.Checkpoints[i] == DragCheckpointHighlight)
                            {
                                break;
                            }
                        }

                        // A checkpoint already at index 0 isn't moved, so the first checkpoint
                        // can't be pushed before the start of the list.
                        if (i > 0)
                        {
                            Game.GameMan.CurLevelInfo.Checkpoints.Remove(DragCheckpointHighlight);
                            Game.GameMan.CurLevelInfo.Checkpoints.Insert(i - 1, DragCheckpointHighlight);
                        }
                    }
                }

                if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.RightShoulder == ButtonState.Pressed)
                {
                    if (GameFramework.GameFrame.LastPadState[PadIndex].Buttons.RightShoulder == ButtonState.Released)
                    {
                        int i = 0;
                        for (i = 0; i < Game.GameMan.CurLevelInfo.Checkpoints.Count; i++)
                        {
                            if (Game.GameMan.CurLevelInfo.Checkpoints[i] == DragCheckpointHighlight)
                            {
                                break;
                            }
                        }

                        // A checkpoint at the last index isn't moved later.
                        if (i < Game.GameMan.CurLevelInfo.Checkpoints.Count - 1)
                        {
                            Game.GameMan.CurLevelInfo.Checkpoints.Remove(DragCheckpointHighlight);
                            Game.GameMan.CurLevelInfo.Checkpoints.Insert(i + 1, DragCheckpointHighlight);
                        }
                    }
                }
            }
  
            if (DragCheckpoint != null)
            {
                Vector3 NewCursorWorldPoint = LE_WorldPoint();
                if (CP_HighlightEnd)
                {
                    // Only the selected end moves. The other end stays put, so dragging changes
                    // both the line's length and its direction.
                    DragCheckpoint.End = NewCursorWorldPoint;
                }
                else
                {
                    DragCheckpoint.Begin = NewCursorWorldPoint;
                }
            }
        }

        /// <summary>
        /// This follows the checkpoint pattern but picks ends within 5 units in XY and has no
        /// reordering. The shared BP_HighlightEnd records the selected end.
        /// </summary>
        void UpdateBarrierpointPlacement(ref Vector3 WorldPoint)
        {
            if (DragBarrierpoint == null)
            {
                DragBarrierpointHighlight = null;

                for (int i = 0; i < Game.GameMan.CurLevelInfo.Barrierpoints.Count; i++)
                {
                    if (DragBarrierpointHighlight == null)
                    {
                        BarrierPoint Barrierpoint = Game.GameMan.CurLevelInfo.Barrierpoints[i];

                        Vector3 Diff = Barrierpoint.End - WorldPoint;
                        // Zeroing Z means a barrier end at any height is picked from the top-down
                        // view.
                        Diff.Z = 0;

                        if (Diff.LengthSquared() < 5 * 5)
                        {
                            DragBarrierpointHighlight = Barrierpoint;
                            BP_HighlightEnd = true;
                        }
                        else
                        {
                            Diff = Diff = Barrierpoint.Begin - WorldPoint;
                            Diff.Z = 0;

                            if (Diff.LengthSquared() < 5 * 5)
                            {
                                DragBarrierpointHighlight = Barrierpoint;
                                BP_HighlightEnd = false;
                            }
                        }
                    }
                }
            }
            else
            {
                DragBarrierpointHighlight = DragBarrierpoint;
            }

            if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.A == ButtonState.Pressed)
            {
                if (DragBarrierpointHighlight != null)
                {
                    DragBarrierpoint = DragBarrierpointHighlight;
                }
            }
            else
            {
                if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.B == ButtonState.Pressed &&
                    GameFramework.GameFrame.LastPadState[PadIndex].Buttons.B == ButtonState.Released)
                {
                    if (DragBarrierpointHighlight != null)
                    {
                        Game.GameMan.CurLevelInfo.Barrierpoints.Remove(DragBarrierpointHighlight);
                    }
                }
                else
                {
                    DragBarrierpoint = null;
                }
            }

            // The dragged end takes the cursor point at Z 0. The other end is unchanged.
            if (DragBarrierpoint != null)
            {
                Vector3 NewCursorWorldPoint = LE_WorldPoint();
                if (BP_HighlightEnd)
                {
                    DragBarrierpoint.End = NewCursorWorldPoint;
                }
                else
                {
                    DragBarrierpoint.Begin = NewCursorWorldPoint;
                }
            }
        }

        /// <summary>
        /// Bridge points share BP_HighlightEnd with barrier points. Only one mode runs per frame,
        /// so each drag reads the flag set by its own search.
        /// </summary>
        void UpdateBridgepointPlacement(ref Vector3 WorldPoint)
        {
            // Each search picks the first bridge whose End, or failing that whose Begin, lies
            // within 5 units in XY.
            if (DragBridgepoint == null)
            {
                DragBridgepointHighlight = null;

                for (int i = 0; i < Game.GameMan.CurLevelInfo.Bridgepoints.Count; i++)
                {
                    if (DragBridgepointHighlight == null)
                    {
                        BridgePoint Bridgepoint = Game.GameMan.CurLevelInfo.Bridgepoints[i];

                        Vector3 Diff = Bridgepoint.End - WorldPoint;
                        // Height is ignored in the pick test, as for barriers.
                        Diff.Z = 0;

                        if (Diff.LengthSquared() < 5 * 5)
                        {
                            DragBridgepointHighlight = Bridgepoint;
                            BP_HighlightEnd = true;
                        }
                        else
                        {
                            Diff = Diff = Bridgepoint.Begin - WorldPoint;
                            Diff.Z = 0;

                            if (Diff.LengthSquared() < 5 * 5)
                            {
                                DragBridgepointHighlight = Bridgepoint;
                                BP_HighlightEnd = false;
                            }
                        }
                    }
                }
            }
            else
            {
                DragBridgepointHighlight = DragBridgepoint;
            }

            if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.A == ButtonState.Pressed)
            {
                if (DragBridgepointHighlight != null)
                {
                    DragBridgepoint = DragBridgepointHighlight;
                }
            }
            else
            {
                if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.B == ButtonState.Pressed &&
                    GameFramework.GameFrame.LastPadState[PadIndex].Buttons.B == ButtonState.Released)
                {
                    if (DragBridgepointHighlight != null)
                    {
                        Game.GameMan.CurLevelInfo.Bridgepoints.Remove(DragBridgepointHighlight);
                    }
                }
                else
                {
                    DragBridgepoint = null;
                }
            }

            // The dragged end follows the cursor, which places it at Z 0.
            if (DragBridgepoint != null)
            {
                Vector3 NewCursorWorldPoint = LE_WorldPoint();
                if (BP_HighlightEnd)
                {
                    DragBridgepoint.End = NewCursorWorldPoint;
                }
                else
                {
                    DragBridgepoint.Begin = NewCursorWorldPoint;
                }
            }
        }

        /// <summary>
        /// The triggers control camera height except in object mode while an object is highlighted.
        /// In that case the zoom code in Update is skipped.
        /// </summary>
        bool TriggersControlHeight()
        {
            if(Mode == eLE_Mode.ObjectPlacement)
            {
                if(DragObjectpointHighlight != null)
                {
                    return false;
                }
            }

            return true;
        }

        public void Update()
        {
            // The editor does nothing unless the camera is in level-editing mode, so Update can be
            // called every frame regardless of game state.
            if(GameFramework.GameFrame.GameCamera.mMode != GameFramework.Camera.CameraMode.LevelEditing)
            {
                return;
            }

            // Player pad indices appear to be 1-based, with 0 or below clamped to pad 0.
            PadIndex = Game.GameMan.Players[0].PadIndex - 1;
            if(PadIndex < 0)
            {
                PadIndex = 0;
            }

            // The debug view is switched on every frame the editor runs.
            Game.GameMan.DebugViewEnabled = true;

            // The triggers zoom the camera unless an object is highlighted in object mode, where
            // the right stick and shoulder buttons are used to edit it instead.
            if (TriggersControlHeight())
            {
                if (GameFramework.GameFrame.CurrentPadState[PadIndex].Triggers.Right > 0.1f)
                {
                    // The right trigger raises the camera, widening the view. With trigger 1,
                    // InputSpeed 0.5 and elapsed 0.016, LE_CamZ rises by 1.6 in that frame.
                    LE_CamZ += GameFramework.GameFrame.CurrentPadState[PadIndex].Triggers.Right * InputSpeed * Game.GameMan.ElapsedGameTime() * 200;
                    // With one input held, the rise of 0.1 per frame set against the easing toward
                    // 0.5 settles InputSpeed near 2.6, about five times its rest value.
                    InputSpeed += 0.1f;
                }

                if (GameFramework.GameFrame.CurrentPadState[PadIndex].Triggers.Left > 0.1f)
                {
                    // The left trigger lowers the camera by the same formula. No clamp on LE_CamZ
                    // is applied here.
                    LE_CamZ -= InputSpeed * GameFramework.GameFrame.CurrentPadState[PadIndex].Triggers.Left * Game.GameMan.ElapsedGameTime() * 200;
                    InputSpeed += 0.1f;
                }
            }

            // Left takes priority over right because of the else-if. The same holds for up over
            // down below.
            if (Game.MenuMan.Input.LeftPressedVal() > 0)
            {
                // At rest speed 0.5, full input and elapsed 0.016, the cursor moves 4.4 pixels in
                // the frame.
                LE_CursorPos.X -= InputSpeed * Game.MenuMan.Input.LeftPressedVal() * Game.GameMan.ElapsedGameTime() * 550;
                InputSpeed += 0.1f;
            }
            else if (Game.MenuMan.Input.RightPressedVal() > 0)
            {
                LE_CursorPos.X += InputSpeed * Game.MenuMan.Input.RightPressedVal() * Game.GameMan.ElapsedGameTime() * 550;
                InputSpeed += 0.1f;
            }

            // Pushing the cursor into the 30-pixel border pins it and scrolls the camera instead.
            // Screen Y grows downwards, so the Y scroll signs are inverted.
            if(LE_CursorPos.X < LE_Border)
            {
                LE_CursorPos.X = LE_Border;
                // Edge scrolling moves the camera by InputSpeed times 100 per unit of elapsed
                // time, regardless of how far the stick is pushed.
                LE_CamTargetPos.X -= InputSpeed * Game.GameMan.ElapsedGameTime() * 100;
            }
            if(LE_CursorPos.X > Game.MenuMan.GetScaledRenderWidth() - LE_Border)
            {
                LE_CursorPos.X = Game.MenuMan.GetScaledRenderWidth() - LE_Border;
                LE_CamTargetPos.X += InputSpeed * Game.GameMan.ElapsedGameTime() * 100;
            }

            if(Game.MenuMan.Input.UpPressedVal() > 0)
            {
                LE_CursorPos.Y -= InputSpeed * Game.MenuMan.Input.UpPressedVal() * Game.GameMan.ElapsedGameTime() * 550;
                InputSpeed += 0.1f;
            }
            else if(Game.MenuMan.Input.DownPressedVal() > 0)
            {
                LE_CursorPos.Y += InputSpeed *  Game.MenuMan.Input.DownPressedVal() * Game.GameMan.ElapsedGameTime() * 550;
                InputSpeed += 0.1f;
            }

            if(LE_CursorPos.Y < LE_Border)
            {
                LE_CursorPos.Y = LE_Border;
                // Screen top maps to world +Y, so holding the cursor at the top edge raises
                // LE_CamTargetPos.Y.
                LE_CamTargetPos.Y += InputSpeed * Game.GameMan.ElapsedGameTime() * 100;
            }
            if(LE_CursorPos.Y > Game.MenuMan.GetScaledRenderHeight() - LE_Border)
            {
                LE_CursorPos.Y = Game.MenuMan.GetScaledRenderHeight() - LE_Border;
                LE_CamTargetPos.Y -= InputSpeed * Game.GameMan.ElapsedGameTime() * 100;
            }

            // Each frame InputSpeed eases towards 0.5 by 1/22 of the gap, while each held input
            // adds 0.1. Holding a direction makes it build up, and releasing lets it settle back
            // to 0.5.
            InputSpeed = (21 * InputSpeed + 0.5f)/22;


            // Clicking the right stick on a main spline point opens a new side path there, seeded
            // with one point at the cursor. A second click on a main point closes the open path at
            // that index.
            if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.RightStick == ButtonState.Pressed &&
                GameFramework.GameFrame.LastPadState[PadIndex].Buttons.RightStick == ButtonState.Released)
            {
                // A right-stick click acts only in spline mode with a highlighted point. Because
                // the X branch is an else-if, an X press in the same frame is ignored.
                if (Mode == eLE_Mode.SplinePlacement)
                {
                    if (DragSplinepointHighlight != null)
                    {
                        if (CurPath == null)
                        {
                            // The highlight is matched by reference against the main list. A
                            // highlighted side-path point matches nothing, so no path is opened.
                            for (int i = 0; i < Game.GameMan.CurLevelInfo.Splinepoints.Count; i++)
                            {
                                if (Game.GameMan.CurLevelInfo.Splinepoints[i] == DragSplinepointHighlight)
                                {
                                    Path p = new Path();
                                    p.FirstPt = i;
                                    // -1 marks the new path as open until a second click closes
                                    // it.
                                    p.LastPt = -1;

                                    SplinePoint splinePoint = new SplinePoint();

                                    splinePoint.Point = LE_WorldPoint();

                                    // The path starts with one point at the cursor. Render draws a
                                    // connector from main point FirstPt to it straight away.
                                    p.Splinepoints.Add(splinePoint);

                                    Game.GameMan.CurLevelInfo.PathPoints.Add(p);

                                    CurPath = p;
                                    break;
                                }
                            }

                        }
                        else
                        {
                            for (int i = 0; i < Game.GameMan.CurLevelInfo.Splinepoints.Count; i++)
                            {
                                if (Game.GameMan.CurLevelInfo.Splinepoints[i] == DragSplinepointHighlight)
                                {
                                    // Closing sets the rejoin index and releases CurPath, so the
                                    // next X goes back to the main spline. A side-path highlight
                                    // matches nothing here and leaves the path open.
                                    CurPath.LastPt = i;
                                    CurPath = null;
                                    break;
                                }
                            }
                        }

                    }
                }
            }
            else if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.X == ButtonState.Pressed)
            {
                if (GameFramework.GameFrame.LastPadState[PadIndex].Buttons.X == ButtonState.Released)
                {
                    if (Mode == eLE_Mode.SpawnerPlacement)
                    {
                        // A new spawner starts at the cursor with its other fields at their
                        // defaults.
                        GameManager.VortonSpawner VortonSpawner = new GameManager.VortonSpawner();
                        VortonSpawner.SpawnPos = LE_WorldPoint();
                        Game.GameMan.CurLevelInfo.SpawnPoints.Add(VortonSpawner);
                        Game.GameMan.CurLevelInfo.SetSpawnArea();
                    }
                    else if (Mode == eLE_Mode.CheckpointPlacement)
                    {
                        CheckPoint Checkpoint = new CheckPoint();
                        Checkpoint.Begin = LE_WorldPoint();
                        // A new checkpoint is a 50-unit line along +X from the cursor. Both ends
                        // can then be dragged with A.
                        Checkpoint.End = Checkpoint.Begin + new Vector3(50, 0, 0);
                        Game.GameMan.CurLevelInfo.Checkpoints.Add(Checkpoint);
                    }
                    else if (Mode == eLE_Mode.BridgepointPlacement)
                    {
                        BridgePoint Bridgepoint = new BridgePoint();
                        Bridgepoint.Begin = LE_WorldPoint();
                        // A new bridge point starts as a 50-unit segment along +X from the cursor.
                        Bridgepoint.End = Bridgepoint.Begin + new Vector3(50, 0, 0);
                        Game.GameMan.CurLevelInfo.Bridgepoints.Add(Bridgepoint);
                    }
                    else if (Mode == eLE_Mode.BarrierpointPlacement)
                    {
                        BarrierPoint Barrierpoint = new BarrierPoint();
                        Barrierpoint.Begin = LE_WorldPoint();
                        // A new barrier point starts as a 50-unit segment along +X from the
                        // cursor.
                        Barrierpoint.End = Barrierpoint.Begin + new Vector3(50, 0, 0);
                        Game.GameMan.CurLevelInfo.Barrierpoints.Add(Barrierpoint);
                    }
                    else if (Mode == eLE_Mode.SplinePlacement)
                    {
                        // With no open path, X inserts a new main point before the highlighted
                        // one, shifting path indices above it up one. With no highlight, the point
                        // is appended.
                        if (CurPath == null)
                        {
                            SplinePoint Splinepoint = new SplinePoint();
                            Splinepoint.Point = LE_WorldPoint();

                            if (DragSplinepointHighlight != null)
                            {
                                for (int i = 0; i < Game.GameMan.CurLevelInfo.Splinepoints.Count; i++)
                                {
                                    if (Game.GameMan.CurLevelInfo.Splinepoints[i] == DragSplinepointHighlight)
                                    {
                                        foreach (Path p in Game.GameMan.CurLevelInfo.PathPoints)
                                        {
                                            // This uses > rather than >=, so a path anchored on
                                            // the highlighted point keeps its index and now refers
                                            // to the newly inserted point.
                                            if (p.FirstPt > i) p.FirstPt++;
                                            if (p.LastPt > i) p.LastPt++;
                                        }

                                        // Inserting at i pushes the highlighted point to i+1, so
                                        // the new point comes before it in lap order.
                                        Game.GameMan.CurLevelInfo.Splinepoints.Insert(i, Splinepoint);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                Game.GameMan.CurLevelInfo.Splinepoints.Add(Splinepoint);
                            }
                        }
                        else
                        {
                            SplinePoint Splinepoint = new SplinePoint();
                            Splinepoint.Point = LE_WorldPoint();

                            if (DragSplinepointHighlight != null)
                            {
                                // With a path open, the new point goes before the highlighted
                                // point only if that point belongs to CurPath. A highlight
                                // elsewhere matches nothing and no point is added.
                                for (int i = 0; i < CurPath.Splinepoints.Count; i++)
                                {
                                    if (CurPath.Splinepoints[i] == DragSplinepointHighlight)
                                    {
                                        CurPath.Splinepoints.Insert(i, Splinepoint);
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                // With no highlight, the point is appended to the open path,
                                // extending it toward where it will later rejoin.
                                CurPath.Splinepoints.Add(Splinepoint);
                            }
                        }
                    }
                    else if (Mode == eLE_Mode.ObjectPlacement)
                    {
                        ObjectPoint Objectpoint = new ObjectPoint();

                        // The definition's default scale is applied first. Setting Translation
                        // afterwards sets the position without disturbing the scale.
                        Objectpoint.Transform = Matrix.CreateScale(CurObject.DefaultScale);
                        Vector3 Pos = LE_WorldPoint();
                        Objectpoint.Transform.Translation = Pos;

                        // The object's height starts from the fluid surface height at the cursor.
                        // Behaviour flags 1, 2 and 16 override it in that order of priority.
                        Objectpoint.Transform.M43 = Game.GameMan.FluidSim2.HtAtPt(ref Pos);

                        if ((CurObject.Behaviour & (int)Behaviour.PLACE_AT_WATERLEVEL) > 0)
                        {
                            // The flags are tested with else-if, so an object with several
                            // placement flags takes the first matching one.
                            Objectpoint.Transform.M43 = Game.GameMan.FluidHeight;
                        }
                        else if ((CurObject.Behaviour & (int)Behaviour.PLACE_JUST_BELOW_WATERLEVEL) > 0)
                        {
                            Objectpoint.Transform.M43 = Game.GameMan.FluidHeight - 1;
                        }
                        else if (((CurObject.Behaviour & (int)Behaviour.PLACE_AT_ROOF_LEVEL) > 0))
                        {
                            Objectpoint.Transform.M43 = Game.GameMan.FluidSim2.RoofLevelApprox(Pos);
                        }

                        // The saved ObjectPoint is created and listed before the live object is
                        // built, and both refer to the same definition ID.
                        Objectpoint.ObjectType = CurObject.ID;
                        Game.GameMan.CurLevelInfo.Objectpoints.Add(Objectpoint);

                        PlacedObject PlacedObject = new PlacedObject();
                        PlacedObject.ObjDef = CurObject;
                        PlacedObject.ObjectPoint = Objectpoint;
                        // This copies the matrix by value. From here on the PlacedObject's
                        // Transform is the one edited, and it is copied back to ObjectPoint after
                        // each edit.
                        PlacedObject.Transform = Objectpoint.Transform;

                        // InitFunc is an optional per-definition hook that runs on the new object
                        // before it is added to PlacedObjects.
                        if (CurObject.InitFunc != null)
                        {
                            CurObject.InitFunc(PlacedObject);
                        }
                        Game.GameMan.ObjectManager.PlacedObjects.Add(PlacedObject);
                    }
                }
            }

            // The world point is taken after this frame's cursor and camera moves, so placement
            // methods see the current position.
            Vector3 WorldPoint = LE_WorldPoint();

            // These are reset every frame because the spawner search only ever fills them. Without
            // the reset, a highlight would outlive the cursor leaving it.
            VelDragSpawnerHighlight = null;
            SizeDragSpawnerHighlight = null;

            // Panel buttons only react on the press edge of A and return at once, so a click on
            // the panel never reaches the placement logic that frame.
            if (CursorOverPanel())
            {
                // Panel actions need the press edge of A, so holding A over the panel triggers a
                // button once.
                if (GameFramework.GameFrame.CurrentPadState[PadIndex].Buttons.A == ButtonState.Pressed)
                {
                    if (GameFramework.GameFrame.LastPadState[PadIndex].Buttons.A == ButtonState.Released)
                    {
                        if (CursorOverSpawner())
                        {
                            Mode = eLE_Mode.SpawnerPlacement;
                            return;
                        }
                        else if (CursorOverCheck())
                        {
                            Mode = eLE_Mode.CheckpointPlacement;
                            return;
                        }
                        else if (CursorOverBridge())
                        {
                            Mode = eLE_Mode.BridgepointPlacement;
                            return;
                        }
                        else if (CursorOverBarrier())
                        {
                            Mode = eLE_Mode.BarrierpointPlacement;
                            return;
                        }
                        else if (CursorOverSave())
                        {
                            // Paths are culled before distances are computed, because
                            // SetPathDistances indexes the main spline with each path's FirstPt
                            // and LastPt.
                            CullUselessPaths();
                            SetPathDistances();

                            // The level is saved under the current race's level name after
                            // distances are up to date.
                            Game.GameMan.SaveLevelInfo(Game.GameMan.CurRaceInfo.LevelName());
                            return;
                        }
                        else if (CursorOverSpline())
                        {
                            Mode = eLE_Mode.SplinePlacement;
                            return;
                        }
                        else if (CursorOverObject())
                        {
                            Mode = eLE_Mode.ObjectPlacement;
                            return;
                        }
                        else if (CursorOverShift())
                        {
                            Mode = eLE_Mode.ShiftMode;
                            return;
                        }
                        else if (CursorOverNextObject())
                        {
                            // Next wraps from the last definition to the first. If CurObject is
                            // not in the list, it is left unchanged.
                            for (int i = 0; i < Game.GameMan.ObjectManager.PlaceableObjectList.Count; i++)
                            {
                                if (CurObject == Game.GameMan.ObjectManager.PlaceableObjectList[i])
                                {
                                    if (i < Game.GameMan.ObjectManager.PlaceableObjectList.Count - 1)
                                    {
                                        CurObject = Game.GameMan.ObjectManager.PlaceableObjectList[i + 1];
                                    }
                                    else
                                    {
                                        CurObject = Game.GameMan.ObjectManager.PlaceableObjectList[0];
                                    }
                                    break;
                                }
                            }

                            return;
                        }
                        else if (CursorOverPrevObject())
                        {
                            // Previous wraps from the first definition to the last. The same
                            // not-found rule applies.
                            for (int i = 0; i < Game.GameMan.ObjectManager.PlaceableObjectList.Count; i++)
                            {
                                if (CurObject == Game.GameMan.ObjectManager.PlaceableObjectList[i])
                                {
                                    if (i > 0)
                                    {
                                        CurObject = Game.GameMan.ObjectManager.PlaceableObjectList[i - 1];
                                    }
                                    else
                                    {
                                        CurObject = Game.GameMan.ObjectManager.PlaceableObjectList[Game.GameMan.ObjectManager.PlaceableObjectList.Count - 1];
                                    }
                                    break;
                                }
                            }

                            return;
                        }
                        else if (CursorOverFindPlayer())
                        {
                            // This centres the camera on player 0's XY position, leaving height
                            // and cursor unchanged.
                            LE_CamTargetPos.X = Game.GameMan.Players[0].Pos.X;
                            LE_CamTargetPos.Y = Game.GameMan.Players[0].Pos.Y;
                            return;
                        }
                        else if (SizeDragSpawnerHighlight != null && VelDragSpawner == null)
                        {
                            SizeDragSpawner = SizeDragSpawnerHighlight;
                            return;
                        }
                    }
                }
            }
            else
            {
                // Only one placement method runs per frame, chosen by Mode. This is why the shared
                // end flag and the Drag fields never conflict.
                if (Mode == eLE_Mode.SpawnerPlacement)
                {
                    UpdateSpawnerPlacement(ref WorldPoint);
                }
                else if (Mode == eLE_Mode.ObjectPlacement)
                {
                    UpdateObjectPlacement(ref WorldPoint);
                }
                else if (Mode == eLE_Mode.ShiftMode)
                {
                    UpdateShift();
                }
                else if (Mode == eLE_Mode.CheckpointPlacement)
                {
                    UpdateCheckpointPlacement(ref WorldPoint);
                }
                else if (Mode == eLE_Mode.BridgepointPlacement)
                {
                    UpdateBridgepointPlacement(ref WorldPoint);
                }
                else if (Mode == eLE_Mode.BarrierpointPlacement)
                {
                    UpdateBarrierpointPlacement(ref WorldPoint);
                }
                else if (Mode == eLE_Mode.SplinePlacement)
                {
                    UpdateSplinepointPlacement(ref WorldPoint);
                }
            }
        }

        /// <summary>
        /// Moves the entire level by the raw stick vector each frame, with no time scaling. Placed
        /// objects that are already live aren't moved; only their saved ObjectPoints are.
        /// </summary>
        public void ShiftEverything(Vector2 Trans)
        {
            // Every list in the level is offset by the same XY vector, so relative layout,
            // checkpoint order and path indices are all kept.
            GameManager.LevelInfo info = Game.GameMan.CurLevelInfo;
            // Z is 0, so heights of objects and points are untouched.
            Vector3 Transform = new Vector3(Trans, 0);

            foreach(GameManager.VortonSpawner s in info.SpawnPoints)
            {
                s.SpawnPos = s.SpawnPos + Transform;
            }

            foreach(CheckPoint p in info.Checkpoints)
            {
                p.Begin = p.Begin + Transform;
                p.End = p.End + Transform;
            }

            foreach (BridgePoint p in info.Bridgepoints)
            {
                p.Begin = p.Begin + Transform;
                p.End = p.End + Transform;
            }

            foreach (BarrierPoint p in info.Barrierpoints)
            {
                p.Begin = p.Begin + Transform;
                p.End = p.End + Transform;
            }

            foreach(SplinePoint p in info.Splinepoints)
            {
                p.Point = p.Point + Transform;
            }

            foreach (Path path in info.PathPoints)
            {
                foreach (SplinePoint p in path.Splinepoints)
                {
                    p.Point = p.Point + Transform;
                }
            }

            foreach (ObjectPoint p in info.Objectpoints)
            {
                // Translation is a property on the matrix field of the class instance, so the
                // ObjectPoint in the list is updated in place.
                p.Transform.Translation += Transform;
            }
        }

        /// <summary>
        /// Draws the main spline as a closed Catmull-Rom loop in segments about 5 units long, so it
        /// needs at least 4 points. Example: an edge 12 units long is split into 1+2 = 3 pieces.
        /// </summary>
        public void RenderProperSpline()
        {
            if (Game.GameMan.CurLevelInfo.Splinepoints.Count < 4)
            {
                return;
            }

            Matrix world = Matrix.Identity;
            Color Colour = Color.DarkSeaGreen;

            for (int i = 0; i < Game.GameMan.CurLevelInfo.Splinepoints.Count; i++)
            {
                SplinePoint p0;
                if (i > 0)
                {
					// The wrap makes the loop closed: point 0 uses the last point as its previous
					// control point, and the next two lookups below wrap past the end.
					p0 = Game.GameMan.CurLevelInfo.Splinepoints[(i - 1) % Game.GameMan.CurLevelInfo.Splinepoints.Count];
                }
                else
                {
					p0 = Game.GameMan.CurLevelInfo.Splinepoints[Game.GameMan.CurLevelInfo.Splinepoints.Count - 1];
                }

				SplinePoint p1 = Game.GameMan.CurLevelInfo.Splinepoints[i];
				SplinePoint p2 = Game.GameMan.CurLevelInfo.Splinepoints[(i + 1) % Game.GameMan.CurLevelInfo.Splinepoints.Count];
				SplinePoint p3 = Game.GameMan.CurLevelInfo.Splinepoints[(i + 2) % Game.GameMan.CurLevelInfo.Splinepoints.Count];

                Vector3 D = p2.Point - p1.Point;
                float Length = D.Length();

                // The piece count grows with the straight distance between p1 and p2, about one
                // piece per 5 units, and is never less than one.
                int NSegs = 1 + (int)(Length / 5.0f);

                for (int j = 0; j < NSegs; j++)
                {
                    // Vector3.CatmullRom at fraction 0 returns p1 and at 1 returns p2, so
                    // consecutive edges join end to end.
                    Vector3 p = Vector3.CatmullRom(p0.Point, p1.Point, p2.Point, p3.Point, (float)j /(float)NSegs);
                    Vector3 p4 = Vector3.CatmullRom(p0.Point, p1.Point, p2.Point, p3.Point, (float)(j+1) /(float)NSegs);

                    Vector3 Dif = p4 - p;
                    float ang = (float)Math.Atan2(Dif.Y, Dif.X);
                    Matrix Rot = Matrix.CreateRotationZ(ang);

                    // Each piece is the white sprite scaled along X by half its length, rotated to
                    // its direction and centred on its midpoint. The same construction draws every
                    // line in this class.
                    Matrix Scale = Matrix.CreateScale(Dif.Length() * 0.5f, 1, 1);

                    Rot.Translation = p + 0.5f * Dif;

                    // Scale is multiplied before rotation, so the stretch happens along the
                    // sprite's own X axis before it is turned and moved.
                    Matrix.Multiply(ref Scale, ref Rot, out Scale);

                    GameFramework.GameFrame.GameRenderer.RenderSprite(ref Scale, Game.MenuMan.mWhite, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref Colour);
                }
            }

            foreach (Path path in Game.GameMan.CurLevelInfo.PathPoints)
            {
                // Open paths are skipped here. Render still draws their straight segments.
                if(path.LastPt != -1)
                {
                    // Side paths are curved only when closed. Their control points borrow the main
                    // points at FirstPt and LastPt, plus the one after LastPt, so the curve joins
                    // the loop smoothly.
                    for(int i=0; i<path.Splinepoints.Count; i++)
                    {
                        SplinePoint p0;
                        if (i > 0)
                        {
                            // For i above 0 the modulo leaves i-1 unchanged. Only the first point
                            // takes main point FirstPt as its previous control point.
                            p0 = path.Splinepoints[(i - 1) % path.Splinepoints.Count];
                        }
                        else
                        {
                            p0 = Game.GameMan.CurLevelInfo.Splinepoints[path.FirstPt];
                        }

                        SplinePoint p1 = path.Splinepoints[i];
                        SplinePoint p2;
                        if(i < path.Splinepoints.Count - 1)
                        {
                            p2 = path.Splinepoints[i+1];
                        }
                        else
                        {
                            p2 = Game.GameMan.CurLevelInfo.Splinepoints[path.LastPt];
                        }

                        SplinePoint p3;
                        if(i < path.Splinepoints.Count - 2)
                        {
                            p3 = path.Splinepoints[i + 2];
                        }
                        else if(i == path.Splinepoints.Count - 2)
                        {
                            p3 = Game.GameMan.CurLevelInfo.Splinepoints[path.LastPt];
                        }
                        else
                        {
                            // For the last path point, the curve ends at main point LastPt and
                            // uses the main point after it as the far control point, wrapping to
                            // 0.
                            p3 = Game.GameMan.CurLevelInfo.Splinepoints[ (path.LastPt + 1) % Game.GameMan.CurLevelInfo.Splinepoints.Count];
                        }

                        float Length = (p2.Point - p1.Point).Length();

                        int NSegs = 1 + (int)(Length / 5.0f);

                        for (int k = 0; k < NSegs; k++)
                        {
                            Vector3 p = Vector3.CatmullRom(p0.Point, p1.Point, p2.Point, p3.Point, (float)k / (float)NSegs);
                            Vector3 p4 = Vector3.CatmullRom(p0.Point, p1.Point, p2.Point, p3.Point, (float)(k + 1) / (float)NSegs);

                            Vector3 Dif = p4 - p;
                            float ang = (float)Math.Atan2(Dif.Y, Dif.X);
                            Matrix Rot = Matrix.CreateRotationZ(ang);

                            Matrix Scale = Matrix.CreateScale(Dif.Length() * 0.5f, 1, 1);

                            Rot.Translation = p + 0.5f * Dif;

                            Matrix.Multiply(ref Scale, ref Rot, out Scale);

                            GameFramework.GameFrame.GameRenderer.RenderSprite(ref Scale, Game.MenuMan.mWhite, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref Colour);
                        }
                    }
                }
            }

        }

        public void Render()
        {
            // The static world is drawn first, so the editor markers that follow appear over it.
            Game.GameMan.FluidSim2.RenderBuildings(0, GameManager.eRenderPass.eMainLight);
            Game.GameMan.FluidSim2.RenderTrees(0, GameManager.eRenderPass.eMainLight);
            Game.GameMan.FluidSim2.RenderObjects(0, GameManager.eRenderPass.eMainLight);

            // This sets the clear colour used for the editor view.
            GameFramework.GameFrame.mClearColour = Color.CornflowerBlue;

            GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;

            // Each overlay colour is dimmed to 30 percent below when its mode isn't active.
            // Scaling a Color also scales its alpha, which fades inactive items under AlphaBlend.
            Color SpawnerPlacementCol = Color.White;
            Color SplinePlacementCol = Color.DarkRed;
            Color ObjectPlacementCol = Color.White;

            Color BridgepointPlacementCol = new Color(50, 50, 255);
            Color BarrierpointPlacementCol = new Color(50, 250, 55);

            Matrix world = Matrix.Identity;

            if(Mode != eLE_Mode.ObjectPlacement)
            {
                ObjectPlacementCol *= 0.3f;
            }
            if(Mode != eLE_Mode.SplinePlacement)
            {
                SplinePlacementCol *= 0.3f;
            }
            if(Mode != eLE_Mode.SpawnerPlacement)
            {
                SpawnerPlacementCol *= 0.3f;
            }
            if(Mode != eLE_Mode.BridgepointPlacement)
            {
                BridgepointPlacementCol *= 0.3f;
            }
            if(Mode != eLE_Mode.BarrierpointPlacement)
            {
                BarrierpointPlacementCol *= 0.3f;
            }

            // Spline is the default label, which covers both SplinePlacement and ShiftMode since
            // neither has its own case.
            String ModeString = "Spline";

            switch(Mode)
            {
                case eLE_Mode.BridgepointPlacement:
                    ModeString = "Bridge";
                break;
                case eLE_Mode.BarrierpointPlacement:
                    ModeString = "Barrier";
                break;
                case eLE_Mode.CheckpointPlacement:
                    ModeString = "Checkpoint";
                break;
                case eLE_Mode.SpawnerPlacement:
                    ModeString = "Spawner";
                break;
                case eLE_Mode.ObjectPlacement:
                    ModeString = "Object";
                break;
            }

            for (int i = 0; i < Game.GameMan.CurLevelInfo.SpawnPoints.Count; i++)
            {
                GameManager.VortonSpawner VortonSpawner = Game.GameMan.CurLevelInfo.SpawnPoints[i];

                // The glint is drawn at SpawnRadius*0.5, the same circle the ring pick test and
                // the radius drag use.
                Matrix S = Matrix.CreateScale(VortonSpawner.SpawnRadius * 0.5f);
                S.Translation = VortonSpawner.SpawnPos;

                GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, Glint, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref SpawnerPlacementCol);

                // The arrow sprite points along its local +Y, so a quarter turn is subtracted from
                // the velocity angle.
                float Ang = (float)Math.Atan2(VortonSpawner.SpawnVel.Y, VortonSpawner.SpawnVel.X) - (float)(Math.PI / 2);
                Matrix R = Matrix.CreateRotationZ(Ang);

                // The arrow length is 0.45 times the speed, matching the velocity drag so the tip
                // follows the cursor.
                S = Matrix.CreateScale(VortonSpawner.SpawnVel.Length() * 0.45f);
                S.Translation = VortonSpawner.SpawnPos;
                Matrix.Multiply(ref R, ref S, out S);

                GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, GlintArrow, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref SpawnerPlacementCol);
            }

            for (int i = 0; i < Game.GameMan.CurLevelInfo.Splinepoints.Count; i++)
            {
                SplinePoint Splinepoint = Game.GameMan.CurLevelInfo.Splinepoints[i];

                Matrix S = Matrix.CreateScale(5);
                S.Translation = Splinepoint.Point;

                GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, Glint, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref SplinePlacementCol);

                // The index wraps so the last main point draws a straight segment back to point 0,
                // showing the closed loop.
                int NextIndex = i + 1;
                if (NextIndex == Game.GameMan.CurLevelInfo.Splinepoints.Count)
                {
                    NextIndex = 0;
                }

                Vector3 Dif = Game.GameMan.CurLevelInfo.Splinepoints[NextIndex].Point - Splinepoint.Point;
                float ang = (float)Math.Atan2(Dif.Y, Dif.X);
                Matrix Rot = Matrix.CreateRotationZ(ang);

                S = Matrix.CreateScale(Dif.Length() * 0.5f, 1, 1);

                Rot.Translation = Splinepoint.Point + 0.5f * Dif;

                Matrix.Multiply(ref S, ref Rot, out S);

                GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, Game.MenuMan.mWhite, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref SplinePlacementCol);
            }

            foreach(Path path in Game.GameMan.CurLevelInfo.PathPoints)
            {
                if(path.Splinepoints != null && path.Splinepoints.Count > 0)
                {
                    // The connector from main point FirstPt to the path's first point is drawn for
                    // open and closed paths alike.
                    Vector3 Dif = path.Splinepoints[0].Point - Game.GameMan.CurLevelInfo.Splinepoints[path.FirstPt].Point;
                    float ang = (float)Math.Atan2(Dif.Y, Dif.X);
                    Matrix Rot = Matrix.CreateRotationZ(ang);

                    Matrix S = Matrix.CreateScale(Dif.Length() * 0.5f, 1, 1);

                    Rot.Translation = Game.GameMan.CurLevelInfo.Splinepoints[path.FirstPt].Point + 0.5f * Dif;

                    Matrix.Multiply(ref S, ref Rot, out S);

                    GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, Game.MenuMan.mWhite, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref SplinePlacementCol);

                    for(int i=0; i<path.Splinepoints.Count; i++)
                    {
                        SplinePoint Splinepoint = path.Splinepoints[i];

                        S = Matrix.CreateScale(5);
                        S.Translation = Splinepoint.Point;

                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, Glint, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref SplinePlacementCol);

                        // The segment after an open path's last point is skipped. A closed path
                        // draws its last leg back to main point LastPt.
                        int NextIndex = i + 1;
                        if (NextIndex == path.Splinepoints.Count)
                        {
                            NextIndex = 0;
                            if (path.LastPt == -1)
                            {
                                break;
                            }

                            Dif = Game.GameMan.CurLevelInfo.Splinepoints[path.LastPt].Point - Splinepoint.Point;
                        }
                        else
                        {
                            Dif = path.Splinepoints[NextIndex].Point - Splinepoint.Point;
                        }

                        ang = (float)Math.Atan2(Dif.Y, Dif.X);
                        Rot = Matrix.CreateRotationZ(ang);

                        S = Matrix.CreateScale(Dif.Length() * 0.5f, 1, 1);

                        Rot.Translation = Splinepoint.Point + 0.5f * Dif;

                        Matrix.Multiply(ref S, ref Rot, out S);

                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, Game.MenuMan.mWhite, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref SplinePlacementCol);
                    }
                }
            }

            if(Mode == eLE_Mode.SplinePlacement)
            {
                RenderProperSpline();
            }

            // Selected handles are drawn again with the selected textures on top of the normal
            // ones.
            if(VelDragSpawnerHighlight != null)
            {
                GameManager.VortonSpawner VortonSpawner = VelDragSpawnerHighlight;

                float Ang = (float)Math.Atan2(VortonSpawner.SpawnVel.Y, VortonSpawner.SpawnVel.X) - (float)(Math.PI/2);
                Matrix R = Matrix.CreateRotationZ(Ang);

                Matrix S = Matrix.CreateScale(VortonSpawner.SpawnVel.Length() * 0.45f);
                S.Translation = VortonSpawner.SpawnPos;
                Matrix.Multiply(ref R, ref S, out S);

                GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, GlintArrowSelected, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref SpawnerPlacementCol);
            }

            if(SizeDragSpawnerHighlight != null)
            {
                GameManager.VortonSpawner VortonSpawner = SizeDragSpawnerHighlight;

                Matrix S = Matrix.CreateScale(VortonSpawner.SpawnRadius * 0.5f);
                S.Translation = VortonSpawner.SpawnPos;

                GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, GlintSelected, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref SpawnerPlacementCol);
            }

            Color CheckpointPlacementCol = Color.White;
            if(Mode != eLE_Mode.CheckpointPlacement)
            {
                CheckpointPlacementCol *= 0.3f;
            }
            {
                for (int i = 0; i < Game.GameMan.CurLevelInfo.Checkpoints.Count; i++)
                {
                    CheckPoint Checkpoint = Game.GameMan.CurLevelInfo.Checkpoints[i];

                    Matrix S = Matrix.CreateScale(5);
                    S.Translation = Checkpoint.Begin;

                    // Only the end chosen by CP_HighlightEnd gets the selected sprite. The other
                    // end of the same checkpoint is drawn normally.
                    if((Checkpoint == DragCheckpointHighlight) && !CP_HighlightEnd)
                    {
                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPEndSelected, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref CheckpointPlacementCol);
                    }
                    else
                    {
                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPEnd, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref CheckpointPlacementCol);
                    }

                    S.Translation = Checkpoint.End;

                    if((Checkpoint == DragCheckpointHighlight) && CP_HighlightEnd)
                    {
                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPEndSelected, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref CheckpointPlacementCol);
                    }
                    else
                    {
                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPEnd, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref CheckpointPlacementCol);
                    }
                 
                    Vector3 Dif = Checkpoint.End - Checkpoint.Begin;
                    float ang = (float)Math.Atan2(Dif.Y, Dif.X);
                    Matrix Rot = Matrix.CreateRotationZ(ang);

                    S = Matrix.CreateScale(Dif.Length() * 0.5f, 1, 1);

                    Rot.Translation = Checkpoint.Begin + Dif * 0.5f;

                    Matrix.Multiply(ref S, ref Rot, out S);

                    GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, Game.MenuMan.mWhite, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref CheckpointPlacementCol);
                   
                    // An arrow at the midpoint points from Begin toward End, so the line's
                    // direction is visible.
                    Rot = Matrix.CreateRotationZ(ang);

                    S = Matrix.CreateScale(5);

                    Rot.Translation = Checkpoint.Begin + Dif * 0.5f;

                    Matrix.Multiply(ref S, ref Rot, out S);

                    GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPArrow, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref CheckpointPlacementCol);
                }
            }

            {
                // Bridge points are drawn in every mode, only dimmed when bridge mode is off.
                for (int i = 0; i < Game.GameMan.CurLevelInfo.Bridgepoints.Count; i++)
                {
                    BridgePoint Bridgepoint = Game.GameMan.CurLevelInfo.Bridgepoints[i];

                    Matrix S = Matrix.CreateScale(5);
                    S.Translation = Bridgepoint.Begin;

                    if ((Bridgepoint == DragBridgepointHighlight) && !BP_HighlightEnd)
                    {
                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPEndSelected, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref BridgepointPlacementCol);
                    }
                    else
                    {
                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPEnd, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref BridgepointPlacementCol);
                    }

                    S.Translation = Bridgepoint.End;

                    if ((Bridgepoint == DragBridgepointHighlight) && BP_HighlightEnd)
                    {
                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPEndSelected, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref BridgepointPlacementCol);
                    }
                    else
                    {
                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPEnd, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref BridgepointPlacementCol);
                    }

                    Vector3 Dif = Bridgepoint.End - Bridgepoint.Begin;
                    float ang = (float)Math.Atan2(Dif.Y, Dif.X);
                    Matrix Rot = Matrix.CreateRotationZ(ang);

                    S = Matrix.CreateScale(Dif.Length() * 0.5f, 1, 1);

                    Rot.Translation = Bridgepoint.Begin + Dif * 0.5f;

                    Matrix.Multiply(ref S, ref Rot, out S);

                    GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, Game.MenuMan.mWhite, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref BridgepointPlacementCol);

                    Rot = Matrix.CreateRotationZ(ang);

                    S = Matrix.CreateScale(5);

                    Rot.Translation = Bridgepoint.Begin + Dif * 0.5f;

                    Matrix.Multiply(ref S, ref Rot, out S);

                    GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPArrow, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref BridgepointPlacementCol);
                }
            }

            {
                // Barrier points are drawn in every mode, only dimmed when barrier mode is off.
                for (int i = 0; i < Game.GameMan.CurLevelInfo.Barrierpoints.Count; i++)
                {
                    BarrierPoint Barrierpoint = Game.GameMan.CurLevelInfo.Barrierpoints[i];

                    Matrix S = Matrix.CreateScale(5);
                    S.Translation = Barrierpoint.Begin;

                    if ((Barrierpoint == DragBarrierpointHighlight) && !BP_HighlightEnd)
                    {
                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPEndSelected, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref BarrierpointPlacementCol);
                    }
                    else
                    {
                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPEnd, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref BarrierpointPlacementCol);
                    }

                    S.Translation = Barrierpoint.End;

                    if ((Barrierpoint == DragBarrierpointHighlight) && BP_HighlightEnd)
                    {
                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPEndSelected, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref BarrierpointPlacementCol);
                    }
                    else
                    {
                        GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPEnd, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref BarrierpointPlacementCol);
                    }

                    Vector3 Dif = Barrierpoint.End - Barrierpoint.Begin;
                    float ang = (float)Math.Atan2(Dif.Y, Dif.X);
                    Matrix Rot = Matrix.CreateRotationZ(ang);

                    S = Matrix.CreateScale(Dif.Length() * 0.5f, 1, 1);

                    Rot.Translation = Barrierpoint.Begin + Dif * 0.5f;

                    Matrix.Multiply(ref S, ref Rot, out S);

                    GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, Game.MenuMan.mWhite, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref BarrierpointPlacementCol);

                    Rot = Matrix.CreateRotationZ(ang);

                    S = Matrix.CreateScale(5);

                    Rot.Translation = Barrierpoint.Begin + Dif * 0.5f;

                    Matrix.Multiply(ref S, ref Rot, out S);

                    GameFramework.GameFrame.GameRenderer.RenderSprite(ref S, CPArrow, GameFramework.GameFrame.GameRenderer.Basic, ref world, ref BarrierpointPlacementCol);
                }
            }

            // The text, panel and pointer are drawn inside this sprite batch, after all the world
            // sprites.
            Game.MenuMan.FontSpriteBatch.Begin();

            if (Mode == eLE_Mode.CheckpointPlacement)
            {
                for (int i = 0; i < Game.GameMan.CurLevelInfo.Checkpoints.Count; i++)
                {
                    CheckPoint Checkpoint = Game.GameMan.CurLevelInfo.Checkpoints[i];

                    Vector3 Pos = new Vector3(-3, -3, 0);

                    // Each label is projected from a point 3 units down and left of the world
                    // position to screen pixels with the renderer's current view and projection.
                    Vector3 TextPos = GameFramework.GameFrame.graphics.GraphicsDevice.Viewport.Project(Checkpoint.Begin + Pos,
                                                    GameFramework.GameFrame.GameRenderer.projection, GameFramework.GameFrame.GameRenderer.view,
                                                    Matrix.Identity);

                    // Checkpoint labels are shown 1-based, while the NextCheckpoint values in
                    // spline mode are 0-based. Checkpoint "1" here is index 0 there.
                    Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, (i + 1).ToString(), new Vector2(TextPos.X, TextPos.Y), Color.White);

                    TextPos = GameFramework.GameFrame.graphics.GraphicsDevice.Viewport.Project(Checkpoint.End + Pos,
                                                    GameFramework.GameFrame.GameRenderer.projection, GameFramework.GameFrame.GameRenderer.view,
                                                    Matrix.Identity);

                    Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, (i + 1).ToString(), new Vector2(TextPos.X, TextPos.Y), Color.White);
                }
            }
            else if (Mode == eLE_Mode.SplinePlacement)
            {
                for (int i = 0; i < Game.GameMan.CurLevelInfo.Splinepoints.Count; i++)
                {
                    SplinePoint Splinepoint = Game.GameMan.CurLevelInfo.Splinepoints[i];

                    Vector3 Pos = new Vector3(-3, -3, 0);

                    Vector3 TextPos = GameFramework.GameFrame.graphics.GraphicsDevice.Viewport.Project(Splinepoint.Point + Pos,
                                                    GameFramework.GameFrame.GameRenderer.projection, GameFramework.GameFrame.GameRenderer.view,
                                                    Matrix.Identity);

                    // Each main spline point is labelled with its index and, in brackets, the
                    // checkpoint it leads to as last worked out by SetPathDistances.
                    Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, i.ToString() + " (" + Splinepoint.NextCheckpoint.ToString() + ")", new Vector2(TextPos.X, TextPos.Y), Color.White);
                }
            }

            if(Mode == eLE_Mode.SpawnerPlacement)
            {
            for (int i = 0; i < Game.GameMan.CurLevelInfo.SpawnPoints.Count; i++)
            {
                GameManager.VortonSpawner VortonSpawner = Game.GameMan.CurLevelInfo.SpawnPoints[i];

                Vector3 Pos = new Vector3(-4, -3, 0);

                Vector3 TextPos = GameFramework.GameFrame.graphics.GraphicsDevice.Viewport.Project(VortonSpawner.SpawnPos + Pos,
                                                GameFramework.GameFrame.GameRenderer.projection, GameFramework.GameFrame.GameRenderer.view,
                                                Matrix.Identity);

                // Each spawner shows its SpawnLife at half text scale, which is the value the
                // shoulder buttons change.
                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, VortonSpawner.SpawnLife.ToString(), new Vector2(TextPos.X, TextPos.Y), Color.White,
                0, Vector2.Zero, 0.5f, SpriteEffects.None, 0);
                }
            }

            // The mode name is drawn half a line above the panel's top-left corner at half scale.
            Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, ModeString + " MODE", new Vector2(LE_PromptPos.X, LE_PromptPos.Y - Game.MenuMan.MenuText.LineSpacing * 0.5f), Color.White,
                0, Vector2.Zero, 0.5f, SpriteEffects.None, 0);

            if(Mode == eLE_Mode.ObjectPlacement)
            {
                // For example, an asset name of "Models/Rock" is drawn as "/Rock".
                String Text = CurObject.AssetName;
                // Only a cut at index greater than 0 is used, and the separator itself is kept in
                // the drawn name.
                int i = Text.LastIndexOf('\\');
                if(i > 0)
                {
                    Text = Text.Remove(0, i);
                }
                else
                {
                    i = Text.LastIndexOf('/');
                    if(i > 0)
                    {
                        Text = Text.Remove(0, i);
                    }
                }

                // The name is measured at full size but drawn at half scale, then placed relative
                // to the panel's right edge.
                Vector2 Length = Game.MenuMan.MenuText.MeasureString(Text);

                Vector2 Pos = LE_PromptPos;
                Pos.X += LE_Panel.Width;
                Pos.X -= Length.X * 0.5f;
                Pos.Y -= Length.Y * 0.5f;

                Game.MenuMan.FontSpriteBatch.DrawString(Game.MenuMan.MenuText, Text, Pos, Color.White,
                0, Vector2.Zero, 0.5f, SpriteEffects.None, 0);
            }

            // The panel is drawn at LE_PromptPos at scale 1, the same rectangle the hit tests use.
            Game.GameMan.Draw(LE_Panel, LE_PromptPos, null,Color.White,
                0, Vector2.Zero, 1, SpriteEffects.None, 0);

            // Over the panel the panel pointer is drawn, elsewhere the normal pointer, both with
            // their top-left at the cursor position.
            if(CursorOverPanel())
            {
                Game.GameMan.Draw(PanelPointer, LE_CursorPos, null, Color.White,
                0, Vector2.Zero, 1, SpriteEffects.None, 0);
            }
            else
            {
                Game.GameMan.Draw(Pointer, LE_CursorPos, null, Color.White,
                0, Vector2.Zero, 1, SpriteEffects.None, 0);
            }

            // Ending the batch submits all text and sprites queued since Begin.
            Game.MenuMan.FontSpriteBatch.End();
        }
    }
}
