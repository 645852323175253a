/*
 * Marks out an owned region of the map with a closed spline and answers who may stand inside it
 * and when. Outlined samples the spline into a world-space outline and bounding box; Inside, At,
 * Free and Theirs test points against them, and Owns, OpenAt and ClosedTo apply the ownership and
 * open-hours rules. Grants and removals from Give and Take are saved per character, or per account
 * when online. Rejoined moves an account's saved grants onto a new body. Every enabled area
 * registers in All, and each rebuild of the outline marks the nav grid dirty under both the old
 * and new boxes.
 */
using Core;
using static Core.Enums;
using Saving;
using System;
using System.Collections.Generic;
using Net;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;
using UnityEngine.Splines;

namespace Environment
{
    [RequireComponent(typeof(SplineContainer))]
    [ExecuteAlways]
    public class PrivateArea : MonoBehaviour, ISaved
    {
        [Tooltip("What characters name it by in their own Private Areas list - so somebody in another scene than the map can have it. Empty: the object's name.")]
        public          string              key;
        [Header("Law")]
        [Tooltip("Kept ground - a bailey, a lord's hall, a strongroom, the jail. The watch turns anybody who does not belong out of it on sight, open hours or not, and being in it is a worse offence than wandering into a yard.")]
        public          bool                restricted;
        [Tooltip("Hours strangers may come in, from and until (0 to 24) - a shop, a smithy, an inn's yard. Both the same: never open to them, the owner tells them to leave whenever they are in.")]
        public          Vector2             openHours;
        [Tooltip("Whose it is - the player too, if it is theirs. Only characters in the same scene; anybody else names it in their own Private Areas list.")]
        public          List<Character>     owners      = new();
        [Tooltip("Anybody whose home is inside it counts as its own as well - whoever was put down in it lives there.")]
        public          bool                homesInside = true;
        [Tooltip("Whole sides it is open to as well - the soldiers in a castle's bailey.")]
        public          List<Faction>       factions    = new();
        /// <summary>
        /// Accounts read from a save whose body was not on the roster at load time; Rejoined turns
        /// them back into characters.
        /// </summary>
        private readonly List<string>       _givenAccounts = new();
        private readonly List<string>       _takenAccounts = new();
        /// <summary>
        /// Marks a saved entry as an account rather than a save id, so Found can tell the two kinds
        /// apart in one array.
        /// </summary>
        private const string             AccountPrefix = "acct:";
        private readonly List<Character> _given = new();
        private readonly List<Character> _taken = new();

        /// <summary>
        /// World-space points sampled along the spline, about a quarter unit apart; fewer than
        /// three means the area has no shape, and every point test then fails.
        /// </summary>
        private readonly List<Vector2> _outline = new();
        /// <summary>
        /// Starts true so the first LateUpdate rebuilds the outline even if nothing has changed.
        /// </summary>
        private          bool          _stale   = true;

        public static readonly List<PrivateArea> All = new();

        /// <summary>
        /// Shared by all areas, so each enable gets a new Id until the count wraps.
        /// </summary>
        private static int       _ids;
        private SplineContainer  _spline;
        private Rect             _bounds;
        /// <summary>
        /// The box last marked dirty on the nav grid, kept so the same region can be marked again
        /// when the area moves or goes away.
        /// </summary>
        private Rect             _laid;

        public string Key => string.IsNullOrEmpty(key)
            ? name
            : key;

        /// <summary>Fresh each time it comes online.</summary>
        public int Id { get; private set; }

        /// <summary>The drawn outline's bounding box in world space.</summary>
        public Rect Bounds => _bounds;

        public bool OpenAt(float hour)
        {
            // Hours may wrap past midnight: with (22, 6), hour 23 passes the first test and hour 3
            // the second, while hour 12 fails both; with (8, 18) only 8 up to but not including 18
            // counts.
            var opens = openHours.x;
            var closes = openHours.y;
            if (Mathf.Approximately(opens, closes)) return false;
            return opens < closes ? hour >= opens && hour < closes : hour >= opens || hour < closes;
        }

        /// <summary>
        /// A null character is never closed out. For anybody else who does not own it, restricted
        /// ground is closed at every hour.
        /// </summary>
        public bool ClosedTo(Character who, float hour) => who != null && !Owns(who) && (restricted || !OpenAt(hour));

