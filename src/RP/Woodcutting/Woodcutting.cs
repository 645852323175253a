using System;
using System.Collections.Generic;
using Core;
using Environment;
using Net;
using Net.Crafting;
using Net.Fixtures;
using Net.Replication;
using Net.Wire;
using Player;
using RP.Glue;
using RP.Util;
using UI.Pixel;
using UnityEngine;
using World;

namespace RP.Woodcutting
{
    /// <summary>
    /// The felling of the standing trees, on every process: the world process
    /// decides through <see cref="Woodlot"/>, the clients show what it decided
    /// and say the refusals of their own blows.
    /// </summary>
    public static class Woodcutting
    {
        /// <summary>
        /// Set only on the deciding process and reset in End. The save section and the clock read
        /// Lot afresh each time, so a later Lot is still the one used.
        /// </summary>
        private static WoodlotWorld _world;
        private static GameObject _runner;
        private static ulong _seed;

        /// <summary>The world's trees, where the world process is (the solo host
        /// included) — its clock and its felling.</summary>
        public static Woodlot Lot { get; private set; }

        public static TreesConfig Config { get; private set; }

        public static bool On => FelledTrees.Active;

        private static float _lastWord;
        private static FellDeny _lastDeny;

        public const ulong LocalActor = 1;

        public static Func<ulong, int> SkillOf;

        public static Action<ulong, string, int> XpGained;

        public static Action<ulong, string, int> ToolWorn;

        public static Action<Character, float, Vector2> AccidentHurt;

        public static Action<Character, float> Injured;

        /// <summary>
        /// Statics are reset when the subsystem registers. Without this, a play session that starts
        /// without a domain reload would keep the last session's Lot, hooks and tables.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Lot = null;
            Config = null;
            SkillOf = null;
            XpGained = null;
            ToolWorn = null;
            Injured = null;
            AccidentHurt = null;
            Shown.Clear();
            Watched.Clear();
            Served.Clear();
            Heard.Clear();
            _world = null;
            _runner = null;
            _seed = 0;
            _lastWord = 0f;
            _lastDeny = FellDeny.None;
        }

        private static readonly Dictionary<TreeKey, ProceduralTree> Shown = new Dictionary<TreeKey, ProceduralTree>();

        // ---------------------------------------------------------------- wiring

        /// <summary>Turns the felling on. Every process calls it early, same
        /// <paramref name="seed"/> everywhere.</summary>
        public static void Begin(ulong seed = 1438)
        {
            // Calling Begin twice does nothing. Without this guard the config would be read again
            // and every handler would be subscribed twice.
            if (On) return;
            _seed = seed;
            Config = TreesConfig.FromJson(RpResources.ReadText("trees.json"));
            FelledTrees.SaplingTall = Config.SaplingTall;
            FelledTrees.YoungTall = Config.YoungTall;
            // The stump stands 0.05 above the cut, e.g. a CutHeight of 0.4 gives a stump 0.45
            // tall.
            FelledTrees.StumpHeight = (float)Config.CutHeight + 0.05f;
            FelledTrees.Begin();
            FelledTrees.Changed += OnChanged;
            FelledTrees.Struck += OnStruck;
            FelledTrees.Shown += OnShown;

            // Only the deciding process builds the Woodlot, saves the trees, answers blow requests
            // and forgets players who leave. End undoes these only where Lot is set.
            if (Authority.Decides)
            {
                _world = new WoodlotWorld();
                Lot = new Woodlot(Config, seed, _world);
                // the gamemode's skill rungs, where there are some
                Lot.Sim.XpFor = RpItemRegistry.Data.Skills != null ? RpItemRegistry.Data.Skills.XpFor : null;
                // Restored republishes every non-default tree after a load, so the restored stumps
                // reach the fixtures.
                Saving.Stores.Register(new TreesSection(
                    () => Lot == null ? null : Lot.Sim) { Restored = () => Lot?.Republish() });
                Requests.Handle(184, (PlayerSlot who, ref BitReader r, BitWriter reply) =>
                    Handle(184, who, ref r, reply));
                Roster.Left += OnLeft;
            }
            // every process hears the falls and the wood gained
            NetEvents.On(186, OnFallHeard);
            NetEvents.On(189, OnGainedHeard);
            Authority.Changed += OnRole;

            // the trees already shown are taken in
            foreach (ProceduralTree t in ProceduralTree.All)
            {
                // Trees shown before Begin never raised the Shown event, so they are taken in
                // here.
                if (t != null) OnShown(t, true);
            }

            // The runner is hidden, never saved and kept across scene loads. End destroys it.
            _runner = new GameObject("Woodcutting") { hideFlags = HideFlags.HideAndDontSave };
            UnityEngine.Object.DontDestroyOnLoad(_runner);
            _runner.AddComponent<WoodcuttingRunner>();
            Debug.Log($"[RP] woodcutting on ({(Lot != null ? "world process" : "client")}, seed {seed})");
        }

