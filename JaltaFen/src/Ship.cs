using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FarseerPhysics.Common;
using GameFramework;

namespace JaltaFen
{
    /// <summary>
    /// Holds the models, textures, tuning values and ratings of one ship type, and draws it for the
    /// menu and for each game render pass.
    /// </summary>
    public class Ship
    {
        /// <summary>
        /// The ship's models
        /// </summary>
        public Model BaseModel = null;
        public Model EngineModel = null;
        public Model LightModel = null;
        /// <summary>
        /// The ship's textures.
        /// </summary>
        public Texture2D[] IconTex = new Texture2D[3];
        public Texture2D[] BaseTexs = new Texture2D[4];
        public Texture2D[] SecondTexs = new Texture2D[4];
        /// <summary>
        /// Ship colours used for score boards on the menu
        /// </summary>
        public Color[] Colours = new Color[4];
        /// <summary>
        /// The default affect that the ship's speed has on the wake size.
        /// </summary>
        public float WakeSpread = 1f;
        /// <summary>
        /// The default affect that the ship's sideways speed has on the side wake size.
        /// </summary>
        public float SideWakeSpread = 1f;
        public float BoostRechargeDelay = 1f;
        public float ArmourRechargeDelay = 2f;
        public float CrashBoostLossFactor = 0.001f;
        public float CrashArmourLossFactor = 1.5f;
        /// <summary>
        /// how the ship is scaled down for rendering in World space. particle effect size etc is based on this.
        /// </summary>
        public float RenderScale = 0.02f;
        /// <summary>
        /// The begining of the particle effect cue names, e.g. the default behind 
        /// RoboBlade ships is "Ship1" 
        /// </summary>
        public string CuePrefix = "Ship1";
        public float BoostRechargeRate = 1f;
        /// <summary>
        /// Rate of side wake particle streams
        /// </summary>
        public float SideParticleRate = 128f;
        /// <summary>
        /// Rate of main wake particle stream
        /// </summary>
        public float MainParticleRate = 400f;
        /// <summary>
        /// How far out of the water the ship is lifted up, to avoid drag from the water.
        /// Should be less than 1.
        /// </summary>
        public float ShipLiftedFactor = 0.4f;
        public Vector2 Dims = new Vector2();
        /// <summary>
        /// How far left and right the ship will be displaced to avoid edge masses
        /// </summary>
        public Vector3 WingOffset = new Vector3();
        /// <summary>
        /// How far from the end of the ship is it created
        /// </summary>
        public float StartOffset = 5f;
        /// <summary>
        /// how long is this ship
        /// </summary>
        public float ShipLength;
        /// <summary>
        /// What is this scaled to calculate drag and stuff in physics space
        /// </summary>
        public float Area = 22.5f;
        /// <summary>
        /// The factor applied to the spin vector and t he thrust which allow it to 
        /// actually work, after dividing by mass
        /// </summary>
        public float ForceFactor = 1f;
        /// <summary>
        /// Used to account for different sizes and handling charecteristics
        /// </summary>
        public float AngularDamping;
        public float BoostEffectiveness = 1f;
        public float WeightFactor = 1f;
        public float ArmorFactor = 1f;
        /// <summary>
        /// The hull is clipped to these shapes to avoid drag on corners
        /// </summary>
        public Vertices PhysVerts;
        /// <summary>
        /// Offset of the thrust vector from the Origin, relative to the ship's shape.
        /// i.e. ShipLength * 0.5f started at one end produces straight spinning
        /// </summary>
        public Vector2 ForcePt = new Vector2();
        public float ZRenderOffset;
        public float AngVelFac;
        public string Name;
        /// <summary>
        /// Stock ships are 3 on a scale of 1 to 4 in all fields
        /// </summary>
        public int SpeedRating = 3;
        public int ArmorRating = 3;
        public int BoostRating = 3;
        public int HandlingRating = 3;

