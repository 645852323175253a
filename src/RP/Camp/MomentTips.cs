using Core;
using Modes.Rp;
using RP.Glue;
using RP.Items;
using UI.Pixel;
using UnityEngine;

namespace RP.Camp
{
    /// <summary>
    /// Opens a tip, once, when the player stands to gain by knowing it: fire, cooking, hides,
    /// fishing, poaching, building and work.
    /// </summary>
    /// <remarks>
    /// It only ever opens when nothing else has the screen, and it is asked by what the player
    /// carries: a striker and wood in the bag call for the fire page. Each tip is marked as seen
    /// when it opens, so the same note never comes back.
    /// </remarks>
    public sealed class MomentTips : MonoBehaviour
    {
        private const string Pref = "rp.tip.";

        public enum Tip : byte { Job, Poaching, Fire, Cooking, Fishing, Hides, Building }

        public static bool Seen(Tip tip)
        {
            // The key is "rp.tip." plus the enum member's name, for example "rp.tip.Fire".
            // Renaming a member makes that tip unseen again.
            return PlayerPrefs.GetInt(Pref + tip, 0) != 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // The cast makes the check use Unity's null, so a destroyed runner counts as gone.
            // With no screen to show tips on, no runner is made.
            if ((Object)_runner != null || Headless.Active) return;
            // Hidden and kept across scene loads, so one runner serves the whole session.
            var host = new GameObject("Moment Tips") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(host);
            _runner = host.AddComponent<MomentTips>();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _runner = null;

        /// <summary>A moment, not a heartbeat: the eligibility check walks the player's bag, and
        /// nothing it would ask has changed between two frames.</summary>
        private const float Every = 1f;

        /// <summary>Several teachable things turn up at once, one after another, and a page a
        /// second is not a player being taught but a player fed pages. Nothing opens for a while
        /// once one has: the next comes when there has been time for the first to be read.</summary>
        private const float Apart = 20f;

        private static MomentTips _runner;
        private float _due;
        /// <summary>
        /// Starts at Apart so the first tip may open on the first check.
        /// </summary>
        private float _since = Apart;

        private static readonly string[] Strikers = { "FlintAndSteel", "BowDrill" };
        private static readonly string[] Wood = { "Firewood", "Brushwood", "Log", "OakLog", "FirLog" };
        private static readonly string[] Materials =
        {
            "AshStaves", "WillowWithies", "Board", "ShingleBundle", "CoarseLinen", "NailBundle", "Log", "OakLog", "FirLog",
        };

        void Update()
        {
            // Unscaled time, so a paused or slowed game still counts down.
            _since += Time.unscaledDeltaTime;
            if ((_due -= Time.unscaledDeltaTime) > 0f) return;
            _due = Every;

            Player.Character body = Net.Roster.Local?.Body;
            if (!Campfires.Active || body == null || !body.IsAlive
                || _since < Apart || PixelGameHost.IsOpen || Popups.TipShown
                || PlayerPrefs.GetInt("rp.valleyTip", 0) == 0) return;

            Player.CharacterInventory inv = Player.CharacterInventory.Of(body);
            if (inv == null) return;
            // Enum order sets priority: Job is asked first and Building last. At most one tip
            // opens per check.
            for (Tip tip = Tip.Job; tip <= Tip.Building; tip = (Tip)((byte)tip + 1))
            {
                if (!Seen(tip) && Matters(tip, inv))
                {
                    // Marked and saved before it opens, so it stays seen even if the game quits
                    // with the page still up.
                    PlayerPrefs.SetInt(Pref + tip, 1);
                    PlayerPrefs.Save();
                    _since = 0f;
                    Popups.Tip(Pages(tip));
                    return;
                }
            }
        }

        /// <summary>Whether any of the ids is carried.</summary>
        private static bool Carries(Player.CharacterInventory inv, string[] ids)
        {
            foreach (string id in ids)
            {
                Player.ItemData item = RpItemRegistry.Item(id);
                // Ids missing from the registry are skipped rather than counted.
                if (item is not null && inv.AmountOf(item) > 0) return true;
            }
            return false;
        }

        /// <summary>Whether opening this one right now would not be wasted: the fire once there
        /// is a striker and wood, cooking once there is raw food, and so on.</summary>
        private static bool Matters(Tip tip, Player.CharacterInventory inv)
        {
            switch (tip)
            {
                case Tip.Job:
                    return JobsNet.MyJobs.Count > 0;
                case Tip.Fire:
                    return Carries(inv, Strikers) && Carries(inv, Wood);
                case Tip.Building:
                    // Logs count both as wood for the fire and as building material.
                    return Carries(inv, Materials);
                case Tip.Fishing:
                    return Carries(inv, new[] { "FishHooks" }) && Carries(inv, new[] { "HorsehairLine" });
                default:
                    // Cooking, Hides and Poaching are all answered by walking the rows of the bag.
                    foreach (Player.StackKey key in inv.Rows)
                    {
                        FoodEntry e = Food.EntryOf(key.Item);
                        if (e == null) continue;
                        ItemTag tag = Food.TagOf(key);
                        // Cooking only asks for a raw-kind piece that has never been cooked or
                        // kept.
                        if (tip == Tip.Cooking && e.Raw && (!tag.IsFood || tag.Fare == 0)) return true;
                        if (tip == Tip.Hides && e.Kind == FoodKind.Hide) return true;
                        if (tip == Tip.Poaching && tag.IsStolen
                            && (e.Kind == FoodKind.Fish || e.Kind == FoodKind.Meat || e.Kind == FoodKind.Fowl))
                            return true;
                    }
                    return false;
            }
        }

        /// <summary>What each is taught, with every key named as it is bound.</summary>
        public static PopupArt.TipPage[] Pages(Tip tip)
        {
            // Key caps are read when the page is built, so rebound controls show as they are now.
            string use = Controls.Cap(Control.UseItem);
            string act = Controls.Cap(Control.Interact);
            switch (tip)
            {
                case Tip.Fire:
                    return One("A fire", new[]
                    {
                        (use, "Use wood from your bag to lay a fire in front of you - out of doors, off the road and outside castle walls."),
                        (act, "Light it with flint, steel and tinder, and feed it more wood. Rain puts out a fire in the open."),
                        (null, "Six stones round it make the wood last longer and hold off the rain longer."),
                    });
                case Tip.Cooking:
                    return One("Cooking", new[]
                    {
                        (act, "At a lit fire or a house's hearth, roast meat and fish on a spit, or put them in a pot with peas, cabbage or grain."),
                        (null, "Take a roast off when it is brown. Half raw it can turn your stomach; left too long it burns."),
                        (use, "Raw meat and fish go off in a day or so. Salt from your bag keeps them for weeks, and so does smoking or drying."),
                    });
                case Tip.Building:
                {
                    // Pad or keyboard is chosen at the moment the page opens.
                    bool pad = MenuInput.Pad;
                    return One("Putting things up", new[]
                    {
                        (Controls.Cap(Control.Build), "Hold out a plan: a shelter, a fence, a shed or a work station."),
                        (pad ? Pad.Cap(PadButton.Left, ButtonCap.Mark.AxisX)
                             : Controls.KeyCap(KeyCode.Q) + " " + Controls.KeyCap(KeyCode.E), "Choose what to put up."),
                        (pad ? Pad.Cap(PadButton.North) : Controls.KeyCap(KeyCode.R), "Turn a fence or a gate."),
                        (pad ? Pad.Cap(PadButton.South) : Controls.KeyCap(KeyCode.Mouse0), "Put the site down where it shows green."),
                        (act, "Bring the site what it needs and work on it with your tools."),
                    });
                }
                case Tip.Hides:
                    return One("Hides", new[]
                    {
                        (use, "A raw hide rots in a few days. Rub salt into it, or hang it on a drying rack."),
                        (null, "Tanning takes days at a lime pit, a fleshing beam and a tanning vat. They stink, so they are built away from the villages."),
                    });
                case Tip.Fishing:
                    return One("Fishing", new[]
                    {
                        (act, "At the water's edge, with hooks, a line and bait: worms, bread or a small fish."),
                        (act, "Strike when the float goes under. Hold to draw the fish in, and let it run, or the line parts."),
                        (null, "The lord's waters need his leave: buy a letter from the gamekeeper on his rounds by the river."),
                    });
                case Tip.Poaching:
                    // Every key here is null, so the tuple type is written out: new[] cannot infer
                    // one from null alone.
                    return One("Poaching", new (string, string)[]
                    {
                        (null, "You took this without the lord's leave, so it is his. The gamekeeper and the watch call that theft."),
                        (null, "A week's leave to fish costs two groschen from the gamekeeper."),
                    });
                // Job falls to here.
                default:
                    return One("Work", new[]
                    {
                        (Controls.Cap(Control.Journal), "The job waits among your quests. Not done in two game days, it lapses."),
                        (Controls.Cap(Control.CycleInteraction), "When it is done, cycle to Ask about work with the one it is for, and they pay you."),
                    });
            }
        }

        private static PopupArt.TipPage[] One(string title, params (string, string)[] rows)
        {
            return new[] { new PopupArt.TipPage { Title = title, Rows = rows } };
        }
    }
}