        public static void End()
        {
            if (!On) return;
            FelledTrees.Changed -= OnChanged;
            FelledTrees.Struck -= OnStruck;
            FelledTrees.Shown -= OnShown;
            if (Lot != null)
            {
                Requests.Handle(184, null);
                Roster.Left -= OnLeft;
            }
            NetEvents.On(186, null);
            NetEvents.On(189, null);
            Authority.Changed -= OnRole;
            foreach (TreeFixture f in Watched.Values) Fixtures.Unregister(f);
            foreach (TreeFixture s in Served.Values) Fixtures.Unregister(s);
            Watched.Clear();
            Served.Clear();

            // Shown is copied before it is cleared, because the trees are restored only after
            // FelledTrees has ended.
            var shown = new List<ProceduralTree>(Shown.Values);
            Shown.Clear();
            FelledTrees.End();
            // every shown tree goes back to its own look
            foreach (ProceduralTree tree in shown)
            {
                if (tree == null) continue;
                TreeLook.Drop(tree);
                tree.Regrow();
            }

            if (_runner != null) UnityEngine.Object.Destroy(_runner);
            TreePicture.Forget();
            _runner = null;
            Lot = null;
            _world = null;
            Debug.Log("[RP] woodcutting off");
        }

        private static void OnRole(Role role)
        {
            // a world process that became a client starts over as one, on the
            // same seed
            if (!On || role != Role.Client || Lot == null) return;
            ulong seed = _seed;
            End();
            Begin(seed);
        }

        // ---------------------------------------------------------------- time

        public static double Now => Time.timeAsDouble;
        public static double GameMinutes => WorldClock.Instance != null ? WorldClock.Instance.TotalMinutes : 0;

        /// <summary>Real seconds <paramref name="gameMinutes"/> take at the
        /// clock's speed.</summary>
        public static float RealSeconds(double gameMinutes)
        {
            // The speed is floored at 0.01 minutes per second, so a stopped clock never divides by
            // zero. With no clock, one game minute takes one real second. For example, 1440 game
            // minutes at 2 per second is 720 seconds.
            float speed = WorldClock.Instance != null ? Mathf.Max(0.01f, WorldClock.Instance.minutesPerSecond) : 1f;
            return (float)(gameMinutes / speed);
        }

        internal static void Tick()
        {
            // Growth is copied every frame, so a change to the growing switch takes effect at
            // once.
            if (Lot != null) Lot.Sim.Grows = World.Growing.Trees;
            Lot?.Tick(Now, GameMinutes);
        }

        // ---------------------------------------------------------------- actors

        /// <summary>What the world process knows this player as: their
        /// account-derived actor online, and <see cref="LocalActor"/> offline.</summary>
        public static ulong ActorOf(PlayerSlot slot)
        {
            // 0 means no actor. Offline every player is LocalActor.
            if (slot == null) return 0;
            if (!Authority.Online) return LocalActor;
            // The actor comes from the account, so it does not depend on the slot. A hash of 0 is
            // mapped to LocalActor, because 0 is reserved for none.
            ulong actor = RP.Util.Fnv.Hash64("actor/" + slot.Account);
            return actor == 0 ? LocalActor : actor;
        }

        public static ulong ActorOf(Character body)
        {
            return body is PlayerMovement pm ? ActorOf(Roster.ByBody(pm)) : 0;
        }

