using System.Collections.Generic;
using Core;
using static Core.Enums;
using Environment;
using UnityEngine;
using World;

namespace Player
{
    /// <summary>
    /// What an impact throws off, on every surface that can be impacted — weapon strikes,
    /// walkers stepping, bodies walking or falling, clocks knocked over, walls cut or punched.
    /// The sprites stay where they are; what leaves is small, on-palette and falls off, so
    /// the world keeps its pixel style. Beyond the style rules, one law:
    /// nothing here is combat information (no red that isn't blood, no white that isn't a
    /// hit flash, no bright gold that isn't the parry type), so effect never misleads.
    ///
    /// How they travel: a particle cannot be a sprite, so each weight is a shared system
    /// (chips, dust, grit, blood, steps) whose squares are 8 px, sized in world units so the
    /// pixel ratio holds at the camera's settled size, fall under the game's own (tunable)
    /// gravity, and are bound to the game, never to a level. Metal sparks are the
    /// exception: short white-hot lines stretched along their velocity, the only round thing
    /// in the game, and they always land on top.
    ///
    /// The systems create themselves the first time they are needed and a call with nothing
    /// to name is a few branches — this is called on every step and every footfall.
    /// </summary>
    public static class ImpactEffects
    {
        /// <summary>
        /// One art pixel in world units. Sizes are whole multiples of it, so Pixel * 2 = 0.0625 is
        /// a 2 px square.
        /// </summary>
        private const float Pixel = 1f / 32f;
        private const float SparkSlow = 7f;
        private const float SparkFast = 14f;

        // The palettes, as in Core.Debris and World.ClutterArt, kept 
        // in one voice.
        private static readonly Color StoneDark = new Color(0.45f, 0.45f, 0.47f);
        private static readonly Color StoneLight = new Color(0.68f, 0.67f, 0.64f);
        private static readonly Color DustColour = new Color(0.58f, 0.52f, 0.43f, 0.45f);
        private static readonly Color DirtDark = new Color(0.32f, 0.26f, 0.19f);
        private static readonly Color DirtLight = new Color(0.46f, 0.39f, 0.29f);
        private static readonly Color MudDark = new Color(0.20f, 0.15f, 0.10f);
        private static readonly Color MudLight = new Color(0.30f, 0.23f, 0.15f);
        private static readonly Color GrassDark = new Color(0.22f, 0.36f, 0.16f);
        private static readonly Color GrassLight = new Color(0.36f, 0.50f, 0.22f);
        private static readonly Color SnowDark = new Color(0.82f, 0.86f, 0.92f);
        private static readonly Color SnowLight = new Color(0.97f, 0.98f, 1f);
        private static readonly Color SnowPowder = new Color(0.95f, 0.97f, 1f, 0.55f);
        private static readonly Color WaterDark = new Color(0.55f, 0.68f, 0.78f, 0.6f);
        private static readonly Color WaterLight = new Color(0.85f, 0.93f, 1f, 0.8f);
        private static readonly Color FloorDust = new Color(0.60f, 0.58f, 0.54f, 0.25f);
        private static readonly Color WoodDark = new Color32(56, 40, 32, 255);
        private static readonly Color WoodLight = new Color32(96, 72, 40, 255);
        private static readonly Color SparkHot = new Color(1f, 0.95f, 0.45f);
        private static readonly Color SparkCool = new Color(1f, 0.78f, 0.2f);

        /// <summary>
        /// Each kind maps to exactly one shared system, and callers reuse kinds across materials by
        /// colour alone. Grass flecks are Chips, and snow is Grit.
        /// </summary>
        private enum Kind { Chips, Sparks, Grit, Blood, Dirt, Dust, Drops }

        private static readonly Dictionary<Kind, ParticleSystem> Systems =
            new Dictionary<Kind, ParticleSystem>();

        private static Transform _root;
        private static Texture2D _square, _blob;
        private static readonly Collider2D[] Under = new Collider2D[8];

