using System.Collections.Generic;
using System.Linq;
using Core;
using static Core.Enums;
using Games;
using Modes.Brawl;
using Player;
using Saving;
using UI.Pixel;
using UnityEngine;

namespace Modes.Brawl
{
    /// <summary>
    /// The loadout desk. It works on <b>one savable <see cref="Loadout"/></b>:
    /// the face and build, the weapon, the shield and the carried kit, the
    /// worn pieces with their dyes, and the arms and the banner. Each pick
    /// is checked against what is worn and the level it opens at.
    /// </summary>
    public sealed partial class LoadoutScreen : IPixelGame, IPixelFullScreen
    {
        /// <summary>
        /// Whether a value can be put in a place - a weapon hand takes no
        /// shield and is never emptied, an arm takes a shield only beside a
        /// one-handed weapon, and whatever is carried must still pack.
        /// </summary>
        bool Fits(Place place, int value)
        {
            bool shield = BrawlKit.ShieldOf(value) >= 0;
            // The weapon hand can never be emptied and never holds a shield. An empty arm or slot
            // passes on to the check below.
            if (place.Kind == Kind.Weapon && (value < 0 || shield)) return false;
            if (place.Kind == Kind.Shield && value >= 0)
            {
                if (!shield || !BrawlKit.OneHanded(Shown.Weapon)) return false;
            }
            if (value < 0) return true;
            // The place being tried stands in for its own entry; the weapon and shield otherwise
            // stay as worn.
            int weapon = place.Kind == Kind.Weapon ? value : Shown.Weapon;
            int buckler = place.Kind == Kind.Shield ? BrawlKit.ShieldOf(value) : Shown.Shield;
            var slots = (int[]) Shown.Carried.Clone();
            if (place.Kind == Kind.Carried) slots[place.Index] = value;
            // This works on a copy of the carried slots, with the tried value in its slot, and a
            // fresh scratch array two longer than the slots (three slots give five). Nothing shown
            // is written.
            return BrawlKit.Pack(weapon, buckler, slots, new int[2 + slots.Length]);
        }

        /// <summary>
        /// Puts carried things away, last slot first, until what is left
        /// packs - saying so for each.
        /// </summary>
        void TrimCarried()
        {
            // Pack is tested before each removal, so the trimming stops as soon as what is left
            // packs. Empty slots still use up a step. If nothing packs, every slot ends empty.
            for (int i = Shown.Carried.Length - 1; i >= 0 && !BrawlKit.Pack(Shown, out _); i--)
            {
                if (Shown.Carried[i] >= 0)
                {
                    Say(Loc.F("{0} put away - no slot left it fits.", BrawlKit.ThingName(Shown.Carried[i])));
                    Shown.Carried[i] = -1;
                }
            }
        }

        /// <summary>
        /// Whether a layer is one of the armour layers the check passes over
        /// when it names what a piece would push off.
        /// </summary>
        static bool Attached(ArmorLayer layer) => layer is ArmorLayer.Padding or ArmorLayer.Mail
            or ArmorLayer.Plate or ArmorLayer.Coat
            or ArmorLayer.Rondels or ArmorLayer.Shoulders;

