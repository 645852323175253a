/*
 * Registers the game's own nodes with a NodeKit and holds the step functions behind them. Hand
 * first pairs each type name used on pins with its runtime type in GraphTypes, then adds every
 * node with its pins and a step. Each step reads its inputs by pin index through Step, writes
 * outputs with s.Out, and reports unusable input with s.Problem instead of throwing. Every Pure
 * step here returns -1 and every Act step returns 0. Longer steps live in the private helpers
 * below Hand, which share LocalBody, AddressOf and the MostAtOnce cap.
 */
using System;
using System.Collections.Generic;
using static Core.Enums;
using Net;
using Net.Bodies;
using Player;
using Story;
using UI.Pixel;
using Audio;
using UnityEngine;

namespace Modding.Graphs
{
    /// <summary>
    /// The graph's own nodes for the game itself: people, items, health, effects, sounds, notes, story flags and quests.
    /// <para>
    /// Nodes that change the world are marked to run where the game is decided. People are found through Character
    /// and NpcBrain, not the player's own body, because a server has nobody's own body.
    /// </para></summary>
    public static class GameNodes
    {
        #region Names
        /// <summary>
        /// Category names each node is filed under; the "Text" category of Translate is written out
        /// in place instead.
        /// </summary>
        private const string PeopleCat = "People";
        private const string ItemsCat = "Items";
        private const string StoryCat = "Story";
        private const string LooksCat = "Sounds and looks";
        private const string WorldCat = "World";

        /// <summary>A person's body in the world: everybody (a guard, a friend), the player included.</summary>
        public const string CharacterType = "Player.Character";
        /// <summary>An NPC's mind: who greets, and who warns.</summary>
        public const string NpcType = "Player.NpcBrain";
        /// <summary>An item in the catalog: "item/Wood".</summary>
        public const string ItemType = "Player.ItemData";
        /// <summary>A quest in the catalog: "quest/h01".</summary>
        public const string QuestType = "Story.Quest";
        /// <summary>Anything with health to take: a person, an animal, something that breaks.</summary>
        public const string HealthType = "Damagable";
        /// <summary>Anything in the world: a thing from the catalog, or an item lying on the ground.</summary>
        public const string ObjectType = "UnityEngine.GameObject";

        /// <summary>
        /// Short names for the NodeSide passed to each Act: Auth for changes to the world, Every
        /// for speech and world sounds, Local for screen sounds and notes.
        /// </summary>
        private const NodeSide Auth = NodeSide.Authority;
        private const NodeSide Every = NodeSide.Everywhere;
        private const NodeSide Local = NodeSide.Local;

        // Every effect a node may offer, but Bandage and Stitch.
        private static readonly string[] Effects = Array.FindAll(NodeRules.Offered(typeof(Core.Enums.EffectType)),
            n => n != "Bandage" && n != "Stitch");

        /// <summary>The target of most of these.</summary>
        internal static PinDef Whom(string name = "who", string tip = null)
            => GraphNodes.In(name, PinKind.Object, null, CharacterType, tip);

        /// <summary>An item's entry in the catalog, by its "item/" name: the starting default is one the game always has.</summary>
        internal static PinDef Item(string name = "item")
            => GraphNodes.In(name, PinKind.Object, "item/BreadSlice", ItemType, "An item: \"item/BreadSlice\"");

        /// <summary>
        /// The type name given to the effect choice pins; the steps read the chosen value into the
        /// Core.Enums.EffectType enum through GraphEnum.
        /// </summary>
        private const string EffectType = "Core.Enums.EffectType";

        /// <summary>How many of anything one node deals in at most: a bigger amount becomes this.</summary>
        public const int MostAtOnce = 10000;
        #endregion

