using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
namespace JaltaFen
{
    /// <summary>
    /// Renders bloom in three passes (bright extract, horizontal blur, vertical blur) through two
    /// screen-sized targets, then combines the blurred result with the source image.
    /// </summary>
    public class PostProcess
    {
        //**********************************
        //GLOBAL POSTPROCESS VARIABLES
        //***********************************	
        RenderTarget2D renderTarget1;		//intermediate render targets
        RenderTarget2D renderTarget2;
        Effect bloomExtractEffect;			//Extract Bloom Effect file
        Effect bloomCombineEffect;			//Combine Bloom Effect file
        Effect gaussianBlurEffect;			//Guassian Blur effect file
        /// <summary>
        /// Defaults to zero, so RenderScreenBloom always runs with preset 0 unless this is changed,
        /// and a negative value turns screen bloom off.
        /// </summary>
        int ScreenBloomSetting;		//controls the type of bloom used for the whole screen bloom
        BloomSettings Settings = BloomSettings.PresetSettings[0];

        public enum IntermediateBuffer
        {
            PreBloom,
            BlurredHorizontally,
            BlurredBothWays,
            FinalResult,
        }
        /// <summary>
        /// Buffers are ordered by pass. Any value below FinalResult draws every later pass without
        /// its effect, so the chosen intermediate stage is what reaches the screen.
        /// </summary>
        IntermediateBuffer showBuffer = IntermediateBuffer.FinalResult;
        public IntermediateBuffer ShowBuffer
        {
            get { return showBuffer; }
            set { showBuffer = value; }
        }
        /// <summary>
        /// RenderBloom adds the level's TextureSet to this index, so PresetSettings must hold at
        /// least BloomSetting plus the largest TextureSet plus one entries.
        /// </summary>
        int BloomSetting = 1;	//1 = fairly good one man



        /// <summary>
        /// Must run after the render size is known. The targets take the menu render size once and
        /// are not rebuilt if that size changes later.
        /// </summary>
        public void Init()
        {
            //load our various effect files
            bloomExtractEffect = GameFramework.GameFrame.content.Load<Effect>("Shaders/BloomExtract");
            bloomCombineEffect = GameFramework.GameFrame.content.Load<Effect>("Shaders/BloomCombine");
            gaussianBlurEffect = GameFramework.GameFrame.content.Load<Effect>("Shaders/GaussianBlur");

            // For best performance, we use render targets that are the same size as
            // the screen, but that is not a hard requirement. You could easily use
            // lower resolution render targets to save memory at the expense of
            // possible aliasing artifacts from the scaling.

            renderTarget1 = new RenderTarget2D(GameFramework.GameFrame.graphics.GraphicsDevice, (int)Game.MenuMan.GetRenderWidth(),
                                                        (int)Game.MenuMan.GetRenderHeight());
            renderTarget2 = new RenderTarget2D(GameFramework.GameFrame.graphics.GraphicsDevice, (int)Game.MenuMan.GetRenderWidth(),
                                                        (int)Game.MenuMan.GetRenderHeight());
        }
        //*******************************
        //CLASS FUNCTIONS
        //*******************************
        //render scrinBloom


