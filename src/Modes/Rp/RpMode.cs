using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using UnityEngine.SceneManagement;
using Core;
using Environment;
using Games;
using Interaction;
using Law;
using Net;
using Net.Items;
using Net.Persist;
using Net.Sync;
using Player;
using RP.Items;
using Saving;
using Storage;
using UI.Pixel;
using UnityEngine;
using World;

namespace Modes.Rp
{
    /// The village: a persistent world where a dead body stays where it
    /// falls, the letters it carried come back with its owner's next
    /// spawn, newcomers get a starting kit and the night runs faster
    /// than the day.
    public sealed class RpMode : GameMode
    {
        public const string SpawnBandage = "Bandage";
        /// Bandages handed to a player who is given a new torch.
        public const int SpawnBandages = 3;
        public const string StartingTorch = "thing/Torch";
        public const float Shelter = 15f;  // seconds of owner immunity at a spawn
        private const string Main = "MainGame";

        public const float DayRealMinutes = 80f;
        public const float NightRealMinutes = 20f;
        public const float NightGameHours = 9.599999f;
        public const float DayScale = 0.18f;
        /// What a character says when turned back at the play area's edge.
        public const string EdgeLine = "I can't go any further.";
        /// The village a player falls back to when no spawn point is picked.
        public const string FirstVillage = "SasovPodhradie";
        public const string SasovCastle = "SasovCastle";

        public override RestOutcome OnRest(Player.Character who, Interaction.Bed bed) => RestOutcome.HealOnly;
        public override string WhyNoSave() => "The village keeps itself.";

        public override void Configure(ModeArgs args)
        {
            // A client never picks the map or clock scale; it always runs the main scene.
            var map = ModeFlow.Kind != FlowKind.Client ? args?.ExtraValue("map") : null;
            // A map that cannot be loaded falls back to the main scene.
            Info.Scene = !string.IsNullOrEmpty(map) && Application.CanStreamedLevelBeLoaded(map) ? map : Main;
            if (ModeFlow.Kind != FlowKind.Client)
            {
                // DayScale is used when "clockscale" is missing or does not parse.
                ClockNet.SetScale(SyncCommands.ParseScale(args?.ExtraValue("clockscale")) ?? DayScale);
            }
        }

        /// The clock's speed multiplier at night, between 1 and NightRealMinutes.
        public static float NightSpeed(World.WorldClock clock)
        {
            // Night length in game minutes spread over 1200 real seconds (NightRealMinutes × 60)
            // gives the game minutes per second needed. With nightStart 20 and dawnStart 6, that
            // is 14 × 60 / 1200 = 0.7. The formula assumes the night spans midnight.
            float game = (24f - clock.nightStart + clock.dawnStart) * 60f / 1200f;
            // Dividing by the normal rate gives the multiplier; at 0.35 minutes per second that is
            // 2. It is held between 1 and 20, and a zero or negative rate yields 1.
            return clock.minutesPerSecond > 0f
                ? Mathf.Clamp(game / clock.minutesPerSecond, 1f, NightRealMinutes) : 1f;
        }

        /// Runs the world clock at the night speed while it is night and at
        /// normal speed otherwise, unless it is fast-forwarding.
        private static void Pace()
        {
            var clock = WorldClock.Instance;
            if (clock == null || clock.IsFastForwarding) return;
            // A Period of 0 is taken as night here.
            var want = (int)clock.Period == 0 ? NightSpeed(clock) : 1f;
            // The multiplier is written only when it moves by more than 0.001, so an unchanged
            // speed is not set again on every tick.
            if (Mathf.Abs(clock.SpeedMultiplier - want) > 0.001f) clock.SpeedMultiplier = want;
        }

        /// The drawn play area's bounds, or the village's own ground where
        /// none is drawn.
        public override Rect? SimBounds => Info.Scene == "ValleyTest"
            ? new Rect(20f, 140f, 980f, 620f)
            : World.PlayArea.Bounds ?? SasovGround;

