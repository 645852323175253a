using System;
using System.Collections.Generic;
using System.Text;
using Net.Bodies;
using Net.Items;
using Player;
using UnityEngine;

namespace Alpha
{
    /// What a body is wearing, carrying and holding, so the story can hand him another body
    /// and put this one back with nothing missing and nothing changed.
    public sealed class LoadoutRecord
    {
        /// <summary>
        /// Belts are numbered 0 to 4. Hands, keys and the "slots" field are all checked against
        /// this count.
        /// </summary>
        public const int Slots = 5;

        /// "no hand", where a hand is numbered.
        public const sbyte None = -1;

        /// <summary>
        /// The first field of an encoded record. TryDecode rejects any other value.
        /// </summary>
        const string Version = "loadout1";

        /// What is worn, by the ids the save knows it by.
        public readonly List<string> Worn = new List<string>();

        /// Each wearable's own state, in the same order as `Worn`, so the fit
        /// comes back as it went.
        public readonly List<string> WornState = new List<string>();

        /// The held weapons' states.
        public readonly string[] States = new string[8];

        /// What each belt carries, and the key that opens it.
        public readonly string[] Slot = new string[Slots];
        /// <summary>
        /// Each belt starts opened by its own index. Valid requires the keys to be 0 to 4, each
        /// used once.
        /// </summary>
        public readonly byte[] Keys = { 0, 1, 2, 3, 4 };

        /// <summary>
        /// A hand is a belt index from 0 to 4, or None.
        /// </summary>
        public sbyte Main = None;
        public sbyte Off = None;
        public sbyte Arm = None;

        /// A piece laid down in the hand.
        public string MainLoose;
        public string OffLoose;
        public string ArmLoose;

        public bool Sheathed;

        /// He owns nothing, so there is nothing to hand him.
        public bool IsEmpty
        {
            get
            {
                // Only ids count here. Keys, states and the sheathed flag do not make a record
                // non-empty.
                if (Worn.Count > 0 || !string.IsNullOrEmpty(MainLoose) || !string.IsNullOrEmpty(OffLoose) || !string.IsNullOrEmpty(ArmLoose))
                    return false;
                foreach (string b in Slot)
                    if (!string.IsNullOrEmpty(b)) return false;
                return true;
            }
        }

        /// Adds the ids of everything carried (belts and loose pieces) to `into` and returns
        /// how many were added.
        public int Things(List<string> into)
        {
            // This appends without clearing `into`, and the return value counts only what this
            // call added.
            int at = into.Count;
            foreach (string b in Slot) if (!string.IsNullOrEmpty(b)) into.Add(b);
            if (!string.IsNullOrEmpty(MainLoose)) into.Add(MainLoose);
            if (!string.IsNullOrEmpty(OffLoose)) into.Add(OffLoose);
            if (!string.IsNullOrEmpty(ArmLoose)) into.Add(ArmLoose);
            return into.Count - at;
        }

        /// <summary>
        /// Fields come in a fixed order, each item URI-escaped so commas, semicolons and '=' inside
        /// ids cannot split a field. Null and "" are both written as nothing. An empty record is
        /// "loadout1;worn=;slots=,,,,;keys=0,1,2,3,4;main=-1;off=-1;arm=-1;loose=,,;sheathed=0;wornstate=;states=,,,,,,,".
        /// </summary>
        public string Encode()
        {
            StringBuilder s = new StringBuilder(Version);
            s.Append(";worn="); List(s, Worn);
            s.Append(";slots="); List(s, Slot);
            s.Append(";keys=");
            for (int i = 0; i < Slots; i++) s.Append(i > 0 ? "," : "").Append(Keys[i]);
            s.Append(";main=").Append(Main).Append(";off=").Append(Off).Append(";arm=").Append(Arm);
            s.Append(";loose="); List(s, new[] { MainLoose, OffLoose, ArmLoose });
            s.Append(";sheathed=").Append(Sheathed ? 1 : 0);
            s.Append(";wornstate=");
            for (int i = 0; i < Worn.Count; i++)
            {
                if (i > 0) s.Append(',');
                // One entry per worn piece, even when WornState is shorter, so the two lists line
                // up on decoding.
                string b = i < WornState.Count ? WornState[i] : null;
                if (!string.IsNullOrEmpty(b)) s.Append(Uri.EscapeDataString(b));
            }
            s.Append(";states="); List(s, States);
            return s.ToString();
        }

