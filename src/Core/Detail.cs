/*
 * Holds the graphics dials as static state that a preset fills in together or that separate
 * setters change one at a time, and turns them into a render scale and lighting costs. Load runs
 * before the first scene and picks a preset from the saved choice, an older saved key or the
 * detected hardware, in that order of precedence. A -graphics argument can then override the
 * preset, the dials are filled from it or from their own saved keys, a -pixels argument overrides
 * the pixel dial, and Apply runs. Every setter ends in Save, which writes the preset and all dials
 * to PlayerPrefs and calls Apply again.
 */
using UnityEngine;

namespace Core
{
    /// <summary>How much detail to draw and how hard to work for it: a preset, or pixel size,
    /// lighting, effects, life and plants chosen separately.</summary>
    public static class Detail
    {
        /// <summary>
        /// Key for the preset index; every Save writes the five dial keys below beside it, even
        /// when the preset alone decides them.
        /// </summary>
        const string Pref = "graphics";
        /// <summary>
        /// Read only when Pref is absent, and never written: zero maps to Medium (the SteamDeck
        /// preset on that hardware), and any other value maps to High.
        /// </summary>
        const string OldPref = "detail";
        const string PixelsPref = "graphics.pixels";
        const string LightPref = "graphics.light";
        const string EffectsPref = "graphics.effects";
        const string LifePref = "graphics.life";
        const string PlantsPref = "graphics.plants";
        /// <summary>
        /// Fewest picture rows Scale will render, so a low pixel dial can't shrink the image below
        /// this height.
        /// </summary>
        const float ArtRows = 330f;

        /// <summary>
        /// Order matters: Names is parallel to it, Pref saves the cast int, and Load clamps a saved
        /// value to 0..6, the last being Custom.
        /// </summary>
        public enum Preset { Low, Medium, High, Ultra, SteamDeck, UltraLow, Custom }
        /// <summary>
        /// Matched exactly against the word after -graphics, so a two-word name has to arrive as a
        /// single argument.
        /// </summary>
        public static readonly string[] Names = { "Low", "Medium", "High", "Ultra", "Steam Deck", "Ultra Low", "Custom" };
        /// <summary>The presets in the order the chooser lists them.</summary>
        public static readonly Preset[] Listed = { Preset.UltraLow, Preset.Low, Preset.Medium,
                                                   Preset.High, Preset.Ultra, Preset.SteamDeck };
        /// <summary>
        /// These lengths set each dial's range: PixelNames gives 0..3, which also indexes Scales
        /// and Thickness; LightNames gives 0..4, which indexes Lights.
        /// </summary>
        public static readonly string[] PixelNames = { "A third", "Half", "Three quarters", "Full" };
        public static readonly string[] LightNames = { "Ultra Low", "Low", "Medium", "High", "Ultra" };
        public static readonly string[] LifeNames = { "Least", "Low", "Medium", "High" };
        public static readonly string[] PlantNames = { "Sparse", "Low", "Medium", "High" };

        /// <summary>
        /// True for every life row below the top one, 3.
        /// </summary>
        public static bool Light => Life < 3;

        public static Preset Current { get; private set; } = Preset.High;
        public static int Pixels { get; private set; } = 3;
        public static int LightLevel { get; private set; } = 3;
        public static bool Effects { get; private set; } = true;
        public static int Life { get; private set; } = 3;
        public static int Plants { get; private set; } = 3;

        /// <summary>
        /// Set once in Load from the device strings; OnChip is never true when SteamDeck is.
        /// </summary>
        public static bool SteamDeck { get; private set; }
        public static bool OnChip { get; private set; }