        /// <summary>Everything about the valley.</summary>
        public static void Hand(NodeKit kit)
        {
            // Called once for each quest node, so each one gets its own pin from GraphNodes.In.
            PinDef QuestPin() => GraphNodes.In("quest", PinKind.Object, null, QuestType, "A quest: \"quest/h01\"");

            // Pairs the type names that pins carry with the types they stand for;
            // "Player.PlayerMovement" has no constant of its own but is used by the two player
            // nodes.
            GraphTypes.Add(CharacterType, typeof(Character));
            GraphTypes.Add(NpcType, typeof(NpcBrain));
            GraphTypes.Add("Player.PlayerMovement", typeof(PlayerMovement));
            GraphTypes.Add(ItemType, typeof(ItemData));
            GraphTypes.Add(QuestType, typeof(Quest));
            GraphTypes.Add(HealthType, typeof(Damagable));
            GraphTypes.Add(ObjectType, typeof(GameObject));

            // LocalBody goes through Roster.Local with ?., so when there is no local player the
            // output holds Value.Obj(null).
            kit.Add(GraphNodes.Pure("get/Game.Player", "The player", PeopleCat, true,
                "This machine's own player (nothing on a server)",
                GraphNodes.Out("player", PinKind.Object, "Player.PlayerMovement")),
                (Step s) => { s.Out(0, Value.Obj(LocalBody())); return -1; });
            kit.Add(GraphNodes.Pure("get/Game.Players", "All players", PeopleCat, false,
                "Every player's body in the world", GraphNodes.Out("players", PinKind.List, "Player.PlayerMovement")),
                (Step s) =>
                {
                    // Null entries in PlayerBodies.All are skipped, so the list holds only bodies
                    // that are there.
                    List<Value> all = new List<Value>();
                    foreach (PlayerMovement p in PlayerBodies.All) if (p != null) all.Add(Value.Obj(p));
                    s.Out(0, Value.Of(all));
                    return -1;
                });
            kit.Add(GraphNodes.Pure("get/Game.CharactersNear", "People near", PeopleCat, true,
                "Everybody alive within so many metres of a place", GraphNodes.In("at", PinKind.Vector),
                GraphNodes.In("metres", PinKind.Float, 5f), GraphNodes.Out("people", PinKind.List, CharacterType)),
                CharactersNear);

            // The position comes from the input Value's own Vector3 conversion, so the "of" pin
            // takes any kind of value.
            kit.Add(GraphNodes.Pure("get/Game.Position", "Position of", WorldCat, true,
                "Where a person or thing is", GraphNodes.In("of", PinKind.Any), GraphNodes.Out("position", PinKind.Vector)),
                (Step s) => { s.Out(0, Value.Of(s.In(0).Vector3)); return -1; });
            kit.Add(GraphNodes.Pure("get/Game.Name", "Name of", WorldCat, false,
                "What a person or thing is called", GraphNodes.In("of", PinKind.Any), GraphNodes.Out("name", PinKind.Text)),
                (Step s) => { s.Out(0, Value.Of(s.In(0).Text)); return -1; });
            // AddressOf gives null for anything outside the catalog; ?? turns that into empty text
            // on the pin.
            kit.Add(GraphNodes.Pure("get/Game.ThingId", "Address of", WorldCat, false,
                "What a thing is in the catalog: \"thing/Longsword\", \"item/Bread\"",
                GraphNodes.In("of", PinKind.Any), GraphNodes.Out("address", PinKind.Text)),
                (Step s) => { s.Out(0, Value.Of(AddressOf(s.In(0).Object) ?? "")); return -1; });
            // A missing person reads as not alive rather than as a problem.
            kit.Add(GraphNodes.Pure("get/Game.IsAlive", "Is alive", PeopleCat, true,
                "Whether somebody is alive", Whom(), GraphNodes.Out("alive", PinKind.Bool)),
                (Step s) => { Character c = s.Obj<Character>(0); s.Out(0, Value.Of(c != null && c.IsAlive)); return -1; });
            kit.Add(GraphNodes.Pure("get/Game.Health", "Health of", PeopleCat, true,
                "How much health somebody (or something that breaks) has, and the most",
                GraphNodes.In("who", PinKind.Object, null, HealthType), GraphNodes.Out("health", PinKind.Float), GraphNodes.Out("most", PinKind.Float)),
                (Step s) =>
                {
                    // With nothing given, both health and most read 0.
                    Damagable d = s.Obj<Damagable>(0);
                    s.Out(0, Value.Of(d != null ? d.Health : 0f));
                    s.Out(1, Value.Of(d != null ? d.MaxHealth : 0f));
                    return -1;
                });
            kit.Add(GraphNodes.Pure("get/Game.Time", "Time of day", WorldCat, true,
                "The valley's clock: hour, minute, day", GraphNodes.Out("hour", PinKind.Int), GraphNodes.Out("minute", PinKind.Int),
                GraphNodes.Out("day", PinKind.Int), GraphNodes.Out("hours", PinKind.Float)),
                (Step s) =>
                {
                    // When there is no WorldClock instance, all four outputs read 0.
                    World.WorldClock clock = World.WorldClock.Instance;
                    s.Out(0, Value.Of(clock != null ? clock.Hour : 0));
                    s.Out(1, Value.Of(clock != null ? clock.Minute : 0));
                    s.Out(2, Value.Of(clock != null ? clock.Day : 0));
                    s.Out(3, Value.Of(clock != null ? clock.Hours : 0f));
                    return -1;
                });
            kit.Add(GraphNodes.Pure("get/Game.Online", "Online", WorldCat, false,
                "Whether the game is played online, and whether this machine decides it",
                GraphNodes.Out("online", PinKind.Bool), GraphNodes.Out("decides", PinKind.Bool)),
                (Step s) => { s.Out(0, Value.Of(Authority.Online)); s.Out(1, Value.Of(Authority.Decides)); return -1; });

            kit.Add(GraphNodes.Act("call/Game.GiveItem", "Give item", ItemsCat, Auth, true,
                "Puts so many of an item into somebody's bag", Whom(), Item(),
                GraphNodes.In("amount", PinKind.Int, 1), GraphNodes.Out("ok", PinKind.Bool)), GiveItem);
            kit.Add(GraphNodes.Act("call/Game.TakeItem", "Take item", ItemsCat, Auth, true,
                "Takes so many of an item out of somebody's bag, if they have them", Whom(), Item(),
                GraphNodes.In("amount", PinKind.Int, 1), GraphNodes.Out("ok", PinKind.Bool)), TakeItem);
            kit.Add(GraphNodes.Pure("get/Game.CountItem", "Count item", ItemsCat, true,
                "How many of an item somebody has", Whom(), Item(), GraphNodes.Out("count", PinKind.Int)),
                (Step s) =>
                {
                    // The count is capped at int.MaxValue before the cast to int, so a larger
                    // amount reads as int.MaxValue instead of wrapping; a missing person or item
                    // reads 0.
                    CharacterInventory inv = s.Obj<CharacterInventory>(0);
                    ItemData data = s.Obj<ItemData>(1);
                    s.Out(0, Value.Of(inv != null && data != null ? (int)Math.Min(int.MaxValue, inv.AmountOf(data)) : 0));
                    return -1;
                });
            kit.Add(GraphNodes.Act("call/Game.DropItem", "Drop item", ItemsCat, Auth, true,
                "Lays so many of an item on the ground at a place", Item(), GraphNodes.In("amount", PinKind.Int, 1),
                GraphNodes.In("at", PinKind.Vector), GraphNodes.Out("made", PinKind.Object, ObjectType)),
                (Step s) =>
                {
                    ItemData data = s.Obj<ItemData>(0);
                    // The amount is clamped to 1..MostAtOnce before the null check: 0 or -5 drops
                    // 1, and 25000 drops 10000.
                    int amount = Math.Max(1, Math.Min(MostAtOnce, s.Int(1)));
                    // With no item nothing is spawned and the "made" pin is left unwritten.
                    if (data == null) { s.Problem("no item to drop"); return 0; }
                    s.Out(0, Value.Obj(Net.Items.WorldItems.Spawn(data, amount, s.Vector2(2), default)));
                    return 0;
                });

            kit.Add(GraphNodes.Act("call/Game.Spawn", "Spawn thing", WorldCat, Auth, true,
                "Makes one of the catalog's things at a place: \"thing/Auger\"",
                GraphNodes.In("thing", PinKind.Object, "thing/Auger", ObjectType, "A thing: \"thing/Longsword\""),
                GraphNodes.In("at", PinKind.Vector), GraphNodes.Out("made", PinKind.Object, ObjectType)), Spawn);

            kit.Add(GraphNodes.Act("call/Game.Damage", "Hurt", PeopleCat, Auth, true,
                "Takes health off somebody (or something that breaks), as a blow from nowhere",
                GraphNodes.In("who", PinKind.Object, null, HealthType), GraphNodes.In("amount", PinKind.Float, 10f),
                Whom("by", "Who it is from, for quests and blame (may be nothing)")),
                (Step s) =>
                {
                    // Negative amounts become 0, the dead are left alone, and the blow is
                    // DamageType.True with a zero direction; the "by" pin may be null.
                    Damagable d = s.Obj<Damagable>(0);
                    if (d != null && !d.IsDead) d.Damage(Mathf.Max(0f, s.Float(1)), Vector2.zero, DamageType.True, 0f,
                        s.Obj<Character>(2));
                    return 0;
                });
            kit.Add(GraphNodes.Act("call/Game.Heal", "Heal", PeopleCat, Auth, true,
                "Gives somebody living health back, up to their most",
                GraphNodes.In("who", PinKind.Object, null, HealthType), GraphNodes.In("amount", PinKind.Float, 10f)),
                (Step s) =>
                {
                    // Health goes to min(most, health + amount), with a negative amount taken as
                    // 0: 80 of 100 healed by 30 gives 100, not 110.
                    Damagable d = s.Obj<Damagable>(0);
                    if (d != null && !d.IsDead && d.stats != null)
                        d.stats.SetHealth(Mathf.Min(d.stats.MaxHealth, d.stats.health + Mathf.Max(0f, s.Float(1))), false);
                    return 0;
                });
            kit.Add(GraphNodes.Act("call/Game.Kill", "Kill", PeopleCat, Auth, false,
                "Kills somebody (or breaks something) at once", GraphNodes.In("who", PinKind.Object, null, HealthType)),
                (Step s) =>
                {
                    // Invincible and already dead targets are skipped.
                    Damagable d = s.Obj<Damagable>(0);
                    if (d != null && !d.IsDead && !d.IsInvincible) d.Kill();
                    return 0;
                });
            kit.Add(GraphNodes.Act("call/Game.Teleport", "Move to", PeopleCat, Auth, true,
                "Puts somebody at a place at once", Whom(), GraphNodes.In("to", PinKind.Vector)), Teleport);
            kit.Add(GraphNodes.Act("call/Game.SetOnFire", "Set on fire", PeopleCat, Auth, true,
                "Sets somebody alight (or keeps them burning): they burn until it goes out or is put out", Whom()),
                (Step s) => { Character c = s.Obj<Character>(0); if (c != null) Burning.Ignite(c); return 0; });
            kit.Add(GraphNodes.Act("call/Game.PutOutFire", "Put out fire", PeopleCat, Auth, true,
                "Puts out the fire on somebody, if they are burning", Whom()),
                (Step s) =>
                {
                    Character c = s.Obj<Character>(0);
                    // Only a lit Burning component is put out; somebody without one is left as
                    // they are.
                    if (c != null && c.TryGetComponent(out Burning burning) && burning.IsLit) burning.PutOut();
                    return 0;
                });
            kit.Add(GraphNodes.Pure("get/Game.IsBurning", "Is burning", PeopleCat, false,
                "Whether somebody is on fire", Whom(), GraphNodes.Out("burning", PinKind.Bool)),
                (Step s) => { s.Out(0, Value.Of(Burning.IsBurning(s.Obj<Character>(0)))); return -1; });
            // The effect list leaves out Bandage and Stitch, as set in Effects.
            kit.Add(GraphNodes.Act("call/Game.GiveEffect", "Give effect", PeopleCat, Auth, true,
                "Changes somebody for so many seconds (0: until removed): faster, stronger, slower to tire... Instant health, extra health and instant damage happen at once.",
                Whom(), GraphNodes.Choice("effect", Effects, "MovementSpeedMultiplier", EffectType),
                GraphNodes.In("value", PinKind.Float, 20f, null, "Percent for the multipliers, points for health and skills"),
                GraphNodes.In("seconds", PinKind.Float, 30f)),
                (Step s) =>
                {
                    // Any seconds not above 0 is passed to AddEffect as -1, the node's "0: until
                    // removed".
                    CharacterStats stats = s.Obj<CharacterStats>(0);
                    float seconds = s.Float(3);
                    // With nobody given, the problem is reported and no effect is added.
                    if (stats == null) { s.Problem("\"Give effect\" was given nobody"); return 0; }
                    stats.AddEffect(GraphEnum<Core.Enums.EffectType>.Read(s.In(1)), s.Float(2), seconds > 0f ? seconds : -1f);
                    return 0;
                });
            kit.Add(GraphNodes.Act("call/Game.RemoveEffect", "Remove effect", PeopleCat, Auth, false,
                "Takes every effect of a kind off somebody", Whom(), GraphNodes.Choice("effect", Effects, "MovementSpeedMultiplier", EffectType)),
                (Step s) =>
                {
                    CharacterStats stats = s.Obj<CharacterStats>(0);
                    // Unlike Give effect, removing from nobody does nothing and reports nothing.
                    if (stats == null) return 0;
                    stats.RemoveEffect(GraphEnum<Core.Enums.EffectType>.Read(s.In(1)));
                    return 0;
                });

            kit.Add(GraphNodes.Act("call/Game.Bark", "Bark", PeopleCat, Auth, false,
                "Somebody says something of their own for a situation (\"greet\", \"warn\") if they may now",
                GraphNodes.In("who", PinKind.Object, null, NpcType), GraphNodes.In("situation", PinKind.Text, "greet"),
                GraphNodes.In("urgent", PinKind.Bool, false), GraphNodes.Out("said", PinKind.Bool)),
                (Step s) =>
                {
                    // With no NpcBrain, && skips BarkCaller.Remark and "said" reads false.
                    NpcBrain npc = s.Obj<NpcBrain>(0);
                    s.Out(0, Value.Of(npc != null && BarkCaller.Remark(npc, s.Text(1), s.Bool(2))));
                    return 0;
                });

            kit.Add(GraphNodes.Act("call/Game.Say", "Say", PeopleCat, Every, true,
                "Words over somebody's head, in passing", Whom(), GraphNodes.In("text", PinKind.Text, "God be with you.")),
                (Step s) =>
                {
                    Character who = s.Obj<Character>(0);
                    string text = s.Text(1);
                    // The text is translated with Core.Loc.T before it is shown, and empty text or
                    // nobody shows nothing.
                    if (who != null && !string.IsNullOrEmpty(text)) DialogueView.Say(who, Core.Loc.T(text));
                    return 0;
                });

            kit.Add(GraphNodes.Act("call/Game.PlaySound", "Play sound", LooksCat, Every, true,
                "A sound in the world: a file of the mod (\"sfx/bell.wav\") or one of the game's sets (\"World/Coins\")",
                GraphNodes.In("sound", PinKind.Text, "sfx/sound.wav"), GraphNodes.In("at", PinKind.Vector),
                GraphNodes.In("volume", PinKind.Float, 1f), GraphNodes.In("metres", PinKind.Float, 12f)), PlaySound);
            kit.Add(GraphNodes.Act("call/Game.PlayScreenSound", "Play screen sound", LooksCat, Local, false,
                "A sound on the screen, heard the same wherever the player is: a file of the mod or one of the game's sets",
                GraphNodes.In("sound", PinKind.Text, "UI/Paper/Slide"), GraphNodes.In("volume", PinKind.Float, 1f)),
                (Step s) =>
                {
                    // A clip the mod has comes first; only a name that is not a file is tried as
                    // one of the game's sets, so a mod file with no clip plays nothing and, unlike
                    // PlaySound, reports nothing.
                    string name = s.Text(0);
                    AudioClip clip = GraphMedia.Clip(s.ModId, name);
                    // Volume is clamped to 0..1 and the sound goes on AudioBus.Interface instead
                    // of the world bus.
                    if (clip != null) AudioManager.SpawnSound(clip, default, false, 15f, Mathf.Clamp01(s.Float(1)), false, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.Interface, false, false);
                    else if (!GraphMedia.IsFile(name)) GameSounds.UI(name, Mathf.Clamp01(s.Float(1)), 1f);
                    return 0;
                });

            kit.Add(GraphNodes.Act("call/Game.ShowNote", "Show note", LooksCat, Local, true,
                "A note across the top of a player's screen: a slip, or a place's scroll", GraphNodes.In("text", PinKind.Text, "A note"),
                GraphNodes.In("line", PinKind.Text, "", null, "A second, smaller line (may be empty)"),
                GraphNodes.Choice("style", new[] { "Slip", "Place" }, "Slip", null), Whom("player", "Whose screen; nothing for this machine's player")),
                ShowNote);

            kit.Add(GraphNodes.Pure("text/Translate", "Translate", "Text", false,
                "The text in the player's language, where the game or a mod's text pack has it", GraphNodes.In("text", PinKind.Text),
                GraphNodes.Out("result", PinKind.Text)), (Step s) => { s.Out(0, Value.Of(Core.Loc.T(s.Text(0)))); return -1; });

            // Reads through StoryFlags.Get; the description gives 0 for a flag never set.
            kit.Add(GraphNodes.Pure("get/Game.Flag", "Story flag", StoryCat, true,
                "A story flag's number (0 when never set)", GraphNodes.In("flag", PinKind.Text, "my_flag"),
                GraphNodes.Out("value", PinKind.Int)), (Step s) => { s.Out(0, Value.Of(StoryFlags.Get(s.Text(0)))); return -1; });
            kit.Add(GraphNodes.Act("call/Game.SetFlag", "Set story flag", StoryCat, Auth, true,
                "Sets a story flag the dialogues and quests read", GraphNodes.In("flag", PinKind.Text, "my_flag"),
                GraphNodes.In("value", PinKind.Int, 1)), (Step s) => { StoryFlags.Set(s.Text(0), s.Int(1)); return 0; });
            kit.Add(GraphNodes.Act("call/Game.AddToFlag", "Add to story flag", StoryCat, Auth, false,
                "Adds to a story flag's number", GraphNodes.In("flag", PinKind.Text, "my_flag"),
                GraphNodes.In("amount", PinKind.Int, 1)), (Step s) => { StoryFlags.Add(s.Text(0), s.Int(1)); return 0; });

            kit.Add(GraphNodes.Act("call/Game.StartQuest", "Start quest", StoryCat, Auth, true,
                "Starts a quest at a stage (the first is 0)", QuestPin(), GraphNodes.In("stage", PinKind.Int, 0)),
                (Step s) => { Quest q = s.Obj<Quest>(0); if (q != null) QuestLog.Start(q, Math.Max(0, s.Int(1))); else s.Problem("no quest to start"); return 0; });
            kit.Add(GraphNodes.Act("call/Game.AdvanceQuest", "Advance quest", StoryCat, Auth, true,
                "Moves a quest on to its next stage, or ends it after the last", QuestPin()),
                (Step s) => { Quest q = s.Obj<Quest>(0); if (q != null) QuestLog.NextStage(q); return 0; });
            kit.Add(GraphNodes.Act("call/Game.SetQuestStage", "Set quest stage", StoryCat, Auth, false,
                "Puts a quest at a stage, starting it if needed", QuestPin(), GraphNodes.In("stage", PinKind.Int, 0)),
                (Step s) => { Quest q = s.Obj<Quest>(0); if (q != null) QuestLog.SetStage(q, Math.Max(0, s.Int(1))); return 0; });
            kit.Add(GraphNodes.Act("call/Game.QuestProgress", "Quest progress", StoryCat, Auth, false,
                "Counts towards one of a quest's objectives", QuestPin(), GraphNodes.In("objective", PinKind.Text), GraphNodes.In("amount", PinKind.Int, 1)),
                (Step s) => { Quest q = s.Obj<Quest>(0); if (q != null) QuestLog.AddProgress(q, s.Text(1), s.Int(2)); return 0; });
            // "failed" picks QuestLog.Fail, otherwise QuestLog.Complete.
            kit.Add(GraphNodes.Act("call/Game.EndQuest", "End quest", StoryCat, Auth, false,
                "Ends a quest done or failed", QuestPin(), GraphNodes.In("failed", PinKind.Bool, false)),
                (Step s) => { Quest q = s.Obj<Quest>(0); if (q != null) { if (s.Bool(1)) QuestLog.Fail(q); else QuestLog.Complete(q); } return 0; });
            kit.Add(GraphNodes.Pure("get/Game.Quest", "Quest state", StoryCat, true,
                "Where a quest is: its stage, and whether it is going, done or failed", QuestPin(),
                GraphNodes.Out("stage", PinKind.Int), GraphNodes.Out("status", PinKind.Enum, "Story.QuestStatus"), GraphNodes.Out("active", PinKind.Bool)),
                (Step s) =>
                {
                    // The status goes out as the enum's name in text, and as empty text when no
                    // quest is given.
                    Quest q = s.Obj<Quest>(0);
                    s.Out(0, Value.Of(q != null ? QuestLog.StageOf(q) : 0));
                    s.Out(1, Value.Of(q != null ? QuestLog.StatusOf(q).ToString() : ""));
                    s.Out(2, Value.Of(q != null && QuestLog.IsActive(q)));
                    return -1;
                });
        }