        /// <summary>
        /// Why a piece may not go on over what is worn, or null - cached
        /// until the worn pieces change. A worn piece the wearing would push
        /// off (other than the one it replaces) is named.
        /// </summary>
        string Blocked(Place place, int value)
        {
            if (place.Kind != Kind.Layer || value < 0) return null;
            // The cache key is the worn pieces joined in order. Any change, including a change of
            // order, clears every cached answer.
            string key = string.Join(",", Shown.Pieces);
            if (key != _blockedFor) { _blocked.Clear(); _blockedFor = key; }
            // A null answer is cached too, so a pick that fits is not worked out again until the
            // worn pieces change.
            if (_blocked.TryGetValue((place.GetHashCode(), value), out string known)) return known;
            string said = null;
            int worn = Shown.On(place.Layer);
            // A piece already worn here, in any of its reads, is never blocked.
            if (worn < 0 || BrawlKit.PlainOf(worn) != value)
            {
                // MatchMake picks the read that matches a worn make, so the check tries what a
                // click would actually put on.
                var made = With(MatchMake(value), out string useReason);
                if (made == null)
                {
                    // With gave no list, so the piece alone is tried on its layer, without
                    // underlay or settling, to find a reason. The order is With's reason, then
                    // this one, then a general one.
                    var tried = new List<int>(Shown.Pieces);
                    tried.RemoveAll(p => BrawlKit.LayerOf(p) == place.Layer);
                    tried.Add(MatchMake(value));
                    BrawlKit.Wearable(tried, out string wearReason);
                    said = useReason ?? wearReason ?? "That does not go on over what is worn.";
                }
                else foreach (int p in Shown.Pieces)
                        if (!made.Contains(p) && p != worn && !Attached(BrawlKit.LayerOf(p)))
                        { said = Loc.F("Not with the {0}.", BrawlKit.PieceName(BrawlKit.PlainOf(p)).ToLowerInvariant()); break; }
            }
            _blocked[(place.GetHashCode(), value)] = said;
            return said;
        }

        /// <summary>
        /// The worn pieces with the piece taking <b>its</b> layer, with what
        /// it needs under it and settled the way the wearing does. Null when
        /// the piece does not stay on or the result is not wearable.
        /// </summary>
        List<int> With(int piece, out string reason)
        {
            reason = null;
            var list = new List<int>(Shown.Pieces);
            ArmorLayer layer = BrawlKit.LayerOf(piece);
            // The piece replaces whatever is on its own layer.
            list.RemoveAll(p => BrawlKit.LayerOf(p) == layer);
            list.Add(piece);
            // Underlay comes before Settle so the needed under-pieces are already there when the
            // list settles.
            Underlay(list, piece);
            BrawlKit.Settle(list, piece);
            // Settle may take off the very piece being added, and that counts as refused.
            if (!list.Contains(piece) || !BrawlKit.Wearable(list, out reason)) return null;
            return list;
        }

        /// <summary>
        /// Adds what the piece needs under it when nothing worn covers any
        /// of those layers - the first open offering of a needed layer, and
        /// what that one needs in turn.
        /// </summary>
        static void Underlay(List<int> pieces, int piece)
        {
            var head = BrawlKit.ArmourOf(piece);
            if (head == null) return;
            var needs = Player.Outfit.Needs(head);
            if (needs.Length == 0) return;
            // If any one of the needed layers is already covered, nothing is added.
            foreach (var need in needs)
                if (pieces.Exists(p => BrawlKit.LayerOf(p) == need)) return;
            // Only one piece is added at each depth: the first needed layer with an offering at or
            // under the level, then what that piece needs in turn.
            foreach (var need in needs)
                foreach (int candidate in Offered(need))
                    if (Loadouts.PieceLevel(candidate, Grants.Mine) <= Level)
                    { pieces.Add(candidate); Underlay(pieces, candidate); return; }
        }

