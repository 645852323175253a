using System;
using System.Collections.Generic;
using Audio;
using Player;
using UnityEngine;
using static Core.Enums;

namespace World
{
    //How wet the ground is after rain, 0 bone dry to 1 saturated - rises in the rain, drains between showers. Under a roof the ground stays dry.
    public static class GroundWet
    {
        public static float Level { get; set; }   // runtime; 0 on fresh launches

        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Level = 0;
        }

        /// <summary>
        /// Rain above 0.02 soaks the ground at rain × minutes / soakMinutes. At rain 0.5 with
        /// soakMinutes 20, ten minutes adds 0.25. Anything lighter drains it at the same linear
        /// rate, 1 per dryMinutes. Both durations are floored at 0.01, so zero never divides.
        /// </summary>
        public static void Tick(float rain, float minutes, float soakMinutes, float dryMinutes)
        {
            if (rain > 0.02f) Level = Mathf.Min(1, Level + rain * minutes / Mathf.Max(0.01f, soakMinutes));
            else Level = Mathf.Max(0, Level - minutes / Mathf.Max(0.01f, dryMinutes));
        }

        public static float At(Vector2 at)
        {
            // Checking Level first skips the interior lookup while the ground is dry anyway.
            if (Level != 0 && InteriorZone.Covers(at)) return 0;
            return Level;
        }

        public static float Mud(Vector2 at, GroundMaterial? material)
        {
            // Mud stays muddy when dry, at 0.7, and reaches 1 when saturated.
            if (material == GroundMaterial.Mud) return Mathf.Lerp(0.7f, 1f, At(at));
            float ceiling = material switch
            {
                GroundMaterial.Dirt => 1f,
                GroundMaterial.Grass => 0.45f,
                GroundMaterial.Gravel => 0.15f,
                null => 0.5f,
                _ => 0f
            };
            // No mud up to wetness 0.3, the full ceiling from 0.9, eased between. Dirt at 0.6:
            // InverseLerp gives 0.5, SmoothStep 0.5, so 0.5 mud. Grass at 0.6 gives 0.225.
            return ceiling <= 0 ? 0f : ceiling * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(0.3f, 0.9f, At(at)));
        }

        public static float Slick(Vector2 at, GroundMaterial? material)
        {
            float base_ = At(at);   // dry tiles keep their grip; a good soaking is what takes it off them
            // Snow and water keep a fixed slickness however wet the ground is.
            float own = material switch
            {
                GroundMaterial.Tiles => 0.55f * base_,
                GroundMaterial.Floor => 0.5f * base_,
                GroundMaterial.Wood => 0.45f * base_,
                GroundMaterial.Grass => 0.3f * base_,
                GroundMaterial.Gravel => 0.08f * base_,
                GroundMaterial.Snow => 0.25f,
                GroundMaterial.Water => 0.3f,
                _ => 0f
            };
            // Mud counts at half strength and only raises the value, never lowers it.
            own = Mathf.Max(own, Mud(at, material) * 0.5f);
            if (BloodCanvas.BloodOnGround(at)) own = Mathf.Max(own, 0.45f);   // blood on the ground is slick too
            return Mathf.Clamp01(own);
        }

        private static readonly Collider2D[] Hits = new Collider2D[16];

        //The colliders the last search found, triggers included - a static buffer, so the search does not allocate.
        public static System.ReadOnlySpan<Collider2D> LastHits => new ReadOnlySpan<Collider2D>(Hits, 0, _found);
        public static bool LastFull => _found >= Hits.Length;
        private static int _found;
        private static readonly System.Collections.Generic.Dictionary<Collider2D, FootstepSoundMaterial> MaterialOf = new System.Collections.Generic.Dictionary<Collider2D, FootstepSoundMaterial>();
        //The footstep material underfoot: of everything at the point on these layers, the one with the highest priority.
        public static FootstepSoundMaterial Under(Vector2 at, LayerMask layers)
        {
            ContactFilter2D filter = new ContactFilter2D { useLayerMask = true, layerMask = layers, useTriggers = true };
            // At most 16 colliders are taken; any past that are dropped, and LastFull reports when
            // the buffer filled.
            int found = Physics2D.OverlapPoint(at, filter, Hits);
            _found = found;
            FootstepSoundMaterial best = null;
            for (int i = 0; i < found; i++)
            {
                Collider2D c = Hits[i];
                //Each collider's material is cached; a destroyed one is looked up again.
                if (!MaterialOf.TryGetValue(c, out FootstepSoundMaterial fsm) || (fsm == null && !ReferenceEquals(fsm, null)))
                {
                    if (MaterialOf.Count > 4096) MaterialOf.Clear();   // a stale entry costs one extra lookup, an unbounded cache costs memory
                    fsm = c.GetComponentInParent<FootstepSoundMaterial>();
                    MaterialOf[c] = fsm;
                }
                // On equal priority the first one found is kept.
                if (fsm != null && (best == null || fsm.priority > best.priority)) best = fsm;
            }
            return best;
        }
    }
}
