using System.Collections.Generic;
using UnityEngine;
using Audio;
using Net;
using Net.Combat;

namespace Player
{
    /// <summary>
    /// The sounds of combat: swings, blows on flesh, armour and shields, and bodies landing.
    /// </summary>
    public static class CombatSounds
    {
        /// <summary>
        /// Auto is the default value, so a weapon that never sets a voice gets worked out. The
        /// member names become sound-set paths through ToString, so renaming one changes which
        /// sounds it finds.
        /// </summary>
        public enum SwingVoice
        {
            /// <summary>
            /// Worked out from the name, else from the size and whether it's blunt.
            /// </summary>
            Auto,
            Knife,
            Sword,
            Broad,
            Long,
            Machete,
            Great,
            Axe,
            Cleaver,
            Polearm,
            Mace,
            Morningstar,
            Pick,
            Maul,
            Club,
            Staff,
            Pole,
            Shovel,
            Scythe
        }
        
        // The voice by the weapon's name - a new weapon carries a prefab, not code
        private static readonly (string keyword, SwingVoice voice)[] ByName =
        {
            ("dagger", SwingVoice.Knife), ("knife", SwingVoice.Knife), ("sickle", SwingVoice.Scythe),
            ("scythe", SwingVoice.Scythe), ("billhook", SwingVoice.Scythe), ("cleaver", SwingVoice.Cleaver),
            ("greataxe", SwingVoice.Great), ("greatsword", SwingVoice.Great), ("zweihander", SwingVoice.Great),
            ("flamberge", SwingVoice.Great), ("bastard", SwingVoice.Broad), ("longsword", SwingVoice.Long),
            ("shortsword", SwingVoice.Sword), ("falchion", SwingVoice.Machete), ("halberd", SwingVoice.Polearm),
            ("poleaxe", SwingVoice.Polearm), ("bardiche", SwingVoice.Polearm), ("glaive", SwingVoice.Polearm),
            ("longaxe", SwingVoice.Polearm), ("pickaxe", SwingVoice.Pick), ("polehammer", SwingVoice.Maul),
            ("maul", SwingVoice.Maul), ("warhammer", SwingVoice.Pick), ("mallet", SwingVoice.Pick),
            ("morningstar", SwingVoice.Morningstar), ("mace", SwingVoice.Mace), ("club", SwingVoice.Club),
            ("staff", SwingVoice.Staff), ("shovel", SwingVoice.Shovel), ("pitchfork", SwingVoice.Pole),
            ("hoe", SwingVoice.Pole), ("spear", SwingVoice.Pole), ("baselard", SwingVoice.Knife),
            ("messer", SwingVoice.Machete), ("estoc", SwingVoice.Long), ("cudgel", SwingVoice.Club),
            ("stick", SwingVoice.Staff), ("sledge", SwingVoice.Maul), ("hammer", SwingVoice.Pick),
            ("pick", SwingVoice.Pick), ("hatchet", SwingVoice.Axe), ("javelin", SwingVoice.Pole),
            ("auger", SwingVoice.Pole), ("bill", SwingVoice.Polearm), ("axe", SwingVoice.Axe)
        };

        private static bool? _ready;
        
        // Where the loudest part of each swing sits. A sample's start is often dead air
        private static readonly Dictionary<AudioClip, float> Loudest = new Dictionary<AudioClip, float>();

        /// <summary>
        /// The level we treat as full between our voices
        /// </summary>
        public const float Level = 1f;

        /// <summary>
        /// The tail of a swing kept when it is started late
        /// </summary>
        public const float AirAhead = 0.05f;
        
        /// <summary>
        /// This clears the cache between play sessions when the domain isn't reloaded. Otherwise
        /// clips and the Ready answer would outlive their scene.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _ready = null;
            Loudest.Clear();
        }
        
        /// <summary>
        /// Whether our sound sets are there at all.
        /// </summary>
        public static bool Ready => _ready ??= SoundSets.Has("Combat/Hit/Flesh/Sword");