        /// <summary>Puts a value chosen from the picker into a place, saying why when it is refused.</summary>
        void Choose(Place place, int value)
        {
            // A face of the held weapon's skin line keeps the skin that is held.
            if ((place.Kind is Kind.Weapon or Kind.Carried) && value >= 0)
            {
                int held = Taken(place);
                // When the chosen face is the face of the held piece's skin line, the held skin is
                // kept instead of the plain face.
                if (held >= 0 && held != value && BrawlKit.Valid(held) && Skins.Face(held) == value) value = held;
            }
            // A locked pick is only spoken about, not refused. The value still goes in, and
            // FirstLocked later names what the wearer has not reached.
            if (LevelOf(place, value) > LevelAt(place)) Say(Locked(LevelOf(place, value)));
            switch (place.Kind)
            {
                case Kind.Weapon:
                    if (BrawlKit.ShieldOf(value) >= 0) { Say("A shield goes on the arm or on the back."); return; }
                    // A finish is the piece's own, so fitting a different
                    // piece into the hand starts its hilt bare rather than
                    // leaving the last one on.
                    if (Shown.Weapon != value) Shown.Hilt = new string[4];
                    Shown.Weapon = value;
                    // One hand one - a two-handed piece leaves nothing on the
                    // other arm, and says so.
                    if (Shown.Shield >= 0 && !BrawlKit.OneHanded(value)) { Shown.Shield = -1; Say("The shield goes - this weapon takes both hands."); }
                    // A new weapon can change what packs, so the carried kit is trimmed
                    // afterwards.
                    TrimCarried();
                    break;
                case Kind.Shield:
                    if (value >= 0 && BrawlKit.ShieldOf(value) < 0) { Say("Only a shield goes on the arm."); return; }
                    if (value >= 0 && !BrawlKit.OneHanded(Shown.Weapon)) { Say("A shield needs a one-handed weapon."); return; }
                    Shown.Shield = BrawlKit.ShieldOf(value);
                    TrimCarried();
                    break;
                case Kind.Carried:
                    // Fits runs before anything is written, so a refused pick leaves the slot as
                    // it was.
                    if (!Fits(place, value)) { Say("No slot left it fits - the back, the side and the belt are full."); return; }
                    if (Shown.Carried[place.Index] != value)
                    {
                        // A different thing in the slot starts its parts and
                        // colours plain rather than stuck on another piece's.
                        Shown.CarriedHilts[place.Index] = new string[4];
                        // A carried thing has four hilt parts and three tints.
                        Shown.CarriedTints[place.Index] = new byte[3];
                    }
                    Shown.Carried[place.Index] = value;
                    break;
                case Kind.Build: Shown.Girth = value; break;
                case Kind.Eyes: Shown.Eyes = value; break;
                case Kind.Skin: Shown.Skin = value; break;
                case Kind.Hair: Shown.Hair = value; break;
                case Kind.Beard: Shown.Beard = value; break;
                case Kind.HairColour: Shown.HairColour = value; break;
                case Kind.Banner:
                    // A first banner turns the figure round to show it.
                    if (Shown.Banner == 0 && value >= 0) _facing = Dir.Up;
                    // Banner is stored one higher than the picker value, so 0 means none: a pick
                    // of -1 stores 0, and a pick of 2 stores 3.
                    Shown.Banner = value + 1;
                    // A given banner says by whom; any other the level it opens at.
                    if (BackBanner.Level(Shown.Banner, Grants.Mine) > Earned)
                    {
                        string cut = BackBanner.CutOf(Shown.Banner)?.Given;
                        Say(cut != null ? Grants.Whose(cut) + "." : Locked(BackBanner.Level(Shown.Banner)));
                    }
                    break;
                default:
                    if (value < 0)
                    {
                        Shown.Pieces.RemoveAll(p => BrawlKit.LayerOf(p) == place.Layer);
                        // -1 means no piece is favoured when the rest settle after the layer is
                        // emptied.
                        BrawlKit.Settle(Shown.Pieces, -1);
                    }
                    else
                    {
                        int worn = Shown.On(place.Layer);
                        if (worn < 0 || BrawlKit.PlainOf(worn) != value)
                        {
                            // Blocked gives the cached reason, including naming a worn piece that
                            // would be dropped, before the list is built again.
                            string said = Blocked(place, value);
                            if (said != null) { Say(said); return; }
                            var made = With(MatchMake(value), out string reason);
                            if (made == null) { Say(reason ?? "That does not go on over what is worn."); return; }
                            // The worn pieces are replaced only once the new list has been proved
                            // wearable.
                            Shown.Pieces.Clear();
                            Shown.Pieces.AddRange(made);
                        }
                    }
                    break;
            }
            // Any change resets the lit slider row and its scroll.
            _litSet = 0; _setTop = 0; Sound(0.4f);
        }

        // ----- The sliders ---------------------------------------------------