        /// <summary>Read once, before the first scene loads. A saved choice wins over the machine's
        /// default, and the command line wins over both.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Load()
        {
            // Null strings become empty, so the Contains checks below simply fail instead of
            // throwing.
            var cpu = SystemInfo.processorType ?? "";
            var gpu = SystemInfo.graphicsDeviceName ?? "";
            var model = SystemInfo.deviceModel ?? "";
            SteamDeck = cpu.Contains("Custom APU 0405") || cpu.Contains("Custom APU 0932")
                     || gpu.Contains("Custom GPU 0405") || gpu.Contains("Custom GPU 0932")
                     || gpu.Contains("Van Gogh") || gpu.Contains("Sephiroth")
                     || model.Contains("Jupiter") || model.Contains("Galileo");
            OnChip = !SteamDeck && OnChipGraphics(gpu);
            // A saved number outside 0..6 is clamped, so a stored 9 loads as Custom.
            if (PlayerPrefs.HasKey(Pref)) Current = (Preset)Mathf.Clamp(PlayerPrefs.GetInt(Pref), 0, Names.Length - 1);
            else if (PlayerPrefs.HasKey(OldPref))
                Current = PlayerPrefs.GetInt(OldPref) == 0 ? (SteamDeck ? Preset.SteamDeck : Preset.Medium) : Preset.High;
            else Current = SteamDeck ? Preset.SteamDeck : OnChip ? Preset.UltraLow : Preset.High;
            // Checks every argument pair, so a later -graphics with a known name overrides an
            // earlier one; an unknown name leaves the preset as it was.
            var cli = System.Environment.GetCommandLineArgs();
            for (var i = 0; i < cli.Length - 1; i++)
                if (cli[i] == "-graphics") { var j = System.Array.IndexOf(Names, cli[i + 1]); if (j >= 0) Current = (Preset)j; }

            // Only Custom reads the dial keys; any other preset rebuilds its dials through Rows
            // and ignores the saved ones.
            if (Current == Preset.Custom)
            {
                // Each read on its own: a missing key falls back on its own default.
                Pixels = Mathf.Clamp(PlayerPrefs.GetInt(PixelsPref, 3), 0, PixelNames.Length - 1);
                LightLevel = Mathf.Clamp(PlayerPrefs.GetInt(LightPref, 3), 0, LightNames.Length - 1);
                Effects = PlayerPrefs.GetInt(EffectsPref, 1) != 0;
                Life = Mathf.Clamp(PlayerPrefs.GetInt(LifePref, 3), 0, LifeNames.Length - 1);
                Plants = Mathf.Clamp(PlayerPrefs.GetInt(PlantsPref, 3), 0, PlantNames.Length - 1);
            }
            else Rows(Current);
            // Runs after the preset has filled the dials, so -pixels wins over both; the value is
            // not written back until some setter calls Save.
            for (var i = 0; i < cli.Length - 1; i++)
            {
                if (cli[i] == "-pixels" && int.TryParse(cli[i + 1], out var px))
                    Pixels = Mathf.Clamp(px, 0, PixelNames.Length - 1);
            }
            Apply();
        }

        /// <summary>
        /// Guesses integrated graphics from the adapter name: Intel names need one of the listed
        /// families, and AMD or Radeon names need a plain Radeon Graphics ending or one of the
        /// listed Vega numbers.
        /// </summary>
        static bool OnChipGraphics(string gpu)
        {
            if (gpu.Contains("Intel")) return gpu.Contains("HD Graphics") || gpu.Contains("UHD")
                || gpu.Contains("Iris") || gpu.Contains("Arc(TM) Graphics");
            return (gpu.Contains("AMD") || gpu.Contains("Radeon")) && (gpu.EndsWith("Radeon(TM) Graphics") || gpu.EndsWith("Radeon Graphics") || gpu.Contains("Vega 3") || gpu.Contains("Vega 6") || gpu.Contains("Vega 8") || gpu.Contains("Vega 10") || gpu.Contains("Vega 11"));
        }