        // An axe, a hammer, a daimyo laid open: the thrower
        // lands at the chest and the big systems take the blow, a few chunks kicked back
        // along the line it arrived on. A metal hit sprays sparks instead, with a flash.
        public static void Hit(HitMaterial material, Vector2 point, Vector2 away,
                               float force = 1f, float height = 0.5f)
        {
            // Nothing is emitted or created while Headless.Active is set.
            if (Headless.Active) return;
            force = Mathf.Clamp01(force);

            switch (material)
            {
                case HitMaterial.Wood:
                    Burst(Kind.Chips, point, away, Count(5, 11, force), 1.2f, 3f, force, WoodDark, WoodLight);
                    Chunks(point, height, away, Count(2, 4, force), WoodDark, WoodLight);
                    break;
                case HitMaterial.Metal:
                    Burst(Kind.Sparks, point, away, Count(10, 20, force), SparkSlow, SparkFast, force, SparkHot, SparkCool);
                    ImpactFlash.At(point, height, force);
                    break;
                case HitMaterial.Stone:
                    Burst(Kind.Sparks, point, away, Count(5, 10, force), SparkSlow, SparkFast, force, SparkHot, SparkCool);
                    ImpactFlash.At(point, height, force * 0.7f);
                    Burst(Kind.Grit, point, away, Count(4, 8, force), 1f, 2.6f, force, StoneDark, StoneLight);
                    Chunks(point, height, away, Count(2, 4, force), StoneDark, StoneLight);
                    break;
                default:
                    Burst(Kind.Blood, point, away, Count(4, 9, force), 1f, 2.8f,
                          force, new Color(0.45f, 0.03f, 0.04f), new Color(0.65f, 0.08f, 0.08f));
                    break;
            }
        }

        // Work that takes time, laid along the swept line: metal and stone throw sparks
        // along the stroke, wood sheds chips along it, the count growing with the length
        // of the line; now and then a chunk falls somewhere on the way. Flesh throws
        // nothing here — the blood does, at the contact.
        public static void Along(HitMaterial material, Vector2 from, Vector2 to, Vector2 away,
                                 float height = 0.5f)
        {
            if (Headless.Active) return;
            float gap = Vector2.Distance(from, to);

            // Flesh gets a rate of zero, so strokes through it add nothing here.
            var (kind, rate, slow, fast, darkest, lightest) = material switch
            {
                HitMaterial.Metal => (Kind.Sparks, 40f, SparkSlow, SparkFast, SparkHot, SparkCool),
                HitMaterial.Stone => (Kind.Sparks, 22f, SparkSlow, SparkFast, SparkHot, SparkCool),
                HitMaterial.Wood => (Kind.Chips, 8f, 0.8f, 2.2f, WoodDark, WoodLight),
                _ => (Kind.Blood, 0f, 0f, 0f, default(Color), default(Color)),
            };

            // Adding Random.value before flooring keeps fractional counts on average. A 0.1-unit
            // stroke on metal gives 4 sparks. A 0.02-unit stroke on wood (0.16) gives one chip
            // about one time in six rather than never.
            int count = Mathf.FloorToInt(gap * rate + Random.value);
            for (var i = 0; i < count; i++)
                Burst(kind, Vector2.Lerp(from, to, Random.value), away, 1, slow, fast, 1f, darkest, lightest);

            // The chance of a chunk grows with the stroke. A 0.2-unit stroke drops one 60% of the
            // time, and any stroke of about 0.34 units or more always does. There is never more
            // than one chunk per call.
            if (material is (HitMaterial.Stone or HitMaterial.Wood) && Random.value < gap * 3f)
            {
                bool wood = material == HitMaterial.Wood;
                Chunks(Vector2.Lerp(from, to, Random.value), height, away, 1,
                       wood ? WoodDark : StoneDark, wood ? WoodLight : StoneLight);
            }

            // One flash for the stroke, at its middle, and only while something was thrown.
            if (count > 0 && kind == Kind.Sparks)
                ImpactFlash.At(Vector2.Lerp(from, to, 0.5f), height,
                               material == HitMaterial.Metal ? 0.8f : 0.55f);
        }