        static void List(StringBuilder b, IReadOnlyList<string> items)
        {
            for (int i = 0; i < items.Count; i++)
            {
                if (i > 0) b.Append(',');
                if (!string.IsNullOrEmpty(items[i])) b.Append(Uri.EscapeDataString(items[i]));
            }
        }

        public static bool TryDecode(string text, out LoadoutRecord record)
        {
            record = null;
            if (string.IsNullOrEmpty(text)) return false;
            string[] part = text.Split(';');
            if (part.Length == 0 || part[0] != Version) return false;

            LoadoutRecord r = new LoadoutRecord();
            // Counts the eight required keys: worn, slots, keys, main, off, arm, loose and
            // sheathed. "wornstate" and "states" undo their count, so they are optional.
            int fields = 0;
            for (int p = 1; p < part.Length; fields++, p++)
            {
                int eq = part[p].IndexOf('=');
                // A part with no '=' or an empty key rejects the whole record.
                if (eq <= 0) return false;
                string key = part[p].Substring(0, eq), value = part[p].Substring(eq + 1);
                switch (key)
                {
                    case "worn":
                        // Empty entries are dropped, so "worn=" means nothing worn.
                        foreach (string b in Items(value)) if (!string.IsNullOrEmpty(b)) r.Worn.Add(b);
                        continue;
                    case "slots":
                        List<string> slots = Items(value);
                        // Must be exactly five entries. An empty value yields none, so "slots="
                        // fails here.
                        if (slots.Count != Slots) return false;
                        for (int s = 0; s < Slots; s++) r.Slot[s] = string.IsNullOrEmpty(slots[s]) ? null : slots[s];
                        continue;
                    case "keys":
                        string[] k = value.Split(',');
                        if (k.Length != Slots) return false;
                        for (int s = 0; s < Slots; s++)
                            if (!byte.TryParse(k[s], out r.Keys[s])) return false;
                        continue;
                    case "main": if (!Hand(value, out r.Main)) return false; continue;
                    case "off": if (!Hand(value, out r.Off)) return false; continue;
                    case "arm": if (!Hand(value, out r.Arm)) return false; continue;
                    case "loose":
                        List<string> loose = Items(value);
                        if (loose.Count != 3) return false;
                        r.MainLoose = Blank(loose[0]); r.OffLoose = Blank(loose[1]); r.ArmLoose = Blank(loose[2]);
                        continue;
                    case "sheathed":
                        if (value != "0" && value != "1") return false;   // a weapon cannot be half there
                        r.Sheathed = value == "1";
                        continue;
                    case "wornstate":
                        foreach (string s in Items(value)) r.WornState.Add(Blank(s));
                        fields--;   // matched against the pieces below, not counted by itself
                        continue;
                    case "states":
                        List<string> states = Items(value);
                        if (states.Count != r.States.Length) return false;
                        for (int s = 0; s < states.Count; s++) r.States[s] = Blank(states[s]);
                        // Optional, like wornstate. A record without it keeps every state null.
                        fields--;
                        continue;
                }
                // An unknown key rejects the whole record.
                return false;
            }
            if (fields != 8 || !r.Valid()) return false;
            // A wornstate list is either empty or has one entry per piece. With one piece and a
            // blank state, "wornstate=" decodes to no entries and passes.
            if (r.WornState.Count > 0 && r.WornState.Count != r.Worn.Count) return false;
            while (r.WornState.Count < r.Worn.Count) r.WornState.Add(null);
            record = r;
            return true;
        }

