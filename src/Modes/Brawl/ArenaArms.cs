using System.Collections.Generic;
using System.Text;
using Core;
using Net;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Modes.Brawl;

/// <summary>
/// What each brawler lifted, seen by every client. A brawler is a live body: he swings and turns and
/// carries on, and one client sees it swinging a sword he never fetched. The table holds his arms,
/// his weapons, his look and the edge of his shields, and goes out to every client.
/// </summary>
public sealed class ArenaArms : MonoBehaviour
{
    // The whole table goes out again every few seconds, even when nothing changed, so a client
    // that missed it once still catches up.
    private const float SendEvery = 3f;

    // A claim can arrive before the brawler has spawned for the client getting it. The arms wait.
    private const float WaitFor = 5f;

    /// <summary>
    /// Holds only non-empty arms. Empty arms remove the entry in Set, and Read leaves it out, so a
    /// missing entry means no arms.
    /// </summary>
    static readonly Dictionary<uint, Arms> Borne = new();
    /// <summary>
    /// Every brawler that went through Set has an entry here. Its keys are the brawlers Tick sends
    /// and LookAtWeapons watches. Values stay in 0..1.
    /// </summary>
    static readonly Dictionary<uint, float> Girths = new();
    static readonly Dictionary<uint, Dictionary<string, byte>> Finishes = new();

    // What a brawler has in his hand. Forged in duel is not in any loadout, so the hilt has to be
    // carried like the arms are.
    static readonly Dictionary<uint, (int Weapon, string[] Hilt)> HiltsOf = new();
    /// <summary>
    /// The wire always carries three tints per weapon. Shorter arrays are padded with zero when
    /// written.
    /// </summary>
    static readonly Dictionary<uint, byte[]> WeaponTints = new();

    // His eyes and skin, packed into one number.
    static readonly Dictionary<uint, int> Looks = new();

    // The edge of his shields, his hair, and the make and tints of his buckler.
    static readonly Dictionary<uint, ShieldEdge> Edges = new();
    static readonly Dictionary<uint, ushort> Hairs = new();
    /// <summary>
    /// Always three bytes: the make, then two tints.
    /// </summary>
    static readonly Dictionary<uint, byte[]> Bucklers = new();

    // What he carries besides the weapon in his hand, and the banner he bears.
    static readonly Dictionary<uint, (int Weapon, string[] Hilt, byte[] Tints)[]> CarriedOf = new();
    static readonly Dictionary<uint, (int Make, Arms Field)> BannersOf = new();

    // Weapons lying loose in the arena, by their own id.
    static readonly Dictionary<uint, (int Weapon, string[] Hilt, byte[] Tints)> LooseOf = new();

    // The held rack is the same from one look to the next, so each brawler's is kept as a string
    // and the table is only marked changed when that string changes.
    static readonly Dictionary<uint, string> HeldKeys = new();

    // When a brawler's arms land, the body may not be there yet - he materialises on his own
    // schedule. So what was not yet painted is kept, taken out as the body appears, and let go
    // after a wait; and the whole table is laid over again once a second, because a body can
    // also be changed.
    static string _looseKey = "";
    /// <summary>
    /// The last signature queued for each id. An unchanged signature is not queued again.
    /// </summary>
    static readonly Dictionary<uint, string> Told = new();
    /// <summary>
    /// Ids waiting for a body, each with the time it is let go: arrival plus WaitFor.
    /// </summary>
    static readonly Dictionary<uint, float> Due = new();
    /// <summary>
    /// A scratch list reused by LookAtWeapons, Read and Update. None of them keeps it across calls.
    /// </summary>
    static readonly List<uint> Ids = new();

    /// <summary>
    /// A scratch set: in Read, the ids the last table held; in Update, the ids to repaint.
    /// </summary>
    static readonly HashSet<uint> AllIds = new();

    static float _nextHeld;
    const float HeldEvery = 0.25f;

    static float _nextSend;
    static bool _dirty;
    static ArenaArms _runner;

