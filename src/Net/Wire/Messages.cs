/*
 * Defines the two messages of the join handshake: the host's welcome reply and the client's join
 * request. Each message writes a fixed field order with BitWriter and reads it back in the same
 * order with BitReader. JoinPayload.For builds a request from the local ServerFacts, and ToArray
 * serialises it. On the host, TryRead checks the bounds, magic, protocol and identity kind before
 * accepting the request. The player name is normalised when the request is built, written and
 * read, so Account gives the same key on both ends.
 */
using System;

namespace Net.Wire
{
    /// <summary>What the host tells a client when it accepts the join request.</summary>
    public struct WelcomeInfo
    {
        public string ModeId;
        public string World;
        public string Scene;
        public ushort ModeProtocol;
        public uint ServerTick;
        public byte TickHz;
        public ulong YourPeer;
        public PlayerRoles Roles;
        public uint Features;

        /// <summary>
        /// Field order and string bounds must match Read exactly, since nothing on the wire marks
        /// where a field starts.
        /// </summary>
        public void Write(BitWriter w)
        {
            w.Str8(ModeId, 32);
            w.Str8(World, 64);
            w.Str8(Scene, 128);
            w.U16(ModeProtocol);
            w.U32(ServerTick);
            w.U8(TickHz);
            w.U64(YourPeer);
            w.U8((byte)Roles);
            w.U32(Features);
        }

        /// <summary>
        /// Object initialisers run in textual order, so the reads happen in the same sequence as
        /// the writes in Write.
        /// </summary>
        public static WelcomeInfo Read(ref BitReader r) => new WelcomeInfo
        {
            ModeId = r.Str8(32),
            World = r.Str8(64),
            Scene = r.Str8(128),
            ModeProtocol = r.U16(),
            ServerTick = r.U32(),
            TickHz = r.U8(),
            YourPeer = r.U64(),
            Roles = (PlayerRoles)r.U8(),
            Features = r.U32()
        };
    }

    /// <summary>
    /// What a joining client presents to be admitted.
    /// </summary>
    public struct JoinPayload
    {
        public const int MaxBytes = 256;
        public const int MaxNameBytes = 24;
        public const int MaxModeBytes = 32;
        public const int MaxLocaleBytes = 8;
        public const int MaxVersionBytes = 32;

        public uint Magic;
        public ushort Protocol;
        public uint Build;
        public ulong CatalogHash;
        public string ModeId;
        public ushort ModeProtocol;
        public JoinIdKind IdKind;
        public ulong SteamId;
        public string Name;
        public byte[] Key;
        public JoinFlags Flags;
        public string Locale;

        /// <summary>Human-readable client version; diagnostics only.</summary>
        public string Version;

        /// <summary>
        /// The invite this connection arrived by, or empty when the player came
        /// another way.
        /// </summary>
        public string Invite;

        /// <summary>
        /// IdKind follows steamId: any nonzero id makes this a Steam join, and zero makes it a name
        /// join. Null ModeId, Locale, Version and invite values become empty strings so Write
        /// always has text.
        /// </summary>
        public static JoinPayload For(in ServerFacts mine, string name, byte[] key,
                                      ulong steamId = 0, string locale = "en", JoinFlags flags = JoinFlags.None)
            => new JoinPayload
            {
                Magic = 0x38334142u,
                Protocol = 21,
                Build = mine.Build,
                CatalogHash = mine.CatalogHash,
                ModeId = mine.ModeId ?? string.Empty,
                ModeProtocol = mine.ModeProtocol,
                IdKind = steamId != 0 ? JoinIdKind.Steam : JoinIdKind.Name,
                SteamId = steamId,
                Name = Accounts.NormalizeName(name),
                Key = key,
                Flags = flags,
                Locale = locale ?? string.Empty,
                Version = mine.Version ?? string.Empty,
                Invite = Modes.Invite.Mine ?? string.Empty
            };

        /// <summary>Stable account id for this join; empty when anonymous.</summary>
        public string Account => Accounts.Of(IdKind, SteamId, Name);

        /// <summary>Diagnostic version text from this join request.</summary>
        public string VersionText => ServerFacts.VersionTextOf(Version, Protocol, Build);