        /// The hands and the belts still add up, so a bad record cannot hand over a
        /// belt with the same key twice or two weapons in one hand.
        public bool Valid()
        {
            // A hand that names a belt needs something on that belt and no loose piece.
            if (!HandHolds(Main, MainLoose) || !HandHolds(Off, OffLoose) || !HandHolds(Arm, ArmLoose)) return false;
            if (Main != None && (Main == Off || Main == Arm)) return false;
            if (Off != None && Off == Arm) return false;
            int seen = 0;
            for (int s = 0; s < Slots; s++)
            {
                // Bit k marks key k as used. Keys 0,1,1,3,4 fail at the second 1, and a key of 5
                // fails outright.
                if (Keys[s] >= Slots || (seen & (1 << Keys[s])) != 0) return false;
                seen |= 1 << Keys[s];
            }
            return true;
        }

        bool HandHolds(sbyte slot, string loose)
        {
            if (slot == None) return true;
            if (slot < 0 || slot >= Slots) return false;
            return !string.IsNullOrEmpty(Slot[slot]) && string.IsNullOrEmpty(loose);
        }

        /// <summary>
        /// Accepts -1 to 4 only.
        /// </summary>
        static bool Hand(string text, out sbyte slot) => sbyte.TryParse(text, out slot) && slot >= None && slot < Slots;

        static string Blank(string s) => string.IsNullOrEmpty(s) ? null : s;

        static List<string> Items(string value)
        {
            List<string> list = new List<string>();
            // An empty value gives no entries, not one empty entry.
            if (value.Length == 0) return list;
            foreach (string b in value.Split(','))
                list.Add(b.Length > 0 ? Uri.UnescapeDataString(b) : "");
            return list;
        }
    }

    /// Takes a record from a body and puts one back onto a body, through the game's own
    /// ids, so the record names the same things when it comes back.
    public static class LoadoutKeeper
    {
        /// <summary>
        /// Scratch shared by every call. Each use clears it first, so these methods must not run
        /// inside one another.
        /// </summary>
        static readonly Loadout Held = new Loadout();
        static readonly HashSet<Transform> Seen = new HashSet<Transform>();
        static readonly List<ArmorPiece> Pieces = new List<ArmorPiece>();

        /// The body's current things, the armour itself kept apart from the held so the ids,
        /// the states and the fit are walked together and come back the same way.
        /// `worn` is filled in the order `record.Worn` holds the ids, so a caller that must
        /// account for a specific garment among them can say which was which without matching
        /// ids it cannot tell apart.
        public static LoadoutRecord Capture(PlayerMovement body, List<GameObject> worn = null)
        {
            if (body == null) return null;
            LoadoutRecord r = new LoadoutRecord();

            Outfit outfit = body.GetComponent<Outfit>();
            if (outfit != null)
            {
                Seen.Clear();
                foreach (ArmorPiece piece in outfit.Worn)
                {
                    Transform root = Root(piece);
                    // Several pieces can sit under one pickup. The root is recorded once.
                    if (!Seen.Add(root)) continue;
                    string id = Saving.Content.ThingId(root.gameObject);
                    // Pieces the save has no id for are skipped, and they are left out of `worn`
                    // too, so both lists keep the same order.
                    if (id == null) continue;
                    r.Worn.Add(id);
                    // The state is kept as compact JSON, or null when there is none.
                    r.WornState.Add(Saving.Things.State(root.gameObject, true)?.ToString(Newtonsoft.Json.Formatting.None));
                    worn?.Add(root.gameObject);
                }
            }

            CharacterInventory inventory = CharacterInventory.Of(body);
            if (inventory != null)
            {
                inventory.CaptureLoadout(Held, true);
                for (int s = 0; s < LoadoutRecord.Slots; s++)
                {
                    r.Slot[s] = BodyContent.IdAt(Held.Slot[s]);
                    r.Keys[s] = Held.Keys[s];
                }
                for (int i = 0; i < r.States.Length; i++)
                    r.States[i] = Held.States[i] != null ? Encoding.UTF8.GetString(Held.States[i]) : null;
                r.Main = Held.Main;
                r.Off = Held.Off;
                r.Arm = Held.Arm;
                r.MainLoose = BodyContent.IdAt(Held.MainLoose);
                r.OffLoose = BodyContent.IdAt(Held.OffLoose);
                r.ArmLoose = BodyContent.IdAt(Held.ArmLoose);
                r.Sheathed = Held.Sheathed;
            }

            // A record whose hands do not add up keeps its armour and belts but holds nothing in
            // hand.
            if (!r.Valid()) r.Main = r.Off = r.Arm = LoadoutRecord.None;
            return r;
        }