        /// <summary>
        ///     A point just outside the area near the point somebody was turned out from: from the nearest point of the
        ///     outline it steps away from the box's middle until one is actually clear.
        /// </summary>
        public Vector2 WayOut(Vector2 from)
        {
            // Without an outline there is no edge to step past, so the character stays where they
            // are.
            if (_outline.Count < 3) return from;
            var near = _outline[0];
            var nearestSqr = float.MaxValue;
            for (var i = 0; i < _outline.Count; i++)
            {
                var distanceSqr = (_outline[i] - from).sqrMagnitude;
                if (distanceSqr < nearestSqr)
                {
                    nearestSqr = distanceSqr;
                    near = _outline[i];
                }
            }

            // Points outward from the box's middle. If the nearest sample sits on that middle, it
            // uses the direction from the character instead, and straight down if that is zero
            // too.
            var outward = near - _bounds.center;
            if (outward.sqrMagnitude < 0.0001f) outward = near - from;
            outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector2.down;
            // Tries 1, 2, 3 and 4 units out. On a deeply concave outline all four may still be
            // inside, and the 4-unit spot is returned anyway.
            for (float distance = 1; distance <= 4f; distance++)
            {
                var spot = near + outward * distance;
                if (!Inside(spot)) return spot;
            }

            return near + outward * 4f;
        }

        /// <summary>Accounts by body, cleared between play sessions.</summary>
        private static readonly Dictionary<Character, string> AccountOf = new();

        /// <summary>
        /// Runs as the runtime starts up, so bodies from an earlier play session don't carry their
        /// accounts into the next one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetAccounts() => AccountOf.Clear();

        /// <summary>
        /// The Late phase is requested because Load looks characters up through SaveWorld and
        /// Roster.
        /// </summary>
        SavePhase ISaved.Phase => SavePhase.Late;

        JToken ISaved.Save()
        {
            // Returns nothing to store when no one has been given or taken.
            if (_given.Count == 0 && _taken.Count == 0 && _givenAccounts.Count == 0 && _takenAccounts.Count == 0) return null;
            return new JObject { ["given"] = Ids(_given, _givenAccounts), ["taken"] = Ids(_taken, _takenAccounts) };
        }

        void ISaved.Load(JToken data)
        {
            // Lists are emptied before reading, so a load replaces any grants made in this session
            // rather than merging with them.
            _given.Clear();
            _taken.Clear();
            _givenAccounts.Clear();
            _takenAccounts.Clear();
            Found(data["given"], _given, _givenAccounts);
            Found(data["taken"], _taken, _takenAccounts);
        }

        private static JArray Ids(List<Character> people, List<string> accounts)
        {
            var jarray = new JArray();
            HashSet<string> nset = new();
            foreach (var who in people)
            {
                // An online account is preferred to the body's save id, so a grant follows the
                // player rather than the character object. The set drops duplicates within one
                // list.
                var str = AccountKey(who) ?? (who != null ? SaveWorld.IdOf(who) : null);
                if (str != null && nset.Add(str)) jarray.Add(str);
            }

            foreach (var value in accounts)
            {
                // Accounts still waiting for a body are written with the prefix, and skipped if a
                // live body already wrote the same account.
                if (!nset.Add(AccountPrefix + value)) continue;
                jarray.Add(AccountPrefix + value);
            }

            return jarray;
        }

        private static string AccountKey(Character who)
        {
            // Offline, nothing is keyed by account and the caller falls back to the save id.
            if (!Authority.Online || who is null) return null;
            var account = who != null ? Roster.ByBody(who)?.Account : null;
            // The account is remembered for later, so a body that has left the roster can still be
            // saved under its account from the dictionary.
            if (account != null)
                AccountOf[who] = account;
            else
                AccountOf.TryGetValue(who, out account);
            return account != null ? AccountPrefix + account : null;
        }

