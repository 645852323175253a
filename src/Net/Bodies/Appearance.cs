using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Core;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Bodies
{
    /// <summary>
    /// What <see cref="AppearanceData"/> reads and writes: pack the worn
    /// pieces, the things in each hand and the visor of a body; put the same
    /// onto a body that lacks them.
    ///
    /// Held things only reach across when their kit prefab is in the shared
    /// body table; anything else is skipped rather than guessed at.
    /// </summary>
    public static class Appearance
    {
        /// <summary>The pieces on a body, in a shared list the next call refills.</summary>
        static List<ArmorPiece> Pieces(Character body)
        {
            // Found is shared and refilled on every call; callers must finish with the list before
            // calling again (Capture and SameClothes both go through here).
            body.OnBody<ArmorPiece>(false, Found);
            return Found;
        }

        /// <summary>Snapshot a body's kit into <paramref name="into"/>.</summary>
        public static void Capture(Character body, string name, AppearanceData into)
        {
            // Cleared first, so a null body yields empty data rather than the previous snapshot.
            into.Clear();
            if (body == null) return;

            // Clothes as things: whole pieces out of the kit's shared table, by
            // the spot they are pinned on and the colours painted on them.
            Sorted.Clear();
            foreach (var piece in Pieces(body))
                if (!piece.Ruined) Sorted.Add(piece);
            // Layered pieces come first in outfit order, bare pieces last (rank 1000), so when a
            // content id repeats, the first-ranked piece is the one kept.
            Sorted.Sort((a, b) => Rank(a).CompareTo(Rank(b)));
            foreach (var piece in Sorted)
            {
                var id = BodyContent.Of(piece.gameObject);
                // A piece with no id in the shared table cannot be rebuilt elsewhere and is left
                // out.
                if (id.IsNone || Has(into, id)) continue;     // one of each
                // Only a bare piece records its spot; a layered one sends 0 and is placed by its
                // own layer.
                var worn = new WornPiece { Content = id, Condition = 255,
                    Spot = piece.layer == Player.ArmorLayer.None ? (byte)SpotOf(piece.transform.parent) : (byte)0 };
                var paint = piece.GetComponent<ClothingColors>();
                if (paint != null)
                    for (int p = 0; p < paint.parts.Count && p < 16; p++)
                    {
                        // A missing part packs as white so later parts keep their indices; colour
                        // (0x12, 0x34, 0x56) packs as 0x123456. At most 16 parts.
                        Color32 c = paint.parts[p] != null ? (Color32)paint.parts[p].color : new Color32(255, 255, 255, 255);
                        worn.Colours.Add(new PartColour((byte)p, ((uint)c.r << 16) | ((uint)c.g << 8) | c.b));
                    }
                // Finish colours dyed on top, past the sculpts' own part range.
                if (piece.TryGetComponent(out PieceFinish paintDyes))
                    for (int p = 0; p < paintDyes.tints.Length && worn.Colours.Count < 16; p++)
                        if (paintDyes.tints[p] != 0) worn.Colours.Add(new PartColour((byte)(100 + p), paintDyes.tints[p]));
                // At most 32 pieces; any beyond are dropped.
                if (into.Worn.Count < 32) into.Worn.Add(worn);
            }

            // Held things, by the kit prefab each one came from.
            var inventory = CharacterInventory.Of(body);
            if (inventory != null)
            {
                var main = inventory.CurrentWeaponHeld;
                var off = inventory.OffHandHeld;
                var shield = Shield.On(body);
                into[HeldPlace.Main] = Held(main);
                into[HeldPlace.Off] = Held(off);
                into[HeldPlace.Shield] = Held(shield);
                // The rest of the carried kit follows in slot order, skipping
                // whatever is already in a hand.
                for (int i = 0; i < 5; i++)
                {
                    // Slot i lands at Held[3 + i], so slots 0-4 fill entries 3-7; entries 0-2 are
                    // the main hand, off hand and shield.
                    var thing = inventory.InSlot(i);
                    if (thing != null && thing != main && thing != off && thing != shield)
                        into.Held[3 + i] = Held(thing);
                }
            }

            var visor = Visor.Movable(body, true);
            into.VisorClosed = visor != null && visor.closed;
            // Anything that is not a PlayerMovement is packed as an NPC.
            into.IsNpc = !(body is PlayerMovement);
            into.Name = name ?? "";
            into.Hair = HairLook.PackOf(body.gameObject);
            into.Look = (ushort)BodyLook.PackOf(body.gameObject);
            into.WeaponTints = WeaponFinish.PackOf(body.gameObject); // 0 = the weapons as made
        }

        /// <summary>Sort key: layered pieces in outfit order, bare pieces last.</summary>
        static int Rank(ArmorPiece piece)
            => piece.layer != Player.ArmorLayer.None ? Outfit.Order(piece.layer) : 1000;

        /// <summary>Which spot a bare piece (no layer of its own) hangs on.</summary>
        static Outfit.Spot SpotOf(Transform bone)
        {
            if (bone == null) return Outfit.Spot.Body;
            // Tried in this order, so a bone listed under more than one spot goes to the first; an
            // unknown bone or no parent falls to Body.
            foreach (var spot in new[] { Outfit.Spot.Head, Outfit.Spot.Feet, Outfit.Spot.Hands, Outfit.Spot.Body })
                foreach (var part in BodySpots.PartsOf(spot))
                    if (bone.name == part) return spot;
            return Outfit.Spot.Body;
        }

        static bool Has(AppearanceData a, ContentId id)
        {
            foreach (var piece in a.Worn) if (piece.Content == id) return true;
            return false;
        }

        /// <summary>What a held thing amounts to: its own kit prefab, only if shared.</summary>
        static HeldThing Held(Component thing)
        {
            if (thing == null) return HeldThing.None;
            var id = ContentId.None;
            // Walks up from the thing to the first object with an id, stopping before any
            // Character above it so the body's own id is never taken as the held thing.
            for (var t = thing.transform; t != null && id.IsNone; id = BodyContent.Of(t.gameObject), t = t.parent)
                if (t != thing.transform && t.GetComponent<Character>() != null) break;
            var blade = thing.GetComponentInParent<Lightsaber>();
            // 255 stands for "no blade"; Crystal ignores anything above 7, so such a value never
            // changes a blade.
            byte crystal = blade != null ? (byte)blade.crystal : Held255;
            return id.IsNone ? HeldThing.None : new HeldThing { Content = id, Sharpness = 255, Hp = crystal };
        }

        /// <summary>The crystal value carried by a thing without a blade.</summary>
        const byte Held255 = 255;

        /// <summary>Dress a body with a kit: picks from its own prefabs, then fit and colour.</summary>
        public static void Dress(GameObject body, AppearanceData a)
        {
            if (body == null || a == null) return;
            Wears.Clear();
            foreach (var p in a.Worn)
            {
                var prefab = BodyContent.Prefab(p.Content);
                // A piece whose content has no prefab on this machine is dropped.
                if (prefab != null) Wears.Add(new BodyKit.Wear(prefab, (Outfit.Spot)p.Spot));
            }
            // With nothing to put on, BodyKit.Dress is not called and the body keeps its current
            // clothes.
            if (Wears.Count > 0) BodyKit.Dress(body, Wears, null);
            Colour(body, a);            // paint first, then the hair on top
            Hair(body, a);
            Weapons(body, a);
            var visor = Visor.Movable(body.transform, true);
            if (visor != null) visor.Sync(a.VisorClosed, false);
        }

        /// <summary>Body look (back to the baked one when none was packed), then hair and brows if any were packed.</summary>
        static void Hair(GameObject body, AppearanceData a)
        {
            // A packed 0 still resets a body that has a non-zero look; when both are zero nothing
            // is written.
            if (a.Look != 0 || BodyLook.Of(body) != (0, 0))
            {
                var (shape, tint) = BodyLook.Unpack(a.Look);
                BodyLook.Put(body, shape, tint);
            }
            // Zero means no hair was packed; the body's own hair is left as is.
            if (a.Hair == 0) return;
            var (style, colour, brows) = HairLook.Unpack(a.Hair);
            HairLook.Put(body, style, colour, brows);
        }

        /// <summary>Weapon tints, when any were packed.</summary>
        static void Weapons(GameObject body, AppearanceData a)
        {
            if (a.WeaponTints != 0) WeaponFinish.Set(body, WeaponFinish.Unpack(a.WeaponTints));
        }

        /// <summary>Whole-piece paint: each worn piece's ClothingColors in the body's palette, then dyed finishes.</summary>
        static void Colour(GameObject body, AppearanceData a)
        {
            // Inactive pieces are included so hidden pieces are painted too.
            foreach (var piece in body.GetComponentsInChildren<ArmorPiece>(true))
            {
                var id = BodyContent.Of(piece.gameObject);
                var paint = piece.GetComponent<ClothingColors>();
                if (id.IsNone) continue;
                foreach (var worn in a.Worn)
                {
                    if (worn.Content != id) continue;
                    byte[] finishes = null;
                    foreach (var c in worn.Colours)
                    {
                        // Past the sculpts' own parts: a finish dyed on top of the piece.
                        if (c.Part >= 100 && c.Part < 100 + Modes.Brawl.Finish.Names.Length)
                        {
                            // Created only when a finish is present, so pieces without one never
                            // reach PieceFinish.Set.
                            finishes ??= new byte[Modes.Brawl.Finish.Names.Length];
                            // Only the low byte of Rgb is kept as the finish value.
                            finishes[c.Part - 100] = (byte)c.Rgb;
                        }
                        else if (paint != null && c.Part < paint.parts.Count && paint.parts[c.Part] != null)
                            paint.parts[c.Part].color = new Color32((byte)(c.Rgb >> 16), (byte)(c.Rgb >> 8), (byte)c.Rgb, 255);
                    }
                    if (paint != null) paint.Apply();
                    if (finishes != null) PieceFinish.Set(piece, finishes);
                    // Only the first packed entry for an id applies; Capture packs one per id.
                    break;
                }
            }
        }

        /// <summary>Make <paramref name="body"/> look and carry like <paramref name="a"/>, mid-fight welcome.</summary>
        public static void Apply(Character body, AppearanceData a)
        {
            if (body == null || a == null) return;
            // A remote player's card names him as he introduced himself.
            var netBody = NetBody.Of(body);
            if (body is PlayerMovement && netBody != null && !string.IsNullOrWhiteSpace(a.Name))
                netBody.PlayerName = a.Name;
            // The kit is rebuilt only to change it; an unchanged rewrite is wasted work and churns whatever watches the body.
            var visor = Authority.IsOwner(body) ? Visor.Movable(body, true) : null;
            var visorNow = visor != null ? BodyContent.Of(visor.gameObject) : ContentId.None;
            bool visorClosed = visor != null && visor.closed, visorWanted = visor != null && visor.DesiredClosed;
            if (SameClothes(body, a)) { Colour(body.gameObject, a); Hair(body.gameObject, a); Weapons(body.gameObject, a); }   // keep re-skinning cheap
            else Dress(body.gameObject, a);

            var own = Visor.Movable(body, true);
            // Remote bodies take the packed visor state; an owned body restores its own state only
            // onto a new visor object of the same content.
            if (own != null && !Authority.IsOwner(body)) own.Sync(a.VisorClosed, true);
            else if (own != null && own != visor && !visorNow.IsNone && BodyContent.Of(own.gameObject) == visorNow)
            {
                own.Sync(visorClosed, false);
                // A toggle that was mid-way is asked for again on the new visor.
                if (visorWanted != visorClosed) own.Want(visorWanted);
            }

            // Held things follow, except on the local player's own body, which
            // keeps what it holds.
            NetBody nb = NetBody.Of(body);
            // StartCoroutine needs an active, enabled behaviour, hence the isActiveAndEnabled
            // check.
            if (nb != null && nb.isActiveAndEnabled && !(body is PlayerMovement && Authority.IsOwner(body)))
                nb.StartCoroutine(Hold(body, a));
        }

        static readonly List<BodyKit.Wear> Wears = new List<BodyKit.Wear>();
        static readonly List<ArmorPiece> Sorted = new List<ArmorPiece>();
        static readonly List<ArmorPiece> Found = new List<ArmorPiece>();
        static readonly HashSet<ushort> On = new HashSet<ushort>();

        /// <summary>Does this body already wear exactly the clothes a packed body says?</summary>
        static bool SameClothes(Character body, AppearanceData a)
        {
            // Every sound, known piece on the body must be packed, and the distinct ids must
            // number as many as the packed pieces: wearing helmet and boots against a packed
            // helmet, boots and gloves gives 2 vs 3, so the body is dressed again.
            On.Clear();
            foreach (var piece in Pieces(body))
            {
                var id = BodyContent.Of(piece.gameObject);
                if (piece.Ruined || id.IsNone) continue;
                if (!Has(a, id)) return false;
                On.Add(id.Value);
            }
            return On.Count == a.Worn.Count;
        }

        /// <summary>A body has taken up the held things packed for it.</summary>
        public static event System.Action<Character> Equipped;

        /// <summary>One turn at a time per body: a newer answer retires the older turn.</summary>
        sealed class Holding { public int Turn; public int WokeAt = -1; }
        /// <summary>
        /// Weakly keyed, so an entry goes away with its Character.
        /// </summary>
        static readonly ConditionalWeakTable<Character, Holding> Holds = new ConditionalWeakTable<Character, Holding>();
        /// <summary>This body just woke: its turn waits one frame for its kit to settle.</summary>
        public static void Woke(Character body)
        {
            if (body != null) Holds.GetOrCreateValue(body).WokeAt = Time.frameCount;
        }

        /// <summary>Bring <paramref name="body"/> to carry <paramref name="a"/>, and say so once done.</summary>
        public static IEnumerator Hold(Character body, AppearanceData a)
        {
            if (body == null || a == null) yield break;
            // A newer turn for this body retires this one.
            var turn = Holds.GetOrCreateValue(body);
            // Each call takes the next turn number; an older coroutine sees a higher number and
            // stops.
            int my = ++turn.Turn;
            // Woken this frame: the lightsaber, the pickups and the kit are still
            // settling, so the turn reads them one frame later.
            if (turn.WokeAt == Time.frameCount) yield return null;
            var inventory = CharacterInventory.Of(body);
            // Also stops if the body died or was destroyed while waiting.
            if (my != turn.Turn || body == null || !body.IsAlive || inventory == null) yield break;

            var main = a[HeldPlace.Main];
            var held = inventory.CurrentWeaponHeld;
            if (!Matches(held, main))
            {
                // handed is false when the hand-over returned something else, meaning a drop is
                // still running; the new thing is equipped a frame later.
                bool handed = held == null || inventory.HandOverWeapon() == held;
                Gone(held);
                // Null when the prefab is missing or carries no WeaponPickup; the main hand is
                // then left empty.
                var made = Make(main, inventory);
                if (made != null)
                {
                    if (!handed) yield return null;   // the drop coroutine
                    if (made != null && my == turn.Turn && body != null && body.IsAlive
                        && !Matches(inventory.CurrentWeaponHeld, main))
                        inventory.EquipDirect(made, true);
                    else if (made != null) Object.Destroy(made.gameObject);
                }
            }

            // A packed shield takes the off-hand place over a packed off-hand thing.
            var off = !a[HeldPlace.Shield].IsNone ? a[HeldPlace.Shield] : a[HeldPlace.Off];
            var offHeld = Shield.On(body) != null ? (Component)Shield.On(body) : inventory.OffHandHeld;
            if (!Matches(offHeld, off))
            {
                Gone(offHeld);
                var prefab = BodyContent.Prefab(off.Content);
                if (prefab != null)
                {
                    if (offHeld != null)
                    {
                        // Waits a frame after putting the old thing away, then rechecks turn and
                        // life before equipping.
                        yield return null;
                        if (my != turn.Turn || body == null || !body.IsAlive) yield break;
                    }
                    var now = Shield.On(body) != null ? (Component)Shield.On(body) : inventory.OffHandHeld;
                    // Rechecked because a frame may have passed and something else may now be in
                    // hand.
                    if (!Matches(now, off)) inventory.EquipOffHand(prefab);
                }
            }
            // Crystal packed for the grip it landed in (the main, and any blade held off hand).
            Crystal(inventory.CurrentWeaponHeld, main);
            Crystal(inventory.OffHandHeld, off);

            // Only the latest turn raises Equipped; a turn that left early raises nothing.
            if (my == turn.Turn && body != null) SafeEvent.Raise(Equipped, body);
        }

        /// <summary>Set the blade in <paramref name="held"/> to the crystal packed for it.</summary>
        static void Crystal(Component held, HeldThing want)
        {
            // Crystal values are 0-7; a larger Hp, such as the 255 packed for bladeless things,
            // means leave the blade as it is.
            if (held == null || want.Hp > 7) return;
            var blade = held.GetComponentInParent<Lightsaber>();
            if (blade != null && (byte)blade.crystal != want.Hp)
                blade.SetCrystal((Lightsaber.Crystal)want.Hp);
        }

        /// <summary>Does what a hand holds amount to the packed thing (a sword is a sword)?</summary>
        static bool Matches(Component held, HeldThing want)
            => (held != null ? Held(held).Content : ContentId.None) == want.Content;

        /// <summary>Put an old thing away: a replicated world item stays, anything else is destroyed.</summary>
        static void Gone(Component held)
        {
            if (held == null) return;
            var root = Saving.Things.Root(held) ?? held.gameObject;
            // A thing with a network id is a shared world item and stays where it is.
            if (!NetEntities.IdOf(root).IsNone) return;
            // Deactivated first so it vanishes this frame; Destroy takes effect only at the end of
            // the frame.
            held.gameObject.SetActive(false);
            Object.Destroy(held.gameObject);
        }

        /// <summary>A copy of the body's kit thing, at the body's feet, unpicked.</summary>
        static WeaponPickup Make(HeldThing thing, CharacterInventory inventory)
        {
            var original = BodyContent.Prefab(thing.Content);
            if (original == null || original.GetComponentInChildren<WeaponPickup>(true) == null) return null;
            // Placed at the inventory's position with no rotation, as a loose pickup until
            // equipped.
            var go = Object.Instantiate(original, inventory.transform.position, Quaternion.identity);
            return go.GetComponentInChildren<WeaponPickup>(true);
        }
    }
}