        /// <summary>The body an actor plays, or null.</summary>
        public static Character BodyOf(ulong actor)
        {
            if (actor == 0) return null;
            // Linear in the roster, hashing each slot's account on every call.
            foreach (PlayerSlot slot in Roster.All) if (ActorOf(slot) == actor) return slot.Body;
            return null;
        }

        internal static PlayerSlot SlotOf(ulong actor)
        {
            foreach (PlayerSlot slot in Roster.All) if (ActorOf(slot) == actor) return slot;
            return null;
        }

        private static void OnLeft(PlayerSlot slot)
        {
            // Dropping the last swing stamp means a stamp seen before the player left is not
            // refused as a repeat.
            Lot?.Forget(ActorOf(slot));
        }

        // ------------------------------------------------------------ the door

        /// <summary>The shown tree at <paramref name="key"/>, or <b>null</b>.</summary>
        public static ProceduralTree TreeAt(TreeKey key)
        {
            return Shown.TryGetValue(key, out ProceduralTree tree) && tree != null ? tree : null;
        }

        private static void OnShown(ProceduralTree tree, bool shown)
        {
            // Trees are keyed by position. A second tree at the same key replaces the first in
            // Shown.
            TreeKey key = TreeKey.At(tree.transform.position.x, tree.transform.position.y);
            if (!shown)
            {
                // The entry is removed only if it is still this tree, so hiding a replaced tree
                // leaves its successor in place.
                if (Shown.TryGetValue(key, out ProceduralTree cur) && ReferenceEquals(cur, tree))
                    Shown.Remove(key);
                // the key is no longer watched once no tree is shown there
                if (!Shown.ContainsKey(key) && Watched.TryGetValue(key, out TreeFixture f))
                {
                    Fixtures.Unregister(f);
                    Watched.Remove(key);
                }
                return;
            }
            Shown[key] = tree;
            // Only clients watch. The deciding process sends its views through Served instead.
            if (Authority.IsClient && !Watched.ContainsKey(key))
            {
                var f = new TreeFixture(key, default)
                {
                    Applied = a => FelledTrees.Set(a.Tree, a.View),
                };
                Watched[key] = f;
                Fixtures.Register(f);
            }
            TreeView view = FelledTrees.View(key);
            // A tree in its default view keeps its own look, and no TreeLook is made for it.
            if (!view.IsDefault) TreeLook.Of(tree, true).Show(FelledTrees.View(key), false);
        }

        private static void OnChanged(TreeKey key, TreeView was, TreeView now)
        {
            ProceduralTree tree = TreeAt(key);
            if (tree == null) return;
            // the body is refigured only where what it is changed
            if (was.Stage != now.Stage || was.Growth != now.Growth
                || (was.Stage == TreeStage.Felled) != (now.Stage == TreeStage.Felled))
                tree.Regrow();
            // A look is created only for a non-default view. For a default view it may be null.
            TreeLook look = TreeLook.Of(tree, !now.IsDefault);
            if (look != null) look.Show(now, true);
        }

        private static void OnStruck(ProceduralTree tree, Breakable trunk)
        {
            Blow(TreeKey.At(tree.transform.position.x, tree.transform.position.y), trunk);
        }

        /// <summary>A blow the local player struck: a client sends it to the
        /// world process and says the refusal it answers with; elsewhere it is
        /// chopped at once.</summary>
        private static void Blow(TreeKey key, Breakable trunk)
        {
            // Only blows struck by the local player's own body count. Other processes ignore them.
            if (trunk.LastBy is not PlayerMovement by || by == null || !PlayerMovement.Mine(by)) return;
            if (!Woodworker(by, trunk.LastKind)) return;

            // The attack id stamps the swing so the Woodlot can refuse the same swing twice. 0
            // means unstamped.
            uint swing = trunk.LastWith != null ? (uint)trunk.LastWith.AttackId : 0;
            if (Authority.IsClient)
            {
                var w = new BitWriter(1280);
                TreeWire.WriteBlow(w, key, swing);
                Requests.Send(184, w, null,
                    (Deny result, ref BitReader payload) => Answered(by, result, ref payload));
            }
            else
            {
                // On the deciding process the blow is chopped directly, and refusals come back
                // through the host.
                Lot?.Chop(ActorOf(by), key, Now, swing);
            }
        }