        // What a thrown axe digs into when the throw ends in the ground rather than a
        // body: dirt flying back along the line it came, a puff under it.
        public static void HitGround(Vector2 point, Vector2 away, float force = 1f)
        {
            if (Headless.Active) return;
            Burst(Kind.Dirt, point, away, Count(3, 7, force), 0.8f, 2.2f,
                  Mathf.Clamp01(force), DirtDark, DirtLight);
            // The ground puff takes half the impact's force.
            Dust(point, 0.5f * Mathf.Clamp01(force));
        }

        // A puff of brown-grey dust rising and drifting from the ground (count and size
        // scaled by amount). Used by ground hits and by the body's ground contact; the
        // particle falls under a slightly negative gravity so dust rolls rather than rains.
        public static void Dust(Vector2 ground, float amount = 1f)
        {
            if (Headless.Active) return;
            var system = SystemFor(Kind.Dust);
            if (system == null) return;
            amount = Mathf.Clamp01(amount);

            // From 3 puffs at amount 0 up to 10 at amount 1.
            int count = Mathf.RoundToInt(Mathf.Lerp(3f, 10f, amount));
            for (var i = 0; i < count; i++)
            {
                Vector2 rnd = Random.insideUnitCircle;
                system.Emit(new ParticleSystem.EmitParams
                {
                    position = ground + rnd * 0.10f,
                    velocity = new Vector2(rnd.x * Random.Range(0.4f, 1.2f),
                        rnd.y * Random.Range(0.2f, 0.6f) + Random.Range(0.1f, 0.4f)),
                    startLifetime = Random.Range(0.5f, 1f),
                    startSize = Random.Range(0.10f, 0.22f) * Mathf.Lerp(0.8f, 1.3f, amount),
                    startColor = DustColour,
                    rotation = Random.Range(0f, 360f),
                }, 1);
            }
        }

        // A body coming down: four steps laid along the body, weighted by how hard it
        // came down, dust where the ground is dry, the clutter swept and the grass trodden
        // under it, and a blow to any wood structure underfoot when it lands hard. Ground
        // material and mud come from the body's footing, wetness from the weather.
        public static void BodyDown(Vector2 where, Vector2 way, float force, Character who)
        {
            if (Headless.Active) return;
            force = Mathf.Clamp01(force);
            var footing = who != null ? who.Footing : null;
            GroundMaterial? ground = footing != null ? footing.Ground : null;
            float mud = footing != null ? footing.Mud : 0f;
            float wet = GroundWet.Level;
            // With no direction of travel, the steps are laid along a random line instead.
            Vector2 along = way.sqrMagnitude > 0.0001f ? way.normalized : Random.insideUnitCircle.normalized;

            for (var i = 0; i < 4; i++)
            {
                // t runs -1, -1/3, 1/3, 1, which puts the four steps at -0.33, -0.11, 0.11 and
                // 0.33 units along the body. The outer two get 0.55 of the force and the inner two
                // 0.85.
                float t = (i - 1.5f) / 1.5f;
                Step(where + along * (t * 0.33f) + Random.insideUnitCircle * 0.05f, ground,
                     force * Mathf.Lerp(1f, 0.55f, Mathf.Abs(t)), mud, wet);
            }
            // Dust needs ground that is dry on every count: little mud, low weather wetness, no
            // standing pool, and not water or snow.
            if (mud < 0.3f && wet < 0.4f && GroundState.WaterAt(where) < 0.1f
                && ground != GroundMaterial.Water && ground != GroundMaterial.Snow)
                Dust(where, force);
            GroundClutter.Sweep(where, 0.45f, force);
            Grass.Tread(where, 0.35f, along * (1f + force * 2f), 0.5f);
            if (force > 0.5f) KnockWood(where, along, force, who);
        }