        public void Write(BitWriter w)
        {
            // The key field is a fixed 16 bytes on the wire. Any other length is refused, and a
            // null key is written as 16 zero bytes.
            if (Key != null && Key.Length != 16)
                throw new ArgumentException($"A join key is 16 bytes, not {Key.Length}");
            w.U32(Magic);
            w.U16(Protocol); w.U32(Build); w.U64(CatalogHash);
            w.Str8(ModeId, MaxModeBytes);
            w.U16(ModeProtocol);
            w.U8((byte)IdKind);
            w.U64(SteamId);
            // Normalised again here, so a Name set by hand after For is still sent in the form the
            // host will compute.
            w.Str8(Accounts.NormalizeName(Name), MaxNameBytes);
            if (Key != null) w.Bytes(Key, 0, 16);
            else for (int i = 0; i < 16; i++) w.U8(0);
            w.U8((byte)Flags);
            w.Str8(Locale, MaxLocaleBytes);
            w.Str8(Version, MaxVersionBytes);
            // The invite is bounded by MaxVersionBytes, the same bound TryRead uses to read it.
            w.Str8(Invite ?? string.Empty, MaxVersionBytes);
        }

        public byte[] ToArray()
        {
            // Sized at MaxBytes, the same ceiling TryRead enforces on the host.
            var w = new BitWriter(MaxBytes);
            Write(w);
            // Only the bytes actually written are copied out, not the whole buffer.
            var d = new byte[w.ByteLength];
            Buffer.BlockCopy(w.Buffer, 0, d, 0, d.Length);
            return d;
        }

        public static bool TryRead(byte[] data, int offset, int length, out JoinPayload p, out string error)
        {
            p = default; error = null;
            // Written as length > data.Length - offset rather than offset + length > data.Length,
            // so a large offset cannot overflow the sum.
            if (data == null || offset < 0 || length < 0 || length > data.Length - offset) { error = "No join request"; return false; }
            if (length > MaxBytes) { error = $"A join request of {length} bytes (at most {MaxBytes})"; return false; }

            try
            {
                var r = new BitReader(data, offset, length);
                p.Magic = r.U32();
                // The magic is checked before anything else is read, so data from another source
                // fails fast with its own message.
                if (p.Magic != 0x38334142u) { error = "Not a Black Autumn join request"; return false; }
                p.Protocol = r.U16(); p.Build = r.U32();

                // Wire shape and catalogue compatibility are intentionally separate.
                if (p.Protocol != 21)
                {
                    // Only protocol 21 is accepted. CatalogHash and ModeProtocol are read but not
                    // compared here.
                    error = $"Protocol {p.Protocol} (this build speaks {(ushort)21})";
                    return false;
                }

                p.CatalogHash = r.U64();
                p.ModeId = r.Str8(MaxModeBytes);
                p.ModeProtocol = r.U16();
                p.IdKind = (JoinIdKind)r.U8();
                // Any byte other than the Steam or Name kinds is refused, so Account never
                // receives an unknown kind.
                if (p.IdKind != JoinIdKind.Steam && p.IdKind != JoinIdKind.Name)
                { error = $"Unknown identity kind {(byte)p.IdKind}"; return false; }
                p.SteamId = r.U64();
                // The host normalises whatever arrives, even if the client skipped that step, so
                // the stored account key stays stable.
                p.Name = Accounts.NormalizeName(r.Str8(MaxNameBytes));
                // Always allocated, so a request sent with a null key reads back as 16 zero bytes,
                // not null.
                p.Key = new byte[16]; r.Bytes(p.Key, 0, 16);
                p.Flags = (JoinFlags)r.U8();
                p.Locale = r.Str8(MaxLocaleBytes);
                // An otherwise-valid request without these fields leaves them
                // empty rather than being refused outright.
                p.Version = r.BitsLeft >= 8 ? r.Str8(MaxVersionBytes) : string.Empty;
                // Version and the invite are read only while at least a byte remains. A shorter
                // request leaves them empty instead of failing.
                p.Invite = r.BitsLeft >= 8 ? r.Str8(MaxVersionBytes) : string.Empty;
                return true;
            }
            catch (WireException e) { error = e.Message; return false; }
        }
    }
}
