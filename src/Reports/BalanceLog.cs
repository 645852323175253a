/*
 * Gathers per-weapon, per-shield and per-armour combat tallies on the authoritative side, cuts
 * them into pieces of 300 unscaled seconds, and keeps each piece as a gzipped JSON file that
 * SendAll later posts and deletes. Damagable events and the public hooks (Swung, Ended, Loosed,
 * Settling, Settled) feed tallies in the current Piece, and each fighter's Life joins the counts
 * to a pseudonymous row. Frame samples the roster every quarter second, starts lives once a body
 * has stood for a second, and closes lives whose bodies are gone. Settling must come before the
 * damage it covers and Settled after it, because Damaged reads what Settling remembered and
 * Settled clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Core;
using Modding;
using Modes.Brawl;
using Net;
using Net.Combat;
using Net.Replication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;
using UnityEngine.Networking;
using Character = Player.Character;

namespace Reports
{
    using Environment = System.Environment;
    /// Every blow's outcome, counted where the outcome is decided: which weapon put
    /// the most damage onto which armour, what a weapon is taking off itself when
    /// it's caught, and how long its owners last. Everything before this is what
    /// happened to somebody; this is what happened between them, per weapon, per
    /// contact, per armour and per class of opponent. Two numbers sit flat against
    /// the rest and answer nothing by themselves: seconds alive (is a sword's swing
    /// dying before a mace's?) and the mass your gear costs (is the armour buying
    /// that protection or are cloth and mail equal at hurting?).
    ///
    /// Authoritative only: a client sees nobody's contacts and nobody else's gear,
    /// and mods change damage and weighting, and both keep this out of the data. A
    /// mod that changes what a blow is worth changes what it does; posting those
    /// numbers would make the same weapon read two ways in the same week.
    ///
    /// Nothing about a body survives outside a 300 second piece. A name, a steam
    /// id, a position are never written anywhere. Opponents are counted against
    /// weapons, shields and mass class, never against a body.
    public static class BalanceLog
    {
        /// <summary>
        /// Written as "format" at the top of every kept piece.
        /// </summary>
        public const int Format = 1;

        /// <summary>
        /// Column names for each row in a piece's "lives" array, in the order Close builds the row;
        /// a reader matches row values to these by position.
        /// </summary>
        public static readonly string[] LifeFields =
        {
            "who", "level", "weapon", "shield", "armour", "kilos", "seconds", "swings", "hits", "dealt",
            "struck", "taken", "kills", "died", "killer", "ping",
        };
        /// <summary>
        /// Indexed by the value ArmourClass returns, so index 0 is the lightest class and index 4
        /// the heaviest.
        /// </summary>
        public static readonly string[] ArmourClasses = { "cloth", "padded", "leather", "mail", "plate" };
        /// <summary>
        /// One wider than ArmourClasses: index 0 holds blows with no recorded meet, and armour
        /// class n sits at n + 1, as in Damaged and in Died's MeetKills.
        /// </summary>
        public static readonly string[] Meets = { "bare", "cloth", "padded", "leather", "mail", "plate" };
        public static readonly string[] Regions = { "head", "torso", "arm", "leg" };
        /// <summary>
        /// Indexed by the ContactMet value clamped in Settled; sized to match Tally.Contacts and
        /// Tally.Held.
        /// </summary>
        public static readonly string[] Met = { "open", "guarded", "parried", "evaded", "shield" };

        /// <summary>
        /// Unscaled seconds after which Frame ends the current piece and starts a new one.
        /// </summary>
        const float PieceLength = 300f;
        const float SampleEvery = 0.25f;
        /// <summary>
        /// Seconds after the last attack within which that attacker still gets credit for a death.
        /// </summary>
        const float KillCredit = 15f;
        /// <summary>
        /// A body must stay alive this long in Frame before its life starts.
        /// </summary>
        const float Settles = 1f;

        static bool Recording
        {
            get
            {
                // Any one of these failing makes Frame end the open piece, so loading a mod
                // mid-session finishes what was gathered before it and records nothing after.
                return ArenaRuntime.Active && Authority.Decides && (Headless.Active || PlayLog.On) && !Mods.Any;
            }
        }

        static string Folder
        {
            get
            {
                // Resolved and created once; later calls reuse the cached path.
                if (_folder is not null) return _folder;
                _folder = Path.Combine(Application.persistentDataPath, "BalanceLog");
                Directory.CreateDirectory(_folder);
                return _folder;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            // Runs before the first scene loads, so state left from an earlier play session in the
            // same editor domain is dropped before Begin runs again.
            _piece = null;
            _runner = null;
            _settlingBy = null;
            _settling = null;
            Lives.Clear();
            Seen.Clear();
            Keys.Clear();
            ClassOf.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            // Processes started with -record never subscribe or create a runner, so nothing is
            // gathered or sent from them.
            if (Array.IndexOf(Environment.GetCommandLineArgs(), "-record") >= 0) return;
            // Removing each handler before adding it keeps a second Begin from attaching it twice.
            Damagable.AnyDamaged -= Damaged; Damagable.AnyDamaged += Damaged;
            Damagable.AnyDied -= Died; Damagable.AnyDied += Died;
            ReplicationRuntime.Stopped -= Stopped; ReplicationRuntime.Stopped += Stopped;
            var go = new GameObject("BalanceLog");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideInHierarchy;
            // A hidden object that persists across scene loads holds the runner; End asks it to
            // send soon after each piece.
            _runner = go.AddComponent<BalanceLogRunner>();
        }

        /// The same id everywhere a name is written down: the content id where the
        /// thing has one, else the pickup's display name, else the object's name.
        static string KeyOf(Component thing)
        {
            if (thing == null) return null;
            // Cached per component; the cache is cleared whole once it passes 512 entries, so keys
            // are resolved again after that.
            if (Keys.TryGetValue(thing, out var known)) return known;
            // A weapon inside a pickup is named by the pickup, so every part of one pickup shares
            // a key.
            var pickup = thing.GetComponentInParent<WeaponPickup>(true);
            var subject = pickup != null ? pickup.gameObject : thing.gameObject;
            var id = Saving.Content.ThingId(subject);
            // The content id has its "thing/" prefix cut off, so an id "thing/axe" becomes "axe";
            // a clone with no id loses "(Clone)" from its object name.
            string key = id is not null ? id["thing/".Length..]
                : pickup != null ? pickup.DisplayName
                : subject.name.Replace("(Clone)", string.Empty).Trim();
            if (Keys.Count > 512) Keys.Clear();
            Keys[thing] = key;
            return key;
        }

        static string WeaponKey(Character c)
        {
            var inventory = CharacterInventory.Of(c);
            // The inventory's held weapon wins; a body with no inventory or nothing held there
            // falls back to a procedural weapon, and with neither it is keyed "Unarmed".
            var held = inventory != null && inventory.CurrentWeaponHeld != null
                ? inventory.CurrentWeaponHeld.Weapon : ProceduralWeapon.Wielded(c);
            return held != null ? KeyOf(held) : "Unarmed";
        }

        static string ShieldKey(Character c)
        {
            var shield = Shield.On(c);
            // Null when nothing is on the arm; callers skip shield tallies on null.
            return shield is not null ? KeyOf(shield) : null;
        }

        static int ArmourClass(Character c, out float kilos)
        {
            kilos = 0f;
            int torso = 0;
            // All armour pieces count toward kilos, but only pieces covering at least half the
            // torso decide the class, taking the highest material value among them. A body wearing
            // only limb pieces is class 0.
            c.OnBody<ArmorPiece>(false, Worn);
            foreach (var piece in Worn)
            {
                kilos += piece.Weight(0f);
                if (piece.torso >= .5f) torso = Mathf.Max(torso, (int)piece.material);
            }
            // Worn is shared scratch space, so it is emptied before returning.
            Worn.Clear();
            // A material value above the table is held to the last class, so it indexes
            // ArmourClasses safely.
            return Mathf.Clamp(torso, 0, ArmourClasses.Length - 1);
        }

        /// <summary>
        /// The armour class of a body: the one taken at the start of its life, or,
        /// for a body with no life here, one worked out once and kept.
        /// </summary>
        static int ClassOfBody(Character c)
        {
            // An open life keeps the class read at its start, even if armour changed since.
            if (Lives.TryGetValue(c, out var known)) return known.Class;
            if (!ClassOf.TryGetValue(c, out var served))
            {
                // The cache is cleared whole past 256 bodies, after which classes are worked out
                // again.
                if (ClassOf.Count > 256) ClassOf.Clear();
                ClassOf[c] = served = ArmourClass(c, out _);
            }
            return served;
        }

        static string Pseudonym(PlayerSlot slot)
        {
            // An empty account falls back to the peer number, so accountless players still get a
            // stable pseudonym for as long as that peer number stays the same.
            var account = !string.IsNullOrWhiteSpace(slot.Account) ? slot.Account : "peer:" + slot.Peer;
            using var hash = SHA256.Create();
            // The account is hashed with a fixed prefix and the first 6 bytes of the digest become
            // 12 lowercase hex characters; the account itself is never written.
            return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes("blackautumn-balance:" + account)), 0, 6)
                .Replace("-", string.Empty).ToLowerInvariant();
        }

        static Tally Of(Dictionary<string, Tally> book, string key)
        {
            // A null key is stored as the empty string; Write(book) later leaves empty-keyed
            // tallies out of the file.
            if (!book.TryGetValue(key ?? string.Empty, out var tally)) book[key ?? string.Empty] = tally = new Tally();
            return tally;
        }

        /// <summary>
        /// A shield used to strike is tallied in the shield book; any other thing in the weapon
        /// book; with no thing given, the holder's current weapon is used.
        /// </summary>
        static Tally ThingOf(Component thing, Character holder) => thing is Shield shield
            ? Of(_piece.Shields, KeyOf(shield)) : Of(_piece.Weapons, thing != null ? KeyOf(thing) : WeaponKey(holder));

        static void Add(Dictionary<string, int> o, string key) => o[key] = o.TryGetValue(key, out var n) ? n + 1 : 1;
        static int[] Vs(Tally t, string other)
        {
            // Index 0 counts kills against that opposing weapon, index 1 deaths to it.
            if (!t.Vs.TryGetValue(other ?? string.Empty, out var m)) t.Vs[other ?? string.Empty] = m = new[] { 0, 0 };
            return m;
        }

        internal static void Frame()
        {
            if (!Recording)
            {
                // Recording turned off while a piece was open: the open lives are closed and the
                // piece is written.
                if (_piece is not null) Stop(false);
                return;
            }
            float now = Time.time;
            // _lastSample is set to now, so the first sample of a new piece adds zero seconds.
            if (_piece is null) { _piece = new Piece { Began = Time.unscaledTime }; _lastSample = now; }
            if (now < _nextSample) return;
            _nextSample = now + SampleEvery;
            // Seconds since the last sample, capped at one, so a stall or pause adds at most a
            // second; samples at 10.0 and 10.25 add 0.25.
            float alive = Mathf.Clamp(now - _lastSample, 0f, 1f);
            _lastSample = now;
            int inBrawl = 0;
            foreach (var slot in Roster.All)
            {
                var body = slot?.Body;
                if (body == null || !body.IsAlive) continue;
                inBrawl++;
                // A fighter without a life is either waiting out Settles in Seen or starting one
                // now.
                if (!Lives.TryGetValue(body, out var life))
                {
                    // A fighter's life is only started once they have been up for
                    // a moment, so the spawn itself isn't counted as part of it.
                    if (!Seen.TryGetValue(body, out var spawned)) Seen[body] = spawned = now;
                    if (now - spawned < Settles) continue;
                    Seen.Remove(body);
                    life = Start(body, slot, now);
                }
                var weapon = WeaponKey(body);
                var tally = Of(_piece.Weapons, weapon);
                // Held remembers weapons seen this life, so a weapon's Lives rises once per life
                // even if it is swapped away and back.
                if (life.Held.Add(weapon)) tally.Lives++;
                tally.Seconds += alive;
                // Armour time uses the class taken at the start of the life, not what is worn now.
                Of(_piece.Armours, life.Armour).Seconds += alive;
                var shield = ShieldKey(body);
                if (shield is not null) Of(_piece.Shields, shield).Seconds += alive;
            }
            _piece.MostPlayers = Mathf.Max(_piece.MostPlayers, inBrawl);
            // Dead or destroyed bodies are gathered first and closed after, because Close removes
            // from Lives while it is being walked.
            foreach (var body in Lives.Keys)
                if (body == null || !body.IsAlive) Gone.Add(body);
            // Lives closed here were not seen dying through Died, so they are written with died 0
            // and no killer.
            foreach (var body in Gone) Close(Lives[body], null, false);
            Gone.Clear();
            foreach (var body in Seen.Keys)
                if (body == null || !body.IsAlive) Gone.Add(body);
            foreach (var body in Gone) Seen.Remove(body);
            Gone.Clear();
            // End clears the piece but not Lives, so a life that spans two pieces is written into
            // whichever piece is current when it closes.
            if (Time.unscaledTime - _piece.Began >= PieceLength) End();
        }

        static Life Start(PlayerMovement body, PlayerSlot slot, float now)
        {
            // Weapon and shield are recorded as held at the start; the per-sample tallies follow
            // changes after that.
            var life = new Life { Body = body, Began = now, Who = Pseudonym(slot), Level = Progression.LevelOf(slot),
                Ping = slot.RttMs, Weapon = WeaponKey(body), Shield = ShieldKey(body) ?? string.Empty };
            // Class and kilos are read once here, and both the row and every armour tally for this
            // life use them.
            life.Class = ArmourClass(body, out life.Kilos);
            life.Armour = ArmourClasses[life.Class];
            Lives[body] = life;
            var armour = Of(_piece.Armours, life.Armour);
            armour.Lives++;
            armour.Kilos += life.Kilos;
            if (life.Shield.Length > 0) Of(_piece.Shields, life.Shield).Lives++;
            return life;
        }

        static void Close(Life life, string killer, bool died)
        {
            // The life leaves Lives even when no piece is open, but its row is only kept when
            // there is one.
            Lives.Remove(life.Body);
            if (_piece is null) return;
            _piece.Any = true;
            // Values go in the order of LifeFields; seconds alive is scaled time from the start of
            // the life.
            _piece.Lives.Add(new JArray(life.Who, life.Level, life.Weapon, life.Shield, life.Armour,
                Math.Round(life.Kilos, 1), Math.Round(Time.time - life.Began, 1), life.Swings, life.Hits,
                Math.Round(life.Dealt, 1), life.Struck, Math.Round(life.Taken, 1), life.Kills,
                died ? 1 : 0, killer ?? string.Empty, Mathf.RoundToInt(life.Ping)));
        }

        /// <summary>
        /// A swing came out of a hitbox. Counted as it hits the air, so a swing
        /// someone dodged or blocked is counted too and the miss rate is not hidden
        /// inside how often a weapon landed.
        /// </summary>
        public static void Swung(Character body, Component weapon, Strike strike, bool master, bool riposte, bool finish)
        {
            try
            {
                // Swings from bodies without an open life, including the one-second settle time,
                // are not counted.
                if (_piece is null || body == null || !Lives.TryGetValue(body, out var life)) return;
                var tally = ThingOf(weapon, body);
                tally.Swings++;
                // Counted under the strike's name, so each kind of strike keeps its own count.
                Add(tally.Strikes, strike.ToString());
                if (master) tally.Master++;
                if (riposte) tally.Riposte++;
                if (finish) tally.Finish++;
                life.Swings++;
                _piece.Any = true;
            }
            catch (Exception e) { Debug.LogWarning("[BalanceLog] " + e.Message); }
        }

        /// How a blow that didn't end in a hit ended.
        public static void Ended(Character body, Component weapon, BlowEnd why)
        {
            try
            {
                // Landed blows are counted in Settled and Damaged, so only the other outcomes are
                // kept here.
                if (_piece is null || why == BlowEnd.Landed || body == null || !Lives.ContainsKey(body)) return;
                Add(ThingOf(weapon, body).Ends, why.ToString());
            }
            catch (Exception e) { Debug.LogWarning("[BalanceLog] " + e.Message); }
        }

        /// <summary>
        /// Something left a fighter's hand. Counted only on the deciding side and
        /// only for fighters this piece is measuring.
        /// </summary>
        public static void Loosed(Character shooter)
        {
            try
            {
                // Counted against the shooter's current weapon, not the thing that left the hand.
                if (_piece is null || shooter == null || !Authority.Decides || !Lives.ContainsKey(shooter)) return;
                Of(_piece.Weapons, WeaponKey(shooter)).Shots++;
            }
            catch (Exception e) { Debug.LogWarning("[BalanceLog] " + e.Message); }
        }

        /// <summary>
        /// Set by Settling and cleared by Settled; Damaged uses them only while the damaged
        /// attacker is the one settling.
        /// </summary>
        static Character _settlingBy;
        static Component _settling;

        /// Remembers who is about to settle a blow and what it was made with, so
        /// the damage that follows is counted against that thing.
        public static void Settling(Character attacker, Component weapon)
        {
            _settlingBy = attacker;
            _settling = weapon;
        }

        /// <summary>
        /// A blow settled: how it was met, and whether it <paramref name="landed"/>.
        /// </summary>
        public static void Settled(Character attacker, Character victim, ContactMet met, bool landed)
        {
            // Cleared before the try, so a blow that throws part-way still leaves nothing behind
            // for the next blow.
            var weapon = _settling;
            _settling = null;
            _settlingBy = null;
            try
            {
                if (_piece is null) return;
                // An out-of-range meet value lands in the first or last Met slot rather than
                // indexing out of bounds.
                int i = Mathf.Clamp((int)met, 0, Met.Length - 1);
                if (attacker != null && Lives.ContainsKey(attacker))
                {
                    // The attacker's thing gets the contact by how it was met; Landed counts only
                    // those that landed.
                    var tally = ThingOf(weapon, attacker);
                    tally.Contacts[i]++;
                    if (landed) tally.Landed++;
                    _piece.Any = true;
                }
                if (victim == null || !Lives.TryGetValue(victim, out var life)) return;
                // A blow caught on the shield counts for the victim's shield; a guard, parry or
                // evade counts for the victim's weapon; an open blow counts for neither.
                if (met == ContactMet.Shield)
                {
                    var shield = ShieldKey(victim);
                    if (shield is not null) Of(_piece.Shields, shield).Caught++;
                }
                else if (met != ContactMet.Open) Of(_piece.Weapons, WeaponKey(victim)).Held[i]++;
                // The victim's armour counts every kind of meet, open and shield included.
                Of(_piece.Armours, life.Armour).Held[i]++;
                _piece.Any = true;
            }
            catch (Exception e) { Debug.LogWarning("[BalanceLog] " + e.Message); }
        }

        static void Damaged(Damagable victim, Character attacker, float amount)
        {
            try
            {
                if (_piece is null || victim == null) return;
                var owner = victim.Owner;
                var life = owner != null && Lives.TryGetValue(owner, out var o) ? o : null;
                // A body hurting itself counts only as taken damage, never as a hit.
                var hit = attacker != null && attacker != owner && Lives.TryGetValue(attacker, out var a) ? a : null;
                // Damage where neither side has an open life is ignored.
                if (life is null && hit is null) return;
                // What the blow did on the way to this number (where it struck,
                // what met it, whether it was stopped or soaked).
                var damage = victim.LastHealthDamage;
                // -1 marks a blow with no region; it is then left out of the region arrays.
                int region = victim.LastRegion is { } r ? Mathf.Clamp((int)r, 0, Regions.Length - 1) : -1;
                // Shifted by one so slot 0 stays for blows with no recorded meet; a meet value of
                // 0 goes to slot 1.
                int meet = victim.LastBlowMet is { } m ? Mathf.Clamp((int)m + 1, 1, Meets.Length - 1) : 0;
                bool turned = victim.LastBlowStopped, soaked = victim.LastBlowSoaked;
                // What was swung: the thing the settling blow was made with when
                // this attacker is settling one, the attacker's weapon otherwise.
                string swungWith = null;
                // Compared by reference, so only the attacker named in Settling uses the
                // remembered thing.
                var weapon0 = ReferenceEquals(attacker, _settlingBy) ? _settling : null;
                if (attacker != null)
                    swungWith = weapon0 is Shield bare ? KeyOf(bare) : weapon0 != null ? KeyOf(weapon0) : WeaponKey(attacker);
                if (hit is not null)
                {
                    // A shield used as the striking thing is credited in the shield book, matching
                    // ThingOf.
                    var tally = weapon0 is Shield ? Of(_piece.Shields, swungWith) : Of(_piece.Weapons, swungWith);
                    tally.Hits++;
                    tally.Dealt += damage;
                    if (turned) tally.Turned++;
                    if (soaked) tally.Soaked++;
                    if (region >= 0)
                    {
                        tally.RegionHits[region]++;
                        tally.RegionDealt[region] += damage;
                    }
                    tally.MeetHits[meet]++;
                    tally.MeetDealt[meet] += damage;
                    if (turned) tally.MeetTurned[meet]++;
                    hit.Hits++;
                    hit.Dealt += damage;
                }
                if (life is not null)
                {
                    life.Struck++;
                    life.Taken += damage;
                    // Damage taken is charged to the weapon the victim holds now and to the armour
                    // class from the start of the life.
                    var was = Of(_piece.Weapons, WeaponKey(life.Body));
                    was.Struck++;
                    was.Taken += damage;
                    var within = Of(_piece.Armours, life.Armour);
                    within.Struck++;
                    within.Taken += damage;
                    if (turned) within.Turned++;
                    if (soaked) within.Soaked++;
                    var holding = ShieldKey(life.Body);
                    if (holding is not null) Of(_piece.Shields, holding).Taken += damage;
                    // Only real damage from someone else marks the last attacker and weapon and
                    // counts toward the time and blows Died credits to a kill.
                    if (attacker != null && attacker != owner && damage > 0f)
                    {
                        life.LastBy = attacker;
                        life.LastWeapon = swungWith;
                        // The first damaging blow's time is kept and only the count grows, so a
                        // kill's seconds run from that attacker's first hit.
                        life.By[attacker] = life.By.TryGetValue(attacker, out var when) ? (when.At, when.Blows + 1) : (Time.time, 1);
                    }
                }
                _piece.Any = true;
            }
            catch (Exception e) { Debug.LogWarning("[BalanceLog] " + e.Message); }
        }

        static void Died(Damagable health)
        {
            try
            {
                if (_piece is null || health == null || health.Owner == null) return;
                var victim = health.Owner;
                var life = Lives.TryGetValue(victim, out var v) ? v : null;
                // The last attacker only gets the kill within KillCredit seconds of their last
                // attack, and never for the victim's own death.
                var killer = Time.time - health.LastAttackerAt <= KillCredit ? health.LastAttacker : null;
                if (killer == victim) killer = null;
                var slayer = killer != null && Lives.TryGetValue(killer, out var k) ? k : null;
                if (life is null && slayer is null) return;
                // The weapon that last did damage to this life is used when the killer was the
                // last to hit it; otherwise the killer's current weapon stands in.
                string weapon = killer == null ? null
                    : life is not null && life.LastBy == killer && life.LastWeapon is not null ? life.LastWeapon : WeaponKey(killer);
                var victimWeapon = WeaponKey(victim);
                if (slayer is not null)
                {
                    // A name already in the shield book is credited there, so a shield kill stays
                    // with the shield.
                    var tally = Of(_piece.Shields.ContainsKey(weapon) ? _piece.Shields : _piece.Weapons, weapon);
                    tally.Kills++;
                    // Victim class is shifted by one into the Meets layout; a victim with no life
                    // here gets a class from ClassOfBody.
                    tally.MeetKills[ClassOfBody(victim) + 1]++;
                    Vs(tally, victimWeapon)[0]++;
                    slayer.Kills++;
                    // Kill time and blows are only known when the killer did damage this life;
                    // Timed counts how many kills have them. A first hit at 100 and death at 106.5
                    // after 4 blows adds 6.5 seconds and 4 hits.
                    if (life is not null && life.By.TryGetValue(killer, out var when))
                    {
                        tally.KillSeconds += Time.time - when.At;
                        tally.KillHits += when.Blows;
                        tally.Timed++;
                    }
                    Of(_piece.Armours, slayer.Armour).Kills++;
                    var holding = ShieldKey(killer);
                    // A shield held by the killer also gets the kill, unless that shield was the
                    // kill weapon and already counted.
                    if (holding is not null && holding != weapon) Of(_piece.Shields, holding).Kills++;
                }
                if (life is not null)
                {
                    var tally = Of(_piece.Weapons, victimWeapon);
                    tally.Deaths++;
                    if (weapon is not null) Vs(tally, weapon)[1]++;
                    Of(_piece.Armours, life.Armour).Deaths++;
                    var holding = ShieldKey(victim);
                    if (holding is not null) Of(_piece.Shields, holding).Deaths++;
                    // Closed with the weapon name as killer, so the row names what killed, never
                    // who.
                    Close(life, weapon, true);
                }
                _piece.Any = true;
            }
            catch (Exception e) { Debug.LogWarning("[BalanceLog] " + e.Message); }
        }

        static void Stopped() => Stop();

        internal static void Stop(bool now = false)
        {
            // The lives are copied first because Close removes each from Lives; each is written
            // with died 0.
            if (_piece is not null) foreach (var life in Lives.Values.ToList()) Close(life, null, false);
            Lives.Clear();
            Seen.Clear();
            ClassOf.Clear();
            // A false now writes the file off the main thread; true writes it before returning.
            End(now);
        }

        static JObject Write(Tally t)
        {
            var o = new JObject();
            // Zero values are left out, so a reader must treat a missing key as zero.
            void I(string key, double v, int digits = 0) { if (v != 0) o[key] = digits > 0 ? Math.Round(v, digits) : v; }
            // Arrays with every element zero are left out as well.
            void A(string key, IReadOnlyList<int> v) { if (v.Any(x => x != 0)) o[key] = new JArray(v); }
            void D(string key, IReadOnlyList<double> v)
            { if (v.Any(x => x != 0)) o[key] = new JArray(v.Select(x => Math.Round(x, 1))); }
            I("lives", t.Lives);
            I("seconds", t.Seconds, 1);
            I("swings", t.Swings);
            I("shots", t.Shots);
            I("master", t.Master);
            I("riposte", t.Riposte);
            I("finish", t.Finish);
            I("hits", t.Hits);
            I("dealt", t.Dealt, 1);
            I("turned", t.Turned);
            I("soaked", t.Soaked);
            I("landed", t.Landed);
            I("kills", t.Kills);
            I("deaths", t.Deaths);
            I("timed", t.Timed);
            I("killSeconds", t.KillSeconds, 1);
            I("killHits", t.KillHits);
            I("struck", t.Struck);
            I("taken", t.Taken, 1);
            I("caught", t.Caught);
            I("kilos", t.Kilos, 1);
            A("contacts", t.Contacts);
            A("held", t.Held);
            A("regionHits", t.RegionHits);
            D("regionDealt", t.RegionDealt);
            A("meetHits", t.MeetHits);
            D("meetDealt", t.MeetDealt);
            A("meetTurned", t.MeetTurned);
            A("meetKills", t.MeetKills);
            if (t.Strikes.Count > 0) o["strikes"] = JObject.FromObject(t.Strikes);
            if (t.Ends.Count > 0) o["ends"] = JObject.FromObject(t.Ends);
            if (t.Vs.Count > 0)
                o["vs"] = new JObject(t.Vs.Select(kv => new JProperty(kv.Key, new JArray(kv.Value))));
            return o;
        }

        static JObject Write(Dictionary<string, Tally> book)
            => new(book.Where(kv => kv.Key.Length > 0).Select(kv => new JProperty(kv.Key, Write(kv.Value))));

        static void End(bool now = false)
        {
            var piece = _piece;
            _piece = null;
            // A piece where nothing was counted is dropped without a file.
            if (piece is null || !piece.Any) return;
            // The lookup tables go into each file so readers can map every index array without
            // outside knowledge.
            var root = new JObject
            {
                ["format"] = Format, ["id"] = piece.Id, ["install"] = GameReports.Install,
                ["version"] = Application.version, ["build"] = GameReports.BuildKind, ["platform"] = Application.platform.ToString(),
                ["server"] = Headless.Active ? "dedicated" : "host",
                ["rules"] = ArenaRules.Current.Id, ["map"] = ArenaMap.Current.Id,
                ["at"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                ["seconds"] = Math.Round(Time.unscaledTime - piece.Began, 1), ["players"] = piece.MostPlayers,
                ["armourClasses"] = new JArray(ArmourClasses), ["meets"] = new JArray(Meets),
                ["regions"] = new JArray(Regions), ["met"] = new JArray(Met), ["lifeFields"] = new JArray(LifeFields),
                ["weapons"] = Write(piece.Weapons), ["shields"] = Write(piece.Shields), ["armour"] = Write(piece.Armours),
                ["lives"] = piece.Lives,
            };
            // Serialised on the calling thread, so the background write only touches this string
            // and the file name.
            var text = root.ToString(Formatting.None);
            // A UTC timestamp to the millisecond starts the name, so ordering by name is ordering
            // by time; the first 6 characters of the piece id follow it.
            var file = Path.Combine(Folder, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{piece.Id[..6]}.json.gz");
            void Keep()
            {
                try
                {
                    // Written under a .tmp name and only renamed when complete, so the *.json.gz
                    // pattern used by Trim and SendAll never sees a partial file.
                    using (var stream = File.Create(file + ".tmp"))
                    using (var gzip = new GZipStream(stream, CompressionLevel.Optimal))
                    {
                        var raw = new UTF8Encoding(false).GetBytes(text);
                        gzip.Write(raw, 0, raw.Length);
                    }
                    File.Move(file + ".tmp", file);
                    Trim();
                }
                catch (Exception e) { Debug.LogWarning("[BalanceLog] couldn't keep the piece: " + e.Message); }
            }
            // When asked to finish now the file is on disk before this returns;
            // otherwise it's written off the main thread.
            if (now) Keep(); else Task.Run(Keep);
            _runner?.SendSoon();
        }

        static void Trim()
        {
            // Newest first, by the timestamp in the name.
            var files = new DirectoryInfo(Folder).GetFiles("*.json.gz").OrderByDescending(x => x.Name).ToArray();
            long total = 0;
            for (int i = 0; i < files.Length; i++)
            {
                total += files[i].Length;
                // The newest 300 files are kept while their combined size stays within 30 MiB;
                // once the running total passes that, every older file is deleted too.
                if (i >= 300 || total > 31457280L) files[i].Delete();
            }
        }

        /// Sends the kept pieces, oldest first, and removes each one the server
        /// took or refused outright; stops at the first other failure.
        internal static IEnumerator SendAll()
        {
            string[] pending;
            // Oldest first by path; an unreadable folder ends the send without error.
            try { pending = Directory.GetFiles(Folder, "*.json.gz").OrderBy(x => x).ToArray(); }
            catch { yield break; }
            foreach (var file in pending)
            {
                byte[] data;
                // A file that can't be read is skipped and tried again on a later send.
                try { data = File.ReadAllBytes(file); } catch { continue; }
                using var req = new UnityWebRequest(GameReports.Url + "/api/balancelog", "POST")
                {
                    uploadHandler = new UploadHandlerRaw(data),
                    downloadHandler = new DownloadHandlerBuffer(),
                    timeout = 60,
                };
                req.SetRequestHeader("Content-Type", "application/gzip");
                if (ArenaXp.ListSecret.Length > 0) req.SetRequestHeader("X-Server-Secret", ArenaXp.ListSecret);
                if (!string.IsNullOrEmpty(GameReports.Key)) req.SetRequestHeader("Authorization", "Bearer " + GameReports.Key);
                yield return req.SendWebRequest();
                long code = req.responseCode;
                // Sent, or refused as bad, conflicting or too large: those answers won't change on
                // retry, so the file is removed either way.
                if (req.result == UnityWebRequest.Result.Success || code == 400 || code == 409 || code == 413)
                {
                    try { File.Delete(file); }
                    catch { }
                    continue;
                }
                // Any other failure stops the loop and leaves this file and later ones for the
                // next send.
                yield break;
            }
        }

        public static void Forget()
        {
            // The open piece is dropped without writing, and every kept file is deleted.
            _piece = null;
            Lives.Clear();
            Seen.Clear();
            try { foreach (var file in Directory.GetFiles(Folder, "*.json.gz")) File.Delete(file); }
            catch { }
        }

        static Piece _piece;
        static BalanceLogRunner _runner;
        static string _folder;
        static float _nextSample, _lastSample;
        /// <summary>
        /// Open lives, keyed by body; Frame starts them and Close or Stop ends them.
        /// </summary>
        static readonly Dictionary<Character, Life> Lives = new();
        /// <summary>
        /// Bodies waiting out Settles, with the time each was first seen alive.
        /// </summary>
        static readonly Dictionary<Character, float> Seen = new();
        /// <summary>What a thing is called, resolved once.</summary>
        static readonly Dictionary<Component, string> Keys = new();
        /// <summary>The armour class of bodies that have no life here.</summary>
        static readonly Dictionary<Character, int> ClassOf = new();
        /// <summary>
        /// Scratch list Frame uses to remove entries after walking a dictionary.
        /// </summary>
        static readonly List<Character> Gone = new();
        static readonly List<ArmorPiece> Worn = new();

        /// <summary>
        /// Running totals for one weapon, shield or armour class within a piece; the array sizes
        /// match Met, Regions and Meets.
        /// </summary>
        sealed class Tally
        {
            public int Lives;
            public int Swings;
            public int Shots;
            public int Master;
            public int Riposte;
            public int Finish;
            public int Hits;
            public int Turned;
            public int Soaked;
            public int Landed;
            public int Kills;
            public int Deaths;
            public int Timed;
            public int Struck;
            public int Caught;
            public double Seconds;
            public double Dealt;
            public double Taken;
            public double KillSeconds;
            /// <summary>
            /// Stored as a double like the other totals, though each kill adds a whole blow count.
            /// </summary>
            public double KillHits;
            public double Kilos;
            public readonly Dictionary<string, int> Strikes = new();
            public readonly Dictionary<string, int> Ends = new();
            public readonly Dictionary<string, int[]> Vs = new();
            public readonly int[] Contacts = new int[5];
            public readonly int[] Held = new int[5];
            public readonly int[] RegionHits = new int[4];
            public readonly double[] RegionDealt = new double[4];
            public readonly int[] MeetHits = new int[6];
            public readonly int[] MeetTurned = new int[6];
            public readonly int[] MeetKills = new int[6];
            public readonly double[] MeetDealt = new double[6];
        }

        /// <summary>
        /// One fighter's stay alive, from Start until death, disappearance or Stop, written as a
        /// single row by Close.
        /// </summary>
        sealed class Life
        {
            public Character Body;
            public string Who;
            public string Weapon;
            public string Shield;
            public string Armour;
            public int Level;
            public int Class;
            public int Swings;
            public int Hits;
            public int Struck;
            public int Kills;
            public float Kilos;
            public float Began;
            public float Dealt;
            public float Taken;
            public float Ping;
            public Character LastBy;
            public string LastWeapon;
            /// <summary>
            /// For each attacker, when their first damaging blow this life landed and how many
            /// damaging blows followed.
            /// </summary>
            public readonly Dictionary<Character, (float At, int Blows)> By = new();
            public readonly HashSet<string> Held = new();
        }

        /// <summary>
        /// One 300 second slice, written as one file by End.
        /// </summary>
        sealed class Piece
        {
            public float Began;
            public int MostPlayers;
            /// <summary>
            /// Set whenever anything is counted; End writes nothing for a piece that never set it.
            /// </summary>
            public bool Any;
            public readonly string Id = Guid.NewGuid().ToString("N");
            public readonly Dictionary<string, Tally> Weapons = new();
            public readonly Dictionary<string, Tally> Shields = new();
            public readonly Dictionary<string, Tally> Armours = new();
            /// <summary>
            /// Rows already closed, in LifeFields order.
            /// </summary>
            public readonly JArray Lives = new();
        }
    }
}