        // A blunt blow to whatever breakable structure is underfoot at the moment of the
        // landing, with the body's ground level as the level of the blow.
        private static void KnockWood(Vector2 where, Vector2 along, float force, Character who)
        {
            // The shared eight-slot buffer avoids an allocation per landing. Any colliders beyond
            // eight in the circle are not knocked.
            int found = Physics2D.OverlapCircle(where, 0.35f, ContactFilter2D.noFilter, Under);
            // Casting to UnityEngine.Object routes the test through Unity's own equality, so a
            // destroyed character counts as null and the body's ground level is not read from it.
            float level = (Object)who != null ? who.GroundY : where.y;
            // Every breakable hit in this landing shares one seed, which changes from frame to
            // frame. With no character, the seed is the frame count alone.
            int seed = (((Object)who != null ? who.GetHashCode() : 0) ^ Time.frameCount);
            for (var i = 0; i < found; i++)
            {
                if (Under[i] == null) continue;
                if (!Under[i].TryGetComponent(out Breakable b)) continue;
                // This is only reached above force 0.5, so the blow strength runs from 7 up to 14.
                // The direction is taken as coming from behind the body's travel.
                b.Hit(SparkFast * force, where, where - along, level, 1f, seed, WoundKind.Blunt, null, null);
            }
        }

        // One foot's worth of stepping: a patter, scaled by how hard the foot came down
        // and by what it is treading on. Standing water splashes, mud throws back dark
        // flecks, dry ground kicks up puffs of dust (carpet none, smooth floors only under
        // a hard foot), and any wetness raises light droplets.
        public static void Step(Vector2 foot, GroundMaterial? ground, float strength,
                                float mud = 0f, float wet = 0f)
        {
            if (Headless.Active) return;
            strength = Mathf.Clamp01(strength);

            float pool = GroundState.WaterAt(foot);
            // Standing water decides the whole step and returns early, so mud, ground type and
            // weather wetness are ignored wherever a pool lies.
            if (pool > 0.1f)
            {
                // Deeper pools throw more and higher droplets. At a pool of 1 the speeds are 1.1
                // and 1.6, with a few muddy flecks added.
                Kick(Kind.Drops, foot, Count(3, 10, strength * (0.5f + pool * 0.5f)),
                     0.7f + pool * 0.4f, 1f + pool * 0.6f, WaterDark, WaterLight);
                Kick(Kind.Drops, foot, Count(0, 3, strength * pool), 0.5f, 0.8f, MudDark, MudLight);
                return;
            }

            if (mud > 0.15f || ground == GroundMaterial.Mud)
            {
                // Mud ground counts as at least 0.8 mud even when the footing reports less, and a
                // higher footing value wins.
                float amount = Mathf.Max(mud, ground == GroundMaterial.Mud ? 0.8f : 0f);
                Kick(Kind.Drops, foot, Count(2, 10, strength * amount), 0.5f + amount * 0.6f,
                     0.7f + amount * 0.7f, MudDark, MudLight);
                if (strength > 0.5f && amount > 0.35f)   // a hard bootfall squelches up more
                    Kick(Kind.Drops, foot, Count(1, 5, amount * strength), 1.3f, 1.5f, MudDark, MudLight);
                if (wet > 0.3f) Kick(Kind.Drops, foot, Count(0, 3, strength * wet), 0.8f, 1f, WaterDark, WaterLight);
                return;
            }

            // A null ground falls to the default and gets a dust puff. Carpet throws nothing of
            // its own, but still reaches the weather droplets below. Water returns early and skips
            // them.
            switch (ground)
            {
                case GroundMaterial.Carpet:
                    break;
                case GroundMaterial.Water:
                    Kick(Kind.Drops, foot, Count(4, 9, strength), 0.9f, 1.4f, WaterDark, WaterLight);
                    return;
                case GroundMaterial.Dirt:
                    Puff(foot, Count(1, 3, strength), 0.08f, DustColour);
                    Kick(Kind.Dirt, foot, Count(0, 3, strength), 0.6f, 0.8f, DirtDark, DirtLight);
                    break;
                case GroundMaterial.Gravel:
                    Kick(Kind.Grit, foot, Count(1, 4, strength), 0.7f, 0.6f, StoneDark, StoneLight);
                    Puff(foot, Count(0, 2, strength), 0.07f, DustColour);
                    break;
                case GroundMaterial.Grass:
                    Kick(Kind.Chips, foot, Count(0, 3, strength), 0.5f, 0.9f, GrassDark, GrassLight);
                    break;
                case GroundMaterial.Snow:
                    Puff(foot, Count(1, 3, strength), 0.09f, SnowPowder);
                    Kick(Kind.Grit, foot, Count(1, 4, strength), 0.6f, 0.8f, SnowDark, SnowLight);
                    break;
                case GroundMaterial.Floor or GroundMaterial.Tiles or GroundMaterial.Wood:
                    // A smooth floor makes nearly no dust — only a hard foot on a dry
                    // floor raises a faint puff
                    if (strength > 0.7f && wet < 0.2f) Puff(foot, 1, 0.06f, FloorDust);
                    break;
                default:
                    Puff(foot, Count(0, 2, strength), 0.07f, DustColour);
                    break;
            }
            // Any weather wetness above 0.2 adds droplets on top of the ground's own effect.
            if (wet > 0.2f) Kick(Kind.Drops, foot, Count(1, 5, strength * wet), 0.7f, 1.1f, WaterDark, WaterLight);
        }