        /// <summary>
        /// The sliders under the lit place - grip and blow for a melee
        /// weapon, then its skin, hilt parts and metal tints; a garment's
        /// makes and dyes; a shield's edge and worked look; and the arms
        /// wherever the piece bears them.
        /// </summary>
        List<Setting> Settings()
        {
            var list = new List<Setting>();
            Place place = Lit;
            int taken = Taken(place);
            bool worked = false;
            if (place.Kind is Kind.Weapon or Kind.Carried)
            {
                if (taken >= 0)
                {
                    if (MeleeOf(taken) is Player.MeleeWeapon grip && grip.GripCount > 1)
                        list.Add(new Setting { Kind = SetKind.ShowGrip });
                    if (MeleeOf(taken) != null) list.Add(new Setting { Kind = SetKind.ShowBlow });
                }
            }
            // && binds tighter than ||, so this is any weapon, or a carried thing that is a valid
            // weapon. Either way it returns below and never reaches the shield or arms sliders, so
            // a carried shield falls through to the shield block.
            if (place.Kind == Kind.Weapon || place.Kind == Kind.Carried && BrawlKit.Valid(taken))
            {
                if (Skins.Count(taken, Grants.Mine) > 1) list.Add(new Setting { Kind = SetKind.Skin });
                if (Hilts.Has(taken)) for (int i = 0; i < Hilts.SlotCount(taken); i++) list.Add(new Setting { Kind = SetKind.Hilt, Index = i });
                // Each metal kind the weapon's look holds dyes on its own.
                foreach (int m in Modes.Brawl.Finish.WeaponKindsIn(Hilts.Look(taken, LitHilt) ?? BrawlKit.IconOf(taken, out _)))
                    list.Add(new Setting { Kind = SetKind.WeaponTint, Index = m });
                return list;
            }
            // A garment offers its other makes, a dye per part, and arms
            // where it bears them.
            if (place.Kind == Kind.Layer && taken >= 0)
            {
                if (Makes(taken).Count > 1) list.Add(new Setting { Kind = SetKind.Make });
                foreach (var part in Loadouts.Parts(taken)) list.Add(new Setting { Kind = SetKind.Dye, Part = part });
                worked = BearsArms(taken);
            }
            if (place.Kind is Kind.Shield or Kind.Carried)
            {
                // Shield sliders appear only for the shield the figure actually shows.
                if (BrawlKit.ShieldOf(taken) >= 0 && BrawlKit.ShieldOf(taken) == Points.LookShield(Shown))
                {
                    // An edge slider only where the shield has a binding.
                    int plainShield = BrawlKit.ShieldOf(taken);
                    if (Points.Binding(plainShield) != ShieldEdge.None) list.Add(new Setting { Kind = SetKind.Edge });
                    // A buckler that takes a worked look gets the look and its tints.
                    if (BucklerLook.Takes(plainShield))
                    {
                        list.Add(new Setting { Kind = SetKind.Worked });
                        for (int t = 0; t < BucklerLook.TintNames.Length; t++)
                            list.Add(new Setting { Kind = SetKind.ShieldTint, Index = t });
                    }
                    // Arms only on a paintable shield whose edge leaves the face covered.
                    worked = Paintable(plainShield) && Points.EdgeOf(Shown) != Player.ShieldEdge.Uncovered;
                }
            }
            // A banner bears arms when it is a painted one.
            if (place.Kind == Kind.Banner) worked = taken >= 0 && BackBanner.Painted(taken + 1);
            if (!worked) return list;
            Arms arms = LitArms;
            {
                list.Add(new Setting { Kind = SetKind.Field });
                // The field kind decides how many tinctures there are to set.
                for (int i = 0; i < Heraldry.KindOf(arms.Field).Slots; i++)
                    list.Add(new Setting { Kind = SetKind.Tincture, Index = i });
                list.Add(new Setting { Kind = SetKind.Emblem });
                if (arms.Emblem != 0) list.Add(new Setting { Kind = SetKind.EmblemDye });
            }
            return list;

        }

        static bool BearsArms(int piece)
        {
            // False is cached too. A failed lookup leaves v false, so the |= below starts from
            // false.
            if (BearsCache.TryGetValue(piece, out bool v)) return v;
            var gameObject = Saving.Content.Prefab(BrawlKit.PieceId(piece));
            var colours = gameObject != null ? gameObject.GetComponentInChildren<Player.ClothingColors>(true) : null;
            var armour = BrawlKit.ArmourOf(piece);
            if (colours != null && armour != null)
                foreach (var part in colours.parts) v |= Heraldry.Bears(armour, part);
            return BearsCache[piece] = v;
        }