        /// Inside the drawn play area while there is one.
        public override bool InWorld(Vector2 at) => World.PlayArea.Holds(at) ?? base.InWorld(at);

        public override void OnSceneLoaded()
        {
            Chest.RoleOf = RoleOf;
            // In the main scene with no drawn play area, one is made from SasovGround, which spans
            // x −165 to 120 and y −80 to 135.
            if (SceneManager.GetActiveScene().name == Main && World.PlayArea.All.Count == 0) World.PlayArea.Round(SasovGround, "Play Area (Šášov)");
            PlayArea.KeepIn(EdgeLine);
            // Whether the player was fighting is ignored.
            ModeRules.LingerHook = (slot, fighting) => RpLogout.LingerFor(slot);
            RP.Woodcutting.Woodcutting.Begin(1438ul);
            RP.Glue.StationSpawner.SpawnVillage();
            Hunger.NeedsNoFood = FactionWorld.LeadsSasov;
        }

        public override void RegisterNet()
        {
            RpLogout.RegisterNet();
            RpRespawn.RegisterNet();
            RpNightVote.RegisterNet();
        }

        /// The role stored in a character's record.
        private static string RoleOf(Player.Character who)
        {
            var slot = who != null ? Roster.ByBody(who) : null;
            return slot == null ? null : CharacterStore.Of(slot)?.Role;
        }

        public override System.Collections.IEnumerator Prepare()
            => WorldStore.Prepare(ModeArgs.Current, null);

        public override void OnLocalBodyChanged(PlayerMovement body)
        {
            if (body != null) { RpTip.Due(); RpRespawn.Back(); }
        }

        public override void Tick(float dt)
        {
            if (!Authority.Decides) return;
            RpLogout.Tick();
            RpRespawn.Tick();
            Pace();
            RpNightVote.Tick();
        }

        public override SpawnPlan PlanSpawn(PlayerSlot p, SpawnCause why)
        {
            if (p == null) return default;
            var kept = CharacterStore.Of(p) ?? CharacterStore.Peek(p.Account);
            // A join with no record, or a record with no position, is a first arrival.
            bool fresh = why == SpawnCause.Join && (kept == null || !kept.Pos.HasValue);
            // A respawn, or a rejoin after the body died while the player was away, starts over
            // with a kit instead of at the old position.
            bool looted = why == SpawnCause.Respawn
                       || (why == SpawnCause.Join && !fresh && CharacterStore.DiedAway(p.Account));
            if (!fresh && !looted)
            {
                var at = kept?.Pos;
                // A null answer from Holds means no play area is drawn, and the stored position is
                // kept. Only an explicit false sends the player elsewhere.
                if (at.HasValue && !(World.PlayArea.Holds(at.Value) == false))
                    return SpawnPlan.At(at.Value);
            }
            // These sets and _placed are consumed in OnPlayerSpawned. An empty account gets no kit
            // and no placement.
            if (fresh && !string.IsNullOrEmpty(p.Account)) _newcomers.Add(p.Account);
            if ((fresh || looted) && !string.IsNullOrEmpty(p.Account)) _torchFor.Add(p.Account);
            // Only a returning body looks for its faction's seat. A first arrival uses the
            // newcomer spawn points.
            UnityEngine.Vector2? seat = !fresh ? Seat(p) : null;
            var at2 = seat ?? (fresh ? World.SpawnPoint.Pick(true) ?? Villages.Named(FirstVillage) ?? Villages.NearPlayers(p)
                                     : World.SpawnPoint.Pick(false) ?? Villages.Named(FirstVillage) ?? Villages.NearPlayers(p));
            // When no spawn point, named village or village near others is found, the default plan
            // is returned.
            if (at2 == null) return default;
            if (!string.IsNullOrEmpty(p.Account)) _placed[p.Account] = at2.Value;
            return SpawnPlan.At(at2.Value);
        }

