using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using UnityEngine;
using MyBox;
using Modes;
using Net;
using Net.Admin;
using Net.Bodies;
using Net.Persist;
using Net.Replication;
using Net.Wire;
using Player;
using Saving;
using UI.Pixel;

namespace Modes.Rp
{
    /// <summary>
    /// Making a character. An account that joins the RP world gets a body like every other spawn, but
    /// not yet a NAME or a LOOK: those are the player's to make, and until they are made there is
    /// nothing kept on their record.
    ///
    /// So the flow is:
    ///
    /// - The host notices the arriving account has no made character and asks its owner to make one.
    /// - The player builds the look in CharacterScreen, types a name, and Create asks the host.
    /// - The host checks the name - bad names are refused, and no name may stand for two characters -
    ///   then KEEPS name and look on the account's character record, puts the look and outfit on the
    ///   body, and every later arrival takes them from the record.
    ///
    /// Only the host decides.
    /// </summary>
    public static class CharacterMaking
    {
        /// <summary>
        /// The request id CharacterScreen's Create is sent under. AskEvent and NamedEvent are event
        /// kinds registered with NetEvents, not with Requests.
        /// </summary>
        const byte MakeRequest = 121;
        const byte AskEvent = 121;
        const byte NamedEvent = 122;

        /// <summary>In the RP world, online.</summary>
        public static bool Active =>
            Authority.Online && GameModes.Current is RpMode;

        /// <summary>True where the host's word on who a body is, is THIS process's.</summary>
        public static bool Deciding => Active && Authority.Decides;

        /// <summary>A character was made here: its slot and its body in this world.</summary>
        public static event Action<PlayerSlot, PlayerMovement>? Made;

        /// <summary>
        /// With domain reload off, statics survive between play sessions, so handlers from the last
        /// session are dropped here before any scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Made = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            Requests.Handle(MakeRequest, OnMake);
            NetEvents.On(AskEvent, OnAsked, false);
            NetEvents.On(NamedEvent, OnNamed, false);
            // Removing before adding keeps exactly one subscription if Boot runs more than once.
            ModeFlow.Arrived -= OnArrived;
            ModeFlow.Arrived += OnArrived;
            Stores.Register(new Section());
            CommandTable.Register("rename", PlayerRoles.Player,
                "rename <player or account> <new name> - give a made character another name (a GM or Šášov's leader)",
                Rename);
            CommandTable.Register("whois", PlayerRoles.Player,
                "whois <player or account> - a character's name, Steam name and account, faction and rank", Whois);
        }

        // ---- who is made ------------------------------------------------------------------------

        /// <summary>
        /// A slot is made unless this can be read: nothing decides here, the account is unknown, or
        /// the record does not hold a made name. No record at all counts as made too - there is
        /// nothing for the screen to ask about.
        /// </summary>
        public static bool IsMade(PlayerSlot slot)
        {
            // Where nothing decides, or the account is unknown, the answer is "made", so the
            // screen is never forced from guesswork.
            if (!Deciding || slot == null || string.IsNullOrEmpty(slot.Account))
            {
                return true;
            }
            var record = CharacterStore.Of(slot);
            // A missing record counts as made.
            return record == null || CharacterName.IsMade(record);
        }

        /// <summary>A body whose character is not made yet.</summary>
        public static bool Unmade(Character? body)
        {
            var slot = body == null ? null : Roster.ByBody(body);
            return slot != null && !IsMade(slot);
        }

        // ---- the look a record keeps --------------------------------------------------------------

        /// <summary>The look a record keeps, or null where it keeps none.</summary>
        public static CharacterLook? LookOf(PlayerSlot? slot) =>
            CharacterLook.FromJson(CharacterStore.Of(slot)?.Appearance);

        // ---- the body, around its screen ---------------------------------------------------------

        static void OnArrived(PlayerSlot slot, PlayerMovement body, SpawnCause cause)
        {
            // Only the deciding process reacts to arrivals. Clients learn the outcome through
            // AskEvent or NamedEvent.
            if (!Deciding || slot == null || body == null || string.IsNullOrEmpty(slot.Account))
            {
                return;
            }
            var record = CharacterStore.Of(slot);
            // A record that cannot be read is neither asked about nor named.
            if (record == null)
            {
                return;
            }

            if (!CharacterName.IsMade(record))
            {
                // Not made yet: the owner is asked to make it.
                Tell(slot, AskEvent, null);
                return;
            }

            // Made: the name it goes by is known, and the look it was made with goes on this body.
            CharacterName.Known(slot.Account, record.Name);
            if (LookOf(slot) is { } look)
            {
                Wear(body, look);
                // A respawned body starts bare, so it is dressed in the character's outfit again.
                if (cause == SpawnCause.Respawn)
                {
                    Clothe(body, look);
                }
            }
            // The body is named and the owner told on every arrival, even where the record keeps
            // no look.
            Named(body, record.Name);
            Tell(slot, NamedEvent, record.Name);
        }