        /// <summary>The body of the player this machine plays: nothing for a server.</summary>
        private static Character LocalBody() => Roster.Local?.Body;

        /// <summary>Every living body within a radius of a place.</summary>
        private static int CharactersNear(Step s)
        {
            // The place is read as a Vector2, so depth on the z axis plays no part in the
            // distance.
            Vector2 at = s.Vector2(0);
            // Negative metres become 0, which keeps only people standing exactly on the spot.
            float far = Mathf.Max(0f, s.Float(1));
            List<Value> people = new List<Value>();
            List<Character> all = Character.All;
            // The work is passed to s.Spend as one unit for each 16 characters scanned, by integer
            // division: 40 characters give 2, and fewer than 16 give 0.
            s.Spend(all.Count / 16);
            // Squared distance is compared with metres squared: for 5 metres the limit is 25, and
            // somebody 3 across and 4 up is at 9 + 16 = 25 and is kept, as the test is <=.
            foreach (Character c in all) if (c != null && c.IsAlive && ((Vector2)c.transform.position - at).sqrMagnitude <= far * far) people.Add(Value.Obj(c));
            s.Out(0, Value.Of(people));
            return -1;
        }

        /// <summary>What an object is called in the catalog: an item or a quest by its name, a pickup by its item's,
        /// a thing by its prefab's. Nothing when it is none of these.</summary>
        internal static string AddressOf(object o)
        {
            // Items and quests match first by type; any other object is tried as a pickup before
            // as a plain GameObject, so an item lying on the ground gives its item's name, not a
            // thing address.
            switch (o)
            {
                case ItemData item: return Saving.Content.Id(item);
                case Quest quest: return Saving.Content.Id(quest);
                default:
                    ItemData held = Objects.As<ItemPickup>(o)?.ItemData;
                    if (held != null) return Saving.Content.Id(held);
                    GameObject made = Objects.As<GameObject>(o);
                    return made != null ? Saving.Content.ThingId(made) : null;
            }
        }

