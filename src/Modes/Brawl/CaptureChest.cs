/*
 * Runs the capture-the-chest mode as one static hub. The host (where Authority.Decides holds)
 * keeps the real state and advances it from Tick: where each side's goods are and who carries
 * them, classes and their lives, points, bought men, banner bearers and field holders. Clients
 * receive all of it in one state message per recipient and read it back into the same statics.
 * Player actions go through the Ask methods; the host runs them straight through Order, while a
 * client sends them as a request that OnOrder answers with a chat line. Sides are numbered 1 and
 * 2, 0 means no side, and 3 - side gives the rival. On non-dedicated instances a View component
 * paints men and banners, rings bells, and shows fields, quests and dropped goods.
 */
using System;
using System.Collections.Generic;
using Core;
using Net;
using Net.Admin;
using Net.Bodies;
using Net.Chat;
using Net.Npcs;
using Net.Replication;
using Net.Wire;
using Player;
using Story;
using UI.Pixel;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// One chest per side: carry the other side's goods to your own chest to win the round.  Classes have
    /// limited lives per side; commanders buy men who march on the other chest; field points pay their holders.
    /// </summary>
    public static class CaptureChest
    {
        /// <summary>
        /// ClassNames, ClassMost and ClassLives are parallel arrays indexed by the byte value of
        /// Class. Their order must stay Levy, Marksman, Guard, Commander, PolearmLevy, Peasant, or
        /// every lookup by (int)class shifts.
        /// </summary>
        public static readonly string[] ClassNames = { "Levy with a shield", "Marksman", "Commander's guard", "Commander", "Levy with a polearm", "Peasant" };
        /// <summary>
        /// The most players of a class one side may hold at once. The sheet treats any cap of 100
        /// or more as unlimited, so 999 shows as a bare count instead of "n/999".
        /// </summary>
        public static readonly int[] ClassMost = { 999, 5, 2, 1, 999, 999 };
        /// <summary>
        /// Starting lives per class for each side, copied into Lives by ArmyClear. A negative
        /// entry, such as the peasant's -1, means unlimited: Died, Drawn, the sheet and Status all
        /// skip classes whose ClassLives is below zero.
        /// </summary>
        public static readonly int[] ClassLives = { 60, 30, 15, 1, 60, -1 };
        /// <summary>
        /// Lives[side, class]; only rows 1 and 2 are used. Clients overwrite it from the state
        /// message, where each value is clamped to 0..255.
        /// </summary>
        public static readonly int[,] Lives = new int[3, 6];
        public const int CannonCost = 6;
        /// <summary>
        /// The item id that OpCannon puts into the buyer's first empty loadout slot and makes his
        /// main weapon.
        /// </summary>
        public const string CannonId = "thing/HandCannon";

        public enum Class : byte { Levy, Marksman, Guard, Commander, PolearmLevy, Peasant }
        /// <summary>
        /// Man indexes ManNames, ManCost and ManKits. Order clamps the wire value to 3, so an
        /// out-of-range byte buys a knight.
        /// </summary>
        public enum Man : byte { Levy, Soldier, Marksman, Knight }

        /// <summary>
        /// The cap on living bought men per side, counted over the values of Men when a commander
        /// buys.
        /// </summary>
        public const int MostMen = 10;
        public static readonly string[] ManNames = { "levy", "soldier", "marksman", "knight" };
        public static readonly int[] ManCost = { 2, 4, 5, 8 };
        /// <summary>
        /// Each side starts at 10 points. A kill by the other side pays 3 for a player body, 1 for
        /// any other body and 10 for a commander, and a commander's death also halves his own
        /// side's points.
        /// </summary>
        public const int StartPoints = 10, PlayerKill = 3, ManKill = 1, CommanderKill = 10;

        /// <summary>
        /// ArmyTick redoes commanders, bosses, bearers and steering at most once every half second;
        /// the rest of it runs on every tick.
        /// </summary>
        private const float SteerEvery = 0.5f;
        /// <summary>
        /// When a player calls one man to follow, every living man of the side within 10 units of
        /// that man joins him.
        /// </summary>
        private const float FollowNear = 10f;

        /// <summary>
        /// Opcodes are the first byte of every order. Each Ask method writes one of these and Order
        /// switches on it, so the two sides must agree on them.
        /// </summary>
        private const byte OpClass = 0;
        private const byte OpBuy = 1;
        private const byte OpFollow = 2;
        private const byte OpBanner = 3;
        private const byte OpCannon = 4;
        private const byte OpHeal = 5;
        private const byte OpTakeBanner = 6;
        private const byte OpGoBanner = 7;
        private const byte OpBell = 8;
        private const byte OpSteal = 9;
        private const byte OpHorse = 10;

        /// <summary>
        /// Horse price and per-side cap, checked by BuyHorse in that order after the range and
        /// phase checks.
        /// </summary>
        public const int HorseCost = 20;
        public const int MostHorses = 2;
        /// <summary>
        /// Seconds a player must go unhit before WhyNotHome lets him go home.
        /// </summary>
        public const float HomeAfterFight = 10f;
        public const int Banners = 2;
        /// <summary>
        /// NearBearer puts an arriving player between 2.5 and 5 units from the bearer, within 60
        /// degrees either way of the direction from the bearer to home.
        /// </summary>
        private const float NearFrom = 2.5f;
        private const float NearTo = 5f;
        private const float OffHome = 60f;
        /// <summary>
        /// Cooldown per account between heals at the chest.
        /// </summary>
        public const float HealEvery = 30f;

        public const float BossHealth = 2f;
        public const float BossPoise = 2.5f;
        public const float BossPoiseRegen = 1.5f;
        public const float BossSize = 1.2f;

        private const string BestHarness = "Noble's harness";
        private const string DevHarness = "Milanese harness";

        /// <summary>
        /// The chest sheet closes once the local body is more than 4.5 units from the chest. The
        /// orders it sends are checked on the host against 4 units.
        /// </summary>
        private const float SheetReach = 4.5f;
        /// <summary>
        /// The extra tincture index that BannerPalette appends for dev players.
        /// </summary>
        private const byte RoyalPurple = 9;
        /// <summary>
        /// Carried goods count as arriving at a chest within 2 units of it. Near(Vector2, int) uses
        /// the same radius.
        /// </summary>
        public const float Reach = 2f;
        public const float ReturnAfter = 30f;
        /// <summary>
        /// Interval of the state broadcast when nothing is marked changed; any change sends on the
        /// next Tick.
        /// </summary>
        public const float SendEvery = 0.25f;
        /// <summary>
        /// For 2 seconds after a take, Judge counts the carrier as holding even before his body
        /// shows the load. A remote carrier only picks it up once the carry event reaches his
        /// client.
        /// </summary>
        private const float Grace = 2f;

        /// <summary>
        /// On the host this comes from ClassOf(Roster.Local) in PaintMen; on clients it comes from
        /// the state message.
        /// </summary>
        public static Class MyClass { get; private set; }
        /// <summary>
        /// Points per side; index 0 is unused. Clients get each value clamped to 0..65535.
        /// </summary>
        public static readonly int[] Points = new int[3];
        public static readonly Arms[] SideArms = new Arms[3];
        /// <summary>
        /// On clients, the name of the commander of the receiver's own side, or "" for none.
        /// </summary>
        public static string Commander = "";
        /// <summary>
        /// On clients, how many players hold each class on the receiver's side, as counted by the
        /// host.
        /// </summary>
        public static readonly int[] ClassCount = new int[6];
        /// <summary>
        /// On clients, the name of each banner's bearer on the receiver's side, "" when the banner
        /// is at home. The sheet decides which banners are out by whether these are empty.
        /// </summary>
        public static readonly string[] BearerName = { "", "" };

        /// <summary>
        /// Keyed by account name. Accounts without an entry count as Levy, since ClassOf falls back
        /// to Levy.
        /// </summary>
        private static readonly Dictionary<string, Class> Classes = new Dictionary<string, Class>();
        /// <summary>
        /// Host only: each bought man and the side he fights for.
        /// </summary>
        private static readonly Dictionary<NpcBrain, byte> Men = new Dictionary<NpcBrain, byte>();
        /// <summary>
        /// Host only: men following a player instead of marching. ArmyTick drops an entry once the
        /// lord is dead, gone or on another side.
        /// </summary>
        private static readonly Dictionary<NpcBrain, PlayerSlot> Follows = new Dictionary<NpcBrain, PlayerSlot>();
        /// <summary>
        /// A flat list of the bought men, handed to NpcBrain.MarchPrey. Listed rebuilds it after
        /// men are added or removed.
        /// </summary>
        private static readonly List<Character> AllMen = new List<Character>();
        private static readonly List<NpcBrain> Gone = new List<NpcBrain>();
        /// <summary>
        /// Clients only: net id to a packed byte whose low two bits are the side and whose bit 128
        /// marks a follower. For example, 130 means side 2, following.
        /// </summary>
        private static readonly Dictionary<uint, byte> ManSides = new Dictionary<uint, byte>();
        private static readonly System.Random Roll = new System.Random();
        /// <summary>
        /// Roster ids for bought men count up from this fixed start. Nothing in Clear or ArmyClear
        /// rewinds it.
        /// </summary>
        private static uint _nextMan = 0x5C000000u;
        private static float _nextSteer, _nextPaint;
        /// <summary>
        /// Set once the red and blue faction stones exist, so Sides builds them only once.
        /// </summary>
        private static bool _sides;

        public const string Red = "chest_red", Blue = "chest_blue";
        /// <summary>
        /// Set true by StartMatch.
        /// </summary>
        public static bool KeepSides;

        /// <summary>
        /// Kit ids per class, in Class order; Issue draws one at random. The levy and polearm levy
        /// share the same pair and differ only in the weapon overrides Issue applies afterwards.
        /// </summary>
        private static readonly string[][] ClassKits = new[]
        {
            new[] { "peasant", "militia" },
            new[] { "hunter", "crossbowman" },
            new[] { "mercenary" },
            new[] { "knight" },
            new[] { "peasant", "militia" },
            new[] { "peasant" }
        };

        /// <summary>
        /// Weapon per class, used when the rolled kit's weapon is not among BrawlKit.Weapons.
        /// </summary>
        private static readonly string[] ClassFallback = { "Handaxe", "Longbow", "Poleaxe", "Longsword", "Spear", "Pitchfork" };
        /// <summary>
        /// Levies get a random one-hander and shield from these lists, and polearm levies a random
        /// polearm, replacing whatever the kit rolled.
        /// </summary>
        private static readonly string[] LevyOneHanders = { "Handaxe", "Hatchet", "Club", "Cudgel", "Falchion", "Messer", "Shortsword", "Mace" };
        private static readonly string[] LevyShields = { "RoundShield", "HeaterShield", "WoodenBuckler" };
        private static readonly string[] LevyPolearms = { "Spear", "BoarSpear", "Bill", "Billhook", "Glaive", "Pitchfork", "Bardiche", "Halberd" };

        // One kit per man; alternatives split by '|'.
        private static readonly string[] ManKits = { "peasant", "militia", "hunter|crossbowman", "manatarms" };
        /// <summary>
        /// The dev commander's arms: the first entry becomes his main weapon and the rest fill his
        /// carried slots in order.
        /// </summary>
        private static readonly string[] DevArms = { "DevPolehammer", "Warhammer", "RondelDagger" };

        /// <summary>
        /// Ammunition adds a quiver for these bows and a bolt case for these crossbows.
        /// </summary>
        private static readonly string[] Bows = { "Longbow", "StrongBow", "CrowBow" };
        private static readonly string[] Crossbows = { "Crossbow", "HuntingCrossbow", "HeavyArbalest" };

        /// <summary>
        /// Horses bought per side; entry 0 is null and never read.
        /// </summary>
        private static readonly List<Animals.Horse>[] Horses = { null, new List<Animals.Horse>(), new List<Animals.Horse>() };
        /// <summary>
        /// The time each bell index was last rung. OpBell refuses a bell rung less than 20 seconds
        /// ago.
        /// </summary>
        private static readonly Dictionary<int, float> RangAt = new Dictionary<int, float>();
        /// <summary>
        /// Bearer holds the host's slot per side and banner. BearerId holds that body's net id and
        /// is replicated; a nonzero id is what Borne and the painting treat as a banner in the
        /// field.
        /// </summary>
        private static readonly PlayerSlot[,] Bearer = new PlayerSlot[3, Banners];
        private static readonly uint[,] BearerId = new uint[3, Banners];
        /// <summary>
        /// Ids that were given a back banner on the last painting pass, so the banner can be taken
        /// off once they stop bearing.
        /// </summary>
        private static readonly HashSet<uint> Bore = new HashSet<uint>();
        private static readonly Dictionary<string, float> HealedAt = new Dictionary<string, float>();
        /// <summary>
        /// Net id of each side's living commander body, 0 when there is none. The host rebuilds it
        /// in Commanders and clients read it from the wire; IsCommander compares bodies against
        /// these.
        /// </summary>
        private static readonly uint[] CommanderId = new uint[3];
        /// <summary>
        /// Bell strokes still to sound, each with its due time and place. Heard fills the list and
        /// Toll empties it.
        /// </summary>
        private static readonly List<(float at, Vector2 where)> Tolls = new List<(float, Vector2)>();

        #region The army

        /// <summary>
        /// Resets the army half of a match. It drops every bought man, destroys horses, restarts
        /// both sides' points at StartPoints, clears Beaten, the fields, heal and bell cooldowns
        /// and the bearers, and refills Lives from ClassLives. Classes stays as it is, so players
        /// keep their class through a Clear; HoldMatch and AllLevies are the calls that empty it.
        /// </summary>
        private static void ArmyClear()
        {
            // A snapshot of the keys is walked and Men is emptied only afterwards, in one go.
            foreach (NpcBrain m in new List<NpcBrain>(Men.Keys))
                if (m != null) NpcNet.Drop(m);
            Men.Clear();
            Follows.Clear();
            for (int s = 1; s < 3; s++)
            {
                foreach (Animals.Horse h in Horses[s])
                    if (h != null) UnityEngine.Object.Destroy(h.gameObject);
                Horses[s].Clear();
            }

            AllMen.Clear();
            ManSides.Clear();
            Points[1] = Points[2] = StartPoints;
            Beaten = 0;
            FieldsClear();
            HealedAt.Clear();
            RangAt.Clear();
            for (int s = 1; s < 3; s++)
                for (int b = 0; b < Banners; b++)
                {
                    Bearer[s, b] = null;
                    BearerId[s, b] = 0;
                }

            for (int s = 1; s < 3; s++)
                for (int c = 0; c < ClassLives.Length; c++)
                    Lives[s, c] = ClassLives[c];
            // Men stop being march targets until the next ArmyTick points MarchPrey at AllMen
            // again.
            NpcBrain.MarchPrey = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ArmyStatics()
        {
            Classes.Clear();
            SideArms[1] = SideArms[2] = null;
            MyClass = Class.Levy;
            _sides = false;
            Damagable.AnyDied -= Died;
            Damagable.AnyDied += Died;
        }

        /// <summary>One set of faction stones per client: red and blue, hostile to each other.</summary>
        private static void Sides()
        {
            // After the first call this returns at once, including the call ReadArmy makes after
            // every state message.
            if (_sides) return;
            _sides = true;
            Core.Sides stones = ScriptableObject.CreateInstance<Core.Sides>();
            stones.sides.Add(new Core.Sides.Side { id = Red, name = "Red" });
            stones.sides.Add(new Core.Sides.Side { id = Blue, name = "Blue" });
            stones.relations.Add(new Core.Sides.Relation { a = Red, b = Blue, stance = Core.Sides.Stance.Hostile });
            Core.Sides.Use(stones);
        }

        /// <summary>The side's faction stone id ("" for none).</summary>
        public static string SideId(int side) => side == 2 ? Blue : side == 1 ? Red : "";

        /// <summary>The side a bought man fights for (0 for none).</summary>
        public static int ManSide(Character c)
        {
            if (!Active || c == null) return 0;
            if (Authority.Decides) return c is NpcBrain b && Men.TryGetValue(b, out byte s) ? s : 0;
            return ManSides.TryGetValue(NpcNet.IdOfAny(c), out byte w) ? w & 3 : 0;
        }

        /// <summary>Whether a bought man follows a player instead of marching on the other chest.</summary>
        public static bool Following(Character c)
        {
            // A client tests bit 128 of the packed byte; the host checks Follows directly.
            if (!Authority.Decides)
                return ManSides.TryGetValue(NpcNet.IdOfAny(c), out byte w) && (w & 128) != 0;
            return c is NpcBrain b && Follows.ContainsKey(b);
        }

        /// <summary>
        /// On every tick it makes sure the faction stones exist, points MarchPrey at AllMen and
        /// stamps each player body with its side id. The steering work below waits for _nextSteer.
        /// </summary>
        private static void ArmyTick(bool fighting)
        {
            Sides();
            NpcBrain.MarchPrey = AllMen;
            foreach (PlayerSlot s in Roster.All)
                if (s.Body != null) s.Body.sideId = SideId(Skirmish.SideOf(s));
            if (Time.time < _nextSteer) return;
            _nextSteer = Time.time + SteerEvery;
            // Commander ids are refreshed before Bosses, because Bosses uses IsCommander to decide
            // who gets boss health.
            Commanders();
            Bosses();
            for (int s = 1; s < 3; s++)
                for (int b = 0; b < Banners; b++)
                {
                    PlayerSlot slot = Bearer[s, b];
                    // A bearer keeps his banner only while his body lives, he is still on that
                    // side and his account is still in the roster; otherwise the banner goes home.
                    bool wearing = slot?.Body != null && slot.Body.IsAlive && Skirmish.SideOf(slot) == s
                                   && Roster.ByAccount(slot.Account) != null;
                    uint id = wearing ? NpcNet.IdOfAny(slot.Body) : 0;
                    if (!wearing) Bearer[s, b] = null;
                    // Only a change of bearer id marks the state changed, so an unchanged bearer
                    // does not force an extra broadcast every half second.
                    if (BearerId[s, b] == id) continue;
                    BearerId[s, b] = id;
                    _changed = true;
                }

            // Dead or destroyed men are gathered into Gone and removed after the loop, because a
            // Dictionary cannot be changed while it is being enumerated.
            Gone.Clear();
            foreach (KeyValuePair<NpcBrain, byte> m in Men)
            {
                if (m.Key == null || !m.Key.IsAlive)
                {
                    Gone.Add(m.Key);
                    continue;
                }

                Vector2 goal;
                // A follower walks to his lord while the lord lives and is on the man's side.
                // Otherwise he forgets the lord and marches on the rival chest at 3 - side; with
                // no such chest, the goal is his own position, so he holds still.
                if (Follows.TryGetValue(m.Key, out PlayerSlot lord) && lord?.Body != null && lord.Body.IsAlive
                    && Skirmish.SideOf(lord) == m.Value) goal = lord.Body.transform.position;
                else
                {
                    Follows.Remove(m.Key);
                    ChestBase home = ChestBase.Of(3 - m.Value);
                    goal = home != null ? home.At : (Vector2)m.Key.transform.position;
                }

                // MarchGoal and MarchOn are both set to the same point.
                m.Key.MarchGoal = m.Key.MarchOn = goal;
            }

            foreach (NpcBrain g in Gone)
            {
                Men.Remove(g);
                Follows.Remove(g);
                _changed = true;
            }

            // AllMen is rebuilt only when somebody was removed this pass.
            if (Gone.Count > 0) Listed();
        }

        private static void Listed()
        {
            AllMen.Clear();
            foreach (NpcBrain m in Men.Keys) if (m != null) AllMen.Add(m);
        }

        private static void Died(Damagable health)
        {
            // Counts deaths only on the host, in the capture-the-chest mode, during the fighting
            // phase.
            if (!Active || !Authority.Decides || health == null || Skirmish.Now != Skirmish.Phase.Fighting) return;
            Character victim = health.Owner;
            int victimSide = Skirmish.SideOf(victim);
            // The killer is the last attacker only if he struck within the last 15 seconds. Older
            // hits make the killer side 0, and the kill pays nobody.
            int killerSide = Skirmish.SideOf(Time.time - health.LastAttackerAt <= 15f ? health.LastAttacker : null);
            PlayerSlot vSlot = Roster.ByBody(victim);
            // Only a player body with an account counts as a commander here. A man's death, with
            // no roster slot, pays ManKill.
            bool commander = vSlot != null && vSlot.Account != null && ClassOf(vSlot) == Class.Commander;
            if (killerSide != 0 && killerSide != victimSide)
                Points[killerSide] += commander ? CommanderKill : (vSlot != null ? PlayerKill : ManKill);
            if (vSlot != null && vSlot.Account != null && victimSide != 0)
            {
                Class lost = ClassOf(vSlot);
                // Classes with unlimited lives are skipped. A limited class loses one life per
                // death while any remain; a death with none left has two outcomes. For a commander
                // it beats the side. For any other class the player comes back a peasant. For
                // example, a marksman side starting with 30 lives reaches 0 on the 30th death, and
                // the 31st marksman to die is made a peasant.
                if (ClassLives[(int)lost] >= 0)
                {
                    if (Lives[victimSide, (int)lost] > 0) Lives[victimSide, (int)lost]--;
                    else if (lost == Class.Commander)
                    {
                        Beaten = victimSide;
                        ChatServer.Current?.TellAll("{0}", Skirmish.SideName(victimSide) + "'s commander has fallen for good: the round is lost.");
                    }
                    else
                    {
                        Classes[vSlot.Account] = Class.Peasant;
                        ChatServer.Current?.Tell(vSlot, "{0}", "No " + ClassNames[(int)lost].ToLowerInvariant() + " lives left: you come back a peasant.");
                    }
                }
            }

            // Halving happens on every commander death, whoever the killer was, after any kill
            // points were added. Integer division rounds down, so 15 points become 7.
            if (commander && victimSide != 0)
            {
                Points[victimSide] /= 2;
                ChatServer.Current?.TellAll("{0}", Skirmish.SideName(victimSide) + "'s commander has fallen: half their points are lost.");
            }

            _changed = true;
        }

        #endregion

        #region Classes

        /// <summary>
        /// Ranks peasant 0, both levies 1, marksman 2 and guard 3; the commander gets -1.
        /// </summary>
        public static int RankOf(Class c) => c == Class.Peasant ? 0 : c == Class.Levy || c == Class.PolearmLevy ? 1 : c == Class.Marksman ? 2 : c == Class.Guard ? 3 : -1;

        /// <summary>
        /// Null slots, slots without an account and accounts never given a class all count as Levy.
        /// </summary>
        public static Class ClassOf(PlayerSlot p) => p != null && p.Account != null && Classes.TryGetValue(p.Account, out Class c) ? c : Class.Levy;

        /// <summary>
        /// Counts the players on a side holding class c, leaving out except. A player's own current
        /// holding then does not count against him when he asks for that class.
        /// </summary>
        private static int Holding(int side, Class c, PlayerSlot except)
        {
            int n = 0;
            foreach (PlayerSlot s in Roster.All)
                if (!ReferenceEquals(s, except) && Skirmish.SideOf(s) == side && ClassOf(s) == c) n++;
            return n;
        }

        #endregion

        #region The match

        /// <summary>The side whose commander has fallen for good this round (0 for none).</summary>
        public static int Beaten { get; private set; }

        /// <summary>
        /// Set at load on the host by the holdstart argument or by HoldMatch, and cleared by
        /// StartMatch.
        /// </summary>
        public static bool OnHold { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void HoldFromArgs()
        {
            if (Authority.Decides && ModeArgs.Current.HasExtra("holdstart")) OnHold = true;
        }

        /// <summary>
        /// Starts a fresh match with classes kept: it clears the chests and army, restarts the
        /// skirmish and marks the state for an immediate broadcast.
        /// </summary>
        public static void StartMatch()
        {
            OnHold = false;
            KeepSides = true;
            Clear();
            Skirmish.Afresh();
            _changed = true;
        }

        /// <summary>
        /// Like StartMatch, but it also empties Classes so everybody is a levy again, and it leaves
        /// OnHold set.
        /// </summary>
        public static void HoldMatch()
        {
            OnHold = true;
            Classes.Clear();
            Clear();
            Skirmish.Afresh();
            _changed = true;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void MatchCommands()
        {
            // Admin-only chat commands; both refuse when the arena is not running this mode.
            CommandTable.Register("startmatch", PlayerRoles.Admin, "startmatch - capture the chest: a fresh match starts now (nobody is let go)", (in CommandContext c, IReadOnlyList<string> a) =>
            {
                if (!Active) return "Not capture the chest.";
                StartMatch();
                ChatServer.Current?.TellAll("{0}", "The match begins!");
                return "A fresh match starts.";
            });
            CommandTable.Register("holdmatch", PlayerRoles.Admin, "holdmatch - capture the chest: stop and wait for startmatch", (in CommandContext c, IReadOnlyList<string> a) =>
            {
                if (!Active) return "Not capture the chest.";
                HoldMatch();
                ChatServer.Current?.TellAll("{0}", "The match is held - wait for the start.");
                return "Held.";
            });
        }

        /// <summary>
        /// Everybody falls back to Levy through ClassOf's default. The change goes out on the next
        /// send.
        /// </summary>
        public static void AllLevies()
        {
            Classes.Clear();
            _changed = true;
        }

        /// <summary>Everybody holding a class their side has no room left for becomes a levy.</summary>
        public static void Fit()
        {
            // Players are checked in roster order and each demotion counts at once. With a guard
            // cap of 2 and three guards on a side, the first one checked sees two others and
            // becomes a levy; the next then sees one other and keeps the class.
            foreach (PlayerSlot p in Roster.All)
            {
                Class c = ClassOf(p);
                if (c != Class.Levy && Holding(Skirmish.SideOf(p), c, p) >= ClassMost[(byte)c])
                    Classes[p.Account] = Class.Levy;
            }
        }

        #endregion

        #region Loadouts

        /// <summary>
        /// Returns the BrawlKit.Weapons index of a random name from the list, or of the list's
        /// first name if the drawn one is missing. It can still be -1, which Issue replaces with
        /// BrawlKit.Fallback.
        /// </summary>
        private static int Any(string[] names)
        {
            int i = Array.IndexOf(BrawlKit.Weapons, names[Roll.Next(names.Length)]);
            return i >= 0 ? i : Array.IndexOf(BrawlKit.Weapons, names[0]);
        }

        /// <summary>The kit a player is given for a life, by class.</summary>
        public static Loadout Issue(PlayerSlot slot, Loadout l)
        {
            // Rolls a random kit for the player's class and outfits it with a Random seeded from
            // Roll. It maps weapon, shield, carried things and clothes into BrawlKit indices, with
            // -1 for none. Class overrides, ammunition and Settle run afterwards. Outside the
            // mode, or with no slot, the loadout comes back untouched.
            if (!Active || slot == null) return l;
            Class c = ClassOf(slot);
            string[] ids = ClassKits[(byte)c];
            NpcKit k = NpcKit.Find(ids[Roll.Next(ids.Length)]);
            Outfitter.Plan arms = Outfitter.Pick(k, new System.Random(Roll.Next()), "");
            // The rolled weapon is used only if BrawlKit knows it by name. Otherwise the class
            // fallback is used, and failing that BrawlKit.Fallback.
            int main = arms.Weapon != null ? Array.IndexOf(BrawlKit.Weapons, arms.Weapon.name) : -1;
            l.Weapon = main >= 0 ? main : Array.IndexOf(BrawlKit.Weapons, ClassFallback[(byte)c]);
            if (l.Weapon < 0) l.Weapon = BrawlKit.Fallback;
            // Hilts and tints are reset to blank arrays of four and three entries; every carried
            // slot gets the same treatment below.
            l.Hilt = new string[4]; l.WeaponTints = new byte[3];
            l.Shield = arms.OffHand != null ? Array.IndexOf(BrawlKit.Shields, arms.OffHand.name) : -1;
            for (int i = 0; i < l.Carried.Length; i++)
            {
                // Slots past the plan's carried count are emptied with -1, so nothing from the
                // previous life lingers.
                l.Carried[i] = i < arms.Carried.Count ? BrawlKit.ThingIndex(arms.Carried[i].name) : -1;
                l.CarriedHilts[i] = new string[4]; l.CarriedTints[i] = new byte[3];
            }

            l.Pieces.Clear();
            foreach (GameObject t in arms.Clothes)
            {
                int p = t != null ? BrawlKit.PieceIndex(t.name) : -1;
                // Unknown clothes and repeated pieces are skipped.
                if (p >= 0 && !l.Pieces.Contains(p)) l.Pieces.Add(p);
            }

            // The commander's harness, the levy's one-hander and shield, and the polearm levy's
            // shieldless polearm replace what the kit rolled.
            if (c == Class.Commander) Commanded(slot, l);
            else if (c == Class.Levy) { l.Weapon = Any(LevyOneHanders); l.Shield = Array.IndexOf(BrawlKit.Shields, LevyShields[Roll.Next(LevyShields.Length)]); }
            else if (c == Class.PolearmLevy) { l.Weapon = Any(LevyPolearms); l.Shield = -1; }
            // An override can leave -1, since Any may find neither name, so BrawlKit.Fallback is
            // applied again.
            if (l.Weapon < 0) l.Weapon = BrawlKit.Fallback;
            // Ammunition must run after the overrides, because it looks at the final weapon.
            Ammunition(l);
            BrawlKit.Settle(l.Pieces, -1);
            return l;
        }

        /// <summary>The commander in the best harness; a dev commander in the milanese one with his own arms.</summary>
        private static void Commanded(PlayerSlot slot, Loadout l)
        {
            // Dev commanders get the other harness plus the MilanHorns piece.
            bool dev = Progression.IsDev(slot);
            string wanted = dev ? DevHarness : BestHarness;
            BrawlKit.Harness harness = Array.Find(BrawlKit.Harnesses, h => h.Name == wanted);
            if (harness != null)
            {
                // A harness found by name replaces the rolled clothes entirely. If it is missing,
                // the commander keeps the kit's clothes.
                l.Pieces.Clear();
                foreach (string p in harness.Pieces)
                {
                    int i = BrawlKit.PieceIndex(p); if (i >= 0 && !l.Pieces.Contains(i)) l.Pieces.Add(i);
                }

                if (dev)
                {
                    int horns = BrawlKit.PieceIndex("MilanHorns");
                    if (horns >= 0 && !l.Pieces.Contains(horns)) l.Pieces.Add(horns);
                }
            }

            // Only a dev commander's arms change. The main weapon becomes DevArms[0] if BrawlKit
            // knows it, and the shield is removed.
            if (!dev) return;
            int axe = Array.IndexOf(BrawlKit.Weapons, DevArms[0]);
            if (axe >= 0) l.Weapon = axe;
            l.Shield = -1;
            for (int i = 0; i < l.Carried.Length; i++)
            {
                // Carried slot i takes DevArms[i + 1]: slot 0 gets the second entry, slot 1 the
                // third, and any later slots are emptied.
                l.Carried[i] = i + 1 < DevArms.Length ? BrawlKit.ThingIndex(DevArms[i + 1]) : -1;
                l.CarriedHilts[i] = new string[4]; l.CarriedTints[i] = new byte[3];
            }
        }

        /// <summary>Ammunition with the bow or crossbow, quiver or bolts.</summary>
        private static void Ammunition(Loadout l)
        {
            // An out-of-range weapon index reads as "", which matches neither list, and no
            // ammunition is added.
            string w = l.Weapon >= 0 && l.Weapon < BrawlKit.Weapons.Length ? BrawlKit.Weapons[l.Weapon] : "";
            string pouch = Array.IndexOf(Bows, w) >= 0 ? "Quiver" : Array.IndexOf(Crossbows, w) >= 0 ? "BoltCase" : null;
            if (pouch == null) return;
            int thing = BrawlKit.ThingIndex(pouch);
            // Nothing is added when BrawlKit lacks the pouch or the loadout already carries it.
            if (thing < 0 || Array.IndexOf(l.Carried, thing) >= 0) return;
            int slot = Array.IndexOf(l.Carried, -1);
            // The pouch goes in the first empty carried slot. With none free, it overwrites the
            // last slot.
            int at = slot >= 0 ? slot : l.Carried.Length - 1;
            l.Carried[at] = thing;
            l.CarriedHilts[at] = new string[4];
            l.CarriedTints[at] = new byte[3];
        }

        #endregion

        #region Commanders and bearers

        private static void Commanders()
        {
            // Ids are zeroed first, so a side whose commander is dead, gone or demoted reads 0. If
            // two players on a side were commanders, the later one in roster order would win.
            for (int s = 1; s < 3; s++) CommanderId[s] = 0;
            foreach (PlayerSlot p in Roster.All)
            {
                int side = Skirmish.SideOf(p);
                if (side != 0 && p.Body != null && p.Body.IsAlive && ClassOf(p) == Class.Commander)
                    CommanderId[side] = NpcNet.IdOfAny(p.Body);
            }
        }

        /// <summary>
        /// True when a commander strikes anybody who is not a commander, in this mode only.
        /// </summary>
        public static bool Overpowers(Character attacker, Character victim)
        {
            return Active && attacker != null && victim != null && IsCommander(attacker) && !IsCommander(victim);
        }

        public static bool Unshaken(Character c) => Active && IsCommander(c);

        public static bool IsCommander(Character body)
        {
            // Id 0 never matches, so the zeroed entry of a side without a commander cannot match a
            // body whose id is 0.
            if (!Active || body == null) return false;
            uint id = NpcNet.IdOfAny(body);
            return id != 0 && (id == CommanderId[1] || id == CommanderId[2]);
        }

        /// <summary>Boss health on every commander and boss body; taken off again when they are neither.</summary>
        private static void Bosses()
        {
            // Commanders and boss bodies get a CommanderBody set on. A body that has one but no
            // longer qualifies gets it set off, and bodies that never had one are left alone.
            IReadOnlyList<PlayerMovement> all = PlayerBodies.All;
            for (int i = 0; i < all.Count; i++)
            {
                PlayerMovement b = all[i];
                if (b == null || !b.IsAlive) continue;
                bool stand = IsCommander(b) || BossNet.Is(b);
                if (!stand && !b.TryGetComponent(out CommanderBody _)) continue;
                (b.GetComponent<CommanderBody>() ?? b.gameObject.AddComponent<CommanderBody>()).Set(stand);
            }
        }

        /// <summary>
        /// True when the given side's banner has a living bearer id, with side and banner index
        /// range-checked.
        /// </summary>
        public static bool Borne(int side, int which) => side > 0 && side < 3 && which >= 0 && which < Banners && BearerId[side, which] != 0;

        #endregion

        #region Horses

        private static string BuyHorse(PlayerSlot who, int side)
        {
            // The order of checks sets the reply: class first, then distance to the own chest (4
            // units), then the round phase, the side's horse cap and finally points.
            if (ClassOf(who) != Class.Commander) return "Only the commander buys horses.";
            ChestBase mine = ChestBase.Of(side);
            PlayerMovement body = who.Body;
            if (body == null || !body.IsAlive || mine == null || Vector2.Distance((Vector2)body.transform.position, mine.At) > 4f)
                return "Horses are bought at your own chest.";
            if (Skirmish.Now != Skirmish.Phase.Fighting) return "Wait for the round.";
            // Destroyed horses are dropped from the list first, so they do not count toward the
            // cap.
            Horses[side].RemoveAll(h => h == null || h.gameObject == null);
            if (Horses[side].Count >= MostHorses) return "Your side has " + MostHorses + " horses already.";
            if (Points[side] < HorseCost) return "A horse costs " + HorseCost + " points.";
            Vector2 feet = body.transform.position;
            // Eight directions are tried in the order ahead, sideways, behind, then the diagonals.
            // The offset is an ellipse 1.8 units wide and 0.72 high; at 90 degrees the horse
            // stands 0.72 above the buyer's feet. The horse faces the direction plus 90 degrees.
            foreach (float a in new float[] { 0f, 90f, -90f, 180f, 45f, -45f, 135f, -135f })
            {
                float r = a * Mathf.Deg2Rad;
                Vector2 to = feet + new Vector2(Mathf.Cos(r), Mathf.Sin(r) * 0.4f) * 1.8f;
                if (!NavGrid.Walkable(to)) continue;
                Animals.HorseLook look = new Animals.HorseLook();
                Alpha.HorseDice.Roll(look, new System.Random(Roll.Next()));
                Alpha.RandomHorse.ToSheets(look);
                Animals.Horse horse = HorseNet.Spawn(to, look, a + 90f, 0f, 0u);
                // A failed spawn returns before the points are taken, so the side pays only for a
                // horse that exists.
                if (horse == null) return "No horse here.";
                Horses[side].Add(horse);
                Points[side] -= HorseCost;
                _changed = true;
                return "A horse by the chest.";
            }

            return "No room for a horse here.";
        }

        #endregion

        #region Going home

        /// <summary>Why a player may not go home now (null when he may; "" when he has no living body).</summary>
        public static string WhyNotHome(PlayerSlot who)
        {
            PlayerMovement body = who?.Body;
            // "" signals that there is no living body, so callers can say nothing instead of
            // giving a reason.
            if (body == null || !body.IsAlive) return "";
            if (Carrier[1] == who || Carrier[2] == who) return "Not with their goods on you.";
            // With no Health component the time since a hit reads as 999 seconds, so this check
            // passes.
            float since = body.Health != null ? Time.time - body.Health.LastStruckAt : 999f;
            if (since < HomeAfterFight) return "Not so soon after a fight (" + Mathf.CeilToInt(HomeAfterFight - since) + " s).";
            // Every NPC in the world is checked, not only bought men; any living one targeting
            // this body blocks the trip.
            foreach (Character c in Character.All)
                if (c is NpcBrain n && n.IsAlive && n.Target == body) return "Somebody is after you.";
            return null;
        }

        /// <summary>A player, straight to his own side's spawn.</summary>
        public static string GoHome(PlayerSlot who)
        {
            string why = WhyNotHome(who);
            if (why != null) return why;
            // Uses the team spawn if there is one, else a spot around the side's own chest. The
            // result is then fitted to the arena ground, or moved to its centre.
            Vector2? to = Spot(Skirmish.SideOf(who), Roll);
            if (!to.HasValue) return "Your side has no home to go to.";
            Vector2 place = ArenaGround.FitOrMiddle(to.Value, ArenaMap.Current.Centre);
            return AdminCommands.World?.Teleport(who, place) ?? "Not here.";
        }

        #endregion

        #region The bell

        private static void OnBell(uint tick, ref BitReader r)
        {
            // Fields are read in the order OpBell writes them: bell index, side, then the ringer's
            // name of up to 32 characters.
            byte index = r.U8();
            int by = r.U8();
            string name = r.Str8(32);
            Heard(index, by, name);
        }

        private static void Heard(int index, int side, string by)
        {
            AlarmBell b = AlarmBell.At(index);
            // Dedicated servers neither sound nor show bells. An unknown index does nothing.
            if (b == null || Authority.Dedicated) return;
            // One stroke is queued per strike of the bell, spaced by its stroke interval. With 3
            // strokes 1.5 s apart they sound now, 1.5 s from now and 3 s from now.
            for (int i = 0; i < b.strokes; i++) Tolls.Add((Time.time + i * b.stroke, (Vector2)b.transform.position));
            // Only the ringer's own side gets the objective popup; everyone hears the strokes.
            if (Skirmish.MySide == side) Popups.Objective(Loc.T("Alarm bell"), b.Place, false, 0, 0);
        }

        private static void Toll()
        {
            // Walking backwards lets RemoveAt take out due strokes without skipping the next
            // entry.
            for (int i = Tolls.Count - 1; i >= 0; i--)
            {
                if (Time.time < Tolls[i].at) continue;
                Audio.Bells.Ring("World/Bell/Toll", Tolls[i].where);
                Tolls.RemoveAt(i);
            }
        }

        /// <summary>A walkable spot near a banner bearer, turned toward home, in his line of walk.</summary>
        private static bool NearBearer(Vector2 bearer, Vector2 home, out Vector2 at)
        {
            Vector2 toward = home - bearer;
            // The search centres on the direction from the bearer toward home. When the bearer is
            // within 0.1 units of home (squared length 0.01), a random heading is used instead.
            float startAngle = toward.sqrMagnitude > 0.01f ? Mathf.Atan2(toward.y, toward.x) * Mathf.Rad2Deg
                               : (float)Roll.NextDouble() * 360f;
            ArenaMap arena = ArenaMap.Current;
            // Up to 24 random tries. Each picks an angle within OffHome degrees of the start and a
            // distance between NearFrom and NearTo, and returns the first candidate that passes.
            for (int tries = 0; tries < 24; tries++)
            {
                float a = (startAngle + ((float)Roll.NextDouble() * 2f - 1f) * OffHome) * Mathf.Deg2Rad;
                float dist = Mathf.Lerp(NearFrom, NearTo, (float)Roll.NextDouble());
                Vector2 cand = bearer + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * dist;
                // Candidates within 1 unit of the arena's edge are rejected, as are unwalkable
                // spots and any the bearer could not walk to in a straight line.
                if (arena != null && (Mathf.Abs(cand.x - arena.Centre.x) >= arena.HalfW - 1f
                                      || Mathf.Abs(cand.y - arena.Centre.y) >= arena.HalfH - 1f)) continue;
                if (!NavGrid.Walkable(cand) || !NavGrid.WalkLine(bearer, cand)) continue;
                at = cand;
                return true;
            }

            at = default;
            return false;
        }

        #endregion

        #region Peasants and seals

        public static bool Drawn
        {
            get
            {
                // True once every limited class on both sides has no lives left. Classes with
                // negative ClassLives, the peasant's included, are ignored, while the commander's
                // single life counts.
                for (int s = 1; s < 3; s++)
                for (int c = 0; c < ClassLives.Length; c++)
                    if (ClassLives[c] >= 0 && Lives[s, c] > 0) return false;
                return true;
            }
        }

        public static bool IsPeasant(Character c)
        {
            // The host can judge any player body through its roster slot. A client only knows its
            // own class, so it returns true only for its own body and false for everybody else's.
            if (!Active || !(c is PlayerMovement)) return false;
            return Authority.Decides ? ClassOf(Roster.ByBody(c)) == Class.Peasant
                : ReferenceEquals(c, Roster.Local?.Body) && MyClass == Class.Peasant;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Untrained()
        {
            // Hooks this mode's peasant test into the skill arms and its quest marks into the HUD
            // before the first scene loads.
            RP.Skills.Glue.SkillArms.Untried = IsPeasant;
            Hud.SealOf = Seal;
        }

        private static Quest _defend, _steal;
        private static QuestMarker _defendAt, _stealAt;

        /// <summary>The mark under each quest on the map, by the side it belongs to.</summary>
        private static int? Seal(Quest q)
        {
            // Maps each quest to a mark index: side 2 gets 1, side 1 gets 0 and no side gets 5.
            // The defend quest takes the player's own side and the steal quest the rival's; a
            // player on side 1 thus gets 0 for defend and 1 for steal. Hold quests take their
            // field's current holder.
            int SideSeal(int side) => side == 2 ? 1 : side == 1 ? 0 : 5;
            if (!Active) return null;
            int mine = Skirmish.MySide;
            if (ReferenceEquals(q, _defend)) return SideSeal(mine);
            if (ReferenceEquals(q, _steal)) return SideSeal(mine == 0 ? 0 : 3 - mine);
            int i = _holds.IndexOf(q);
            if (i < 0) return null;
            // Hold quests past the replicated field count show the no-side mark.
            return SideSeal(i < _fields ? Holder[i] : 0);
        }

        #endregion

        #region Commands

        /// <summary>
        /// Each Ask writes its opcode and then its arguments in the order Order reads them back.
        /// </summary>
        public static void AskClass(Class c) => Ask(OpClass, w => w.U8((byte)c));

        public static void AskBuy(Man m) => Ask(OpBuy, w => w.U8((byte)m));

        public static void AskFollow(Character man) => Ask(OpFollow, w => w.U32(NpcNet.IdOfAny(man)));

        public static void AskBanner(Arms arms) => Ask(OpBanner, arms.Write);

        public static void AskCannon() => Ask(OpCannon, _ => { });

        public static void AskHeal() => Ask(OpHeal, _ => { });

        public static void AskTakeBanner() => Ask(OpTakeBanner, _ => { });

        public static void AskSteal(int side) => Ask(OpSteal, w => w.U8((byte)side));

        public static void AskHorse() => Ask(OpHorse, _ => { });

        /// <summary>
        /// A null bell, or a negative index, is sent as bell 0.
        /// </summary>
        public static void AskBell(AlarmBell bell) => Ask(OpBell, w => w.U8((byte)Mathf.Max(0, bell != null ? bell.Index : 0)));

        public static void AskGoBanner(int which) => Ask(OpGoBanner, w => w.U8((byte)which));

        /// <summary>The host answers its own asks directly; a client sends them.</summary>
        private static void Ask(byte op, Action<BitWriter> write)
        {
            // On the host, a reader is laid over the rented buffer and Order runs at once as the
            // local player, and its reply is shown as a local note. Clients send the same bytes as
            // a request whose reply comes back through chat.
            BitWriter args = BitWriter.Rent();
            args.U8(op);
            write(args);
            if (Authority.Decides)
            {
                BitReader r = new BitReader(args.Buffer, 0, args.ByteLength);
                string said = Order(Roster.Local, ref r);
                // The buffer goes back to its pool only after Order has finished reading from it.
                args.Return();
                Say(said);
                return;
            }

            Requests.Send(116, args, null, null);
            args.Return();
        }

        private static void Say(string text)
        {
            if (!string.IsNullOrEmpty(text)) ChatNet.Note("{0}", text);
        }

        private static Deny OnOrder(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // The host's handler for client orders. A gone slot or the wrong mode is refused, and
            // any reply text is sent to the asker as private chat.
            if (who == null) return Deny.Gone;
            if (!Active) return Deny.Invalid;
            string said = Order(who, ref args);
            if (!string.IsNullOrEmpty(said)) ChatServer.Current?.Tell(who, "{0}", said);
            return Deny.None;
        }

        /// <returns>What to say to the asker (null for nothing).</returns>
        private static string Order(PlayerSlot who, ref BitReader args)
        {
            // Returns null, meaning silence, for slots without an account. Otherwise it returns
            // the reply text, and the asker's side decides most rules.
            if (who == null || who.Account == null) return null;
            int side = Skirmish.SideOf(who);
            byte op = args.U8();
            if (side == 0) return "You are on no side yet.";
            // All orders except stealing, following and the bell need the asker's own goods to be
            // at home.
            if (op != OpSteal && op != OpFollow && op != OpBell && Goods[side] != State.Home) return "Your chest is not at home.";
            switch (op)
            {
                case OpClass:
                    {
                        // Values above 5 clamp to Peasant.
                        Class c = (Class)Mathf.Min(args.U8(), 5);
                        // Switching to a class the side has no lives left for is refused. The
                        // commander and the asker's current class are exempt.
                        if (c != ClassOf(who) && c != Class.Commander && ClassLives[(int)c] >= 0 && Lives[side, (int)c] <= 0) return "Your side has no lives left for the " + ClassNames[(int)c].ToLowerInvariant() + ".";
                        // A dev asking for a full class takes it from the last other holder on his
                        // side in roster order. That player is made a levy, rearmed and told,
                        // which frees one place before the cap is checked again below.
                        if (c != ClassOf(who) && Holding(side, c, who) >= ClassMost[(byte)c] && Progression.IsDev(who))
                        {
                            PlayerSlot given = null;
                            foreach (PlayerSlot s in Roster.All)
                                if (!ReferenceEquals(s, who) && Skirmish.SideOf(s) == side && ClassOf(s) == c) given = s;
                            if (given != null && given.Account != null)
                            {
                                Classes[given.Account] = Class.Levy;
                                BrawlMode.Rearm(given);
                                _changed = true;
                                ChatServer.Current?.Tell(given, "{0}", who.Name + " takes the " + ClassNames[(int)c].ToLowerInvariant() + ": you are a levy now.");
                            }
                        }

                        // The cap check runs again after any dev takeover. With the commander's
                        // cap of 1, the demoted holder leaves a count of 0 and the dev gets
                        // through.
                        if (c != ClassOf(who) && Holding(side, c, who) >= ClassMost[(byte)c]) return "Your side has its " + ClassNames[(int)c].ToLowerInvariant() + " already.";
                        Classes[who.Account] = c; _changed = true;
                        ChestBase chest = ChestBase.Of(side);
                        // Within 4 units of his own chest a player is rearmed at once and hears
                        // nothing. Farther away, the new class starts with his next life.
                        if (who.Body != null && who.Body.IsAlive && chest != null && Vector2.Distance((Vector2)who.Body.transform.position, chest.At) <= 4f)
                        {
                            BrawlMode.Rearm(who);
                            return null;
                        }

                        return "You are " + ClassNames[(int)c].ToLowerInvariant() + " from your next life.";
                    }
                case OpBuy:
                    {
                        Man m = (Man)Mathf.Min(args.U8(), 3);
                        if (ClassOf(who) != Class.Commander) return "Only the commander buys men.";
                        ChestBase chest = ChestBase.Of(side);
                        if (chest == null || who.Body == null || !who.Body.IsAlive || Vector2.Distance((Vector2)who.Body.transform.position, chest.At) > 4f) return "Men are bought at your own chest.";
                        if (Skirmish.Now != Skirmish.Phase.Fighting) return "Wait for the round.";
                        // Counts the side's entries in Men, including dead men that ArmyTick has
                        // not yet removed.
                        int n = 0; foreach (byte s in Men.Values) n += s == side ? 1 : 0;
                        if (n >= MostMen) return "Your side has " + MostMen + " men already.";
                        if (Points[side] < ManCost[(byte)m]) return "A " + ManNames[(byte)m] + " costs " + ManCost[(byte)m] + " points.";
                        // The cost is taken only after Make returns a spawned man, so failing to
                        // place one costs nothing.
                        if (Make(m, side, chest) == null) return "No room for him.";
                        Points[side] -= ManCost[(byte)m];
                        _changed = true;
                        return null;
                    }
                case OpFollow:
                    {
                        // Silently ignores ids that are not a man of the asker's own side, and
                        // askers with no body.
                        if (!(NpcNet.CharacterOf(args.U32()) is NpcBrain man) || !Men.TryGetValue(man, out byte manSide) || manSide != side || who.Body == null) return null;
                        // Clicking a man who already follows the asker lets go of every man
                        // following him, not only that one.
                        if (Follows.TryGetValue(man, out PlayerSlot lord) && ReferenceEquals(lord, who))
                        {
                            List<NpcBrain> loose = new List<NpcBrain>(Follows.Keys);
                            foreach (NpcBrain l in loose) if (ReferenceEquals(Follows[l], who)) Follows.Remove(l);
                            _changed = true;
                            return "Your men go for the other chest.";
                        }

                        // Every living man of the side within FollowNear of the clicked man
                        // follows the asker, taking men away from other lords. The clicked man
                        // counts himself at distance 0.
                        int near = 0;
                        foreach (KeyValuePair<NpcBrain, byte> m in Men)
                        {
                            if (m.Value != side || m.Key == null || !m.Key.IsAlive || Vector2.Distance((Vector2)m.Key.transform.position, (Vector2)man.transform.position) > FollowNear) continue;
                            Follows[m.Key] = who; near++;
                        }

                        _changed = true;
                        return near == 1 ? "He follows you." : near + " men follow you.";
                    }
                case OpCannon:
                    {
                        PlayerMovement body = who.Body;
                        ChestBase chest = ChestBase.Of(side);
                        if (body == null || !body.IsAlive || chest == null || Vector2.Distance((Vector2)body.transform.position, chest.At) > 4f) return "The hand cannon is bought at your own chest.";
                        if (Points[side] < CannonCost) return "A hand cannon costs " + CannonCost + " points.";
                        // Reads the body's current loadout and requires an empty hand. The cannon
                        // goes into the first empty slot, becomes the drawn main weapon and is
                        // applied back to the body.
                        Alpha.LoadoutRecord l = Alpha.LoadoutKeeper.Capture(body, null);
                        if (l == null) return null;
                        if (l.Main != -1 || !string.IsNullOrEmpty(l.MainLoose)) return "Empty your hand first.";
                        int slot = Array.FindIndex(l.Slot, string.IsNullOrEmpty);
                        if (slot < 0) return "No room on you for it.";
                        l.Slot[slot] = CannonId; l.States[slot] = null; l.Main = (sbyte)slot; l.Sheathed = false;
                        Alpha.LoadoutKeeper.Gear(body, l);
                        NetId id = NetEntities.IdOf(body.gameObject);
                        // The body's net entity is marked touched, and a remote owner gets a
                        // loadout correction, so the new gear reaches his client too.
                        if (!id.IsNone) NetEntities.Touch(id);
                        if (!who.IsLocal) Net.Items.LoadoutNet.Correct(who, CharacterInventory.Of(body));
                        Points[side] -= CannonCost; _changed = true;
                        return "A hand cannon in your hand.";
                    }
                case OpHeal:
                    {
                        PlayerMovement body = who.Body;
                        ChestBase heal = ChestBase.Of(side);
                        if (body == null || !body.IsAlive || body.Health?.stats == null || heal == null || Vector2.Distance((Vector2)body.transform.position, heal.At) > 4f) return "You are healed at your own chest.";
                        // For example, after a heal at 100 s, asking again at 112 s gives 30 - 12
                        // = 18 and the reply "Again in 18 s."
                        if (HealedAt.TryGetValue(who.Account, out float then) && Time.time - then < HealEvery) return "Again in " + Mathf.CeilToInt(HealEvery - (Time.time - then)) + " s.";
                        HealedAt[who.Account] = Time.time;
                        MendNet.Whole(who);
                        return "You are whole again.";
                    }
                case OpTakeBanner:
                    {
                        if (ClassOf(who) == Class.Commander) return "The commander bears no banner.";
                        ChestBase chest = ChestBase.Of(side);
                        if (who.Body == null || !who.Body.IsAlive || chest == null || Vector2.Distance((Vector2)who.Body.transform.position, chest.At) > 4f) return "Banners are taken at your own chest.";
                        // A player may bear only one banner; the first free banner index goes to
                        // him.
                        for (int b = 0; b < Banners; b++) if (ReferenceEquals(Bearer[side, b], who)) return "You bear one already.";
                        for (int b = 0; b < Banners; b++)
                            if (Bearer[side, b] == null)
                            {
                                Bearer[side, b] = who;
                                // The id is set right away, so the change goes out before the next
                                // steering pass.
                                BearerId[side, b] = NpcNet.IdOfAny(who.Body);
                                _changed = true;
                                return "You bear banner " + (b + 1) + ": your side can come to you from the chest.";
                            }

                        return "Both banners are out.";
                    }
                case OpGoBanner:
                    {
                        // Banner numbers above the last index clamp to it.
                        int banner = Mathf.Min(args.U8(), Banners - 1);
                        ChestBase chest = ChestBase.Of(side);
                        PlayerMovement body = who.Body;
                        if (body == null || !body.IsAlive || chest == null || Vector2.Distance((Vector2)body.transform.position, chest.At) > 4f) return "You go to a banner from your own chest.";
                        PlayerSlot bearer = Bearer[side, banner];
                        if (bearer?.Body == null || !bearer.Body.IsAlive) return "Nobody bears banner " + (banner + 1) + ".";
                        if (ReferenceEquals(bearer, who)) return "You bear it.";
                        // The asker is teleported beside the bearer, on the side facing the own
                        // chest. When NearBearer finds no room, he stays.
                        if (!NearBearer((Vector2)bearer.Body.transform.position, chest.At, out Vector2 at)) return "No room by your bannerman.";
                        return AdminCommands.World?.Teleport(who, at) ?? "Not here.";
                    }
                case OpSteal:
                    // The steal order carries one byte: the side whose goods are taken.
                    return Steal(who, args.U8());
                case OpHorse:
                    return "No horses to be had.";
                case OpBell:
                    {
                        // Only a bell of the asker's own side, rung from within 3.5 units, and not
                        // rung in the last 20 seconds.
                        int bell = args.U8();
                        AlarmBell b = AlarmBell.At(bell);
                        if (b == null || b.side != side) return null;
                        if (who.Body == null || !who.Body.IsAlive || Vector2.Distance((Vector2)who.Body.transform.position, (Vector2)b.transform.position) > 3.5f) return "Go up to the bell.";
                        if (RangAt.TryGetValue(bell, out float at) && Time.time - at < 20f) return "It has only just been rung.";
                        RangAt[bell] = Time.time;
                        foreach (PlayerSlot to in Roster.All)
                        {
                            // The host's own player hears the bell directly; every other player
                            // gets the same three fields OnBell reads.
                            if (to.IsLocal) { Heard(bell, side, who.Name); continue; }
                            BitWriter w = BitWriter.Rent();
                            w.U8((byte)bell); w.U8((byte)side); w.Str8(who.Name ?? "", 32);
                            NetEvents.ToOwner(to, 118, w);
                            w.Return();
                        }

                        return null;
                    }
                case OpBanner:
                    {
                        // The arms are read before the class check, so the reader is consumed
                        // whichever way it ends.
                        Arms arms = Arms.Read(ref args);
                        if (ClassOf(who) != Class.Commander) return "Only the commander changes the banner.";
                        SideArms[side] = arms; _changed = true;
                        // Every player on the side is promoted again once the side's arms change.
                        foreach (PlayerSlot s in Roster.All) if (Skirmish.SideOf(s) == side) BrawlMode.Promote(s);
                        return "Your side bears new arms.";
                    }
                default:
                    return null;
            }
        }

        #endregion

        #region Spawning

        private static NpcBrain Make(Man m, int side, ChestBase own)
        {
            // A man's kit entry may list alternatives split by '|', and one is drawn at random.
            // The seed that outfits him is stored as the entry's Look.
            string[] ids = ManKits[(byte)m].Split('|');
            string kit = ids[Roll.Next(ids.Length)];
            int look = Roll.Next();
            Outfitter.Plan p = Outfitter.Pick(NpcKit.Find(kit), new System.Random(look), "");
            // Placement near a random spot of the own chest, within 4 units. It fails before
            // anything is spawned, and then the buy is refused.
            if (!NavGrid.Place(own.Spot(Roll), 4f, out Vector2 at)) return null;
            RosterEntry e = new RosterEntry
            {
                Id = _nextMan++,
                Name = char.ToUpperInvariant(ManNames[(byte)m][0]) + ManNames[(byte)m].Substring(1),
                Prefab = "body/NPC", Faction = "Soldier", Side = SideId(side), At = at,
                Facing = (float)Roll.NextDouble() * 360f, Kit = kit, Look = look, Wander = 0f
            };
            foreach (GameObject th in p.Clothes) e.Clothes.Add(Outfitter.IdOf(th));
            // A tabard is added to every man's clothes, on top of the rolled ones.
            e.Clothes.Add("thing/Tabard");
            e.Weapon = Outfitter.IdOf(p.Weapon);
            e.OffHand = Outfitter.IdOf(p.OffHand);
            foreach (GameObject c in p.Carried) e.Carried.Add(Outfitter.IdOf(c));
            NpcBrain npc = RosterSpawner.Spawn(e);
            if (npc == null) return null;
            npc.sideId = SideId(side);
            npc.courage = 1f;
            npc.fearless = true;
            npc.Reckless = false;
            // Skill is random between 0.55 and 0.85, and knights get 0.1 more, up to 0.95.
            // Marksmen notice marching targets from 24 units, everybody else from 16.
            npc.skill = UnityEngine.Random.Range(0.55f, 0.85f) + (m == Man.Knight ? 0.1f : 0f);
            npc.MarchNotice = m == Man.Marksman ? 24f : 16f;
            // The man is recorded and AllMen rebuilt at once, so he is a march target right away.
            Men[npc] = (byte)side;
            Listed();
            _changed = true;
            return npc;
        }

        #endregion

        #region Army on the wire

        /// <summary>
        /// Writes the army part of the state message; ReadArmy must read exactly these fields in
        /// this order. The receiver's class, his side's commander name, class counts and bearer
        /// names are tailored to that receiver. A receiver on no side gets an empty name, zero
        /// counts and empty bearers.
        /// </summary>
        private static void WriteArmy(BitWriter w, PlayerSlot to)
        {
            // Points are clamped into an unsigned 16-bit field, so a negative total arrives as 0.
            w.U16((ushort)Mathf.Clamp(Points[1], 0, 65535));
            w.U16((ushort)Mathf.Clamp(Points[2], 0, 65535));
            for (int s = 1; s < 3; s++)
            {
                w.Bool(SideArms[s] != null);
                SideArms[s]?.Write(w);
            }

            w.U8((byte)ClassOf(to));
            int side = Skirmish.SideOf(to);
            string commander = "";
            foreach (PlayerSlot p in Roster.All)
                if (side != 0 && Skirmish.SideOf(p) == side && ClassOf(p) == Class.Commander) commander = p.Name ?? "";
            w.Str8(commander, 32);
            for (int c = 0; c < ClassNames.Length; c++)
                w.U8((byte)Mathf.Min(side != 0 ? Holding(side, (Class)c, null) : 0, 255));
            for (int b = 0; b < Banners; b++)
                w.Str8(side == 0 ? "" : Bearer[side, b]?.Name ?? "", 32);
            w.U32(CommanderId[1]);
            w.U32(CommanderId[2]);
            for (int s = 1; s < 3; s++)
                for (int b = 0; b < Banners; b++)
                    w.U32(BearerId[s, b]);
            for (int s = 1; s < 3; s++)
                for (int c = 0; c < ClassLives.Length; c++)
                    w.U8((byte)Mathf.Clamp(Lives[s, c], 0, 255));
            // At most 64 men are sent. Each goes as his net id plus a byte of side or 128 for a
            // follower, which clients unpack in ManSides.
            int count = Mathf.Min(Men.Count, 64);
            w.U8((byte)count);
            int written = 0;
            foreach (KeyValuePair<NpcBrain, byte> m in Men)
            {
                // Stops after the announced count, so the reader's loop and the writer agree even
                // when Men holds more.
                if (written++ >= count) return;
                w.U32(m.Key != null ? NpcNet.IdOfAny(m.Key) : 0);
                w.U8((byte)(m.Value | (Follows.ContainsKey(m.Key) ? 128 : 0)));
            }
        }

        /// <summary>
        /// Overwrites every replicated army field. ManSides is rebuilt from scratch, so men no
        /// longer sent vanish from it.
        /// </summary>
        private static void ReadArmy(ref BitReader r)
        {
            Points[1] = r.U16();
            Points[2] = r.U16();
            for (int s = 1; s < 3; s++)
                SideArms[s] = r.Bool() ? Arms.Read(ref r) : null;
            MyClass = (Class)r.U8();
            Commander = r.Str8(32);
            for (int c = 0; c < ClassNames.Length; c++) ClassCount[c] = r.U8();
            for (int b = 0; b < Banners; b++) BearerName[b] = r.Str8(32);
            CommanderId[1] = r.U32();
            CommanderId[2] = r.U32();
            for (int s = 1; s < 3; s++)
                for (int b = 0; b < Banners; b++)
                    BearerId[s, b] = r.U32();
            for (int s = 1; s < 3; s++)
                for (int c = 0; c < ClassLives.Length; c++)
                    Lives[s, c] = r.U8();
            ManSides.Clear();
            int n = r.U8();
            for (int i = 0; i < n; i++)
            {
                uint id = r.U32();
                ManSides[id] = r.U8();
            }

            Sides();
        }

        /// <summary>The side's arms, or a plain field in the side's dye.</summary>
        public static Arms ArmsOf(int side)
        {
            // A side without chosen arms gets a plain field with all three tinctures in the side's
            // dye.
            if (SideArms[side] != null) return SideArms[side];
            Arms arms = new Arms { Field = Field.Plain };
            arms.Tinctures[0] = arms.Tinctures[1] = arms.Tinctures[2] = Skirmish.SideDyes[side];
            return arms;
        }

        /// <summary>Your side's bought men as dots on the map.</summary>
        public static void Friends(List<MapDot> into)
        {
            int mine = Skirmish.MySide;
            if (!Active || mine == 0) return;
            // The host reads its men directly. Clients look up ManSides, keep their own side's
            // entries and find each body by net id.
            if (Authority.Decides)
            {
                foreach (KeyValuePair<NpcBrain, byte> m in Men)
                    if (m.Value == mine && m.Key != null && m.Key.IsAlive)
                        into.Add(new MapDot { At = m.Key.transform.position, Ally = true });
                return;
            }

            foreach (KeyValuePair<uint, byte> m in ManSides)
            {
                Character c = (m.Value & 3) == mine ? NpcNet.CharacterOf(m.Key) : null;
                if (c != null && c.IsAlive) into.Add(new MapDot { At = c.transform.position, Ally = true });
            }
        }

        #endregion

        #region Quests

        private static Quest Quest(string title, string about, string objective)
        {
            // Builds a one-stage quest with one objective needing a count of 1. advanceWhenDone is
            // off, so the stage stays open.
            Quest q = ScriptableObject.CreateInstance<Story.Quest>();
            q.name = title;
            q.title = title;
            q.description = about;
            Story.Quest.Stage stage = new Story.Quest.Stage { id = "on", title = title, description = about, advanceWhenDone = false };
            stage.objectives.Add(new Story.Quest.Objective { id = "goods", text = objective, required = 1 });
            q.stages.Add(stage);
            return q;
        }

        private static QuestMarker Marker(Quest q, Transform under)
        {
            GameObject go = new GameObject("Quest " + q.title);
            go.transform.SetParent(under, false);
            // The object is kept inactive while the quest is assigned, so the marker's Awake and
            // OnEnable run only after it has its quest.
            go.SetActive(false);
            QuestMarker marker = go.AddComponent<QuestMarker>();
            marker.quest = q;
            go.SetActive(true);
            return marker;
        }

        private static void Quests(Transform under, Func<int, Vector2> goodsAt)
        {
            // Runs on each View update. Quests are built once and markers remade if they were
            // destroyed; a player with no side gets markers but no started quests.
            QuestLog.Local = true;
            if (_defend == null)
            {
                _defend = Quest("Defend your chest", "Keep the other side from carrying your chest's goods off.", "Keep your goods at home");
                _steal = Quest("Steal their chest", "Take the other side's goods from their chest and bring them to yours.", "Bring their goods to your chest");
            }

            if (_defendAt == null) _defendAt = Marker(_defend, under);
            if (_stealAt == null) _stealAt = Marker(_steal, under);
            int mine = Skirmish.MySide;
            if (mine == 0) return;
            if (!QuestLog.IsActive(_defend)) QuestLog.Start(_defend, 0);
            if (!QuestLog.IsActive(_steal)) QuestLog.Start(_steal, 0);
            // The defend marker follows the player's own goods and the steal marker the rival's,
            // wherever ChestAt puts them.
            _defendAt.transform.position = goodsAt(mine);
            _stealAt.transform.position = goodsAt(3 - mine);
            List<ObjectivePoint> all = ObjectivePoint.Sorted();
            for (int i = 0; i < all.Count; i++)
            {
                ObjectivePoint p = all[i];
                // One hold quest per field, appended as new fields appear in sorted order. The
                // list never shrinks, and its index matches the Holder index Seal reads.
                if (i >= _holds.Count)
                {
                    string name = string.IsNullOrEmpty(p.title) ? "the field" : p.title;
                    Quest q = Quest("Hold " + name, "Take " + name + " and hold it: it pays your side points while it is yours.", "Take and hold it");
                    _holds.Add(q);
                    _holdAt.Add(Marker(q, under));
                }

                if (!QuestLog.IsActive(_holds[i])) QuestLog.Start(_holds[i], 0);
                if (_holdAt[i] == null) _holdAt[i] = Marker(_holds[i], under);
                _holdAt[i].transform.position = p.transform.position;
            }
        }

        private static void QuestsOff()
        {
            // Resets the quests only if they were ever built, then turns off local quest logging.
            if (_defend != null)
            {
                QuestLog.Reset(_defend);
                QuestLog.Reset(_steal);
                foreach (Quest q in _holds) QuestLog.Reset(q);
            }

            QuestLog.Local = false;
        }

        #endregion

        #region Painting

        /// <summary>Side colours on the bought men and banners on the bearers' backs, once a second.</summary>
        private static void PaintMen()
        {
            // Runs once a second on unscaled time and never on a dedicated server. Clients refresh
            // boss health here, since their ArmyTick steering pass does not.
            if (Time.unscaledTime < _nextPaint || Authority.Dedicated) return;
            _nextPaint = Time.unscaledTime + 1f;
            if (!Authority.Decides) Bosses();
            if (Authority.Decides)
            {
                MyClass = ClassOf(Roster.Local);
                // The host dresses men from Men; clients dress the bodies they find by net id in
                // ManSides.
                foreach (KeyValuePair<NpcBrain, byte> me in Men) Dress(me.Key, me.Value);
            }
            else
            {
                foreach (KeyValuePair<uint, byte> m in ManSides) Dress(NpcNet.CharacterOf(m.Key), m.Value & 3);
            }

            // Every living bearer gets his side's arms on his back. Anybody who had a banner on
            // the last pass and is not borne now gets it taken off.
            HashSet<uint> borne = new HashSet<uint>();
            for (int s = 1; s < 3; s++)
                for (int w = 0; w < Banners; w++)
                {
                    uint id = BearerId[s, w];
                    Character b = id != 0 ? NpcNet.CharacterOf(id) : null;
                    if (b == null || !b.IsAlive) continue;
                    borne.Add(id);
                    BackBanner.Put(b.gameObject, 2, ArmsOf(s));
                }

            foreach (uint id in Bore)
            {
                if (borne.Contains(id)) continue;
                Character c = NpcNet.CharacterOf(id);
                if (c != null) BackBanner.Put(c.gameObject, 0, null);
            }

            Bore.Clear();
            Bore.UnionWith(borne);
        }

        private static void Dress(Character man, int side)
        {
            // Dresses the man in the side's heraldry and tags him with ChestMan once.
            if (man == null || !man.IsAlive || side == 0) return;
            Heraldry.Bear(man, ArmsOf(side));
            if (!man.TryGetComponent(out ChestMan _)) man.gameObject.AddComponent<ChestMan>();
        }

        #endregion

        #region The map fields

        /// <summary>
        /// At most 16 fields are tracked; sorted points past the 16th are neither contested nor
        /// shown.
        /// </summary>
        private const int MostFields = 16;
        private static int _fields;
        private static readonly List<Quest> _holds = new List<Quest>();
        private static readonly List<QuestMarker> _holdAt = new List<QuestMarker>();
        /// <summary>
        /// Holder is the side that owns a field (0 for none), Toward is the side the claim bar
        /// favours, Claim runs 0..1, and PaysAt is the time of the next payout.
        /// </summary>
        private static readonly byte[] Holder = new byte[MostFields], Toward = new byte[MostFields];
        private static readonly float[] Claim = new float[MostFields], PaysAt = new float[MostFields];
        private static readonly List<Vector2[]> Lines = new List<Vector2[]>();
        /// <summary>
        /// Starts at -10 so the first MapLines call rebuilds the rings.
        /// </summary>
        private static float _linesAt = -10f;

        private static void FieldsClear()
        {
            for (int i = 0; i < MostFields; i++) { Holder[i] = Toward[i] = 0; Claim[i] = PaysAt[i] = 0; }
        }

        // One tug-of-war per point (server truth; clients read it from the state message).
        private static void FieldsTick(bool fighting)
        {
            // The field count is refreshed even outside the fighting phase; claims change only
            // while fighting.
            List<ObjectivePoint> all = ObjectivePoint.Sorted();
            _fields = Mathf.Min(all.Count, MostFields);
            if (!fighting) return;
            for (int i = 0; i < _fields; i++)
            {
                ObjectivePoint p = all[i]; Vector2 at = p.transform.position;
                int n1 = 0, n2 = 0;
                foreach (PlayerSlot s in Roster.All)
                {
                    if (s.Body == null || !s.Body.IsAlive || Vector2.Distance((Vector2)s.Body.transform.position, at) > p.radius) continue;
                    Count(Skirmish.SideOf(s), ref n1, ref n2);
                }

                foreach (KeyValuePair<NpcBrain, byte> m in Men)
                {
                    if (m.Key == null || !m.Key.IsAlive || Vector2.Distance((Vector2)m.Key.transform.position, at) > p.radius) continue;
                    Count(m.Value, ref n1, ref n2);
                }

                // A side counts only when it is alone on the point. With both sides present, or
                // nobody, the claim stays where it is.
                int side = n1 > 0 && n2 == 0 ? 1 : n2 > 0 && n1 == 0 ? 2 : 0;
                // One full bar takes takeSeconds, never less than 0.5. Suppose takeSeconds is 10
                // on a neutral point. Red alone fills the bar toward red in 10 s and takes it.
                // Blue alone then drains it in 10 s, the point turns neutral, and the bar fills
                // toward blue for another 10 s, so a retake costs 20 s.
                float step = Time.deltaTime / Mathf.Max(0.5f, p.takeSeconds);
                if (side != 0 && Holder[i] != side)
                {
                    if (Toward[i] != side && Claim[i] > 0)
                    {
                        Claim[i] -= step;
                        // Draining to zero turns the bar toward the new side and frees the point.
                        if (Claim[i] <= 0) { Claim[i] = 0; Toward[i] = (byte)side; if (Holder[i] != 0) { Holder[i] = 0; _changed = true; } }
                    }
                    else
                    {
                        Toward[i] = (byte)side; Claim[i] += step;
                        // A full bar gives the point to the side, schedules its first payout
                        // everySeconds from now and tells everybody.
                        if (Claim[i] >= 1) { Claim[i] = 1; Holder[i] = (byte)side; PaysAt[i] = Time.time + p.everySeconds; _changed = true; ChatServer.Current?.TellAll("{0}", Skirmish.SideName(side) + " take " + p.title + "."); }
                    }
                }
                else if (side != 0 && Holder[i] == side) { Toward[i] = (byte)side; Claim[i] = Mathf.Min(1f, Claim[i] + step); }

                // Pays the holder the point's value; later payouts come at least one second apart.
                if (Holder[i] != 0 && Time.time >= PaysAt[i])
                {
                    PaysAt[i] = Time.time + Mathf.Max(1f, p.everySeconds);
                    Points[Holder[i]] += p.points; _changed = true;
                }
            }
        }

        /// <summary>
        /// Side 0 is ignored.
        /// </summary>
        private static void Count(int side, ref int n1, ref int n2) { if (side == 1) n1++; else if (side == 2) n2++; }

        private static void WriteFields(BitWriter w)
        {
            w.U8((byte)_fields);
            // The claim is sent as a byte of 0..255: 0.25 becomes 64, which reads back as about
            // 0.251.
            for (int i = 0; i < _fields; i++) { w.U8(Holder[i]); w.U8(Toward[i]); w.U8((byte)Mathf.RoundToInt(Mathf.Clamp01(Claim[i]) * 255f)); }
        }

        private static void ReadFields(ref BitReader r)
        {
            _fields = Mathf.Min(r.U8(), MostFields);
            for (int i = 0; i < _fields; i++) { Holder[i] = r.U8(); Toward[i] = r.U8(); Claim[i] = r.U8() / 255f; }
        }

        private static void ShowFields()
        {
            List<ObjectivePoint> all = ObjectivePoint.Sorted();
            for (int i = 0; i < all.Count && i < MostFields; i++)
            {
                ObjectivePoint p = all[i];
                // Points beyond the replicated count show as unheld.
                p.Show(i < _fields ? Holder[i] : 0);
            }
        }

        /// <summary>One ring per map point (rebuilt every two seconds), added after the edges.</summary>
        public static IReadOnlyList<Vector2[]> MapLines(IReadOnlyList<Vector2[]> edges)
        {
            // Each sorted point gets a circle of 29 vertices at its radius, the last equal to the
            // first so the ring closes. The rings are rebuilt at most every two unscaled seconds
            // and appended after the given edges.
            if (!Active || ObjectivePoint.All.Count == 0) return edges;
            if (Time.unscaledTime - _linesAt > 2f)
            {
                _linesAt = Time.unscaledTime; Lines.Clear();
                foreach (ObjectivePoint p in ObjectivePoint.Sorted())
                {
                    Vector2[] ring = new Vector2[29]; Vector2 c = p.transform.position;
                    for (int i = 0; i <= 28; i++) { float a = i / 28f * Mathf.PI * 2f; ring[i] = c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * p.radius; }
                    Lines.Add(ring);
                }
            }

            // With no edges the cached list is handed out as is.
            if (edges == null) return Lines;
            List<Vector2[]> all = new List<Vector2[]>(edges.Count + Lines.Count);
            all.AddRange(edges); all.AddRange(Lines);
            return all;
        }

        /// <summary>The player's point, for the tracker tile.</summary>
        public static string FieldHere()
        {
            // Reports the first field the local body stands in. It reads "Holding" only with a
            // full bar of the player's own side; otherwise "Taking" or "Losing" follows Toward,
            // with the bar as a percentage.
            Character body = Roster.Local?.Body;
            List<ObjectivePoint> all = ObjectivePoint.Sorted();
            if (body == null) return null;
            for (int i = 0; i < all.Count && i < _fields; i++)
            {
                ObjectivePoint p = all[i];
                if (Vector2.Distance((Vector2)body.transform.position, (Vector2)p.transform.position) > p.radius) continue;
                int mine = Skirmish.MySide;
                if (Holder[i] == mine && Claim[i] >= 1f) return Loc.F("Holding {0}", p.title);
                return Toward[i] == mine ? Loc.F("Taking {0} {1}%", p.title, Mathf.RoundToInt(Claim[i] * 100f))
                    : Loc.F("Losing {0} {1}%", p.title, Mathf.RoundToInt(Claim[i] * 100f));
            }

            return null;
        }

        public static string FieldsHeld()
        {
            // Counts fields held by each side and shows side 2's count to side-2 players;
            // everybody else, side 0 included, sees side 1's. Returns null when there are no
            // fields.
            if (_fields == 0) return null;
            int n = 0, rivals = 0;
            for (int i = 0; i < _fields; i++) { if (Holder[i] == 1) n++; else if (Holder[i] == 2) rivals++; }
            int mine = Skirmish.MySide;
            return Loc.F("Held {0}/{1}", mine == 2 ? rivals : n, _fields);
        }

        #endregion

        #region The sheet

        public static void OpenSheet(ChestBase chest)
        {
            if (chest == null) return;
            // The sheet stays open while the mode runs, the local body stays within SheetReach and
            // that chest's goods are at home.
            FactionScreen.OpenSheet(s => Sheet(s, chest), () => Active && Near(chest) && Goods[chest.side] == State.Home);
        }

        private static byte[] BannerPalette()
        {
            // Non-dev players get null; dev players get the faction tinctures plus the extra
            // purple entry.
            if (!Progression.IsDev(Roster.Local)) return null;
            byte[] tints = Rp.FactionLook.Tinctures;
            byte[] all = new byte[tints.Length + 1];
            Array.Copy(tints, all, tints.Length);
            all[tints.Length] = RoyalPurple;
            return all;
        }

        private static bool Near(ChestBase chest)
        {
            Character body = Roster.Local?.Body;
            return body != null && body.IsAlive && Vector2.Distance((Vector2)body.transform.position, chest.At) <= SheetReach;
        }

        private static void Sheet(FactionScreen.Sheet s, ChestBase chest)
        {
            // Builds from replicated values, so on a client the counts, lives and bearer names
            // come from the last state message. Greying a choice out only mirrors the host; Order
            // still decides.
            int side = chest.side;
            bool commander = MyClass == Class.Commander;
            s.Title = Loc.F("{0}'s chest", Skirmish.SideName(side));
            s.Sub = Loc.F("{0} points", Points[side]);
            s.Header("Your side");
            s.Line("Commander", string.IsNullOrEmpty(Commander) ? Loc.T("nobody") : Commander);
            string held = FieldsHeld();
            if (held != null) s.Line("Places", held);
            s.Header("Class");
            foreach (Class c in new[] { Class.Commander, Class.Guard, Class.Marksman, Class.Levy, Class.PolearmLevy, Class.Peasant })
            {
                int i = (byte)c;
                // The note shows "holding/cap" for capped classes and adds remaining lives for
                // limited ones. For example, a marksman row with 3 holders and 12 lives shows 3/5
                // followed by 12 lives.
                bool limited = ClassMost[i] < 100;
                bool bounded = ClassLives[i] >= 0;
                string note = (limited ? ClassCount[i] + "/" + ClassMost[i] : ClassCount[i].ToString())
                              + (bounded ? "  " + Loc.F("{0} lives", Lives[side, i]) : "");
                // A row greys out when it is not the player's class and the cap is reached, or
                // when it has no lives left and is not the commander's.
                bool full = c != MyClass && ((limited && ClassCount[i] >= ClassMost[i]) || (bounded && c != Class.Commander && Lives[side, i] <= 0));
                s.Choice(c == MyClass ? Loc.T(ClassNames[i]) + " *" : Loc.T(ClassNames[i]), () => AskClass(c), note, full);
            }

            s.Header("At the chest");
            s.Choice("Heal fully", AskHeal);
            // Taking a banner greys out once both banner names are filled in.
            s.Choice("Take a banner", AskTakeBanner, null, BearerName[0].Length > 0 && BearerName[1].Length > 0);
            for (int i = 0; i < Banners; i++)
            {
                int which = i;
                bool here = BearerName[i].Length > 0;
                s.Choice(Loc.F("Go to banner {0}", i + 1), () => AskGoBanner(which), here ? BearerName[i] : Loc.T("at home"), !here);
            }

            s.Choice("Buy a hand cannon", AskCannon, Loc.F("{0} pts", CannonCost), Points[side] < CannonCost);
            // Only the commander sees the buying and banner rows.
            if (!commander) return;
            s.Header("Commander");
            for (int i = 0; i < ManNames.Length; i++)
            {
                Man man = (Man)(byte)i;
                s.Choice(Loc.F("Buy a {0}", ManNames[i]), () => AskBuy(man), Loc.F("{0} pts", ManCost[i]), Points[side] < ManCost[i]);
            }

            s.Choice("Change the banner", () => FactionScreen.OpenArms(ArmsOf(side), AskBanner, BannerPalette()));
        }

        #endregion

        #region The chests

        /// <summary>
        /// The whole mode keys off the current arena rules; almost every public entry returns early
        /// when this is false.
        /// </summary>
        public static bool Active => ArenaRules.Current == ArenaRules.Chest;

        public enum State : byte { Home, Carried, Dropped }

        /// <summary>
        /// TakenAt starts each carry's grace period. _lastHeld is the last spot seen in a carrier's
        /// hands, used when his body is gone at the drop.
        /// </summary>
        private static readonly float[] TakenAt = new float[3];
        private static readonly Vector2[] _lastHeld = new Vector2[3];
        /// <summary>
        /// Goods and At are indexed by the side whose goods they are. At is the drop or last-known
        /// spot and is replicated with the state.
        /// </summary>
        public static readonly State[] Goods = new State[3];
        public static readonly Vector2[] At = new Vector2[3];
        /// <summary>
        /// CarrierId is replicated. Carrier, the host's slot, is set only where the host runs
        /// Steal; other instances find the carrier by id.
        /// </summary>
        private static readonly uint[] CarrierId = new uint[3];
        private static readonly PlayerSlot[] Carrier = new PlayerSlot[3];
        private static readonly float[] DroppedAt = new float[3];
        private static float _nextSend;
        /// <summary>
        /// Set by any change that should go out at once; Tick clears it when it sends.
        /// </summary>
        private static bool _changed;
        private static View _view;

        /// <summary>The stolen goods, the same load for both sides.</summary>
        public static Heavy ChestHeavy { get; private set; }

        /// <summary>
        /// The side that carried the rival's goods home to its own chest this round, 0 while none
        /// has. While it is nonzero, Judge stops and stealing is refused.
        /// </summary>
        public static int Taken { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void MakeHeavy()
        {
            // The shared load is created and registered only once per run.
            if (ChestHeavy != null) return;
            ChestHeavy = ScriptableObject.CreateInstance<Heavy>();
            ChestHeavy.name = "zz Stolen chest";
            ChestHeavy.takeText = "Carry";
            ChestHeavy.pace = 0.55f;
            ChestHeavy.held = 0.45f;
            Heavy.Register(ChestHeavy);
        }

        public static void Looks(Sprite picture)
        {
            // The first non-null picture sticks; later calls leave it.
            if (ChestHeavy != null && ChestHeavy.look == null && picture != null) ChestHeavy.look = picture;
        }

        /// <summary>Lift or drop the goods on the named player's body (on his own client).</summary>
        private static void Carry(PlayerSlot who, bool take)
        {
            // The load lives on the owner's client. A local owner is handled at once, and a remote
            // one gets a one-bool event.
            if (who == null) return;
            if (who.IsLocal) { Held(take); return; }
            BitWriter w = BitWriter.Rent();
            w.Bool(take);
            NetEvents.ToOwner(who, 119, w);
            w.Return();
        }

        /// <summary>
        /// The host ignores the carry event; only a receiving client applies it to its own body.
        /// </summary>
        private static void OnCarry(uint tick, ref BitReader r) { if (!Authority.Decides) Held(r.Bool()); }

        private static void Held(bool take)
        {
            Carrying c = Roster.Local?.Body != null ? Roster.Local.Body.Carrying : null;
            if (c == null) return;
            if (take) { c.Take(ChestHeavy); return; }
            // Dropping only spends the load if it is the chest goods, so another carried load
            // stays.
            if (ReferenceEquals(c.Load, ChestHeavy)) c.Spend();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at subsystem registration, so the chest and army statics start fresh each play
            // session.
            Clear();
        }

        public static void Clear()
        {
            // Sends both goods home, clears the winner and send timer, then resets the army.
            for (int s = 1; s < 3; s++) Home(s);
            Taken = 0; _nextSend = 0;
            ArmyClear();
        }

        public static void RegisterNet()
        {
            // These ids must match the senders: 117 from Send, 119 from Carry, 118 from the bell
            // order, and requests 116 from Ask.
            NetEvents.On(117, OnState, false);
            NetEvents.On(119, OnCarry, false);
            NetEvents.On(118, OnBell, false);
            Requests.Handle(116, OnOrder);
        }

        private static void Home(int s)
        {
            // When the host is resetting goods that someone is carrying, the carrier is told to
            // drop the load first.
            if (Goods[s] == State.Carried && Carrier[s] != null && Authority.Decides) Carry(Carrier[s], false);
            Goods[s] = State.Home; Carrier[s] = null; CarrierId[s] = 0;
            ChestBase c = ChestBase.Of(s);
            // Goods whose side has no chest sit at the origin until a chest exists.
            At[s] = c != null ? c.At : Vector2.zero; _changed = true;
        }

        /// <summary>Where a side's goods are now: on the carrier, at the chest or where they were dropped.</summary>
        public static Vector2 ChestAt(int s)
        {
            // Carried goods follow the carrier. When he cannot be found, and likewise for home
            // goods whose chest is missing, the stored At is used.
            if (s < 1 || s > 2) return Vector2.zero;
            if (Goods[s] == State.Carried)
            {
                Character c = Authority.Decides ? Carrier[s]?.Body : NpcNet.CharacterOf(CarrierId[s]);
                if (c != null) return (Vector2)c.transform.position;
            }

            if (Goods[s] == State.Home)
            {
                ChestBase here = ChestBase.Of(s);
                if (here != null) return here.At;
            }

            return At[s];
        }

        public static void Reset() => Clear();

        /// <summary>A side's spawn: the team spawn, else around its own chest.</summary>
        public static Vector2? Spot(int side, System.Random r)
        {
            // The team spawn wins; a spot around the own chest is the fallback, and null means
            // neither exists.
            Vector2? own = TeamSpawn.Spot(side, r);
            if (own != null) return own;
            ChestBase made = ChestBase.Of(side);
            return made != null ? (Vector2?)made.Spot(r) : null;
        }

        public static void Tick(bool fighting)
        {
            if (!Active) return;
            // Carried goods are judged only while fighting and before a winner is set.
            if (fighting && Taken == 0) for (int s = 1; s < 3; s++) Judge(s);
            ArmyTick(fighting);
            FieldsTick(fighting);
            float now = Time.unscaledTime;
            // Sends when something changed, or at least every SendEvery unscaled seconds.
            if (_changed || now >= _nextSend) { _changed = false; _nextSend = now + SendEvery; Send(); }
            // Ensure runs on every tick, so the View exists on non-dedicated instances while the
            // mode is active.
            Ensure();
        }

        /// <summary>Carried goods: dropped when the carrier falls or lets go, home or taken on arrival.</summary>
        private static void Judge(int s)
        {
            int rival = 3 - s;
            State g = Goods[s];

            if (g != State.Carried)
                return;

            PlayerSlot c = Carrier[s];
            // A carrier holds while his body lives, he is on a side and he either is inside the
            // grace window or visibly carries the load.
            bool holding = c?.Body != null && c.Body.IsAlive && Skirmish.SideOf(c) != 0
                           && (Time.time - TakenAt[s] < Grace
                               || (c.Body.Carrying != null && c.Body.Carrying.Load == ChestHeavy));
            if (!holding)
            {
                // Dropped goods land at the carrier's body if it still exists, else at the last
                // spot seen held.
                if (c?.Body != null) At[s] = (Vector2)c.Body.transform.position;
                else if (_lastHeld[s] != Vector2.zero) At[s] = _lastHeld[s];
                Goods[s] = State.Dropped; Carrier[s] = null; CarrierId[s] = 0; DroppedAt[s] = Time.time; _changed = true;
                return;
            }

            At[s] = (Vector2)c.Body.transform.position; _lastHeld[s] = At[s];
            // A side's own carrier returns its goods home by coming within Reach of his chest.
            if (Skirmish.SideOf(c) == s)
            {
                ChestBase home = ChestBase.Of(s);
                if (home != null && Vector2.Distance(At[s], home.At) <= Reach) Home(s);
                return;
            }

            ChestBase theirs = ChestBase.Of(rival);
            // A rival carrier scores only while his own side's goods are at home. For example, a
            // red player carrying blue goods (s = 2) wins for red (Taken = 1) within 2 units of
            // the red chest, provided red's goods are home.
            if (theirs != null && Goods[rival] == State.Home && Vector2.Distance(At[s], theirs.At) <= Reach)
            {
                Taken = rival;
                Carry(c, false);
                _changed = true;
            }
        }

        /// <returns>What to say to the asker (null for nothing).</returns>
        public static string Steal(PlayerSlot by, int s)
        {
            int mine = Skirmish.SideOf(by);
            // Returns "" silently for a dead or missing body, a bad side or an asker on no side. A
            // player may touch his own side's goods only when they lie dropped, to carry them
            // home.
            if (by?.Body == null || !by.Body.IsAlive || s < 1 || s > 2 || mine == 0 || (mine == s && Goods[s] != State.Dropped)) return "";
            if (Skirmish.Now != Skirmish.Phase.Fighting || Taken != 0) return "Wait for the round.";
            if (Goods[s] == State.Carried) return "Somebody has it already.";
            // The asker must be within 3 units of where the goods now are: at the chest, on the
            // ground or on a carrier.
            if (Vector2.Distance((Vector2)by.Body.transform.position, ChestAt(s)) > 3f) return "Go up to it.";
            // One load per player; somebody carrying either side's goods cannot take more.
            if (Carrier[3 - s] == by || Carrier[s] == by) return "You carry one already.";
            Goods[s] = State.Carried; Carrier[s] = by; CarrierId[s] = NpcNet.IdOfAny(by.Body);
            // The grace period starts now, and the carrier's client is told to lift the load.
            TakenAt[s] = Time.time; Carry(by, true); _changed = true;
            return null;
        }

        private static PlayerSlot Near(Vector2 at, int side)
        {
            foreach (PlayerSlot p in Roster.All)
                if (p.Body != null && p.Body.IsAlive && Skirmish.SideOf(p) == side && Vector2.Distance((Vector2)p.Body.transform.position, at) <= Reach) return p;
            return null;
        }

        #endregion

        #region Replication

        private static void Send()
        {
            // Each remote player gets his own message, because WriteArmy tailors part of it to
            // him. The layout is the winner byte, then per side the state byte, carrier id and
            // position, then the army and the fields.
            foreach (PlayerSlot to in Roster.All)
            {
                if (to.IsLocal) continue;
                BitWriter w = BitWriter.Rent();
                w.U8((byte)Taken);
                for (int s = 1; s < 3; s++)
                {
                    w.U8((byte)Goods[s]);
                    w.U32(CarrierId[s]);
                    w.F32(At[s].x);
                    w.F32(At[s].y);
                }

                WriteArmy(w, to);
                WriteFields(w);
                NetEvents.ToOwner(to, 117, w);
                w.Return();
            }
        }

        private static void OnState(uint tick, ref BitReader r)
        {
            // The host ignores incoming state; clients read the fields in Send's order, then make
            // sure the View exists.
            if (Authority.Decides) return;
            Taken = r.U8();
            for (int s = 1; s < 3; s++)
            {
                Goods[s] = (State)r.U8();
                CarrierId[s] = r.U32();
                At[s] = new Vector2(r.F32(), r.F32());
            }

            ReadArmy(ref r);
            ReadFields(ref r);
            Ensure();
        }

        #endregion

        #region What the boards show

        public static string Status()
        {
            int side = Skirmish.MySide;
            string s = Loc.F("Round {0}", Skirmish.Round);
            if (side == 0) return s;
            // A player on a side also sees his points and class, plus remaining lives for a
            // limited class, and the field count when there are fields.
            s += "  ·  " + Loc.F("{0} pts", Points[side]) + "  ·  " + Loc.T(ClassNames[(int)MyClass]);
            if (ClassLives[(int)MyClass] >= 0) s += " " + Loc.F("({0})", Lives[side, (int)MyClass]);
            string fields = FieldsHeld();
            return fields == null ? s : s + "  ·  " + fields;
        }

        public static string Alert()
        {
            int side = Skirmish.MySide;
            if (side == 0) return null;
            // The host compares roster slots; clients compare net ids. The nonzero check keeps an
            // empty carrier id from matching. Carrying the rival's goods is checked first, then
            // one's own, then the state of one's own goods and the rival's, and last the field
            // underfoot.
            if (Authority.Decides ? Carrier[3 - side] == Roster.Local : CarrierId[3 - side] != 0 && CarrierId[3 - side] == NpcNet.IdOfAny(Roster.Local?.Body)) return Loc.T("Carry it to your chest!");
            if (Authority.Decides ? Carrier[side] == Roster.Local : CarrierId[side] != 0 && CarrierId[side] == NpcNet.IdOfAny(Roster.Local?.Body)) return Loc.T("Carry it home!");
            if (Goods[side] == State.Carried) return Loc.T("Your chest is on the move!");
            if (Goods[side] == State.Dropped) return Loc.T("Your chest lies dropped");
            if (Goods[3 - side] == State.Carried) return Loc.T("Their chest is ours - cover the carrier");
            return FieldHere();
        }

        private static void Ensure()
        {
            // Only one view is made, never on a dedicated server, and only while the mode is
            // active.
            if (_view != null || Authority.Dedicated || !Active) return;
            GameObject go = new GameObject("Capture the chest");
            _view = go.AddComponent<View>();
        }

        /// <summary>The client's view: painting, bells, fields, quests and the dropped or carried goods.</summary>
        private sealed class View : MonoBehaviour
        {
            /// <summary>
            /// One goods sprite per side; index 0 stays empty.
            /// </summary>
            private readonly SpriteRenderer[] _goods = new SpriteRenderer[3];

            private void Update()
            {
                // When the mode ends, the view resets the quests and destroys itself, and Ensure
                // makes a fresh one if the mode returns.
                if (!Active)
                {
                    QuestsOff();
                    Destroy(gameObject);
                    return;
                }

                PaintMen();
                Toll();
                ShowFields();
                Quests(transform, ChestAt);
                for (int s = 1; s < 3; s++)
                {
                    // Each goods object is made once, with a trigger box of 0.9 by 0.7 and a
                    // ChestGoods tag naming its side.
                    if (_goods[s] == null)
                    {
                        GameObject go = new GameObject("Goods " + s);
                        go.transform.SetParent(transform, false);
                        _goods[s] = go.AddComponent<SpriteRenderer>();
                        _goods[s].spriteSortPoint = SpriteSortPoint.Pivot;
                        BoxCollider2D box = go.AddComponent<BoxCollider2D>();
                        box.isTrigger = true;
                        box.size = new Vector2(0.9f, 0.7f);
                        go.AddComponent<ChestGoods>().side = s;
                    }

                    SpriteRenderer r = _goods[s];
                    ChestBase chest = ChestBase.Of(s);
                    r.sprite = chest != null ? chest.Picture : null;
                    // The sprite shows, and its trigger works, only while the goods lie dropped.
                    // Home and carried goods are drawn elsewhere, or not at all.
                    r.enabled = Goods[s] == State.Dropped && r.sprite != null;
                    r.GetComponent<Collider2D>().enabled = Goods[s] == State.Dropped;
                    Vector2 at = At[s];
                    if (Goods[s] == State.Carried)
                    {
                        // Carried goods track the carrier's body, found by slot on the host and by
                        // net id on clients; otherwise they sit at the stored spot.
                        Character c = Authority.Decides ? Carrier[s]?.Body : NpcNet.CharacterOf(CarrierId[s]);
                        if (c != null) at = c.transform.position;
                    }

                    r.transform.position = at;
                    r.transform.localScale = Vector3.one;
                }
            }
        }

        #endregion
    }
}