        // Pixel chips thrown off a foot: a tight outward puff plus an upward kick, falling
        // under the shared (softened) gravity — pixel litter, not rain.
        private static void Kick(Kind kind, Vector2 foot, int count, float spread, float lift,
                                 Color darkest, Color lightest)
        {
            if (count <= 0) return;
            var system = SystemFor(kind);
            if (system == null) return;
            for (var i = 0; i < count; i++)
            {
                Vector2 rnd = Random.insideUnitCircle;
                system.Emit(new ParticleSystem.EmitParams
                {
                    // a foot-width of slack, along and across the step
                    position = foot + new Vector2(rnd.x * 0.05f, rnd.y * 0.025f),
                    velocity = new Vector2(rnd.x * spread, rnd.y * spread * 0.5f
                                                          + lift * Random.Range(0.4f, 1f)),
                    startLifetime = Random.Range(0.2f, 0.4f),
                    startSize = Pixel * (Random.value < 0.25f ? 2 : 1),   // rare 2 px chip
                    startColor = Color.Lerp(darkest, lightest, Random.value),
                    rotation = Random.Range(0f, 360f),
                    angularVelocity = Random.Range(-360f, 360f),
                }, 1);
            }
        }

        // Pixel powder thrown up off a foot: rises a little, drifts and fades as it goes.
        private static void Puff(Vector2 foot, int count, float size, Color colour)
        {
            if (count <= 0) return;
            var system = SystemFor(Kind.Dust);
            if (system == null) return;
            for (var i = 0; i < count; i++)
            {
                Vector2 rnd = Random.insideUnitCircle;
                system.Emit(new ParticleSystem.EmitParams
                {
                    position = foot + rnd * 0.05f,
                    velocity = new Vector2(rnd.x * Random.Range(0.2f, 0.6f), rnd.y * 0.15f + Random.Range(0.05f, 0.2f)),
                    startLifetime = Random.Range(0.35f, 0.6f),
                    startSize = size * Random.Range(0.8f, 1.2f),
                    startColor = colour,
                    rotation = Random.Range(0f, 360f),
                }, 1);
            }
        }

        // Real objects leave the body: a few pixel flakes thrown off along the blow —
        // wood splinters, stone pebbles. They are Debris, so the world's own gravity takes
        // them. Few and rare: they accent the pixel particles, not replace them.
        private static void Chunks(Vector2 point, float height, Vector2 away, int count,
                                   Color darkest, Color lightest)
        {
            // The thrown pieces start at the ground below the hit, with the height passed
            // alongside.
            Vector2 from = point - Vector2.up * Mathf.Max(0f, height);
            // With no blow direction, chunks go downward. Bursts fall back to upward instead.
            Vector2 away2 = away.sqrMagnitude > 0.0001f ? away.normalized : Vector2.down;
            for (var i = 0; i < count; i++)
            {
                // mostly forward, a little up, never straight back into the body
                Vector2 way = (Vector2)(Quaternion.Euler(0, 0, Random.Range(-70f, 70f)) * (Vector3)away2)
                              * Random.Range(0.6f, 1.8f);
                var velocity = new Vector3(way.x, way.y, Random.Range(0.5f, 2f));
                Debris.Throw(from, height, velocity, Color.Lerp(darkest, lightest, Random.value),
                             Random.value < 0.35f ? 2 : 1);
            }
        }