        /// <summary>Whether the blow counts: an axe in hand, or a cutting
        /// wound.</summary>
        private static bool Woodworker(PlayerMovement by, Player.WoundKind kind)
        {
            string tool = WoodlotWorld.ToolInHand(by.GetComponent<CharacterInventory>());
            return (Config != null && Config.IsAxe(tool)) || kind == WoundKind.Cut;
        }

        // --------------------------------------------------- incoming from a sat

        private static Deny Handle(byte kind, PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            // Refuses when this process holds no Lot or the sender has no slot.
            if (Lot == null || who == null) return Deny.Invalid;
            return TreeWire.ToDeny(Lot.Receive(kind, ActorOf(who), ref args, reply, Now));
        }

        // --------------------------------------------------- hearing a sat's trees

        private static void Answered(Character me, Deny result, ref BitReader payload)
        {
            // The reply carries the refusal byte that Woodlot.Receive writes. A successful blow
            // gets an empty reply.
            if (result != Deny.None) Say(me, TreeWire.ReadRefusal(ref payload));
        }

        private static void OnFallHeard(uint tick, ref BitReader r)
        {
            // The deciding process ignores its own broadcasts. Only clients act on them.
            if (Authority.Decides) return;
            TreeKey key = TreeWire.ReadFall(ref r, out sbyte dir, out bool slow, out NetId who);
            GameObject body = who.IsNone ? null : NetEntities.Find(who);
            Shout(body != null ? body.GetComponent<Character>() : null, key);
        }

        /// <summary>
        /// Reused for every gain message and refilled by each read.
        /// </summary>
        private static readonly List<KeyValuePair<string, int>> Heard = new List<KeyValuePair<string, int>>();

        private static void OnGainedHeard(uint tick, ref BitReader r)
        {
            if (Authority.Decides) return;
            Gained(TreeWire.ReadGained(ref r, Heard), Heard);
        }

        // ------------------------------------------------------------ the wood

        /// <summary>The wood in hand, as a pickup popup. Nothing on a headless
        /// process — there is no screen to be on.</summary>
        internal static void Gained(TreeKey key, IReadOnlyList<KeyValuePair<string, int>> wood)
        {
            // Null or empty wood shows nothing. Unknown items and counts of zero or less are left
            // out of the popup.
            if (Headless.Active || wood == null || wood.Count == 0) return;
            var got = new List<Popups.Got>(wood.Count);
            foreach (var stack in wood)
            {
                ItemData data = RpItemRegistry.Item(stack.Key);
                if (data != null && stack.Value > 0) got.Add(new Popups.Got(PixelUI.Pixels(data.ItemSprite), data.ItemName, stack.Value));
            }
            Popups.Items(Loc.T("From the tree"), got);
        }

        internal static void SendGained(ulong actor, TreeKey key, IReadOnlyList<KeyValuePair<string, int>> wood)
        {
            // Sent only by the deciding process while online.
            if (!Authority.Online || !Authority.Decides) return;
            PlayerSlot who = SlotOf(actor);
            // An actor no longer on the roster gets nothing.
            if (who == null) return;
            var w = new BitWriter(1280);
            TreeWire.WriteGained(w, key, wood);
            NetEvents.ToOwner(who, 189, w);
        }

        internal static void SendFall(TreeKey key, sbyte dir, bool slow, ulong faller)
        {
            if (!Authority.Online || !Authority.Decides) return;
            Character body = BodyOf(faller);
            NetId who = body != null ? NetEntities.IdOf(body.gameObject) : NetId.None;
            var w = new BitWriter(1280);
            TreeWire.WriteFall(w, key, dir, slow, who);
            // Every player within 40 units of the tree's foot hears the fall.
            NetEvents.ToRadius(new Vector2(key.FootX, key.FootY), 40f, 186, w);
        }

        // -------------------------------------------------------------- fixtures

        // Served: the authority's view of every tree that is not in its default
        // state, sent to the players around it. Watched: a client's fixture for
        // each shown tree, applying what the authority sends.
        private static readonly Dictionary<TreeKey, TreeFixture> Watched = new Dictionary<TreeKey, TreeFixture>();
        private static readonly Dictionary<TreeKey, TreeFixture> Served = new Dictionary<TreeKey, TreeFixture>();