        public void RenderScreenBloom()
        {
            // A negative setting skips the whole pass, and BloomedScreenRenderTarget is then left
            // untouched for this frame.
            if (ScreenBloomSetting >= 0)
            {
                //make sure we use some decent bloom settings
                Settings = BloomSettings.PresetSettings[ScreenBloomSetting];

                //use linear clamp for our samplers
                GameFramework.GameFrame.graphics.GraphicsDevice.SamplerStates[1] = SamplerState.LinearClamp;

                //********************
                //pre bloomed backbuffer
                // Pass 1: draw the scene into rendertarget 1, using a
                // shader that extracts only the brightest parts of the image.
                // first set the render target to be the backbuffer.

                GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(renderTarget1);

                //set the parameters for the Extract or prebloom shader
                bloomExtractEffect.Parameters["BloomThreshold"].SetValue(Settings.BloomThreshold);

                //set the source texture to the ausually rendered frame back buffer
                bloomExtractEffect.Parameters["UserTexture"].SetValue(Game.MenuMan.ScreenRenderTarget);

                //draw
                DrawFullscreenQuad(Game.MenuMan.ScreenRenderTarget, renderTarget1, bloomExtractEffect, IntermediateBuffer.PreBloom);

                //pass 2 - horiziontal blur
                SetBlurEffectParameters(1.0f / (float)renderTarget1.Width, 0);
                //set up the new render target
                GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(renderTarget2);
                //set the input texture to out new render target
                gaussianBlurEffect.Parameters["UserTexture"].SetValue(renderTarget1);

                // The blur step is a single texel (1 / width), so a 1280-wide target gives a step
                // of 1/1280 in texture space.
                DrawFullscreenQuad(renderTarget1, renderTarget2, gaussianBlurEffect, IntermediateBuffer.BlurredHorizontally);

                //pass 3 - vertical blur
                SetBlurEffectParameters(0, 1.0f / (float)renderTarget1.Height); 

                //first set the rendertarget to the original
                GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(renderTarget1);
                //and set the input texture to the output of the previous stage
                gaussianBlurEffect.Parameters["UserTexture"].SetValue(renderTarget2);
                // The vertical pass writes back into renderTarget1, so the extracted image is
                // overwritten here and only the blurred result survives.
                DrawFullscreenQuad(renderTarget2, renderTarget1, gaussianBlurEffect, IntermediateBuffer.BlurredBothWays);

                //***********************************

                //final stage , combine the original image with the blured image
                //first, set the new render target to be the bloomed screen render target.
                GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(Game.MenuMan.BloomedScreenRenderTarget);

                //then, give the combine effect the two textures to blend, 
                //along with a set of parameters controlling the level and saturation of each image.

                EffectParameterCollection Param = bloomCombineEffect.Parameters;


                // These four values come from the preset picked at the top of this method.
                // Changing Settings between the extract and combine passes would mix presets.
                Param["BloomIntensity"].SetValue(Settings.BloomIntensity);
                Param["BaseIntensity"].SetValue(Settings.BaseIntensity);
                Param["BloomSaturation"].SetValue(Settings.BloomSaturation);
                Param["BaseSaturation"].SetValue(Settings.BaseSaturation);
                Viewport viewport = GameFramework.GameFrame.graphics.GraphicsDevice.Viewport;

                Param["BaseTexture"].SetValue(renderTarget1);
                // The unblurred screen goes into the BloomTexture slot and the blurred result into
                // BaseTexture, so the Intensity and Saturation settings apply to the opposite
                // images from what their names suggest.
                Param["BloomTexture"].SetValue(Game.MenuMan.ScreenRenderTarget);

                //finally, draw everthing with some final blending and saturation levels.
                DrawFullscreenQuad(renderTarget1, viewport.Width, viewport.Height,
                                   bloomCombineEffect, IntermediateBuffer.FinalResult);

                //set the new render target to be menu rendertarget2
                GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(Game.MenuMan.MenuRenderTarget2);
                //and clear that menu rendertarget
                GameFramework.GameFrame.graphics.GraphicsDevice.Clear(GameFramework.GameFrame.mClearColour);
                // The quad draws above use BlendState.Opaque, so alpha blending is restored here
                // for the drawing that follows.
                GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;

            }
        }