        static bool Paintable(int shield)
        {
            // An index out of range finds no prefab, so it counts as not paintable.
            var standing = shield >= 0 && shield < BrawlKit.Shields.Length ? Saving.Content.Prefab("thing/" + BrawlKit.Shields[shield]) : null;
            return (standing != null ? standing.GetComponentInChildren<Player.Shield>(true) : null) is Player.Shield s && Heraldry.Paintable(s);
        }

        /// <summary>
        /// int.MaxValue means no level opens it.
        /// </summary>
        static string Locked(int need) => need < int.MaxValue ? Loc.F("Opens at level {0}.", need) : "Only the developer has this.";

        /// <summary>The arms the heraldry sliders write - the banner's when the banner is lit, else the wearer's own.</summary>
        Arms LitArms => Lit.Kind == Kind.Banner ? Shown.BannerArms : Shown.Arms;

        void Turn(Setting row, int way)
        {
            Arms arms = LitArms;
            switch (row.Kind)
            {
                case SetKind.Field:
                    var fields = new List<int>();
                    foreach (var kind in Heraldry.Fields) fields.Add((int)kind.Id);
                    arms.Field = (Field) (byte) Cycle(fields, (byte) arms.Field, way);
                    break;
                case SetKind.Tincture: arms.Tinctures[row.Index] = (byte) Cycle(OpenDyes(), arms.Tinctures[row.Index], way); break;
                case SetKind.Emblem:
                    var emblems = new List<int> { 0 };
                    foreach (var e in Heraldry.Emblems) emblems.Add((int)e.Id);
                    arms.Emblem = (byte) Cycle(emblems, arms.Emblem, way);
                    break;
                case SetKind.EmblemDye: arms.EmblemDye = (byte) Cycle(OpenDyes(), arms.EmblemDye, way); break;
                case SetKind.Skin:
                    // Turning the line wears the next skin of the weapon and
                    // starts its hilt bare.
                    var line = Skins.Members(LitWeapon, Grants.Mine);
                    int at = Mathf.Max(0, line.IndexOf(LitWeapon));
                    // The double modulo wraps for either sign of way, so stepping back from the
                    // first skin reaches the last.
                    LitWeapon = line[((at + way) % line.Count + line.Count) % line.Count];
                    LitHilt = new string[4];
                    // A skin that takes both hands drops the shield.
                    if (Shown.Shield >= 0 && !BrawlKit.OneHanded(Shown.Weapon)) Shown.Shield = -1;
                    TrimCarried();
                    if (Skins.Level(LitWeapon, Grants.Mine) > Level) Say(Locked(Skins.Level(LitWeapon, Grants.Mine)));
                    break;
                case SetKind.WeaponTint:
                    LitTints[row.Index] = (byte) Cycle(OpenDyes(Modes.Brawl.Finish.WeaponMetal(row.Index)), LitTints[row.Index], way);
                    break;
                case SetKind.Worked:
                    Shown.ShieldMake = ((Shown.ShieldMake + way) % BucklerLook.Count + BucklerLook.Count) % BucklerLook.Count;
                    if (BucklerLook.Level(Shown.ShieldMake) > Level) Say(Locked(BucklerLook.Level(Shown.ShieldMake)));
                    break;
                case SetKind.ShieldTint: Shown.ShieldTints[row.Index] = (byte) Cycle(OpenDyes(true), Shown.ShieldTints[row.Index], way); break;
                case SetKind.ShowGrip:
                    // Cycles the grip the figure shows the weapon in.
                    if (MeleeOf(Taken(Lit)) is Player.MeleeWeapon gripped)
                        _showGrip = ((_showGrip + way) % gripped.GripCount + gripped.GripCount) % gripped.GripCount;
                    break;
                case SetKind.ShowBlow:
                    // There are three blows to show.
                    _showBlow = ((_showBlow + way) % 3 + 3) % 3;
                    break;
                case SetKind.Make:
                    int worn = Taken(Lit);
                    var makes = Makes(worn);
                    int mode = makes[((makes.IndexOf(worn) + way) % makes.Count + makes.Count) % makes.Count];
                    PutMake(worn, mode);
                    if (Loadouts.PieceLevel(mode, Grants.Mine) > Level) Say(Grants.Given(BrawlKit.Pieces[mode]) ? Grants.Whose(BrawlKit.Pieces[mode]) + "." : Locked(Loadouts.PieceLevel(mode, Grants.Mine)));
                    break;
                case SetKind.Edge:
                    var edges = Points.EdgeChoices(Points.LookShield(Shown));
                    int edgeAt = Mathf.Max(0, edges.IndexOf(Points.EdgeOf(Shown)));
                    Shown.Edge = edges[((edgeAt + way) % edges.Count + edges.Count) % edges.Count];
                    break;
                case SetKind.Hilt:
                    var kinds = Hilts.Choices(LitWeapon, row.Index);
                    if (kinds.Count == 0) break;
                    string current = Hilts.Part(LitWeapon, LitHilt, row.Index);
                    int kindAt = Mathf.Max(0, kinds.IndexOf(current));
                    string next = kinds[(kindAt + way + kinds.Count) % kinds.Count];
                    // The first (forge default) is "nothing held here" - stored as null.
                    LitHilt[row.Index] = next == kinds[0] ? null : next;
                    if (Hilts.Level(next) > Level) Say(Locked(Hilts.Level(next)));
                    break;
                default:
                    string key = Loadout.Key(row.Part.Piece, row.Part.Part);
                    int now = Shown.Dyes.TryGetValue(key, out var set) ? set : 0;
                    int pick = Cycle(OpenDyes(row.Part.Metal), now, way);
                    // 0 is "no dye", so it is removed rather than stored.
                    if (pick == 0) Shown.Dyes.Remove(key); else Shown.Dyes[key] = (byte) pick;
                    break;
            }
            Sound(0.3f);
        }