    /// <summary>
    /// Statics outlive a play session when domain reload is off, so this empties them before any
    /// scene loads.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
        Borne.Clear();
        Girths.Clear();
        Finishes.Clear();
        HiltsOf.Clear();
        WeaponTints.Clear();
        Looks.Clear();
        Edges.Clear();
        Hairs.Clear();
        Bucklers.Clear();
        CarriedOf.Clear();
        BannersOf.Clear();
        LooseOf.Clear();
        HeldKeys.Clear();
        _looseKey = "";
        Told.Clear();
        Due.Clear();
        _nextHeld = 0;
        _nextPaint = 0;
        _nextSend = 0;
        _dirty = false;
        _runner = null;
    }

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Boot()
    {
        NetEvents.On(NetEvent.BrawlerArms, Read);
        // Removing first keeps a single subscription if Boot runs more than once.
        Appearance.Equipped -= Equipped;
        Appearance.Equipped += Equipped;
    }

    // The brawler's body is not here yet. When it appears - almost certainly inside this second -
    // the arms it was carrying finally have somewhere to go.
    static void Equipped(Character body)
    {
        NetId id = body != null ? NetEntities.IdOf(body.gameObject) : NetId.None;
        // A headless process has nothing to paint.
        if (!id.IsNone && Told.ContainsKey(id.Value) && !Headless.Active)
        {
            Paint(id.Value, body.gameObject);
        }
    }

    static void Runner()
    {
        // There is one runner at most, and none when headless, so Update never paints there.
        if (_runner != null || Headless.Active)
        {
            return;
        }
        GameObject go = new("Arena Arms");
        // It survives scene loads, so waiting arms are not dropped between sets.
        Object.DontDestroyOnLoad(go);
        _runner = go.AddComponent<ArenaArms>();
    }

    /// <summary>Records what a brawler lifted, painting him at once if his body is here.</summary>
    public static void Set(PlayerMovement body, Arms arms, float girth = 0, IReadOnlyDictionary<string, byte> dyes = null,
        int weapon = -1, string[] hilt = null, byte[] weaponTints = null, int eyes = 0, int skin = 0,
        ShieldEdge edge = ShieldEdge.None, ushort hair = 0, byte shieldMake = 0, byte[] shieldTints = null,
        int[] carried = null, string[][] carriedHilts = null, byte[][] carriedTints = null,
        int banner = 0, Arms bannerArms = null)
    {
        NetId id = body != null ? NetEntities.IdOf(body.gameObject) : NetId.None;

        // Only entries whose key splits into a finish part, with a kind in 0..4095, are kept,
        // stored and painted. The rest are dropped here.
        Dictionary<string, byte> kept = new();
        if (dyes != null)
        {
            foreach (KeyValuePair<string, byte> entry in dyes)
            {
                if (Loadout.Split(entry.Key, out int m, out int p) && Finish.IsFinish(p)
                                                                   && m >= 0 && m < 4096)
                {
                    kept[entry.Key] = entry.Value;
                }
            }
        }

        // Without a network id there is nowhere to record him, but the local body is still painted
        // below.
        if (!id.IsNone)
        {
            // Clamped so the byte Tick packs it into, round(g*255), stays in 0..255.
            Girths[id.Value] = Mathf.Clamp01(girth);
            Finishes[id.Value] = kept;
            // A missing hilt becomes four empty entries, the same shape the other tables use.
            HiltsOf[id.Value] = (weapon, hilt ?? new string[4]);
            WeaponTints[id.Value] = weaponTints != null ? (byte[])weaponTints.Clone() : new byte[3];
            Looks[id.Value] = ModCaps.Look(eyes, skin);
            Edges[id.Value] = edge;
            Hairs[id.Value] = hair;
            // Missing tints become zero, so the entry is always three bytes long, as Tick and
            // Paint index it.
            Bucklers[id.Value] = new[]
                { shieldMake, shieldTints?.Length > 0 ? shieldTints[0] : (byte)0, shieldTints?.Length > 1 ? shieldTints[1] : (byte)0 };
            CarriedOf[id.Value] = Carried(carried, carriedHilts, carriedTints);
            BannersOf[id.Value] = (banner, bannerArms != null ? bannerArms.Copy() : new Arms());
            // Marked changed on every call, even when nothing differs, so the next Tick sends.
            _dirty = true;
        }

        // The local body is painted straight away. Other clients get it from the table.
        if (body != null)
        {
            Runner();
            Finish.On(body.gameObject, kept);
            BodyLook.Put(body.gameObject, eyes, skin);
            (int backSkin, int chest, int scalp) = HairLook.Unpack(hair);
            HairLook.Put(body.gameObject, backSkin, chest, scalp);
            BucklerLook.On(body.gameObject, shieldMake, shieldTints);
            PaintCarried(body.gameObject, Carried(carried, carriedHilts, carriedTints));
            BackBanner.Put(body.gameObject, banner, bannerArms);
        }

        // Empty arms drop the entry, and the table is only marked changed if there was one.
        if (arms == null || !arms.Any)
        {
            _dirty |= Borne.Remove(id.Value);
        }
        else
        {
            Borne[id.Value] = arms.Copy();
            _dirty = true;
        }

        if (body != null && arms != null && arms.Any)
        {
            Runner();
            Heraldry.Bear(body, arms);
        }
    }

    // What a brawler carries besides what is in his hand, as the wire for it: three slots, a kind
    // of -1 where there is nothing.
    static (int Weapon, string[] Hilt, byte[] Tints)[] Carried(int[] carried, string[][] hilts, byte[][] tints)
    {
        (int, string[], byte[])[] slot = new (int, string[], byte[])[3];
        // There are always three slots, whatever lengths come in. Extra entries are ignored, and a
        // kind BrawlKit does not accept becomes -1.
        for (int i = 0; i < slot.Length; i++)
        {
            // Hilt and tint arrays are cloned, so later edits to the caller's arrays stay out of
            // the table.
            slot[i] = (carried != null && i < carried.Length && BrawlKit.Valid(carried[i]) ? carried[i] : -1,
                hilts != null && i < hilts.Length && hilts[i] != null ? (string[])hilts[i].Clone() : new string[4],
                tints != null && i < tints.Length && tints[i] != null ? (byte[])tints[i].Clone() : new byte[3]);
        }
        return slot;
    }

    // The brawler's own kit, hung the way his hand's is only without a hand for it. Empty slots
    // are left alone.
    static void PaintCarried(GameObject body, (int Weapon, string[] Hilt, byte[] Tints)[] carried)
    {
        if (body == null || carried == null)
        {
            return;
        }
        foreach ((int weapon, string[] hilt, byte[] tints) in carried)
        {
            if (weapon >= 0)
            {
                Hilts.Put(body, weapon, hilt);
                Finish.OnWeapon(body, weapon, tints);
            }
        }
    }

    /// <summary>Clears everything, as a new duel on a new set starts again.</summary>
    public static void Clear()
    {
        // Loose weapons, held keys and the loose key are kept. Marking changed makes the next Tick
        // send the emptied table at once.
        Borne.Clear();
        Girths.Clear();
        Finishes.Clear();
        HiltsOf.Clear();
        WeaponTints.Clear();
        Looks.Clear();
        Edges.Clear();
        Hairs.Clear();
        Bucklers.Clear();
        CarriedOf.Clear();
        BannersOf.Clear();
        Told.Clear();
        Due.Clear();
        _dirty = true;
    }

    /// <summary>
    /// Every quarter second, looks at what every brawler is holding and what lies loose; and when
    /// anything changed, or every few seconds regardless, sends the whole table to every client.
    /// </summary>
    public static void Tick()
    {
        // Unscaled time, so a changed time scale does not stretch these intervals.
        if (Time.unscaledTime >= _nextHeld)
        {
            _nextHeld = Time.unscaledTime + HeldEvery;
            LookAtWeapons();
        }

        // Sends when something changed, or SendEvery seconds after the last send.
        if (!_dirty && Time.unscaledTime < _nextSend)
        {
            return;
        }
        _dirty = false;
        _nextSend = Time.unscaledTime + SendEvery;

        List<(uint Id, Arms Arms, float Girth)> all = new();
        // Every brawler with arms or a Set record. A missing entry goes out as empty arms and
        // girth 0.
        HashSet<uint> every = new(Borne.Keys);
        every.UnionWith(Girths.Keys);
        foreach (uint id in every)
        {
            // Id 0, ids whose entity is gone and anything past 64 are left out. Read throws above
            // 64, so the two caps go together.
            if (id != 0 && NetEntities.Find(new NetId(id)) != null && all.Count < 64)
            {
                all.Add((id, Borne.TryGetValue(id, out Arms a) ? a : new Arms(),
                    Girths.TryGetValue(id, out float g) ? g : 0));
            }
        }

        BitWriter w = BitWriter.Rent();
        w.U8((byte)all.Count);
        foreach ((uint id, Arms arms, float girth) in all)
        {
            w.U32(id);
            arms.Write(w);
            // Girth 0.5 goes out as 128 and reads back as about 0.502.
            w.U8((byte)Mathf.RoundToInt(girth * 255f));
            Dictionary<string, byte> dye = Finishes.TryGetValue(id, out Dictionary<string, byte> d) ? d : null;
            // The count and the entries written are both capped at 64, matching the limit Read
            // enforces.
            int cap = dye != null ? Mathf.Min(dye.Count, 64) : 0;
            w.U8((byte)cap);
            if (dye != null)
            {
                foreach (KeyValuePair<string, byte> entry in dye)
                {
                    if (cap-- <= 0)
                    {
                        break;
                    }
                    Loadout.Split(entry.Key, out int kind, out int part);
                    ModCaps.Piece(w, kind);
                    // The part travels as its offset from 100 in one byte, and Read adds 100 back:
                    // part 103 goes as 3. Only parts 100 to 355 come back unchanged.
                    w.U8((byte)(part - 100));
                    w.U8(entry.Value);
                }
            }

            (int weapon, string[] hilt) = HiltsOf.TryGetValue(id, out (int, string[]) held) ? held : (-1, null);
            // A brawler with no held entry goes out as -1 with an empty hilt.
            ModCaps.Weapon(w, hilt != null ? weapon : -1);
            w.Str8(hilt != null ? Hilts.Text(hilt) : "", 120);
            byte[] tints = WeaponTints.TryGetValue(id, out byte[] t) ? t : null;
            for (int i = 0; i < 3; i++)
            {
                w.U8(tints != null && i < tints.Length ? tints[i] : (byte)0);
            }
            ModCaps.WriteLook(w, Looks.TryGetValue(id, out int look) ? look : 0);
            w.U8((byte)(Edges.TryGetValue(id, out ShieldEdge edge) ? edge : ShieldEdge.None));
            w.U16(Hairs.TryGetValue(id, out ushort hair) ? hair : (ushort)0);
            byte[] buckle = Bucklers.TryGetValue(id, out byte[] kit) ? kit : null;
            for (int i = 0; i < 3; i++)
            {
                // Indexes three bytes; every Bucklers entry is built with three.
                w.U8(buckle != null ? buckle[i] : (byte)0);
            }
            (int, string[], byte[])[] across = CarriedOf.TryGetValue(id, out (int, string[], byte[])[] ks) ? ks : null;
            for (int i = 0; i < 3; i++)
            {
                // A slot goes out as -1 when he carries nothing there.
                bool has = across != null && i < across.Length && across[i].Item1 >= 0;
                ModCaps.Weapon(w, has ? across[i].Item1 : -1);
                w.Str8(has ? Hilts.Text(across[i].Item2) : "", 120);
                for (int r = 0; r < 3; r++)
                {
                    w.U8(has && r < across[i].Item3.Length ? across[i].Item3[r] : (byte)0);
                }
            }
            (int make, Arms field) = BannersOf.TryGetValue(id, out (int, Arms) banner) ? banner : (0, (Arms)null);
            w.U8((byte)make);
            (field ?? new Arms()).Write(w);
        }
        // What lies in the yard - carried under its own count after the brawlers.
        int shown = 0;
        // The count is capped at 64, matching Read, and the guard below stops at the same number.
        w.U8((byte)Mathf.Min(64, LooseOf.Count));
        foreach (KeyValuePair<uint, (int Weapon, string[] Hilt, byte[] Tints)> lost in LooseOf)
        {
            if (shown++ >= 64)
            {
                break;
            }
            w.U32(lost.Key);
            ModCaps.Weapon(w, lost.Value.Weapon);
            w.Str8(Hilts.Text(lost.Value.Hilt), 120);
            for (int i = 0; i < 3; i++)
            {
                w.U8(lost.Value.Tints != null && i < lost.Value.Tints.Length ? lost.Value.Tints[i] : (byte)0);
            }
        }

        NetEvents.ToAll(NetEvent.BrawlerArms, w);
        w.Return();
    }

    // The weapon a brawler is holding and the ones he carries, and the weapons lying loose in the
    // yard; the table is only marked changed when one of them does.
    static void LookAtWeapons()
    {
        // The brawlers watched are those with a Girths entry, that is, those that went through
        // Set.
        Ids.Clear();
        Ids.AddRange(Girths.Keys);
        foreach (uint id in Ids)
        {
            GameObject go = NetEntities.Find(new NetId(id));
            if (go == null || !go.TryGetComponent(out Character ch))
            {
                continue;
            }

            // The whole rack, bare-handed as often as not, so a change of sword in hand is seen
            // as well as a change of what is carried.
            (WeaponLook held, List<WeaponLook> rack) = WeaponLook.Held(ch, 3);
            // The signature has the form held|slot0|slot1|slot2, with - for an empty hand or slot.
            // Only a change in it rewrites the tables.
            StringBuilder look = new(held != null ? held.Key : "-");
            (int, string[], byte[])[] kit = new (int, string[], byte[])[3];
            for (int i = 0; i < kit.Length; i++)
            {
                WeaponLook k = i < rack.Count ? rack[i] : null;
                kit[i] = k != null ? (k.Weapon, k.Hilt ?? new string[4], k.Tints ?? new byte[3]) : (-1, new string[4], new byte[3]);
                look.Append('|').Append(k != null ? k.Key : "-");
            }
            string sig = look.ToString();
            if (HeldKeys.TryGetValue(id, out string last) && last == sig)
            {
                continue;
            }
            HeldKeys[id] = sig;
            // The held hilt and tints are replaced together with the carried kit, all from one
            // look.
            HiltsOf[id] = held != null ? (held.Weapon, held.Hilt ?? new string[4]) : (-1, new string[4]);
            WeaponTints[id] = held != null && held.Tints != null ? (byte[])held.Tints.Clone() : new byte[3];
            CarriedOf[id] = kit;
            _dirty = true;
        }

        // What lies loose in the yard, up to the count the wire carries.
        LooseOf.Clear();
        StringBuilder lying = new();
        foreach (WeaponPickup loose in WeaponPickup.LooseWeapons)
        {
            // Past 64 the rest are skipped, the same count Tick puts on the wire.
            if (loose == null || LooseOf.Count >= 64)
            {
                continue;
            }
            WeaponLook look = WeaponLook.Of(loose);
            NetId id = look != null ? NetEntities.IdOf(look.gameObject) : NetId.None;
            // Weapons without a kind or without a network id are left out.
            if (look == null || look.Weapon < 0 || id.IsNone)
            {
                continue;
            }
            LooseOf[id.Value] = (look.Weapon, look.Hilt ?? new string[4], look.Tints ?? new byte[3]);
            lying.Append(id.Value).Append('=').Append(look.Key).Append(';');
        }
        // The key lists id=key in the order found, so the same weapons found in another order also
        // count as a change.
        if (lying.ToString() != _looseKey)
        {
            _looseKey = lying.ToString();
            _dirty = true;
        }
    }

    static void Read(uint tick, ref BitReader r)
    {
        int count = r.U8();
        // Checked before anything is cleared, so a table with too many brawlers leaves the old one
        // in place.
        if (count > 64)
        {
            throw new WireException("Too many arms");
        }
        // Each table replaces the last one whole; nothing from the previous one is merged in.
        Borne.Clear();
        Girths.Clear();
        Finishes.Clear();
        HiltsOf.Clear();
        WeaponTints.Clear();
        Looks.Clear();
        Edges.Clear();
        Hairs.Clear();
        Bucklers.Clear();
        CarriedOf.Clear();
        BannersOf.Clear();
        LooseOf.Clear();
        AllIds.Clear();
        float now = Time.unscaledTime;
        for (int i = 0; i < count; i++)
        {
            uint id = r.U32();
            Arms arms = Arms.Read(ref r);
            byte girth8 = r.U8();
            Girths[id] = girth8 / 255f;
            int dyes = r.U8();
            if (dyes > 64)
            {
                throw new WireException("Too many finishes");
            }
            Dictionary<string, byte> dye = new();
            StringBuilder sig = new();
            // The signature gathers everything read for this brawler. When it matches what was
            // last told, he is not queued again.
            sig.Append(arms.Key).Append('|').Append(girth8);
            for (int j = 0; j < dyes; j++)
            {
                int kind = ModCaps.Piece(ref r);
                int part = r.U8();
                byte shade = r.U8();
                // The part comes back as 100 plus the byte, undoing what Tick wrote.
                dye[Loadout.Key(kind, 100 + part)] = shade;
                sig.Append('|').Append(kind).Append('.').Append(part).Append('.').Append(shade);
            }
            Finishes[id] = dye;
            int weapon = ModCaps.Weapon(ref r);
            string hilt = r.Str8(120);
            HiltsOf[id] = (weapon, Hilts.Read(hilt));
            byte[] tints = { r.U8(), r.U8(), r.U8() };
            WeaponTints[id] = tints;
            sig.Append('|').Append(weapon).Append('|').Append(hilt)
                .Append('|').Append(tints[0]).Append('.').Append(tints[1]).Append('.').Append(tints[2]);
            int look = ModCaps.ReadLook(ref r);
            Looks[id] = look;
            sig.Append('|').Append(look);
            byte edge8 = r.U8();
            // Edge values above 3 are read as None.
            ShieldEdge edge = edge8 <= 3 ? (ShieldEdge)edge8 : ShieldEdge.None;
            Edges[id] = edge;
            sig.Append('|').Append((int)edge);
            ushort hair = r.U16();
            Hairs[id] = hair;
            sig.Append('|').Append(hair);
            byte[] buckle = { r.U8(), r.U8(), r.U8() };
            Bucklers[id] = buckle;
            sig.Append('|').Append(buckle[0]).Append('.').Append(buckle[1]).Append('.').Append(buckle[2]);
            (int, string[], byte[])[] across = new (int, string[], byte[])[3];
            for (int k = 0; k < across.Length; k++)
            {
                int kw = ModCaps.Weapon(ref r);
                string khilt = r.Str8(120);
                byte[] ktints = { r.U8(), r.U8(), r.U8() };
                across[k] = (kw, Hilts.Read(khilt), ktints);
                sig.Append('|').Append(kw).Append(':').Append(khilt)
                    .Append(':').Append(ktints[0]).Append('.').Append(ktints[1]).Append('.').Append(ktints[2]);
            }
            CarriedOf[id] = across;
            int make = r.U8();
            Arms field = Arms.Read(ref r);
            BannersOf[id] = (make, field);
            sig.Append("|b").Append(make).Append('.').Append(field.Key);
            // Empty arms are not stored, the same rule Set keeps.
            if (arms.Any)
            {
                Borne[id] = arms;
            }
            string sign = sig.ToString();
            AllIds.Add(id);
            if (Told.TryGetValue(id, out string seen) && seen == sign)
            {
                continue;
            }
            Told[id] = sign;
            // Queued for painting. If his body is not found before this time, the entry is dropped
            // from the queue.
            Due[id] = now + WaitFor;
        }

        int lyingCount = r.U8();
        if (lyingCount > 64)
        {
            throw new WireException("Too many weapons lying about");
        }
        for (int i = 0; i < lyingCount; i++)
        {
            uint id = r.U32();
            int weapon = ModCaps.Weapon(ref r);
            string hilt = r.Str8(120);
            byte[] tints = { r.U8(), r.U8(), r.U8() };
            LooseOf[id] = (weapon, Hilts.Read(hilt), tints);
            AllIds.Add(id);
            // The prefix keeps a loose weapon's signature from matching a brawler's.
            string sig = "lying|" + weapon + "|" + hilt + "|" + tints[0] + "." + tints[1] + "." + tints[2];
            if (Told.TryGetValue(id, out string seen) && seen == sig)
            {
                continue;
            }
            Told[id] = sig;
            Due[id] = now + WaitFor;
        }

        // Whatever this table no longer holds is forgotten, so it is painted afresh if it comes back.
        Ids.Clear();
        // Ids missing from this table lose their signature and any wait, so if one comes back it
        // counts as new.
        foreach (uint id in Told.Keys)
        {
            if (!AllIds.Contains(id))
            {
                Ids.Add(id);
            }
        }
        foreach (uint id in Ids)
        {
            Told.Remove(id);
            Due.Remove(id);
        }

        // Created here as well as in Set, because a client that only receives still needs Update
        // to paint.
        Runner();
    }

    void Update()
    {
        float now = Time.unscaledTime;
        if (Due.Count > 0)
        {
            Ids.Clear();
            Ids.AddRange(Due.Keys);
            bool any = false;
            // At most one waiting body is painted per frame. Once one is painted, the rest are
            // neither looked up nor let go until a later frame.
            foreach (uint id in Ids)
            {
                GameObject body = any ? null : NetEntities.Find(new NetId(id));
                if (body != null)
                {
                    Paint(id, body);
                    any = true;
                    Due.Remove(id);
                }
                else if (!any && now >= Due[id])
                {
                    Due.Remove(id);
                }
            }
        }

        // The full repaint runs every RedoEvery seconds, whatever is in the queue.
        if (now < _nextPaint)
        {
            return;
        }
        _nextPaint = now + RedoEvery;
        AllIds.Clear();
        AllIds.UnionWith(Borne.Keys);
        AllIds.UnionWith(HiltsOf.Keys);
        AllIds.UnionWith(Finishes.Keys);
        AllIds.UnionWith(Girths.Keys);
        AllIds.UnionWith(Looks.Keys);
        AllIds.UnionWith(LooseOf.Keys);
        // Ids whose entity is not present are skipped; the next repaint tries them again.
        foreach (uint id in AllIds)
        {
            GameObject body = NetEntities.Find(new NetId(id));
            if (body != null)
            {
                Paint(id, body);
            }
        }
    }

    static float _nextPaint;
    const float RedoEvery = 1f;

    static void Paint(uint id, GameObject body)
    {
        // A weapon lying about is only a weapon, and has nothing else on it to paint.
        if (LooseOf.TryGetValue(id, out (int Weapon, string[] Hilt, byte[] Tints) loose))
        {
            Hilts.Put(body, loose.Weapon, loose.Hilt);
            Finish.OnWeapon(body, loose.Weapon, loose.Tints);
            return;
        }
        // Player may be null. The steps that need a Character check for it, and the others paint
        // the object regardless.
        body.TryGetComponent(out Character player);
        // The edge goes on the body's own shields before his arms paint him.
        if (Edges.TryGetValue(id, out ShieldEdge edge))
        {
            foreach (Shield shield in body.GetComponentsInChildren<Shield>(true))
            {
                // Only shields that PaintedFor.Claim gives to this body take the edge.
                if (PaintedFor.Claim(shield.gameObject, body))
                {
                    shield.SetEdge(edge);
                }
            }
        }
        if (player != null && Borne.TryGetValue(id, out Arms arms))
        {
            Heraldry.Bear(player, arms);
        }
        // Before the hand's own weapon: that dye paints a weapon already on the body, and the
        // bow was not yet there to find.
        if (CarriedOf.TryGetValue(id, out (int Weapon, string[] Hilt, byte[] Tints)[] kit))
        {
            PaintCarried(body, kit);
        }
        if (HiltsOf.TryGetValue(id, out (int weapon, string[] hilt) held) && held.weapon >= 0)
        {
            Hilts.Put(body, held.weapon, held.hilt);
            if (WeaponTints.TryGetValue(id, out byte[] tints))
            {
                Finish.OnWeapon(body, held.weapon, tints);
            }
        }
        if (Finishes.TryGetValue(id, out Dictionary<string, byte> dye))
        {
            Finish.On(body, dye);
        }
        if (player != null && Girths.TryGetValue(id, out float girth))
        {
            player.girth = girth;
        }
        if (Looks.TryGetValue(id, out int look))
        {
            (int eyes, int skin) = ModCaps.Unlook(look);
            BodyLook.Put(body, eyes, skin);
        }
        // The hair goes out once a second with the rest, so a client that painted his look before
        // the hair arrived still ends up with it.
        if (Hairs.TryGetValue(id, out ushort hair))
        {
            (int backSkin, int chest, int scalp) = HairLook.Unpack(hair);
            HairLook.Put(body, backSkin, chest, scalp);
        }
        if (Bucklers.TryGetValue(id, out byte[] buckle))
        {
            // The first byte is the make and the other two are the tints, as Set packs them.
            BucklerLook.On(body, buckle[0], new[] { buckle[1], buckle[2] });
        }
        if (BannersOf.TryGetValue(id, out (int Make, Arms Field) flew))
        {
            BackBanner.Put(body, flew.Make, flew.Field);
        }
    }
}