        /// <summary>Put a look on a body: hair, beard and hair colour, eyes and skin.</summary>
        public static void Wear(PlayerMovement body, CharacterLook look)
        {
            if (body == null)
            {
                return;
            }
            HairLook.Put(body.gameObject, look.Hair, look.Beard, look.HairColour);
            BodyLook.Put(body.gameObject, look.Eyes, look.Skin);
            // Hair and body parts changed after the body was announced, so it is announced again.
            Touched(body);
        }

        /// <summary>
        /// Put a look's outfit on a body, in layer order so each piece lands on the one under it.
        /// A layer that is already full is left as it is, and each worn piece's effects go on the body.
        /// </summary>
        public static void Clothe(PlayerMovement body, CharacterLook look)
        {
            var outfit = body != null ? body.GetComponent<Outfit>() : null;
            if (outfit == null)
            {
                return;
            }
            var pieces = new List<(GameObject asset, ArmorPiece part)>();
            // Ids whose asset has no ArmorPiece are dropped before sorting.
            foreach (var id in look.Pieces())
            {
                var asset = Outfitter.Thing(id);
                var part = asset != null ? asset.GetComponentInChildren<ArmorPiece>(true) : null;
                if (part != null)
                {
                    pieces.Add((asset!, part));
                }
            }
            // List.Sort is not stable, so pieces with the same layer order keep no fixed order
            // among themselves.
            pieces.Sort((a, b) => Outfit.Order(a.part.layer).CompareTo(Outfit.Order(b.part.layer)));
            var stats = body.GetComponent<CharacterStats>();
            foreach (var (asset, part) in pieces)
            {
                // What the layer takes is already there: nothing is stacked on top of it.
                if (Taken(outfit, part.layer))
                {
                    continue;
                }
                var made = UnityEngine.Object.Instantiate(asset, body.transform.position, Quaternion.identity);
                var fresh = made.GetComponentInChildren<ArmorPiece>(true);
                // A copy the outfit will not take is destroyed, so no stray piece is left in the
                // world.
                if (fresh == null || !outfit.Wear(fresh, out _))
                {
                    UnityEngine.Object.Destroy(made);
                    continue;
                }
                // The pickup's effects go on the body once, tied to the piece being worn.
                if (stats != null && made.TryGetComponent<ItemPickup>(out var pickup) && pickup.ItemData != null &&
                    pickup.ItemData.Effects != null)
                {
                    foreach (var effect in pickup.ItemData.Effects)
                    {
                        stats.AddEffect(effect.type, effect.value, made.GetEntityId());
                    }
                }
            }
            // Arranged once, after every piece is on.
            Outfit.Arrange(outfit.transform);
            Touched(body);
        }

        static bool Taken(Outfit outfit, ArmorLayer layer)
        {
            var worn = 0;
            foreach (var piece in outfit.Worn)
            {
                if (piece != null && piece.layer == layer)
                {
                    worn++;
                }
            }
            // A paired layer counts as taken at two worn pieces, any other layer at one.
            return worn >= (Outfit.Paired(layer) ? 2 : 1);
        }

        /// <summary>The name the body shows.</summary>
        static void Named(PlayerMovement body, string name)
        {
            var net = NetBody.Of(body);
            // An empty name leaves the shown name as it is, but the body is still announced again.
            if (net != null && !string.IsNullOrEmpty(name))
            {
                net.PlayerName = name;
            }
            Touched(body);
        }

        /// <summary>The body changed after it was announced, so it is announced again.</summary>
        static void Touched(PlayerMovement body)
        {
            // Only the online deciding process announces bodies. On a client this does nothing.
            if (!Authority.Online || !Authority.Decides || body == null)
            {
                return;
            }
            var id = NetEntities.IdOf(body.gameObject);
            if (!id.IsNone)
            {
                NetEntities.Touch(id);
            }
        }

        static Deny Done(BitWriter reply, string? why)
        {
            // The reply always carries a string, and empty means made. Reason on the asking side
            // reads it back.
            reply.Str8(why ?? "", 200);
            // Refusals of the name are still Deny.None. Only "cannot rule" uses a Deny code, and
            // Send turns that into its own message.
            return Deny.None;
        }