        /// <summary>
        /// Makes the lit piece read <paramref name="next"/> instead of
        /// <paramref name="worn"/>, and every other worn piece with a read
        /// of the same make follows it; the dyes set on a swapped piece are
        /// <b>carried</b> to the read that replaces it.
        /// </summary>
        void PutMake(int worn, int next)
        {
            string make = BrawlKit.MakeName(next);
            var list = new List<int>(Shown.Pieces);
            for (int i = 0; i < list.Count; i++)
            {
                int p = list[i];
                // The lit piece takes the chosen read. Other pieces follow only when they have two
                // or more reads, one of them has the same make name, and either this piece or the
                // chosen read is a make.
                int to = p == worn ? next : -1;
                if (to < 0)
                {
                    var reads = Makes(p);
                    int found = reads.FindIndex(m => BrawlKit.MakeName(m) == make);
                    if (reads.Count < 2 || found < 0 || (!BrawlKit.IsMake(p) && !BrawlKit.IsMake(next))) continue;
                    to = reads[found];
                }
                if (to != p)
                {
                    list[i] = to;
                    // The dyes are read from a copy because Shown.Dyes is written inside the loop,
                    // and changing a dictionary while enumerating it throws. A swapped piece's
                    // dyes are written under the new read's key, part by part.
                    foreach (var set in new List<KeyValuePair<string, byte>>(Shown.Dyes))
                        if (Loadout.Split(set.Key, out int piece, out int part) && piece == p) Shown.Dyes[Loadout.Key(to, part)] = set.Value;
                }
            }
            // The pieces settle again after the swap.
            BrawlKit.Settle(list, -1);
            if (!BrawlKit.Wearable(list, out string reason))
            {
                // Refused with its own reason, and the worn read stands.
                Say(reason ?? "That does not go on over what is worn.");
                return;
            }
            // The swap is committed only once the whole list is wearable; otherwise the worn
            // pieces stand.
            Shown.Pieces.Clear();
            Shown.Pieces.AddRange(list);
        }