        /// <summary>The detail rows a preset means, once, for everything that reads them.</summary>
        static void Rows(Preset preset) => (Pixels, LightLevel, Effects, Life, Plants) = preset switch
        {
            Preset.UltraLow => (2, 0, false, 0, 0),
            Preset.Low => (3, 1, true, 1, 2),
            Preset.Medium or Preset.SteamDeck => (3, 2, true, 2, 3),
            Preset.High => (3, 3, true, 3, 3),
            Preset.Ultra => (3, 4, true, 3, 3),
            _ => (Pixels, LightLevel, Effects, Life, Plants),
        };

        /// <summary>Somebody chose a preset.</summary>
        public static void Set(Preset preset) { Current = preset; Rows(preset); Save(); }
        /// <summary>Changing one dial on its own makes the preset Custom.</summary>
        public static void SetPixels(int i) => Own(() => Pixels = Mathf.Clamp(i, 0, PixelNames.Length - 1));
        public static void SetLight(int i) => Own(() => LightLevel = Mathf.Clamp(i, 0, LightNames.Length - 1));
        public static void SetEffects(bool on) => Own(() => Effects = on);
        public static void SetLife(int i) => Own(() => Life = Mathf.Clamp(i, 0, LifeNames.Length - 1));
        public static void SetPlants(int i) => Own(() => Plants = Mathf.Clamp(i, 0, PlantNames.Length - 1));

        /// <summary>
        /// Every dial setter passes through here: the clamped change runs first, then the preset
        /// becomes Custom, and Save writes both. A later Set(Custom) keeps these dials, because the
        /// fallback arm of Rows returns them unchanged.
        /// </summary>
        static void Own(System.Action change) { change(); Current = Preset.Custom; Save(); }
        /// <summary>
        /// Writes all six keys every time, so a later Custom load finds each dial, and then
        /// reapplies the render scale.
        /// </summary>
        static void Save()
        {
            PlayerPrefs.SetInt(Pref, (int)Current);
            PlayerPrefs.SetInt(PixelsPref, Pixels);
            PlayerPrefs.SetInt(LightPref, LightLevel);
            PlayerPrefs.SetInt(EffectsPref, Effects ? 1 : 0);
            PlayerPrefs.SetInt(LifePref, Life);
            PlayerPrefs.SetInt(PlantsPref, Plants);
            Apply();
        }

        /// <summary>
        /// Indexed by Pixels. Example: Pixels 0 on a 1080-row screen gives max(1/3, 330/1080 ≈
        /// 0.306) = 1/3, while on 720 rows the art floor 330/720 ≈ 0.458 wins; a zero screen height
        /// counts as 1 and yields 1.
        /// </summary>
        static readonly float[] Scales = { 1f / 3f, 0.5f, 0.75f, 1.0f };
        /// <summary>
        /// Indexed by Plants through Thick.
        /// </summary>
        static readonly float[] Thickness = { 0.35f, 0.55f, 0.8f, 1f };

        /// <summary>How big one picture pixel is, never rendering fewer rows than the art has.</summary>
        public static float Scale => Mathf.Min(1f, Mathf.Max(Scales[Pixels], ArtRows / Mathf.Max(1, Screen.height)));

        /// <summary>Hands the render scale to the render pipeline asset, with nearest-neighbour
        /// upscaling where the scale divides the screen evenly and bilinear elsewhere.</summary>
        public static void Apply()
        {
            var pipe = UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline as UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset;
            // Skipped when the active pipeline isn't URP or the scale already matches, so the
            // filter is only chosen when the scale changes.
            if (pipe != null && !Mathf.Approximately(pipe.renderScale, Scale))
            {
                pipe.renderScale = Scale;
                // Example: a scale of 1/3 gives a divisor of 3.0, within 0.05 of a whole number,
                // so Point; 0.458 gives about 2.18, so Linear.
                float divisor = 1f / Scale;
                pipe.upscalingFilter = Mathf.Abs(divisor - Mathf.Round(divisor)) < 0.05f
                    ? UnityEngine.Rendering.Universal.UpscalingFilterSelection.Point
                    : UnityEngine.Rendering.Universal.UpscalingFilterSelection.Linear;
            }
        }