        // ---- making it ---------------------------------------------------------------------------

        /// <summary>
        /// Make a character: a name and a look, decided on the host and kept on its account.
        ///
        /// Refused where the host cannot rule on it. Refusals ride back as text: what was wrong with
        /// the name, or that someone has it already.
        /// </summary>
        internal static Deny OnMake(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // These are read in the order Send writes them: name, then look. The limit is Most +
            // 40 = 64, above Most, so text with extra spaces can still clean down to a valid
            // length.
            var name = args.Str8(CharacterNames.Most + 40);
            var look = CharacterLook.Read(ref args);

            // Both are read before this check, so the args are used up whatever the outcome.
            if (!Deciding || who == null || string.IsNullOrEmpty(who.Account))
            {
                return Deny.NotAllowed;
            }
            var record = CharacterStore.Of(who);
            if (record == null)
            {
                return Done(reply, "Your character cannot be kept now.");
            }
            // A record is made only once. Later name changes go through Rename.
            if (CharacterName.IsMade(record))
            {
                return Done(reply, "Your character is made already.");
            }

            // Cleaned first, so the rules and the clash check see the name exactly as it will be
            // kept.
            name = CharacterNames.Clean(name);

            // The first refusal wins: the name's rules, then a clash, then a look that does not
            // fit.
            var why = CharacterNames.Problem(name) ?? Taken(name, who.Account) ??
                      (look.Fits ? null : "Pick from what is offered.");
            if (why != null)
            {
                return Done(reply, why);
            }

            Make(who, record, name, look);
            return Done(reply, null);
        }

        /// <summary>Why a name is taken, looking at every character known on this host.</summary>
        static string? Taken(string name, string account)
        {
            // A kept character of this world, whether the account behind it plays now or not.
            var kept = CharacterName.Holder(name);
            // A name already held by this same account is no clash. Accounts are compared ignoring
            // case.
            if (kept != null && !string.Equals(kept, account, StringComparison.OrdinalIgnoreCase))
            {
                return "Somebody in the valley goes by that name.";
            }
            // Players who are here are checked as well, by Key, so names differing only in what
            // Key ignores also clash.
            foreach (var slot in Roster.All)
            {
                if (slot != null && !string.Equals(slot.Account, account, StringComparison.OrdinalIgnoreCase))
                {
                    var other = CharacterName.Made(slot);
                    if (other != null && CharacterName.Key(other) == CharacterName.Key(name))
                    {
                        return "Somebody in the valley goes by that name.";
                    }
                }
            }
            return null;
        }

        static void Make(PlayerSlot who, CharacterRecord record, string name, CharacterLook look)
        {
            // The Steam name is kept once, so that a character can still be looked up by it
            // after it has been named.
            var steam = who.Name;
            record.Name = name;
            // The look is kept as JSON, stamped with the UTC time it was made.
            record.Appearance = look.ToJson(DateTime.UtcNow);
            if (!string.IsNullOrEmpty(steam))
            {
                // Kept only where the slot has a Steam name. Whois reads it back for characters
                // already named.
                record.Extra["steam"] = steam!;
            }
            CharacterName.Known(who.Account, name);

            var body = who.Body;
            // Without a body the record is still written. The look goes on at the next arrival.
            if (body != null)
            {
                Wear(body, look);
                Clothe(body, look);
                Named(body, name);
            }
            // Kept right away.
            CharacterStore.Save(who, SaveReason.Autosave);
            Debug.Log($"[character] {who.Account} ({steam}) made {name}");
            Tell(who, NamedEvent, name);
            if (Made is { } made)
            {
                // Each handler runs in its own try, so one that throws neither stops the rest nor
                // undoes the making.
                foreach (var handler in made.GetInvocationList())
                {
                    try
                    {
                        ((Action<PlayerSlot, PlayerMovement>)handler).Invoke(who, body!);
                    }
                    catch (Exception ex) { Debug.LogException(ex); }
                }
            }
        }

        // ---- the player's side --------------------------------------------------------------------