        /// <summary>
        /// The pick the click meant - the read of the offering whose make
        /// matches a worn make, else the offering itself.
        /// </summary>
        int MatchMake(int piece)
        {
            var reads = Makes(piece);
            if (reads.Count < 2) return piece;
            foreach (int worn in Shown.Pieces)
            {
                // The first worn make, in worn order, that this piece also comes in decides the
                // read.
                if (!BrawlKit.IsMake(worn)) continue;
                int same = reads.FindIndex(m => BrawlKit.MakeName(m) == BrawlKit.MakeName(worn));
                if (same >= 0) return reads[same];
            }
            return piece;
        }

        /// <summary>
        /// The dyes open to pick - none first, the developer-only ones only
        /// for the developer, and only metal or only cloth when asked.
        /// </summary>
        static List<int> OpenDyes(bool? metal = null)
        {
            // 0 is always first, so cycling can return to no dye.
            var list = new List<int> { 0 };
            foreach (var dye in Loadouts.Dyes)
                if (!dye.DevOnly || Dev) if (metal == null || dye.Metal == metal.Value) list.Add((int)dye.Id);
            return list;
        }

        /// <summary>
        /// The name of the first thing on the sheet the wearer has not
        /// reached, with the level it needs; null when all of it is open.
        /// </summary>
        string FirstLocked(Loadout l, out int need)
        {
            // need holds the level of the last thing checked, so the caller gets the level of the
            // thing named. The order of the checks decides which locked thing is named first.
            need = 0;
            int n;
            if (l.Shield >= 0) { need = n = BrawlKit.ShieldLevel(l.Shield); if (n > Level) return BrawlKit.ShieldName(l.Shield); }
            foreach (int piece in l.Pieces) { need = n = Loadouts.PieceLevel(piece, Grants.Mine); if (n > Level) return BrawlKit.PieceName(piece); }
            foreach (byte dye in l.WornDyes().Values)
                if (Loadouts.DyeOf(dye) is Dye look) { need = n = look.LevelFor(Grants.Mine); if (n > Level) return look.Name; }
            // The colours of the device - each a dye the wearer may not
            // have reached.
            if (ArmsLocked(l.Arms ?? new Arms(), out need) is string device) return device;
            if (l.Banner > 0)
            {
                need = n = BackBanner.Level(l.Banner, Grants.Mine); if (n > Earned) return BackBanner.Name(l.Banner);
                if (ArmsLocked(l.BannerArms ?? new Arms(), out need) is string flown) return flown;
            }
            foreach (string kind in l.Hilt)
                if (kind != null) { need = n = Hilts.Level(kind); if (n > Level) return Hilts.Name(kind); }
            foreach (byte tint in l.WeaponTints)
                if (Loadouts.DyeOf(tint) is Dye dyed) { need = n = dyed.LevelFor(Grants.Mine); if (n > Level) return dyed.Name; }
            need = n = Skins.Level(l.Weapon, Grants.Mine); if (n > Level) return BrawlKit.WeaponName(l.Weapon);
            // The carried kit, its parts and its colours.
            foreach (int carried in l.Carried)
                if (carried >= 0) { need = n = BrawlKit.ThingLevel(carried, Grants.Mine); if (n > Level) return BrawlKit.ThingName(carried); }
            for (int i = 0; i < l.Carried.Length; i++)
            {
                foreach (string kind in l.CarriedHilts[i])
                    if (kind != null) { need = n = Hilts.Level(kind); if (n > Level) return Hilts.Name(kind); }
                foreach (byte tint in l.CarriedTints[i])
                    if (Loadouts.DyeOf(tint) is Dye dyed) { need = n = dyed.LevelFor(Grants.Mine); if (n > Level) return dyed.Name; }
            }
            if (BucklerLook.Takes(l.Shield))
            {
                need = n = BucklerLook.Level(l.ShieldMake); if (n > Level) return BucklerLook.Name(l.ShieldMake);
                foreach (byte tint in l.ShieldTints)
                    if (Loadouts.DyeOf(tint) is Dye dyed) { need = n = dyed.LevelFor(Grants.Mine); if (n > Level) return dyed.Name; }
            }
            // All open leaves need at 0.
            need = 0;
            return null;
        }