        /// <summary>
        /// These are translations used to position the spinning parts of the drills
        /// based almostly on the darker spinning drill cores.
        /// They are scaled to adapt to variable world scale.
        /// </summary>
        static Vector3 g_DrillTrans = new Vector3(0.717f, 0.745f, -0.044f);
        static Vector3 g_DrillTransL = new Vector3(0.717f, -0.76f, -0.044f);

        public bool HasDrills = false;
        static float g_ZLightOff = 5;
        /// <summary>
        /// Draws the ship for the menu. TextureSet indexes BaseTexs and SecondTexs, so it must be 0
        /// to 3. A non-null OverrideTex replaces every texture.
        /// </summary>
        public void MenuRender(ref Matrix WorldMat, int TextureSet, Effect Eff,
            Texture2D OverrideTex, float EngineTexFrame)
        {

            // Scroll the engine texture as 10 vertical frames: V is scaled to a tenth and offset
            // by the frame, e.g. frame 23.7 gives frame 3 and an offset of 0.3.
            Matrix TexMat = Matrix.CreateScale(1, 0.1f, 1);
            TexMat.Translation = new Vector3(0,((int)EngineTexFrame%10)*0.1f,0);

            if (OverrideTex == null)
            {
                GameFrame.GameRenderer.RenderModelOverrideTex(ref WorldMat, BaseModel, Eff,
                    BaseTexs[TextureSet]);
            }
            else
            {
                GameFrame.GameRenderer.RenderModelOverrideTex(ref WorldMat, BaseModel, Eff,
                    OverrideTex);
            }
            if (HasDrills)
            {
                // --- Draw the spinning drill cores, since they are part 
                // of another statically positioned model
                if (EngineModel != null)
                {
                    // Spin about X first, then move to the drill position, then apply the ship's
                    // world matrix; changing the multiply order spins the drill around the wrong
                    // centre.
                    Matrix Rot = Matrix.CreateRotationX(-EngineTexFrame);
                    Matrix Tmp = Matrix.CreateTranslation(g_DrillTrans);
                    Matrix.Multiply(ref Rot, ref Tmp, out Rot);
                    Matrix.Multiply(ref Rot, ref WorldMat, out Rot);
                    if (OverrideTex == null)
                    {
                        GameFrame.GameRenderer.RenderModel(ref Rot, EngineModel, Eff);
                    }
                    else
                    {
                        GameFrame.GameRenderer.RenderModelOverrideTex(ref Rot, EngineModel, Eff,
                            OverrideTex);

                    }
                }
                // OK, now the light. Which we do not bloom.
                if (LightModel != null)
                {
                    Matrix Rot = Matrix.CreateRotationX(-EngineTexFrame);
                    Matrix Tmp = Matrix.CreateTranslation(g_DrillTransL);
                    Matrix.Multiply(ref Rot, ref Tmp, out Rot);
                    Matrix.Multiply(ref Rot, ref WorldMat, out Rot);
                    if (OverrideTex == null)
                    {
                        GameFrame.GameRenderer.RenderModel(ref Rot, LightModel, Eff);
                    }
                    else
                    {
                        GameFrame.GameRenderer.RenderModelOverrideTex(ref Rot, LightModel, Eff,
                            OverrideTex);

                    }
                }

            }
            else
            {
                if (EngineModel != null)
                {
                    Eff.Parameters["TexMat"].SetValue(TexMat);
                    //Engine model has its own center, and is absolute, not relative to base mesh
                    if (OverrideTex == null)
                    {
                        GameFrame.GameRenderer.RenderModelOverrideTex(ref WorldMat, EngineModel, Eff,
                            SecondTexs[TextureSet]);
                    }
                    else
                    {
                        GameFrame.GameRenderer.RenderModelOverrideTex(ref WorldMat, EngineModel, Eff,
                            OverrideTex);

                    }
                }
                if (LightModel != null)
                {
                    // --- Get a center for the scale part of the world matrix
                    WorldMat.M43 -= g_ZLightOff;

                    Eff.Parameters["TexMat"].SetValue(TexMat);
                    if (OverrideTex == null)
                    {
                        GameFrame.GameRenderer.RenderModel(ref WorldMat, LightModel, Eff);
                    }
                    else
                    {
                        GameFrame.GameRenderer.RenderModelOverrideTex(ref WorldMat, LightModel, Eff,
                            OverrideTex);

                    }
                }
            }

            // Reset so later draws with this effect get no texture scroll.
            Eff.Parameters["TexMat"].SetValue(Matrix.Identity);

        }