        /// <summary>
        /// The voice of a weapon's swing - told so by the prefab itself, else worked out from what it is <br />
        /// A new weapon carries a voice, or is named for one of ours, and makes nobody's noise but its own.
        /// </summary>
        public static string Voice(ProceduralWeapon weapon)
        {
            if (weapon == null)
                return SwingVoice.Sword.ToString();

            // Spears always get "Thrust". It isn't a SwingVoice member, so it only ever exists as
            // this string.
            if (weapon.WoundType == Core.Enums.WeaponType.Spear)
                return "Thrust";

            SwingVoice voice = weapon is MeleeWeapon melee ? melee.swingVoice : SwingVoice.Auto;

            if (voice == SwingVoice.Auto)
            {
                string named = weapon.name.ToLowerInvariant();
                
                // The first keyword found anywhere in the name wins, so order matters. "greataxe",
                // "pickaxe" and "longaxe" come before "axe", "polehammer" before "hammer", and
                // "billhook" before "bill". A new keyword that is part of an older one has to go
                // ahead of it. Keywords must be lower case, because the name is lowered.
                foreach ((string keyword, SwingVoice given) in ByName)
                {
                    if (named.Contains(keyword))
                    {
                        voice = given;
                        break;
                    }
                }
            }
            
            if (voice == SwingVoice.Auto)
            {
                bool large = weapon.Size == Core.Enums.WeaponSize.Large;
                
                // Blunt weapons are Maul if Large, else Mace. Others are Knife if Small, Great if
                // Large, else Sword.
                voice = weapon.WoundType == Core.Enums.WeaponType.Blunt
                    ? (large ? SwingVoice.Maul : SwingVoice.Mace)
                    : weapon.Size == Core.Enums.WeaponSize.Small ? SwingVoice.Knife : large ? SwingVoice.Great : SwingVoice.Sword;
            }

            return voice.ToString();
        }
        
        /// <summary>
        /// The swing the weapon carries of its own, else the type's - so one weapon can have a swing of its own without that one changing
        /// </summary>
        public static AudioClip SwingClip(ProceduralWeapon weapon)
        {
            return WeaponSounds.Own(weapon, "swing") ?? SoundSets.Pick($"Combat/Swing/{Voice(weapon)}");
        }
        
        /// <summary>
        /// How far in the sample's loudest part sits - so the hit lands where the blade connects, not where the sample starts <br />
        /// Found by where the SOUNDPRESSURE averaged over twenty milliseconds is biggest
        /// </summary>
        public static float LoudestOf(AudioClip clip)
        {
            if (clip == null)
                return 0f;
            
            if (Loudest.TryGetValue(clip, out float known))
                return known;
            
            // Unreadable clips get a fixed guess of 0.3 s that isn't cached, so they are tried
            // again on every call.
            if (clip.loadType != AudioClipLoadType.DecompressOnLoad || clip.samples <= 0)
                return 0.3f;

            if (clip.loadState != AudioDataLoadState.Loaded)
            {
                clip.LoadAudioData();
                
                if (clip.loadState != AudioDataLoadState.Loaded)
                    return 0.3f;    
            }
            
            int channels = Mathf.Max(1, clip.channels);
            float[] data = new float[clip.samples * channels];

            if (!clip.GetData(data, 0))
                return 0.3f;
            
            int window = Mathf.Max(1, clip.frequency / 50);
            double total = 0.0, best = -1.0;
            int at = 0;

            // The sum of squares slides over a 20 ms window: it adds the sample entering and drops
            // the one that left. At 44100 Hz the window is 882 samples.
            for (int i = 0; i < clip.samples; i++)
            {
                // Only the first channel is read. The data is interleaved, so frame i starts at i
                // * channels.
                float sample = data[i * channels];
                
                total += sample * sample;
                
                if (i >= window)
                {
                    float falling = data[(i - window) * channels];
                    total -= falling * falling;
                }

                if (total > best)
                {
                    best = total;
                    // This records the middle of the window that ends at i. If the best window
                    // ends at sample 10000, then at = 10000 - 441 = 9559, which is about 0.217 s
                    // at 44100 Hz.
                    at = i - window / 2;
                }
            }

            // A peak found inside the first half window gives a negative index, so it is clamped
            // to the clip's start.
            known = Mathf.Max(0, at) / (float)clip.frequency;
            Loudest[clip] = known;
            return known;
        }