        /// <summary>
        /// Gives through the bag; "ok" is what AddItem's first value says.
        /// </summary>
        private static int GiveItem(Step s)
        {
            CharacterInventory inv = s.Obj<CharacterInventory>(0);
            ItemData data = s.Obj<ItemData>(1);
            int wanted = s.Int(2);

            bool ok = false;
            // The problem names whichever is missing, the person first; an amount of 0 or less
            // gives "ok" false with no problem and nothing added.
            if (inv == null || data == null) s.Problem(inv == null ? "nobody to give it to" : "no item to give");
            else if (wanted > 0) ok = inv.AddItem(data, (uint)Math.Min(MostAtOnce, wanted)).Item1;

            s.Out(0, Value.Of(ok));
            return 0;
        }

        /// <summary>
        /// Takes all or nothing: nothing is removed unless the bag already holds at least the
        /// amount asked.
        /// </summary>
        private static int TakeItem(Step s)
        {
            CharacterInventory inv = s.Obj<CharacterInventory>(0);
            ItemData data = s.Obj<ItemData>(1);
            int wanted = s.Int(2);

            bool ok = false;
            // The held check uses the full amount asked while at most MostAtOnce is removed:
            // asking for 20000 out of 20000 removes 10000.
            if (inv != null && data != null && wanted > 0 && inv.AmountOf(data) >= wanted)
                ok = inv.RemoveItem(data, (uint)Math.Min(MostAtOnce, wanted)).Item1;

            s.Out(0, Value.Of(ok));
            return 0;
        }

