using System.Collections.Generic;
using Law;
using UnityEngine;

namespace Life
{
    /// <summary>
    /// The pure rules of the world-life overlays, kept where tests and the seed
    /// tool can reach them without a scene. Nothing here reads the clock, a save
    /// or a scene - every seam the game owns is a plain value in and a plain
    /// value out.
    /// </summary>
    public static class LifeRules
    {
        /// <summary>
        /// What hearing of harm done to a kinsman is worth toward a posture - a
        /// quiet outrage, set well under one first-hand instance so the people
        /// nearest the trouble still decide ahead of the people told of it over a
        /// fire.
        /// </summary>
        public const float KinWronged = 1.5f;

        /// <summary>
        /// Whether an hour is one the watch calls on the hard hours: from 21:00
        /// until 4:30. Dawn is not called.
        /// </summary>
        public static bool WatchNight(float hour) { return hour >= 21f || hour < 4.5f; }

        /// <summary>
        /// The stamp naming one night hour - day*24+hour, unique while a day
        /// holds no more hours than that. The caller latches on this value, so
        /// the same quarter hour is heard once however often the tick comes by.
        /// </summary>
        public static int HourStamp(int day, float hour) { return day * 24 + (int)hour; }

        /// <summary>Whether one tick falls in the quarter hour after a watch-night
        /// hour that has not yet been called - the rule the stamp feeds.</summary>
        public static bool CallsHour(int called, int day, float hour)
        {
            // True only in the first quarter of a watch hour, and once per stamp. Day 3 at 22.1
            // gives stamp 94; once the caller stores 94, 22.2 returns false. 4.2 calls and 4.5
            // does not.
            return WatchNight(hour) && hour - Mathf.Floor(hour) < 0.25f && called != HourStamp(day, hour);
        }

        /// <summary>
        /// How wrong the clearance takes each unpunished instance of trouble to
        /// be: a finished killing is read at three, a blow at one, a theft or a
        /// picked pocket a little under. Offences not listed weigh nothing.
        /// </summary>
        public static float WrongOf(Offence offence)
        {
            switch (offence)
            {
                case Offence.Murder: return 3f;
                case Offence.Assault: return 1f;
                case Offence.Theft:
                case Offence.Pickpocket: return 0.8f;
                case Offence.Lockpicking: return 0.5f;
                case Offence.Brawl: return 0.4f;
                case Offence.Trespass: return 0.15f;
                default: return 0f;
            }
        }

        /// <summary>
        /// The kin of a "v:" key: a key reads "v:{iid}/{role}", and its kin are
        /// the keys of the same prefix indexed 0 up to ranks, the key itself left
        /// out - so no shared table is consulted and a stale saved index names a
        /// person nobody finds, never someone else's. Empty when the key is not a
        /// "v:" key with a slash.
        /// </summary>
        public static void KinOf(string key, List<string> into, int ranks = 2)
        {
            into.Clear();
            // A null key, a key not starting with "v:" or one without a slash leaves the list
            // empty.
            int slash = key != null && key.StartsWith("v:") ? key.LastIndexOf('/') : -1;
            if (slash < 0) return;
            // Example: "v:7/1" with ranks 2 gives prefix "v:7/" and kin ["v:7/0"].
            string prefix = key.Substring(0, slash + 1);
            for (int i = 0; i < ranks; i++)
            {
                string alt = prefix + i;
                // Only an exact match is dropped; a role outside 0..ranks-1 leaves every index in.
                if (alt != key) into.Add(alt);
            }
        }

        /// <summary>
        /// The credit a trade's denars give an old grievance toward the seller
        /// (Feud.CreditTrade). A groat means little; a purse makes the family
        /// count. No effect on anyone's whole-number price or change.
        /// </summary>
        public static float TradeWeight(int denars)
        {
            // 9 denars floors at 0.15, 30 gives 0.5, and 60 and up cap at 1; negative amounts
            // floor too.
            return Mathf.Clamp(denars / 60f, 0.15f, 1f);
        }

        /// <summary>
        /// The weight of a listed giving (ItemGiving.TeachOnAlms): a small gift
        /// makes the place known a little, a larger one binds it, capped. Not a
        /// price - the alms themselves end on the denar they were.
        /// </summary>
        public static float AlmsWeight(int denars)
        {
            // 0 denars gives 0.25, 5 gives 0.85, and 8 already reaches 1.21, which caps at 1.2.
            return Mathf.Clamp(0.25f + denars * 0.12f, 0.25f, 1.2f);
        }

        /// <summary>
        /// A church's way in, from its pews alone: the mean of the pews, then the
        /// direction the congregation looks - toward the altar when one is known,
        /// else the sum of the pews' facings, else straight up. The door stands
        /// behind the mean on that line, the altar's distance (2 without an altar)
        /// plus 2.5 back; the seat is 1.2 to the side of the door; and looks is
        /// the way back out.
        /// </summary>
        public static void ChurchDoor(IReadOnlyList<Vector2> pews, IReadOnlyList<Vector2> facing,
                                      Vector2? altar, out Vector2 door, out Vector2 seat, out Vector2 looks)
        {
            Vector2 sum = Vector2.zero, look = Vector2.zero;
            for (int i = 0; i < pews.Count; i++)
            {
                sum += pews[i];
                if (facing != null && i < facing.Count) look += facing[i];
            }
            // Max(1, ..) keeps an empty pew list from dividing by zero; the mean is then the
            // origin.
            sum /= Mathf.Max(1, pews.Count);
            // A known altar overrides every facing.
            look = altar != null ? (Vector2)altar - sum : look;
            // A near-zero direction, such as an altar at the pews' mean or facings that cancel,
            // falls back to up.
            if (look.sqrMagnitude < 0.0001f) look = Vector2.up;
            // Taken before normalising; with an altar it is the altar-to-mean distance.
            float horizon = altar != null ? Vector2.Distance(altar.Value, sum) : 2f;
            look.Normalize();
            // Example: mean (0,0) and altar (0,4) give look (0,1), horizon 4, and door (0,-6.5).
            door = sum - look * (horizon + 2.5f);
            // (-look.y, look.x) is look turned a quarter counter-clockwise, which puts the seat at
            // (-1.2,-6.5) in the example above.
            seat = door + new Vector2(-look.y, look.x) * 1.2f;
            looks = -look;
        }
    }
}