        /// <summary>
        /// The swing lands with the blade, wherever the sample starts
        /// </summary>
        public static AudioSource Swing(AudioClip clip, Vector2 at, float range, float loudestIn)
        {
            if (clip == null || !SoundSets.Heard(at, range))
                return null;
            
            float rate = Random.Range(0.96f, 1.04f);
            
            AudioSource source = AudioManager.SpawnSound(clip, at, true, range, 0.85f * Level, pitchMin: 0.9f, pitchMax: 1.1f,
                pitch: rate, bus: AudioBus.Combat);

            // The clip is pitched by rate, so loudestIn seconds of real time cover loudestIn *
            // rate seconds of the clip. With a peak at 0.3, loudestIn 0.1 and rate 1.02, the gap
            // is 0.198 s.
            float gap = LoudestOf(clip) - Mathf.Max(0f, loudestIn) * rate;
            
            // Gaps under 5 ms are left alone. A skip that small isn't worth a fade.
            if (source != null && gap > 0.005f)
            {
                // This keeps at least AirAhead (50 ms) of the clip left to play, even when the
                // peak lies nearer the end.
                source.time = Mathf.Min(gap, clip.length - AirAhead);
                // Playback starts partway into the waveform, so the short fade keeps it from
                // clicking.
                AudioManager.FadeIn(source, 0.04f);
            }
            
            return source;
        }

        /// <summary>
        /// The blow landed - the clash or the strike, flesh and the weapon told apart
        /// </summary>
        public static void Hit(Vector2 at, Core.Enums.HitMaterial material, WoundKind wound, ProceduralWeapon weapon, Damagable struck,
            bool shield, float force, float range)
        {
            // Only the side that doesn't decide culls by distance. The deciding side always goes
            // on.
            if (!CombatNet.ServerJudged || !Authority.Decides)
            {
                if (!SoundSets.Heard(at, range))
                    return;
            }

            // Lightsaber handling comes ahead of a weapon's own hit sounds.
            if (weapon != null && Lightsaber.Struck(weapon, at, material, (struck != null && struck.LastBlowStopped)|| shield))
                return;
            
            // A weapon that carries its own hit sounds owns them whole
            if (weapon != null && WeaponSounds.Struck(weapon, at, Mathf.Lerp(0.7f, 1f, force) * Level))
                return;
            
            float loudness = Mathf.Lerp(0.7f, 1f, force);
            
            // The closing call sits in finally, so it is always paired with this one, even on the
            // early returns. A material not listed here plays nothing.
            SoundPlace.Together(true);
            
            try
            {
                switch (material)
                {
                    case Core.Enums.HitMaterial.Flesh:
                        Body(at, wound, Voice(weapon), struck, loudness, range);
                        return;

                    case Core.Enums.HitMaterial.Wood:
                        if (shield && wound == WoundKind.Arrow)
                        {
                            Play("Combat/Arrow/Wood", at, loudness, range);
                            return;
                        }

                        Play(shield ? "Combat/Hit/ShieldWood" : "Combat/Hit/Wood", at, loudness, range);
                        return;

                    case Core.Enums.HitMaterial.Metal:
                        if (shield && wound == WoundKind.Arrow)
                        {
                            Play("Combat/Arrow/Bounce", at, loudness, range);
                            return;
                        }

                        Play(shield ? "Combat/Hit/ShieldMetal" : "Combat/Hit/Clash", at, loudness, range);
                        return;

                    case Core.Enums.HitMaterial.Stone:
                        Play("Combat/Hit/Stone", at, loudness, range);
                        return;

                }
            }
            finally
            {
                SoundPlace.Together(false);
            }
        }

        /// <summary>
        /// Weight and sharpness tell the blows apart - a hammer from a dagger, a cut from a stab <br />
        /// Heaviness from SIZE is no good: a spear is `Small` and strikes with a shaft
        /// </summary>
        private static bool Heavy(string voice) => voice is "Great" or "Maul" or "Polearm" or "Shovel";
        /// <summary>
        /// Mace, Club, Pick and the like count as blunt, so a Blunt wound from an edged voice
        /// sounds like the flat of the blade.
        /// </summary>
        private static bool Edged(string voice) => voice is "Knife" or "Sword" or "Broad" or "Great" or "Scythe" or "Long" or "Machete" or "Cleaver" or "Polearm" or "Axe";