        /// <summary>
        /// The random factor only ever lowers the count. At force 1, Count(5, 11, f) lands between
        /// 9 and 11, and at force 0 it is always the least. Lerp clamps, so a force above 1 behaves
        /// like 1.
        /// </summary>
        private static int Count(int least, int most, float force)
            => Mathf.RoundToInt(Mathf.Lerp(least, most, force * Random.Range(0.7f, 1f)));

        // A tight spray along the blow (out from `point` against the blow, i.e. `away`).
        // Speeds carry the impact's force so a hard wood chop and a graze don't read the
        // same. `force` is pre-clamped to 0..1 by the callers.
        private static void Burst(Kind kind, Vector2 point, Vector2 away, int count,
                                  float slow, float fast, float force,
                                  Color darkest, Color lightest)
        {
            var system = SystemFor(kind);
            if (system == null) return;

            // A zero blow direction sprays straight up.
            Vector2 dir = away.sqrMagnitude > 0.0001f ? away.normalized : Vector2.up;
            bool sparks = kind == Kind.Sparks;
            float spread = sparks ? 75f : 60f;
            for (var i = 0; i < count; i++)
            {
                Vector2 vel = (Quaternion.Euler(0, 0, Random.Range(-spread, spread)) * dir)
                              * (Random.Range(slow, fast) * Mathf.Lerp(0.6f, 1f, force));
                // Sparks get less upward kick than heavier pieces, which always get at least 0.5.
                vel.y += sparks ? Random.Range(0f, 1f) : Random.Range(0.5f, 1.5f);

                system.Emit(new ParticleSystem.EmitParams
                {
                    position = point,
                    velocity = vel,
                    startLifetime = sparks ? Random.Range(0.05f, 0.14f) : Random.Range(0.35f, 0.7f), // sparks die short
                    startSize = sparks ? Pixel * 0.6f                   // dot, stretched along velocity
                                       : Pixel * Random.Range(1, 3),    // 1–2 px final size
                    startColor = Color.Lerp(darkest, lightest, Random.value),
                    rotation = sparks ? 0f : Random.Range(0f, 360f),
                    angularVelocity = sparks ? 0f : Random.Range(-540f, 540f),
                }, 1);
            }
        }

        // --- system construction: one per kind, built once, left alone until next run -------

        private static ParticleSystem SystemFor(Kind kind)
        {
            // The existing != null test catches a system whose GameObject has been destroyed, for
            // example with its scene, so it is rebuilt rather than handed out dead.
            if (Systems.TryGetValue(kind, out var existing) && existing != null) return existing;
            // The root is rebuilt too once it is gone, and new systems hang under it.
            if (_root == null) _root = new GameObject("Impact Effects").transform;
            var system = Make(kind);
            Systems[kind] = system;
            return system;
        }

