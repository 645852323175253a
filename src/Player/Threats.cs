/*
 * Spawns and removes roaming bandits, wild pig herds and faction garrisons around living players,
 * and only while this machine is the online authority serving NPCs. Update runs Tick, which every
 * second refreshes player positions and looks at bands, camps, garrisons and herds. Each look can
 * queue spawn closures on _toMake; Tick runs one of them per frame at most, then waits longer
 * after costly ones, while despawns drain through _toLet and _herdsToLet at a capped rate. Bands
 * appear out of sight between distance rings around a player and are released once everyone is far
 * away. Watches fill guard posts, a castle, its walls and held villages, and killed posts stay
 * down in game time through the saved "garrison" section.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using Core;
using Environment;
using Modes;
using Net.Npcs;
using Net.Persist;
using Net.Replication;
using Net.Wire;
using Saving;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace Player
{
    /// <summary>
    /// Created once by Boot on a host object that survives scene loads, with _runner as the single
    /// instance. Stop clears all of its spawned state whenever Wanted turns false.
    /// </summary>
    public sealed class Threats : MonoBehaviour
    {

        /// <summary>
        /// Active bands. A band holds both queued and living men, and LookAtBands removes it once
        /// it is wiped out or left far behind.
        /// </summary>
        private readonly List<Band> _bands = new();
        /// <summary>
        /// Per player, the Time.time before which TryBand ignores that player. It is set for 60 s
        /// after a failed chance roll and for PlayerRest or PlayerRestNight after a band is made
        /// for them; Rested prunes destroyed players.
        /// </summary>
        private readonly Dictionary<PlayerMovement, float> _rested = new();
        /// <summary>
        /// Scratch list so that dead keys are collected first and removed from _rested after the
        /// enumeration ends.
        /// </summary>
        private readonly List<PlayerMovement> _restGone = new();
        /// <summary>
        /// Time at which a camp's band was wiped out. LookAtCamps leaves that camp empty for
        /// CampEmptyFor seconds afterwards.
        /// </summary>
        private readonly Dictionary<Object, float> _campEmptied = new();
        /// <summary>
        /// Bandit camp generators, rebuilt every BandLookNight seconds by LookAtCamps.
        /// </summary>
        private readonly List<CampGenerator> _camps = new();

        /// <summary>
        /// The first band look comes 20 s after start; later looks are rescheduled in LookAtBands
        /// and MakePlanned.
        /// </summary>
        private float _nextBand = 20f;

    
        /// <summary>
        /// For each road, one point array per spline, sampled every RoadStep. ReadSomeRoads fills
        /// it two roads at a time, and WaysIn fills any road it needs at once.
        /// </summary>
        private readonly Dictionary<Road, Vector2[][]> _lanes = new();
        /// <summary>
        /// Cached centre and radius per village, rebuilt by ReadVillages only when the village
        /// count changes.
        /// </summary>
        private readonly Dictionary<VillageArea, (Vector2 at, float radius)> _villages = new();
        /// <summary>
        /// Candidate (lane, index) pairs reused by RoadPicks, RoadSite and FordSite; FordSite
        /// removes entries as it tries them.
        /// </summary>
        private readonly List<(Vector2[] points, int i)> _picks = new();

        private readonly List<Sounder> _sounders = new();
        /// <summary>
        /// Herd objects waiting to be destroyed, at most one per frame in LetHerdsGo.
        /// </summary>
        private readonly Queue<GameObject> _herdsToLet = new();
        private float _nextSounder = 30f;

        private readonly List<Watch> _watches = new();
        /// <summary>
        /// Starts at -1, so the first garrison look always differs from GuardPost.Version; any
        /// later change forces LookForWatches before its 10 s timer.
        /// </summary>
        private int _postsVersion = -1;

        /// <summary>
        /// Compared against Holdings.Version in the same way, so a change of village or castle
        /// owner is picked up at once.
        /// </summary>
        private int _holdingsVersion = -1;

        private readonly List<HeldVillage> _held = new();

        /// <summary>
        /// Each closure makes at most one NPC. It returns true when it tried to spawn, so Tick
        /// charges its time, and false when it skipped because its band or watch is gone or its
        /// spot became visible.
        /// </summary>
        private readonly Queue<Func<bool>> _toMake = new();
        /// <summary>
        /// Living NPCs to despawn, at most LetPerFrame per frame.
        /// </summary>
        private readonly Queue<NpcBrain> _toLet = new();
        /// <summary>
        /// Positions of living players, refreshed at each look. When the list is empty, Nearest
        /// returns infinity, so every spot counts as unseen and every watch as far.
        /// </summary>
        private readonly List<Vector2> _players = new();

        /// <summary>
        /// Living and queued bandits plus living garrison men, updated at each look and set to zero
        /// by Stop.
        /// </summary>
        public static int Count { get; private set; }

        /// <summary>
        /// Trait presets in constructor order: skill, courage, aggression, discipline, awareness,
        /// loyalty, chivalry, variety. Shaping copies them onto each brain it is born with.
        /// </summary>
        private static readonly Traits Rabble = new(0.30f, 0.45f, 0.65f, 0.15f, 0.55f, 0.35f, 0f, 0.50f);
        private static readonly Traits Bowman = new(0.40f, 0.40f, 0.40f, 0.20f, 0.70f, 0.40f, 0f, 0.40f);

        private static readonly Traits Brigand = new(0.40f, 0.50f, 0.70f, 0.20f, 0.55f, 0.35f, 0f, 0.40f);
        private static readonly Traits Veteran = new(0.78f, 0.75f, 0.60f, 0.60f, 0.65f, 0.50f, 0.05f, 0.20f);
        private static readonly Traits Hired = new(0.72f, 0.70f, 0.65f, 0.60f, 0.60f, 0.40f, 0.10f, 0.25f);

        private static readonly Traits Soldierly = new(0.62f, 0.65f, 0.50f, 0.70f, 0.65f, 0.75f, 0.25f, 0.30f);
        private static readonly Traits Guardsman = new(0.80f, 0.75f, 0.50f, 0.80f, 0.75f, 0.80f, 0.35f, 0.25f);
        private static readonly Traits Marksman = new(0.78f, 0.60f, 0.40f, 0.80f, 0.80f, 0.75f, 0.20f, 0.25f);
        private static readonly Traits Captain = new(0.88f, 0.85f, 0.55f, 0.85f, 0.70f, 0.90f, 0.50f, 0.20f);
        private static readonly Traits Knightly = new(0.96f, 0.90f, 0.60f, 0.85f, 0.75f, 0.90f, 0.80f, 0.20f);

        /// <summary>
        /// Seconds between TryBand attempts. LookAtBands divides this by the square root of the
        /// player count. BandLookNight also serves as a 15 unit distance margin and as the camp
        /// rescan interval.
        /// </summary>
        private const float BandLookDay = 25f;
        private const float BandLookNight = 15f;
        /// <summary>
        /// Chance that a player who passes the other checks gets a band, picked by the time of day
        /// in TryBand. BandChanceNight also splits the site draw in FindSite and caps forest depth
        /// in WoodSite.
        /// </summary>
        private const float BandChanceDay = 0.3f;
        private const float BandChanceDusk = 0.55f;
        private const float BandChanceNight = 0.7f;
        /// <summary>
        /// Road and wood sites are sought between BandNear and BandFar from the chosen player.
        /// </summary>
        private const float BandNear = 55f;

        private const float BandFar = 95f;

        /// <summary>
        /// No new non-camp band is planned within this distance of an existing band's home.
        /// </summary>
        private const float BandEach = 110f;

        /// <summary>
        /// A band is released when no player is within this distance of its home and all of its men
        /// are also far.
        /// </summary>
        private const float BandGone = 150f;
        private const float VillageMargin = 35f;

        private const float CastleMargin = 90f;

        /// <summary>
        /// Seconds a player is skipped after a band is made for them, by day and at night.
        /// </summary>
        private const float PlayerRest = 300f;
        private const float PlayerRestNight = 180f;

        /// <summary>
        /// A camp fills only when the nearest player is between CampNotWithin and CampWithin away,
        /// and gets at most CampMost men.
        /// </summary>
        private const float CampWithin = 90f;
        private const float CampNotWithin = 30f;
        private const float CampEmptyFor = 2400f;
        private const int CampMost = 6;

        /// <summary>
        /// Caps on veterans across all bands, and the per-band chances of a veteran or of a
        /// mercenary band.
        /// </summary>
        private const int MostVeterans = 2;
        private const float VeteranChance = 0.15f;
        private const float MercenaryChance = 0.07f;
        /// <summary>
        /// Spacing of sampled road points, and how far RoadSite probes to each side when comparing
        /// forest depth.
        /// </summary>
        private const float RoadStep = 6f;

        private enum Site { Road, Ford, Wood, Camp }

        /// <summary>
        /// Pending counts men queued but not yet made. Made is the Time.time of the latest man,
        /// which DrawUp waits on. Banded asks for a formation. Route, Leg and Way drive an ambush
        /// band back and forth along the road.
        /// </summary>
        private sealed class Band
        {
            public Site Site;
            public string Name;
            public Vector2 Home;
            public Vector2 Facing;
            public float Range;

            public int Pending;

            public float Made;

            public bool Banded;
            public NpcBand Formation;
            public readonly List<NpcBrain> Men = new();

            public List<Vector2> Route;

            public int Leg;

            /// <summary>
            /// Direction along Route, +1 or -1, flipped by KeepHome at either end.
            /// </summary>
            public int Way = 1;

            /// <summary>
            /// The camp generator for camp bands; a destroyed camp makes LookAtBands release the
            /// band.
            /// </summary>
            public Object Camp;
            public int Veterans;
            public bool Mercenaries;
        }

        /// <summary>
        /// A site chosen by TryBand that waits for nav data. MakePlanned retries it until Until
        /// passes or a player comes close.
        /// </summary>
        private sealed class Planned
        {
            public Site Site;
            public Vector2 At;
            public Vector2 Facing;
            public List<Vector2> Route;
            public bool Hired;
            public PlayerMovement For;
            public float Until;
        }

        private float _nextCampLook;

        private Planned _planned;
        /// <summary>
        /// Seconds between herd looks (divided by the square root of the player count), the ring in
        /// which a herd is placed, the spacing between herds, and the release distance.
        /// </summary>
        private const float SounderLookEvery = 40f;
        private const float SounderNear = 60f;

        private const float SounderFar = 110f;

        private const float SounderEach = 120f;

        private const float SounderGone = 170f;

        /// <summary>
        /// Minimum forest depth for a herd spot and its clearances from villages and the castle.
        /// </summary>
        private const float SounderDepth = 0.85f;

        private const float SounderVillageMargin = 40f;

        private const float SounderCastleMargin = 60f;

        /// <summary>
        /// A herd spot waiting for nav data, retried at each look until _sounderUntil.
        /// </summary>
        private Vector2? _sounderAt;

        private float _sounderUntil;

        /// <summary>
        /// Makes every herd's object name unique within a run.
        /// </summary>
        private static int _sounderSerial;

        /// <summary>
        /// Public switches and caps read by the spawn checks each look.
        /// </summary>
        public static bool On = true;

        public static int MostBandits = 30;

        public static int MostBands = 8;

        public static int MostSounders = 4;

        private sealed class Sounder
        {
            public Animals.SwineHerd Herd;
            public Vector2 Home;
        }

        /// <summary>
        /// Used both as the object name FindCastle searches for and as the Holdings key for the
        /// castle's owner.
        /// </summary>
        private const string CastleName = "SasovCastle";

        /// <summary>
        /// Box, Middle and Radius come from samples along the area spline. The gate fields are
        /// meaningful only when Gated is true. Keep and KeepOut are filled lazily by KeepFront.
        /// </summary>
        private sealed class Castle
        {
            public CastleArea Area;
            public Vector2 Middle;
            public float Radius;
            public Rect Box;

            public readonly List<CastleWall> Walls = new();

            public bool Gated;
            public Vector2 GateAt;
            public Vector2 Outward;
            public Vector2 Along;

            public Vector2? Keep;
            public Vector2 KeepOut;
        }

        private Castle _castle;

        /// <summary>
        /// A plain 20 used in several roles: seconds a plan or herd spot waits, the hour night
        /// shifts start, the fallback village radius, and the hall clearance when the hall is a
        /// door.
        /// </summary>
        private const float RefillUnseen = 20f;
        /// <summary>
        /// A post is retaken only while no player is within this distance of its spot; it also pads
        /// village post ranges.
        /// </summary>
        private const float PostUnseen = 25f;

        /// <summary>
        /// Game-minute values. Falls within FightWithin count as one fight, and FightFallen or more
        /// of them multiply downtime by FightWaits. One post returns every OneBackEvery minutes,
        /// and saved falls are dropped ForgetAfter minutes after they expire.
        /// </summary>
        private const double FightWithin = 120.0;
        private const double FightWaits = 3.0;
        private const int FightFallen = 3;
        private const double OneBackEvery = 120.0;
        private const double ForgetAfter = 4320.0;
        /// <summary>
        /// Measured from a watch's edge (nearest player distance minus Reach). It fills below 160
        /// and disbands above 220, and the gap keeps it from flickering.
        /// </summary>
        private const float GarrisonWithin = 160f;

        private const float GarrisonGone = 220f;

        /// <summary>
        /// Seconds between watch rescans. It also sets the half size of the nav area that camps and
        /// herds wait on.
        /// </summary>
        private const float WatchLookEvery = 10f;
        private float _nextWatchLook;
        private float _nextCastleLook;

        private const int MostWaysIn = 2;
        /// <summary>
        /// Identity object for the castle walls watch. Has and WallsKept use it to tell that watch
        /// apart from the castle watch, which is keyed by the Castle itself.
        /// </summary>
        private WallsOf _wallsOf;

        /// <summary>
        /// Minimum spacing between wall posts. It also sets garrison travelSpeed to 6/12 = 0.5.
        /// </summary>
        private const float WallApart = 6f;

        /// <summary>
        /// Range of wall posts, also used as the roam of new herds.
        /// </summary>
        private const float WallRange = 14f;

        private const int MostWallBows = 4;

        /// <summary>
        /// Of is the source (GuardPost, Castle, HeldVillage or WallsOf) that LookForWatches matches
        /// against. Lay builds Posts on the first fill, and the posts are kept through disbands so
        /// their keys and downtimes persist.
        /// </summary>
        private sealed class Watch
        {

            public object Of;
            public string Key;
            public string Faction;
            public Vector2 Middle;
            public float Reach;
            public Rect Ground;
            public Vector2 Hall;
            public bool HallIsDoor;
            public Func<List<Post>> Lay;
            public List<Post> Posts;

            public bool Filled;
            /// <summary>
            /// Time.time before which a failed Lay is not retried.
            /// </summary>
            public float NextLay;
            /// <summary>
            /// Game minute before which TakeBack returns no further post.
            /// </summary>
            public double NextBack;
        }

        /// <summary>
        /// From and To are hours and may wrap past midnight. Made records that a body was spawned
        /// since the post last rose. FellAt and DownUntil are game minutes, with -1 meaning not
        /// down.
        /// </summary>
        private sealed class Post
        {
            public Man Man;
            public float From;
            public float To;

            public ScheduleActivity Duty;
            public ScheduleActivity Rest;

            public Vector2 At;
            public Vector2 Facing;
            public Vector2 Home;
            public float Range;

            public bool Gate;

            public NpcBrain Body;
            public bool Made;
            public bool Pending;

            /// <summary>
            /// "watchKey#index", the key under which Fallen stores this post.
            /// </summary>
            public string Key;

            public double FellAt = -1;
            public double DownUntil = -1;
        }

        private sealed class HeldVillage
        {
            public VillageArea Area;
            public string Faction;
            public List<Vector2> Outline;
            public Vector2 Middle;
            public float Radius;
            public Rect Box;
        }

        private sealed class WallsOf
        {
            public Threats.Castle Castle;
        }

        /// <summary>
        /// Seconds between looks, the distance beyond every player at which spawning is allowed,
        /// the milliseconds of spawn work budgeted per frame, and the cap on despawns per frame.
        /// </summary>
        private const float LookEvery = 1f;
        private const float MadeBeyond = 48f;
        private const float MakeMsPerFrame = 3f;
        private const int LetPerFrame = 2;

        private static Threats _runner;
        /// <summary>
        /// NPC ids handed out by Make count up from here; ResetStatics restarts them.
        /// </summary>
        private const uint FirstId = 2_046_820_352;

        /// <summary>
        /// Whole seconds of the current UTC tick count, cast to uint and written in hex, so herd
        /// names differ between runs.
        /// </summary>
        private static readonly string RunStamp = ((uint)(System.DateTime.UtcNow.Ticks / 10_000_000)).ToString("x");

        private static uint _nextId = FirstId;

        private float _nextLook;

        /// <summary>
        /// Frame number before which Tick runs no further spawn closure.
        /// </summary>
        private int _nextMake;

        /// <summary>
        /// True while Wanted has held. Keeps checks it, and Tick calls Stop only on the change back
        /// to false.
        /// </summary>
        private bool _running;

        /// <summary>
        /// Runs once per look, after Players has refreshed _players.
        /// </summary>
        private void LookAtBands()
        {
            ReadSomeRoads();

            // Walks backwards so RemoveAt does not shift bands that have not been visited yet.
            for (int i = _bands.Count - 1; i >= 0; i--)
            {
                Band b = _bands[i];
                int alive = Alive(b);
                // A band with nothing queued and no living men is finished. A camp band stamps
                // _campEmptied so LookAtCamps leaves that camp empty for 2400 s.
                if (b.Pending == 0 && alive == 0)
                {
                    if (b.Camp != null) _campEmptied[b.Camp] = Time.time;
                    Forget(b);
                    _bands.RemoveAt(i);
                    continue;
                }

                // A band whose camp was destroyed, or one with nothing queued whose home and men
                // are all far from players, is released, and its living men are queued for
                // despawn.
                if (b.Site == Site.Camp && b.Camp == null || b.Pending == 0 && Nearest(b.Home) > BandGone && MenFar(b))
                {
                    Forget(b, letGo: true);
                    _bands.RemoveAt(i);
                    continue;
                }

                // A formation is drawn 1.5 s after the last man was made and only once the queue
                // is empty. For example, men made at 10.0 and 10.4 get a formation on the first
                // look after 11.9.
                if (b.Banded && b.Formation == null && b.Pending == 0 && Time.time > b.Made + 1.5f)
                    DrawUp(b);

                if (b.Formation != null) KeepHome(b);
            }

            Rested();

            if (Time.time >= _nextBand)
            {
                // For example, at night with 4 players the next look is 15 / 2 = 7.5 s away.
                // Mathf.Max(1, …) keeps the divisor at least 1 when there are no players.
                _nextBand = Time.time + (Night ? BandLookNight : BandLookDay) / Mathf.Max(1, Mathf.Sqrt(_players.Count));
                TryBand();
            }
        }

        /// <summary>
        /// Removes destroyed references as it counts. Dead men whose objects still exist stay in
        /// the list but are not counted.
        /// </summary>
        private static int Alive(Band b)
        {
            int n = 0;
            for (int i = b.Men.Count - 1; i >= 0; i--)
            {
                if (b.Men[i] == null)
                {
                    b.Men.RemoveAt(i);
                    continue;
                }

                if (b.Men[i].IsAlive) n++;
            }

            return n;
        }

        /// <summary>
        /// A man counts as near when a player is within SounderEach (120) of him. Dead men are
        /// ignored, so an empty or all-dead band is far.
        /// </summary>
        private bool MenFar(Band b)
        {
            foreach (NpcBrain brain in b.Men)
                if (Up(brain) && Nearest(brain.transform.position) <= SounderEach)
                    return false;

            return true;
        }

        /// <summary>
        /// Without letGo the NPCs stay in the world and only this band's references and formation
        /// are dropped.
        /// </summary>
        private void Forget(Band b, bool letGo = false)
        {
            b.Formation?.Disband();
            b.Formation = null;
            if (letGo)
            {
                foreach (NpcBrain brain in b.Men) LetGo(brain);
            }

            b.Men.Clear();
        }

        private void ForgetBands()
        {
            foreach (Band b in _bands) Forget(b, letGo: true);
            _bands.Clear();
            _planned = null;
            _rested.Clear();
            _campEmptied.Clear();
            _camps.Clear();
            _lanes.Clear();
            _villages.Clear();
        }

        /// <summary>
        /// Queued men count too, so the MostBandits cap also covers spawns that have not run yet.
        /// </summary>
        private int BanditCount()
        {
            int n = 0;
            foreach (Band b in _bands)
            {
                n += b.Pending;
                foreach (NpcBrain brain in b.Men)
                    if (Up(brain)) n++;
            }

            return n;
        }

        /// <summary>
        /// Counts the veteran flag of each band, whether or not its veteran is still alive.
        /// </summary>
        private int VeteransUp()
        {
            int n = 0;
            foreach (Band b in _bands) n += b.Veterans;
            return n;
        }

        private bool MercenariesUp()
        {
            foreach (Band b in _bands)
                if (b.Mercenaries)
                    return true;

            return false;
        }

        private void Rested()
        {
            _restGone.Clear();
            foreach (KeyValuePair<PlayerMovement, float> entry in _rested)
                if (entry.Key == null) _restGone.Add(entry.Key);

            foreach (PlayerMovement gone in _restGone) _rested.Remove(gone);
        }

        /// <summary>
        /// Takes only living men not already in another formation. With fewer than two, Banded is
        /// cleared so LookAtBands stops trying.
        /// </summary>
        private static void DrawUp(Band b)
        {
            List<NpcBrain> standing = new();
            foreach (NpcBrain brain in b.Men)
                if (Up(brain) && brain.Band == null)
                    standing.Add(brain);

            if (standing.Count < 2)
            {
                b.Banded = false;
                return;
            }

            b.Formation = new NpcBand(b.Name, NpcBand.Shape.Loose, standing, b.Facing);
        }

        /// <summary>
        /// Runs each look for bands with a formation. A formation left with no members is dropped.
        /// </summary>
        private static void KeepHome(Band b)
        {
            NpcBand band = b.Formation;
            if (band.Members.Count == 0)
            {
                b.Formation = null;
                return;
            }

            // While the formation is advancing, fighting or shooting, its goal is left alone.
            switch (band.Given)
            {
                case NpcBand.Order.Advance:
                case NpcBand.Order.Engage:
                case NpcBand.Order.Shoot:
                    return;
            }

            // An ambush band patrols its route. The goal moves to the next leg when the anchor
            // comes within 2 of the current one.
            if (b.Route != null && b.Route.Count > 1)
            {

                if (band.Goal == null || Vector2.Distance(band.Anchor, b.Route[b.Leg]) < 2f)
                {
                    if (band.Goal != null)
                    {
                        // At an end the direction reverses. For example, with 4 points, Leg 3 and
                        // Way 1, the next leg 4 is out of range, so Way becomes -1 and Leg becomes
                        // 2.
                        if (b.Leg + b.Way < 0 || b.Leg + b.Way >= b.Route.Count) b.Way = -b.Way;
                        b.Leg += b.Way;
                    }

                    band.Goal = b.Route[b.Leg];
                }

                return;
            }

            // A band without a route is sent home once it strays beyond half its Range, and its
            // goal is cleared within 1.5 of home so it stands free there.
            float away = Vector2.Distance(band.Anchor, b.Home);

            if (band.Goal == null && away > b.Range * 0.5f)
            {
                band.Goal = b.Home;
                return;
            }

            if (band.Goal != null && away < 1.5f) band.Goal = null;
        }

        /// <summary>
        /// At most one band is planned per call. A stored plan takes priority over picking a new
        /// player.
        /// </summary>
        private void TryBand()
        {
            if (_bands.Count >= MostBands || BanditCount() >= MostBandits || PlayerBodies.All.Count == 0)
            {
                _planned = null;
                return;
            }

            if (_planned != null)
            {
                MakePlanned();
                return;
            }

            IReadOnlyList<PlayerMovement> everyone = PlayerBodies.All;
            PlayerMovement who = everyone[Random.Range(0, everyone.Count)];

            // Chooses one random player per call. A dead, destroyed or resting player ends the
            // attempt without a roll.
            if (who == null || !who.IsAlive || (_rested.TryGetValue(who, out float restEnds) && Time.time < restEnds))
                return;

            Vector2 p = who.transform.position;

            // No band near a village (15), within 54 of the castle edge (0.6 × 90), or within 110
            // of another road or wood band.
            if (NearVillage(p, BandLookNight) || NearCastle(p, CastleMargin * 0.6f) ||
                BandWithin(p, BandEach))
                return;

            // Night wins over dusk. A failed roll rests the player for 60 s.
            float chance = Night ? BandChanceNight : Dusk ? BandChanceDusk : BandChanceDay;
            if (Random.value > chance)
            {
                _rested[who] = Time.time + 60f;
                return;
            }

            // A mercenary band is possible only while no other band is mercenary.
            bool hired = !MercenariesUp() && Random.value < MercenaryChance;

            if (!FindSite(p, hired, out Site site, out Vector2 at, out Vector2 facing, out List<Vector2> route))
                return;

            // The site is stored before the first try, so a site whose nav is not yet known is
            // retried on later looks until Until.
            _planned = new Planned
            {
                Site = site,
                At = at,
                Facing = facing,
                Route = route,
                Hired = hired,
                For = who,
                Until = Time.time + RefillUnseen,
            };

            MakePlanned();
        }

        /// <summary>
        /// The plan is dropped after 20 s or as soon as a player comes within 48 of the site.
        /// </summary>
        private void MakePlanned()
        {
            Planned planned = _planned;
            if (Time.time > planned.Until || !Unseen(planned.At))
            {
                _planned = null;
                return;
            }

            // Waits until the nav grid covers 24 × 24 around the site and 12 × 12 around the
            // route's last point. Ready also asks for that area, and the next look is pulled in to
            // 2 s.
            if (!Ready(planned.At, 12f) || planned.Route != null && !Ready(planned.Route[planned.Route.Count - 1], 6f))
            {

                _nextBand = Time.time + 2f;
                return;
            }

            // The plan is cleared before placing, so a failed NavGrid.Place simply drops it.
            _planned = null;

            if (!NavGrid.Place(planned.At, 4f, out Vector2 at)) return;

            if (planned.Hired)
                Mercenaries(planned.Site, at, planned.Facing);
            else
                Highwaymen(planned.Site, at, planned.Facing, planned.Route);

            // The player rests only once a band was actually created, for 180 s at night and 300 s
            // otherwise.
            if (planned.For != null)
                _rested[planned.For] = Time.time + (Night ? PlayerRestNight : PlayerRest);
        }

        /// <summary>
        /// Camp bands are ignored, so camps do not block road and wood bands.
        /// </summary>
        private bool BandWithin(Vector2 at, float within)
        {
            foreach (Band b in _bands)
                if (b.Site != Site.Camp && Vector2.Distance(b.Home, at) < within) return true;

            return false;
        }

        /// <summary>
        /// Random.Range with ints excludes its top, so night gives 3 to 5 men, dusk 2 to 4 and day
        /// 2 or 3.
        /// </summary>
        private void Highwaymen(Site site, Vector2 at, Vector2 facing, List<Vector2> route)
        {
            int count = Night ? Random.Range(3, 6) : Dusk ? Random.Range(2, 5) : Random.Range(2, 4);

            // A veteran takes the first slot and a bowman the last, only in bands of three or
            // more.
            bool veteran = VeteransUp() < MostVeterans && Random.value < VeteranChance;
            bool bowman = count >= 3 && Random.value < 0.6f;

            // An ambush band's home is its route midpoint. Range is min(55, half the route length
            // + 15); a 72 long route gives 51. Men still spawn at the route's start.
            Vector2 middle = route != null ? route[route.Count / 2] : at;

            Band band = new()
            {
                Site = site,
                Name = "Highwaymen",
                Home = middle,
                Facing = facing,
                Range = route != null ? Mathf.Min(BandNear, Length(route) * 0.5f + BandLookNight) : 28f,
                Banded = true,
                Route = route,
                Veterans = veteran ? 1 : 0,
            };

            for (int i = 0; i < count; i++)
            {
                Man man =
                    veteran && i == 0
                        ? new Man { Name = "Veteran", Kit = "veteran", Side = Core.Enums.Faction.Bandit, Traits = Veteran }
                        : bowman && i == count - 1
                            ? new Man
                            {
                                Name = "Highwayman", Kit = "highwayman_bow", Side = Core.Enums.Faction.Bandit, Traits = Bowman
                            }
                            : new Man
                            {
                                Name = "Highwayman", Kit = "highwayman", Side = Core.Enums.Faction.Bandit, Traits = Rabble
                            };

                Enqueue(band, man, Spread(route != null ? route[0] : at, facing, i, count), facing);
            }

            _bands.Add(band);
        }

        /// <summary>
        /// Two or three hired men. A crossbow is possible only as the third man.
        /// </summary>
        private void Mercenaries(Site site, Vector2 at, Vector2 facing)
        {
            int count = Random.Range(2, 4);

            Band band = new()
            {
                Site = site,
                Name = "Mercenaries",
                Home = at,
                Facing = facing,
                Range = 32f,
                Banded = true,
                Mercenaries = true,
            };

            for (int i = 0; i < count; i++)
            {
                bool crossbow = i == count - 1 && count == 3 && Random.value < 0.5f;
                Man man = new()
                {
                    Name = "Mercenary",
                    Kit = crossbow ? "crossbowman" : "mercenary",
                    Side = Core.Enums.Faction.Bandit,
                    Traits = Hired,
                };

                Enqueue(band, man, Spread(at, facing, i, count), facing);
            }

            _bands.Add(band);
        }

        /// <summary>
        /// Lines men up abreast across the facing, 1.8 apart and centred, each pushed back by 0 to
        /// 1.2. With n = 3, the offsets are -1.8, 0 and 1.8.
        /// </summary>
        private static Vector2 Spread(Vector2 at, Vector2 facing, int i, int n)
        {
            Vector2 abreast = Turned(facing, 90f);

            return at + abreast * ((i - (n - 1) * 0.5f) * 1.8f) - facing * Random.Range(0f, 1.2f);
        }

        /// <summary>
        /// Pending rises now and falls when the closure runs, whatever its result. A man whose band
        /// is gone or whose spot is seen by then is not made, so the band may end up smaller.
        /// </summary>
        private void Enqueue(Band b, Man man, Vector2 want, Vector2 facing)
        {
            b.Pending++;
            _toMake.Enqueue(() =>
            {
                b.Pending--;

                if (!_bands.Contains(b) || !Unseen(want)) return false;

                NpcBrain brain = Make(man, Placed(want, 3f), facing, b.Home, b.Range);
                if (brain == null) return true;

                // Formation bands lose their daily schedule so the formation alone moves them.
                if (b.Banded && brain.TryGetComponent(out NpcSchedule day)) day.blocks.Clear();
                brain.wanderRadius = 2f;

                b.Men.Add(brain);
                b.Made = Time.time;
                return true;
            });
        }

        /// <summary>
        /// Sum of segment lengths; 0 for fewer than two points.
        /// </summary>
        private static float Length(List<Vector2> route)
        {
            float m = 0;
            for (int i = 1; i < route.Count; i++) m += Vector2.Distance(route[i - 1], route[i]);
            return m;
        }

        private bool FindSite(Vector2 here, bool hired, out Site site, out Vector2 at, out Vector2 facing,
            out List<Vector2> route)
        {

            // The first draw gives Road below 0.5, then Ford below 0.7 unless hired, else Wood.
            float draw = Random.value;
            site = draw < 0.5f ? Site.Road : draw < BandChanceNight && !hired ? Site.Ford : Site.Wood;
            route = null;

            for (int tries = 0; tries < 3; tries++)
            {
                // The order tried: Road gives Road, Wood, Ford; Ford gives Ford, Road, Wood; Wood
                // gives Wood, Road, Ford. Hired bands skip Ford.
                Site want = tries switch
                {
                    0 => site,
                    1 => site == Site.Road ? Site.Wood : Site.Road,
                    _ => site != Site.Ford ? Site.Ford : Site.Wood,
                };
                if (hired && want == Site.Ford) continue;

                // A non-hired road band becomes an ambush patrol 40% of the time.
                bool ok = want switch
                {
                    Site.Road => RoadSite(here, ambush: !hired && Random.value < 0.4f, out at, out facing, out route),
                    Site.Ford => FordSite(here, out at, out facing),
                    _ => WoodSite(here, out at, out facing),
                };

                // A site that is found but outside the mode's world moves on to the next kind.
                if (ok && Modes.GameModes.Current.InWorld(at))
                {
                    site = want;
                    return true;
                }
            }

            site = Site.Road;
            at = facing = Vector2.zero;
            return false;
        }

        /// <summary>
        /// Endpoints are skipped so RoadSite can take both neighbours of a pick. Each pick lies 55
        /// to 95 from here, unseen and clear of villages and the castle.
        /// </summary>
        private void RoadPicks(Vector2 here)
        {
            _picks.Clear();

            foreach (Vector2[][] lanesOf in _lanes.Values)
            {
                foreach (Vector2[] points in lanesOf)
                {
                    for (int i = 1; i < points.Length - 1; i++)
                    {
                        float d = Vector2.Distance(here, points[i]);
                        if (d >= BandNear && d <= BandFar && Unseen(points[i]) && Clear(points[i]))
                            _picks.Add((points, i));
                    }
                }
            }
        }

        /// <summary>
        /// Picks one road point at random and works out the road direction from its two neighbours.
        /// </summary>
        private bool RoadSite(Vector2 here, bool ambush, out Vector2 at, out Vector2 facing, out List<Vector2> route)
        {
            facing = at = Vector2.zero;
            route = null;

            RoadPicks(here);
            if (_picks.Count == 0) return false;

            (Vector2[] points, int i) = _picks[Random.Range(0, _picks.Count)];

            Vector2 along = points[i + 1] - points[i - 1];
            Vector2 dir = along.normalized;
            Vector2 side = new(-dir.y, dir.x);

            // Turns side toward the deeper forest of the two points 6 either side of the road, so
            // ambushers wait in the trees and face the road.
            if (ForestArea.Depth(points[i] - side * RoadStep, out _) >
                ForestArea.Depth(points[i] + side * RoadStep, out _))
                side = -side;

            // The ambush route takes every second lane point in one random direction, up to 7
            // points, and stops at the first point near a village or castle.
            if (ambush)
            {
                int way = Random.value < 0.5f ? 1 : -1;
                route = new List<Vector2>();
                for (int k = i, step = 0; k >= 0 && k < points.Length && step < 7; step++)
                {
                    if (!Clear(points[k])) break;
                    route.Add(Placed(points[k], 2f));
                    k += way * 2;
                }

                // A route needs at least three points. Otherwise the band falls back to a still
                // spot beside the road.
                if (route.Count >= 3)
                {
                    at = route[0];
                    along = route[1] - route[0];
                    facing = along.normalized;
                    return true;
                }

                route = null;
            }

            // The still spot lies 4 to 6 off the road on the forest side.
            at = Placed(points[i] + side * Random.Range(4f, 6f), 3f);
            facing = -side;
            return true;
        }

        private bool FordSite(Vector2 here, out Vector2 at, out Vector2 facing)
        {
            facing = at = Vector2.zero;

            RoadPicks(here);
            // Tries up to 40 picks, removing each one tried, and wants one standing in water at
            // least 0.05 deep.
            for (int tries = 0; tries < 40 && _picks.Count > 0; tries++)
            {
                int n = Random.Range(0, _picks.Count);
                (Vector2[] points, int i) = _picks[n];
                _picks.RemoveAt(n);

                if (Environment.WaterArea.DepthAt(points[i]) < 0.05f) continue;

                for (int way = -1; way <= 1; way += 2)
                {
                    // From a ford point, walks up to 7 points each way and needs two dry points in
                    // a row. Any wet point resets the count.
                    for (int step = i + way, dry = 0;
                         step >= 0 && step < points.Length && Mathf.Abs(step - i) < 8;
                         step += way)
                    {
                        if (Environment.WaterArea.DepthAt(points[step]) > 0.01f)
                        {
                            dry = 0;
                            continue;
                        }

                        if (++dry < 2) continue;

                        Vector2 along = points[step] - points[i];
                        Vector2 dir = along.normalized;
                        Vector2 side = new Vector2(-dir.y, dir.x) * (Random.value < 0.5f ? 1f : -1f);
                        // Stands 3 to a random side of the second dry point. If that spot is wet
                        // or seen, the search in that direction ends.
                        at = Placed(points[step] + side * 3f, 3f);

                        if (Environment.WaterArea.DepthAt(at) > 0.01f || !Unseen(at)) break;

                        Vector2 toward = points[i] - at;
                        // Faces back toward the ford point.
                        facing = toward.normalized;
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Makes up to 28 random tries in the 55 to 95 ring around here.
        /// </summary>
        private bool WoodSite(Vector2 here, out Vector2 at, out Vector2 facing)
        {
            at = facing = Vector2.zero;
            if (ForestArea.All.Count == 0) return false;

            for (int tries = 0; tries < 28; tries++)
            {
                float bearing = Random.value * Mathf.PI * 2f;
                float distance = Random.Range(BandNear, BandFar);
                Vector2 spot = here + new Vector2(Mathf.Cos(bearing), Mathf.Sin(bearing)) * distance;

                float depth = ForestArea.Depth(spot, out _);
                // Keeps spots whose forest depth is between 0.36 and 0.7.
                if (depth < 0.36f || depth > BandChanceNight) continue;
                if (!Unseen(spot) || !Clear(spot)) continue;
                // Ground whose nav is still unknown is accepted, and only known unwalkable ground
                // is rejected.
                if (NavGrid.Known(new Rect(spot - Vector2.one, Vector2.one * 2f)) &&
                    !NavGrid.Walkable(spot))
                    continue;

                // Faces toward the shallowest of eight directions 6 away, which is usually the
                // forest's edge.
                float best = float.MaxValue;
                for (int k = 0; k < 8; k++)
                {
                    Vector2 dir = new(Mathf.Cos(k * Mathf.PI / 4f), Mathf.Sin(k * Mathf.PI / 4f));
                    float d = ForestArea.Depth(spot + dir * 6f, out _);
                    if (d < best)
                    {
                        best = d;
                        facing = dir;
                    }
                }

                at = spot;
                return true;
            }

            return false;
        }

        private bool Clear(Vector2 at)
        {
            return !NearVillage(at, VillageMargin) && !NearCastle(at, CastleMargin);
        }

        /// <summary>
        /// Compares squared distances against radius plus margin, so no square root is taken.
        /// </summary>
        private bool NearVillage(Vector2 at, float margin)
        {
            ReadVillages();

            foreach ((Vector2 villageAt, float radius) in _villages.Values)
                if ((at - villageAt).sqrMagnitude < (radius + margin) * (radius + margin)) return true;

            return false;
        }

        private void ReadVillages()
        {
            // Adds only areas not yet cached, and only when the count of areas differs from the
            // cache.
            if (_villages.Count == VillageArea.All.Count) return;

            foreach (VillageArea area in VillageArea.All)
            {
                if (area == null || _villages.ContainsKey(area)) continue;

                List<Vector2> outline = area.Outline(4);
                Vector2 middle = area.transform.position;
                // Villages with fewer than three outline points use their transform position and a
                // radius of 20. The rest use the outline's mean and its farthest point.
                float radius = RefillUnseen;

                if (outline.Count >= 3)
                {
                    middle = Mean(outline);
                    radius = 0f;
                    foreach (Vector2 p in outline) radius = Mathf.Max(radius, Vector2.Distance(p, middle));
                }

                _villages[area] = (middle, radius);
            }
        }

        /// <summary>
        /// Reads at most two uncached roads per call, spreading the spline sampling over several
        /// looks.
        /// </summary>
        private void ReadSomeRoads()
        {
            if (_lanes.Count >= Road.All.Count) return;

            int read = 0;
            foreach (Road road in Road.All)
            {
                if (road == null || _lanes.ContainsKey(road)) continue;
                _lanes[road] = Lanes(road);
                if (++read >= 2) return;
            }
        }

        private static Vector2[][] Lanes(Road road)
        {
            if (!road.TryGetComponent(out UnityEngine.Splines.SplineContainer container))
                return Array.Empty<Vector2[]>();

            List<Vector2[]> lanes = new();

            for (int spline = 0; spline < container.Splines.Count; spline++)
            {
                float length = container.CalculateLength(spline);
                // Splines shorter than 24 are skipped. For the rest, count = ceil(length / 6) + 1
                // points at equal steps of t, so a length of 30 gives 6 points.
                if (length < RoadStep * 4f) continue;

                int count = Mathf.CeilToInt(length / RoadStep) + 1;
                Vector2[] points = new Vector2[count];
                for (int k = 0; k < count; k++)
                {
                    Unity.Mathematics.float3 p = container.EvaluatePosition(spline, k / (float)(count - 1));
                    points[k] = new Vector2(p.x, p.y);
                }

                lanes.Add(points);
            }

            return lanes.ToArray();
        }

        /// <summary>
        /// Populates a bandit camp when a player is at mid range; the camp band's own checks in
        /// LookAtBands release it.
        /// </summary>
        private void LookAtCamps()
        {
            if (Time.time >= _nextCampLook)
            {
                _nextCampLook = Time.time + BandLookNight;

                _camps.Clear();
                foreach (PlaceGenerator place in PlaceGenerator.All)
                    if (place is CampGenerator gen && gen != null && gen.camp != null &&
                        gen.camp.kind == CampKind.Bandits)
                        _camps.Add(gen);
            }

            foreach (CampGenerator camp in _camps)
            {
                // Caps are checked per camp, so one call can fill several camps until a cap is
                // reached.
                if (camp == null || BanditCount() >= MostBandits || _bands.Count >= MostBands) continue;

                if (Peopled(camp)) continue;
                if (_campEmptied.TryGetValue(camp, out float when) && Time.time < when + CampEmptyFor)
                    continue;

                Vector2 at = camp.transform.position;
                float distance = Nearest(at);
                // Distance must be strictly between 30 and 90, and nav must be known over the 20 ×
                // 20 around the camp.
                if (distance >= CampWithin || distance <= CampNotWithin || !Ready(at, WatchLookEvery))
                    continue;

                Campers(camp);
            }
        }

        private bool Peopled(CampGenerator camp)
        {
            foreach (Band b in _bands)
                if (b.Camp == camp)
                    return true;

            return false;
        }

        /// <summary>
        /// Men count is the camp's people clamped to 2..6.
        /// </summary>
        private void Campers(CampGenerator camp)
        {
            Vector2 middle = camp.transform.position;
            int count = Mathf.Clamp(camp.camp.people, 2, CampMost);

            // The low bit of the site key's hash picks poachers or brigands, so a given camp
            // always gets the same kind.
            bool poachers = (Hash(camp.siteKey) & 1) == 0;

            List<Spot> beds = new(camp.GetComponentsInChildren<Spot>(true));

            Band band = new()
            {
                Site = Site.Camp,
                Name = "Camp",
                Home = middle,
                Facing = Vector2.down,
                Range = VillageMargin,
                Camp = camp,
            };

            for (int i = 0; i < count; i++)
            {
                // The first man is a watcher standing 7 out. The others take free beds from the
                // end of the list, or else stand 3 out.
                bool watcher = i == 0;
                Spot spot = !watcher && beds.Count > 0 ? beds[beds.Count - 1] : null;

                if (spot != null) beds.RemoveAt(beds.Count - 1);

                // Without beds, each man is turned by a further fixed angle around the centre so
                // their spots do not coincide.
                float angle = i * 2.39996f;
                Vector2 want =
                    spot != null
                        ? spot.Approach
                        : middle + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (watcher ? 7f : 3f);

                Man man = poachers
                    ? new Man
                    {
                        Name = "Poacher", Kit = "hunter", Side = Core.Enums.Faction.Bandit, Traits = Bowman
                    }
                    : new Man
                    {
                        Name = "Brigand", Kit = watcher ? "brigand" : "highwayman", Side = Core.Enums.Faction.Bandit,
                        Traits = watcher ? Brigand : Rabble
                    };

                band.Pending++;
                _toMake.Enqueue(() =>
                {
                    band.Pending--;
                    // Camp spawns do not check Unseen, because camps are filled only while the
                    // nearest player is 30 to 90 away.
                    if (!_bands.Contains(band) || camp == null) return false;

                    Vector2 at = Placed(want, 3f);
                    NpcBrain brain = Make(man, at, at - middle, middle, band.Range);
                    if (brain == null) return true;

                    ScheduleActivity doing = spot != null
                        ? new UseSpotActivity { spot = spot }
                        : watcher
                            ? new GuardActivity { place = at, facing = DirOf(at - middle) }
                            : new WanderActivity { place = middle, radius = 4f };

                    // A single block starting at hour 0 keeps that activity all day.
                    Block(Schedule(brain), "Camp", 0f, doing);
                    band.Men.Add(brain);
                    band.Made = Time.time;
                    return true;
                });
            }

            _bands.Add(band);
        }

        /// <summary>
        /// Hashes each character by xor and multiply with unchecked wrap. A null key hashes like an
        /// empty one.
        /// </summary>
        private static int Hash(string s)
        {
            int h = unchecked((int)2166136261);
            string t = s ?? "";
            for (int i = 0; i < t.Length; i++)
            {
                char c = t[i];
                h = unchecked((h ^ c) * 16777619);
            }

            return h;
        }

        /// <summary>
        /// Destroyed herds are dropped. A herd whose home is over 170 from every player, and whose
        /// LOD is not engaged, is queued for destruction.
        /// </summary>
        private void LookAtBeasts()
        {
            for (int i = _sounders.Count - 1; i >= 0; i--)
            {
                Sounder s = _sounders[i];
                if (s.Herd == null) _sounders.RemoveAt(i);
                else if (Nearest(s.Home) > SounderGone && !s.Herd.LodEngaged)
                {
                    _herdsToLet.Enqueue(s.Herd.gameObject);
                    _sounders.RemoveAt(i);
                }
            }

            // A pending spot takes the whole call until it is made or expires.
            if (_sounderAt != null)
            {
                MakeSounder(_sounderAt.Value);
                return;
            }

            if (Time.time < _nextSounder || _sounders.Count >= MostSounders || PlayerBodies.All.Count == 0) return;
            _nextSounder = Time.time + SounderLookEvery / Mathf.Max(1, Mathf.Sqrt(_players.Count));

            IReadOnlyList<PlayerMovement> everyone = PlayerBodies.All;
            PlayerMovement who = everyone[Random.Range(0, everyone.Count)];
            if (who == null || !who.IsAlive || ForestArea.All.Count == 0) return;

            Vector2 p = who.transform.position;

            // No new herd within 120 of another herd's home.
            foreach (Sounder s in _sounders)
                if (Vector2.Distance(s.Home, p) < SounderEach) return;

            // Up to 24 tries in the 60 to 110 ring: in the world, forest depth of at least 0.85,
            // unseen, and 40 from villages and 60 from the castle.
            for (int tries = 0; tries < 24; tries++)
            {
                float bearing = Random.value * Mathf.PI * 2f;
                float distance = Random.Range(SounderNear, SounderFar);
                Vector2 spot = p + new Vector2(Mathf.Cos(bearing), Mathf.Sin(bearing)) * distance;

                if (!GameModes.Current.InWorld(spot)) continue;
                if (ForestArea.Depth(spot, out _) < SounderDepth) continue;
                if (!Unseen(spot)) continue;
                if (NearVillage(spot, SounderVillageMargin) || NearCastle(spot, SounderCastleMargin)) continue;

                _sounderAt = spot;
                _sounderUntil = Time.time + RefillUnseen;
                MakeSounder(spot);
                return;
            }
        }

        /// <summary>
        /// Expires after 20 s or once seen. Otherwise it waits for nav over 20 × 20 and snaps the
        /// spot within 5.
        /// </summary>
        private void MakeSounder(Vector2 at)
        {
            if (Time.time > _sounderUntil || !Unseen(at))
            {
                _sounderAt = null;
                return;
            }

            if (!Ready(at, WatchLookEvery)) return;

            _sounderAt = null;
            if (!NavGrid.Place(at, 5f, out at)) return;

            // One boar, 1 to 3 sows and 1 or 2 young.
            Animals.SwineHerd herd = new GameObject($"Wild Sounder {RunStamp}-{++_sounderSerial}")
                    { transform = { position = at } }
                .AddComponent<Animals.SwineHerd>();
            herd.wild = true;
            herd.boars = 1;
            herd.sows = Random.Range(1, 4);
            herd.young = Random.Range(1, 3);
            herd.roam = WallRange;
            herd.seed = Random.Range(1, int.MaxValue);

            _sounders.Add(new Sounder { Herd = herd, Home = at });
        }

        /// <summary>
        /// Destroys one existing herd per call. Destroyed entries are skipped without using the
        /// turn.
        /// </summary>
        private void LetHerdsGo()
        {
            while (_herdsToLet.Count > 0)
            {
                GameObject go = _herdsToLet.Dequeue();
                if (go == null) continue;
                Destroy(go);
                break;
            }
        }

        private void ForgetBeasts()
        {
            foreach (Sounder s in _sounders)
                if (s.Herd != null)
                    _herdsToLet.Enqueue(s.Herd.gameObject);

            _sounders.Clear();
            _sounderAt = null;
        }

        private bool NearCastle(Vector2 at, float margin)
        {
            if (_castle == null) return false;
            return (at - _castle.Middle).sqrMagnitude < (_castle.Radius + margin) * (_castle.Radius + margin);
        }

        /// <summary>
        /// Finds the castle by its marker object. It takes a CastleArea under the marker, or else
        /// the nearest one within 80.
        /// </summary>
        private static Castle FindCastle()
        {
            GameObject marker = GameObject.Find(CastleName);
            if (marker == null) return null;

            Vector2 middle = marker.transform.position;
            CastleArea area = marker.GetComponentInChildren<CastleArea>(true);
            if (area == null)
            {
                float best = 80f * 80f;
                foreach (CastleArea a in CastleArea.All)
                {
                    float d = a != null ? ((Vector2)a.transform.position - middle).sqrMagnitude : float.MaxValue;
                    if (d < best)
                    {
                        best = d;
                        area = a;
                    }
                }
            }

            if (area == null || !area.TryGetComponent(out UnityEngine.Splines.SplineContainer spline) ||
                spline.Splines.Count == 0)
                return null;

            Castle castle = new() { Area = area };

            Vector2 min = Vector2.positiveInfinity;
            Vector2 max = Vector2.negativeInfinity;
            Vector2 sum = Vector2.zero;
            int n = 0;
            // Samples 48 points per spline for the bounding box and mean. Radius is half the
            // larger box side.
            for (int s = 0; s < spline.Splines.Count; s++)
            {
                for (int k = 0; k < 48; k++)
                {
                    Unity.Mathematics.float3 p = spline.EvaluatePosition(s, k / 48f);
                    Vector2 v = new(p.x, p.y);
                    min = Vector2.Min(min, v);
                    max = Vector2.Max(max, v);
                    sum += v;
                    n++;
                }
            }

            castle.Box = new Rect(min, max - min);
            castle.Middle = sum / n;
            castle.Radius = Mathf.Max(castle.Box.width, castle.Box.height) * 0.5f;

            // Takes the area's walls, or else any wall whose position lies within the box grown by
            // 6.
            castle.Walls.AddRange(area.walls);
            if (castle.Walls.Count == 0)
            {
                Rect any = new(castle.Box.min - Vector2.one * 6f, castle.Box.size + Vector2.one * 12f);
                foreach (CastleWall wall in CastleWall.All)
                    if (wall != null && any.Contains(wall.transform.position))
                        castle.Walls.Add(wall);
            }

            castle.Gated = Gate(castle, out castle.GateAt, out castle.Outward, out castle.Along);
            return castle;
        }

        /// <summary>
        /// Posts are laid on the first fill so the courtyard and gate are read once nav exists. The
        /// Lay closure captures this castle.
        /// </summary>
        private Watch CastleWatch(Castle c, string faction)
        {
            Watch w = new()
            {
                Of = c,
                Key = $"castle:{CastleName}@{faction}",
                Faction = faction,
                Middle = c.Middle,
                Reach = c.Radius,
                HallIsDoor = true,
                Ground = new Rect(c.Box.min - Vector2.one * 4f, c.Box.size + Vector2.one * 8f),
            };
            w.Lay = () => LayCastle(w, c);
            return w;
        }

        /// <summary>
        /// Needs at least four walkable courtyard spots and returns null otherwise, so Fill retries
        /// after 30 s. The hall is the keep's front, or else the courtyard middle.
        /// </summary>
        private static List<Post> LayCastle(Watch w, Castle c)
        {
            List<Vector2> yard = Courtyard(c);
            if (yard.Count < 4) return null;

            Vector2 middle = Placed(Mean(yard), 3f);
            w.Hall = KeepFront(c) ?? Placed(middle, 3f);
            List<Post> posts = new();

            // Beds are taken one per post as rest places. Once they run out, posts rest at the
            // hall.
            List<Spot> beds = new(Beds(c));

            const float MostAway = 12f;
            float reach = c.Radius + MostAway;

            // With a gate, the outer pair stands 2.6 outside it, 1.1 to either side along the
            // wall, and the porch stands 2.6 inside. Without a gate, yard points and south facing
            // are used.
            Vector2 outs = c.Gated ? Placed(c.GateAt + c.Outward * 2.6f + c.Along * 1.1f, 2f) : yard[0];
            Vector2 ins = c.Gated ? Placed(c.GateAt + c.Outward * 2.6f - c.Along * 1.1f, 2f) : yard[1];
            Vector2 porch = c.Gated ? Placed(c.GateAt - c.Outward * 2.6f, 2f) : middle;
            Vector2 faces = c.Gated ? c.Outward : Vector2.down;
            // Two gatekeepers keep 6 to 20, one gate watch keeps 0 to 24 at the porch, and a
            // torch-bearing gate watch keeps 20 to 6 outside.
            posts.Add(Gatekeeper(Stand(w, c, beds, Guard(w.Faction, "Gatekeeper"), 6f, RefillUnseen, outs, faces)));
            posts.Add(Gatekeeper(Stand(w, c, beds, Guard(w.Faction, "Gatekeeper"), 6f, RefillUnseen, ins, faces)));
            posts.Add(Gatekeeper(Stand(w, c, beds, Guard(w.Faction, "Gate Watch", torch: true), 0f, LookEvery * 24, porch,
                faces)));
            posts.Add(Gatekeeper(Stand(w, c, beds, Guard(w.Faction, "Gate Watch", torch: true), RefillUnseen, 6f, outs,
                faces)));

            // Crossbowmen on the longest walk by day and again reversed at night, plus a third by
            // day on the second walk, which is reversed when only one walk exists.
            List<Platform> walks = Walks(c);
            if (walks.Count > 0)
            {
                Platform one = walks[0];
                Platform two = walks.Count > 1 ? walks[1] : walks[0];
                posts.Add(Walk(w, c, beds, Shot(w.Faction, "Crossbowman"), 6f, RefillUnseen, one, reversed: false));
                posts.Add(Walk(w, c, beds, Shot(w.Faction, "Crossbowman", torch: true), RefillUnseen, 6f, one, reversed: true));
                posts.Add(Walk(w, c, beds, Shot(w.Faction, "Crossbowman"), 6f, RefillUnseen, two, walks.Count == 1));

                List<(Vector2 at, Vector2 toward)> looks = Lookouts(c, walks);
                if (looks.Count > 0)
                {
                    // One lookout by day at the first lookout spot, and one with a torch at night
                    // at the second (or the first again).
                    posts.Add(Stand(w, c, beds, Shot(w.Faction, "Lookout"), 6f, RefillUnseen, looks[0].at,
                        looks[0].toward));
                    (Vector2 at, Vector2 toward) later = looks[looks.Count > 1 ? 1 : 0];
                    posts.Add(Stand(w, c, beds, Shot(w.Faction, "Lookout", torch: true), RefillUnseen, 6f, later.at,
                        later.toward));
                }
            }

            List<Vector2> round = new(Spread4(yard));
            List<Vector2> widdershins = new(round);
            widdershins.Reverse();
            // Courtyard round: one guard from 6 to 21 and the same four points reversed from 21 to
            // 6.
            posts.Add(Round(w, c, beds, Guard(w.Faction, "Castle Guard"), 6f, 21f, round));

            // The captain wanders the courtyard from 7 to 19 and stays down 24 hours after a fall.
            Man keeper = Guard(w.Faction, "Captain of the Guard");
            keeper.Traits = Captain;
            keeper.Back = 24f;
            posts.Add(new Post
            {
                Man = keeper, From = 7f, To = 19f, At = middle, Facing = Vector2.down, Home = c.Middle,
                Range = reach, Duty = new WanderActivity { place = middle, radius = 6f },
                Rest = Rest(w, beds)
            });

            posts.Add(Round(w, c, beds, Guard(w.Faction, "Castle Guard", torch: true), 21f, 6f, widdershins));

            // At the keep front, two knights stand abreast 1.8 to each side, one from 6 to 22 and
            // one from 22 to 6, and a third wanders the step from 8 to 20.
            if (c.Keep != null)
            {
                Vector2 keep = c.Keep.Value;
                Vector2 faceOf = c.KeepOut;
                Vector2 abreast = new Vector2(-faceOf.y, faceOf.x) * 1.8f;
                Vector2 stoop = Placed(keep + faceOf * 4f, 3f);

                posts.Add(Stand(w, c, beds, Sworn(w.Faction, GuardPost.Tier.Knight, null, false, false), 6f, 22f,
                    Placed(keep + abreast, 1.5f), faceOf));
                posts.Add(Stand(w, c, beds, Sworn(w.Faction, GuardPost.Tier.Knight, null, false, true), 22f, 6f,
                    Placed(keep - abreast, 1.5f), faceOf));
                posts.Add(new Post
                {
                    Man = Sworn(w.Faction, GuardPost.Tier.Knight, null, false, false), From = 8f, To = RefillUnseen,
                    At = stoop, Facing = faceOf, Home = c.Middle, Range = reach,
                    Duty = new WanderActivity { place = stoop, radius = 5f }, Rest = Rest(w, beds)
                });
            }

            return posts;
        }

        private static Man Guard(string faction, string name, bool torch = false)
        {
            return Sworn(faction, GuardPost.Tier.Guard, name, false, torch);
        }

        private static Man Shot(string faction, string name, bool torch = false)
        {
            return Sworn(faction, GuardPost.Tier.Guard, name, true, torch);
        }

        private static Post Gatekeeper(Post p)
        {
            p.Gate = true;
            return p;
        }

        /// <summary>
        /// Distance from the castle middle plus the castle radius plus 12, so a post may chase
        /// across the whole castle.
        /// </summary>
        private static float Reach(Castle c, Vector2 at)
        {
            return Vector2.Distance(at, c.Middle) + c.Radius + 12f;
        }

        private static Post Stand(Watch w, Castle c, List<Spot> beds, Man man, float from, float to, Vector2 at,
            Vector2 facing)
        {
            return new Post
            {
                Man = man,
                From = from, To = to,
                At = at, Facing = facing, Home = at, Range = Reach(c, at),
                Duty = new GuardActivity { place = at, facing = DirOf(facing) },
                Rest = Rest(w, beds),
            };
        }

        /// <summary>
        /// Patrols between 12% and 88% of the walk's length and passes its middle both ways.
        /// </summary>
        private static Post Walk(Watch w, Castle c, List<Spot> beds, Man man, float from, float to, Platform walk,
            bool reversed)
        {
            float length = Length(walk.line);
            Vector2 one = walk.Point(length * 0.12f);
            Vector2 two = walk.Point(length * 0.88f);
            if (reversed) (one, two) = (two, one);

            Vector2 abreast = walk.Point(length * 0.5f);

            PatrolActivity beat = new();
            beat.points.Add(one);
            beat.points.Add(abreast);
            beat.points.Add(two);
            beat.points.Add(abreast);

            return new Post
            {
                Man = man,
                From = from, To = to,
                At = one, Facing = (two - one).normalized, Home = one, Range = Reach(c, one),
                Duty = beat, Rest = Rest(w, beds),
            };
        }

        private static Post Round(Watch w, Castle c, List<Spot> beds, Man man, float from, float to, List<Vector2> round)
        {
            PatrolActivity beat = new();
            beat.points.AddRange(round);

            return new Post
            {
                Man = man,
                From = from, To = to,
                At = round[0], Facing = Vector2.down, Home = round[0], Range = Reach(c, round[0]),
                Duty = beat, Rest = Rest(w, beds),
            };
        }

        /// <summary>
        /// Pops the last free bed. Without beds, the man rests at the hall.
        /// </summary>
        private static ScheduleActivity Rest(Watch w, List<Spot> beds)
        {
            if (beds.Count == 0) return Rest(w);

            Spot spot = beds[beds.Count - 1];
            beds.RemoveAt(beds.Count - 1);
            return new UseSpotActivity { spot = spot };
        }

        /// <summary>
        /// Makes up to 80 random samples and keeps at most 40 that lie inside the area, are
        /// walkable and are not on a platform. The layout therefore changes each time posts are
        /// laid.
        /// </summary>
        private static List<Vector2> Courtyard(Castle c)
        {
            List<Vector2> spots = new();
            for (int tries = 0; spots.Count < 40 && tries < 80; tries++)
            {
                Vector2 sample = new(
                    Random.Range(c.Box.xMin, c.Box.xMax),
                    Random.Range(c.Box.yMin, c.Box.yMax));

                if (!c.Area.Inside(sample)) continue;
                if (!NavGrid.Walkable(sample)) continue;
                if (Environment.Platform.At(sample) != null) continue;

                spots.Add(sample);
            }

            return spots;
        }

        /// <summary>
        /// Farthest-point picking from yard[0]: each new point is the one whose nearest chosen
        /// point is farthest. The four are then sorted by angle around their mean so the round
        /// forms a loop.
        /// </summary>
        private static List<Vector2> Spread4(List<Vector2> yard)
        {
            List<Vector2> chosen = new() { yard[0] };
            while (chosen.Count < 4)
            {
                Vector2 best = yard[0];
                float bestReach = -1f;
                foreach (Vector2 spot in yard)
                {
                    float reach = float.MaxValue;
                    foreach (Vector2 c in chosen) reach = Mathf.Min(reach, (spot - c).sqrMagnitude);
                    if (reach > bestReach)
                    {
                        bestReach = reach;
                        best = spot;
                    }
                }

                chosen.Add(best);
            }


            Vector2 middle = Mean(chosen);
            chosen.Sort((a, b) => Mathf.Atan2(a.y - middle.y, a.x - middle.x)
                .CompareTo(Mathf.Atan2(b.y - middle.y, b.x - middle.x)));
            return chosen;
        }

        /// <summary>
        /// Caches its answer in Keep and KeepOut. The keep is the building with the largest
        /// footprint inside the castle.
        /// </summary>
        private static Vector2? KeepFront(Castle c)
        {
            if (c.Keep.HasValue) return c.Keep.Value;


            Building keep = null;
            float area = 0;
            foreach (Building b in Building.All)
            {
                if (b == null || !c.Box.Contains(b.transform.position) || !c.Area.Inside(b.transform.position))
                    continue;

                float a = b.StandsIn.width * b.StandsIn.height;
                if (a > area)
                {
                    area = a;
                    keep = b;
                }
            }

            if (keep == null) return null;

            Vector2 front = Front(keep, c.Middle);
            Vector2 center = keep.StandsIn.center;
            c.KeepOut = (front - center).sqrMagnitude > 0.01f ? (front - center).normalized : Vector2.down;
            c.Keep = front;
            return front;
        }

        /// <summary>
        /// Marches from the footprint's centre toward the target in 0.5 steps until out of the
        /// building, then goes 1.5 further and snaps to nav. It stops after the larger side plus 4.
        /// </summary>
        private static Vector2 Front(Building b, Vector2 toward)
        {
            Vector2 center = b.StandsIn.size.sqrMagnitude > 0.01f ? b.StandsIn.center : (Vector2)b.transform.position;

            Vector2 way = (toward - center).sqrMagnitude > 0.01f ? (toward - center).normalized : Vector2.down;
            float reach = Mathf.Max(b.StandsIn.width, b.StandsIn.height) + LookEvery * 4;

            for (float d = 0f; d < reach; d += 0.5f)
            {
                Vector2 probe = center + way * d;
                if (!b.Covers(probe)) return Placed(probe + way * 1.5f, 3f);
            }

            return Placed(center + way * reach, 3f);
        }

        /// <summary>
        /// Free, active sleep spots inside the castle. The lazy sequence is copied into a list
        /// before posts take beds from it.
        /// </summary>
        private static IEnumerable<Spot> Beds(Castle c)
        {
            foreach (Spot spot in Spot.All)
            {
                if (spot == null || !spot.isActiveAndEnabled || spot.Kind != Spot.Use.Sleep ||
                    spot.Occupant != null) continue;
                if (!c.Box.Contains(spot.Ground) || !c.Area.Inside(spot.Ground)) continue;
                yield return spot;
            }
        }

        /// <summary>
        /// Keeps the widest gate. Probing 3 either side of the wall must find the area on exactly
        /// one side, and outward points to the other side.
        /// </summary>
        private static bool Gate(Castle c, out Vector2 at, out Vector2 outward, out Vector2 along)
        {
            at = outward = along = Vector2.zero;
            float mostWidth = 0f;

            foreach (CastleWall wall in c.Walls)
            {
                if (wall == null || !wall.TryGetComponent(out UnityEngine.Splines.SplineContainer spline) ||
                    spline.Splines.Count == 0) continue;

                foreach (CastleWall.Gate gate in wall.BuiltGates)
                {
                    if (gate == null || gate.width <= mostWidth) continue;

                    // Gate positions are evaluated on the wall's first spline at the clamped
                    // gate.at.
                    float t = Mathf.Clamp01(gate.at);
                    Unity.Mathematics.float3 onLine = spline.EvaluatePosition(0, t);
                    Unity.Mathematics.float3 lays = spline.EvaluateTangent(0, t);

                    Vector2 where = new(onLine.x, onLine.y);
                    Vector2 roughlyTheWall = new(lays.x, lays.y);
                    Vector2 dir = roughlyTheWall.normalized;
                    Vector2 side = new(-dir.y, dir.x);
                    // A zero tangent normalizes to zero and is skipped here.
                    if (dir.sqrMagnitude < 0.5f) continue;

                    bool innerFoot = c.Area.Inside(where + side * 3f);
                    bool outerFoot = c.Area.Inside(where - side * 3f);
                    if (innerFoot == outerFoot) continue;

                    mostWidth = gate.width;
                    at = where;
                    along = dir;
                    outward = innerFoot ? -side : side;
                }
            }

            return mostWidth > 0f;
        }

        /// <summary>
        /// Walkable wall platforms that claim ground, have a line, have steps and are longer than
        /// 6, sorted longest first.
        /// </summary>
        private static List<Platform> Walks(Castle c)
        {
            List<Platform> walks = new();

            foreach (CastleWall wall in c.Walls)
            {
                if (wall == null || !wall.walkable) continue;
                foreach (Platform platform in wall.GetComponentsInChildren<Platform>(true))
                {
                    if (platform == null || !platform.claimsGround || platform.line.Count < 2 ||
                        platform.steps.Count == 0) continue;
                    if (Length(platform.line) <= 6f) continue;
                    walks.Add(platform);
                }
            }

            walks.Sort((a, b) => Length(b.line).CompareTo(Length(a.line)));
            return walks;
        }

        /// <summary>
        /// Free watch spots within 4 of the castle box, facing away from the middle. With two or
        /// more, those are used.
        /// </summary>
        private static List<(Vector2 at, Vector2 toward)> Lookouts(Castle c, List<Platform> walks)
        {
            List<(Vector2, Vector2)> spots = new();

            foreach (Spot spot in Spot.All)
            {
                if (spot == null || !spot.isActiveAndEnabled || spot.Kind != Spot.Use.Watch ||
                    spot.Occupant != null) continue;
                if (!new Rect(c.Box.min - Vector2.one * 4f, c.Box.size + Vector2.one * 8f).Contains(spot.Ground))
                    continue;

                spots.Add((spot.Approach, (spot.Ground - c.Middle).normalized));
            }

            if (spots.Count >= 2) return spots;

            // Otherwise takes the end points of every walk at 4% and 96% and adds the
            // farthest-apart pair, giving 1 to 3 spots, or none when there are no walks.
            List<Vector2> far = new();
            foreach (Platform walk in walks)
            {
                float length = Length(walk.line);
                far.Add(walk.Point(length * 0.04f));
                far.Add(walk.Point(length * 0.96f));
            }

            if (far.Count == 0) return spots;

            Vector2 best1 = far[0], best2 = far[0];
            float bestReach = -1f;
            for (int i = 0; i < far.Count; i++)
            for (int j = i + 1; j < far.Count; j++)
            {
                float reach = (far[i] - far[j]).sqrMagnitude;
                if (reach > bestReach)
                {
                    bestReach = reach;
                    best1 = far[i];
                    best2 = far[j];
                }
            }

            spots.Add((best1, (best1 - c.Middle).normalized));
            spots.Add((best2, (best2 - c.Middle).normalized));
            return spots;
        }

        /// <summary>
        /// Game minutes from the world clock. Without one, real seconds are divided by 60.
        /// </summary>
        private static double GameNow
        {
            get
            {
                return World.WorldClock.Instance
                    ? World.WorldClock.Instance.TotalMinutes
                    : Time.timeAsDouble / GameMinute;
            }
        }

        /// <summary>
        /// Post key → (fell at, down until) in game minutes, shared across watches and written to
        /// saves.
        /// </summary>
        private static readonly Dictionary<string, (double downAt, double downUntil)> Fallen = new();

        /// <summary>
        /// Clears statics at subsystem registration so a play session without a domain reload
        /// starts fresh.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _runner = null;
            _nextId = FirstId;
            ToTell.Clear();
            Fallen.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            if (_runner != null) return;

            GameObject host = new("Threats");
            DontDestroyOnLoad(host);
            _runner = host.AddComponent<Threats>();
        }

        /// <summary>
        /// Registers the save section before the first scene loads, so saves include fallen posts.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void KeepFallen()
        {
            Stores.Register(StoreSection.InPhase("garrison", 0, CaptureFallen, RestoreFallen));
        }

        /// <summary>
        /// Leaves out entries more than 4320 game minutes (72 game hours) past their end. Returns
        /// null when nothing remains.
        /// </summary>
        private static Newtonsoft.Json.Linq.JToken CaptureFallen()
        {
            if (Fallen.Count == 0) return null;

            double now = GameNow;
            Newtonsoft.Json.Linq.JObject o = new();
            foreach (KeyValuePair<string, (double downAt, double downUntil)> slain in Fallen)
            {
                if (now >= slain.Value.downUntil + ForgetAfter) continue;
                o[slain.Key] = new Newtonsoft.Json.Linq.JArray(slain.Value.downAt, slain.Value.downUntil);
            }

            return o.Count > 0 ? o : null;
        }

        /// <summary>
        /// Replaces all entries and skips any that are not two-number arrays.
        /// </summary>
        private static void RestoreFallen(Newtonsoft.Json.Linq.JToken data)
        {
            Fallen.Clear();
            if (data is not Newtonsoft.Json.Linq.JObject o) return;
            foreach (KeyValuePair<string, Newtonsoft.Json.Linq.JToken> entry in o)
            {
                if (entry.Value is Newtonsoft.Json.Linq.JArray r && r.Count >= 2)
                    Fallen[entry.Key] = ((double)r[0], (double)r[1]);
            }
        }

        /// <summary>
        /// Keys depend on post order from Lay, so downtime follows a post index. Saved falls are
        /// copied onto the matching posts.
        /// </summary>
        static void Keyed(Watch w)
        {
            for (int k = 0; k < w.Posts.Count; k++)
            {
                Post p = w.Posts[k];
                p.Key = $"{w.Key}#{k}";
                if (Fallen.TryGetValue(p.Key, out (double downAt, double downUntil) slain))
                {
                    p.FellAt = slain.downAt;
                    p.DownUntil = slain.downUntil;
                }
            }
        }

        private static bool Down(Post p, double now)
        {
            return p.DownUntil >= 0 && now < p.DownUntil;
        }

        /// <summary>
        /// Downtime is Back hours in game minutes; a guard with Back 12 falling at minute 1000
        /// stays down until 1720.
        /// </summary>
        private static void Fell(Watch w, Post p, double now)
        {
            p.FellAt = now;
            p.DownUntil = now + p.Man.Back * GameMinute;

            // Counts this post too. If three or more posts of the watch fell within 120 minutes,
            // each is kept down at least Back × 60 × 3 from its fall, so that guard would stay
            // down until 3160.
            int alsoFresh = 0;
            foreach (Post o in w.Posts)
                if (o.FellAt >= 0 && now - o.FellAt < FightWithin) alsoFresh++;

            foreach (Post o in w.Posts)
            {
                if (o.FellAt < 0 || now - o.FellAt >= FightWithin) continue;
                if (alsoFresh >= FightFallen)
                    o.DownUntil = Math.Max(o.DownUntil, o.FellAt + o.Man.Back * GameMinute * FightWaits);
                Fallen[o.Key] = (o.FellAt, o.DownUntil);
            }
        }

        /// <summary>
        /// Clears the post's downtime and its saved entry.
        /// </summary>
        private static void Risen(Post p)
        {
            p.FellAt = p.DownUntil = -1;
            if (p.Key != null) Fallen.Remove(p.Key);
        }

        /// <summary>
        /// Records new deaths and then returns at most one expired post per call.
        /// </summary>
        private void TakeBack(Watch w)
        {
            double now = GameNow;
            float unseen = w.HallIsDoor ? RefillUnseen : MadeBeyond;

            Post take = null;
            foreach (Post p in w.Posts)
            {
                if (p.Pending) continue;
                if (Up(p.Body)) continue;

                // Made with no body and no downtime means the body died or vanished since it was
                // last seen, so the post is recorded as fallen.
                if (p.Made && p.DownUntil < 0)
                {
                    Fell(w, p, now);
                    continue;
                }

                // Among expired posts, takes the one whose downtime ended earliest.
                if (p.DownUntil >= 0 && now >= p.DownUntil &&
                    (take == null || p.DownUntil < take.DownUntil))
                    take = p;
            }

            // Waits at least 120 game minutes between returns. It needs no player near the hall
            // (20 if it is a door, 48 otherwise) and none within 25 of the post's spot.
            if (take == null || now < w.NextBack || Nearest(w.Hall) <= unseen ||
                Nearest(take.At) <= PostUnseen)
                return;

            w.NextBack = now + OneBackEvery;
            // The man appears at the hall and walks to his post by schedule.
            Muster(w, take, w.Hall);
        }

        /// <summary>
        /// Builds "/name.siblingIndex" segments from root to leaf, so the key follows the post's
        /// place in the hierarchy.
        /// </summary>
        private static string PathOf(Transform t)
        {
            StringBuilder path = new();
            for (Transform at = t; at != null; at = at.parent)
                path.Insert(0, $"/{at.name}.{at.GetSiblingIndex()}");
            return path.ToString();
        }

        /// <summary>
        /// Prefers the faction book's arms when the heraldry catalog knows them, then the faction
        /// name itself. One faction has a fixed fallback, and all others get null.
        /// </summary>
        public static string ArmsOf(string faction)
        {
            if (string.IsNullOrEmpty(faction)) return null;

            string book = Modes.Rp.FactionWorld.Book.Get(faction)?.Arms;
            if (!string.IsNullOrEmpty(book) && HeraldryCatalog.Of(book) != null) return book;

            if (HeraldryCatalog.Of(faction) != null) return faction;

            return faction == "sasov" ? "Celje" : null;
        }

        private int GarrisonCount()
        {
            int n = 0;
            foreach (Watch w in _watches)
            {
                if (w.Posts == null) continue;
                foreach (Post p in w.Posts)
                    if (Up(p.Body)) n++;
            }

            return n;
        }

        /// <summary>
        /// Rescans every 10 s or when guard posts or holdings change. Every watch is tended at each
        /// look.
        /// </summary>
        private void LookAtGarrison()
        {
            if (Time.time >= _nextWatchLook ||
                GuardPost.Version != _postsVersion ||
                Holdings.Version != _holdingsVersion)
            {
                _nextWatchLook = Time.time + WatchLookEvery;
                _postsVersion = GuardPost.Version;
                _holdingsVersion = Holdings.Version;
                LookForWatches();
            }

            foreach (Watch w in _watches) Tend(w);
            TellLooks();
        }

        private void LookForWatches()
        {
            // Drops the castle once its area is destroyed and retries FindCastle every 30 s.
            if (_castle != null && _castle.Area == null) _castle = null;
            if (_castle == null && Time.time >= _nextCastleLook)
            {
                _nextCastleLook = Time.time + 30f;
                _castle = FindCastle();
            }

            FindHeld();

            string castleFaction = Holdings.Of(CastleName);

            for (int i = _watches.Count - 1; i >= 0; i--)
            {
                Watch w = _watches[i];
                // A destroyed GuardPost still matches its type, so the Unity null check removes
                // it. The castle and village watches go away when a placed GuardPost covers them
                // or the owner changes.
                bool keep = w.Of switch
                {
                    GuardPost p => p != null && p.isActiveAndEnabled && p.faction == w.Faction,
                    Castle c => c == _castle && !Posted(c) && castleFaction == w.Faction,
                    HeldVillage v => _held.Contains(v) && !Posted(v) && v.Faction == w.Faction,
                    WallsOf wa => WallsKept(wa, w, castleFaction),
                    _ => false,
                };

                if (keep) continue;

                Disband(w);
                _watches.RemoveAt(i);
            }

            // Adds a watch for every guard post in the world, then the castle, walls and village
            // watches where owned and not covered by posts.
            foreach (GuardPost post in GuardPost.All)
            {
                if (post == null || !Modes.GameModes.Current.InWorld(post.At) || Has(post)) continue;
                _watches.Add(PlacedWatch(post));
            }

            if (_castle != null && castleFaction != null && !Posted(_castle) && !Has(_castle))
                _watches.Add(CastleWatch(_castle, castleFaction));

            LookForWalls(castleFaction);

            foreach (HeldVillage v in _held)
            {
                if (Posted(v) || Has(v)) continue;
                _watches.Add(VillageWatch(v));
            }
        }



        /// <summary>
        /// True only while threats are running: the village has an owner, or some guard post lies
        /// inside its outline or within 15 of its edge. The outline is read once, on the first
        /// post.
        /// </summary>
        public static bool Keeps(VillageArea area)
        {
            if (_runner == null || !_runner._running || area == null) return false;

            if (Holdings.Of(area.name) != null) return true;

            List<Vector2> outline = null;
            foreach (GuardPost post in GuardPost.All)
            {
                if (post == null) continue;

                outline ??= area.Outline(4);
                if (outline.Count < 3) continue;

                if (Within(outline, post.At) || NearLine(outline, post.At, BandLookNight))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Compares by reference, so each GuardPost, Castle, HeldVillage or WallsOf gets at most
        /// one watch.
        /// </summary>
        private bool Has(object of)
        {
            foreach (Watch w in _watches) if (w.Of == of) return true;
            return false;
        }

        /// <summary>
        /// The distance is taken from the watch's edge. With no players it is infinite, so nothing
        /// fills and filled watches disband.
        /// </summary>
        private void Tend(Watch w)
        {
            float now = Nearest(w.Middle) - w.Reach;

            if (!w.Filled)
            {

                // An unfilled watch needs a player within 160, its retry time passed and nav known
                // over its Ground. Ready also asks for that area.
                if (now < GarrisonWithin && Time.time >= w.NextLay && Ready(w.Ground)) Fill(w);
                return;
            }

            if (now > GarrisonGone)
            {
                Disband(w);
                return;
            }

            TakeBack(w);
        }

        /// <summary>
        /// Lays posts once and keys them. A failed lay is retried after 30 s.
        /// </summary>
        private void Fill(Watch w)
        {
            if (w.Posts == null)
            {
                w.Posts = w.Lay();
                if (w.Posts == null)
                {
                    w.NextLay = Time.time + CampNotWithin;
                    return;
                }

                Keyed(w);
            }

            w.Filled = true;
            double now = GameNow;
            // Posts still alive, queued or down are skipped. Others appear at their post when on
            // duty and at the hall otherwise.
            foreach (Post p in w.Posts)
            {
                if (Up(p.Body) || p.Pending || Down(p, now)) continue;
                Muster(w, p, OnDutyNow(p) ? p.At : w.Hall);
            }
        }

        private void Disband(Watch w)
        {
            if (w.Posts != null)
            {
                double now = GameNow;
                foreach (Post p in w.Posts)
                {
                    // Bodies that died since the last TakeBack are recorded before being
                    // forgotten, so their downtime still counts.
                    if (p.Made && !p.Pending && !Up(p.Body) && p.DownUntil < 0) Fell(w, p, now);

                    LetGo(p.Body);
                    p.Body = null;
                    // Made is cleared so a later refill does not mistake the missing body for a
                    // death.
                    p.Made = false;
                }
            }

            w.Filled = false;
        }

        private void ForgetGarrison()
        {
            foreach (Watch w in _watches) Disband(w);
            _watches.Clear();
            _castle = null;
            _held.Clear();
            _postsVersion = _holdingsVersion = -1;
            ToTell.Clear();
        }

        /// <summary>
        /// Brains that get livery, with the time at which their network entity is touched again.
        /// </summary>
        private static readonly List<(NpcBrain brain, float lookAt)> ToTell = new();

        /// <summary>
        /// Shifts may wrap midnight. For 20 to 6, hour 22 and hour 3 are on duty and hour 12 is
        /// not; 0 to 24 is always on.
        /// </summary>
        private static bool OnDutyNow(Post p)
        {
            float hour = Hours;
            return p.From < p.To
                ? hour >= p.From && hour < p.To
                : hour >= p.From || hour < p.To;
        }

        /// <summary>
        /// Marks the post queued now. The closure does nothing if the watch was disbanded or
        /// removed meanwhile.
        /// </summary>
        private void Muster(Watch w, Post p, Vector2 at)
        {
            p.Pending = true;
            _toMake.Enqueue(() =>
            {
                p.Pending = false;
                if (!w.Filled || !_watches.Contains(w)) return false;

                NpcBrain brain = Make(p.Man, Placed(at, 3f), p.Facing, p.Home, p.Range);
                p.Made = true;
                Risen(p);
                if (brain == null) return true;

                p.Body = brain;

                ScheduleActivity Day() => p.Duty;
                ScheduleActivity Off() => p.Rest;

                NpcSchedule day = Schedule(brain);
                day.travelSpeed = WallApart / 12f;
                // Blocks for an overnight 20 to 6 shift: Watch at 0, Off at 6, Watch at 20. A day
                // shift 6 to 20 gives Off at 0, Watch at 6, Off at 20.
                if (p.From <= 0f && p.To >= 24f) Block(day, "Watch", 0f, Day());
                else if (p.From < p.To)
                {
                    Block(day, "Off", 0f, Off());
                    Block(day, "Watch", p.From, Day());
                    Block(day, "Off", p.To, Off());
                }
                else
                {
                    Block(day, "Watch", 0f, Day());
                    Block(day, "Off", p.To, Off());
                    Block(day, "Watch", p.From, Day());
                }

                return true;
            });
        }

        /// <summary>
        /// Removes entries once due or destroyed and touches each living entity's network id once.
        /// </summary>
        private static void TellLooks()
        {
            for (int i = ToTell.Count - 1; i >= 0; i--)
            {
                (NpcBrain brain, float lookAt) = ToTell[i];
                if (brain != null && Time.time < lookAt) continue;

                ToTell.RemoveAt(i);
                if (brain == null) continue;
                NetId id = NpcNet.IdOf(brain);
                if (!id.IsNone) NetEntities.Touch(id);
            }
        }

        private static Man Sworn(string faction, GuardPost.Tier tier, string name, bool onWall, bool torch)
        {
            Man man = tier switch
            {
                GuardPost.Tier.Knight => new Man
                {
                    Name = name ?? "Knight",
                    Kit = "knight",
                    Traits = Knightly
                },
                GuardPost.Tier.Guard => onWall
                    ? new Man { Name = name ?? "Crossbowman", Kit = "garrison_crossbowman", Traits = Marksman }
                    : new Man { Name = name ?? "Castle Guard", Kit = "garrison_guard", Traits = Guardsman },
                _ => onWall
                    ? new Man { Name = name ?? "Crossbowman", Kit = "garrison_crossbowman", Traits = Soldierly }
                    : new Man { Name = name ?? "Man-at-Arms", Kit = "garrison_soldier", Traits = Soldierly },
            };

            // Hours a fallen post stays down: 72 for knights, 12 for guards, 8 for others.
            man.Back = tier == GuardPost.Tier.Knight ? 72f : tier == GuardPost.Tier.Guard ? 12f : 8f;
            man.Side = Core.Enums.Faction.Soldier;
            man.Arms = ArmsOf(faction);
            man.Faction = string.IsNullOrEmpty(faction) ? null : faction;
            man.Torch = torch;
            return man;
        }

        /// <summary>
        /// Rests inside the hall when it is a door, or else wanders 4 around it.
        /// </summary>
        private static ScheduleActivity Rest(Watch w)
        {
            return w.HallIsDoor
                ? new InsideActivity { door = w.Hall }
                : new WanderActivity { place = w.Hall, radius = 4f };
        }

        /// <summary>
        /// A faction holding the castle rests at the keep front within 260. Otherwise men rest at
        /// the front of the nearest building within 60, or in the open at the spot.
        /// </summary>
        private (Vector2 at, bool door) RestNear(Vector2 at, string faction)
        {
            if (_castle != null && faction != null && Holdings.Of(CastleName) == faction &&
                Vector2.Distance(_castle.Middle, at) < 260f &&
                KeepFront(_castle) is { } front)
                return (front, true);

            Building build = null;
            float closest = 60f * 60f;
            foreach (Building b in Building.All)
            {
                float d = b != null ? ((Vector2)b.transform.position - at).sqrMagnitude : float.MaxValue;
                if (d < closest)
                {
                    closest = d;
                    build = b;
                }
            }

            return build != null ? (Front(build, at), true) : (at, false);
        }

        /// <summary>
        /// Reach is capped at 60 for fill distances. Ground is a square centred on the post, e.g.
        /// reach 40 gives a 52 wide square.
        /// </summary>
        private Watch PlacedWatch(GuardPost post)
        {
            float reach = post.Reach;

            Watch w = new()
            {
                Of = post,
                Key = $"post:{PathOf(post.transform)}@{post.faction}",
                Faction = post.faction,
                Middle = post.At,
                Reach = Mathf.Min(reach, 60f),
                Ground = new Rect(post.At - Vector2.one * (reach * 0.5f + 6f), Vector2.one * (reach + 12f)),
            };
            w.Lay = () => LayPlaced(w, post);
            return w;
        }

        private List<Post> LayPlaced(Watch w, GuardPost post)
        {
            if (post == null) return null;


            (w.Hall, w.HallIsDoor) = RestNear(post.At, w.Faction);

            Vector2 hours = post.Hours;
            // A shift that wraps midnight or ends at 24 counts as night, so its men carry torches.
            bool night = hours.x >= hours.y || hours.y >= 24f;
            bool wall = Environment.Platform.At(post.At) != null;

            // Patrol posts need a round of at least two points. Otherwise each man stands at his
            // StandAt slot.
            List<Vector2> round = post.duty == GuardPost.Keep.Patrol ? post.Round() : null;
            bool walks = round != null && round.Count >= 2;

            List<Post> posts = new();

            for (int i = 0; i < post.count; i++)
            {
                Post p = new()
                {
                    Man = Sworn(w.Faction, post.tier, post.gate ? "Gate Watch" : null, wall, night),
                    From = hours.x, To = hours.y,
                    Home = post.At, Range = post.Reach,
                    Gate = post.gate,
                    Rest = Rest(w)
                };

                if (walks)
                {
                    List<Vector2> beat = new(round.Count);
                    // Men start evenly spread on the round: with 6 points and 3 men, they start at
                    // points 0, 2 and 4.
                    int start = i * round.Count / post.count;
                    for (int k = 0; k < round.Count; k++) beat.Add(round[(start + k) % round.Count]);

                    p.At = beat[0];
                    p.Facing = (beat[1] - beat[0]).normalized;
                    p.Duty = new PatrolActivity { points = beat };
                }
                else
                {
                    p.At = post.StandAt(i);
                    p.Facing = post.Facing;
                    p.Duty = new GuardActivity { place = p.At, facing = post.facing };
                }

                posts.Add(p);
            }

            return posts;
        }

        /// <summary>
        /// A castle counts as covered when any guard post lies within 8 of its box or inside its
        /// area.
        /// </summary>
        private static bool Posted(Castle c)
        {
            Rect box = new(c.Box.min - Vector2.one * 8f, c.Box.size + Vector2.one * 16f);
            foreach (GuardPost p in GuardPost.All)
                if (p != null && (box.Contains(p.At) || c.Area.Inside(p.At)))
                    return true;
            return false;
        }

        private static bool Posted(HeldVillage v)
        {
            foreach (GuardPost p in GuardPost.All)
                if (p != null && (Within(v.Outline, p.At) || NearLine(v.Outline, p.At, BandLookNight)))
                    return true;
            return false;
        }

        /// <summary>
        /// Even-odd ray test. The first check ensures the edge's ends differ in y, so the division
        /// cannot be by zero.
        /// </summary>
        private static bool Within(List<Vector2> ring, Vector2 p)
        {
            bool inside = false;
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                Vector2 a = ring[i], b = ring[j];
                if ((a.y > p.y) != (b.y > p.y) &&
                    p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x)
                    inside = !inside;
            }

            return inside;
        }

        /// <summary>
        /// Distance from p to each edge with the projection clamped to the segment. The 1e-6 floor
        /// covers edges of zero length.
        /// </summary>
        private static bool NearLine(List<Vector2> ring, Vector2 p, float margin)
        {
            for (int i = 0, j = ring.Count - 1; i < ring.Count; j = i++)
            {
                Vector2 a = ring[j];
                Vector2 v = ring[i] - a;
                float along = Mathf.Clamp01(Vector2.Dot(p - a, v) / Mathf.Max(v.sqrMagnitude, 1e-6f));
                if ((a + v * along - p).sqrMagnitude < margin * margin)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns zero for an empty list.
        /// </summary>
        private static Vector2 Mean(List<Vector2> points)
        {
            Vector2 sum = Vector2.zero;
            foreach (Vector2 p in points) sum += p;
            return points.Count > 0 ? sum / points.Count : Vector2.zero;
        }

        /// <summary>
        /// Drops destroyed villages and villages whose owner changed, then reads newly owned ones.
        /// </summary>
        private void FindHeld()
        {
            for (int i = _held.Count - 1; i >= 0; i--)
                if (_held[i].Area == null || Holdings.Of(_held[i].Area.name) != _held[i].Faction)
                    _held.RemoveAt(i);

            foreach (VillageArea area in VillageArea.All)
            {
                string owner = area != null ? Holdings.Of(area.name) : null;
                if (owner == null || Holding(area)) continue;

                if (ReadHeld(area, owner) is { } v) _held.Add(v);
            }
        }

        private bool Holding(VillageArea area)
        {
            foreach (HeldVillage v in _held) if (v.Area == area) return true;
            return false;
        }

        /// <summary>
        /// Needs at least three outline points. A village whose centre is outside the mode's world
        /// gives null.
        /// </summary>
        private static HeldVillage ReadHeld(VillageArea area, string faction)
        {
            List<Vector2> ring = area.Outline(4);
            if (ring.Count < 3) return null;

            HeldVillage v = new() { Area = area, Faction = faction, Outline = ring, Middle = Mean(ring) };

            Vector2 low = ring[0], high = ring[0];
            foreach (Vector2 p in ring)
            {
                low = Vector2.Min(low, p);
                high = Vector2.Max(high, p);
                v.Radius = Mathf.Max(v.Radius, Vector2.Distance(p, v.Middle));
            }

            v.Box = Rect.MinMaxRect(low.x, low.y, high.x, high.y);


            return !GameModes.Current.InWorld(v.Middle) ? null : v;
        }

        private Watch VillageWatch(HeldVillage v)
        {
            Watch w = new()
            {
                Of = v,
                Key = $"village:{v.Area.name}@{v.Faction}",
                Faction = v.Faction,
                Middle = v.Middle,
                Reach = v.Radius,
                Ground = new Rect(v.Box.min - Vector2.one * 6f, v.Box.size + Vector2.one * 12f),
            };
            w.Lay = () => LayVillage(w, v);
            return w;
        }

        /// <summary>
        /// Post ranges reach 25 past the village radius.
        /// </summary>
        private List<Post> LayVillage(Watch w, HeldVillage v)
        {
            (w.Hall, w.HallIsDoor) = RestNear(v.Middle, v.Faction);

            List<Post> posts = new();
            float on = v.Radius + PostUnseen;
            List<(Vector2 at, Vector2 facing)> ways = WaysIn(v);

            int gate = -1;
            // When the same faction holds a gated castle whose point 9 outside the gate is within
            // 260, two soldiers walk between the village and that point, one by day and one with a
            // torch at night.
            if (_castle != null && _castle.Gated && Holdings.Of(CastleName) == v.Faction)
            {
                Vector2 beyond = Placed(_castle.GateAt + _castle.Outward * 9f, 3f);
                if (Vector2.Distance(beyond, v.Middle) < 260f)
                {
                    float nearest = float.MaxValue;
                    Vector2 near = v.Outline[0];
                    for (int k = 0; k < ways.Count; k++)
                    {
                        float d = Vector2.Distance(ways[k].at, beyond);
                        if (d < nearest)
                        {
                            nearest = d;
                            gate = k;
                        }
                    }

                    // Walks from the way in nearest that point. Without ways in, the start is the
                    // nearest outline point pulled to 90% of the way from the centre.
                    if (gate >= 0) near = ways[gate].at;
                    else
                    {
                        foreach (Vector2 p in v.Outline)
                            if (Vector2.Distance(p, beyond) < nearest)
                            {
                                nearest = Vector2.Distance(p, beyond);
                                near = p;
                            }

                        near = Placed(Vector2.Lerp(v.Middle, near, 0.9f), 3f);
                    }

                    float wander = Mathf.Max(on, Vector2.Distance(v.Middle, beyond) + BandLookNight);
                    posts.Add(Walking(w, v, Sworn(v.Faction, GuardPost.Tier.Soldier, null, false, false), 6f, RefillUnseen,
                        wander, near, beyond));
                    posts.Add(Walking(w, v, Sworn(v.Faction, GuardPost.Tier.Soldier, null, false, true), RefillUnseen, 6f,
                        wander, beyond, near));
                }
            }

            // Guards at most two ways in. The way used by the walkers is skipped unless it is the
            // only one.
            for (int k = 0, posted = 0; k < ways.Count && posted < MostWaysIn; k++)
            {
                if (k == gate && ways.Count > 1) continue;
                (Vector2 at, Vector2 toward) = ways[k];
                // Two day soldiers stand 1.6 to either side of the road, and one night soldier
                // takes the first side.
                Vector2 side = new Vector2(-toward.y, toward.x) * 1.6f;
                posts.Add(Standing(w, v, Sworn(v.Faction, GuardPost.Tier.Soldier, null, false, false), 6f, RefillUnseen, on,
                    Placed(at + side, 2f), toward));
                posts.Add(Standing(w, v, Sworn(v.Faction, GuardPost.Tier.Soldier, null, false, false), 6f, RefillUnseen, on,
                    Placed(at - side, 2f), toward));
                posts.Add(Standing(w, v, Sworn(v.Faction, GuardPost.Tier.Soldier, null, false, true), RefillUnseen, 6f, on,
                    Placed(at + side, 2f), toward));
                posted++;
            }

            List<Vector2> around = new();
            // About eight samples 80% of the way out, e.g. every second point of a 20 point
            // outline. A round needs three that snap to nav.
            int every = Mathf.Max(1, v.Outline.Count / 8);
            for (int i = 0; i < v.Outline.Count; i += every)
                if (NavGrid.Place(Vector2.Lerp(v.Middle, v.Outline[i], 0.8f), 3f, out Vector2 point))
                    around.Add(point);

            if (around.Count >= 3)
            {
                List<Vector2> widdershins = new(around);
                widdershins.Reverse();
                posts.Add(Rounding(w, v, Sworn(v.Faction, GuardPost.Tier.Soldier, null, false, false), 6f, RefillUnseen, on,
                    around));
                posts.Add(Rounding(w, v, Sworn(v.Faction, GuardPost.Tier.Soldier, null, false, true), RefillUnseen, 6f, on,
                    widdershins));
            }

            // Returns null when there are no posts, so Fill retries later.
            return posts.Count > 0 ? posts : null;
        }

        private static Post Standing(Watch w, HeldVillage v, Man man, float from, float to, float range, Vector2 at,
            Vector2 facing)
        {
            return new Post
            {
                Man = man,
                From = from, To = to,
                At = at, Facing = facing, Home = v.Middle, Range = range,
                Duty = new GuardActivity { place = at, facing = DirOf(facing) },
                Rest = Rest(w),
            };
        }

        private static Post Walking(Watch w, HeldVillage v, Man man, float from, float to, float range, Vector2 a,
            Vector2 b)
        {
            PatrolActivity beat = new();
            beat.points.Add(a);
            beat.points.Add(b);

            return new Post
            {
                Man = man,
                From = from, To = to,
                At = a, Facing = (b - a).normalized, Home = v.Middle, Range = range,
                Duty = beat, Rest = Rest(w),
            };
        }

        private static Post Rounding(Watch w, HeldVillage v, Man man, float from, float to, float range,
            List<Vector2> round)
        {
            PatrolActivity beat = new();
            beat.points.AddRange(round);

            return new Post
            {
                Man = man,
                From = from, To = to,
                At = round[0], Facing = (round[1] - round[0]).normalized, Home = v.Middle, Range = range,
                Duty = beat, Rest = Rest(w),
            };
        }

        /// <summary>
        /// Lanes are read for every road here at once.
        /// </summary>
        private List<(Vector2 at, Vector2 facing)> WaysIn(HeldVillage v)
        {
            List<(Vector2, Vector2)> ways = new();

            // Only points within 10 of the village box are considered.
            Rect near = new(v.Box.min - Vector2.one * WatchLookEvery, v.Box.size + Vector2.one * RefillUnseen);

            foreach (Road road in Road.All)
            {
                if (road == null) continue;

                if (!_lanes.TryGetValue(road, out Vector2[][] lanesOf)) _lanes[road] = lanesOf = Lanes(road);

                foreach (Vector2[] points in lanesOf)
                {
                    for (int i = 1; i < points.Length; i++)
                    {
                        if (!near.Contains(points[i])) continue;

                        bool inThere = Within(v.Outline, points[i - 1]);
                        bool inHere = Within(v.Outline, points[i]);
                        // A segment crosses the outline when exactly one end is inside. Its
                        // outside end, snapped within 3, becomes a way in facing inward.
                        if (inThere == inHere) continue;

                        Vector2 outside = inThere ? points[i - 1] : points[i];
                        Vector2 inside = inThere ? points[i] : points[i - 1];

                        bool covered = false;
                        // A crossing within 15 of an existing way in is treated as the same one.
                        foreach ((Vector2 at, _) in ways) covered |= (at - outside).sqrMagnitude < 15f * 15f;
                        if (covered) continue;

                        if (!NavGrid.Place(outside, 3f, out Vector2 where)) continue;
                        ways.Add((where, (inside - outside).normalized));
                    }
                }
            }

            return ways;
        }

        private bool WallsKept(WallsOf of, Watch w, string castleFaction)
        {
            return of == _wallsOf && of.Castle == _castle && _castle != null &&
                   castleFaction == w.Faction && !WallPosted(_castle);
        }

        /// <summary>
        /// Adds the walls watch only for an owned castle whose walls carry no guard post. A new
        /// WallsOf is made whenever the castle object changes.
        /// </summary>
        private void LookForWalls(string castleFaction)
        {
            if (_castle == null || castleFaction == null || WallPosted(_castle)) return;

            if (_wallsOf == null || _wallsOf.Castle != _castle) _wallsOf = new WallsOf { Castle = _castle };
            if (Has(_wallsOf)) return;

            Castle c = _castle;
            Watch w = new()
            {
                Of = _wallsOf,
                Key = $"walls:{CastleName}@{castleFaction}",
                Faction = castleFaction,
                Middle = c.Middle,
                Reach = c.Radius,
                HallIsDoor = true,
                Ground = new Rect(c.Box.min - Vector2.one * 4f, c.Box.size + Vector2.one * 8f),
            };
            w.Lay = () => LayWalls(w, c);
            _watches.Add(w);
        }

        private static bool WallPosted(Castle c)
        {
            Rect any = new(c.Box.min - Vector2.one * 8f, c.Box.size + Vector2.one * 16f);
            foreach (GuardPost post in GuardPost.All)
            {
                if (post == null || !any.Contains(post.At)) continue;
                Platform on = Environment.Platform.At(post.At);
                if (on != null && on.GetComponentInParent<CastleWall>() != null) return true;
            }

            return false;
        }

        /// <summary>
        /// The hall is the keep front as a door when a keep is found, or else the castle middle in
        /// the open.
        /// </summary>
        private static List<Post> LayWalls(Watch w, Castle c)
        {
            List<Platform> walks = Walks(c);
            if (walks.Count == 0) return null;

            Vector2? gate = KeepFront(c);
            w.Hall = gate ?? Placed(c.Middle, 3f);
            w.HallIsDoor = gate != null;


            List<WallPosts.Spot> spots = new();
            float outerReach = 0f;

            foreach (Platform walk in walks)
            {
                CastleWall wall = walk.GetComponentInParent<CastleWall>();
                if (wall == null) continue;


                // Samples every 3 along each walk, keeping 2 from each end.
                for (float along = Length(walk.line), at = 2f; at <= along - 2f; at += 3f)
                {
                    if (!wall.WalkNear(walk.Point(at), 2f, out Vector2 ground, out float span,
                            out _)) continue;


                    Vector2 outward = wall.OutOver(ground);
                    if (outward == Vector2.zero) continue;

                    // A spot faces outward when the point 5 beyond it is outside every bailey.
                    // Each such spot adds 3 to the reach that sets how many bows WallPosts allows.
                    Vector2 face = ground + outward * 5f;
                    bool outer = !InAnyBailey(face, c);
                    if (outer) outerReach += 3f;

                    spots.Add(new WallPosts.Spot
                    {
                        At = ground,
                        Out = outward,
                        Outer = outer,
                        Foot = Foot(walk, ground, c),
                        FromGate = c.Gated ? Vector2.Distance(ground, c.GateAt) : 0f,
                    });
                }
            }

            int bows = WallPosts.Bows(outerReach, MostWallBows);
            int stones = WallPosts.Stones(bows);
            List<WallPosts.Spot> posts = WallPosts.Pick(spots, bows + stones, WallApart);

            if (posts.Count == 0) return null;

            List<Post> list = new();
            int madeBows = 0;
            int madeStones = 0;
            for (int k = 0; k < posts.Count; k++)
            {
                bool stone = WallPosts.StoneAt(k, bows, stones, madeBows, madeStones);
                if (stone) madeStones++;
                else madeBows++;
                list.Add(OnWall(w, c, posts[k], stone, night: false, 6f, RefillUnseen));
            }

            // Up to three night reliefs take the first spots, and the second is a stone thrower
            // when more than two spots exist.
            int relief = Mathf.Min(3, posts.Count);
            for (int k = 0; k < relief; k++)
                list.Add(OnWall(w, c, posts[k], k == 1 && posts.Count > 2, night: true, RefillUnseen, 6f));

            return list;
        }

        /// <summary>
        /// Stone throwers are melee guards and the rest are crossbowmen. The man appears at the
        /// foot of the steps and climbs to his spot by schedule.
        /// </summary>
        private static Post OnWall(Watch w, Castle c, WallPosts.Spot at, bool stone, bool night, float from, float to)
        {
            Man man = stone ? Guard(w.Faction, "Castle Guard", night) : Shot(w.Faction, "Crossbowman", night);

            return new Post
            {
                Man = man,
                From = from, To = to,
                At = at.Foot, Facing = at.Out, Home = at.At, Range = WallRange,
                Duty = new GuardActivity { place = at.At, facing = DirOf(at.Out) },
                Rest = Rest(w),
            };
        }

        /// <summary>
        /// The nearest step bottom that lies in a bailey, or else the snapped castle middle.
        /// </summary>
        private static Vector2 Foot(Platform walk, Vector2 spot, Castle c)
        {
            Vector2 fallback = Placed(c.Middle, 3f);
            float cloud = float.MaxValue;

            foreach (Steps steps in walk.steps)
            {
                if (steps == null || !InAnyBailey(steps.bottom, c)) continue;
                float d = (steps.bottom - spot).sqrMagnitude;
                if (d >= cloud) continue;
                cloud = d;
                fallback = steps.bottom;
            }

            return fallback;
        }

        private static bool InAnyBailey(Vector2 at, Castle c)
        {
            // The box grown by 20 filters cheaply before any Inside test.
            Rect near = new(c.Box.min - Vector2.one * 20f, c.Box.size + Vector2.one * 40f);
            if (!near.Contains(at)) return false;
            foreach (CastleArea area in CastleArea.All)
                if (area != null && near.Contains(area.transform.position) && area.Inside(at))
                    return true;

            return c.Area != null && c.Area.Inside(at);
        }

        /// <summary>
        /// Minutes per game hour. It converts Back hours to minutes and real seconds to minutes in
        /// GameNow.
        /// </summary>
        private const double GameMinute = 60.0;

        /// <summary>
        /// All conditions must hold, so clients and hosts not serving NPCs never spawn.
        /// </summary>
        private static bool Wanted => On && Net.Authority.Online && Net.Authority.Decides &&
               NpcNet.Serving && GameModes.Allows(Feature.Threats);

        private void Update()
        {
            using Environment.BuildTimes.Timer cost = Environment.BuildTimes.Time("Threats");
            Tick();
        }

        private void Tick()
        {
            // Runs before the Wanted check so despawns queued by Stop still drain.
            LetSome();

            if (!Wanted)
            {
                if (_running) Stop();
                return;
            }

            _running = true;

            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + LookEvery;
                Players();
                LookAtBands();
                LookAtCamps();
                LookAtGarrison();
                LookAtBeasts();
                Count = BanditCount() + GarrisonCount();
            }

            // At most one closure per frame. After a served one, it waits ceil(ms / 3) frames
            // clamped to 1..20, so a 7.5 ms spawn pauses 3 frames; a skipped one lets the next run
            // next frame.
            if (_toMake.Count > 0 && Time.frameCount >= _nextMake)
            {
                double began = BuildTimes.Now;
                bool served;
                using (BuildTimes.Time("Threats made")) served = _toMake.Dequeue()();
                if (served)
                    _nextMake = Time.frameCount +
                                Mathf.Clamp(Mathf.CeilToInt((float)(BuildTimes.Now - began) / MakeMsPerFrame), 1, 20);
            }
        }

        /// <summary>
        /// Clears the spawn queue first so no stale closure runs, then releases all bands, watches
        /// and herds.
        /// </summary>
        private void Stop()
        {
            _running = false;
            _toMake.Clear();
            ForgetBands();
            ForgetGarrison();
            ForgetBeasts();
            Count = 0;
        }

        private void Players()
        {
            _players.Clear();
            IReadOnlyList<PlayerMovement> online = PlayerBodies.All;
            for (int i = 0; i < online.Count; i++)
            {
                PlayerMovement body = online[i];
                if (body != null && body.IsAlive) _players.Add(body.transform.position);
            }
        }

        /// <summary>
        /// Infinity when no players are known.
        /// </summary>
        private float Nearest(Vector2 at)
        {
            float best = float.PositiveInfinity;
            for (int i = 0; i < _players.Count; i++)
                best = Mathf.Min(best, (_players[i] - at).sqrMagnitude);
            return float.IsPositiveInfinity(best) ? best : Mathf.Sqrt(best);
        }

        private bool Unseen(Vector2 at)
        {
            return Nearest(at) > MadeBeyond;
        }

        private static float Hours => World.WorldClock.Instance
            ? World.WorldClock.Instance.Hours
            : 12f;

        /// <summary>
        /// Night runs from 20:30 to before 5:00. Dusk runs from 18:00 to 20:30 and from 5:00 to
        /// 6:30. The clock defaults to noon.
        /// </summary>
        private static bool Night => Hours < 5f || Hours >= 20.5f;

        private static bool Dusk => Hours is >= 18f and < 20.5f or >= 5f and < 6.5f;

        private static void Shaping(NpcBrain brain, Traits t)
        {
            brain.setSkill = true;
            brain.skillLevel = t.Skill;
            brain.setCourage = true;
            brain.courageLevel = t.Courage;
            brain.aggression = t.Aggression;
            brain.discipline = t.Discipline;
            brain.awareness = t.Awareness;
            brain.loyalty = t.Loyalty;
            brain.chivalry = t.Chivalry;
            brain.variety = t.Variety;
        }

        /// <summary>
        /// Each NPC gets the next id. Traits are applied as it is born.
        /// </summary>
        private static NpcBrain Make(Man man, Vector2 at, Vector2 facing, Vector2 home, float range)
        {
            Traits traits = man.Traits;
            NpcBrain brain = NpcMaker.Make(new NpcMaker.Order
            {
                Name = man.Name,
                Kit = man.Kit,
                Arms = man.Arms,
                Side = man.Side,
                Id = _nextId++,
                Born = b => Shaping(b, traits),
            }, at, facing);

            if (brain == null) return null;

            brain.SetHome(home);
            if (!string.IsNullOrEmpty(man.Faction))
            {
                brain.sideId = man.Faction;
                Modes.Rp.FactionWorld.Enlist(brain, man.Faction);
            }

            Arms(brain, man);

            // HomePost carries the same home and range, and the brain is also given that home.
            HomePost post = brain.gameObject.AddComponent<HomePost>();
            post.At = home;
            post.Range = range;

            if (man.Torch)
            {
                // Torch bearers carry a torch at every chance, keyed to their own faction.
                brain.torchFactions = new[] { brain.faction };
                brain.torchChance = 1f;
            }

            return brain;
        }

        /// <summary>
        /// Skipped for faction men while the faction world is active.
        /// </summary>
        private static void Arms(NpcBrain brain, Man man)
        {


            if (man.Faction != null && Modes.Rp.FactionWorld.Active) return;

            HeraldryCatalog.Party coat = HeraldryCatalog.Of(man.Arms);
            if (coat == null) return;

            // The shield is swapped only when the kit's off hand is the default heater shield.
            if (coat.shield != null && brain.TryGetComponent(out Testing.StartArmed armed) &&
                armed.offHand != null && armed.offHand.name == "HeaterShield")
                armed.offHand = coat.shield;

            if (coat.tabard != null)
            {
                NpcKit kit = NpcKit.Find(man.Kit);
                if (kit is { bearsArms: true })
                {
                    Liveried.Bear(brain, man.Arms, true, false);
                    ToTell.Add((brain, Time.time + 1.5f));
                }
            }
        }

        /// <summary>
        /// Reuses or adds a schedule and always clears its blocks before new ones are added.
        /// </summary>
        private static NpcSchedule Schedule(NpcBrain brain)
        {
            if (!brain.TryGetComponent(out NpcSchedule day))
                day = brain.gameObject.AddComponent<NpcSchedule>();
            day.blocks.Clear();
            return day;
        }

        /// <summary>
        /// Block starts wrap into [0, 24), so 24 becomes 0.
        /// </summary>
        private static void Block(NpcSchedule schedule, string name, float start, ScheduleActivity activity)
        {
            schedule.blocks.Add(new NpcSchedule.Block
            {
                name = name, start = Mathf.Repeat(start, 24f), activity = activity
            });
        }

        private static bool Up(NpcBrain brain)
        {
            return brain != null && brain.IsAlive;
        }

        /// <summary>
        /// Dead bodies are not queued and stay where they fell.
        /// </summary>
        private void LetGo(NpcBrain brain)
        {
            if (brain != null && brain.IsAlive) _toLet.Enqueue(brain);
        }

        private void LetSome()
        {
            int letting = 0;
            while (letting < LetPerFrame && _toLet.Count > 0)
            {
                NpcBrain brain = _toLet.Dequeue();
                if (brain == null) continue;
                // Drops over the network while serving, and otherwise destroys locally. Destroyed
                // entries do not count toward the cap.
                if (NpcNet.Serving) NpcNet.Drop(brain);
                else Destroy(brain.gameObject);
                letting++;
            }

            LetHerdsGo();
        }

        /// <summary>
        /// Falls back to the wanted point when nav finds nothing within radius.
        /// </summary>
        private static Vector2 Placed(Vector2 want, float radius)
        {
            return NavGrid.Place(want, radius, out Vector2 at) ? at : want;
        }

        private static bool Ready(Vector2 at, float half)
        {
            return Ready(new Rect(at - Vector2.one * half, Vector2.one * half * 2));
        }

        /// <summary>
        /// Asks the nav grid for an unknown area and returns false, so callers retry on a later
        /// look.
        /// </summary>
        private static bool Ready(Rect area)
        {
            if (NavGrid.Known(area)) return true;
            NavGrid.Want(area);
            return false;
        }

        /// <summary>
        /// Ties go to the vertical, and a zero vector gives Down.
        /// </summary>
        private static Core.Enums.Dir DirOf(Vector2 way)
        {
            return Mathf.Abs(way.x) > Mathf.Abs(way.y) ? way.x > 0 ? Core.Enums.Dir.Right : Core.Enums.Dir.Left :
                way.y > 0 ? Core.Enums.Dir.Up : Core.Enums.Dir.Down;
        }
        
        /// <summary>
        /// Rotates counter-clockwise about z, so 90 degrees turns (x, y) into (-y, x).
        /// </summary>
        private static Vector2 Turned(Vector2 way, float degrees)
        {
            return Quaternion.Euler(0, 0, degrees) * way;
        }

        private readonly struct Traits
        {
            public readonly float Skill;
            public readonly float Courage;
            public readonly float Aggression;
            public readonly float Discipline;
            public readonly float Awareness;
            public readonly float Loyalty;
            public readonly float Chivalry;
            public readonly float Variety;

            public Traits(float skill, float courage, float aggression, float discipline, float awareness,
                float loyalty, float chivalry, float variety)
            {
                Skill = skill;
                Courage = courage;
                Aggression = aggression;
                Discipline = discipline;
                Awareness = awareness;
                Loyalty = loyalty;
                Chivalry = chivalry;
                Variety = variety;
            }
        }

        /// <summary>
        /// Spawn order for one man. Back is the hours a fallen post stays down, and Torch makes him
        /// carry one.
        /// </summary>
        private struct Man
        {
            public string Name;
            public string Kit;
            public string Arms;
            public Core.Enums.Faction Side;
            public string Faction;
            public Traits Traits;
            public bool Torch;
            public float Back;
        }
    }
}
