using System;
using Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Player
{
    /// <summary>
    /// The catalogue of emotes and the rules for one. An emote is a short pose that any body can
    /// play - player, NPC, dummy, replica.
    /// </summary>
    public static class Emotes
    {
        // ----- The catalogue ----------------------------------------------------------------
        public static readonly Emote[] Wheel =
        {
            Emote.Wave,
            Emote.Bow,
            Emote.Flourish,
            Emote.Salute,
            Emote.Beckon,
            Emote.Cheer,
            Emote.Laugh,
            Emote.Shrug,
        };

        /// <summary>The word for each emote; empty for one that does not exist.</summary>
        public static string Name(Emote e)
        {
            // Name and Parse must agree: Parse finds an emote only through this word, so a wheel
            // emote with no case here can never be asked for.
            switch (e)
            {
                case Emote.Wave:     return "Wave";
                case Emote.Bow:      return "Bow";
                case Emote.Flourish: return "Flourish";
                case Emote.Salute:   return "Salute";
                case Emote.Beckon:   return "Beckon";
                case Emote.Cheer:    return "Cheer";
                case Emote.Laugh:    return "Laugh";
                case Emote.Shrug:    return "Shrug";
                default:             return "";
            }
        }

        /// <summary>Finds an emote by its word, any case, or Emote.None for an unknown word.</summary>
        public static Emote Parse(string word)
        {
            if (string.IsNullOrEmpty(word))
                return Emote.None;

            // The wheel, not the Emote enum: None is not in the wheel and so cannot be asked for.
            foreach (Emote e in Wheel)
            {
                // OrdinalIgnoreCase compares without culture, so "wave", "WAVE" and "Wave" all
                // find Emote.Wave on any machine.
                if (string.Equals(Name(e), word, StringComparison.OrdinalIgnoreCase))
                    return e;
            }
            return Emote.None;
        }

        /// <summary>How long the pose lasts, in seconds; 0 for an emote that does not exist.</summary>
        public static float Length(Emote e)
        {
            switch (e)
            {
                case Emote.Wave:     return 2.2f;
                case Emote.Bow:      return 2.6f;
                case Emote.Flourish: return 1.7f;
                case Emote.Salute:   return 2.0f;
                case Emote.Beckon:   return 2.2f;
                case Emote.Cheer:    return 2.2f;
                case Emote.Laugh:    return 2.6f;
                case Emote.Shrug:    return 1.9f;
                default:             return 0f;
            }
        }

        /// <summary>Whether 'c' is free to emote: alive and not otherwise busy.</summary>
        public static bool Can(Character c)
        {
            if (c == null || !c.IsAlive)
                return false;

            // Only the body matters for "can it say hello" - a busy hand holds its animation.
            return !c.IsDown && !c.Mounted && !c.IsRolling && !c.IsStaggered && !c.IsKnockedBack
                && !c.IsGuarding && !c.AttackHeld && (c.Riding == null || !c.Riding.Busy);
        }

        // ----- Doing one --------------------------------------------------------------------
        /// <summary>
        /// Plays 'e' on 'player' when it is free to emote, and sends it on through EmoteNet.
        /// False when there is nothing to play or the player cannot.
        /// </summary>
        public static bool Do(PlayerMovement player, Emote e, Vector2 toward)
        {
            // Checked before anything plays, so a refused emote is neither shown nor sent.
            if (e == Emote.None || !Can(player))
                return false;

            // The local body plays first, then the emote is sent; a false return means nothing
            // went out.
            Play(player, e, toward);
            Net.Bodies.EmoteNet.Send(e, toward);
            return true;
        }

        /// <summary>
        /// Plays 'e' on 'who' and does whatever the emote does: a flourish swings the blade that
        /// is in the hand, and on the deciding machine a wave is answered by NPCs nearby.
        /// </summary>
        public static void Play(Character who, Emote e, Vector2 toward)
        {
            if (who == null || e == Emote.None)
                return;

            // A body without BodyLanguage shows no pose, but a flourish still swings and a wave is
            // still answered.
            who.GetComponent<BodyLanguage>()?.Perform(e, toward);

            // The swing runs 1.7 × 0.85 = 1.445 seconds, so it ends before the 1.7 second pose
            // does.
            if (e == Emote.Flourish && ProceduralWeapon.Wielded(who) is MeleeWeapon blade)
                blade.Flourish(Length(e) * 0.85f, 2);

            // Only the machine where Net.Authority.Decides looks for NPCs to answer; elsewhere the
            // wave is pose only.
            if (e == Emote.Wave && Net.Authority.Decides)
                WaveBack(who);
        }

        /// <summary>How far a wave travels: an NPC only answers one it can see or hear happening.</summary>
        public const float WaveBackRange = 7f;

        private static void WaveBack(Character who)
        {
            Vector2 from = who.transform.position;
            foreach (Character other in Character.All)
            {
                // The waver never answers itself and dead NPCs never answer; the range is
                // inclusive, so an NPC exactly 7 units away answers.
                if (other is NpcBrain npc && other != who && other.IsAlive
                    && Vector2.Distance(from, other.transform.position) <= WaveBackRange)
                    npc.WavedAt(who);
            }
        }
    }
}