        /// <summary>
        /// What picks the point of the weapon - a Thrust, a pole or a polearm stabs like a spear
        /// </summary>
        private static string Point(string voice) => voice switch
        {
            "Knife" => "Knife",
            "Great" or "Long" => "Long",
            "Pole" or "Thrust" or "Shovel" or "Polearm" => "Spear",
            _ => "Sword"
        };

        /// <summary>
        /// A blow on their body - what it struck them in, and how deep it went
        /// </summary>
        private static void Body(Vector2 at, WoundKind wound, string voice, Damagable struck, float loud, float range)
        {
            ArmorPiece.Kind? met = struck != null ? struck.LastBlowMet : null;

            // The blow only counts as turned if it met an armour piece and was stopped or soaked.
            // A miss of the armour never counts.
            bool turned = struck != null && met.HasValue && (struck.LastBlowStopped || struck.LastBlowSoaked);
            bool plated = met is ArmorPiece.Kind.Mail or ArmorPiece.Kind.Plate;
            
            // Thrust borrows Sword's Dull and Flesh sets. Point below still sees the raw voice, so
            // a thrust stabs as a Spear.
            string victim = voice == "Thrust" ? "Sword" : voice;

            if (met == ArmorPiece.Kind.Plate)
                Play("Combat/Hit/Plate", at, loud, range);
            else if (met == ArmorPiece.Kind.Mail)
                Play("Combat/Hit/Mail", at, loud, range);
            
            // Softer armour takes a cut - it rips under it, it doesn't ring - and mail and plate made a noise of their own just now
            if (met.HasValue && !plated && wound is WoundKind.Cut or WoundKind.Stab)
            {
                // met only has a value when struck is set, so struck can't be null here. Leather
                // that stopped the blow doesn't tear.
                if (!struck.LastBlowStopped || met != ArmorPiece.Kind.Leather)
                    Play("Combat/Hit/Tear", at, loud * 0.8f, range);
            }

            if (turned)
            {
                // Mail and plate give a quieter, duller thud
                if (wound != WoundKind.Arrow)
                {
                    // Plate and mail already rang above, so the thud under them is 0.4 of the
                    // loudness.
                    Play($"Combat/Hit/Dull/{victim}", at, loud * (plated ? 0.4f : 1f), range);
                    return;
                }

                // A shot turned by softer armour drops to the ground
                if (!plated)
                    Play("Combat/Arrow/Ground", at, loud, range);

                // A turned arrow on mail or plate makes no sound beyond the ring of the armour.
                return;
            }

            // The body's answer to each wound - a stab by the point of the weapon
            string body = wound switch
            {
                WoundKind.Stab => $"Combat/Hit/Stab/{Point(voice)}",
                WoundKind.Arrow => "Combat/Hit/Arrow",
                WoundKind.Burn => null,
                _ when wound == WoundKind.Blunt && Edged(victim) => $"Combat/Hit/Dull/{victim}",
                _ => $"Combat/Hit/Flesh/{victim}"
            };

            // Burns have no body sound. Armour that was met but didn't turn the blow muffles the
            // body to 0.8.
            if (body != null)
                Play(body, at, loud * (met.HasValue ? 0.8f : 1f), range);

            // Bone and blood can both play on one death. A heavy cut gives both.
            if (struck != null && struck.IsDead)
            {
                if (wound == WoundKind.Blunt || Heavy(victim))
                    Play("Combat/Gore/Bone", at, loud * 0.7f, range);

                if (wound is WoundKind.Cut or WoundKind.Stab)
                    Play("Combat/Gore/Blood", at, loud * 0.55f, range);
            }
        }

        /// <summary>
        /// The weapon left it - pulled out of the body, or scraped off metal
        /// </summary>
        public static void Stuck(Vector2 at, bool metal, float range)
        {
            Play(metal ? "Combat/Hit/Scrape" : "Combat/Gore/Out", at, 0.85f, range);
        }

        /// <summary>
        /// A shield splinters
        /// </summary>
        public static void Splinter(Vector2 at, float volume = Level)
        {
            // The shield and gore sounds play nothing until the combat sound sets are present.
            if (Ready)
                Play("Combat/Shield/Splinter", at, volume, 14f);
        }