        /// The walkable ground near the seat of the player's faction; for the
        /// Sasov faction the castle stands in when no seat is known. Null
        /// where the player has no faction or no seat is found.
        private static UnityEngine.Vector2? Seat(PlayerSlot p)
        {
            var bench = p != null && !string.IsNullOrEmpty(p.Account)
                ? FactionQuery.FactionOfAccount(p.Account) : null;
            if (bench == null) return null;
            var at = FactionQuery.SeatOf(bench)
                ?? (bench == "sasov"
                    ? UnityEngine.GameObject.Find(SasovCastle) is { } fort
                        ? (UnityEngine.Vector2?)fort.transform.position : null
                    : null);
            return at == null ? null : Villages.Near(at.Value);
        }

        public override void OnPlayerSpawned(PlayerSlot p, PlayerMovement body)
        {
            if (p == null || body == null) return;
            // Every spawn is sheltered, even one with no account.
            _shelteredUntil[body] = Time.time + Shelter;
            if (string.IsNullOrEmpty(p.Account)) return;
            // A torch and bandages for a fresh or looted body, and the
            // starting purse for a newcomer.
            var bag = CharacterInventory.Of(body);
            // The entry is removed only when the pack exists, so a spawn without a pack leaves the
            // torch owed to the next one.
            if (bag != null && _torchFor.Remove(p.Account))
            {
                body.StartCoroutine(GiveTorch(body, bag));
                var bandage = Content.Item(SpawnBandage);
                if (bandage != null) bag.AddItem(bandage, (uint)SpawnBandages);
            }
            if (bag != null && _newcomers.Remove(p.Account))
                foreach (var (id, n) in FirstPurse)
            {
                var thing = Content.Item(id);
                // Coins are recorded only when they were actually added. For example, 8 Denar are
                // logged as 8 × WorthOf("Denar").
                if (thing != null && bag.AddItem(thing, (uint)n).Item1 && Money.IsCoin(thing))
                    CoinBook.Made("newcomer", n * CoinBook.WorthOf(id), body);
            }
            var kept = CharacterStore.Of(p);
            // Letters held in memory take priority. The record's "letters" section is read only
            // when memory has none, and `given` is set on either path.
            if (bag != null &&
                (_letters.TryGetValue(p.Account, out var given) || (kept != null && (given = RpLetters.Read(kept.Section("letters"))).Count > 0)))
            {
                _letters.Remove(p.Account);
                foreach (var stack in given)
                {
                    var it = KeyItems.Item(stack.Id, stack.Tag);
                    if (it != null) bag.AddItem(it, stack.Tag, (uint)stack.Count);
                }
                // The letters are delivered, so the record no longer carries them.
                if (kept != null && kept.Section("letters") != null)
                {
                    kept.SetSection("letters", null);
                    CharacterStore.MarkDirty(p);
                }
            }
            // Placement runs after the kit, then the whole record is marked and saved so the new
            // position is kept.
            if (!_placed.TryGetValue(p.Account, out var at)) return;
            _placed.Remove(p.Account);
            body.transform.position = at;
            CharacterStore.MarkWhole(p);
            CharacterStore.Save(p, SaveReason.PlayerDied);
        }

        /// Spawns an unlit torch beside the body half a second after it
        /// stands and puts it in the pack, or drops it there when the pack
        /// cannot carry it.
        private static System.Collections.IEnumerator GiveTorch(PlayerMovement body, CharacterInventory bag)
        {
            // The half second lets the body finish standing before the torch is made. A body that
            // has died or already holds an equipped torch gets none.
            yield return new UnityEngine.WaitForSeconds(0.5f);
            if (body == null || bag == null || !body.IsAlive || Carries(body, StartingTorch)) yield break;
            var prefab = Content.Prefab(StartingTorch);
            var at = (Vector2)body.transform.position + new Vector2(0.2f, -0.1f);
            var made = prefab != null ? WorldItems.SpawnThing(prefab, at, default, null) : null;
            var thing = made != null ? made.GetComponent<WeaponPickup>() : null;
            if (thing != null)
            {
                var flame = thing.GetComponentInChildren<TorchFlame>();
                if (flame != null) flame.SetLit(false);
            }
            // A torch the pack cannot take stays on the ground beside the body.
            if (thing != null && !bag.Carry(thing)) thing.Drop(at);
        }