        /// <summary>
        /// Ask the host to make this character, from CharacterScreen's Create. <paramref name="done"/>
        /// gets null when it was made, or the reason it was not.
        /// </summary>
        public static void Send(string name, CharacterLook look, Action<string>? done)
        {
            // The request is written before the online check, so the rented writer is returned on
            // every path.
            var w = BitWriter.Rent();
            w.Str8(name ?? "", CharacterNames.Most + 40);
            look.Write(w);
            if (!Authority.Online)
            {
                w.Return();
                done?.Invoke("You cannot do that now.");
                return;
            }
            // On the host the handler is called in process, with the local slot as the one asking,
            // and its reply is read back as a client would read it.
            if (Authority.Decides)
            {
                var handler = Requests.HandlerFor(MakeRequest);
                var scratch = BitWriter.Rent();
                var args = new BitReader(w.Buffer, 0, w.ByteLength);
                var result = handler != null && Roster.Local != null
                    ? handler(Roster.Local, ref args, scratch)
                    : Deny.NotAllowed;
                var reply = new BitReader(scratch.Buffer, 0, scratch.ByteLength);
                // The reply text is read only when the handler did not deny. Otherwise the fixed
                // message is used.
                var reason = result == Deny.None ? Reason(ref reply) : "You cannot do that now.";
                w.Return();
                scratch.Return();
                done?.Invoke(reason);
                return;
            }
            Requests.Send(MakeRequest, w, null, (Deny result, ref BitReader payload) =>
            {
                done?.Invoke(result == Deny.None ? Reason(ref payload) : "You cannot do that now.");
            });
            w.Return();
        }

        /// <summary>The reply's text, when there is one: empty means the character was made.</summary>
        static string? Reason(ref BitReader r) => r.BitsLeft >= 8 ? (r.Str8(255) is { Length: > 0 } s ? s : null) : null;

        /// <summary>The host asked this account to make its character: the screen is offered.</summary>
        static void OnAsked(uint tick, ref BitReader r) => CharacterScreen.Offer();

        /// <summary>The host named this account's character.</summary>
        static void OnNamed(uint tick, ref BitReader r)
        {
            // The name is taken up to the same 64-character limit it was sent with.
            CharacterName.Mine(r.Str8(CharacterNames.Most + 40));
            CharacterScreen.Named();
        }

        /// <summary>Sent to the slot's owner; the host's own is handled directly.</summary>
        static void Tell(PlayerSlot? slot, byte kind, string? text)
        {
            if (slot == null)
            {
                return;
            }
            var w = BitWriter.Rent();
            // With no text, as for AskEvent, the event carries no payload.
            if (text != null)
            {
                w.Str8(text, CharacterNames.Most + 40);
            }
            // The host's own slot gets the handler called directly, with tick 0, instead of a
            // network send.
            if (slot.IsLocal)
            {
                var handler = NetEvents.HandlerFor(kind);
                var r = new BitReader(w.Buffer, 0, w.ByteLength);
                handler?.Invoke(0, ref r);
            }
            else
            {
                NetEvents.ToOwner(slot, kind, w);
            }
            w.Return();
        }

        // ---- the host's word on a character, given after the fact --------------------------------

        /// <summary>
        /// Give a made character another name: kept, shown, and told to its owner. For a GM, or the
        /// leader of Šášov.
        /// </summary>
        static string Rename(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (!Deciding)
            {
                return "Characters are made in the RP world only.";
            }
            if (!RpCommands.Gm(in ctx) && !RpCommands.Rules(in ctx, "sasov"))
            {
                return "Only a GM or Šášov's leader may rename a character.";
            }
            // The target and at least two words of name are needed.
            if (args.Count < 3)
            {
                return "rename <player or account> <given name> <byname>";
            }
            var words = new List<string>();
            for (var i = 1; i < args.Count; i++)
            {
                words.Add(args[i]);
            }
            // Everything after the target is the new name, so a name with spaces needs no quoting.
            var name = CharacterNames.Clean(string.Join(" ", words));
            // The name is checked before the target is looked up, so a bad name is refused whoever
            // it was meant for.
            var why = CharacterNames.Problem(name);
            if (why != null)
            {
                return why;
            }
            if (!Target(args[0], out var slot, out var account, out var error))
            {
                return error!;
            }
            // The target's own account is left out, so a character may be renamed to a name it
            // already holds.
            why = Taken(name, account!);
            if (why != null)
            {
                return why;
            }
            var record = RecordOf(slot, account!);
            if (record == null)
            {
                return "No character is kept for " + account + ".";
            }
            if (!CharacterName.IsMade(record))
            {
                return account + " has not made their character yet.";
            }
            var before = record.Name;
            record.Name = name;
            CharacterName.Known(account!, name);
            // A player who is here is saved through the slot, renamed on the body and told. An
            // absent one has only the stored record rewritten.
            if (slot != null)
            {
                CharacterStore.Save(slot, SaveReason.Admin);
                if (slot.Body != null)
                {
                    Named(slot.Body, name);
                }
                Tell(slot, NamedEvent, name);
            }
            else
            {
                // Not here: the record is written straight to the store.
                CharacterStore.Store!.Write(record, -1);
            }
            Debug.Log($"[character] {ctx.Issuer}: {account} renamed from {before} to {name}");
            return before + " (" + account + ") goes by " + name + " now.";
        }

