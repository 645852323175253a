using System;
using System.Collections.Generic;
using MyBox;
using Net.Wire;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Modding.Graphs
{
    /* A graph message in bytes: the mod that sent it, its name and one
     * value. A list is carried only at the top; a list inside a list goes
     * as nothing. Objects travel as a body number or as an address. */
    public static class GraphWire
    {
        public const int MostBytes = 1024;
        public const int MostName = 64;
        public const int MostText = 512;
        public const int MostList = 32;
        const byte ObjNone = 0;
        const byte ObjBody = 1;
        const byte ObjAddress = 2;

        /* False where the message came out longer than MostBytes. */
        public static bool Write(BitWriter w, string mod, string name, in Value v, Func<object, uint> bodyId, Func<object, string> address)
        {
            w.Str8(mod ?? "", MostName);
            w.Str8(name ?? "", MostName);
            One(w, in v, bodyId, address, true);
            // Checked only after everything is written: a false result leaves an over-long message
            // in the writer, and the caller must not send it.
            return w.ByteLength <= MostBytes;
        }

        static void One(BitWriter w, in Value v, Func<object, uint> bodyId, Func<object, string> address, bool top)
        {
            // A list inside a list is written as Nothing, so the reader never meets a nested list
            // tag; one arriving from the wire throws there.
            Held held = v.Held == Held.List && !top ? Held.Nothing : v.Held;
            w.U8((byte)held);
            switch (held)
            {
                case Held.Bool:
                    w.Bool(v.Number != 0d);
                    break;
                case Held.Int:
                    // Clamped before the cast so that a number past the int range, say 3e9, goes
                    // as int.MaxValue.
                    w.VarS((int)Math.Max(int.MinValue, Math.Min(int.MaxValue, v.Number)));
                    break;
                case Held.Float:
                    w.F32((float)v.Number);
                    break;
                case Held.Text:
                    w.Str16((string)v.Ref, MostText);
                    break;
                case Held.Vector:
                    w.F32(v.X);
                    w.F32(v.Y);
                    w.F32(v.Z);
                    break;
                case Held.Colour:
                    // Red in the top byte and alpha in the lowest, each 0 to 255. 0.5 gives
                    // Round(127.5) = 128, read back as about 0.502. 1.2 clamps to 255.
                    w.U32((uint)ToByte(v.X) << 24 | (uint)ToByte(v.Y) << 16 | (uint)ToByte(v.Z) << 8 | ToByte(v.W));
                    break;
                case Held.Object:
                    object obj = v.Object;
                    // A body id of 0 means none. The address is asked for only then, so an object
                    // with a body never goes by address.
                    uint id = obj != null && bodyId != null ? bodyId(obj) : 0u;
                    string at = id == 0u && obj != null && address != null ? address(obj) : null;
                    if (id != 0u)
                    {
                        w.U8(ObjBody);
                        w.U32(id);
                    }
                    else if (!string.IsNullOrEmpty(at))
                    {
                        w.U8(ObjAddress);
                        // Capped at 128, the same cap the reader uses at ObjAddress.
                        w.Str8(at, 128);
                    }
                    else w.U8(ObjNone);
                    break;
                case Held.List:
                    List<Value> list = v.List;
                    // A longer list is cut to its first MostList values, since the reader throws
                    // on any count above MostList.
                    int count = Math.Min(MostList, list.Count);
                    w.VarU((uint)count);
                    for (int i = 0; i < count; i++)
                    {
                        Value item = list[i];
                        One(w, in item, bodyId, address, false);
                    }
                    break;
            }
        }

        static byte ToByte(float f) =>
            (byte)Math.Max(0, Math.Min(255, (int)Math.Round((double)(f * 255f))));

        public static Value Read(ref BitReader r, out string mod, out string name, Func<uint, object> body, Func<string, object> address)
        {
            mod = r.Str8(MostName);
            name = r.Str8(MostName);
            return One(ref r, body, address, true);
        }

        static Value One(ref BitReader r, Func<uint, object> body, Func<string, object> address, bool top)
        {
            // A byte naming no kind reaches the throw at the end of the switch.
            Held held = (Held)r.U8();
            switch (held)
            {
                case Held.Nothing:
                    return Value.Nothing;
                case Held.Bool:
                    return Value.Of(r.Bool());
                case Held.Int:
                    return Value.Of(r.VarS());
                case Held.Float:
                    // NaN and infinities come out as 0, here and in vectors.
                    return Value.Of(Finite(r.F32()));
                case Held.Text:
                    return Value.Of(r.Str16(MostText));
                case Held.Vector:
                    return Value.Vector(Finite(r.F32()), Finite(r.F32()), Finite(r.F32()));
                case Held.Colour:
                    uint c = r.U32();
                    return Value.Of(new Color((c >> 24 & 255u) / 255f, (c >> 16 & 255u) / 255f, (c >> 8 & 255u) / 255f, (c & 255u) / 255f));
                case Held.Object:
                    byte kind = r.U8();
                    if (kind == ObjBody)
                        return Value.Obj(body != null ? body(r.U32()) : null);
                    if (kind == ObjAddress)
                    {
                        string at = r.Str8(128);
                        // An address of the wrong shape reads as Nothing rather than failing the
                        // message.
                        if (!Address.Looks(at)) return Value.Nothing;
                        return Value.Obj(address != null ? address(at) : null);
                    }
                    // The three kinds the writer uses are the only ones read; any other byte
                    // throws.
                    if (kind != ObjNone)
                        throw new WireException("no such object kind " + kind);
                    return Value.Nothing;
                case Held.List:
                    if (!top) break;
                    uint count = r.VarU();
                    if (count > MostList)
                        throw new WireException("a list of " + count);
                    // The count is already at most MostList here, so the cast and the capacity
                    // stay small.
                    var list = new List<Value>((int)count);
                    for (int i = 0; i < count; i++)
                        list.Add(One(ref r, body, address, false));
                    return Value.Of(list);
            }
            throw new WireException("no such value kind " + (byte)held);
        }

        static float Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f) ? f : 0f;
    }

    /* The server's messages: a message one of a mod's graphs sends, to
     * everyone, to one player or to the players near a place, heard by
     * that mod's graphs as "When the server sends"; and notes shown
     * across the top of players' screens.
     *
     * Mine is the character the game knows as this player's; the game
     * installs it, or nobody in particular is meant. */
    public static class GraphNet
    {
        /* As many messages as a graph may send in a second; the rest are
         * dropped. */
        public const int MostPerSecond = 20;

        /// <summary>
        /// Sender and receiver must use these same tags. Messages and notes are told apart only by
        /// them.
        /// </summary>
        const int HeardTag = 216;
        const int NoteTag = 217;

        /* How the running game names a body and an object on the wire and
         * finds them again; set by the game, empty where none is given. */
        public static Func<object, uint> BodyId;
        public static Func<uint, object> BodyOf;

        public static Func<object, string> AddressOf;
        public static Func<string, object> Find;
        static int _badTold;

        /* Counted for the ticker. */
        public static int Sent { get; private set; }
        public static int Received { get; private set; }
        /// <summary>
        /// Keyed per mod, so a graph hears only messages its own mod sent under the name. Deliver
        /// builds the same key with ModKey.
        /// </summary>
        public static readonly GraphEvent Heard = new GraphEvent("event/Graph.ServerSent", NodeSide.Local, null) { KeyPin = "name", KeyPerMod = true };

        /* Who this game's player is - null where there is nobody. */
        public static Func<Player.Character> Mine = () => null;

        /* Shows a note on this game's screen: text, second line, style. */
        public static Action<string, string, byte> Note = (text, line, style) => { };

        enum To : byte { Everyone, Player, Near }

        public static void Nodes(NodeKit kit)
        {
            PinDef Name() => GraphNodes.In("name", PinKind.Text, "news", tip: "Heard only by this mod's own graphs");
            PinDef Val() => GraphNodes.In("value", PinKind.Any);
            // Each Send passes the pin index of its name. Everyone has no inputs before it, one
            // player has one, near has two: at and metres.
            kit.Add(GraphNodes.Act("call/Graph.SendToEveryone", "Send to everyone", "Graph", NodeSide.Authority, true,
                "Every player's game hears it as When the server sends (this mod's graphs only)",
                Name(), Val()),
                (Step s) => Send(s, To.Everyone));
            kit.Add(GraphNodes.Act("call/Graph.SendToPlayer", "Send to a player", "Graph", NodeSide.Authority, true,
                "One player's game hears it as When the server sends (this mod's graphs only)",
                GraphNodes.In("player", PinKind.Object, type: "Player.Character"), Name(), Val()),
                (Step s) => Send(s, To.Player, 1));
            kit.Add(GraphNodes.Act("call/Graph.SendNear", "Send near", "Graph",
                NodeSide.Authority, false,
                "The games of the players within so many metres of a place hear it as When the server sends",
                GraphNodes.In("at", PinKind.Vector), GraphNodes.In("metres", PinKind.Float, 30f),
                Name(), Val()),
                (Step s) => Send(s, To.Near, 2));
            /* A note across the top of players' screens: every player's,
             * or one player's. */
            kit.Add(GraphNodes.Act("call/Game.ShowNoteTo", "Show note to players", "Sounds and looks", NodeSide.Authority, true,
                "A note across the top of players' screens, sent from where the game is decided: every player's, or one player's",
                GraphNodes.In("text", PinKind.Text, "A note"),
                GraphNodes.In("line", PinKind.Text, "", tip: "A second, smaller line (may be empty)"),
                GraphNodes.Choice("style", new[] { "Slip", "Place" }, "Slip"),
                GraphNodes.In("player", PinKind.Object, type: "Player.Character",
                    tip: "Whose screen; nothing for every player's")),
                ShowNoteTo);
            kit.Add(GraphNodes.Event("event/Graph.ServerSent", "When the server sends", "Graph", NodeSide.Local, true,
                "A Send node of this mod's graphs, run where the game is decided, reached this player",
                /* The name first, as the Send nodes' is; it keys the event. */
                GraphNodes.In("name", PinKind.Text, "news"),
                GraphNodes.Out("value", PinKind.Any),
                /* The player the message reached - nothing where the game
                 * installed none. */
                GraphNodes.Out("player", PinKind.Object, "Player.Character")),
                Heard);
        }

        /* A graph send: the value is written into bytes and sent to those
         * meant to hear it, and delivered here where this game is one of
         * them. */
        static int Send(Step s, To to, int first = 0)
        {
            string name = s.Text(first);
            Value v = s.In(first + 1);
            var g = s.Graph;
            // Checked before any writing, so a dropped message costs no bytes.
            if (!g.MaySend(GraphRunner.Time))
            {
                s.Problem($"sent more than {MostPerSecond} messages in a second - the rest are dropped");
                return 0;
            }
            string mod = g.Mod?.Id ?? "";
            var me = Mine?.Invoke();
            // Returned in the finally, also on the early returns below.
            var writer = BitWriter.Rent();
            try
            {
                if (!GraphWire.Write(writer, mod, name, in v, BodyId, AddressOf))
                {
                    s.Problem($"a message may take at most {GraphWire.MostBytes} bytes - this one is longer, and was not sent");
                    return 0;
                }
                switch (to)
                {
                    case To.Everyone:
                        Over(writer, all: true);
                        // The wire does not deliver to this game's own player. Where the deciding
                        // game has one, it is delivered here directly.
                        if (Net.Authority.HasLocalPlayer) Deliver(mod, name, in v, me);
                        break;
                    case To.Player:
                        var who = s.Obj<Player.Character>(0);
                        // Reported, and nothing is sent. The writer is still returned.
                        if (who == null) { s.Problem("\"Send to a player\" was given nobody"); break; }
                        /* This game's own player, or no game of many: delivered here. */
                        if (who == me || !Net.Authority.Online) Deliver(mod, name, in v, who);
                        else Over(writer, who: who);
                        break;
                    default:
                        var at = s.Vector2(0);
                        // Metres are held to 0..500. The test compares squared distances on x and
                        // y only. A player 3 across and 4 up from at is 5 away and is reached at
                        // metres 5, since 25 <= 25.
                        float metres = Mathf.Clamp(s.Float(1), 0, 500);
                        Over(writer, at: at, radius: metres);
                        if (me != null && ((Vector2)me.transform.position - at).sqrMagnitude <= metres * metres)
                            Deliver(mod, name, in v, me);
                        break;
                }
            }
            finally { writer.Return(); }
            return 0;
        }

        /* From the game being decided to those who play it - nothing where
         * there is no game of many people to reach. */
        static void Over(BitWriter w, Player.Character who = null, Vector2 at = default, float radius = 0, bool all = false)
        {
            // Only the deciding game of a game of many sends. Sent counts only what went out.
            if (!Net.Authority.Online || !Net.Authority.Decides) return;
            if (all) Net.NetEvents.ToAll(HeardTag, w);
            else if (who != null) Net.NetEvents.ToOwner(Net.Roster.ByBody(who), HeardTag, w);
            else Net.NetEvents.ToRadius(at, radius, HeardTag, w);
            Sent += 1;
        }

        /* "Show note to players": shown here where this game's player is
         * meant, and sent over the wire to the others from the game being
         * decided. */
        static int ShowNoteTo(Step s)
        {
            // Cut to MostText characters, the same cap Str16 writes with.
            string text = Clip(s.Text(0)), line = Clip(s.Text(1));
            // "Place" is style 1 and anything else is 0.
            byte style = (byte)(s.Text(2) == "Place" ? 1 : 0);
            Player.Character who = s.Obj<Player.Character>(3);
            var me = Mine?.Invoke();
            // The same per-graph budget as the Send nodes.
            if (!s.Graph.MaySend(GraphRunner.Time))
            {
                s.Problem($"sent more than {MostPerSecond} messages in a second - the rest are dropped");
                return 0;
            }
            // Shown here for every player's note or this player's own. A note for one named player
            // stops here when it is this player's or the game is not online. A note for everyone
            // goes on to the wire.
            if (who == null || who == me || !Net.Authority.Online)
            {
                if (Net.Authority.HasLocalPlayer && (who == null || who == me))
                    Note(text, line, style);
                if (who != null) return 0;
            }
            // Only the deciding game of a game of many sends notes to others.
            if (!Net.Authority.Online || !Net.Authority.Decides) return 0;
            var w = BitWriter.Rent();
            try
            {
                WriteNote(w, text, line, style);
                if (who == null) Net.NetEvents.ToAll(NoteTag, w);
                else Net.NetEvents.ToOwner(Net.Roster.ByBody(who), NoteTag, w);
                Sent += 1;
            }
            finally { w.Return(); }
            return 0;
        }

        static string Clip(string s) => s.Length > GraphWire.MostText ? s.Substring(0, GraphWire.MostText) : s;

        /* The note on the wire. */
        public static void WriteNote(BitWriter w, string text, string line, byte style)
        {
            // ReadNote takes the fields in this same order: text, line, style.
            w.Str16(text ?? "", GraphWire.MostText);
            w.Str16(line ?? "", GraphWire.MostText);
            w.U8(style);
        }

        public static void ReadNote(ref BitReader r, out string text, out string line, out byte style)
        {
            text = r.Str16(GraphWire.MostText);
            line = r.Str16(GraphWire.MostText);
            style = r.U8();
        }

        /* A note the game being decided sent: read and shown. */
        public static void OnNote(uint tick, ref BitReader r)
        {
            // Only players' games handle it. The deciding game showed or delivered its own copy
            // when sending.
            if (!Net.Authority.IsClient) return;
            string text, line;
            byte style;
            try { ReadNote(ref r, out text, out line, out style); }
            catch (WireException e)
            {
                // One counter for bad notes and bad messages: at most five warnings until Forget.
                if (++_badTold <= 5)
                    GraphRunner.Warn?.Invoke("[Graphs] a note from the server was not well made - " + e.Message);
                return;
            }
            Received += 1;
            Note(text, line, style);
        }

        /* A message one of a mod's graphs sent: read and delivered to this
         * game's player. */
        public static void OnHeard(uint tick, ref BitReader r)
        {
            if (!Net.Authority.IsClient) return;
            Value v;
            string mod, name;

            /* A message that does not read well is not heard. */
            try { v = GraphWire.Read(ref r, out mod, out name, BodyOf, Find); }
            catch (WireException e)
            {
                if (++_badTold <= 5)
                    GraphRunner.Warn?.Invoke("[Graphs] a message from the server was not well made - " + e.Message);
                return;
            }
            Received += 1;
            // The player may be null where the game installed no Mine.
            Deliver(mod, name, in v, Mine?.Invoke());
        }

        /* Put on this game's own bus, and only if some graph waits for it,
         * keyed by the mod that sent it and the name. */
        public static void Deliver(string mod, string name, in Value value,
            Player.Character player)
        {
            string key = GraphEvent.ModKey(mod, name);
            // Nothing is opened where no graph listens for this mod and name.
            if (!Heard.HeardFor(key)) return;
            var p = Heard.Open();
            if (p == null) return;
            // In the order of the event's out pins: value, then player.
            p[0] = value;
            p[1] = Value.Obj(player);
            Heard.Fire(p, key);
        }

        /* A course began again: the tallies start over. */
        public static void Forget()
        {
            // The warning cap starts over with the tallies.
            Received = Sent = _badTold = 0;
        }
    }
}