        private static bool Carries(PlayerMovement body, string thing)
        {
            // Inactive children are searched as well, but only equipped pickups count.
            foreach (var held in body.GetComponentsInChildren<WeaponPickup>(true))
                if (held != null && held.IsEquipped && Content.ThingId(held.gameObject) == thing) return true;
            return false;
        }

        public override void OnPlayerDied(PlayerSlot p, PlayerMovement body, Character killer)
        {
            // The remains are looked up before anything else, because the letters are taken from
            // them.
            var clothes = Remains.For(body);
            RpLogout.Gone(p);
            if (p != null && !string.IsNullOrEmpty(p.Account) && clothes != null)
                KeepLetters(p.Account, clothes.Model);
            if (p == null) return;
            RpRespawn.Died(p);
            // The state at death is saved first. The kit sections written below are only marked
            // dirty.
            CharacterStore.Save(p, SaveReason.PlayerDied);
            var rec = CharacterStore.Of(p);
            if (rec != null)
            {
                var kit = RespawnKit(p.Account);
                // With no kit file, both sections are set to null.
                rec.SetSection("outfit", kit?["outfit"]?.DeepClone());   // cleared where it had no parts
                rec.SetSection("inventory", kit?["inventory"]?.DeepClone());
                // Letters go into the record only when there are some, so they outlast a restart
                // before the next spawn.
                if (_letters.TryGetValue(p.Account, out var sealed_)
                    && sealed_.Count > 0)
                    rec.SetSection("letters", RpLetters.Write(sealed_));
                CharacterStore.MarkDirty(p);
            }
        }

        /// The respawn kit stored for an account in the world's "kits"
        /// folder, or null where there is none or it does not parse.
        private static JObject RespawnKit(string account)
        {
            string dir = WorldStore.WorldDir;
            if (string.IsNullOrEmpty(dir) || string.IsNullOrEmpty(account)) return null;
            // A ':' in the account is replaced in the file name, so "steam:1" reads
            // kits/steam_1.json.
            string path = System.IO.Path.Combine(dir, "kits", account.Replace(':', '_') + ".json");
            try
            {
                // Any read or parse error is logged and treated as no kit.
                return System.IO.File.Exists(path) ? JObject.Parse(System.IO.File.ReadAllText(path)) : null;
            }
            catch (System.Exception error)
            {
                UnityEngine.Debug.LogWarning($"[rp] respawn kit {path} does not read: {error.Message}");
                return null;
            }
        }

        public override void OnPlayerLeft(PlayerSlot p, LeaveReason why)
        {
            RpLogout.Gone(p);
            RpRespawn.Gone(p);
        }