        /// <summary>
        /// A shield breaks
        /// </summary>
        public static void ShieldBreaks(Vector2 at)
        {
            if (Ready)
                Play("Combat/Shield/Break", at, Level, 16f);
        }

        public static void Gore(string what, Vector2 at, float volume = Level, float range = 12f)
        {
            if (Ready)
                Play($"Combat/Gore/{what}", at, volume, range);
        }
        
        /// <summary>
        /// A body fell at this height, with this much down in it - landed on its feet, or came down on whatever was under it.
        /// </summary>
        public static void Landed(Vector2 at, bool clean, Core.Enums.HitMaterial? material, float force)
        {
            // Falls with force under 0.05 make no sound. Force is clamped to 0..1 by the Lerp, so
            // 0.5 gives a loudness of 0.7.
            if (!Ready || force < AirAhead)
                return;

            float loudness = Mathf.Lerp(0.4f, 1f, force);
            
            // A landing that wasn't clean is a gory one
            if (!clean)
            {
                // A gory landing plays the giblet alone, with nothing for the ground or what they
                // carry.
                Play("Combat/Gore/Giblet", at, loudness, 9f);
                return;
            }
            
            // What is actually under them
            var under = Ground(at);
            
            // What they are carrying - metal and stone ring on landing
            bool metal = material is Core.Enums.HitMaterial.Metal or Core.Enums.HitMaterial.Stone;

            if (under.HasValue)
            {
                switch (under.Value)
                {
                    // Water covers everything: a splash, and nothing for what they carry.
                    case Core.Enums.GroundMaterial.Water:
                        Play("Steps/Water/Land", at, loudness, 9f);
                        return;
                    
                    // Soft ground - a soft thud, and what they carry only faintly
                    case Core.Enums.GroundMaterial.Carpet or Core.Enums.GroundMaterial.Dirt or Core.Enums.GroundMaterial.Snow
                        or Core.Enums.GroundMaterial.Grass or Core.Enums.GroundMaterial.Mud:
                        Play("World/Drop/Soft", at, loudness, 8f);
                        // Stone that is carried counts as metal here and rings the same.
                        if (metal) Play("Combat/Drop/Metal", at, loudness * 0.3f, 6f);
                        else if (material is Core.Enums.HitMaterial.Wood) Play("Combat/Drop/Wood", at, loudness * 0.35f, 6f);
                        return;

                    // Wooden floor - the wood, and the metal on it
                    case Core.Enums.GroundMaterial.Wood:
                        Play("Combat/Drop/Wood", at, loudness * (metal ? 0.7f : 1f), 10f);
                        if (metal) Play("Combat/Drop/Metal", at, loudness * 0.7f, 10f);
                        return;
                }
            }

            string thing = material switch
            {
                Core.Enums.HitMaterial.Wood => "Combat/Drop/Wood",
                Core.Enums.HitMaterial.Metal or Core.Enums.HitMaterial.Stone => "Combat/Drop/Metal",
                _ => "World/Drop/Soft"
            };
            
            // Hard ground carries further, and metal on it rings louder
            bool solid = under.HasValue && under.Value is Core.Enums.GroundMaterial.Stone or Core.Enums.GroundMaterial.Boulder or Core.Enums.GroundMaterial.Tiles;

            // On stone, boulders or tiles a metal drop is raised by 1.15. At full force that goes
            // past Level, up to 1.15.
            Play(thing, at, loudness * (solid && metal ? 1.15f : 1f), solid ? 12f : 9f);
        }
        
        /// <summary>
        /// What is under them, looking past the hurtboxes.
        /// </summary>
        private static Core.Enums.GroundMaterial? Ground(Vector2 at)
        {
            // The hurtbox layer is masked out so a body doesn't read its own hurtbox as the floor.
            // With no such layer (negative), every layer is searched.
            var floor = World.GroundWet.Under(at, Hurtbox.Layer >= 0 ? ~(1 << Hurtbox.Layer) : ~0);

            return floor != null ? floor.material : null;
        }

        /// <summary>
        /// Every combat sound passes through Level here, on top of any Level the caller already
        /// applied.
        /// </summary>
        private static void Play(string set, Vector2 at, float volume, float range)
        {
            SoundSets.Play(set, at, volume * Level, range, bus: AudioBus.Combat);
        }
    }
}