        //Render our bloom file
        public void RenderBloom()
        {
            //make sure we use some decent bloom settings

            if (BloomSetting >= 0 && GameFramework.GameFrame.GameCamera.mMode != GameFramework.Camera.CameraMode.CAMERA_RACE_BOOST)
            {

                // The preset is chosen per level by offsetting with the texture set, so level 2
                // with BloomSetting 1 uses preset 3.
                Settings = BloomSettings.PresetSettings[BloomSetting + Game.GameMan.CurLevelInfo.TextureSet];

                //********************
                //pre bloomed backbuffer
                // Pass 1: draw the scene into rendertarget 1, using a
                // shader that extracts only the brightest parts of the image.
                // first set the render target to be the backbuffer.

                GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(renderTarget1);



                //set the parameters for the Extract or prebloom shader
                bloomExtractEffect.Parameters["BloomThreshold"].SetValue(Settings.BloomThreshold);

                //set the source texture to the ausually rendered frame back buffer
                if (!Game.GameMan.UseJSROutline && Game.GameMan.Active)
                {
                    // The source must be the same image in the extract pass and the combine pass.
                    // The same condition picks it in both places and must stay in step.
                    bloomExtractEffect.Parameters["UserTexture"].SetValue(Game.GameMan.PostToonLines);
                    //draw
                    DrawFullscreenQuad(Game.GameMan.PostToonLines, renderTarget1, bloomExtractEffect, IntermediateBuffer.PreBloom);
                }
                else
                {
                    bloomExtractEffect.Parameters["UserTexture"].SetValue(Game.MenuMan.MenuRenderTarget2);

                    //draw
                    DrawFullscreenQuad(Game.MenuMan.MenuRenderTarget2, renderTarget1, bloomExtractEffect, IntermediateBuffer.PreBloom);
                }




                //pass 2 - horiziontal blur
                SetBlurEffectParameters(1.0f / (float)renderTarget1.Width, 0);
                //set up the new render target
                GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(renderTarget2);
                //set the input texture to out new render target
                gaussianBlurEffect.Parameters["UserTexture"].SetValue(renderTarget1);

                DrawFullscreenQuad(renderTarget1, renderTarget2, gaussianBlurEffect, IntermediateBuffer.BlurredHorizontally);

                //pass 3 - vertical blur
                SetBlurEffectParameters(0, 1.0f / (float)renderTarget1.Height);
                //first set the rendertarget to the original
                GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(renderTarget1);
                //and set the input texture to the output of the previous stage
                gaussianBlurEffect.Parameters["UserTexture"].SetValue(renderTarget2);
                DrawFullscreenQuad(renderTarget2, renderTarget1, gaussianBlurEffect, IntermediateBuffer.BlurredBothWays);

                //***********************************

                //final stage , combine the original image with the blured image
                //first, set the new render target to be the second render target.
                GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(renderTarget2);

                //then, give the combine effect the two textures to blend, 
                //along with a set of parameters controlling the level and saturation of each image.

                EffectParameterCollection Param = bloomCombineEffect.Parameters;

                Param["BloomIntensity"].SetValue(Settings.BloomIntensity);
                Param["BaseIntensity"].SetValue(Settings.BaseIntensity);
                Param["BloomSaturation"].SetValue(Settings.BloomSaturation);
                Param["BaseSaturation"].SetValue(Settings.BaseSaturation);

                Param["BaseTexture"].SetValue(renderTarget1);

                // Repeats the source choice made for the extract pass so the combine blends the
                // same frame that was blurred.
                if (!Game.GameMan.UseJSROutline && Game.GameMan.Active)
                {
                    Param["BloomTexture"].SetValue(Game.GameMan.PostToonLines);
                }
                else
                {
                    Param["BloomTexture"].SetValue(Game.MenuMan.MenuRenderTarget2);
                }

                //finally, draw everthing with some final blending and saturation levels.
                Viewport viewport = GameFramework.GameFrame.graphics.GraphicsDevice.Viewport;
                
                DrawFullscreenQuad(renderTarget1, viewport.Width, viewport.Height,
                                   bloomCombineEffect, IntermediateBuffer.FinalResult);


                // The combined frame ends up in renderTarget2, which is reused as a blur target on
                // the next call. The menu's final target therefore points at a buffer this class
                // overwrites every frame.
                Game.MenuMan.SetFinalRenderTarget(renderTarget2);
                GameFramework.GameFrame.graphics.GraphicsDevice.BlendState = BlendState.AlphaBlend;
            }
        }