        private static ParticleSystem Make(Kind kind)
        {
            bool sparks = kind == Kind.Sparks;
            var go = new GameObject(kind.ToString());
            go.transform.SetParent(_root, false);
            var ps = go.AddComponent<ParticleSystem>();
            // The fresh system is stopped and emptied so nothing plays from its default settings.
            // Every particle comes from an explicit Emit.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            var main = ps.main;
            main.loop = false;
            main.playOnAwake = false;
            main.startSpeed = 0f;     // speed comes per-particle from velocity
            // Emits past this cap are dropped, which bounds the cost of a long run of sparks.
            main.maxParticles = sparks ? 1500 : 400;
            // World space keeps emitted particles where they were thrown, whatever happens to the
            // root.
            main.simulationSpace = ParticleSystemSimulationSpace.World;

            // Its own strength of fall: lightest for sparks, heaviest for
            // blood and drops, and slightly upward for dust.
            main.gravityModifier = kind switch
            {
                Kind.Sparks => 0.35f,
                Kind.Blood or Kind.Drops => 0.8f,
                Kind.Dust => -0.02f,
                _ => 0.65f,
            };    // dust rolls along
            bool haze = kind == Kind.Dust;

            var emission = ps.emission;
            emission.rateOverTime = 0f;    // all bursts via Emit()

            var shape = ps.shape;
            shape.enabled = false;         // we set position entirely per-emit

            // Kills the arc: particles shed speed in the air.
            var limit = ps.limitVelocityOverLifetime;
            limit.enabled = true;
            // Drag is lowest for sparks so they keep their line. Dust is damped hardest.
            limit.drag = sparks ? 1f : haze ? 3f : 2.5f;

            // Dust grows as it thins out, so the cloud diffuses as a blur instead of
            // staying a pixel
            if (haze)
            {
                var size = ps.sizeOverLifetime;
                size.enabled = true;
                // The multiplier runs from 0.6 to 1.8. A 0.2-unit puff starts at 0.12 and ends at
                // 0.36.
                size.size = new ParticleSystem.MinMaxCurve(1f, new AnimationCurve(
                    new Keyframe(0f, 0.6f), new Keyframe(1f, 1.8f)));
            }

            // Hot-to-cool for sparks (white-hot -> orange); elsewhere alpha off the end of life.
            var colour = ps.colorOverLifetime;
            colour.enabled = true;
            var gradient = new Gradient();
            // Non-spark keys are white, so each particle keeps its emitted colour. Dust fades in
            // over the first 15% of its life and out by the end. Everything else holds full alpha
            // to 60%, then fades.
            gradient.SetKeys(
                sparks   ? new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.8f, 0.45f), 1f) }
                         : new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                haze ? new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0f, 1f) }
                     : new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 0.6f), new GradientAlphaKey(0f, 1f) });
            colour.color = gradient;

            var renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.sharedMaterial = MakeMaterial(kind.ToString(), haze ? Blob() : Square());
            // Sparks go on the Effects layer to draw over the sprites. Everything else sorts in
            // Default at order 100.
            renderer.sortingLayerName = sparks ? "Effects" : "Default";   // sparks sit over the sprite
            renderer.sortingOrder = sparks ? 90 : 100;

            if (sparks)
            {
                renderer.renderMode = ParticleSystemRenderMode.Stretch;   // the line along velocity
                // Stretched length grows with speed. A spark leaving at 14 units/s is drawn 0.168
                // units long, about five art pixels, and it shortens as drag slows it.
                renderer.velocityScale = 0.012f;
                renderer.lengthScale = 1f;
            }
            else
            {
                renderer.renderMode = ParticleSystemRenderMode.Billboard;
            }
            return ps;
        }

        private static Material MakeMaterial(string name, Texture2D texture)
        {
            // Shader.Find only finds shaders that are part of the build. The second name covers
            // projects without the URP 2D shader.
            var shader = Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default");
            if (shader == null) shader = Shader.Find("Sprites/Default");   // builtin fallback
            var mat = new Material(shader)
            {
                name = "Impact " + name,
                mainTexture = texture,
            };
            return mat;
        }

        // The dust's texture is soft: a round blob with a half-transparent rim instead
        // of a hard square — the splashes stay the style's squares, because there a dot
        // is a drop in the air.
        private static Texture2D Blob()
        {
            if (_blob != null) return _blob;
            const int N = 8;
            _blob = new Texture2D(N, N, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,   // hard pixel edges even where it scales
                name = "Impact Puff",
                hideFlags = HideFlags.HideAndDontSave,
            };
            Vector2 centre = new Vector2(N / 2f - 0.5f, N / 2f - 0.5f);
            for (var x = 0; x < N; x++)
                for (var y = 0; y < N; y++)
                {
                    // The centre is 3.5, 3.5, and distance is divided by 4. A centre pixel is
                    // full, an edge-middle pixel such as 0,3 (0.875) is half alpha, and the
                    // corners (about 1.24) are clear.
                    float dist = Vector2.Distance(new Vector2(x, y), centre) / 4f; // 0 centre → 1 edge
                    float strength = dist < 0.55f ? 1f : dist < 0.95f ? 0.5f : 0f;
                    _blob.SetPixel(x, y, new Color(1f, 1f, 1f, strength));
                }
            _blob.Apply();
            return _blob;
        }

        private static Texture2D Square()
        {
            if (_square != null) return _square;
            _square = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                name = "Impact Pixel",
                hideFlags = HideFlags.HideAndDontSave,
            };
            _square.SetPixels(new[] { Color.white, Color.white, Color.white, Color.white });
            _square.Apply();
            return _square;
        }
    }
}