        private readonly Dictionary<string, Vector2> _placed = new(System.StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _newcomers = new(System.StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _torchFor = new(System.StringComparer.OrdinalIgnoreCase);
        /// The letters a body carried when it died, by account, delivered
        /// the next time that account spawns.
        private readonly Dictionary<string, List<ItemStack>> _letters = new(System.StringComparer.OrdinalIgnoreCase);

        /// Takes the sealed letters out of the pack and keeps them for the
        /// account.
        private void KeepLetters(string account, Storage.StorageModel sack)
        {
            for (int s = 0; s < sack.Count; s++)
            {
                var stack = sack[s];
                // Only stacks tagged with a document are taken, and only when the whole stack
                // comes out.
                if (stack.Count <= 0 || !stack.Tag.HasDocument) continue;
                if (!sack.Take(s, stack.Count, null, out _)) continue;
                // Letters pile up across deaths until the next spawn delivers them.
                if (!_letters.TryGetValue(account, out var kept)) _letters[account] = kept = new List<ItemStack>();
                kept.Add(stack);
            }
        }

        private readonly Dictionary<Character, float> _shelteredUntil = new();
        /// <summary>
        /// The count check skips the lookup while no one is sheltered.
        /// </summary>
        private bool Sheltered(Character who) => _shelteredUntil.Count > 0 && ShelteredNow(who);
        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool ShelteredNow(Character who)
        {
            if (who == null || !_shelteredUntil.TryGetValue(who, out var until)) return false;
            // An expired shelter, or one on a dead character, is dropped the first time it is
            // checked.
            if (Time.time < until && who.IsAlive) return true;
            _shelteredUntil.Remove(who);
            return false;
        }

        /// A known murderer cannot deal with a merchant.
        public override bool CanInteract(Player.Character actor, IInteractable target)
            => (actor is not PlayerMovement || target is not Merchant
                || Justice.KnownFor(actor) != Offence.Murder)
               && base.CanInteract(actor, target);

        /// <summary>
        /// Shelter works both ways: a sheltered body cannot be hurt and cannot hurt others.
        /// </summary>
        public override bool CanHarm(Player.Character attacker, Player.Character victim)
            => !Sheltered(victim)
               && !Sheltered(attacker)
               && base.CanHarm(attacker, victim);

        public override bool KeepsTheDead => true;

        public override bool ShowsOthersOnMap => false;

        public override void Save(SaveReason why) => WorldStore.SaveEverything(why);
        public override void OnShutdown()
        {
            WorldStore.Close(SaveReason.Shutdown, false);
            Chest.RoleOf = null;
            ModeRules.LingerHook = null;
            ClockNet.SetScale(0f);
            RP.Woodcutting.Woodcutting.End();
            Hunger.NeedsNoFood = null;
            RpNightVote.Left();
        }

        public override ModeInfo Info { get; } = new ModeInfo
        {
            Id = "rp",
            Title = "The village",
            Scene = Main,
            MaxPlayers = 50,
            ServedMost = 200,
            Hosting = Hosting.Listen | Hosting.Dedicated,
            MenuOrder = 10,
            Listed = true,
            Protocol = 8,
            Features = Feature.PlayerVsPlayer | Feature.Respawn
                     | Feature.Chat
                     | Feature.GmTools
                     | Feature.Jail | Feature.Growth
                     | Feature.Dressing | Feature.Livestock | Feature.Hunger | Feature.Trading
                     | Feature.Reputation | Feature.Threats
                     | Feature.Villagers
                     | Feature.Skills,
        };

        /// The menu's door to the village, laid only where sessions are available.
        public override void AddMenuEntries(List<MenuEntry> into)
        {
            if (!SessionControl.Available) return;
            into.Add(new MenuEntry
            {
                Id = "connect",
                Label = "The village",
                Order = 0,
                Enabled = ModeHooks.CanConnect,
                Chosen = OpenConnect
            });
        }

        private void OpenConnect() => ModeFlow.OpenConnect(this);

        public override void AddPauseEntries(List<MenuEntry> into)
        {
            NetScreens.AddPauseEntries(into);
            if (Authority.IsClient)
            {
                into.Add(new MenuEntry
                {
                    Id = "logout",
                    Label = RpLogout.Pending ? "Stay" : "Log out",
                    Order = 90,
                    Enabled = () => Roster.Local?.Body != null && Roster.Local.Body.IsAlive,
                    Chosen = RpLogout.Toggle
                });
            }
        }

        public static readonly (string, int)[] FirstPurse = { ("Denar", 8), ("BreadSlice", 2) };
        public static readonly Rect SasovGround = new Rect(-165f, -80f, 285f, 215f);
    }

    /// <summary>
    /// Where a person is placed when their place is gone: the walkable
    /// ground at a village's green, its well or the village itself.
    /// </summary>
    public static class Villages
    {
        /// The walkable ground nearest a point.
        public static UnityEngine.Vector2? Near(UnityEngine.Vector2 at) => Ground(at);

        /// A random village's spot, or null while there is none.
        public static UnityEngine.Vector2? Random()
        {
            var spots = Spots();
            return spots.Count > 0 ? spots[UnityEngine.Random.Range(0, spots.Count)] : null;
        }

        /// The spot of the village with this name.
        public static UnityEngine.Vector2? Named(string name)
        {
            foreach (var area in VillageArea.All)
            {
                if (area != null && area.name == name && Spot(area) is { } at) return at;
            }
            return null;
        }

        public static UnityEngine.Vector2? NearPlayers(Net.PlayerSlot me)
        {
            var spots = Spots();
            var others = new System.Collections.Generic.List<UnityEngine.Vector2>();
            foreach (var other in Net.Roster.All)
                if (other != null && other != me && other.Body != null && other.Body.IsAlive)
                    others.Add(other.Body.transform.position);
            // When there are no living others, any spot is picked at random.
            if (spots.Count == 0) return null;
            if (others.Count == 0) return spots[UnityEngine.Random.Range(0, spots.Count)];
            spots.Sort((a, b) => Nearest(a, others).CompareTo(Nearest(b, others)));
            // A third of the spots, held between 1 and 3, forms the pool picked from. Ten spots
            // give the 3 nearest, and two spots give only the nearest.
            int pick = UnityEngine.Mathf.Clamp(spots.Count / 3, 1, 3);
            return spots[UnityEngine.Random.Range(0, pick)];
        }

        static float Nearest(UnityEngine.Vector2 at, System.Collections.Generic.List<UnityEngine.Vector2> others)
        {
            float best = float.MaxValue;
            foreach (var o in others) best = UnityEngine.Mathf.Min(best, (o - at).sqrMagnitude);
            return best;
        }

        static System.Collections.Generic.List<UnityEngine.Vector2> Spots()
        {
            var list = new System.Collections.Generic.List<UnityEngine.Vector2>();
            foreach (var area in VillageArea.All)
                if (area != null && Spot(area) is { } at)
                {
                    // Spots outside the mode's world are never offered.
                    if (GameModes.Current.InWorld(at)) list.Add(at);
                }
            return list;
        }

        /// The village's green, and where there is none, the well, and where
        /// there is no well either, the village's own place.
        static UnityEngine.Vector2? Spot(VillageArea area)
        {
            var book = Player.VillageBook.Of(area);
            return Ground((Vector2?)book?.Green ?? (Vector2?)book?.Well ?? area.transform.position);
        }

        /// The point itself when it is walkable, otherwise the first walkable
        /// point on rings of growing radius around it, up to ten units.
        static Vector2? Ground(Vector2 at)
        {
            if (NavGrid.Walkable(at)) return at;
            // Twelve directions 30° apart are tried at radii 1 through 10, which makes 120 probes.
            // The search goes outward, each ring starting along +x and turning counterclockwise.
            // Null is returned if none are walkable.
            for (float r = 1f; r <= 10f; r++)
                for (int i = 0; i < 12; i++)
                {
                    float a = i * 3.1415927f / 6f;
                    var c = at + new Vector2(UnityEngine.Mathf.Cos(a), UnityEngine.Mathf.Sin(a)) * r;
                    if (NavGrid.Walkable(c)) return c;
                }
            return null;
        }
    }

    /// <summary>
    /// Runs the village's per-frame work for the local player: the
    /// newcomer's tip and the night vote's keys.
    /// </summary>
    public sealed class RpPlayerRunner : UnityEngine.MonoBehaviour
    {
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // A headless process gets no runner.
            if (Headless.Active) return;
            // The hidden host survives scene loads, so it runs for every later scene.
            var host = new UnityEngine.GameObject("RP player") { hideFlags = UnityEngine.HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<RpPlayerRunner>();
        }

        void Update()
        {
            // It runs only in this mode and only where there is a local player.
            if (GameModes.Current is not RpMode || !Authority.HasLocalPlayer) return;
            RpTip.Tick();
            RpNightVote.Keys();
        }
    }
}