        /// <summary>A character's name, the Steam name behind it, the account, and what they serve.</summary>
        static string Whois(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (!Deciding)
            {
                return "Characters are made in the RP world only.";
            }
            if (args.Count < 1)
            {
                return "whois <player or account>";
            }
            // The whole word first, then the first: a character's name holds a space.
            if (!Target(string.Join(" ", args), out var slot, out var account, out var error) &&
                (args.Count == 1 || !Target(args[0], out slot, out account, out error)))
            {
                return error!;
            }
            var record = RecordOf(slot, account!);
            var name = record != null && CharacterName.IsMade(record) ? record.Name : null;
            var steam = slot?.Name;
            if (string.IsNullOrEmpty(steam) && record != null)
            {
                // For a made character the Steam name kept at making is used. For an unmade one,
                // record.Name stands in for it.
                steam = name != null ? (string?)record.Extra["steam"] : record.Name;
            }
            var faction = FactionQuery.FactionOfAccount(account!);
            // Rank is read from the body, so an away player shows the faction without a rank.
            var rank = faction != null && slot?.Body != null ? FactionQuery.RankIn(slot.Body, faction) : FactionRank.None;
            var serves = faction == null ? "a villager" : rank != FactionRank.None ? $"{faction}, {rank}" : faction;
            var here = slot != null ? "here" : "away";
            if (name == null)
            {
                return $"{steam ?? "?"} ({account}) has not made a character yet - {serves} - {here}";
            }
            return $"{name} - Steam: {steam ?? "?"} ({account}) - {serves} - {here}";
        }

        /// <summary>A player named by player reference, account or character name.</summary>
        static bool Target(string word, out PlayerSlot? slot, out string? account, out string? error)
        {
            word = (word ?? "").Trim();
            // A player reference first, then a character's name.
            slot = PlayerRef.Find(word, Roster.All, out error) ?? ByCharacter(word);
            // The account is the slot's, or a word with ':' past its first character taken as
            // typed, or else the holder of that character name.
            account = slot != null ? slot.Account : word.IndexOf(':') > 0 ? word : CharacterName.Holder(word);
            if (!string.IsNullOrEmpty(account))
            {
                error = null;
                return true;
            }
            // An error already set by PlayerRef.Find is kept over the generic one.
            error ??= "No player '" + word + "' is here.";
            return false;
        }

        static CharacterRecord? RecordOf(PlayerSlot? slot, string account)
        {
            // A player who is here is answered from the live record first.
            var record = slot != null ? CharacterStore.Of(slot) : null;
            // Away: the stored record still answers for the character.
            if (record == null && CharacterStore.Store != null && !string.IsNullOrEmpty(account))
            {
                record = CharacterStore.Store.Peek(account, out _, out _);
            }
            return record;
        }

        /// <summary>The one person here whose character is named this - exactly, or the one it begins.</summary>
        static PlayerSlot? ByCharacter(string word)
        {
            var key = CharacterName.Key(word);
            PlayerSlot? found = null;
            var hits = 0;
            if (key.Length == 0)
            {
                return null;
            }
            foreach (var slot in Roster.All)
            {
                var made = CharacterName.Made(slot);
                if (made == null)
                {
                    continue;
                }
                var mine = CharacterName.Key(made);
                if (mine == key)
                {
                    // An exact match wins at once. A prefix match counts only when it is the
                    // single one, so two names beginning with the word find nobody.
                    return slot;
                }
                if (mine.StartsWith(key, StringComparison.Ordinal))
                {
                    found = slot;
                    hits++;
                }
            }
            return hits == 1 ? found : null;
        }

        /// <summary>The made names per account, saved on the host's side only.</summary>
        sealed class Section : IStoreSection
        {
            public string Key => "names";
            /// <summary>
            /// Only the deciding process saves names. Elsewhere the section writes nothing.
            /// </summary>
            public JToken? Capture() => Deciding ? CharacterName.Capture() : null;
            public void Restore(JToken data, int phase)
            {
                // Names are restored only in phase 0. Other phases leave them as they are.
                if (phase == 0)
                {
                    CharacterName.Restore(data);
                }
            }
        }
    }
}