        /// Adds to `now` the armour he wore on entering that he no longer wears, as far as each
        /// layer still has room, so putting it back gives him back what he lost without
        /// doubling what he kept.
        public static LoadoutRecord WithLost(LoadoutRecord now, LoadoutRecord entered, List<GameObject> enteredWorn = null)
        {
            // If one side is null, the other is returned as it stands. Otherwise `now` is changed
            // in place and returned.
            if (now == null || entered == null) return now ?? entered;
            // What he wears now, counted per layer, because a paired layer has room for two
            // and any other for one.
            var holding = new Dictionary<ArmorLayer, int>();
            foreach (string id in now.Worn)
            {
                ArmorLayer? layer = LayerOf(id);
                // Ids with no layer take up no room.
                if (layer.HasValue) holding[layer.Value] = holding.TryGetValue(layer.Value, out int n) ? n + 1 : 1;
            }
            for (int i = 0; i < entered.Worn.Count; i++)
            {
                string id = entered.Worn[i];
                ArmorLayer? layer = LayerOf(id);
                if (!layer.HasValue) continue;
                // A piece still worn by somebody is not lost, so it is not added.
                if (enteredWorn != null && i < enteredWorn.Count && enteredWorn[i] != null
                    && enteredWorn[i].GetComponentInParent<Outfit>() != null)
                    continue;
                // A paired layer he now wears once takes back one lost piece; a second lost piece
                // for that layer is skipped.
                int slots = Outfit.Paired(layer.Value) ? 2 : 1;
                int already = holding.TryGetValue(layer.Value, out int counted) ? counted : 0;
                if (already >= slots) continue;
                now.Worn.Add(id);
                // Added together with the id, so WornState stays aligned with Worn.
                now.WornState.Add(i < entered.WornState.Count ? entered.WornState[i] : null);
                holding[layer.Value] = already + 1;
            }
            return now;
        }

        static ArmorLayer? LayerOf(string id)
        {
            GameObject prefab = Saving.Content.Prefab(id);
            ArmorPiece piece = prefab != null ? prefab.GetComponentInChildren<ArmorPiece>(true) : null;
            // A piece on layer None counts as having no layer.
            return piece != null && piece.layer != ArmorLayer.None ? piece.layer : (ArmorLayer?)null;
        }

        /// Puts the record back on the body and heals him.
        public static void Apply(PlayerMovement body, LoadoutRecord record)
        {
            if (body == null || record == null) return;
            Gear(body, record);
            // Apply is Gear plus a heal. Gear alone leaves health as it is.
            Testing.Arena.Heal();
        }

        /// Only the kit, so the body comes back dressed and armed.
        public static void Gear(PlayerMovement body, LoadoutRecord record)
        {
            if (body == null || record == null) return;

            Outfit outfit = body.GetComponent<Outfit>();
            CharacterStats stats = body.GetComponent<CharacterStats>();
            if (outfit != null) Dress(body, outfit, stats, record);

            CharacterInventory inventory = CharacterInventory.Of(body);
            if (inventory != null)
            {
                // Cleared so nothing from an earlier capture or apply is carried over.
                Held.Clear();
                for (int s = 0; s < LoadoutRecord.Slots; s++)
                {
                    Held.Slot[s] = BodyContent.Of(record.Slot[s]);
                    Held.Keys[s] = record.Keys[s];
                }
                for (int i = 0; i < record.States.Length; i++)
                    Held.States[i] = record.States[i] != null ? Encoding.UTF8.GetBytes(record.States[i]) : null;
                Held.Main = record.Main;
                Held.Off = record.Off;
                Held.Arm = record.Arm;
                Held.MainLoose = BodyContent.Of(record.MainLoose);
                Held.OffLoose = BodyContent.Of(record.OffLoose);
                Held.ArmLoose = BodyContent.Of(record.ArmLoose);
                Held.Sheathed = record.Sheathed;

                // If the loadout does not hold together, the inventory is left untouched.
                if (Held.Valid()) inventory.ApplyLoadout(Held);
                else Debug.LogWarning("[Alpha] the kept weapons do not hold together - the player keeps what they start with");

                // Weapons that carry their own stock are refilled, so no trial can run dry.
                for (int s = 0; s < LoadoutRecord.Slots; s++)
                {
                    // The refill runs whether or not the loadout was applied.
                    WeaponPickup w = inventory.InSlot(s) as WeaponPickup;
                    if (w?.Weapon is Quiver q) q.SetCount(q.capacity);
                }
            }
        }

