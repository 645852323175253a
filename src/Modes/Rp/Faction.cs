using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Modes;
using Modes.Brawl;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Modes.Rp
{
    /// <summary>
    /// The factions of one world: who is of which and at what rank, who asks to join one, which are
    /// allied, and which accounts have chosen. Captured and restored as JSON with the world.
    /// </summary>
    public sealed class FactionBook
    {
        /// <summary>Length bounds of a faction's name.</summary>
        public const int NameMin = 3;
        public const int NameMax = 24;

        readonly List<Faction> _all = new List<Faction>();
        readonly Dictionary<string, Faction> _byId = new Dictionary<string, Faction>(StringComparer.Ordinal);
        /// <summary>
        /// Accounts are matched without regard to case in every index of accounts. Faction ids in
        /// _byId are matched exactly.
        /// </summary>
        readonly Dictionary<string, string> _of = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, string> _asked = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _chosen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Raised on every change so observers can tell the book has changed. One call may raise it
        /// more than once, so only a change of value has meaning, not the size of the step.
        /// </summary>
        public int Version { get; private set; }

        public IReadOnlyList<Faction> All => _all;

        public Faction Get(string id)
        {
            return id != null && _byId.TryGetValue(id, out var f) ? f : null;
        }

        /// <summary>The faction an account is of, or null.</summary>
        public Faction Of(string account)
        {
            return account != null && _of.TryGetValue(account, out var id) ? Get(id) : null;
        }

        public FactionRank RankOf(string account)
        {
            return Of(account)?.RankOf(account) ?? FactionRank.None;
        }

        /// <summary>The faction an account is standing in line for, or null.</summary>
        public Faction AskedOf(string account)
        {
            return account != null && _asked.TryGetValue(account, out var id) ? Get(id) : null;
        }

        /// <summary>Whether an account is marked as having chosen.</summary>
        public bool Chosen(string account)
        {
            return account != null && _chosen.Contains(account);
        }

        public void Choose(string account)
        {
            // Version rises only when the account is newly marked.
            if (account != null && _chosen.Add(account)) Version++;
        }

        /// <summary>Allied, or the same faction.</summary>
        public bool Allied(string a, string b)
        {
            if (a == null || b == null) return false;
            // The same id counts as allied even when no faction by that id exists.
            if (a == b) return true;
            Faction f = Get(a);
            return f != null && f.Allies.Contains(b);
        }

        /// <summary>The canonical reading of a name as typed: trimmed, and a run of whitespace
        /// collapsed to one space.</summary>
        public static string Clean(string name)
        {
            if (string.IsNullOrEmpty(name)) return "";
            StringBuilder sb = new StringBuilder(name.Length);
            bool gap = false;
            foreach (char c in name.Trim())
            {
                if (char.IsWhiteSpace(c)) gap = true;
                else
                {
                    // Leading whitespace is already trimmed, so a gap is written only between
                    // words. "  Red   Hand " becomes "Red Hand".
                    if (gap && sb.Length > 0) sb.Append(' ');
                    gap = false;
                    sb.Append(c);
                }
            }
            return sb.ToString();
        }

        /// <summary>Whether a cleaned name is one a faction can have: letters, spaces, apostrophes and
        /// hyphens, with at least one letter.</summary>
        public static bool ValidName(string clean)
        {
            // The length is counted in UTF-16 chars of the cleaned name.
            if (clean == null || clean.Length < NameMin || clean.Length > NameMax) return false;
            bool anyLetter = false;
            foreach (char c in clean)
            {
                // Any script's letters count, which is why IdFor can come out empty.
                if (char.IsLetter(c)) anyLetter = true;
                else if (c != ' ' && c != '\'' && c != '-') return false;
            }
            return anyLetter;
        }

        /// <summary>The id a faction is kept under: the lowercase ASCII letters and digits of its name,
        /// decomposed with the non-spacing marks dropped.</summary>
        public static string IdFor(string name)
        {
            // Decomposing first makes an accented letter keep its base letter. "Éclat" becomes
            // "eclat", and "Ash-Wood", "Ash Wood" and "Ashwood" all give "ashwood". Names that
            // differ only in case, spacing, marks or punctuation therefore collide.
            string norm = (name ?? "").Normalize(NormalizationForm.FormD);
            StringBuilder sb = new StringBuilder(norm.Length);
            foreach (char c in norm)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                char l = char.ToLowerInvariant(c);
                if ((l >= 'a' && l <= 'z') || (l >= '0' && l <= '9')) sb.Append(l);
            }
            return sb.ToString();
        }

        /// <summary>Add a faction unless it exists, and give it a leader if it has none.</summary>
        public Faction Seed(string id, string name, string arms, Arms look, string leader, string leaderName, bool lasting)
        {
            Faction f = Get(id);
            if (f == null)
            {
                f = new Faction { Id = id, Name = name, Arms = arms, Look = look, Lasting = lasting };
                Add(f);
            }
            if (f.Look == null) f.Look = look;
            // A leader is set only for a faction with none, and only if the account is in no
            // faction yet. Version rises even when nothing changed.
            if (f.Leader == null && !string.IsNullOrEmpty(leader) && Of(leader) == null)
                Join(f, leader, leaderName ?? "", FactionRank.Leader);
            Version++;
            return f;
        }

        /// <summary>Why a faction cannot be founded by this account with this name and these arms, or
        /// null when it can, with the id it would be kept under.</summary>
        public string CanFound(string account, string name, Arms look, out string id)
        {
            id = null;
            name = Clean(name);
            if (string.IsNullOrEmpty(account)) return "You cannot do that now.";
            if (Of(account) != null) return "You are in a faction already.";
            if (!ValidName(name)) return $"A name of {NameMin} to {NameMax} letters.";
            id = IdFor(name);
            // A name made only of letters outside a to z, such as one in another script, gives an
            // empty id. It then falls back to "f" plus the count plus one, so with 4 factions it
            // is "f5". If that id is already in use, founding is refused as taken.
            if (id.Length == 0) id = "f" + (_all.Count + 1).ToString(CultureInfo.InvariantCulture);
            if (Get(id) != null) return "That name is taken.";
            if (!FactionLook.Valid(look)) return "Those arms cannot be borne.";
            if (BorneBy(look, null) != null) return "Another faction bears those arms.";
            return null;
        }

        /// <summary>Found a faction with a player's own name and arms, with that player as its leader.</summary>
        public string Found(string account, string who, string name, Arms look, out Faction made)
        {
            made = null;
            // CanFound cleans the name itself, so the id is made from the cleaned name, as is the
            // stored name below.
            string none = CanFound(account, name, look, out string id);
            if (none != null) return none;
            made = new Faction { Id = id, Name = Clean(name), Look = FactionLook.Tidy(look) };
            Add(made);
            // Leaves any line before joining, so a new leader is not still asking elsewhere.
            Withdraw(account);
            Join(made, account, who, FactionRank.Leader);
            _chosen.Add(account);
            Version++;
            return null;
        }

        /// <summary>Change the arms a faction is borne in. The leader's right; refused where the arms are
        /// not valid or another faction already bears them.</summary>
        public string SetLook(string actor, Arms look)
        {
            Faction f = Of(actor);
            if (f == null) return "You are in no faction.";
            if (f.RankOf(actor) != FactionRank.Leader) return "Only the leader can do that.";
            if (!FactionLook.Valid(look)) return "Those arms cannot be borne.";
            if (BorneBy(look, f) != null) return "Another faction bears those arms.";
            f.Look = FactionLook.Tidy(look);
            Version++;
            return null;
        }

        /// <summary>Another faction already bearing these arms, when there is one, matched on the
        /// tidied key.</summary>
        Faction BorneBy(Arms look, Faction but)
        {
            // Arms are compared by their tidied key, so two looks that tidy alike count as the
            // same arms. The faction passed as the exception is skipped, so a faction keeps its
            // own arms without a clash.
            string key = FactionLook.Tidy(look).Key;
            foreach (Faction f in _all)
                if (f != but && f.Look != null && FactionLook.Tidy(f.Look).Key == key) return f;
            return null;
        }

        /// <summary>Put a named account of no faction into a faction as a member, taking them out of
        /// wherever they were standing in line.</summary>
        public string Admit(string factionId, string account, string name)
        {
            Faction f = Get(factionId);
            if (f == null) return "There is no such faction.";
            if (string.IsNullOrEmpty(account)) return "Nobody named.";
            if (Of(account) != null) return "They are in a faction already.";
            Withdraw(account);
            Join(f, account, name ?? "", FactionRank.Member);
            _chosen.Add(account);
            Version++;
            return null;
        }

        /// <summary>Take a member out of a faction, and dissolve it when nobody is left and it is not
        /// lasting.</summary>
        public string Expel(string factionId, string account)
        {
            Faction f = Get(factionId);
            if (f == null) return "There is no such faction.";
            if (f.Member(account) == null) return "They are not of that faction.";
            // Removes under the account as stored on the member record, not as it was passed in.
            Remove(f, f.Member(account).Account);
            if (f.Members.Count == 0 && !f.Lasting) Dissolve(f);
            Version++;
            return null;
        }

        /// <summary>Set a member's rank by number: None expels, Leader crowns.</summary>
        public string Place(string factionId, string account, FactionRank rank)
        {
            Faction f = Get(factionId);
            // The conditional access lets the null faction reach its own refusal on the next line.
            FactionMember m = f?.Member(account);
            if (f == null) return "There is no such faction.";
            if (m == null) return "They are not of that faction.";
            if (rank == FactionRank.None) return Expel(factionId, account);
            if (rank == FactionRank.Leader) return Crown(factionId, m.Account, m.Name);
            m.Rank = rank;
            Version++;
            return null;
        }

        /// <summary>Stand an account in line to join a faction.</summary>
        public string Ask(string account, string who, string factionId)
        {
            Faction f = Get(factionId);
            if (string.IsNullOrEmpty(account)) return "You cannot do that now.";
            if (f == null) return "There is no such faction.";
            if (Of(account) != null) return "You are in a faction already.";
            // An account stands in at most one line. Asking again, even at the same faction, first
            // takes them out and then puts them at the end.
            Withdraw(account);
            f.Asks.Add(new FactionAsk { Account = account, Name = who ?? "" });
            _asked[account] = f.Id;
            _chosen.Add(account);
            Version++;
            return null;
        }

        /// <summary>Take an account out of line, wherever they were standing in it.</summary>
        public void Withdraw(string account)
        {
            if (account == null || !_asked.TryGetValue(account, out var id)) return;
            _asked.Remove(account);
            Get(id)?.Asks.RemoveAll(a => string.Equals(a.Account, account, StringComparison.OrdinalIgnoreCase));
            Version++;
        }

        /// <summary>Answer who stands in a faction's line: in on a yes, and taken off the line either
        /// way. Commanders and the leader may answer.</summary>
        public string Answer(string actor, string target, bool yes, out Faction f)
        {
            f = Of(actor);
            if (f == null) return "You are in no faction.";
            if (f.RankOf(actor) < FactionRank.Commander) return "Your rank is too low for that.";
            FactionAsk ask = f.Asks.Find(a => string.Equals(a.Account, target, StringComparison.OrdinalIgnoreCase));
            if (ask == null) return "Nobody asks that now.";
            // The ask is removed before the yes is checked. A target who joined another faction
            // meanwhile is still taken off this line, and the call returns a refusal.
            Withdraw(target);
            if (yes)
            {
                if (Of(target) != null) return "They are in a faction already.";
                // Joins under the account and name as stored in the ask, not as spelled by the
                // answerer.
                Join(f, ask.Account, ask.Name, FactionRank.Member);
            }
            Version++;
            return null;
        }

        /// <summary>Give a member of the actor's faction a rank. Only over someone of a lower rank than
        /// the giver; None expels.</summary>
        public string SetRank(string actor, string target, FactionRank rank)
        {
            Faction f = Of(actor);
            if (f == null) return "You are in no faction.";
            FactionMember giver = f.Member(actor);
            FactionMember on = f.Member(target);
            if (on == null) return "They are not of your faction.";
            if (giver == on) return "Not on yourself.";
            // Ranks are compared by their enum order. A giver can act only on someone strictly
            // below them, never on an equal.
            if (giver.Rank <= on.Rank) return "Your rank is too low for that.";
            switch (rank)
            {
                case FactionRank.None:
                    // Expelling needs Commander or above. The giver stays behind, so this never
                    // empties the faction.
                    if (giver.Rank < FactionRank.Commander) return "Your rank is too low for that.";
                    Remove(f, on.Account);
                    break;
                case FactionRank.Leader:
                    // Handing the faction over: the old leader becomes a commander.
                    if (giver.Rank != FactionRank.Leader) return "Only the leader can do that.";
                    on.Rank = FactionRank.Leader;
                    // Leadership moves rather than doubles: the old leader becomes a commander.
                    giver.Rank = FactionRank.Commander;
                    break;
                default:
                    // Other ranks are the leader's alone. A rank at or above the giver's own is
                    // refused.
                    if (giver.Rank < FactionRank.Leader || rank >= giver.Rank) return "Your rank is too low for that.";
                    on.Rank = rank;
                    break;
            }
            Version++;
            return null;
        }

        /// <summary>Walk away from a faction, and dissolve it with the last of its members.</summary>
        public string Leave(string account, out Faction left, out bool dissolved)
        {
            left = Of(account);
            dissolved = false;
            if (left == null) return "You are in no faction.";
            if (left.RankOf(account) == FactionRank.Leader)
            {
                // A leader may leave only when alone in a faction that is not lasting, and leaving
                // then dissolves it. Otherwise the faction would be left without a leader.
                if (left.Members.Count > 1 || left.Lasting) return "Hand the leadership over first.";
                Dissolve(left);
                dissolved = true;
                return null;
            }
            Remove(left, account);
            Version++;
            return null;
        }

        /// <summary>Declare two factions allied to each other.</summary>
        public string Ally(string a, string b)
        {
            Faction fa = Get(a), fb = Get(b);
            if (fa == null || fb == null || fa == fb) return "There is no such faction.";
            if (fa.Allies.Contains(fb.Id)) return "They are allies already.";
            // The alliance is written on both sides, and Unally removes both, so Allied gives the
            // same answer either way round.
            fa.Allies.Add(fb.Id);
            fb.Allies.Add(fa.Id);
            Version++;
            return null;
        }

        public string Unally(string a, string b)
        {
            Faction fa = Get(a), fb = Get(b);
            if (fa == null || fb == null || !fa.Allies.Contains(fb.Id)) return "They are not allies.";
            fa.Allies.Remove(fb.Id);
            fb.Allies.Remove(fa.Id);
            Version++;
            return null;
        }

        /// <summary>Put a faction under a new leader; the current leader becomes a commander. Refused
        /// where the person is of a different faction.</summary>
        public string Crown(string factionId, string account, string name)
        {
            Faction f = Get(factionId);
            if (f == null) return "There is no such faction.";
            if (string.IsNullOrEmpty(account)) return "Nobody named.";
            Faction from = Of(account);
            if (from != null && from != f) return "They are in another faction.";
            // Every current leader is demoted before the named account is raised, so the faction
            // ends with that account as its only leader. A leader crowned again is demoted and
            // then raised back.
            foreach (FactionMember m in f.Members.Values)
                if (m.Rank == FactionRank.Leader) m.Rank = FactionRank.Commander;
            if (from == null)
            {
                Withdraw(account);
                Join(f, account, name ?? "", FactionRank.Leader);
            }
            else
            {
                f.Members[account].Rank = FactionRank.Leader;
            }
            _chosen.Add(account);
            Version++;
            return null;
        }

        /// <summary>Refresh an account's printed name wherever the book holds one of theirs: their own
        /// membership and their own standing in line.</summary>
        public void Rename(string account, string name)
        {
            if (string.IsNullOrEmpty(account) || string.IsNullOrEmpty(name)) return;
            FactionMember m = Of(account)?.Member(account);
            // Version rises only on a real change, so refreshing to the same name does not mark
            // the book changed.
            if (m != null && m.Name != name) { m.Name = name; Version++; }
            Faction f = AskedOf(account);
            if (f != null)
                foreach (FactionAsk a in f.Asks)
                    if (string.Equals(a.Account, account, StringComparison.OrdinalIgnoreCase) && a.Name != name)
                    {
                        a.Name = name;
                        Version++;
                    }
        }

        void Add(Faction f)
        {
            _all.Add(f);
            // Overwrites an existing entry under the same id. Callers check Get(id) first.
            _byId[f.Id] = f;
        }

        void Join(Faction f, string account, string name, FactionRank rank)
        {
            // Does not take the account out of another faction. Every caller first checks that
            // Of(account) is null.
            f.Members[account] = new FactionMember { Account = account, Name = name ?? "", Rank = rank };
            _of[account] = f.Id;
        }

        void Remove(Faction f, string account)
        {
            f.Members.Remove(account);
            _of.Remove(account);
        }

        void Dissolve(Faction f)
        {
            // Clears every index that points at this faction: its members, its askers, and the
            // ally lists of others. After that no lookup reaches the removed faction.
            foreach (string account in new List<string>(f.Members.Keys)) _of.Remove(account);
            foreach (FactionAsk a in f.Asks) _asked.Remove(a.Account);
            foreach (string ally in f.Allies) Get(ally)?.Allies.Remove(f.Id);
            f.Members.Clear();
            f.Asks.Clear();
            f.Allies.Clear();
            _all.Remove(f);
            _byId.Remove(f.Id);
            Version++;
        }

        public void Clear()
        {
            _all.Clear();
            // Version is raised rather than reset, so observers still see the clear as a change.
            _byId.Clear();
            _of.Clear();
            _asked.Clear();
            _chosen.Clear();
            Version++;
        }

        public JToken Capture()
        {
            JArray list = new JArray();
            foreach (Faction f in _all)
            {
                JObject members = new JObject();
                foreach (FactionMember m in f.Members.Values)
                    members[m.Account] = new JObject { ["r"] = (int)m.Rank, ["n"] = m.Name ?? "" };
                JArray asks = new JArray();
                foreach (FactionAsk a in f.Asks)
                    asks.Add(new JObject { ["a"] = a.Account, ["n"] = a.Name ?? "" });
                JObject o = new JObject
                {
                    ["id"] = f.Id,
                    ["name"] = f.Name,
                    ["arms"] = f.Arms,
                    ["members"] = members,
                    ["asks"] = asks,
                    ["allies"] = new JArray(new List<string>(f.Allies).ToArray())
                };
                // Written only when true. Restore reads a missing flag as false.
                if (f.Lasting) o["lasting"] = true;
                if (f.Look != null) o["look"] = FactionLook.ToJson(f.Look);
                list.Add(o);
            }
            return new JObject
            {
                ["factions"] = list,
                ["chosen"] = new JArray(new List<string>(_chosen).ToArray())
            };
        }

        public void Restore(JToken data)
        {
            // Starts empty. Data that is not a JSON object leaves the book empty.
            Clear();
            if (!(data is JObject o)) return;
            if (o["factions"] is JArray list)
                foreach (JToken it in list)
                {
                    if (!(it is JObject f)) continue;
                    string id = (string)f["id"];
                    // Of two factions with the same id, only the first is loaded.
                    if (string.IsNullOrEmpty(id) || Get(id) != null) continue;
                    Faction made = new Faction { Id = id, Name = (string)f["name"] ?? id, Arms = (string)f["arms"] ?? "", Lasting = (bool?)f["lasting"] ?? false, Look = FactionLook.FromJson(f["look"]) };
                    Add(made);
                    if (f["members"] is JObject ms)
                        foreach (var p in ms.Properties())
                        {
                            // An account already placed by an earlier faction in the list is
                            // skipped, so after loading each account is still of at most one
                            // faction.
                            if (string.IsNullOrEmpty(p.Name) || Of(p.Name) != null) continue;
                            if (!(p.Value is JObject m)) continue;
                            // A missing rank reads as 1, and any stored rank is clamped to the
                            // range 1 to 4. A stored 9 loads as 4, and a stored 0 as 1, so no
                            // loaded member has the rank None.
                            Join(made, p.Name, (string)m["n"] ?? "", (FactionRank)Math.Max(1, Math.Min(4, ((int?)m["r"] ?? 1))));
                        }
                    if (f["allies"] is JArray al)
                        foreach (JToken a in al)
                            if (!string.IsNullOrEmpty((string)a)) made.Allies.Add((string)a);
                    if (f["asks"] is JArray aks)
                        foreach (JToken a in aks)
                        {
                            string account = (string)a["a"];
                            // An account is kept only in the first line that names it, and only if
                            // it is of no faction by then.
                            if (string.IsNullOrEmpty(account) || _asked.ContainsKey(account) || Of(account) != null) continue;
                            made.Asks.Add(new FactionAsk { Account = account, Name = (string)a["n"] ?? "" });
                            _asked[account] = made.Id;
                        }
                }
            // Allies are pruned only after every faction is loaded, because an ally may come later
            // in the list. Ids of unknown factions, and a faction's own id, are dropped.
            foreach (Faction f in _all) f.Allies.RemoveWhere(a => Get(a) == null || a == f.Id);
            if (o["chosen"] is JArray ch)
                foreach (JToken a in ch)
                    if (!string.IsNullOrEmpty((string)a)) _chosen.Add((string)a);
            Version++;
        }
    }

    /// <summary>
    /// The tabard a faction's body wears: put on and taken off a body's outfit, recognised by its
    /// thing id.
    /// </summary>
    public static class FactionCoat
    {
        /// <summary>The tabard, by its thing id.</summary>
        public const string TabardId = "thing/Tabard";

        static Player.Outfit OutfitOf(Player.Character body)
        {
            if (body == null) return null;
            // Looks on the body first, then in its children, including inactive ones.
            return body.TryGetComponent<Player.Outfit>(out Player.Outfit o)
                ? o
                : body.GetComponentInChildren<Player.Outfit>(true);
        }

        /// <summary>Put the coat on a body, taking off a piece already worn on its layer first. Refused
        /// where the coat is already the one there.</summary>
        public static bool Wear(Player.Character body)
        {
            Player.Outfit outfit = OutfitOf(body);
            GameObject prefab = Saving.Content.Prefab(TabardId);
            // The prefab's piece is read only to learn the layer the tabard is worn on.
            Player.ArmorPiece coat = prefab != null ? prefab.GetComponentInChildren<Player.ArmorPiece>(true) : null;
            if (outfit == null || coat == null) return false;
            Player.ArmorPiece on = outfit.On(coat.layer);
            // Already wearing the tabard on that layer: nothing changes and the call returns
            // false.
            if (on != null && Is(on)) return false;
            // Through the inventory on a player's body.
            if (on != null && body is Player.PlayerMovement) Player.CharacterInventory.Of(body)?.TakeOff(on);
            GameObject made = Object.Instantiate(prefab, body.transform.position, Quaternion.identity);
            Player.ArmorPiece fresh = made.GetComponentInChildren<Player.ArmorPiece>(true);
            if (fresh == null || !outfit.Wear(fresh, out var displaced))
            {
                // The new instance is destroyed when it cannot be worn, so no loose tabard is left
                // in the scene.
                Object.Destroy(made);
                return false;
            }
            foreach (Player.ArmorPiece d in displaced)
                if (d != null) Object.Destroy(RootOf(d).gameObject);
            Told(body);
            return true;
        }

        /// <summary>Take the coat off a body, from every layer it is worn on. Refused where nothing of
        /// the coat is worn there.</summary>
        public static bool Strip(Player.Character body)
        {
            Player.Outfit outfit = OutfitOf(body);
            bool any = false;
            if (outfit == null) return false;
            // A copy, since taking a piece off changes the worn list.
            foreach (Player.ArmorPiece piece in new List<Player.ArmorPiece>(outfit.Worn))
            {
                if (piece == null || !Is(piece)) continue;
                foreach (Player.ArmorPiece dropped in outfit.TakeOff(piece))
                    if (dropped != null) Object.Destroy(RootOf(dropped).gameObject);
                any = true;
            }
            if (any) Told(body);
            return any;
        }

        static bool Is(Player.ArmorPiece piece)
        {
            return Saving.Content.ThingId(RootOf(piece).gameObject) == TabardId;
        }

        static Transform RootOf(Player.ArmorPiece piece)
        {
            Player.ItemPickup pickup = piece.GetComponentInParent<Player.ItemPickup>();
            // The item's root is the nearest ItemPickup above the piece, or the piece itself where
            // there is none.
            return pickup != null ? pickup.transform : piece.transform;
        }

        /// <summary>Mark the body's network entity as changed, where online and deciding.</summary>
        static void Told(Player.Character body)
        {
            // Nothing is marked offline, or on a side that does not decide.
            if (!Net.Authority.Online || !Net.Authority.Decides) return;
            Net.Wire.NetId id = Net.Replication.NetEntities.IdOf(body.gameObject);
            // A body with no network id is left unmarked.
            if (!id.IsNone) Net.Replication.NetEntities.Touch(id);
        }
    }
}