        private static int Spawn(Step s)
        {
            // Takes only the catalog's own prefab for a thing.
            GameObject prefab = s.Obj<GameObject>(0);
            string name = prefab != null ? Saving.Content.ThingId(prefab) : null;
            // The object must have a thing id and be the very prefab the catalog holds under that
            // id; anything else, such as an object already in the world, is refused with a
            // problem.
            if (name == null || Saving.Content.Prefab(name) != prefab) { s.Problem("\"Spawn thing\" makes the catalog's things only: \"thing/Barrel\""); return 0; }
            // The thing is made at the given place with the default value for SpawnThing's third
            // argument and null for its fourth.
            s.Out(0, Value.Obj(Net.Items.WorldItems.SpawnThing(prefab, s.Vector2(1), default, null)));
            return 0;
        }

        private static int Teleport(Step s)
        {
            // Moves a person at once; nobody given does nothing.
            Character who = s.Obj<Character>(0);
            Vector2 to = s.Vector2(1);
            if (who == null) return 0;
            // A remote player is steered, not moved: the next frame would undo it. Seat them on the new spot instead.
            if (who is PlayerMovement && who.NetMode != BodyMode.Local && who.Driver is FollowDriver follow)
            { follow.Teleport(to, Net.Wire.CorrectionReason.Teleport); return 0; }
            // The velocity is zeroed so the body does not keep its old motion, and the transform
            // is set too, keeping its own z, so the new spot shows at once.
            if (who.rb != null) { who.rb.position = to; who.rb.linearVelocity = Vector2.zero; }
            who.transform.position = new Vector3(to.x, to.y, who.transform.position.z);
            return 0;
        }