        /// <summary>
        /// Some ships have seperate textures for second model (without dark-world bloom effect)
        /// </summary>
        /// <param name="WorldMat">The ship's world matrix</param>
        /// <param name="TexMat">Could be the engine texture scroll</param>
        /// <param name="ShieldFactor">Does the ship have a field</param>
        /// <param name="ShieldTexMat">The special shield texture scroll</param>
        /// <param name="ShieldTex">Shield's texture</param>
        /// <param name="EngineTexFrame">For drills</param>
        public void Render(ref Matrix WorldMat, ref Matrix TexMat,
            float ShieldFactor, ref Matrix ShieldTexMat, Texture2D ShieldTex,
            int TextureSet, float EngineTexFrame, GameManager.eRenderPass Pass)
        {

            // Every pass except shadow-map and distort uses this effect, and the pass branches
            // below set it up.
            Effect Eff = Game.GameMan.WireframeDist;
            if (Pass == GameManager.eRenderPass.eMainLight)
            {
                Eff.Parameters["g_PlayerPos"].SetValue(Game.GameMan.mHeightMapObj.g_PlayerPos);
                Eff.Parameters["g_SolidZ"].SetValue(Game.GameMan.mHeightMapObj.g_SolidZ);
                Eff.Parameters["g_FarZ"].SetValue(Game.GameMan.mHeightMapObj.g_FarZ);
                Eff.Parameters["g_WValue"].SetValue(Game.GameMan.mHeightMapObj.g_WValue);
                Eff.CurrentTechnique = Eff.Techniques["TransformTechnique"];
                Eff.Parameters["xTexture4"].SetValue(Game.GameMan.GridTex);
                Eff.Parameters["xView"].SetValue(GameFrame.GameRenderer.view);
                Eff.Parameters["xProjection"].SetValue(GameFrame.GameRenderer.projection);
            }
            else if (Pass == GameManager.eRenderPass.eDepth)
            {
                Eff.CurrentTechnique = Eff.Techniques["DepthWriteTechnique"];
                Eff.Parameters["xView"].SetValue(GameFrame.GameRenderer.view);
                Eff.Parameters["xProjection"].SetValue(GameFrame.GameRenderer.projection);
                // The depth pass sets World to identity here, and then RenderModelOverrideTex is
                // given the ship's world matrix.
                Eff.Parameters["World"].SetValue(Matrix.Identity);
                Eff.Parameters["g_FarZ"].SetValue(GameFrame.GameRenderer.FarClip);
                GameFrame.graphics.GraphicsDevice.BlendState = BlendState.Opaque;
            }
            else if (Pass == GameManager.eRenderPass.eGenerateShadowMap)
            {
                // The pass is applied before Eff is switched, and no parameters are set on the
                // shadow effect here.
                Game.GameMan.shadowMapEffect.CurrentTechnique.Passes[0].Apply();
                Eff = Game.GameMan.shadowMapEffect;
                

            }
            else if (Pass == GameManager.eRenderPass.eDistort)
            {
                Eff = GameFrame.GameRenderer.Basic;
                // The distort pass draws the hull in a flat opaque black tint.
                Eff.Parameters["TintColor"].SetValue(ShipDistortColor);
            }
            GameFrame.GameRenderer.RenderModelOverrideTex(ref WorldMat, BaseModel, Eff, BaseTexs[TextureSet]);
            

            if (HasDrills)
            {
                // --- Draw the spinning drill cores, since they are part 
                // of another statically positioned model
                if (EngineModel != null)
                {
                    Matrix Rot = Matrix.CreateRotationX(EngineTexFrame);
                    Matrix Tmp = Matrix.CreateTranslation(g_DrillTrans);
                    Matrix.Multiply(ref Rot, ref Tmp, out Rot);

                    Matrix.Multiply(ref Rot, ref WorldMat, out Rot);
                    GameFrame.GameRenderer.RenderModel(ref Rot, EngineModel, Eff);
                }

                if (Pass == GameManager.eRenderPass.eMainLight && LightModel != null)
                {
                    // OK, now the light. Which we do not bloom.
                    Matrix Rot = Matrix.CreateRotationX(EngineTexFrame);
                    Matrix Tmp = Matrix.CreateTranslation(g_DrillTransL);
                    Matrix.Multiply(ref Rot, ref Tmp, out Rot);
                    Matrix.Multiply(ref Rot, ref WorldMat, out Rot);
                    GameFrame.GameRenderer.RenderModel(ref Rot, LightModel, Eff);
                }

            }
            else
            {

                if (EngineModel != null)
                {
                    Eff.Parameters["TexMat"].SetValue(TexMat);
                    GameFrame.GameRenderer.RenderModelOverrideTex(ref WorldMat, EngineModel, Eff, SecondTexs[TextureSet]);
                }
                if (Pass == GameManager.eRenderPass.eMainLight && LightModel != null)
                {
                    Eff.Parameters["TexMat"].SetValue(TexMat);
                    GameFrame.GameRenderer.RenderModel(ref WorldMat, LightModel, Eff);
                }
            }

            // Clears any engine scroll so it does not carry over to the next draw with this
            // effect.
            Eff.Parameters["TexMat"].SetValue(Matrix.Identity);

            // The shield and outline drawn below exist only in the lit image.
            if (Pass != GameManager.eRenderPass.eMainLight)
                return;

            if (ShieldFactor > 0)
            {
                GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
                Eff = Game.GameMan.JSROutline;
                Eff.Parameters["TexMat"].SetValue(ShieldTexMat);
                // The shield shell is pushed out 1.5 times as far as the normal outline; the
                // default is put back after drawing.
                Eff.Parameters["ExtrudeFactor"].SetValue(Game.GameMan.g_ExtrudeFactor*1.5f);
                // Full opacity is reached at half strength, e.g. ShieldFactor 0.25 gives alpha
                // 0.5, and 0.6 clamps to 1.
                float Alpha = ShieldFactor * 2;
                if (Alpha > 1)
                    Alpha = 1;
                Eff.Parameters["TintColor"].SetValue(new Vector4(1, 1, 1, Alpha));
                GameFrame.GameRenderer.RenderModelOverrideTex(ref WorldMat, BaseModel, Eff, ShieldTex);
                if (EngineModel != null)
                {
                    Eff.Parameters["TexMat"].SetValue(ShieldTexMat);
                    GameFrame.GameRenderer.RenderModelOverrideTex(ref WorldMat, EngineModel, Eff, ShieldTex);
                }
                Eff.Parameters["TintColor"].SetValue(new Vector4(1, 1, 1, 1));
                Eff.Parameters["TexMat"].SetValue(Matrix.Identity);
                Eff.Parameters["ExtrudeFactor"].SetValue(Game.GameMan.g_ExtrudeFactor);
                GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            }
            else
            {
                // With no shield, the hull is drawn black with clockwise culling so only the back
                // faces show, pushed out as an outline; culling goes back to the default
                // afterwards.
                Eff = Game.GameMan.JSROutline;
                Eff.Parameters["TintColor"].SetValue(Color.Black.ToVector4());
                GameFrame.graphics.GraphicsDevice.RasterizerState=RasterizerState.CullClockwise;
                GameFrame.GameRenderer.RenderModelOverrideTex(ref WorldMat, BaseModel, Eff, Game.MenuMan.mWhite);
                GameFrame.graphics.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
            }

        }

       
        static Vector4 ShipDistortColor = new Vector4(0, 0, 0, 1);
    }
}
