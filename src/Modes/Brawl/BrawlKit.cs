/*
 * Holds the brawl mode's tables of weapons, armour pieces, harness looks and shields, and turns a
 * chosen weapon, shield, pieces and carried things into a loadout record put on a living body. The
 * weapon and piece lists are built lazily: the built-in names come first, then active mod entries
 * capped at ShieldBase. Positions in these lists serve as the indices every other method takes.
 * Piece names resolve through the SameAs aliases and the Makes variants, and Settle and Wearable
 * prune a set of pieces by layer, pairwise Clash and Outfit rules. Pack fits the weapon, shield
 * and carried things into five body slots, largest first, by backtracking. Record turns that into
 * a LoadoutRecord, and Put gears the body and refills its health and stamina.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Alpha;
using static Core.Enums;
using Modding;
using MyBox;
using Net;
using Player;
using Saving;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// The brawl's kit: weapons, armour pieces, shields and harness looks,
    /// and the means of putting a loadout on a body.
    /// </summary>
    public static class BrawlKit
    {
        /// <summary>
        /// Item ids that Bandages tops up; BandagesEach is the bandage target outside ranked or
        /// gunfight play.
        /// </summary>
        public const string BandageId = "item/Bandage";
        public const int BandagesEach = 3;
        public const string PhialId = "item/HealingTincture";
        public const string StitchKitId = "item/SurgeonsKit";

        /// <summary>
        /// Our weapons followed by the active mods' weapons. Built when first
        /// asked, so a selected mod is already in the list.
        /// </summary>
        public static string[] Weapons =>
            _weapons ?? (_weapons = Modded(OurWeapons, Mods.Weapons, ShieldBase, "weapons"));

        /// <summary>
        /// Cached result of Modded. It stays null until Weapons is first read and again after
        /// ResetStatics, so the mods active at that first read decide what each index names.
        /// </summary>
        private static string[] _weapons;

        /// <summary>
        /// A named look and the piece names it asks for. Names may be old aliases, which PieceIndex
        /// resolves; PiecesOf drops names it cannot resolve.
        /// </summary>
        public sealed class Harness
        {
            public string Name;
            public string[] Pieces;
        }

        /// <summary>
        /// Only the last harness is dev-only. With the 20 harnesses listed, index 19 is dev-only.
        /// </summary>
        public static bool DevOnly(int harness) =>
            harness == Harnesses.Length - 1;

        /// <summary>
        /// The count a picker may offer; with 20 harnesses, HarnessesFor(false) is 19, so indices 0
        /// to 18 exclude the dev-only look.
        /// </summary>
        public static int HarnessesFor(bool dev) =>
            dev ? Harnesses.Length : Harnesses.Length - 1;

        /// <summary>
        /// Shorthand for building the Harnesses table.
        /// </summary>
        private static Harness H(string name, params string[] pieces) =>
            new Harness { Name = name, Pieces = pieces };

        /// <summary>
        /// Built like Weapons: built-in names, then mod pieces, capped at the same ShieldBase
        /// count.
        /// </summary>
        public static string[] Pieces =>
            _pieces ?? (_pieces = Modded(OurPieces, Mods.Pieces, ShieldBase, "pieces"));

        /// <summary>
        /// True only for a name that is a key of Makes, that is a variant; out-of-range indices
        /// give false.
        /// </summary>
        public static bool IsMake(int piece) =>
            piece >= 0 && piece < Pieces.Length && Makes.ContainsKey(Pieces[piece]);

        /// <summary>
        /// Maps a variant to the index of its plain piece, so NobleSabatons gives
        /// PieceIndex("Sabatons"). Non-variants and out-of-range values come back unchanged, and a
        /// plain name missing from Pieces gives -1.
        /// </summary>
        public static int PlainOf(int piece) =>
            piece >= 0 && piece < Pieces.Length && Makes.TryGetValue(Pieces[piece], out var v)
                ? PieceIndex(v.Plain) : piece;

        /// <summary>
        /// Lists the plain piece first, then every variant of it. Both Sabatons and NobleSabatons
        /// give Sabatons followed by NobleSabatons.
        /// </summary>
        public static List<int> MakesOf(int piece)
        {
            var plain = PlainOf(piece);
            var all = new List<int> { plain };
            // Guards the Pieces[plain] read below. A -1 from PlainOf returns a one-element list
            // holding -1.
            if (plain < 0 || plain >= Pieces.Length) return all;
            foreach (var kv in Makes)
                if (kv.Value.Plain == Pieces[plain])
                {
                    // Variants whose names do not resolve to an entry are skipped.
                    var i = PieceIndex(kv.Key);
                    if (i >= 0) all.Add(i);
                }
            return all;
        }

        /// <summary>
        /// Non-variants and out-of-range indices get the label "Plain".
        /// </summary>
        public static string MakeName(int piece) =>
            piece >= 0 && piece < Pieces.Length && Makes.TryGetValue(Pieces[piece], out var v)
                ? v.Made : "Plain";

        /// <summary>
        /// The entry a piece name resolves to, old names included, or -1.
        /// </summary>
        public static int PieceIndex(string name)
        {
            // Null or empty names give -1 before any lookup.
            if (string.IsNullOrEmpty(name)) return -1;
            // The alias is applied once, so LegsHoseWoad becomes Hose before the lookup.
            if (SameAs.TryGetValue(name, out var same)) name = same;
            // Shares the _pieceAt cache with PieceOfName.
            return At(ref _pieceAt, Pieces, name);
        }

        /// <summary>
        /// Neither WeaponIndex nor PieceOfName applies SameAs, so an old name gives -1 here unless
        /// that exact name is in the list.
        /// </summary>
        public static int WeaponIndex(string name) => At(ref _weaponAt, Weapons, name);
        public static int PieceOfName(string name) => At(ref _pieceAt, Pieces, name);

        /// <summary>
        /// Strips the six-character "thing/" prefix, so "thing/Hose" gives the index of Hose. A
        /// bare "thing/" fails the length check and gives -1.
        /// </summary>
        public static int PieceOfId(string id) =>
            id != null && id.StartsWith("thing/", StringComparison.Ordinal) && id.Length > 6
                ? PieceOfName(id.Substring(6)) : -1;

        /// <summary>
        /// Name-to-index maps, built from the current lists on first lookup and cleared with them
        /// in ResetStatics.
        /// </summary>
        private static Dictionary<string, int> _weaponAt, _pieceAt;

        /// <summary>First in the list, by Ordinal, wins.</summary>
        private static int At(ref Dictionary<string, int> places, string[] list, string name)
        {
            // Built once per list. A null entry is skipped, and a repeated name keeps its first
            // index.
            if (places == null)
            {
                places = new Dictionary<string, int>(list.Length, StringComparer.Ordinal);
                for (var i = 0; i < list.Length; i++)
                    if (list[i] != null && !places.ContainsKey(list[i])) places.Add(list[i], i);
            }
            // A null name returns -1 without touching the dictionary, which would throw on a null
            // key.
            return name != null && places.TryGetValue(name, out var at) ? at : -1;
        }

        /// <summary>
        /// The inverse of PieceOfId: it prefixes "thing/" to the entry's name, or gives null out of
        /// range.
        /// </summary>
        public static string PieceId(int i) =>
            i >= 0 && i < Pieces.Length ? "thing/" + Pieces[i] : null;

        /// <summary>
        /// Unity calls this at subsystem registration, before the first scene loads, so lists built
        /// in an earlier play session are rebuilt on their next use.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        public static void Forget()
        {
            ResetStatics();
        }

        /// <summary>
        /// The lists and the index maps are cleared together, because cached indices only make
        /// sense against the list they were built from.
        /// </summary>
        private static void ResetStatics()
        {
            // _made is sized from Pieces.Length, so it must be dropped along with _pieces.
            _made = null;
            _weapons = null;
            _pieces = null;
            _weaponAt = null;
            _pieceAt = null;
            _weaponSizes = null;
        }

        /// <summary>
        /// Every piece's armour, looked up on demand and kept.
        /// </summary>
        private static ArmorPiece[] _made;
        /// <summary>
        /// Loads the piece's prefab by id and keeps the first ArmorPiece among its children,
        /// inactive ones included. A null result is not remembered, so a missing prefab is looked
        /// up again on each call.
        /// </summary>
        public static ArmorPiece ArmourOf(int i)
        {
            if (i < 0 || i >= Pieces.Length) return null;
            // Allocated at the current list length; ResetStatics clears it when the list goes.
            if (_made == null) _made = new ArmorPiece[Pieces.Length];
            if (_made[i] == null)
            {
                var prefab = Content.Prefab(PieceId(i));
                _made[i] = prefab != null ? prefab.GetComponentInChildren<ArmorPiece>(true) : null;
            }
            return _made[i];
        }

        public static ArmorLayer LayerOf(int i)
        {
            // A piece with no armour counts as ArmorLayer.None.
            var piece = ArmourOf(i);
            return piece is null ? ArmorLayer.None : piece.layer;
        }

        public static string PieceName(int i)
        {
            // Display name comes from the Called table first, then the prefab's displayName, then
            // the spaced entry name; out of range gives "".
            if (i >= 0 && i < Pieces.Length && Called.TryGetValue(Pieces[i], out var called)) return called;
            var piece = ArmourOf(i);
            if (piece != null && !string.IsNullOrEmpty(piece.displayName)) return piece.displayName;
            return i >= 0 && i < Pieces.Length ? Spaced(Pieces[i]) : "";
        }

        /// <summary>
        /// The pieces a harness names, one per layer, settled into a
        /// wearable set.
        /// </summary>
        public static List<int> PiecesOf(int harness)
        {
            var list = new List<int>();
            // Out-of-range harnesses give an empty list.
            if (harness < 0 || harness >= Harnesses.Length) return list;
            foreach (var name in Harnesses[harness].Pieces)
            {
                // Names resolve through PieceIndex, so the aliases in Harnesses such as
                // LegsHoseWoad and TunicRusset find their current entries.
                var i = PieceIndex(name);
                // Keeps the first piece for each layer in harness order. Later pieces on a taken
                // layer, duplicate indices and unresolved names are skipped.
                if (i >= 0 && !list.Contains(i) && !list.Exists(o => LayerOf(o) == LayerOf(i)))
                    list.Add(i);
            }
            // Layer uniqueness alone does not rule out a Clash or an Outfit refusal, so Settle
            // prunes further.
            Settle(list);
            return list;
        }

        /// <summary>
        /// Drops pieces until the rest can be worn together: first one whose
        /// removal makes the set wearable, else the outermost. <paramref name="keep"/>
        /// goes last.
        /// </summary>
        public static void Settle(List<int> pieces, int keep = -1)
        {
            // Pieces with no armour are removed first, because Wearable fails outright on them.
            pieces.RemoveAll(p => ArmourOf(p) == null);
            // Each round removes one piece, for at most 32 rounds, so a longer unwearable list can
            // still end unwearable.
            for (var round = 0; round < 32 && !Wearable(pieces, out _); round++)
            {
                // In each round, the first piece other than keep whose removal alone makes the set
                // wearable is dropped. Otherwise the piece checked so far with the highest
                // Outfit.Order is dropped. With a mail coif before a mail aventail, removing the
                // coif fixes the clash, so the coif goes.
                var drop = -1;
                foreach (var p in pieces)
                {
                    if (p == keep) continue;
                    var without = new List<int>(pieces);
                    without.Remove(p);
                    if (Wearable(without, out _))
                    {
                        drop = p;
                        break;
                    }
                    if (drop < 0 || Outfit.Order(LayerOf(p)) > Outfit.Order(LayerOf(drop)))
                        drop = p;
                }
                // When no other piece is a candidate, keep itself is dropped.
                if (drop < 0) drop = keep;
                if (drop < 0) return;
                pieces.Remove(drop);
            }
        }

        /// <summary>
        /// Checks run in order: every index has armour, no two share a layer, no pair clashes in
        /// either order, and each piece is allowed by Outfit over what lies beneath it. The first
        /// failure sets reason; an empty list is wearable with a null reason.
        /// </summary>
        public static bool Wearable(IReadOnlyList<int> pieces, out string reason)
        {
            reason = null;
            var worn = new List<ArmorPiece>();
            foreach (var p in pieces)
            {
                var piece = ArmourOf(p);
                if (piece == null)
                {
                    reason = "Not a piece.";
                    return false;
                }
                if (worn.Exists(m => m.layer == piece.layer))
                {
                    reason = "Two pieces in one place.";
                    return false;
                }
                worn.Add(piece);
            }
            // Sorting by Outfit.Order makes the under list at each step hold exactly the pieces
            // ordered before the current one.
            worn.Sort((a, b) => Outfit.Order(a.layer).CompareTo(Outfit.Order(b.layer)));
            // Both orders are tried because Clash judges its first argument against its second,
            // and the rules are one-sided.
            for (var h = 0; h < worn.Count; h++)
                for (var i = 0; i < worn.Count; i++)
                {
                    if (h == i) continue;
                    var clash = Clash(worn[h], worn[i]);
                    if (clash != null)
                    {
                        reason = clash;
                        return false;
                    }
                }
            var under = new List<ArmorPiece>();
            foreach (var piece in worn)
            {
                if (!Outfit.Allows(piece, under, out var why))
                {
                    // Outfit's reason is prefixed with the piece's name from Outfit.Named.
                    reason = Outfit.Named(piece) + " " + why;
                    return false;
                }
                under.Add(piece);
            }
            return true;
        }

        /// <summary>
        /// Uses the root object's name with "(Clone)" removed, so an instance compares like its
        /// prefab against Clothes, Gowns and BevorHelmets.
        /// </summary>
        private static string NameOf(ArmorPiece a) =>
            a != null ? a.transform.root.name.Replace("(Clone)", "").Trim() : "";

        /// <summary>Why <paramref name="a"/> cannot be worn with
        /// <paramref name="b"/>, or null.</summary>
        public static string Clash(ArmorPiece a, ArmorPiece b)
        {
            // a is the piece being judged, and b is what it is worn with.
            if (a == null || b == null) return null;
            var name = NameOf(a);
            var other = NameOf(b);
            // Relies on the Kind order: a coif of Leather or below clashes with a helmet of Mail
            // or above.
            if (a.layer == ArmorLayer.Coif && a.material <= ArmorPiece.Kind.Leather
                && b.layer == ArmorLayer.Helmet && b.material >= ArmorPiece.Kind.Mail)
                return "A hood does not go under a steel helmet.";
            if (a.layer == ArmorLayer.Coif && a.material == ArmorPiece.Kind.Mail && b.layer == ArmorLayer.Aventail)
                return "The aventail hangs where the mail coif would.";
            if (a.layer == ArmorLayer.Coif && a.material == ArmorPiece.Kind.Mail && b.layer == ArmorLayer.Standard)
                return "The mail coif already covers the neck.";
            if (a.layer == ArmorLayer.Aventail && b.layer is ArmorLayer.Standard or ArmorLayer.Bevor)
                return "The aventail already covers the neck.";
            // The helmet's name must start with Kettlehat, Sallet or Skullcap. SalletTailed and
            // KettlehatBroad pass, while Barbute is refused.
            if (a.layer == ArmorLayer.Bevor && b.layer == ArmorLayer.Helmet
                && Array.FindIndex(BevorHelmets, h => other.StartsWith(h)) < 0)
                return "A bevor goes with a sallet, a kettle hat or a skullcap.";
            // The pattern "Mail or Plate" binds to the is, so this reads: listed clothing worn
            // with a mail or plate layer.
            if (Clothes.Contains(name) && b.layer is ArmorLayer.Mail or ArmorLayer.Plate)
                return "That goes under the harness, not over it.";
            // && binds before ||. This matches a listed gown with mail or plate, or CoatSheepskin
            // with plate only.
            if (Gowns.Contains(name) && b.layer is ArmorLayer.Mail or ArmorLayer.Plate
                || name == "CoatSheepskin" && b.layer == ArmorLayer.Plate)
                return "A gown is not worn over the harness.";
            return null;
        }

        /// <summary>
        /// Cached result of Modded for pieces, cleared in ResetStatics.
        /// </summary>
        private static string[] _pieces;

        /// <summary>
        /// Variants of a plain piece: the plain piece's name and the
        /// variant's own label.
        /// </summary>
        private static readonly Dictionary<string, (string Plain, string Made)> Makes =
            new Dictionary<string, (string Plain, string Made)>
            {
                { "NobleGreatBascinet", ("GreatBascinet", "Gilt edges") },
                { "NobleGreatBascinetVisor", ("GreatBascinetVisor", "Gilt edges") },
                { "NobleKastenbrust", ("Kastenbrust", "Gilt edges") },
                { "NobleSabatons", ("Sabatons", "Gilt edges") },
                { "NobleGauntlets", ("Gauntlets", "Gilt edges") },
                { "NobleJupon", ("Jupon", "Gold work") },

                { "BrigandineVelvet", ("Brigandine", "Velvet cover") },
                { "DoubletMiparti", ("DoubletBlack", "Mi-parti") },
                { "LegsHoseMiparti", ("Hose", "Mi-parti") },
                { "BeltPurse", ("Belt", "With purse") },
                { "BreastplateFauld", ("Breastplate", "With fauld") },
            };

        /// <summary>
        /// Fixed display names for these entries, taking precedence over the prefab's displayName
        /// in PieceName.
        /// </summary>
        private static readonly Dictionary<string, string> Called = new Dictionary<string, string>
        {
            { "HoodLiripipeGreen", "Hood with liripipe" },
            { "DoubletBlack", "Doublet" },
            { "TunicGrey", "Wool tunic" },
            { "TunicShortWalnut", "Short tunic" },
            { "HouppelandeScarlet", "Houppelande" },
            { "HoodLiveryBlue", "Livery hood" },
            { "ApronLinenMan", "Linen apron" },
            { "ApronSmith", "Smith's apron" },
            { "SmockLinen", "Linen smock" },
            { "MinerSmock", "Miner's smock" },
            { "MinerArschleder", "Miner's arse-leather" },
            { "CassockSurplice", "Cassock and surplice" },
            { "HabitBenedictine", "Benedictine habit" },
            { "HabitFranciscan", "Franciscan habit" },
            { "CowlBlack", "Black cowl" },
            { "GownBurgher", "Burgher's gown" },
            { "CoatNoble", "Noble's coat" },
            { "CoatHalena", "Halena coat" },
            { "PilgrimCloak", "Pilgrim's cloak" },
        };

        /// <summary>Clothing worn under the harness, never over it.</summary>
        private static readonly HashSet<string> Clothes = new HashSet<string>
        {
            "DoubletBlack", "DoubletMiparti", "TunicGrey", "TunicShortWalnut",
            "JacketDagged", "VestSheepskin", "SmockLinen", "MinerSmock",
            "CassockSurplice", "HabitBenedictine", "HabitFranciscan",
        };

        /// <summary>Gowns and coats, not worn over the harness.</summary>
        private static readonly HashSet<string> Gowns = new HashSet<string>
        {
            "HouppelandeScarlet", "GownBurgher", "CoatNoble", "CoatHalena",
        };

        /// <summary>Helmets a bevor goes with.</summary>
        private static readonly string[] BevorHelmets =
            { "Kettlehat", "Sallet", "Skullcap" };

        /// <summary>
        /// Built-in weapon names, which always head Weapons; a name's position here is its weapon
        /// index. Reordering changes which weapon every stored index names.
        /// </summary>
        private static readonly string[] OurWeapons =
        {
            "Longsword", "Noblelongsword", "BastardSword", "Greatsword", "Estoc", "Messer", "Falchion",
            "Shortsword", "Nobleshortsword", "Handaxe", "Hatchet", "BeardedAxe", "Longaxe", "Cleaver",
            "Mace", "Noblemace", "Morningstar", "Warhammer", "WarPick", "Club", "Cudgel", "StuddedClub",
            "Mallet", "Hammer", "SledgeHammer", "RondelDagger", "BallockDagger", "Baselard", "Knife",
            "Spear", "Noblespear", "BoarSpear", "Halberd", "Bill", "Billhook", "Glaive", "Bardiche",
            "Poleaxe", "Noblepoleaxe", "Polehammer", "Quarterstaff", "Pitchfork", "Scythe", "Hoe",
            "Shovel", "Pickaxe", "Sickle", "Flamberge", "Zweihander", "Throwingaxe", "SmithHammer",
            "Skinningknife", "Nobleskinningknife", "TableKnife", "Auger", "Javelin", "Longbow",
            "StrongBow", "Crossbow", "HuntingCrossbow", "HeavyArbalest", "Stick", "DevPolehammer",
            "LongswordWaster", "Federschwert", "ShortswordWaster", "DaggerWaster", "PaddedSpear",
            "WoodenMace", "CrowBow", "Pike", "Saber", "InlaidSaber", "Valaska", "Flail", "Kropac",
            "GrosseMesser", "Ahlspiess", "Bauernwehr", "HandCannon", "Quiver", "BoltCase", "Lute",
            "Recorder", "Organ", "Warhorn", "Nakers", "SerpentHalberd",
        };

        /// <summary>
        /// The harnesses - looks chosen as a whole. The last one is for
        /// development only.
        /// </summary>
        public static readonly Harness[] Harnesses =
        {
            H("Shirt and hose", "ShirtLinen", "LegsHoseWoad", "Turnshoes"),
            H("Peasant", "FeltHat", "ShirtLinen", "TunicRusset", "LegsHoseWoad", "Turnshoes", "BeltPurse"),
            H("Herdsman", "HoodLiripipeGreen", "ShirtLinen", "VestSheepskin", "LegsWraps", "Krpce", "Mittens"),
            H("Burgher", "Chaperon", "DoubletBlack", "HouppelandeScarlet", "LegsHoseMiparti", "Poulaines"),
            H("Skullcap and leather", "ArmingCap", "Skullcap", "LeatherJerkin", "Surcoat", "Hose", "Boots", "Gloves"),
            H("Combed kettle hat", "ArmingCap", "KettlehatComb", "PaddedCollar", "PaddedJack", "Hose", "Boots"),
            H("Broad kettle hat", "ArmingCap", "KettlehatBroad", "MailCoif", "Gambeson", "Hose", "Boots"),
            H("Kettle hat and mail", "ArmingCap", "MailCoif", "Kettlehat", "Gambeson", "MailShirt", "Tabard", "Hose", "Boots", "Belt"),
            H("Eyeslit kettle hat", "ArmingCap", "KettlehatEyeslits", "MailCoif", "Gambeson", "MailShirt", "Hose", "Boots"),
            H("Barbute and scale", "ArmingCap", "Barbute", "MailStandard", "PaddedCollar", "PaddedJack", "ScaleVest", "Hose", "Boots", "Cloak"),
            H("Y-barbute and mail", "ArmingCap", "BarbuteY", "MailCoif", "Gambeson", "MailShirt", "Surcoat", "Hose", "Boots", "Gloves"),
            H("Arched barbute", "ArmingCap", "BarbuteArched", "PaddedCollar", "PaddedJack", "BrigandineVelvet", "Hose", "Boots", "Gloves", "Belt"),
            H("Tailed sallet", "ArmingCap", "SalletTailed", "Bevor", "Gambeson", "Brigandine", "Hose", "Boots", "Gloves"),
            H("Sallet and brigandine", "ArmingCap", "Sallet", "Bevor", "PaddedCollar", "Gambeson", "Brigandine", "Hose", "Boots", "Gloves", "Sash"),
            H("Bascinet and breastplate", "ArmingCap", "Bascinet", "BascinetVisor", "MailAventail", "Plume", "Gambeson", "MailShirt", "Breastplate", "Pauldrons", "Rondels", "Hose", "Boots", "Gloves", "Belt"),
            H("Hounskull bascinet", "ArmingCap", "Bascinet", "HounskullVisor", "MailAventail", "Gambeson", "Haubergeon", "Breastplate", "Hose", "Boots", "Gauntlets"),
            H("Visored sallet", "ArmingCap", "Sallet", "SalletVisor", "Gambeson", "Haubergeon", "BreastplateFauld", "Pauldrons", "Hose", "Boots", "MittenGauntlets", "Jupon"),
            H("Great bascinet", "ArmingCap", "GreatBascinet", "GreatBascinetVisor", "HighBevor", "Gambeson", "MailShirt", "Kastenbrust", "Spaulders", "Hose", "Sabatons", "Gauntlets", "Plume"),
            H("Noble's harness", "ArmingCap", "NobleGreatBascinet", "NobleGreatBascinetVisor", "Gambeson", "Haubergeon", "NobleKastenbrust", "Spaulders", "Rondels", "Hose", "NobleSabatons", "NobleGauntlets", "NobleJupon"),
            H("Milanese harness", "ArmingCap", "DevMilanBascinet", "MilanVisor", "MilanPlume", "Gambeson", "MilanBreastplate", "MilanPauldrons", "MilanCape", "Hose", "MilanSabatons", "MilanGauntlets"),
        };

        /// <summary>
        /// Built-in piece names, which always head Pieces; each name with "thing/" before it is the
        /// prefab id that ArmourOf and Record load.
        /// </summary>
        private static readonly string[] OurPieces =
        {
            "ArmingCap", "CoifLinen", "FeltCap", "FeltHat", "FurHat", "HatTall", "Chaperon",
            "HoodLiripipeGreen", "MinerHood", "PaddedCollar", "MailCoif", "MailStandard",
            "Skullcap", "Kettlehat", "KettlehatBroad", "KettlehatComb", "KettlehatEyeslits",
            "Barbute", "BarbuteArched", "BarbuteY", "Sallet", "SalletTailed", "SalletVisor",
            "Bascinet", "BascinetVisor", "HounskullVisor", "MailAventail",
            "GreatBascinet", "GreatBascinetVisor", "NobleGreatBascinet", "NobleGreatBascinetVisor",
            "Bevor", "HighBevor", "Plume",
            "ShirtLinen", "Hose", "LegsHoseMiparti", "LegsWraps", "ArmingDoublet",
            "DoubletBlack", "DoubletMiparti", "TunicGrey", "TunicShortWalnut", "JacketDagged",
            "VestSheepskin", "CoatSheepskin", "HouppelandeScarlet", "LeatherJerkin", "PaddedJack",
            "Gambeson", "MailShirt", "Haubergeon", "ScaleVest", "Brigandine", "BrigandineVelvet",
            "Breastplate", "BreastplateFauld", "Kastenbrust", "NobleKastenbrust", "Pauldrons",
            "Spaulders", "Rondels", "Surcoat", "Jupon", "NobleJupon", "Tabard", "Belt", "BeltPurse",
            "Sash", "Cloak", "Turnshoes", "Krpce", "AnkleBoots", "Boots", "RidingBoots", "Poulaines",
            "Sabatons", "NobleSabatons",
            "Gloves", "Mittens", "Gauntlets", "MittenGauntlets", "NobleGauntlets",
            "ApronLinenMan", "ApronSmith", "SmockLinen", "MinerSmock", "MinerArschleder",
            "CassockSurplice", "HabitBenedictine", "HabitFranciscan", "CowlBlack", "HoodLiveryBlue",
            "GownBurgher", "CoatNoble", "CoatHalena", "PilgrimCloak",
            "DevCrown", "DevHolyCrown", "DevCrownedBascinet", "DevCrownedSallet", "DevRoyalMantle",
            "DevMilanBascinet", "MilanVisor", "MilanBreastplate", "MilanPauldrons", "MilanGauntlets",
            "MilanSabatons", "MilanBascinet", "MilanPlume", "MilanHorns", "MilanCape",
            "DoubletConfederate",
        };

        /// <summary>
        /// Old piece names and the entry each now resolves to.
        /// </summary>
        private static readonly Dictionary<string, string> SameAs = new Dictionary<string, string>
        {
            { "HoodLiripipeRed", "HoodLiripipeGreen" },
            { "LegsHoseWoad", "Hose" },
            { "DoubletMadder", "DoubletBlack" },
            { "TunicMadder", "TunicGrey" },
            { "TunicRusset", "TunicGrey" },
            { "TunicWoad", "TunicGrey" },
            { "HouppelandeWoad", "HouppelandeScarlet" },
            { "DoubletLiveryBlueBlack", "DoubletMiparti" },
            { "DoubletLiveryBlueWhite", "DoubletMiparti" },
            { "DoubletLiveryBlueYellow", "DoubletMiparti" },
            { "DoubletLiveryRedWhite", "DoubletMiparti" },
            { "LegsHoseLiveryBlueBlack", "LegsHoseMiparti" },
            { "LegsHoseLiveryBlueWhite", "LegsHoseMiparti" },
            { "LegsHoseLiveryBlueYellow", "LegsHoseMiparti" },
            { "LegsHoseLiveryRedWhite", "LegsHoseMiparti" },
            { "HoodLiveryRed", "HoodLiveryBlue" },
        };

        /// <summary>
        /// Weapons no longer offered.
        /// </summary>
        private static readonly HashSet<string> Withdrawn = new HashSet<string>
        {
            "Flamberge", "Zweihander", "HandCannon",
        };

        /// <summary>
        /// Ranged weapons and their ammunition.
        /// </summary>
        private static readonly HashSet<string> Bows = new HashSet<string>
        {
            "Longbow", "StrongBow", "CrowBow", "Crossbow", "HuntingCrossbow",
            "HeavyArbalest", "HandCannon", "Quiver", "BoltCase",
        };

        /// <summary>Carried, never held.</summary>
        private static readonly HashSet<string> NeverHeld = new HashSet<string>
        {
            "Quiver", "BoltCase",
        };

        /// <summary>
        /// Thrown weapons.
        /// </summary>
        private static readonly HashSet<string> Throwers = new HashSet<string>
        {
            "Throwingaxe", "Javelin",
        };

        /// <summary>
        /// Holds one entry, checked through KindOf by Pike.
        /// </summary>
        private static readonly HashSet<string> Pikes = new HashSet<string>
        {
            "Pike",
        };

        /// <summary>
        /// KiteShield gives 8, Pavise 12, and any other or out-of-range shield 1; ThingLevel uses
        /// this for shield codes.
        /// </summary>
        public static int ShieldLevel(int i) =>
            i < 0 || i >= Shields.Length ? 1 : Shields[i] switch
            {
                "KiteShield" => 8,
                "Pavise" => 12,
                _ => 1,
            };

        /// <summary>
        /// -1 or any out-of-range index reads "No shield".
        /// </summary>
        public static string ShieldName(int i) =>
            i >= 0 && i < Shields.Length ? Spaced(Shields[i]) : "No shield";

        /// <summary>
        /// False when the pickup or its ProceduralWeapon is missing, and Pack and Record then give
        /// the shield no slot.
        /// </summary>
        public static bool OneHanded(int weapon)
        {
            var pickup = PickupOf(weapon);
            var made = pickup != null ? pickup.GetComponentInChildren<ProceduralWeapon>(true) : null;
            return made != null && made.oneHanded;
        }

        public static string WeaponId(int i) =>
            i >= 0 && i < Weapons.Length ? "thing/" + Weapons[i] : null;

        /// <summary>
        /// Checks the withdrawn set by KindOf, so a mod weapon whose base is Flamberge is refused
        /// too.
        /// </summary>
        public static bool Valid(int weapon) =>
            weapon >= 0 && weapon < Weapons.Length && !Withdrawn.Contains(KindOf(weapon));

        /// <summary>
        /// This check and the three after it go by KindOf, so a modded variant takes its base
        /// weapon's category.
        /// </summary>
        public static bool OnlyCarried(int weapon) =>
            weapon >= 0 && weapon < Weapons.Length && NeverHeld.Contains(KindOf(weapon));

        public static bool Ranged(int weapon) =>
            weapon >= 0 && weapon < Weapons.Length && Bows.Contains(KindOf(weapon));

        public static bool Thrown(int weapon) =>
            weapon >= 0 && weapon < Weapons.Length && Throwers.Contains(KindOf(weapon));

        public static bool Pike(int weapon) =>
            weapon >= 0 && weapon < Weapons.Length && Pikes.Contains(KindOf(weapon));

        /// <summary>
        /// Weapons always begins with OurWeapons, so this is 7; it is searched anew on each read.
        /// </summary>
        public static int Fallback => Array.IndexOf(Weapons, "Shortsword");

        /// <summary>Thing codes at and above this are shields; below it,
        /// weapon indices.</summary>
        public const int ShieldBase = 4096;

        /// <summary>
        /// Position i has thing code ShieldBase + i, so Pavise at 4 is code 4100.
        /// </summary>
        public static readonly string[] Shields =
        {
            "RoundShield", "HeaterShield", "KiteShield", "BucklerShield", "Pavise", "WoodenBuckler",
        };

        /// <summary>
        /// Out-of-range shields give -1 rather than a code.
        /// </summary>
        public static int ShieldCode(int shield) =>
            shield >= 0 && shield < Shields.Length ? ShieldBase + shield : -1;

        /// <summary>
        /// ShieldOf(4100) is 4, while ShieldOf(4102) and any code below 4096 give -1.
        /// </summary>
        public static int ShieldOf(int thing) =>
            thing >= ShieldBase && thing - ShieldBase < Shields.Length ? thing - ShieldBase : -1;

        /// <summary>
        /// A thing is valid when it is an offered weapon index or a known shield code.
        /// </summary>
        public static bool ValidThing(int thing) => Valid(thing) || ShieldOf(thing) >= 0;

        /// <summary>
        /// The pattern binds s and tests it in one step; -1 falls through to the weapon branch.
        /// </summary>
        public static string ThingName(int thing) =>
            ShieldOf(thing) is int s and >= 0 ? ShieldName(s) : WeaponName(thing);

        public static string ThingId(int thing) =>
            ShieldOf(thing) is int s and >= 0 ? "thing/" + Shields[s] : WeaponId(thing);
        public static WeaponSize ThingSize(int thing) =>
            ShieldOf(thing) is int s and >= 0 ? ShieldSize(s) : WeaponSize(thing);

        /// <summary>
        /// Shields have fixed levels; weapons ask Skins.Level with the caller's grants.
        /// </summary>
        public static int ThingLevel(int thing, ICollection<string> grants) =>
            ShieldOf(thing) is int s and >= 0 ? ShieldLevel(s) : Skins.Level(thing, grants);

        /// <summary>A name's thing code: weapons first, then shields
        /// (<see cref="Shields"/>, at <see cref="ShieldBase"/>). -1 when
        /// neither knows the name.</summary>
        public static int ThingIndex(string name)
        {
            // Weapons are tried first. A withdrawn or unknown weapon name falls back to the
            // shields, so "Pavise" gives 4100 and "Flamberge" gives -1.
            var w = WeaponIndex(name);
            return Valid(w) ? w : ShieldCode(Array.IndexOf(Shields, name));
        }

        /// <summary>
        /// Returns a bare prefab name, without the "thing/" prefix that ThingId adds.
        /// </summary>
        public static string ThingPrefab(int thing) =>
            ShieldOf(thing) is int s and >= 0 ? Shields[s] : (Valid(thing) ? Weapons[thing] : null);

        /// <summary>
        /// Filled for every weapon at once on first call, then read from the cache.
        /// </summary>
        private static WeaponSize[] _weaponSizes;
        /// <summary>A weapon's size, from its prefab.</summary>
        public static WeaponSize WeaponSize(int i)
        {
            if (_weaponSizes == null)
            {
                _weaponSizes = new WeaponSize[Weapons.Length];
                for (var k = 0; k < Weapons.Length; k++)
                {
                    var pickup = PickupOf(k);
                    // Medium is the default when the prefab has no pickup or the pickup has no
                    // weapon. The type is written out in full because the method name WeaponSize
                    // hides it.
                    _weaponSizes[k] = pickup != null && pickup.Weapon != null ? pickup.Weapon.Size : Core.Enums.WeaponSize.Medium;
                }
            }
            return i >= 0 && i < _weaponSizes.Length ? _weaponSizes[i] : Core.Enums.WeaponSize.Medium;
        }

        /// <summary>
        /// Filled for every shield at once on first call, like _weaponSizes.
        /// </summary>
        private static WeaponSize[] _shieldSizes;
        /// <summary>A shield's size, from its prefab.</summary>
        public static WeaponSize ShieldSize(int i)
        {
            if (_shieldSizes == null)
            {
                _shieldSizes = new WeaponSize[Shields.Length];
                for (var k = 0; k < Shields.Length; k++)
                {
                    var game = Content.Prefab("thing/" + Shields[k]);
                    var shield = game != null ? game.GetComponentInChildren<Shield>(true) : null;
                    _shieldSizes[k] = shield != null ? shield.Size : Core.Enums.WeaponSize.Medium;
                }
            }
            return i >= 0 && i < _shieldSizes.Length ? _shieldSizes[i] : Core.Enums.WeaponSize.Medium;
        }

        /// <summary>
        /// The body slots tried for each thing, in order.
        /// </summary>
        private static readonly int[] SlotsSmallFirst = { 3, 4, 2, 0, 1 };

        /// <param name="shield">A <see cref="Shields"/> entry, or -1.</param>
        /// <param name="carried">Further things to carry, or null.</param>
        /// <param name="slots">One per entry, out: weapon, shield, then
        /// carried in the given order; -1 where nothing goes.</param>
        public static bool Pack(int weapon, int shield,
            IReadOnlyList<int> carried, int[] slots)
        {
            // Entry 0 is the weapon, 1 the shield and 2 onward the carried things, and slots must
            // have at least n elements.
            var n = 2 + (carried?.Count ?? 0);
            var size = new WeaponSize[n];
            var order = new List<int>();
            for (var i = 0; i < n; i++)
            {
                // Every entry starts at -1, so a skipped entry reports that nothing goes there.
                slots[i] = -1;
                // a shield only goes with a one-handed weapon
                var thing = i == 1 ? (shield >= 0 && OneHanded(weapon) ? shield : -1)
                    : (i == 0 ? weapon : carried[i - 2]);
                if (thing < 0) continue;
                // An invalid main weapon leaves its slot at -1, yet Pack can still succeed for the
                // rest.
                if (i == 0 && !Valid(thing)) continue;
                // Carried things are thing codes, so weapons and shields are checked by
                // ValidThing.
                if (i > 1 && !ValidThing(thing)) continue;
                // The shield entry is a Shields index, not a code, so its size comes from
                // ShieldSize directly.
                size[i] = i == 1 ? ShieldSize(thing) : ThingSize(thing);
                order.Add(i);
            }
            // largest first
            order.Sort((a, b) => ((int)size[b]).CompareTo((int)size[a]));
            // One flag per body slot, 0 to 4, the same numbers as SlotsSmallFirst.
            var taken = new bool[5];
            // On failure every tried slot has been reset to -1, so the caller sees no partial
            // placement.
            return Settle(0);

            // A depth-first search. Each entry tries the free slots in the order 3, 4, 2, 0, 1
            // that CharacterInventory.Fits accepts for its size, and backs up when a later entry
            // cannot be placed. More than five entries always fail.
            bool Settle(int k)
            {
                if (k == order.Count) return true;
                var i = order[k];
                foreach (var s in SlotsSmallFirst)
                {
                    if (taken[s]) continue;
                    if (!CharacterInventory.Fits(size[i], s)) continue;
                    taken[s] = true;
                    slots[i] = s;
                    if (Settle(k + 1)) return true;
                    // Undoes the tentative choice so the next slot can be tried.
                    taken[s] = false;
                    slots[i] = -1;
                }
                return false;
            }
        }

        /// <summary>
        /// Sizes slots for the weapon, the shield and each carried thing, then packs.
        /// </summary>
        public static bool Pack(Loadout l, out int[] slots)
        {
            slots = new int[2 + l.Carried.Length];
            return Pack(l.Weapon, l.Shield, l.Carried, slots);
        }

        /// <summary>
        /// The loadout as a record: worn pieces (paired layers twice) and
        /// the weapon, shield and carried things in their slots.
        /// </summary>
        public static LoadoutRecord Record(int weapon, IReadOnlyList<int> pieces, int shield = -1,
            IReadOnlyList<int> carried = null)
        {
            // An invalid weapon gives an empty record.
            var record = new LoadoutRecord();
            if (!Valid(weapon)) return record;
            foreach (var p in pieces)
            {
                var id = PieceId(p);
                var prefab = Content.Prefab(id);
                // Pieces without a prefab, including out-of-range indices with a null id, are left
                // out.
                if (prefab == null) continue;
                record.Worn.Add(id);
                var piece = prefab.GetComponentInChildren<ArmorPiece>(true);
                // Paired layers are added a second time.
                if (piece != null && Outfit.Paired(piece.layer)) record.Worn.Add(id);
            }
            var slots = new int[2 + (carried?.Count ?? 0)];
            // If packing fails, the weapon takes slot 0, the shield takes slot 1 only when the
            // weapon is one-handed, and all carried things are dropped.
            if (!Pack(weapon, shield, carried, slots))
            {
                slots[0] = 0;
                slots[1] = shield >= 0 && OneHanded(weapon) ? 1 : -1;
                for (var k = 2; k < slots.Length; k++) slots[k] = -1;
            }
            var weaponId = WeaponId(weapon);
            // Without a prefab, the weapon is not placed and Main is left unset.
            if (Content.Prefab(weaponId) != null)
            {
                record.Slot[slots[0]] = weaponId;
                record.Main = (sbyte)slots[0];
            }
            if (slots[1] >= 0)
            {
                // slots[1] is only set when shield is at least 0, so the index here is in range.
                var shieldId = "thing/" + Shields[shield];
                if (Content.Prefab(shieldId) != null)
                {
                    record.Slot[slots[1]] = shieldId;
                    record.Arm = (sbyte)slots[1];
                }
            }
            for (var k = 2; k < slots.Length; k++)
            {
                if (slots[k] < 0) continue;
                // Carried entries are thing codes, so ThingId resolves both weapons and shields.
                var thingId = ThingId(carried[k - 2]);
                if (thingId != null && Content.Prefab(thingId) != null) record.Slot[slots[k]] = thingId;
            }
            return record;
        }

        public static void Put(PlayerMovement body, int weapon, IReadOnlyList<int> pieces, int shield = -1,
            IReadOnlyList<int> carried = null)
        {
            // A null or dead body, or an invalid weapon, leaves the body untouched.
            if (body == null || !body.IsAlive || !Valid(weapon)) return;
            Put(body, Record(weapon, pieces, shield, carried));
        }

        /// <summary>Equips the record and restores health and stamina.</summary>
        public static void Put(PlayerMovement body, LoadoutRecord record)
        {
            if (body == null || !body.IsAlive) return;
            // The record is geared first, then health is set to MaxHealth and stamina refilled.
            LoadoutKeeper.Gear(body, record);
            var stats = body.GetComponent<CharacterStats>();
            if (stats != null) stats.SetHealth(stats.MaxHealth, false);
            if (body.TryGetComponent<Stamina>(out var stamina)) stamina.Refill();
        }

        /// <summary>Tops up the body's healing supplies, plus its siege kit
        /// while the siege shop is on.</summary>
        public static void Bandages(PlayerMovement body)
        {
            // Without a body or an inventory nothing happens.
            var bag = body != null ? CharacterInventory.Of(body) : null;
            if (bag == null) return;
            // Ranked or gunfight play gets one bandage and no tinctures or surgeon's kits;
            // otherwise the target is three bandages, one tincture and one kit.
            var ranked = ArenaRules.IsRanked || Gunfight.Active;
            TopUp(bag, BandageId, ranked ? 1u : BandagesEach);
            TopUp(bag, PhialId, ranked ? 0u : 1u);
            TopUp(bag, StitchKitId, ranked ? 0u : 1u);
            if (SiegeShop.Active)
            {
                // Adds the siege kit for whatever the body's roster slot wears; a body with no
                // slot gets none.
                var slot = Roster.ByBody(body);
                if (slot != null)
                    foreach (var (id, each) in SiegeShop.Kits[SiegeShop.WornBy(slot)].Items)
                        TopUp(bag, id, each);
            }
        }

        /// <summary>
        /// Adds only the shortfall: holding 1 with a target of 3 adds 2, while holding 5 adds
        /// nothing. Nothing is ever removed, and a target of 0 skips the item lookup.
        /// </summary>
        private static void TopUp(CharacterInventory bag, string id, uint each)
        {
            var item = each > 0 ? Content.Item(id) : null;
            if (item == null) return;
            bag.HasItem(item, out var have);
            if (have < each) bag.AddItem(item, each - have);
        }

        /// <summary>
        /// Out-of-range indices, missing prefabs and prefabs without a pickup all give null.
        /// </summary>
        public static Player.WeaponPickup PickupOf(int i)
        {
            if (i < 0 || i >= Weapons.Length) return null;
            var prefab = Content.Prefab(WeaponId(i));
            return prefab != null ? prefab.GetComponentInChildren<Player.WeaponPickup>(true) : null;
        }

        /// <summary>
        /// The weapon's icon, and how far to turn it: none for the pickup's
        /// own icon, -45 degrees for the weapon's sprite.
        /// </summary>
        public static Sprite IconOf(int i, out float turn)
        {
            // The pickup's own icon is returned unturned. Falling back to the weapon sprite sets
            // turn to -45 even when that sprite turns out to be null.
            turn = 0f;
            var pickup = PickupOf(i);
            if (pickup == null) return null;
            if (pickup.icon != null) return pickup.icon;
            turn = -45f;
            var brawl = pickup.GetComponentInChildren<ProceduralWeapon>(true);
            return brawl != null && brawl.weaponSprite != null ? brawl.weaponSprite.sprite : null;
        }

        public static string WeaponName(int i)
        {
            // Out-of-range indices give ""; otherwise the pickup's DisplayName is used, or the
            // spaced entry name when that is empty.
            if (i < 0 || i >= Weapons.Length) return "";
            var pickup = PickupOf(i);
            var name = pickup != null ? pickup.DisplayName : null;
            return string.IsNullOrEmpty(name) ? Spaced(Weapons[i]) : name;
        }

        /// <summary>
        /// Inserts a space before each capital that follows a non-capital and lowercases that
        /// capital, leaving the first letter as it is. "KiteShield" becomes "Kite shield", while
        /// runs of capitals stay joined.
        /// </summary>
        public static string Spaced(string name)
        {
            var words = new StringBuilder(name.Length + 4);
            for (var i = 0; i < name.Length; i++)
            {
                var c = name[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]))
                {
                    words.Append(' ');
                    c = char.ToLowerInvariant(c);
                }
                words.Append(c);
            }
            return words.ToString();
        }

        /// <summary>
        /// <paramref name="ours"/> followed by the active mods' entries,
        /// capped at <paramref name="most"/>; what does not fit is dropped
        /// with a warning.
        /// </summary>
        private static string[] Modded(string[] ours, IReadOnlyList<string> mods, int most, string what)
        {
            // With no mods, ours itself is returned rather than a new array.
            if (mods.Count == 0) return ours;
            // Room is the cap minus the built-in count, floored at 0. Mods past that room are
            // dropped, keeping the first ones in mod order.
            var room = Mathf.Max(0, most - ours.Length);
            if (mods.Count > room)
                Debug.LogWarning($"[Mods] only {room} more {what} can be offered; {mods.Count - room} left out");
            var all = new List<string>(ours);
            for (var i = 0; i < mods.Count && i < room; i++) all.Add(mods[i]);
            return all.ToArray();
        }

        public static string KindOf(int weapon)
        {
            if (weapon < 0 || weapon >= Weapons.Length) return null;
            // A mod weapon counts as its base weapon when Mods.BaseOf names one; otherwise the
            // entry's own name is its kind.
            return Mods.BaseOf(Weapons[weapon]) ?? Weapons[weapon];
        }
    }
}