        /// <summary>How much of the ground the crowd stirs, by the life row.</summary>
        public static float Stirred => Life switch
        {
            0 => 0.2f,
            1 => 0.35f,
            2 => 0.5f,
            _ => 1f,
        };

        /// <summary>
        /// A second factor from the same life row, rising from 0.5 at row 0 to 1 at row 3.
        /// </summary>
        public static float Ahead => Life switch
        {
            0 => 0.5f,
            1 => 0.6f,
            2 => 0.7f,
            _ => 1f,
        };

        /// <summary>How thick the plants grow, by the plants row.</summary>
        public static float Thick => Thickness[Plants];

        /// <summary>
        /// Indexed directly by LightLevel, which the clamps keep within the five entries of Lights.
        /// </summary>
        public static Lighting Lit => Lights[LightLevel];
        /// <summary>
        /// Has a public setter: whoever sets it makes LitNow cap the lighting until it is cleared.
        /// </summary>
        public static bool Far { get; set; }
        /// <summary>The lighting as it has to be answered right now: while Far is set, capped to
        /// cheaper passes whatever the dial asked for.</summary>
        public static Lighting LitNow
        {
            get
            {
                // Lighting is a struct, so this is a copy, and the caps below never alter the
                // Lights table.
                var at = Lit;
                if (!Far) return at;
                // Example: at Ultra with Far set, lightPerUnit becomes min(16, 6) = 6, probeEvery
                // becomes max(3, 8) = 8 and lampRays becomes min(8, 2) = 2, while cellsPerUnit,
                // probeRays, hazeSteps and reliefSteps keep their dial values.
                at.lightPerUnit = Mathf.Min(at.lightPerUnit, Lights[1].lightPerUnit);
                at.sunSweeps = 1;
                at.probeEvery = Mathf.Max(at.probeEvery, 8);
                at.lampRays = Mathf.Min(at.lampRays, 2);
                at.haze = false;
                return at;
            }
        }

        /// <summary>
        /// One entry per LightNames row, from index 0 to 4; each row's counts are at least the
        /// previous row's, except probeEvery, which falls from 12 to 3.
        /// </summary>
        static readonly Lighting[] Lights =
        {
            new Lighting{ lightPerUnit = 4,  cellsPerUnit = 6,
                sunSweeps = 1, probeRays = 16, probeEvery = 12, haze = false,           hazeSteps = 0,  lampRays = 2, reliefSteps = 0  },
            new Lighting{ lightPerUnit = 6,  cellsPerUnit = 8,
                sunSweeps = 1, probeRays = 16, probeEvery = 8,  haze = false,           hazeSteps = 0,  lampRays = 3, reliefSteps = 0  },
            new Lighting{ lightPerUnit = 8,  cellsPerUnit = 8,
                sunSweeps = 2, probeRays = 24, probeEvery = 6,  haze = true,            hazeSteps = 6,  lampRays = 4, reliefSteps = 8  },
            new Lighting{ lightPerUnit = 12, cellsPerUnit = 12,
                sunSweeps = 3, probeRays = 32, probeEvery = 4,  haze = true,            hazeSteps = 10, lampRays = 6, reliefSteps = 12 },
            new Lighting{ lightPerUnit = 16, cellsPerUnit = 16,
                sunSweeps = 4, probeRays = 32, probeEvery = 3,  haze = true,            hazeSteps = 12, lampRays = 8, reliefSteps = 16 },
        };

        /// <summary>
        /// A value type, so the copies handed out by Lit and LitNow can be changed without touching
        /// the table.
        /// </summary>
        public struct Lighting
        {
            public int lightPerUnit, cellsPerUnit, sunSweeps, probeRays, probeEvery, hazeSteps, lampRays, reliefSteps;
            public bool haze;
        }
    }
}