        /// <summary>
        /// Plays a world sound at a place, heard within a range.
        /// </summary>
        private static int PlaySound(Step s)
        {
            string name = s.Text(0);
            Vector2 at = s.Vector2(1);
            // Volume is clamped to 0..1 and range to 0.5..200 metres: 500 becomes 200 and 0
            // becomes 0.5.
            float volume = Mathf.Clamp01(s.Float(2));
            float far = Mathf.Clamp(s.Float(3), 0.5f, 200f);
            AudioClip clip = GraphMedia.Clip(s.ModId, name);
            // A mod clip plays first; a file name with no clip is reported; any other name goes to
            // the game's sound sets.
            if (clip != null) AudioManager.SpawnSound(clip, at, true, far, volume, false, 0.9f, 1.1f, 1f, false, true, null, 1f, AudioBus.World, false, true);
            else if (GraphMedia.IsFile(name)) s.Problem("no sound \"" + name + "\" in the mod (or it is not typed in on a node)");
            else GameSounds.At(name, at, volume, far, AudioBus.World);
            return 0;
        }

        /// <summary>
        /// Shows a note on this machine's screen only.
        /// </summary>
        private static int ShowNote(Step s)
        {
            Character who = s.Obj<Character>(3);
            // A note for another player stops here; on a server LocalBody is null, so a note there
            // shows only when no player is given.
            if (who != null && who != LocalBody()) return 0;
            string title = Core.Loc.T(s.Text(0));
            // An empty second line becomes null and is not translated; a line with text is.
            string more = s.Text(1); more = string.IsNullOrEmpty(more) ? null : Core.Loc.T(more);
            // Only the exact text "Place" picks the place scroll; anything else shows a slip.
            if (s.Text(2) == "Place") Popups.Area(title, more);
            else Popups.Passing(title, more);
            return 0;
        }
    }
}
