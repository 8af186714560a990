namespace JaltaFen
{
    /// <summary>
    /// One look for the bloom post-process. PostProcess uses entry 0 for the whole-screen bloom
    /// and entry 1 + the level's TextureSet (0 to 7) in a race, so the list holds at least nine.
    /// </summary>
    public class BloomSettings
    {
        /// <summary>
        /// Entry 0 is a neutral default. Entries 1 to 8 follow the moods of the matching
        /// LightingSettings presets: bright open water blooms its highlights gently, the warm sets
        /// a little more strongly and more saturated.
        /// </summary>
        public static BloomSettings[] PresetSettings = new BloomSettings[] {
            new BloomSettings(0.30f, 3, 1.00f, 1.00f, 1.00f, 1.00f),
            new BloomSettings(0.35f, 3, 1.20f, 1.00f, 1.10f, 1.00f),
            new BloomSettings(0.30f, 4, 1.30f, 1.00f, 1.20f, 1.00f),
            new BloomSettings(0.40f, 3, 1.00f, 1.00f, 1.00f, 1.00f),
            new BloomSettings(0.35f, 3, 1.10f, 1.00f, 1.00f, 1.00f),
            new BloomSettings(0.35f, 3, 1.10f, 1.00f, 1.00f, 1.00f),
            new BloomSettings(0.35f, 3, 1.10f, 1.00f, 1.00f, 1.00f),
            new BloomSettings(0.25f, 4, 1.40f, 0.90f, 1.20f, 0.90f),
            new BloomSettings(0.35f, 3, 1.10f, 1.00f, 1.00f, 1.00f)
        };

        public BloomSettings(float _BloomThreshold, float _BlurAmount, float _BloomIntensity,
                             float _BaseIntensity, float _BloomSaturation, float _BaseSaturation)
        {
            BloomThreshold = _BloomThreshold;
            BlurAmount = _BlurAmount;
            BloomIntensity = _BloomIntensity;
            BaseIntensity = _BaseIntensity;
            BloomSaturation = _BloomSaturation;
            BaseSaturation = _BaseSaturation;
        }

        /// <summary>
        /// Brightness (0 to 1) below which a pixel does not bloom.
        /// </summary>
        public float BloomThreshold;

        /// <summary>
        /// Width of the Gaussian blur; PostProcess divides by it, so it must not be zero.
        /// </summary>
        public float BlurAmount;

        /// <summary>
        /// How strongly the blurred highlights and the original image are combined.
        /// </summary>
        public float BloomIntensity;
        public float BaseIntensity;

        /// <summary>
        /// Colour saturation of the highlights and of the original image (1 leaves it alone).
        /// </summary>
        public float BloomSaturation;
        public float BaseSaturation;
    }
}
