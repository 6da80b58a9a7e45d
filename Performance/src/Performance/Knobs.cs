/*
 * Turns a preset choice into one flat set of tuning numbers. For returns fixed values for
 * Balanced, Low and Potato, reads the Custom config entries through FromConfig, and returns the
 * all-default Untouched for anything else. WriteToConfig goes the other way and copies an instance
 * into those same config entries, so writing a chosen preset lets Custom start from its numbers.
 * The two directions mirror each other field by field, including the inverted anisotropic flag and
 * the shadow resolution that is stored as text.
 */
namespace Performance
{
    // Every tunable as a plain number you can see: the preset table and the Custom presets
    // both produce one of these.
    internal sealed class Knobs
    {
        public float ShadowDistance;
        public int ShadowResolution;       // 0 = leave the graphics setting as the game had it
        public int ShadowCascades;
        public float TreeShadowDistance;
        public int TextureMipDrop;
        public float LodBias;
        public bool NoAnisotropic;
        /// <summary>
        /// Defaults here are what Untouched gets, and what any preset gets for a field it leaves
        /// out: a render scale cap of 1, 50 cars and full weather particles. Every other field
        /// starts at zero, false or the enum's zero value.
        /// </summary>
        public float RenderScaleCap = 1f;
        public bool Fsr;
        public CloudDetail Clouds;
        public bool CheapFog;
        public PostFxDetail PostFx;
        public bool CheapAo;
        public WaterDetail Water;
        public int MaxCars = 50;
        public float TerrainPixelError;
        public float WeatherParticles = 1f;
        public bool PredictorLite;

        // All defaults: what Off gets.
        public static readonly Knobs Untouched = new Knobs();

        /// <summary>
        /// Every preset except Off and unrecognised values gets a new instance, so callers may
        /// change the result freely.
        /// </summary>
        public static Knobs For(Preset preset)
        {
            switch (preset)
            {
                // Balanced sets only shadows, LOD, FSR, clouds, AO and water. Everything else
                // keeps the field defaults, so it still allows 50 cars and a render scale cap of
                // 1.
                case Preset.Balanced:
                    return new Knobs
                    {
                        ShadowDistance = 1000, ShadowResolution = 4096,
                        TreeShadowDistance = 500, LodBias = 1.5f, Fsr = true,
                        Clouds = CloudDetail.Reduced, CheapAo = true,
                        Water = WaterDetail.Light,
                    };

                case Preset.Low:
                    return new Knobs
                    {
                        ShadowDistance = 400, ShadowResolution = 2048, ShadowCascades = 2,
                        TreeShadowDistance = 250, TextureMipDrop = 1, LodBias = 1.0f,
                        RenderScaleCap = 0.85f, Fsr = true,
                        Clouds = CloudDetail.Minimal, CheapFog = true,
                        PostFx = PostFxDetail.Cheap, CheapAo = true,
                        Water = WaterDetail.Reduced, MaxCars = 12,
                        TerrainPixelError = 30, WeatherParticles = 0.5f, PredictorLite = true,
                    };

                // Potato is the only preset that turns anisotropic filtering off.
                case Preset.Potato:
                    return new Knobs
                    {
                        ShadowDistance = 200, ShadowResolution = 1024, ShadowCascades = 1,
                        TreeShadowDistance = 120, TextureMipDrop = 2, LodBias = 0.7f,
                        NoAnisotropic = true, RenderScaleCap = 0.7f, Fsr = true,
                        Clouds = CloudDetail.Flat, CheapFog = true,
                        PostFx = PostFxDetail.Cheap, CheapAo = true,
                        Water = WaterDetail.Minimal, MaxCars = 6,
                        TerrainPixelError = 60, WeatherParticles = 0.25f, PredictorLite = true,
                    };

                case Preset.Custom:
                    return FromConfig();

                default: // Off: the stock toggles, no numbers to push around
                    // This is one shared instance. Any change a caller makes to it would also show
                    // up for every later Off and unknown preset.
                    return Untouched;
            }
        }

        private static Knobs FromConfig()
        {
            // A failed parse leaves res at 0, which the field treats as keeping the game's own
            // shadow resolution. For example, the text Game written by WriteToConfig reads back as
            // 0, while 2048 reads back as 2048.
            int.TryParse(Plugin.CShadowResolution.Value, out var res);
            return new Knobs
            {
                ShadowDistance = Plugin.CShadowDistance.Value,
                ShadowResolution = res,
                ShadowCascades = Plugin.CShadowCascades.Value,
                TreeShadowDistance = Plugin.CTreeShadowDistance.Value,
                TextureMipDrop = Plugin.CTextureMipDrop.Value,
                LodBias = Plugin.CLodBias.Value,
                NoAnisotropic = !Plugin.CAnisotropic.Value,
                RenderScaleCap = Plugin.CRenderScale.Value,
                Fsr = Plugin.CFsr.Value,
                Clouds = Plugin.CClouds.Value,
                CheapFog = Plugin.CCheapFog.Value,
                PostFx = Plugin.CPostFx.Value,
                CheapAo = Plugin.CCheapAo.Value,
                Water = Plugin.CWater.Value,
                MaxCars = Plugin.CMaxCars.Value,
                TerrainPixelError = Plugin.CTerrainPixelError.Value,
                WeatherParticles = Plugin.CWeatherParticles.Value,
                PredictorLite = Plugin.CPredictorLite.Value,
            };
        }

        // Record a preset's numbers in the Custom inputs, as a starting point to fine tune.
        public void WriteToConfig()
        {
            // Each assignment overwrites the user's Custom values. Because this mirrors
            // FromConfig, writing an instance and then reading it back gives the same numbers.
            Plugin.CShadowDistance.Value = ShadowDistance;
            // Zero or a negative number is written as Game rather than as digits, so reading it
            // back through FromConfig yields 0 again.
            Plugin.CShadowResolution.Value = ShadowResolution > 0 ? ShadowResolution.ToString() : "Game";
            Plugin.CShadowCascades.Value = ShadowCascades;
            Plugin.CTreeShadowDistance.Value = TreeShadowDistance;
            Plugin.CTextureMipDrop.Value = TextureMipDrop;
            Plugin.CLodBias.Value = LodBias;
            Plugin.CAnisotropic.Value = !NoAnisotropic;
            Plugin.CRenderScale.Value = RenderScaleCap;
            Plugin.CFsr.Value = Fsr;
            Plugin.CClouds.Value = Clouds;
            Plugin.CCheapFog.Value = CheapFog;
            Plugin.CPostFx.Value = PostFx;
            Plugin.CCheapAo.Value = CheapAo;
            Plugin.CWater.Value = Water;
            Plugin.CMaxCars.Value = MaxCars;
            Plugin.CTerrainPixelError.Value = TerrainPixelError;
            Plugin.CWeatherParticles.Value = WeatherParticles;
            Plugin.CPredictorLite.Value = PredictorLite;
        }
    }
}