        static void Dress(PlayerMovement body, Outfit outfit, CharacterStats stats, LoadoutRecord record)
        {
            // Each garment he is in comes off first, walked from a copy so `Worn` does not
            // change while it is being read.
            Seen.Clear();
            Pieces.Clear();
            Pieces.AddRange(outfit.Worn);
            foreach (ArmorPiece piece in Pieces)
            {
                Transform root = Root(piece);
                if (root == null || !Seen.Add(root)) continue;
                // Garments with no save id stay on, since the record could not bring them back.
                if (Saving.Content.ThingId(root.gameObject) == null) continue;   // not something the save can bring back

                // Its effects come off with it.
                if (stats != null) stats.RemoveEffect(root.gameObject.GetEntityId());
                // Destroy only takes effect at the end of the frame. Unparenting and deactivating
                // first make the garment stop counting as worn at once, for example for
                // GetComponentInParent<Outfit>.
                root.SetParent(null, true);
                root.gameObject.SetActive(false);
                UnityEngine.Object.Destroy(root.gameObject);
            }

            // Layer order, not the order the record holds them, so a cuirass comes on before
            // the pauldron strapped over it.
            var pieces = new List<(ArmorPiece piece, GameObject root)>();
            for (int i = 0; i < record.Worn.Count; i++)
            {
                GameObject clone = Saving.Content.Spawn(record.Worn[i], body.transform.position, Quaternion.identity);
                ArmorPiece pc = clone != null ? clone.GetComponentInChildren<ArmorPiece>(true) : null;
                string state = i < record.WornState.Count ? record.WornState[i] : null;
                // Its saved state is applied before it is worn, so the fit is already set when it
                // goes on.
                if (clone != null && state != null)
                    Saving.Things.Apply(clone, Saving.Things.Unpack(Encoding.UTF8.GetBytes(state)));
                if (pc != null) pieces.Add((pc, clone));
                else if (clone != null) UnityEngine.Object.Destroy(clone);
            }
            // List.Sort is not stable, so pieces on the same layer may go on in any order.
            pieces.Sort((a, b) => Outfit.Order(a.piece.layer).CompareTo(Outfit.Order(b.piece.layer)));
            foreach ((ArmorPiece piece, GameObject root) in pieces)
            {
                if (!outfit.Wear(piece, out List<ArmorPiece> dropped))
                {
                    Debug.LogWarning("[Alpha] " + root.name + " would not go back on");
                    // A piece that will not go on is destroyed rather than left lying at his feet.
                    UnityEngine.Object.Destroy(root);
                    continue;
                }
                // What it pushes off is destroyed with its effects, so it is not left lying
                // about as well.
                foreach (ArmorPiece d in dropped)
                {
                    Transform r = Root(d);
                    if (r == null) continue;
                    if (stats != null) stats.RemoveEffect(r.gameObject.GetEntityId());
                    r.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(r.gameObject);
                }
                // Effects are added only once the piece is worn. They are keyed by the root's
                // entity id, which is the id RemoveEffect takes them off by.
                if (stats != null && root.TryGetComponent(out ItemPickup pickup) && pickup.ItemData != null && pickup.ItemData.Effects != null)
                    foreach (Effect e in pickup.ItemData.Effects)
                        stats.AddEffect(e.type, e.value, root.GetEntityId());
            }
            Outfit.Arrange(outfit.transform);   // after the batch, so each layer is measured once
        }

        static Transform Root(ArmorPiece piece)
        {
            if (piece == null) return null;
            ItemPickup item = piece.GetComponentInParent<ItemPickup>();
            // The pickup that carries the piece if there is one, otherwise the piece itself.
            return item != null ? item.transform : piece.transform;
        }
    }
}
