/*
 * Builds a table of placeable object definitions, each with an ID, model asset names and optional
 * init, update, reset and render callbacks, then creates one placed object per object point of the
 * current level. InitPlaceableObjects must run first, because it fills the table and loads models,
 * and CreatePlacedObjectList looks each point's ObjectType up in that table. ResetPositions and
 * Update then walk the placed list, restoring transforms from the level points and calling each
 * definition's callbacks. Crates get dynamic physics bodies that the fluid simulation pushes and
 * turns each update; cargo ships and buoys get static bodies.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;

using GameFramework;

using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using FarseerPhysics.DebugViews;

#endregion
namespace JaltaFen
{
    /// <summary>
    /// Used to manage placeble objects (barriers, signs etc)
    ///  Takes care of placing them at predefined points and performing updates and specing up their physics bodies 
    /// </summary>
    public class PlaceableObjectManager
    {            
        /// <summary>
        /// Cleared at the start of CreatePlacedObjectList and set by InitCrate, so it reports
        /// whether the last build placed at least one crate.
        /// </summary>
        private bool ContainsMoveableObject;

        /// <summary>
        /// Lookups scan this list linearly and return the first entry whose ID matches.
        /// </summary>
        public List<PlaceableObjectDef> PlaceableObjectList;
        
        public bool HasMoveableObjects()
        {
            return ContainsMoveableObject;
        }

        /// <summary>
        /// Returns null when no definition has this ID.
        /// </summary>
        public Model GetPlaceableModel(int ID)
        { 
            for(int i = 0;i < PlaceableObjectList.Count;i++)
            {
                if (PlaceableObjectList[i].ID == ID)
                {
                    return PlaceableObjectList[i].LoadedAsset;
                }
            }

            return null;
        }

        public PlaceableObjectDef GetPlaceableObject(int ID)
        {
            for (int i = 0; i < PlaceableObjectList.Count; i++)
            {
                if (PlaceableObjectList[i].ID == ID)
                {
                    return PlaceableObjectList[i];
                }
            }

            return null;
        }

        public void CreatePlacedObjectList()
        {
            //Note this function can be called repeatedly, it just recreates the object manager
            PlacedObjects.Clear();

            ContainsMoveableObject = false;

            for (int i = 0; i < Game.GameMan.CurLevelInfo.Objectpoints.Count; i++)
            {
                PlacedObject PlacedObj = new PlacedObject();

                PlacedObj.ObjectPoint = Game.GameMan.CurLevelInfo.Objectpoints[i];

                // Every point's ObjectType must match a definition ID; otherwise ObjDef is null
                // and reading InitFunc below throws.
                PlacedObj.ObjDef = GetPlaceableObject(PlacedObj.ObjectPoint.ObjectType);                

                // Transform is a Matrix struct, so this copies it, and later edits to the placed
                // transform leave the point's transform intact for ResetPositions to restore.
                PlacedObj.Transform = PlacedObj.ObjectPoint.Transform;                

                // InitFunc runs after ObjDef and Transform are set because the init callbacks
                // place their bodies at the transform's translation.
                if (PlacedObj.ObjDef.InitFunc != null)
                {
                    PlacedObj.ObjDef.InitFunc(PlacedObj);
                }
                
                PlacedObjects.Add(PlacedObj);                                
            }     
       
        }

        public void ResetPositions()
        {
            for (int i = 0; i < PlacedObjects.Count; i++)
            {
                // The count comes from this instance's list but the element is read through
                // Game.GameMan.ObjectManager, so the two agree only when this manager is that one.
                PlacedObject PlacedObj = Game.GameMan.ObjectManager.PlacedObjects[i];

                PlacedObj.Transform = PlacedObj.ObjectPoint.Transform;                          

                if (PlacedObj.ObjDef.ResetFunc != null)
                {
                    PlacedObj.ObjDef.ResetFunc(PlacedObj);
                }
 
            }   
        }

        public void Update()
        {

            // In satellite camera mode every object is snapped back to its level point and no
            // UpdateFunc runs, so crate bodies keep their physics state while being drawn at their
            // spawn points.
            if (GameFrame.GameCamera.mMode == Camera.CameraMode.CM_Satelite)
            {
                //Belay our normal update code and just set the matrix
                for (int i = 0; i < PlacedObjects.Count; i++)
                {
                    PlacedObject PlacedObj = Game.GameMan.ObjectManager.PlacedObjects[i];                               

                    PlacedObj.Transform = PlacedObj.ObjectPoint.Transform;
                }
                return;
            }

            for(int i = 0;i < PlacedObjects.Count;i++)
            {
                PlacedObject PlacedObj = Game.GameMan.ObjectManager.PlacedObjects[i];
         
                if (PlacedObj.ObjDef.UpdateFunc != null)
                {
                    PlacedObj.ObjDef.UpdateFunc(PlacedObj);
                }
            }            
        }

        /// <summary>
        /// The definition table is built only on the first call, but models are loaded again on
        /// every call.
        /// </summary>
        public void InitPlaceableObjects()
        {
            if (PlaceableObjectList == null)
            {
                PlaceableObjectList = new List<PlaceableObjectDef>();

                // Arguments run model asset, optional alpha asset, ID, then a float and an int
                // read by PlaceableObjectDef, then the init, update, reset and render callbacks;
                // IDs run 101 to 119 and are what level object points refer to.
                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/Bridge/BridgeEndSection", null, 101, 0.01f, 4, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/Bridge/BridgeMidSection", null, 102, 0.01f, 4, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/Cargo/CargoShip", null, 103, 0.03f, 6, InitCargoShip, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/Cargo/CargoCrate", null, 104, 1.0f, 5, InitCrate, UpdateCrate, ResetCrate, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/Tree/Tree", null, 105, 1.0f, 4, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/Barrier/Barrier", null, 106, 1.0f, 0, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/LampPost/Lamppost", null, 107, 0.5f, 4, null, null, null, null));

                // The only definition with a second asset, and the only one that has a render
                // callback.
                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/Buoy/BuoyNonAlphabit", "Gfx/World/Buoy/BuoyAlphaBit", 108, 0.08f, 1, InitBuoy, null, null, RenderBuoy));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/satelitedish/satelitedish", null, 109, 0.5f, 4, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/Tree2/Tree2", null, 110, 1f, 0, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/pipes/pipetop", null, 111, 1f, 0, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/pipes/pipemiddle", null, 112, 1f, 4, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/pipes/pipebottom", null, 113, 1f, 0, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/pipes/pipefull", null, 114, 10f, 4, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/RoofItems/Cylinder", null, 115, 1f, 4, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/RoofItems/RoofTopDoor", null, 116, 1f, 20, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/RoofItems/RoofAircon", null, 117, 1f, 20, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/Barrier/FlatArrow", null, 118, 4f, 8, null, null, null, null));

                PlaceableObjectList.Add(new PlaceableObjectDef("Gfx/World/LadyLiberty/LadyLiberty", null, 119, 0.01f, 0, null, null, null, null));

            }
            

            for(int i = 0;i < PlaceableObjectList.Count;i++)
            {
                PlaceableObjectList[i].LoadedAsset = GameFrame.content.Load<Model>(PlaceableObjectList[i].AssetName);
                // The alpha model is loaded only when a name is given; other definitions leave
                // LoadedAlphaAsset as it was.
                if (string.IsNullOrEmpty(PlaceableObjectList[i].AlphaAssetName) == false)
                {
                    PlaceableObjectList[i].LoadedAlphaAsset = GameFrame.content.Load<Model>(PlaceableObjectList[i].AlphaAssetName);
                }
            }

            // Selects the first definition, the bridge end section with ID 101, as the level
            // editor's current object; the table is never empty here.
            Game.GameMan.LevelEd.CurObject = Game.GameMan.ObjectManager.PlaceableObjectList[0];
           
        }

        public Vector2 GetPointToReadVelAt()
        {
            // The editor can delete every placed object while HasMoveableObjects still holds.
            if (PlacedObjects.Count == 0)
                return Vector2.Zero;
            // Next(n) returns 0 to n-1, so any placed object can be picked, including static ones
            // that are not crates.
            int index = Game.GameMan.LevelRandom.Next(PlacedObjects.Count);
 
            // M41 and M42 are the matrix's X and Y translation, the object's position in the
            // plane.
            return new Vector2(PlacedObjects[index].Transform.M41, PlacedObjects[index].Transform.M42);
        }

        /// <summary>
        /// Shared by InitCrate and the per-level reset, so a fresh crate and a reset crate start
        /// from the same body state.
        /// </summary>
        private void ResetCrate(PlacedObject Obj)
        {
            MoveableObject ObjectInfo = (MoveableObject)Obj.UserData;

            ObjectInfo.PhysBody.Position = new Vector2(Obj.Transform.M41, Obj.Transform.M42);

            ObjectInfo.PhysBody.LinearDamping = 1.0f;

            ObjectInfo.PhysBody.AngularDamping = 5.0f;

            ObjectInfo.PhysBody.CollisionCategories = Category.Cat3;

            // Crates sit in category 3 and collide with categories 1, 2, 3 and 5, so they also hit
            // each other and the category 3 static ship and buoy bodies.
            ObjectInfo.PhysBody.CollidesWith = Category.Cat1 | Category.Cat2 | Category.Cat3 | Category.Cat5;

            // Clearing both velocities stops a reset crate from carrying motion from before the
            // reset.
            ObjectInfo.PhysBody.LinearVelocity = Vector2.Zero;

            ObjectInfo.PhysBody.AngularVelocity = 0.0f;
        }

        /// <summary>
        /// Creates a 12 by 5 dynamic rectangle of density 1 and keeps it in UserData, where
        /// ResetCrate and UpdateCrate cast it back.
        /// </summary>
        private void InitCrate(PlacedObject Obj)
        {
            MoveableObject NewObjInfo = new MoveableObject();

            float Density = 1.0f;
            
            ContainsMoveableObject = true;

            Vector2 BoundingBox = new Vector2(12.0f, 5.0f);

            NewObjInfo.PhysBody = BodyFactory.CreateRectangle(Game.GameMan.GameWorld, BoundingBox.X, BoundingBox.Y, Density);

            NewObjInfo.PhysBody.BodyType = BodyType.Dynamic;            
            
            Obj.UserData = NewObjInfo;

            ResetCrate(Obj);                                
        }

        /// <summary>
        /// The arrow texture replaces the model's own texture; the main light pass draws with
        /// BasicLit and every other pass with WireframeDist.
        /// </summary>
        private void RenderBuoy(PlacedObject Obj,GameManager.eRenderPass Pass)
        {
            // The frame counter is truncated and wrapped into the texture array; for example
            // WallTexFrame 7.6 with 4 textures gives 7 % 4 = 3.
            Texture2D ArrowTex = Game.GameMan.FluidSim2.ArrowTex[((int)Game.GameMan.FluidSim2.WallTexFrame) % Game.GameMan.FluidSim2.ArrowTex.Length];

            if (Pass == GameManager.eRenderPass.eMainLight)
            {
                GameFrame.GameRenderer.RenderModelOverrideTex(ref Obj.Transform, Obj.ObjDef.LoadedAsset, GameFrame.GameRenderer.BasicLit, ArrowTex);
            }
            else
            {
                GameFrame.GameRenderer.RenderModelOverrideTex(ref Obj.Transform, Obj.ObjDef.LoadedAsset, Game.GameMan.WireframeDist, ArrowTex);
            }            
        }

        /// <summary>
        /// Makes a static 15 by 60 rectangle at the object's position in category 3; the body stays
        /// in the physics world while no reference to it is kept here.
        /// </summary>
        private void InitCargoShip(PlacedObject Obj)
        {
            float Density = 1.0f;

            Vector2 BoundingBox = new Vector2(15.0f, 60.0f);

            Body NewObjInfo = BodyFactory.CreateRectangle(Game.GameMan.GameWorld, BoundingBox.X, BoundingBox.Y, Density);

            NewObjInfo.BodyType = BodyType.Static;

            NewObjInfo.Position = new Vector2(Obj.Transform.M41, Obj.Transform.M42);

            NewObjInfo.CollisionCategories = Category.Cat3;

            NewObjInfo.LinearVelocity = Vector2.Zero;

            NewObjInfo.AngularVelocity = 0.0f;

        }

        /// <summary>
        /// Same as the cargo ship setup, but with a 12 by 12 rectangle.
        /// </summary>
        private void InitBuoy(PlacedObject Obj)
        {
            float Density = 1.0f;

            Vector2 BoundingBox = new Vector2(12.0f, 12.0f);

            Body NewObjInfo = BodyFactory.CreateRectangle(Game.GameMan.GameWorld, BoundingBox.X, BoundingBox.Y, Density);

            NewObjInfo.BodyType = BodyType.Static;

            NewObjInfo.Position = new Vector2(Obj.Transform.M41, Obj.Transform.M42);

            NewObjInfo.CollisionCategories = Category.Cat3;

            NewObjInfo.LinearVelocity = Vector2.Zero;

            NewObjInfo.AngularVelocity = 0.0f;
        }

        public List<PlacedObject> PlacedObjects = new List<PlacedObject>();

        /// <summary>
        /// Scales the sampled flow into a force; a flow of (0.02, -0.01) becomes (6, -3).
        /// </summary>
        private float ObjectForceFactor = 300.0f;
        /// <summary>
        /// Fixed amount added to or taken from the crate's angular velocity each update while it
        /// turns toward the flow.
        /// </summary>
        private float FluidAngVelFactor = 0.15f;
            

        /// <summary>
        /// Pushes the crate along the fluid flow at its position, turns it toward the flow
        /// direction, then copies the body's rotation and position into the placed transform for
        /// drawing.
        /// </summary>
        private void UpdateCrate(PlacedObject Obj)
        {
            MoveableObject ObjectInfo = (MoveableObject)Obj.UserData;

            Vector3 FlowVec = new Vector3();

            Matrix PlanarMat = Matrix.CreateRotationZ(ObjectInfo.PhysBody.Rotation);

            // The flow is sampled at the body's planar position with the fluid surface height as
            // Z.
            Vector3 SampleVec = new Vector3(ObjectInfo.PhysBody.Position,Game.GameMan.FluidHeight);

            FlowVec = Game.GameMan.FluidSim2.SampleFluidFlow(ref SampleVec);           

            Vector2 FinalForce = new Vector2(FlowVec.X * ObjectForceFactor, FlowVec.Y * ObjectForceFactor);
            
            ObjectInfo.PhysBody.ApplyForce(ref FinalForce);

            //Now try and orientate along the flow
            if (FlowVec.LengthSquared() > 0.0001f)
            {
                //Normalize flow
                FrameworkGameManager.SafeNormalize(ref FlowVec);
                
                //Work out angle 
                float TargetAngle = (float)Math.Atan2(FlowVec.Y, FlowVec.X);


                float CurAngle = ObjectInfo.PhysBody.Rotation;

                Vector3 Front = new Vector3(1.0f, 0.0f, 0.0f);

                Vector3.Transform(ref Front, ref PlanarMat, out Front);

                // Front is the crate's local X axis turned by its current rotation, so a negative
                // dot product means it faces against the flow.
                float DotProd = Vector3.Dot(Front, FlowVec);

                // Adding Pi makes the crate align whichever end is already nearer to the flow
                // direction, so it never turns more than half a circle.
                if (DotProd < 0.0f)
                    TargetAngle += MathHelper.Pi;

                //For angular wrapping, find out which is closest, clockwise to the target, or anticlockwise to the target
                float DistBetween = Math.Abs(CurAngle - TargetAngle);

                // Shifts the target by one full turn when that is nearer; for example CurAngle 3.0
                // and TargetAngle -3.0 are 6.0 apart, but -3.0 + 2Pi = 3.283 is only 0.283 away,
                // so the target becomes 3.283.
                if (TargetAngle < CurAngle)
                {
                    //Closest distance going from Target to Cur is in the clockwise direction
                    if (Math.Abs((TargetAngle + MathHelper.TwoPi) - CurAngle) < DistBetween)
                    {
                        TargetAngle += MathHelper.TwoPi;                           
                    }
                }
                else
                {
                    //Closest is going anticlockwise                    
                    if (Math.Abs((TargetAngle - MathHelper.TwoPi) - CurAngle) < DistBetween)
                    {
                        TargetAngle -= MathHelper.TwoPi;                          
                    }
                }

                // Only the sign of the gap is used, so the crate always turns by the same fixed
                // step, even when it is already almost on target.
                if (CurAngle > TargetAngle)
                {
                    ObjectInfo.PhysBody.AngularVelocity -= FluidAngVelFactor;
                }
                else
                {
                    ObjectInfo.PhysBody.AngularVelocity += FluidAngVelFactor;
                }
            }
            
            // PlanarMat holds the rotation read at the start of this call, so the angular velocity
            // change only shows once the physics world steps.
            Obj.Transform = PlanarMat;

            Obj.Transform.M41 = ObjectInfo.PhysBody.Position.X;
            Obj.Transform.M42 = ObjectInfo.PhysBody.Position.Y;            

        }
    }

}