        internal static void Serve(TreeKey key, TreeView view)
        {
            // A fixture is made only for a tree that leaves its default view. A default view for
            // an unserved tree is ignored.
            if (!Served.TryGetValue(key, out TreeFixture f))
            {
                if (view.IsDefault) return;
                f = new TreeFixture(key, view);
                Served[key] = f;
                Fixtures.Register(f);
            }
            f.View = view;
            Fixtures.Changed(f);
            // A view that returns to default is set and marked changed before the fixture is
            // dropped, so watchers get the return.
            if (!view.IsDefault) return;
            Fixtures.Unregister(f);
            Served.Remove(key);
        }

        // ----------------------------------------------------------------- chat

        internal static void Shout(Character who, TreeKey key)
        {
            // Nothing is shouted on a headless process or before a config is loaded.
            if (Headless.Active || who == null || Config == null) return;
            DialogueView.Say(who, Loc.T(Config.ShoutEn));
        }

        /// <summary>The axe turned away: the player's own words, said only for
        /// the local player and not repeated within four seconds.</summary>
        internal static void Say(Character who, FellDeny why)
        {
            string key = TreeWire.Words(why);
            if (key == null || Headless.Active || who is not PlayerMovement pm
                || pm == null || !PlayerMovement.Mine(pm))
                return;
            if (!TreeWire.WorthSaying(why, pm.InCombatMode, Config != null && Config.IsAxe(WoodlotWorld.ToolInHand(pm.GetComponent<CharacterInventory>()))))
                return;
            // The same refusal is said at most once per 4 unscaled seconds, so pause or time scale
            // does not stretch the gap. A different refusal is said at once.
            if (why == _lastDeny && Time.unscaledTime - _lastWord < 4f) return;
            _lastDeny = why;
            _lastWord = Time.unscaledTime;
            DialogueView.Say(pm, Loc.T(key));
        }
    }

    /// <summary>Runs the felling's clock every frame. Survives the scenes it is
    /// around.</summary>
    public class WoodcuttingRunner : MonoBehaviour
    {
        private void Update()
        {
            Woodcutting.Tick();
        }
    }

    /// <summary>Dev switch for the woodcutting: while enabled the felling is on,
    /// chopped with <see cref="woodcutting"/>, with stumps growing back as
    /// <see cref="growth"/> says and a key that runs the clock on.</summary>
    public class WoodcuttingTest : MonoBehaviour
    {
        [Tooltip("The Woodcutting skill the player chops with, 0-100 (the gamemode's skills give it in the RP world).")]
        [Range(0, 100)] public int woodcutting;

        private void OnEnable()
        {
            // Set before Begin so the first tick already sees it. Update keeps it current for
            // edits made during play.
            World.Growing.ForcedTrees = growth;
            Woodcutting.Begin();
            Woodcutting.SkillOf = _ => woodcutting;
        }

        private void OnDisable()
        {
            Woodcutting.SkillOf = null;
            Woodcutting.End();
            World.Growing.ForcedTrees = null;
        }

        private void Update()
        {
            World.Growing.ForcedTrees = growth;
            if (fastForwardKey != KeyCode.None && Input.GetKeyDown(fastForwardKey) && WorldClock.Instance != null)
            {
                // 1440 game minutes is one game day, which the tooltip gives as the time for a
                // stump to show shoots.
                WorldClock.Instance.Advance(fastForwardMinutes);
                Debug.Log($"[RP woodcutting] the clock ran on {fastForwardMinutes} game minutes");
            }
        }

        [Tooltip("Game minutes the clock jumps with the key below (a stump has shoots after a game day, a sapling after 2, a young tree after 4, the tree again after 6: 1440, 2880, 5760, 8640).")]
        public int fastForwardMinutes = 1440;

        [Tooltip("Stumps grow back here, as in the RP village (Feature.Growth); off, as the campaign would have it, a stump stays a stump. Takes effect at once, in play too; the stumps' alone (HusbandryTest has its own for the young beasts).")]
        public bool growth = true;

        [Tooltip("The key that runs the clock on. F7 is bound to nothing (F8 is the bug report, F9 the lighting's).")]
        public KeyCode fastForwardKey = KeyCode.F7;
    }
}
