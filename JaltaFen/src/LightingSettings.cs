/*
 * Holds one lighting configuration (ambient level, light direction, shadow darkness and shadow
 * tint) and a static table of nine prebuilt configurations that callers can pick from
 * PresetSettings by index.
 */
using Microsoft.Xna.Framework;
using FarseerPhysics.Dynamics;
using GameFramework;

namespace JaltaFen
{
    public class LightingSettings
    {
        /// <summary>
        /// Entries 0, 4, 5, 6 and 8 are identical, and every preset has W = 0 in LightDir and alpha
        /// 1 in ShadowTint. The array and its instances are shared and mutable, so changing a field
        /// of a preset changes it for every holder.
        /// </summary>
        public static LightingSettings[] PresetSettings = new LightingSettings[] { 
            new LightingSettings(0.3f, new Vector4(1, 1, -3, 0), 0.3f, new Vector4(1, 1, 1, 1)),
            new LightingSettings(0.7f, new Vector4(1, 1, -3, 0), 0.1f, new Vector4(0.8f, 0.5f, 0.5f, 1)),
            new LightingSettings(0.3f, new Vector4(0.5f, -1, -1, 0), 0.3f, new Vector4(1, 0.8f, 0.7f, 1)),
            new LightingSettings(0.3f, new Vector4(-2, -3, -3, 0), 0.3f, new Vector4(0.7f, 1, 0.8f, 1)),
            new LightingSettings(0.3f, new Vector4(1, 1, -3, 0), 0.3f, new Vector4(1, 1, 1, 1)),
            new LightingSettings(0.3f, new Vector4(1, 1, -3, 0), 0.3f, new Vector4(1, 1, 1, 1)),
            new LightingSettings(0.3f, new Vector4(1, 1, -3, 0), 0.3f, new Vector4(1, 1, 1, 1)),
            new LightingSettings(0.3f, new Vector4(-1, 1, -0.6f, 0), 0.4f, new Vector4(1, 0.8f, 0.8f, 1)),
            new LightingSettings(0.3f, new Vector4(1, 1, -3, 0), 0.3f, new Vector4(1, 1, 1, 1))        
        
        };

        public LightingSettings(float AmbVal, Vector4 _LightDir, float _Shadow, Vector4 _ShadowTint)
        {
            AmbientVal = AmbVal;

            LightDir = _LightDir;

            ShadowTint = _ShadowTint;

            ShadowDarkness = _Shadow;
        }

        public float AmbientVal;

        public Vector4 LightDir;

        public Vector4 ShadowTint;

        public float ShadowDarkness;

    }
}