        /// <summary>The first thing about a set of arms the wearer has not earned.</summary>
        string ArmsLocked(Arms arms, out int need)
        {
            // Each assignment inside a condition leaves need at the level just checked.
            if ((need = Heraldry.KindOf(arms.Field).Level) > Level) return Heraldry.KindOf(arms.Field).Name;
            if (arms.Emblem != 0 && Heraldry.EmblemOf(arms.Emblem) is Emblem emblem && (need = emblem.Level) > Level) return emblem.Name;
            for (int i = 0; i < Heraldry.KindOf(arms.Field).Slots; i++)
                if (Loadouts.DyeOf(arms.Tinctures[i]) is Dye look && (need = look.LevelFor(Grants.Mine)) > Level) return look.Name;
            if (arms.Emblem != 0 && Loadouts.DyeOf(arms.EmblemDye) is Dye device && (need = device.LevelFor(Grants.Mine)) > Level) return device.Name;
            need = 0;
            return null;
        }

        static int Cycle(List<int> open, int now, int way)
        {
            // A value not in the list starts from the first entry. The wrap only holds for way of
            // -Count or more, which covers steps of ±1.
            int at = Mathf.Max(0, open.IndexOf(now));
            return open[(at + way + open.Count) % open.Count];
        }

        // ----- The step ------------------------------------------------------

        public void Step(float dt, in GameInput input)
        {
            if (_saidFor > 0f) _saidFor -= dt;
            // Both doors need a second press within a moment: Delete and
            // Escape each arm once.
            _deleteArmed = Mathf.Max(0f, _deleteArmed - dt);
            _leaveArmed = Mathf.Max(0f, _leaveArmed - dt);
            // The first frame is skipped, so the key that opened the desk does nothing here.
            if (++_frames < 2) return;   // the press that opened us is not ours
            // While renaming, the rename takes all input.
            if (StepRename(in input)) return;
            if (_picking != null) { StepPicker(in input); return; }
            // Off the first tab the figure turns on the item and interact keys.
            if (_tab != 0 && input.Pressed(GameKey.UseItem)) TurnFigure(-1);
            if (_tab != 0 && input.Pressed(GameKey.Interact)) TurnFigure(+1);
            // R on the first tab opens or closes the combos list; Back
            // closes it.
            if (input.Pressed(GameKey.R) && _tab == 0) { _combosOpen = !_combosOpen; Sound(0.3f); }
            if (input.Back)
            {
                // Back first closes whichever list is open, and only then leaves.
                if (_combosOpen) { _combosOpen = false; Sound(0.2f); return; }
                if (_savedOpen) { _savedOpen = false; Sound(0.2f); return; }
                // Leaving with changes since opening needs a second Escape within 2.5 seconds.
                if (_leaveArmed <= 0f && Sign() != _opened) { _leaveArmed = 2.5f; Say("Not saved - Escape again to leave it."); return; }
                _entry.Release();
                Done = true;
                return;
            }
            if (input.Pressed(GameKey.One)) Pick(0);
            if (input.Pressed(GameKey.Two)) Pick(1);
            if (input.Pressed(GameKey.Three)) Pick(2);
            // Tab does nothing while the saved list is open.
            if (input.Pressed(GameKey.Tab) || input.Pressed(GameKey.PadNorth)) { if (!_savedOpen) OpenTab((_tab + 1) % TabNames.Length); }
            if (input.Left || input.Right || input.Up || input.Down || input.Confirm)
                _follow = _keysUsed = true;
            // A moved mouse clears keys-used even in a frame with arrow presses, but follow stays
            // set.
            if (input.MouseMoved) _keysUsed = false;
            // The arrows walk the rows; a moved mouse hands the desk back
            // to the pointer.
            if (input.Left) Move(-1, 0);
            if (input.Right) Move(+1, 0);
            if (input.Up) Move(0, -1);
            if (input.Down) Move(0, +1);
            if (input.Confirm) Take();
            Mouse(in input);
        }

        /// <summary>
        /// A number key past the end of the list does nothing.
        /// </summary>
        void Pick(int slot) { if (slot < _edit.Count) Select(slot, false); }
    }
}