        private static void Found(JToken ids, List<Character> into, List<string> accounts)
        {
            if (ids is not JArray jarray) return;
            foreach (var j in jarray)
            {
                var str = (string)j;
                // An account entry becomes a live body if one is on the roster now. Otherwise it
                // stays pending as a bare account string, without the prefix.
                if (str != null && str.StartsWith(AccountPrefix, StringComparison.Ordinal))
                {
                    var str2 = str.Substring(AccountPrefix.Length);
                    var body = Authority.Online ? Roster.ByAccount(str2)?.Body : null;
                    if (body != null)
                    {
                        AccountOf[body] = str2;
                        if (!into.Contains(body)) into.Add(body);
                    }
                    else if (!accounts.Contains(str2))
                    {
                        accounts.Add(str2);
                    }
                }
                else
                {
                    // A plain save id that doesn't resolve is dropped.
                    var who = SaveWorld.Find<Character>(str);
                    if (who != null && !into.Contains(who)) into.Add(who);
                }
            }
        }

        public static void Rejoined(Character body, string account)
        {
            if (body == null || string.IsNullOrEmpty(account)) return;
            List<Character> old = null;
            // Finds bodies the same account had before, matching case-insensitively. The new body
            // is skipped, so a repeat call for it changes nothing.
            foreach (var valuePair in AccountOf)
                if (valuePair.Key != body && string.Equals(valuePair.Value, account, StringComparison.OrdinalIgnoreCase))
                    (old ?? (old = new List<Character>())).Add(valuePair.Key);
            AccountOf[body] = account;
            foreach (var area in All)
            {
                if (area == null) continue;
                // Both lists are always claimed, so stale entries for the account are cleared from
                // each. If it had been both given and taken, given wins.
                var flag = Claim(area._givenAccounts, area._given, account, old);
                var flag2 = Claim(area._takenAccounts, area._taken, account, old);
                if (flag && !area._given.Contains(body))
                {
                    area._taken.Remove(body);
                    area._given.Add(body);
                }
                else if (flag2 && !flag && !area._taken.Contains(body))
                {
                    area._given.Remove(body);
                    area._taken.Add(body);
                }
            }

            // Old bodies are forgotten only after every area has been claimed, so later saves
            // don't write the account for them.
            if (old != null)
                foreach (var who in old)
                    AccountOf.Remove(who);
        }

        private static bool Claim(List<string> accounts, List<Character> people, string account, List<Character> old)
        {
            // Uses |= rather than ||, so every old body is removed even after the first hit.
            var flag = accounts.RemoveAll(a => string.Equals(a, account, StringComparison.OrdinalIgnoreCase)) > 0;
            if (old != null)
                foreach (var character in old)
                    flag |= people.Remove(character);
            return flag;
        }

        private void OnEnable()
        {
            if (!All.Contains(this)) All.Add(this);
            // Ids run from 1 to 65535 and then wrap: a counter at 65535 gives 65535 % 65535 + 1 =
            // 1.
            _ids = _ids % 65535 + 1;
            Id = _ids;
            _spline = GetComponent<SplineContainer>();
            // The change event is static and fires for every spline in the scene, which is why
            // OnSplineChanged filters, and why OnDisable must unsubscribe.
            Spline.Changed += OnSplineChanged;
            // The default shape has to exist before sampling, or a new area would get an empty
            // outline.
            Shaped();
            Outlined();
        }

        private void OnDisable()
        {
            Spline.Changed -= OnSplineChanged;
            All.Remove(this);
            // Marks the nav grid dirty where the area used to be, so its cells don't keep a region
            // that is gone.
            Unlaid();
        }

        private void OnValidate() => _stale = true;

        /// <summary>Whose area this is - owners, those given it, its factions, those naming its key, and those living inside it; never those it was taken from.</summary>
        public bool Owns(Character who)
        {
            // Being taken overrides every other grant, including owners, faction and key.
            if (who == null || _taken.Contains(who)) return false;
            if (owners.Contains(who) || _given.Contains(who) || factions.Contains(who.faction)) return true;
            if (who.privateAreas != null && who.privateAreas.Contains(Key)) return true;
            // Only an NpcBrain's home counts. The point test uses the current outline, so
            // reshaping the area can add or remove residents.
            return homesInside && who is NpcBrain nbrain && Inside(nbrain.Home);
        }

        /// <summary>Put a character down under this area.</summary>
        public void Give(Character who)
        {
            if (who == null) return;
            // Given and taken are kept exclusive, so a later Give undoes a Take and the reverse.
            _taken.Remove(who);
            if (!_given.Contains(who)) _given.Add(who);
        }

