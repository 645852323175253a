using System;
using System.Collections.Generic;
using Audio;
using Camera;
using Net.Combat;
using UnityEngine;
using WorldLight;

namespace Player
{
    /// <summary>Same-frame area hit and blast FX for a fired thing (one authored event, not an action).</summary>
    public static class Blasts
    {
        private static readonly List<AudioClip[]> Sounds = new List<AudioClip[]>();
        /// <summary>
        /// Maps a key to its 1-based handle, so the same key always gets the same byte.
        /// </summary>
        private static readonly Dictionary<string, byte> Kept = new Dictionary<string, byte>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => Forget();

        /// <summary>The tables empty, so a later level, or a Play Mode entry that came in empty,
        /// doesn't keep the last one's clips alive.</summary>
        public static void Forget()
        {
            Sounds.Clear();
            Kept.Clear();
        }

        public static byte Keep(string key, AudioClip[] clips)
        {
            if (Kept.TryGetValue(key, out byte point)) return point;
            // 0 is the no-sound handle. Past 255 sets, new keys get 0 and their blasts stay
            // silent.
            if (Sounds.Count >= byte.MaxValue) return 0;
            Sounds.Add(clips ?? Array.Empty<AudioClip>());
            // The count after adding is the handle, which is 1-based, so 0 never names a set.
            return Kept[key] = (byte)Sounds.Count;
        }

        private static AudioClip Clip(byte sound)
        {
            // An unknown handle, such as one from a table that was forgotten since, plays nothing.
            if (sound is 0 || sound > Sounds.Count) return null;
            AudioClip[] clips = Sounds[sound - 1];
            return clips.Length == 0 ? null : clips[UnityEngine.Random.Range(0, clips.Length)];
        }

        private const float BurstHeight = 0.2f;
        private const float ChestHeight = 0.6f;

        /// <summary>
        /// The blast, on the host only: harms, makes noise, sends it to the clients and shows it.
        /// </summary>
        public static void Go(Vector2 at, Character by, float reach, float damage, Color colour,
            float smoke, byte sound)
        {
            // Clients get the blast through BlastNet and only run Show.
            if (!Net.Authority.Decides) return;

            Harm(at, by, reach, damage, 2f, 80f);
            Noise.Make(at, 40f, NoiseKind.Clash, by);

            BlastNet.Blast(at, reach, colour, smoke, sound);
            Show(at, reach, colour, smoke, sound);
        }

        /// <summary>Scorch marks, flash, smoke, shake and sound, but no damage.</summary>
        public static void Show(Vector2 at, float reach, Color colour, float smoke, byte sound)
        {
            // A headless run shows nothing.
            if (Core.Headless.Active) return;

            var go = new GameObject("Blast");
            go.transform.position = (Vector3)at;
            go.AddComponent<BlastFlash>().Begin(reach, colour, smoke);
            // Scorch at the centre and a few around it.
            Firearms.ShotStrike.Scorch(at);
            for (int i = 0; i < 4; i++)
                Firearms.ShotStrike.Scorch(at + UnityEngine.Random.insideUnitCircle * (reach * 0.14f));

            if (smoke > 0f) Firearms.PowderSmoke.Fire(at, Vector2.up, at,
                Mathf.Clamp01(smoke), SortingLayer.NameToID("Default"), true);
            // The shake radius is at least 8, and 20 for a reach of 5.
            CameraShaker.ShakeAt(CameraShaker.Kind.Blast, at, Mathf.Max(8f, reach * 4f), 1.5f);
            EarRinging.Blast(at, 0.8f);

            AudioClip blast = Clip(sound);
            if (blast != null)
                AudioManager.SpawnSound(blast, (Vector3)at, true, 60f, 1f, false,
                    0.9f, 1.1f, UnityEngine.Random.Range(0.96f, 1.04f));
        }

        /// <summary>Damage falls off with distance; <paramref name="reach"/> is the distance at which it's spent.</summary>
        public static void Harm(Vector2 at, Character by, float reach, float damage,
            float falloff = 2f, float shove = 80f, Character spares = null)
        {
            if (reach <= 0f || damage <= 0f) return;

            // The loop walks a copy, so damage that changes Character.All mid-loop doesn't disturb
            // it.
            Character[] everyone = Character.All.ToArray();
            foreach (Character other in everyone)
            {
                if (other == null || other == spares || !other.IsAlive || other.Health == null) continue;

                Vector2 spot = other.transform.position;
                Vector2 away = spot - at;
                // near is 1 at the centre and 0 at reach. Reach 4 at distance 1 gives 0.75: 100
                // damage with falloff 2 becomes 56.25, and a shove of 80 becomes 60.
                float near = 1f - away.magnitude / reach;
                if (near <= 0f) continue;
                // The mode's rules are skipped for the thrower, who is always hurt by their own
                // blast. A blast with no thrower harms everyone in reach.
                if (by != null && other != by && !Modes.GameModes.Current.CanHarm(by, other)) continue;
                if (Walled(at, spot)) continue;

                float amount = damage * Mathf.Pow(near, falloff);

                EnergyShield shield = EnergyShield.Along(at, BurstHeight, spot, ChestHeight,
                    out float along, out Vector2 side);
                // A shield in the way takes the whole amount, and the character takes none.
                if (shield != null) { shield.Absorb(side, amount); continue; }

                // Blunt, so it bruises instead of bleeding like a shot.
                other.Health.Damage(amount, away.sqrMagnitude > 1e-4f ? away.normalized : Vector2.up,
                    Core.Enums.DamageType.Physical, shove * near, by, Aiming.Find(other, Hurtbox.Region.Torso),
                    wound: WoundKind.Blunt);
            }
        }

        /// <summary>
        /// Whether something solid stands between the two points, sampled along the line at heights
        /// rising from the blast's to a chest's.
        /// </summary>
        public static bool Walled(Vector2 from, Vector2 to)
        {
            float across = Vector2.Distance(from, to);
            // Samples are taken every 0.2 along the line, ends excluded. Distance 1 gives 5 steps
            // and checks at 0.2, 0.4, 0.6 and 0.8. Under 0.2 apart nothing is sampled, so it never
            // counts as walled.
            int steps = Mathf.Max(1, Mathf.CeilToInt(across / BurstHeight));
            for (int i = 1; i < steps; i++)
            {
                float at = i / (float)steps;
                if (HeightVolume.SolidAtAny(Vector2.Lerp(from, to, at), Mathf.Lerp(BurstHeight, ChestHeight, at)) != null) return true;
            }
            return false;
        }
    }
}
