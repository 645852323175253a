using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Net.Admin
{
    /// <summary>
    /// Commands for whoever is building rather than playing. <b>Blocked whenever
    /// the arena is deciding the match</b> - a player armed in front of the
    /// ticket clock is not a helping hand, it is an exploit - and open in a
    /// normal game.
    /// </summary>
    public static class DevCommands
    {
        public const string GunId = "thing/AKs-74u";
        public const string SaberId = "thing/Lightsaber";
        private const string NotRanked = "Not in a ranked match.";
        /// <summary>
        /// These caps count live made tanks and horses only. Clearing is the way back under them.
        /// </summary>
        private const int MostTanks = 6;
        private const int MostHorses = 12;

        /// <summary>
        /// This is read on every call, never cached.
        /// </summary>
        private static bool Ranked => Modes.Brawl.ArenaRules.IsRanked;

        /// <summary>The royal set <c>regalia</c> puts on.</summary>
        public static readonly string[] Royal = { "ShirtLinen", "Hose", "DoubletBlack", "Belt", "Poulaines", "DevHolyCrown", "DevRoyalMantle" };

        /// <summary>
        /// The white harness <c>devkit</c> puts on: the white brigandine, the
        /// white cloak, a noble bascinet and a noble's limbs.
        /// </summary>
        public static readonly string[] Kit = { "ArmingCap", "NobleGreatBascinet", "NobleGreatBascinetVisor", "PaddedCollar", "Gambeson", "Haubergeon", "BrigandineVelvet", "Spaulders", "Hose", "NobleSabatons", "NobleGauntlets", "Cloak" };

        private static bool Dress(in CommandContext ctx, string[] pieces)
        {
            Player.PlayerMovement player = BodyOf(ctx);
            if (!player || !player.IsAlive) return false;
            Alpha.LoadoutRecord record = Alpha.LoadoutKeeper.Capture(player, null);
            if (record == null) return false;
            // Worn and WornState are cleared and filled together, one state per worn entry, so the
            // two lists keep the same length.
            record.Worn.Clear();
            record.WornState.Clear();
            foreach (string id in pieces)
            {
                string thing = "thing/" + id;
                GameObject prefab = Saving.Content.Prefab(thing);
                // A piece missing from this build is skipped without notice, and the rest of the
                // outfit still goes on.
                if (!prefab) continue;
                record.Worn.Add(thing);
                record.WornState.Add(null);
                // a piece of a paired layer goes on twice - one for each side
                var armour = prefab.GetComponentInChildren<Player.ArmorPiece>(true);
                // For a paired layer the same id is added a second time, with its own null state,
                // one entry for each side.
                if (armour && Player.Outfit.Paired(armour.layer))
                {
                    record.Worn.Add(thing);
                    record.WornState.Add(null);
                }
            }
            // The body is geared from the edited capture, then sent out. Returning false means no
            // living body or no capture.
            Alpha.LoadoutKeeper.Gear(player, record);
            Told(ctx, player);
            return true;
        }

        private static string DevKit(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (Ranked) return NotRanked;
            return Dress(ctx, Kit) ? "Dressed in the white harness." : "You have no body to dress.";
        }

        /// <summary>The Holy Crown and the royal mantle over a black doublet.</summary>
        private static string Regalia(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (Ranked) return NotRanked;
            return Dress(ctx, Royal) ? "Crowned." : "You have no body to dress.";
        }

        /// <summary>
        /// go &lt;x&gt; &lt;y&gt; | go &lt;player&gt; | go &lt;place&gt; - walk there,
        /// now. The other end can be a pair of numbers, a player, or a place on
        /// the map named by its marker. Ranked is blocked.
        /// </summary>
        private static string Go(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (Ranked) return NotRanked;
            PlayerSlot slot = SlotOf(ctx);
            IServerWorld world = AdminCommands.World;
            if (slot == null || slot.Body == null || !slot.Body.IsAlive || world == null)
                return "You have no body to move.";
            if (args.Count == 0) return "Usage: go <x> <y> | go <player> | go <place>";

            Vector2 at;
            string to;
            // Coordinates are taken only when there are exactly two words and both parse as
            // numbers. A single number, or three words, falls through to the place and player
            // lookup as one joined phrase.
            if (args.Count == 2 && Real(args[0], out float x) && Real(args[1], out float y))
            {
                at = new Vector2(x, y);
                to = string.Format("{0:0.#}, {1:0.#}", x, y);
            }
            else
            {
                string word = string.Join(" ", args);
                // Places are tried before players, so a marker name shadows a player whose name
                // matches the same words.
                if (!Place(word, out at, out to))
                {
                    PlayerSlot who = PlayerRef.Find(word, world.Players, out string why);
                    // Going to yourself is refused. When the lookup gave a reason of its own, that
                    // reason is returned in place of the usage text.
                    if (who == null || who == slot)
                        return why ?? "No place or player called \"" + word + "\". Usage: go <x> <y> | go <player> | go <place>";
                    if (!world.TryPosition(who, out at)) return who.Name + " has no body to go to.";
                    to = who.Name;
                }
            }
            // A null from Teleport means the move went through. Any other string is the refusal
            // and is passed back unchanged.
            return world.Teleport(slot, at) ?? "You are at " + to + ".";
        }

        /// <summary>The map marker named this word, else the last one whose name starts with it.</summary>
        private static bool Place(string word, out Vector2 at, out string name)
        {
            at = default;
            name = null;
            World.MapMarker found = null;
            foreach (World.MapMarker marker in World.MapMarker.All)
            {
                if (!marker) continue;
                // An exact, case-blind match ends the search at once. Otherwise the marker kept is
                // the first one whose name starts with the word, since a later prefix match never
                // replaces it.
                if (string.Equals(marker.Name, word, StringComparison.OrdinalIgnoreCase)) { found = marker; break; }
                if (!found && marker.Name.StartsWith(word, StringComparison.OrdinalIgnoreCase)) found = marker;
            }
            if (!found) return false;
            at = found.transform.position;
            name = found.Name;
            return true;
        }

        /// <summary>A number, decimal point and all (culture-blind - a Polish keyboard's comma is not the wire's).</summary>
        private static bool Real(string text, out float value) =>
            float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

        /// <summary>The slot of the person behind this command.</summary>
        private static PlayerSlot SlotOf(in CommandContext ctx)
        {
            string issuer = ctx.Issuer ?? "";
            // The issuer reads as "nick (account)". LastIndexOf keeps a nickname that itself
            // contains " (" from splitting early. For "Ann (x7)", open is 3 and the substring
            // starts at 5 with length 8 - 3 - 3 = 2, giving "x7". A null issuer, or one without a
            // trailing ")", gives no slot.
            int open = issuer.LastIndexOf(" (", StringComparison.Ordinal);
            if (open < 0 || !issuer.EndsWith(")", StringComparison.Ordinal)) return null;
            // the same nickname twice over may repeat: the account in the
            // parentheses is the person
            return Roster.ByAccount(issuer.Substring(open + 2, issuer.Length - open - 3));
        }

        private static Player.PlayerMovement BodyOf(in CommandContext ctx) => SlotOf(ctx)?.Body;

        /// <summary>
        /// Sends out the body the server just changed by its own hand: its
        /// entity is touched, and a remote player's loadout is corrected.
        /// </summary>
        private static void Told(in CommandContext ctx, Player.PlayerMovement body)
        {
            // Touch marks the entity so replication sends it again. A body with no net id is not
            // touched.
            Wire.NetId id = Net.Replication.NetEntities.IdOf(body.gameObject);
            if (!id.IsNone) Net.Replication.NetEntities.Touch(id);
            PlayerSlot slot = SlotOf(ctx);
            // Only a remote player's own current body gets the loadout correction. The local
            // player and a body that is no longer the slot's are left alone.
            if (slot != null && !slot.IsLocal && slot.Body == body)
                Net.Items.LoadoutNet.Correct(slot, Player.CharacterInventory.Of(body));
        }

        /// <summary>Puts the thing <paramref name="id"/> in the first slot, in hand.</summary>
        private static string Arm(in CommandContext ctx, string id, string what, string state = null)
        {
            Player.PlayerMovement player = BodyOf(ctx);
            if (!player || !player.IsAlive) return "You have no body to arm.";
            if (!Saving.Content.Prefab(id)) return "That is not in this build.";

            // The current loadout is captured first and only the first slot and hand fields are
            // changed, so worn things and the other slots go back on as they were.
            Alpha.LoadoutRecord record = Alpha.LoadoutKeeper.Capture(player, null);
            if (record == null) return "You have no body to arm.";
            // first slot, in hand: everything loose on you is left where it is -
            // an arming command swaps one thing for another, it does not clear up
            record.Slot[0] = id;
            record.States[0] = state;
            record.Main = 0;
            record.MainLoose = null;
            // -1 empties the off hand and the arm slot, and Sheathed false leaves the first slot
            // drawn.
            record.Off = record.Arm = -1;
            record.OffLoose = record.ArmLoose = null;
            record.Sheathed = false;
            Alpha.LoadoutKeeper.Gear(player, record);
            // the thing handed out is marked as a dev's gift
            Mark(player, id);
            Told(ctx, player);
            return Upper(what) + " in slot 1.";
        }

        /// <summary>A mod command's outfit put on: its worn things, its weapon in the first slot, in hand, and a lightsaber's crystal if one is named.</summary>
        private static string Dress(in CommandContext ctx, Modding.ModCommands.Command command)
        {
            Player.PlayerMovement player = BodyOf(ctx);
            if (!player || !player.IsAlive) return "You have no body to dress.";
            Alpha.LoadoutRecord record = Alpha.LoadoutKeeper.Capture(player, null);
            if (record == null) return "You have no body to dress.";

            // a command is the whole kit said again, not an addition to what
            // the player is already wearing
            record.Worn.Clear();
            record.WornState.Clear();
            foreach (string worn in command.Worn) { record.Worn.Add(worn); record.WornState.Add(null); }

            var crystal = Player.Lightsaber.Crystal.Blue;
            // A crystal name that does not parse leaves named false. The weapon then gets a null
            // state and no crystal is applied.
            bool named = command.Crystal != null
                && Enum.TryParse(command.Crystal, true, out crystal);
            // An empty weapon id changes only what is worn. The hands stay as captured.
            if (command.Weapon.Length > 0)
            {
                record.Slot[0] = command.Weapon;
                record.States[0] = named ? "{\"saber\":" + (int)crystal + "}" : null;
                record.Main = 0;
                record.MainLoose = null;
                record.Off = record.Arm = -1;
                record.OffLoose = record.ArmLoose = null;
                record.Sheathed = false;
            }
            Alpha.LoadoutKeeper.Gear(player, record);
            // the weapon handed out is marked as a dev's gift
            if (command.Weapon.Length > 0) Mark(player, command.Weapon);
            // the held saber gets the named crystal too
            var inventory = Player.CharacterInventory.Of(player);
            if (named && inventory && inventory.CurrentWeaponHeld)
            {
                var sword = inventory.CurrentWeaponHeld.GetComponentInChildren<Player.Lightsaber>(true);
                if (sword) sword.SetCrystal(crystal);
            }
            Told(ctx, player);
            return Upper(command.What) + ".";
        }

        /// <summary>Marks <paramref name="id"/> on <paramref name="body"/> as a dev's gift: the weapon held if it is that thing, else each pickup of it the body carries.</summary>
        private static void Mark(Player.PlayerMovement body, string id)
        {
            var inventory = Player.CharacterInventory.Of(body);
            // If the held weapon is the thing, only it is marked and carried pickups are left
            // unmarked.
            if (inventory && inventory.CurrentWeaponHeld
                && Saving.Content.ThingId(inventory.CurrentWeaponHeld.gameObject) == id)
            {
                DevGift.Mark(inventory.CurrentWeaponHeld);
                return;
            }
            foreach (var pickup in body.GetComponentsInChildren<Player.WeaponPickup>(true))
                if (Saving.Content.ThingId(pickup.gameObject) == id) DevGift.Mark(pickup);
        }

        /// <summary><c>saber</c> - the lightsaber in <b>the first slot, in hand</b>; <c>saber red</c> names the crystal.</summary>
        private static string Saber(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (Ranked) return NotRanked;
            var crystal = Player.Lightsaber.Crystal.Blue;
            // With no argument the crystal is blue. The name is matched case-blind against the
            // enum.
            if (args.Count > 0 && !Enum.TryParse(args[0], true, out crystal))
                return "No such crystal - blue, green, red, purple, yellow, orange, cyan or white.";

            // The crystal goes into the slot state and is also set on the held saber. The state
            // carries the enum's integer value, for example {"saber":2} for the member numbered 2.
            string reply = Arm(ctx, SaberId, "the lightsaber", "{\"saber\":" + (int)crystal + "}");
            Player.PlayerMovement player = BodyOf(ctx);
            var inventory = player ? Player.CharacterInventory.Of(player) : null;
            // the held saber gets the crystal straight away
            if (inventory && inventory.CurrentWeaponHeld)
            {
                var sword = inventory.CurrentWeaponHeld.GetComponentInChildren<Player.Lightsaber>(true);
                if (sword) sword.SetCrystal(crystal);
            }
            return reply;
        }

        /// <summary>
        /// <c>mark</c> a <b>Mark IV</b> tank stood where the aim points, on open
        /// floor, its rear door at the player's feet; <c>mark clear</c> takes
        /// every tank made out of the round.
        /// </summary>
        private static string Mark(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (Ranked) return NotRanked;
            if (args.Count > 0 && string.Equals(args[0], "clear", StringComparison.OrdinalIgnoreCase))
            {
                int gone = 0;
                // The loop runs over a copy and counts only tanks still alive, so already
                // destroyed entries add nothing to the reply's number.
                foreach (var made in World.Tank.MadeOnes.ToArray())
                {
                    if (!made) continue;
                    UnityEngine.Object.Destroy(made.gameObject);
                    gone++;
                }
                World.Tank.MadeOnes.Clear();
                return gone == 1 ? "The tank is gone." : gone == 0 ? "No tanks made." : gone + " tanks gone.";
            }

            var player = BodyOf(ctx);
            if (!player || !player.IsAlive) return "You have no body to stand by it.";
            // Destroyed tanks are dropped before the cap check so they do not count toward the
            // six.
            World.Tank.MadeOnes.RemoveAll(made => !made);
            if (World.Tank.MadeOnes.Count >= MostTanks) return "There are " + MostTanks + " already - mark clear takes them away.";

            // the facing is the aim's, with the view's height squash taken out
            Vector2 position = (Vector2)player.transform.position;
            Vector2 look = player.AimPoint - position;
            // The view squashes height to 0.4, so dividing y by 0.4 gives the true angle. An aim
            // of (1, 0.4) from the player gives atan2(1, 1) = 45°. An aim within 0.1 of the player
            // faces 0°.
            float facing = look.sqrMagnitude > 0.01f
                ? Mathf.Atan2(look.y / 0.4f, look.x) * Mathf.Rad2Deg
                : 0f;
            // where that is not open floor, the next turns of the compass are tried
            foreach (float turn in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f })
            {
                float radians = (facing + turn) * Mathf.Deg2Rad;
                // The 0.4 squash is put back so the spot lies 5.1 units along the on-screen
                // facing.
                Vector2 direction = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians) * 0.4f);
                Vector2 at = position + direction * 5.1f;
                if (!Core.NavGrid.Walkable(at)) continue;
                World.Tank.Make(at, radians * Mathf.Rad2Deg, false);
                return "A Mark IV in front of you.";
            }
            return "No room for a tank here.";
        }

        /// <summary>The horses <c>horse</c> made.</summary>
        private static readonly List<Animals.Horse> Horses = new List<Animals.Horse>();

        /// <summary>
        /// <c>horse</c> a saddled horse a step off the player, its look rolled
        /// fresh each time; <c>horse clear</c> takes them away.
        /// </summary>
        private static string MakeHorse(in CommandContext ctx, IReadOnlyList<string> args)
        {
            if (Ranked) return NotRanked;
            // This pruning runs before both clear and make, so the clear count and the cap of
            // twelve only see live horses.
            Horses.RemoveAll(h => !h);                  // destroyed ones drop out

            if (args.Count > 0 && string.Equals(args[0], "clear", StringComparison.OrdinalIgnoreCase))
            {
                int gone = Horses.Count;
                foreach (var horse in Horses) UnityEngine.Object.Destroy(horse.gameObject);
                Horses.Clear();
                return gone == 1 ? "The horse is gone." : gone == 0 ? "No horses made." : gone + " horses gone.";
            }

            var player = BodyOf(ctx);
            if (!player || !player.IsAlive) return "You have no body to stand by it.";
            if (Horses.Count >= MostHorses) return "There are " + MostHorses + " already - horse clear takes them away.";

            Vector2 position = (Vector2)player.transform.position;
            Vector2 look = player.AimPoint - position;
            float facing = look.sqrMagnitude > 0.01f
                ? Mathf.Atan2(look.y / 0.4f, look.x) * Mathf.Rad2Deg
                : 0f;

            foreach (float turn in new[] { 0f, 45f, -45f, 90f, -90f, 135f, -135f, 180f })
            {
                float radians = (facing + turn) * Mathf.Deg2Rad;
                Vector2 offset = new Vector2(Mathf.Cos(radians), Mathf.Sin(radians) * 0.4f) * 1.6f;
                Vector2 at = position + offset;
                if (!Core.NavGrid.Walkable(at)) continue;

                // a fresh look for every horse
                var look2 = new Animals.HorseLook();
                // Each horse gets its own seed drawn from Unity's random, so two horses made in
                // one frame still look different.
                Alpha.HorseDice.Roll(look2, new System.Random(UnityEngine.Random.Range(int.MinValue, int.MaxValue)));
                Alpha.RandomHorse.ToSheets(look2);
                // The +90 lines the horse's rotation up with the facing. It is placed 1.6 units
                // out along the same squashed direction as the tank.
                var made = Net.Npcs.HorseNet.Spawn(at, look2, facing + turn + 90f, 0f, 0u);
                // A failed spawn ends the command. Other directions are not tried, since no spot
                // would succeed outside the world process.
                if (!made) return "No horse made - this is not the world process.";
                Horses.Add(made);
                return "A horse in front of you.";
            }
            return "No room for a horse here.";
        }

        /// <summary><c>sun</c>, <c>storm</c>, <c>blizzard</c>… - the weather, now and locked - <c>sky release</c> for the handing back.</summary>
        private static readonly (string Word, string Split)[] Skies =
        {
            ("sun", "Clear"), ("cloudy", "Cloudy"), ("overcast", "Overcast"), ("drizzle", "Drizzle"),
            ("rain", "Rain"), ("storm", "Storm"), ("fog", "Fog"), ("snow", "Snow"), ("blizzard", "Blizzard"),
        };

        /// <summary><c>dawn</c>, <c>day</c>, <c>dusk</c>, <c>night</c> - the clock set to each one's hour.</summary>
        private static readonly (string Word, string Time)[] Hours =
        {
            ("dawn", "06:00"), ("day", "12:00"), ("dusk", "19:00"), ("night", "23:00"),
        };

        /// <summary><c>gun</c>, <c>sniper</c>… - each word's thing armed in the first slot, in hand.</summary>
        private static readonly (string Word, string Thing, string Name)[] Arms =
        {
            ("gun", "thing/AKs-74u", "the AKS-74U"),
            ("de", "thing/DesertEagle", "the golden Desert Eagle"),
            ("pkm", "thing/PKM", "the PKM"),
            ("sniper", "thing/AWM", "the AWM bolt-action rifle"),
            ("handcannon", "thing/HandCannon", "the hand cannon"),
            ("zwei", "thing/Zweihander", "the zweihander"),
            ("gigacleaver", "thing/Gigacleaver", "the giga cleaver"),
            ("gigagreataxe", "thing/Gigagreataxe", "the giga greataxe"),
            ("gigamaul", "thing/Gigamaul", "the giga maul"),
            ("gigascythe", "thing/Gigascythe", "the giga scythe"),
        };

        /// <summary>Puts every dev command in the command table.</summary>
        public static void Register()
        {
            // Every lambda reads Ranked when it runs, not at registration, so a match turning
            // ranked later still blocks these commands. Each iteration's variable is its own, so
            // every word keeps its own entry.
            foreach (var command in Modding.ModCommands.Commands)
                CommandTable.Register(command.Word, Wire.PlayerRoles.Dev, command.Word + " - " + command.What,
                    (in CommandContext c, IReadOnlyList<string> a) =>
                        Ranked ? NotRanked : Dress(c, command));

            foreach (var arm in Arms)
                CommandTable.Register(arm.Word, Wire.PlayerRoles.Dev, arm.Word + " - " + arm.Name + " in your first slot, in hand",
                    (in CommandContext c, IReadOnlyList<string> a) =>
                        Ranked ? NotRanked : Arm(c, arm.Thing, arm.Name));

            foreach (var sky in Skies)
                CommandTable.Register(sky.Word, Wire.PlayerRoles.Dev, sky.Word + " - " + sky.Split.ToLowerInvariant() + " now, and held (sky release lets it go)",
                    (in CommandContext c, IReadOnlyList<string> a) =>
                        Ranked ? NotRanked : Net.Sync.SyncCommands.Weather(Net.Sync.WeatherNet.Hand,
                            new[] { sky.Split, "lock" }));
            CommandTable.Register("boss", Wire.PlayerRoles.Dev, "boss - you a boss anywhere: a tenth bigger, twice the health, hard to stagger (again: as you were)",
                (in CommandContext c, IReadOnlyList<string> a) =>
                    Ranked ? NotRanked : SlotOf(c) is { } slot
                        ? (Net.Bodies.BossNet.Toggle(slot) ? "You are a boss." : "You are as you were.")
                        : "You are not in the game.");
            CommandTable.Register("sky", Wire.PlayerRoles.Dev, "sky [<weather> [lock] | release] - the weather, as the weather command",
                (in CommandContext c, IReadOnlyList<string> a) =>
                    Ranked ? NotRanked : Net.Sync.SyncCommands.Weather(Net.Sync.WeatherNet.Hand, a));
            foreach (var hour in Hours)
                CommandTable.Register(hour.Word, Wire.PlayerRoles.Dev, hour.Word + " - the clock wound on to " + hour.Time,
                    (in CommandContext c, IReadOnlyList<string> a) =>
                        Ranked ? NotRanked : Net.Sync.SyncCommands.Time(Net.Sync.ClockNet.Hand,
                            new[] { hour.Time }));

            CommandTable.Register("saber", Wire.PlayerRoles.Dev, "saber [blue|green|red|purple|yellow|orange|cyan|white] - the lightsaber in your first slot, in hand",
                Saber);
            CommandTable.Register("mark", Wire.PlayerRoles.Dev, "mark [clear] - a Mark IV tank in front of you, its rear door at your feet (clear: every one made goes)",
                Mark);
            CommandTable.Register("horse", Wire.PlayerRoles.Dev, "horse [clear] - a saddled horse of new looks in front of you (clear: every one made goes)",
                MakeHorse);

            // the white harness, put on without a shopping round
            CommandTable.Register("devkit", Wire.PlayerRoles.Dev, "devkit - the white brigandine, the white cloak and a noble's helm and limbs",
                DevKit);
            CommandTable.Register("regalia", Wire.PlayerRoles.Dev, "regalia - the Holy Crown and the royal mantle over a black doublet", Regalia);
            CommandTable.Register("go", Wire.PlayerRoles.Dev, "go <x> <y> | go <player> | go <place> - you, there at once", Go);
        }

        /// <summary>
        /// Null and empty strings come back unchanged. Only the first character is upper-cased,
        /// without regard to culture.
        /// </summary>
        private static string Upper(string s) => string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
    }

    /// <summary>Tags a thing a dev handed out.</summary>
    public sealed class DevGift : UnityEngine.MonoBehaviour
    {
        /// <summary>Whether <paramref name="thing"/> or one of its parents is a dev's gift.</summary>
        public static bool Marks(UnityEngine.Component thing) =>
            thing && thing.GetComponentInParent<DevGift>();

        /// <summary>Marks <paramref name="thing"/> as a dev-handed gift. Idempotent: a second tag is never added.</summary>
        public static void Mark(UnityEngine.Component thing)
        {
            // Only the object itself is checked for a tag, so a tag on a parent does not stop a
            // second one being added on a child.
            if (thing && !thing.GetComponent<DevGift>())
                thing.gameObject.AddComponent<DevGift>();
        }
    }
}