        /// <summary>Take a character off their list - forever, or until somebody puts them back.</summary>
        public void Take(Character who)
        {
            if (who == null) return;
            _given.Remove(who);
            if (!_taken.Contains(who)) _taken.Add(who);
        }

        public static PrivateArea Named(string key)
        {
            // When two areas share a Key, the first enabled one is returned.
            foreach (var privateArea in All)
                if (privateArea != null && privateArea.Key == key)
                    return privateArea;
            return null;
        }

        /// <summary>
        ///     The smallest private area containing this point - a bailey inside a city inside a region, and the bailey is the
        ///     one anybody standing there meant, not the city around it.
        /// </summary>
        public static PrivateArea At(Vector2 at)
        {
            PrivateArea privateArea = null;
            var num = float.MaxValue;
            foreach (var privateArea2 in All)
            {
                if (privateArea2 == null || !privateArea2.Inside(at)) continue;
                // Compares bounding-box areas, not outline areas. A 10 by 10 bailey (100) beats a
                // 200 by 200 city (40000) around it. On a tie the first in All is kept, because
                // the test is strict.
                var num2 = privateArea2._bounds.width * privateArea2._bounds.height;
                if (!(num2 < num)) continue;
                num = num2;
                privateArea = privateArea2;
            }

            return privateArea;
        }

        /// <summary>Whether anybody may stand here - anybody out in the open, anybody inside one that is theirs.</summary>
        public static bool Free(Character who, Vector2 at)
        {
            var privateArea = At(at);
            // Unlike Theirs, standing outside every area counts as allowed.
            return privateArea == null || privateArea.Owns(who);
        }

        /// <summary>
        ///     Whether somebody standing there is standing on their own ground - inside one that is theirs.
        /// </summary>
        public static bool Theirs(Character who, Vector2 at)
        {
            var privateArea = At(at);
            return privateArea != null && privateArea.Owns(who);
        }

        /// <summary>The ids of every private area that is theirs.</summary>
        public static void KeysOf(Character who, List<int> into)
        {
            // Fills the list with the session Id values, which change on every enable, so they
            // shouldn't be stored.
            into.Clear();
            foreach (var privateArea in All)
                if (privateArea != null && privateArea.Owns(who))
                    into.Add(privateArea.Id);
        }

        private void Shaped()
        {
            // Existing splines with three or more knots are left alone; only a missing or
            // degenerate one is replaced.
            if (_spline == null || _spline.Splines.Count > 0 && _spline.Spline.Count >= 3) return;
            var spline = _spline.Splines.Count > 0 ? _spline.Spline : _spline.AddSpline();
            spline.Clear();
            // Lays down an 8 by 6 rectangle around the object with straight edges.
            spline.Add(new Vector3(-4f, -3f), TangentMode.Linear);
            spline.Add(new Vector3(4f, -3f), TangentMode.Linear);
            spline.Add(new Vector3(4f, 3f), TangentMode.Linear);
            spline.Add(new Vector3(-4f, 3f), TangentMode.Linear);
            spline.Closed = true;
        }

        /// <summary>
        ///     Change events arrive for any spline in the scene, so only this object's own marks the outline stale.
        /// </summary>
        private void OnSplineChanged(Spline spline, int knot, SplineModification modification)
        {
            if (_spline == null || _spline.Splines == null) return;
            // Checks every spline in the container, though Outlined samples only the first.
            foreach (var spline2 in _spline.Splines)
                if (spline2 == spline)
                    _stale = true;
        }