        /// <summary>
        /// Binds the target and then draws at its own size. This is the overload used for the
        /// intermediate passes.
        /// </summary>
        void DrawFullscreenQuad(Texture2D texture, RenderTarget2D renderTarget, Effect effect, IntermediateBuffer currentBuffer)
        {           
            GameFramework.GameFrame.graphics.GraphicsDevice.SetRenderTarget(renderTarget);

            DrawFullscreenQuad(texture, renderTarget.Width, renderTarget.Height, effect, currentBuffer);
        }

        void DrawFullscreenQuad(Texture2D texture, int width, int height, Effect effect, IntermediateBuffer currentBuffer)
        {
            // If the user has selected one of the show intermediate settings,
            // bypass the normal bloom processing and show the buffer they want to see.
            if (showBuffer < currentBuffer)
            {
                effect = null;
            }

            // Draw the quad.
            Game.MenuMan.FontSpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque,
                null, null, null, effect);

            Game.MenuMan.FontSpriteBatch.Draw(texture,
                                new Rectangle(0, 0, width, height),
                                Color.White);
            Game.MenuMan.FontSpriteBatch.End();
        }


        // Sets the Gaussian blur effect filter weight and offset parameters.
        void SetBlurEffectParameters(float dx, float dy)
        {
            // Look up the sample weight and offset effect parameters.
            EffectParameter weightsParameter, offsetsParameter;

            weightsParameter = gaussianBlurEffect.Parameters["SampleWeights"];
            offsetsParameter = gaussianBlurEffect.Parameters["SampleOffsets"];

            // Look up how many samples our Gaussian blur effect supports.
            int sampleCount = weightsParameter.Elements.Count;
            // Create temporary arrays for computing our filter settings.
            float[] sampleWeights = new float[sampleCount];
            Vector2[] sampleOffsets = new Vector2[sampleCount];

            // The first sample always has a zero offset.
            sampleWeights[0] = ComputeGaussian(0);
          
            sampleOffsets[0] = new Vector2(0);
            

            // Maintain a sum of all the weighting values.
            float totalWeights = sampleWeights[0];

            // Add pairs of additional sample taps, positioned
            // along a line in both directions from the center.
            for (int i = 0; i < sampleCount / 2; i++)
            {
                // Store weights for the positive and negative taps.
                float weight = ComputeGaussian(i + 1);

                // Taps are stored in pairs at 2i+1 and 2i+2, one on each side of the centre tap at
                // index 0.
                sampleWeights[i * 2 + 1] = weight;
                sampleWeights[i * 2 + 2] = weight;

                totalWeights += weight * 2;

                // To get the maximum amount of blurring from a limited number of
                // pixel shader samples, we take advantage of the bilinear filtering
                // hardware inside the texture fetch unit. If we position our texture
                // coordinates exactly halfway between two texels, the filtering unit
                // will average them for us, giving two samples for the price of one.
                // This allows us to step in units of two texels per sample, rather
                // than just one at a time. The 1.5 offset kicks things off by
                // positioning us nicely in between two texels.
                float sampleOffset = i * 2 + 1.5f;

                Vector2 delta = new Vector2(dx, dy) * sampleOffset;

                // Store texture coordinate offsets for the positive and negative taps.
                sampleOffsets[i * 2 + 1] = delta;
                sampleOffsets[i * 2 + 2] = -delta;
            }
            // Normalize the list of sample weightings, so they will always sum to one.
            for (int i = 0; i < sampleWeights.Length; i++)
            {
                // Dividing by the sum keeps overall brightness unchanged whatever BlurAmount is.
                sampleWeights[i] /= totalWeights;
            }

            // Tell the effect about our new filter settings.
            weightsParameter.SetValue(sampleWeights);
            offsetsParameter.SetValue(sampleOffsets);

        }


        // Computes a Gaussian correlation coefficient.
        float ComputeGaussian(float n)
        {
            // BlurAmount acts as the curve's width. Zero gives a division by zero and NaN weights.
            float theta = Settings.BlurAmount;

            return (float)((1.0 / Math.Sqrt(2 * Math.PI * theta)) *
                           Math.Exp(-(n * n) / (2 * theta * theta)));
        }
    }

}