        /// <summary>
        ///     The spline sampled out, its bounding box, and the nav grid under it re-laid.
        /// </summary>
        private void Outlined()
        {
            _stale = false;
            _outline.Clear();
            if (_spline != null && _spline.Splines.Count > 0 && _spline.Spline.Count >= 3)
            {
                // One sample per quarter unit, clamped to 8 to 40000. The default rectangle's
                // 28-unit perimeter gives 112 samples.
                var num = Mathf.Clamp(Mathf.RoundToInt(_spline.CalculateLength(0) / 0.25f), 8, 40000);
                for (var i = 0; i < num; i++) _outline.Add((Vector3)_spline.EvaluatePosition(0, i / (float)num));
            }

            // Marks the old box dirty before the new one is set, so a move clears both places.
            Unlaid();
            if (_outline.Count < 3)
            {
                // An empty box makes Inside's early rejection fail for every point.
                _bounds = new Rect();
                return;
            }

            var min = _outline[0];
            var max = _outline[0];
            foreach (var v in _outline)
            {
                min = Vector2.Min(min, v);
                max = Vector2.Max(max, v);
            }

            _bounds = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            _laid   = _bounds;
            NavGrid.Dirty(_laid);
        }

        private void Unlaid()
        {
            // A zero-sized box was never marked, so it isn't marked again.
            if (_laid.width > 0f || _laid.height > 0f) NavGrid.Dirty(_laid);
            _laid = new Rect();
        }

        /// <summary>
        ///     Inside or outside the outline - the even-odd rule along the eastward ray, so the spline may bend as far as a
        ///     bailey's walls do without the test caring which way round the knots were laid.
        /// </summary>
        public bool Inside(Vector2 at)
        {
            // The box check cheaply rejects most points before the edge loop.
            if (_outline.Count < 3 || !_bounds.Contains(at)) return false;
            var inside = false;
            int i;
            var j = _outline.Count - 1;
            // j trails i, so the first pass checks the edge closing the outline, from the last
            // point to the first.
            for (i = 0; i < _outline.Count; j = i++)
            {
                var vector = _outline[i];
                var vector2 = _outline[j];
                // Edges that don't straddle the point's height are skipped. That also rules out
                // horizontal edges, whose division would be by zero.
                if (vector.y > at.y == vector2.y > at.y) continue;
                if (at.x < (vector2.x - vector.x) * (at.y - vector.y) / (vector2.y - vector.y) + vector.x) inside = !inside;
            }

            return inside;
        }

        public void Crossings(float y, List<float> into)
        {
            into.Clear();
            if (_outline.Count < 3) return;
            int i;
            var j = _outline.Count - 1;
            for (i = 0; i < _outline.Count; j = i++)
            {
                var vector = _outline[i];
                var vector2 = _outline[j];
                // Gives the x where each straddling edge meets height y, in outline order and
                // unsorted, using the same interpolation as Inside.
                if (vector.y > y != vector2.y > y) into.Add((vector2.x - vector.x) * (y - vector.y) / (vector2.y - vector.y) + vector.x);
            }
        }

        private void LateUpdate()
        {
            // With ExecuteAlways this also runs in the editor, so moving the object there reshapes
            // the outline too.
            if (transform.hasChanged)
            {
                transform.hasChanged = false;
                _stale = true;
            }

            if (_stale) Outlined();
        }

        private void OnDrawGizmos()
        {
            if (_outline.Count < 3) return;
            Gizmos.color = new Color(0.95f, 0.75f, 0.2f, 0.8f);
            int i;
            var j = _outline.Count - 1;
            // Draws the closing edge as well, from the last sample back to the first.
            for (i = 0; i < _outline.Count; j = i++) Gizmos.DrawLine(_outline[j], _outline[i]);
        }

        private void OnDrawGizmosSelected()
        {
            Gizmos.color = new Color(0.95f, 0.75f, 0.2f, 0.5f);
            var center = _bounds.center;
            foreach (var character in owners)
                if (character != null)
                    Gizmos.DrawLine(center, character.transform.position);
            IEnumerable<Character> enumerable;
            // Outside play mode the scene is searched for characters directly instead of reading
            // Character.All.
            if (!Application.isPlaying)
            {
                enumerable = FindObjectsByType<Character>();
            }
            else
            {
                var all = Character.All;
                enumerable = all;
            }

            // Links characters that name this area by key, skipping listed owners, who already
            // have a line.
            foreach (var character3 in enumerable)
                if (!(character3 == null || owners.Contains(character3) || character3.privateAreas == null || !character3.privateAreas.Contains(Key)))
                    Gizmos.DrawLine(center, character3.transform.position);
        }
    }

    /// <seealso cref="UnityEngine.PropertyAttribute" />
    public class PrivateAreaKeyAttribute : PropertyAttribute
    {
    }
}
