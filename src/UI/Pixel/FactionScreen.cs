/*
 * Runs one persistent faction window that Ensure creates on demand and Update drives each frame:
 * Build refills the rows for the current page, Read turns pointer, keyboard and pad input into row
 * moves, turns and choices, and Paint hands the rows to FactionPaint. Rows and their actions live
 * in two parallel lists, _rows for what is drawn and _entries for what choosing does, so every Add
 * pushes to both. Requests from outside arrive through statics: OpenArms hands in a look and a
 * taker, OpenSheet hands in a page builder, and Finish clears both. Network replies come back
 * through Then, which acts only while the screen is open.
 */
using System;
using System.Collections.Generic;
using Modes;
using Modes.Rp;
using Player;
using UnityEngine;

namespace UI.Pixel
{
    /// <summary>The faction screen in the pixel skin: founding, asking to join, the roster and its ranks,
    /// the requests, alliances, safe-conducts and the letters carried. It also hosts a handed look to
    /// restyle (`OpenArms`) and pages built elsewhere (`OpenSheet`).</summary>
    public sealed class FactionScreen : MonoBehaviour
    {
        #region Surface

        /// <summary>
        /// Sort order used for both the pixel surface in Awake and the modal stack in Begin.
        /// </summary>
        const int Order = 38;
        /// <summary>
        /// Seconds a Say line stays visible, measured in unscaled time so the line still expires
        /// while the game is paused.
        /// </summary>
        const float SaidFor = 5f;

        /// <summary>
        /// Letter kinds passed to FactionNet.Write: Pick writes the first two and Conduct writes
        /// the third.
        /// </summary>
        const byte AllianceLetter = 1, EndLetter = 2, ConductLetter = 3;
        /// <summary>
        /// Actions passed to FactionNet.Letter for a carried letter, chosen on the Letters page.
        /// </summary>
        const byte SealIt = 1, TearIt = 2;

        /// <summary>
        /// The one live screen. Awake sets it, and OnDestroy clears it only if it still points at
        /// that component.
        /// </summary>
        static FactionScreen _instance;
        /// <summary>
        /// Set by Offer so that a later Update, once the world is free, opens the choice page a
        /// single time for a player in no faction.
        /// </summary>
        static bool _offered;

        /// <summary>
        /// Clears the statics at subsystem registration so a new play session does not start with
        /// the last session's screen or offer.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _instance = null;
            _offered  = false;
        }

        /// <summary>
        /// Created in Awake and destroyed in OnDestroy; Paint draws into it each frame.
        /// </summary>
        PixelSurface _surface;
        /// <summary>
        /// FactionPaint.Paint fills this with the rectangles it drew. Read runs before Paint within
        /// Update, so hit tests always use the previous frame's layout.
        /// </summary>
        readonly FactionPaint.Drawn _drawn = new FactionPaint.Drawn();
        /// <summary>
        /// Parallel to _entries: index i in each list describes the same row.
        /// </summary>
        readonly List<FactionPaint.Row> _rows = new List<FactionPaint.Row>();
        readonly List<Entry> _entries = new List<Entry>();
        /// <summary>
        /// Carried fills this with the body's letters; the Mine page shows their count and the
        /// Letters page lists them.
        /// </summary>
        readonly List<(StackKey key, FactionLetter letter)> _letters = new List<(StackKey, FactionLetter)>();
        /// <summary>
        /// The faction name typed on the Found page; Go clears it each time that page is entered.
        /// </summary>
        readonly TextLine _name = new TextLine(24);
        readonly TextEntry _entry = new TextEntry();
        /// <summary>
        /// The acts of the row whose menu is open. Choose sets it and it is kept after the menu
        /// closes, so Paint and Unask can still read it.
        /// </summary>
        List<FactionPaint.Act> _acts;

        Page _page;
        bool _open, _menu, _asking;
        /// <summary>
        /// _row is the lit row and _top the first drawn row as Paint reports it back. _act is the
        /// lit act in a menu, or -1 for No and -2 for Yes while asking. _asked is the act waiting
        /// for confirmation.
        /// </summary>
        int _row, _top, _act, _asked;
        string _title, _sub, _note, _menuTitle, _said;
        /// <summary>
        /// Set only by the Mine page; Build clears it every frame.
        /// </summary>
        PixelPaint _shield;
        float _saidUntil;
        /// <summary>
        /// The look edited on Found and Arms. Go replaces it with a fresh or copied look, so edits
        /// never reach the source until they are taken.
        /// </summary>
        Modes.Brawl.Arms _look = FactionLook.Fresh();
        /// <summary>
        /// An index into FactionNet.ConductDays, not a day count; it keeps its value between visits
        /// to the Conduct page.
        /// </summary>
        int _days = 1;
        /// <summary>
        /// Pointer position from the last frame; Read compares against it to tell a moving mouse
        /// from a still one.
        /// </summary>
        Vector3 _mouseWas;
        /// <summary>
        /// Cursor lock saved by Begin and restored by Finish.
        /// </summary>
        CursorLockMode _lockWas;

        /// <summary>The arms handed to `OpenArms`, who takes the result, and the palette to
        /// paint them from.</summary>
        static Modes.Brawl.Arms _ownLook;
        /// <summary>
        /// Also marks the arms mode: OwnArms is true exactly while this is set.
        /// </summary>
        static Action<Modes.Brawl.Arms> _ownTake;
        static byte[] _ownPalette;

        /// <summary>
        /// True only while a screen exists and has not been finished; Finish keeps the object and
        /// only hides it.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._open;
        /// <summary>
        /// The faction pages need factions in play, a local player and a body. Handed looks and
        /// sheets check narrower conditions in Update.
        /// </summary>
        public static bool CanOpen => FactionWorld.Active && Net.Authority.HasLocalPlayer && Net.Roster.Local?.Body != null;
        #endregion

        #region Entry points

        /// <summary>
        /// Hooks the treasury before the first scene loads, so the hook is already in place when
        /// any treasury opens.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // The own faction's treasury, opened by the local body, opens this screen.
            Interaction.Treasury.Opened = (faction, who) =>
            {
                // Treasuries of other factions are ignored, and so are openings by any body other
                // than the local player's.
                if (faction == FactionView.Mine && who != null) { if (who == Net.Roster.Local?.Body) Open(); }
            };
        }

        /// <summary>Adds the faction's line to the pause menu while factions are in play.</summary>
        public static void AddPauseEntry(List<MenuEntry> into)
        {
            // Outside faction play no entry is added. Inside it, the entry greys out through
            // Enabled whenever CanOpen fails.
            if (into == null || !FactionWorld.Active) return;
            into.Add(new MenuEntry
            {
                Label    = "Faction",
                Order    = 49,
                Enabled  = () => CanOpen,
                Chosen   = Open,
            });
        }

        public static void Open()
        {
            if (!CanOpen) return;
            Ensure();
            // A second Open while the screen is up keeps the current page instead of stacking
            // another modal. A member lands on Mine and anyone else on Choice.
            if (_instance._open) return;
            _instance.Begin(FactionView.InFaction ? Page.Mine : Page.Choice);
        }

        // The dyes a look is stepped through: the ones handed to `OpenArms`, else the faction's own.
        static byte[] Palette => OwnArms && _ownPalette != null ? _ownPalette : FactionLook.Tinctures;

        /// <summary>Opens the arms page on a look that is not the faction's: what is taken goes to
        /// `take`, and nothing of the faction's is touched. `palette` gives the dyes to choose from.</summary>
        public static void OpenArms(Modes.Brawl.Arms current, Action<Modes.Brawl.Arms> take, byte[] palette = null)
        {
            _ownPalette = palette; // before Ensure: an already-up screen rebuilds its rows on Begin
            // Headless runs, a missing taker or a missing body leave the screen untouched.
            if (Core.Headless.Active || take == null || Net.Roster.Local?.Body == null) return;
            Ensure();
            // An open screen is finished first, so its modal and cursor state are restored before
            // Begin saves them again.
            if (_instance._open) _instance.Finish();
            _ownLook = current;
            _ownTake = take;
            // Go works on a copy of _ownLook, so the caller's look is not edited in place.
            _instance.Begin(Page.Arms);
        }

        /// <summary>
        /// The arms page is on a handed look exactly while a taker is set; Finish and OpenSheet
        /// clear the taker.
        /// </summary>
        static bool OwnArms => _ownTake != null;

        // A sheet wearing the window (`OpenSheet`): its body and buttons are rows, its closing
        // its own.
        static bool OwnSheet => _sheetBuild != null;

        /// <summary>
        /// Set by OpenSheet and cleared by Finish. Build calls it every frame to refill the rows.
        /// </summary>
        static Action<Sheet> _sheetBuild;
        /// <summary>
        /// May be null; in that case only the loss of the body closes the sheet.
        /// </summary>
        static Func<bool> _sheetStays;
        /// <summary>
        /// One shared Sheet; Build points it at the live screen before each fill.
        /// </summary>
        static readonly Sheet _sheet = new Sheet();

        /// <summary>Opens the screen on a page that `build` fills; it closes once `stays` says no or
        /// the body is gone.</summary>
        public static void OpenSheet(Action<Sheet> build, Func<bool> stays)
        {
            // As with OpenArms, nothing opens in headless runs or without a body.
            if (Core.Headless.Active || build == null || Net.Roster.Local?.Body == null) return;
            Ensure();
            if (_instance._open) _instance.Finish();
            _sheetBuild = build;
            _sheetStays = stays;
            // Clears any handed look so OwnArms cannot also be true while the sheet is up.
            _ownTake = null;
            _instance.Begin(Page.Sheet);
        }

        public static void Close()
        {
            // Does nothing when no screen exists or the screen is already closed.
            if (_instance != null && _instance._open) _instance.Finish();
        }

        public static void Offer()
        {
            // The flag alone opens nothing; Update opens the choice page once its conditions
            // allow.
            _offered = true;
            Ensure();
        }

        static void Ensure()
        {
            // At most one screen is ever created, and headless runs create none.
            if (_instance != null || Core.Headless.Active) return;
            var go = new GameObject("Faction Screen");
            // The screen survives scene loads, along with the statics that point at it.
            DontDestroyOnLoad(go);
            // AddComponent runs Awake at once on an active object, so _instance is set before
            // Ensure returns, which Open and OpenArms rely on.
            go.AddComponent<FactionScreen>();
        }

        /// <summary>A faction's arms drawn as the small shield beside its name.</summary>
        public static PixelPaint ShieldOf(Modes.Brawl.Arms look) => FactionPaint.Shield(look, 30, 36);
        #endregion

        #region Life

        void Awake()
        {
            // Registers itself as the instance and builds its surface under its own transform.
            _instance = this;
            _surface  = new PixelSurface("Faction", Order, transform);
        }

        void OnDestroy()
        {
            // An open screen is finished first, so the modal and cursor are restored before the
            // surface goes away.
            if (_open) Finish();
            _surface?.Destroy();
            // Only the registered instance clears the static, so a second component cannot unset
            // it.
            if (_instance == this) _instance = null;
        }

        void Begin(Page page)
        {
            // Enters a page and takes the modal slot. The current cursor lock is remembered before
            // the cursor is freed, so Finish can put it back.
            _open    = true;
            _menu    = _asking = false;
            // Go builds the first page before the modal opens.
            Go(page);
            Modal.Open(this, Order);
            _lockWas = Cursor.lockState;
            Cursor.lockState = CursorLockMode.None;
            _mouseWas = Core.Pointer.At;
            Audio.GameSounds.UI("UI/Paper/Unfold");
        }

        void Finish(bool back = false)
        {
            // Undoes everything Begin and the entry points set up: menu state, handed look, sheet
            // builder, text focus, modal and cursor. The back flag is passed on to Modal.Close.
            _open = _menu = _asking = false;
            _ownTake = null;
            _sheetBuild = null;
            _sheetStays = null;
            _entry.Release();
            Modal.Close(this, back);
            Cursor.lockState = _lockWas;
            NetScreens.Closed();
            _surface.Hide();
        }

        void Go(Page page)
        {
            // Changing page resets the selection and scroll and closes any menu. Found starts a
            // blank name and look; Arms starts from a copy of the handed look or the faction's
            // own, or a fresh look when neither exists.
            _page = page;
            _row  = _top = 0;
            _menu = _asking = false;
            if (page == Page.Found) { _name.Clear(); _look = FactionLook.Fresh(); }
            else if (page == Page.Arms)
                _look = ((OwnArms ? _ownLook : FactionView.Get(FactionView.Mine)?.Look) ?? FactionLook.Fresh()).Copy();
            // Build runs here as well as in Update, so the Skip below sees the new page's rows.
            Build();
            Skip(1); // the first row a pick may be
            Audio.GameSounds.UI("UI/Paper/Slide");
        }

        void Back()
        {
            // Going back climbs one level: Found and Join return to Choice, the letter and
            // alliance pages return to Mine, and top pages, sheets and handed arms close the
            // screen.
            switch (_page)
            {
                case Page.Found or Page.Join: Go(Page.Choice); break;
                case Page.Arms: if (!OwnArms) Go(Page.Mine); else Finish(back: true); break;
                case Page.Sheet: Finish(back: true); break;
                case Page.Offer or Page.Renounce or Page.Conduct or Page.Letters: Go(Page.Mine); break;
                default: Finish(back: true); break;
            }
        }

        /// <summary>Shows a line under the rows for a few seconds.</summary>
        void Say(string text)
        {
            _said      = text;
            _saidUntil = Time.unscaledTime + SaidFor;
        }

        /// <summary>A reply handler: a refusal is said on the page it was asked from, an acceptance
        /// goes on to `next` and says `done`.</summary>
        System.Action<string> Then(string done, Page? next = null) => why =>
        {
            // A reply that arrives after the screen has closed does nothing.
            if (!_open) return;
            // A non-null reason is a refusal key; it is translated and said without leaving the
            // page.
            if (why != null) { Say(Core.Loc.T(why)); return; }
            // The page change comes before Say, and Go does not clear _said, so the line shows on
            // the new page.
            if (next.HasValue) Go(next.Value);
            if (done != null) Say(done);
        };
        #endregion

        #region Frame

        void Update()
        {
            // While closed, only the offer is watched. The offer is spent once the world is free,
            // and it opens the choice page only for a player still in no faction.
            if (!_open) { if (_offered && CanOpen && NetScreens.WorldFree && !LoadingScreen.IsUp) { _offered = false; if (!FactionView.InFaction) Begin(Page.Choice); } return; }
            // Each mode has its own closing rule: a sheet closes when the body goes or stays says
            // no, a handed look closes when the body goes, and the faction pages close whenever
            // CanOpen fails.
            if (OwnSheet ? (Net.Roster.Local?.Body == null || (_sheetStays != null && !_sheetStays())) : OwnArms ? Net.Roster.Local?.Body == null : !CanOpen) { Finish(); return; }

            bool inFaction = FactionView.InFaction;
            if (!OwnArms && !OwnSheet) // a handed look or sheet keeps its page
            {
                // Relies on Page order: Choice, Found and Join come before Mine, so joining moves
                // the screen to Mine and leaving moves it back to Choice.
                if (inFaction && _page <= Page.Join) Go(Page.Mine);
                else if (!inFaction && _page >= Page.Mine) Go(Page.Choice);
            }
            // Rows are rebuilt every frame before Read, so rosters, asks and letters follow
            // FactionView and input acts on current rows.
            Build();

            // Input is read only while no other menu takes the screen.
            if (Modal.Reads(this) && !PauseMenu.IsOpen && !LoadingScreen.IsUp && !ReportWindow.IsOpen) Read();
            // Read may have finished the screen, and then Paint is skipped.
            if (_open) Paint();
        }
        #endregion

        #region Rows and pages

        void Add(FactionPaint.Row row, Entry entry = default)
        {
            // Every row gets an entry, a default one when none is given, so both lists stay
            // index-aligned.
            _rows.Add(row);
            _entries.Add(entry);
        }

        void Header(string label) => Add(new FactionPaint.Row { Kind = FactionPaint.RowKind.Header, Label = label });

        void Build()
        {
            // Rebuilds both lists from scratch. Title, subtitle and shield are reset first, so a
            // page sets only what it needs.
            _rows.Clear();
            _entries.Clear();
            _title = "Faction";
            _sub   = null;
            _shield = null;
            string footnote = null;
            switch (_page)
            {
                case Page.Choice: Choice(); break;
                case Page.Found:  footnote = Found(); break;
                case Page.Join:   Join(); break;
                case Page.Mine:   Mine(); break;
                case Page.Arms:   Design(); break;
                case Page.Offer:  Pick(offer: true); break;
                case Page.Renounce: Pick(offer: false); break;
                case Page.Conduct: Conduct(); break;
                case Page.Letters: Letters(); break;
                case Page.Sheet:  _sheet.Screen = this; _sheetBuild?.Invoke(_sheet); break;
            }
            // The row count can shrink between frames, so the selection is clamped; with no rows
            // it sits at 0.
            _row  = Mathf.Clamp(_row, 0, Mathf.Max(0, _rows.Count - 1));
            // The Found page's footnote replaces the lit row's note.
            _note = footnote ?? (_row < _entries.Count ? _entries[_row].Note : null);
        }

        /// <summary>The page of one in no faction: stay a villager, found a faction, ask to join one,
        /// or take an ask back.</summary>
        void Choice()
        {
            // An empty string means no request is pending.
            string asked = FactionView.Asked;
            _sub = asked.Length > 0 ? Core.Loc.F("You asked to join {0}.", FactionView.NameOf(asked))
                                    : Core.Loc.T("You are a villager.");
            // Once a choice has been made, the villager row is gone. Asking with an empty id
            // closes the screen on success and says the reason on refusal.
            if (!FactionView.Chosen)
                Add(new FactionPaint.Row { Label = "Stay a villager" },
                    new Entry { Do = () => FactionNet.Ask("", why =>
                    {
                        if (why == null) { Finish(); return; }
                        Say(Core.Loc.T(why));
                    }) });
            Add(new FactionPaint.Row { Label = "Found a faction" }, new Entry { Do = () => Go(Page.Found) });
            // Faint greys the row when there are no factions, and Choose skips faint rows that are
            // not buttons, so the row then cannot be picked.
            Add(new FactionPaint.Row { Label = "Ask to join a faction", Faint = FactionView.Factions.Count == 0 },
                new Entry { Do = () => Go(Page.Join) });
            // Taking back sends the same empty ask as staying a villager, but reports the result
            // instead of closing.
            if (asked.Length > 0)
                Add(new FactionPaint.Row { Label = "Take back the request" },
                    new Entry { Do = () => FactionNet.Ask("", Then(Core.Loc.T("The request is taken back."))) });
        }

        string Found()
        {
            // Returns the fee line as the footnote. The Found button is faint until the cleaned
            // name is valid, but as a Button it can still be picked, and then the rule is said.
            _title = "Found a faction";
            bool ready = FactionBook.ValidName(FactionBook.Clean(_name.Text));
            // Choosing the name box moves to the next row.
            Add(new FactionPaint.Row { Kind = FactionPaint.RowKind.Box, Label = "Name" },
                new Entry { Do = () => Step(1) });
            ArmsRows();
            // The look is copied at build time, and Build runs every frame, so the button sends
            // the look as it stood on the latest build.
            var look = _look.Copy();
            Add(new FactionPaint.Row { Kind = FactionPaint.RowKind.Button, Label = "Found", Faint = !ready },
                new Entry
                {
                    Do = () =>
                    {
                        if (!FactionBook.ValidName(FactionBook.Clean(_name.Text)))
                        { Say(Core.Loc.T("A name of 3 to 24 letters.")); return; }
                        // The raw text is sent, not the cleaned text. On success the page moves to
                        // Mine.
                        FactionNet.Found(_name.Text, look, Then(null, Page.Mine));
                    }
                });
            return Core.Loc.F("The charter costs {0}.", Games.Money.Short(FactionWorld.FoundingFee));
        }

        /// <summary>The page the arms are restyled on, the faction's own or a handed look.</summary>
        void Design()
        {
            // Takes either the handed look or the faction's own, depending on OwnArms when the
            // button is chosen.
            _title = "The faction's arms";
            ArmsRows();
            var look = _look.Copy();
            Add(new FactionPaint.Row { Kind = FactionPaint.RowKind.Button, Label = "Take these arms" },
                new Entry
                {
                    Do = () =>
                    {
                        // The taker is read before Finish clears _ownTake, and it is called after
                        // Finish, so the screen is already closed when the result arrives.
                        if (OwnArms) { var take = _ownTake; Finish(); take(look); }
                        else FactionNet.Arms(look, Then(Core.Loc.T("The faction bears new arms."), Page.Mine));
                    }
                });
        }

        /// <summary>The rows a look is styled with, `_look` edited in place: its pattern, each field's
        /// dye, the emblem and the emblem's dye.</summary>
        void ArmsRows()
        {
            // The number of field rows follows the current pattern, so changing the pattern
            // changes the rows on the next build.
            int slots = FactionLook.Slots(_look);
            Add(new FactionPaint.Row
                {
                    Kind = FactionPaint.RowKind.Step, Label = "Pattern",
                    Value = FactionLook.FieldName(_look)
                },
                new Entry { Turn = way => TurnField(way) });
            for (int f = 0; f < slots; f++)
            {
                // A copy per iteration, so each lambda edits its own slot.
                int slot = f;
                // Only a dye that is neither allowed nor in the palette is replaced. For example,
                // with a two-dye palette, slot 2 takes Palette[2 % 2], which is Palette[0].
                if (!FactionLook.Allowed(_look.Tinctures[slot]) && Array.IndexOf(Palette, _look.Tinctures[slot]) < 0)
                    _look.Tinctures[slot] = Palette[slot % Palette.Length]; // a dye outside the palette takes one of it
                string caption = slots == 1 ? "Field" : Core.Loc.F("Field {0}", slot + 1);
                Add(new FactionPaint.Row
                    {
                        Kind = FactionPaint.RowKind.Step, Label = caption,
                        Value = FactionLook.DyeName(_look.Tinctures[slot]),
                        Swatch = FactionLook.Colour(_look.Tinctures[slot])
                    },
                    new Entry { Turn = way => _look.Tinctures[slot] = FactionLook.Step(Palette, _look.Tinctures[slot], way) });
            }
            Add(new FactionPaint.Row
                {
                    Kind = FactionPaint.RowKind.Step, Label = "Emblem",
                    Value = FactionLook.ChargeName(_look)
                },
                new Entry { Turn = TurnCharge });
            // The dye row appears only when an emblem is set; 0 is the no-emblem entry that
            // TurnCharge puts first.
            if (_look.Emblem != 0)
            {
                // An emblem dye that is not allowed is reset before its row is shown.
                if (!FactionLook.Allowed(_look.EmblemDye)) _look.EmblemDye = 23;
                Add(new FactionPaint.Row
                    {
                        Kind = FactionPaint.RowKind.Step, Label = "Emblem colour",
                        Value = FactionLook.DyeName(_look.EmblemDye),
                        Swatch = FactionLook.Colour(_look.EmblemDye)
                    },
                    new Entry { Turn = way => _look.EmblemDye = FactionLook.Step(Palette, _look.EmblemDye, way) });
            }
        }

        void TurnField(int way)
        {
            var fields = Modes.Brawl.Heraldry.Fields;
            // An unknown pattern counts as the first one. Adding the length keeps the index
            // non-negative, so from index 0 a step of -1 lands on the last pattern.
            int i = Array.FindIndex(fields, k => k.Id == _look.Field);
            _look.Field = fields[((i < 0 ? 0 : i) + way + fields.Length) % fields.Length].Id;
        }

        void TurnCharge(int way)
        {
            // 0 goes first so that stepping can reach no emblem at all.
            var order = new List<byte> { 0 };
            foreach (var emblem in Modes.Brawl.Heraldry.Emblems) order.Add(emblem.Id);
            _look.Emblem = FactionLook.Step(order.ToArray(), _look.Emblem, way);
        }

        void Join()
        {
            _title = "Ask to join";
            // One row per known faction. The id and name are copied so each lambda asks for its
            // own faction, and on success the page returns to Choice, whose subtitle then names
            // the request.
            foreach (var known in FactionView.Factions)
            {
                string id = known.Id, name = known.Name;
                Add(new FactionPaint.Row { Label = name, Typed = true, Icon = ShieldOf(known.Look),
                        Right = Core.Loc.F("Members: {0}", known.Members) },
                    new Entry { Do = () => FactionNet.Ask(id, Then(Core.Loc.F("You asked to join {0}.", name), Page.Choice)) });
            }
        }

        void Mine()
        {
            var own   = FactionView.Get(FactionView.Mine);
            var mine  = FactionView.Rank;
            _title  = own?.Name ?? "Faction";
            _shield = ShieldOf(own?.Look);
            _sub    = Core.Loc.F("Your rank: {0}", Core.Loc.T(FactionWorld.RankName(mine)));
            string mineAccount = Net.Roster.Local?.Account;

            Header("Members");
            foreach (var m in FactionView.Members)
            {
                // The player's own row gets no acts; it is matched on account, ignoring case. A
                // row whose act list is empty gets no menu and does nothing when chosen.
                var acts = string.Equals(m.Account, mineAccount, StringComparison.OrdinalIgnoreCase) ? null : ActsOn(m, mine);
                Add(new FactionPaint.Row { Label = m.Name, Typed = true, Pip = (byte)(m.Online ? 1 : 2),
                        Right = FactionWorld.RankName(m.Rank) },
                    new Entry { Menu = acts != null && acts.Count > 0 ? acts : null, MenuTitle = m.Name });
            }

            // Requests show only to captains and above; every rank comparison in this file treats
            // a greater FactionRank as a higher rank.
            if (mine >= FactionRank.Captain && FactionView.Asks.Count > 0)
            {
                Header("Asking to join");
                foreach (var ask in FactionView.Asks)
                {
                    string account = ask.Account, name = ask.Name;
                    Add(new FactionPaint.Row { Label = name, Typed = true },
                        new Entry
                        {
                            MenuTitle = name,
                            Menu = new List<FactionPaint.Act>
                            {
                                new FactionPaint.Act { Label = "Take in", Run = () => FactionNet.Answer(account, true, Then(Core.Loc.F("{0} is one of you now.", name))) },
                                new FactionPaint.Act { Label = "Turn away", Run = () => FactionNet.Answer(account, false, Then(null)) },
                            },
                        });
                }
            }

            if (own != null && own.Allies.Count > 0)
            {
                Header("Allies");
                foreach (var id in own.Allies)
                {
                    var ally = FactionView.Get(id);
                    // An ally missing from the view is skipped.
                    if (ally != null) Add(new FactionPaint.Row { Label = ally.Name, Typed = true, Icon = ShieldOf(ally.Look) });
                }
            }

            Header("Letters");
            if (mine == FactionRank.Leader)
            {
                // Offer greys out when no faction is left to ally with.
                Add(new FactionPaint.Row { Label = "Offer an alliance", Faint = Others(offer: true).Count == 0 },
                    new Entry { Do = () => Go(Page.Offer) });
                if (own != null && own.Allies.Count > 0)
                    Add(new FactionPaint.Row { Label = "Renounce an alliance" },
                        new Entry { Do = () => Go(Page.Renounce) });
            }
            if (mine >= FactionRank.Captain)
                Add(new FactionPaint.Row { Label = "Write a safe-conduct" },
                    new Entry { Do = () => Go(Page.Conduct) });
            // Carried refreshes _letters here so the count is current.
            Carried();
            Add(new FactionPaint.Row { Label = "Letters you carry", Right = _letters.Count.ToString(), Faint = _letters.Count == 0 },
                new Entry { Do = () => Go(Page.Letters) });
            // A member may leave; a leader may only dissolve a faction left to himself alone.
            bool leader = mine == FactionRank.Leader;
            bool lastOut = FactionView.Members.Count <= 1 && FactionView.Mine != "sasov";
            Header("The faction");
            if (leader) Add(new FactionPaint.Row { Label = "Change the arms" }, new Entry { Do = () => Go(Page.Arms) });
            // A leader sees Dissolve only when lastOut holds, while anyone else always sees Leave.
            // Both go through FactionNet.Leave behind a confirmation.
            if (!leader || lastOut)
            {
                string label = leader ? "Dissolve the faction" : "Leave the faction";
                // A one-act menu with Ask set opens straight into its Yes/No prompt; see Choose.
                Add(new FactionPaint.Row { Label = label },
                    new Entry { MenuTitle = own?.Name, Menu = new List<FactionPaint.Act>
                        { new FactionPaint.Act { Label = label, Ask = true, Danger = true,
                              Run = () => FactionNet.Leave(Then(null)) } } });
            }
        }

        /// <summary>What the player's rank may do to a member below it: set another rank under its
        /// own, hand over the leadership, put out of the faction.</summary>
        static List<FactionPaint.Act> ActsOn(FactionMember m, FactionRank mine)
        {
            var acts = new List<FactionPaint.Act>();
            // Members at or above the player's rank get an empty list. Rank changes need Commander
            // or above and offer only ranks below the player's own that differ from the member's.
            // For example, a Commander acting on a Member sees Make a captain and Put out.
            if (m.Rank >= mine) return acts;
            string account = m.Account, name = m.Name;
            void Rank(FactionRank to, string label)
            {
                if (m.Rank != to && to < mine && mine >= FactionRank.Commander)
                    acts.Add(new FactionPaint.Act { Label = label, Run = () => FactionNet.SetRank(account, to, _instance.Then(null)) });
            }
            Rank(FactionRank.Commander, "Make a commander");
            Rank(FactionRank.Captain,   "Make a captain");
            Rank(FactionRank.Member,    "Make a member");
            if (mine == FactionRank.Leader)
                acts.Add(new FactionPaint.Act { Label = "Hand over the leadership", Ask = true,
                    Run = () => FactionNet.SetRank(account, FactionRank.Leader, _instance.Then(null)) });
            if (mine >= FactionRank.Captain)
                acts.Add(new FactionPaint.Act { Label = "Put out of the faction", Ask = true, Danger = true,
                    Run = () => FactionNet.SetRank(account, FactionRank.None, _instance.Then(Core.Loc.F("{0} is put out.", name))) });
            return acts;
        }

        static List<FactionView.Known> Others(bool offer)
        {
            // With offer true it lists factions not yet allied, and with false the allied ones.
            // The player's own faction is never listed, and with no own-faction record every other
            // faction counts as not allied.
            var list = new List<FactionView.Known>();
            var own  = FactionView.Get(FactionView.Mine);
            foreach (var known in FactionView.Factions)
            {
                if (known.Id == FactionView.Mine) continue;
                bool allied = own != null && own.Allies.Contains(known.Id);
                if (allied != offer) list.Add(known);
            }
            return list;
        }

        void Pick(bool offer)
        {
            _title = offer ? "Offer an alliance" : "Renounce an alliance";
            var rows = Others(offer);
            foreach (var other in rows)
            {
                string id = other.Id;
                byte kind = offer ? AllianceLetter : EndLetter;
                Add(new FactionPaint.Row { Label = other.Name, Typed = true, Icon = ShieldOf(other.Look) },
                    new Entry { Do = () => FactionNet.Write(kind, id, 0, 0, Then(Core.Loc.T("The letter is in your bag."))) });
            }
            if (rows.Count == 0) Add(new FactionPaint.Row { Label = "None.", Faint = true });
        }

        void Conduct()
        {
            _title = "Write a safe-conduct";
            // _days indexes ConductDays, and DaysWord names the value stored there.
            Add(new FactionPaint.Row { Kind = FactionPaint.RowKind.Step, Label = "Good for", Value = DaysWord(FactionNet.ConductDays[_days]) },
                new Entry { Turn = w => Days(w) });
            Header("For");
            var strangers = new List<Net.PlayerSlot>();
            // Lists named players other than the local one whose faction differs from the
            // player's, sorted by character name, ignoring case.
            foreach (Net.PlayerSlot p in Net.Roster.All)
                if (p != null && !p.IsLocal && !string.IsNullOrEmpty(p.Name)
                    && FactionView.OfPeer(p.Peer) != FactionView.Mine) strangers.Add(p);
            strangers.Sort((a, b) => string.Compare(Net.CharacterName.Of(a), Net.CharacterName.Of(b), StringComparison.OrdinalIgnoreCase));
            foreach (Net.PlayerSlot who in strangers)
            {
                // The peer is copied so each lambda writes for its own player. The days are read
                // when the row is chosen, not when it is built.
                ulong peer = who.Peer;
                Add(new FactionPaint.Row { Label = Net.CharacterName.Of(who), Typed = true },
                    new Entry { Do = () => FactionNet.Write(ConductLetter, "", peer,
                        FactionNet.ConductDays[_days], Then(Core.Loc.T("The letter is in your bag."))) });
            }
            if (strangers.Count == 0) Add(new FactionPaint.Row { Label = "None.", Faint = true });
        }

        /// <summary>
        /// Only 1 and 3 have their own words; every other value reads as 7 days.
        /// </summary>
        static string DaysWord(int days) { switch (days) { case 1: return "1 day"; case 3: return "3 days"; default: return "7 days"; } }

        /// <summary>
        /// Wraps both ways. With a length of 3, stepping -1 from 0 gives (0 - 1 + 3) % 3 = 2.
        /// </summary>
        void Days(int way) => _days = (_days + way + FactionNet.ConductDays.Length) % FactionNet.ConductDays.Length;

        /// <summary>Reads the letters the player's body carries into `_letters`.</summary>
        void Carried()
        {
            var local = Net.Roster.Local;
            // With no body, a null inventory is passed.
            FactionLetters.In(local?.Body != null ? CharacterInventory.Of(local.Body) : null, _letters);
        }

        void Letters()
        {
            _title = "Letters you carry";
            Carried();
            bool leader = FactionView.Rank == FactionRank.Leader;
            foreach (var pair in _letters)
            {
                // The letter is named to the server by its instance id.
                uint inst = pair.key.Inst.Value;
                var l = pair.letter;
                var acts = new List<FactionPaint.Act>();
                // Sealing is offered only to the leader of the faction an alliance letter is
                // addressed to. Tearing up is offered for every letter, behind a confirmation.
                if (l.Kind == "alliance" && l.To == FactionView.Mine && leader)
                    acts.Add(new FactionPaint.Act { Label = "Seal the alliance", Run = () => FactionNet.Letter(inst, SealIt, Then(null)) });
                acts.Add(new FactionPaint.Act { Label = "Tear it up", Ask = true, Danger = true,
                    Run = () => FactionNet.Letter(inst, TearIt, Then(null)) });
                Add(new FactionPaint.Row { Label = l.Title, Typed = true, Right = KindWord(l) },
                    new Entry { MenuTitle = l.Title, Menu = acts, Note = l.Body });
            }
            if (_letters.Count == 0) Add(new FactionPaint.Row { Label = "None.", Faint = true });
        }

        /// <summary>
        /// Kinds other than these show nothing on the right; a conduct shows its last day while it
        /// is still running.
        /// </summary>
        static string KindWord(FactionLetter l) => l.Kind switch
        {
            "alliance" => "Offered",
            "sealed"   => "Sealed",
            "end"      => "Renouncing",
            "ended"    => "Delivered",
            "conduct"  => l.Until > FactionLetters.Now ? Core.Loc.F("Until day {0}", l.UntilDay) : "Run out",
            _          => "",
        };
        #endregion

        #region Input

        /// <summary>
        /// Headers and out-of-range indices can never hold the selection.
        /// </summary>
        bool Choosable(int i) => i >= 0 && i < _rows.Count && _rows[i].Kind != FactionPaint.RowKind.Header;

        void Skip(int way)
        {
            // Walks in direction way past headers until it reaches a choosable row. The guard
            // limits the walk to one lap, so a page of only headers stops with _row on a header.
            for (int guard = 0; guard < _rows.Count && !Choosable(_row); guard++)
                _row = (_row + way + _rows.Count) % _rows.Count;
        }

        void Step(int way)
        {
            if (_rows.Count == 0) return;
            // Moves one row with wrap-around, then skips headers in the same direction; from the
            // last row, a step of 1 goes to row 0.
            _row = (_row + way + _rows.Count) % _rows.Count;
            Skip(way);
        }

        void Turn(int row, int way)
        {
            // Only rows with a Turn handler respond, and the sound plays at a quarter volume.
            if (row >= 0 && row < _entries.Count && _entries[row].Turn != null)
            {
                _entries[row].Turn(way);
                Audio.GameSounds.UI("UI/Paper/Slide", volume: 0.25f);
            }
        }

        void Read()
        {
            var mouse = _surface.Mouse;
            // More than one unit of pointer movement since the last frame counts as moved.
            bool moved = (Core.Pointer.At - _mouseWas).sqrMagnitude > 1f;
            _mouseWas = Core.Pointer.At;
            bool click = Core.Pointer.Down(0);
            // Start on a pad closes the screen from anywhere, even inside a menu.
            if (MenuInput.PadDown(g => g.startButton)) { Finish(); return; }
            // When the keyboard reader takes this frame's input, nothing else is read.
            if (_entry.ReadKeyboard(mouse, click)) return;
            // The click is matched against the drawn hit areas; below, 1 acts as choose and 2 as
            // back.
            int hint = click ? NetArt.Clicked(_drawn.Hits, mouse) : -1;

            // An open menu reads its own input, and the rows are left alone.
            if (_menu) { ReadMenu(mouse, moved, click, hint); return; }

            // With an empty list a default row stands in, so field is false then.
            var current = _row < _rows.Count ? _rows[_row] : default;
            bool field = current.Kind == FactionPaint.RowKind.Box;
            // Focus goes to the name only while the name box is lit, and is dropped otherwise.
            _entry.Focus(field ? _name : null);

            // In the name box the typing keys are left to the text entry, and Escape, the right
            // button and pad east go back. The generic Choose and Back at the end are skipped, so
            // typed letters are not read as commands.
            if (field)
            {
                _entry.ReadKeys();
                if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)
                    || Input.GetKeyDown(KeyCode.Tab)   || Input.GetKeyDown(KeyCode.DownArrow)) Step(1);
                else if (Input.GetKeyDown(KeyCode.UpArrow)) Step(-1);
                else if (Input.GetKeyDown(KeyCode.Escape)   || Core.Pointer.Down(1))  Back();
                else if (MenuInput.PadDown(g => g.buttonSouth)) _entry.OpenKeyboard(_drawn.Box, _surface.Scale);
                else if (MenuInput.PadDown(g => g.buttonEast)) Back();
                else if (Mathf.Abs(MenuInput.Step.y) > 0 && MenuInput.Pad) Step(MenuInput.Step.y);
            }
            else
            {
                var step  = MenuInput.Step;
                float wheel = Input.mouseScrollDelta.y;
                // A vertical step takes priority over the wheel, and the wheel over a horizontal
                // turn; wheel up moves up.
                if (step.y != 0) Step(step.y);
                else if (Mathf.Abs(wheel) > 0.01f) Step(wheel > 0 ? -1 : 1);
                else if (step.x != 0 && current.Kind == FactionPaint.RowKind.Step) Turn(_row, step.x);
            }

            for (int i = 0; i < _drawn.Rows.Count && i < _rows.Count; i++)
            {
                // Mouse hover and clicks are ignored while a pad is in use.
                if (MenuInput.Pad || !Choosable(i) || !_drawn.Rows[i].Contains(mouse)) continue;
                Cursors.Want(CursorArt.Kind.Hand);
                // Hovering lights a row only when the mouse has moved, so a still mouse does not
                // override keyboard selection.
                if (moved || click) _row = i;
                if (click)
                {
                    // A click on a row with arrows only turns the value, and a click between the
                    // arrows does nothing.
                    if (_drawn.Arrows.TryGetValue(i, out var turns))
                    {
                        if (turns.Item1.Contains(mouse))      Turn(i, -1);
                        else if (turns.Item2.Contains(mouse)) Turn(i, 1);
                        return;
                    }
                    if (_rows[i].Kind == FactionPaint.RowKind.Box)
                    {
                        if (!TextEntry.KeyboardSeen || TextEntry.Tapped) _entry.OpenKeyboard(_drawn.Box, _surface.Scale);
                        return;
                    }
                    Choose();
                    return;
                }
            }
            // Within the name box, Choose and Back are not read here.
            if (field) return;

            if (MenuInput.Choose || hint == 1) { Choose(); return; }
            if (MenuInput.Back || Core.Pointer.Down(1) || hint == 2) Back();
        }

        void Choose()
        {
            // Faint rows cannot be chosen unless they are buttons, which then decide for
            // themselves, as Found does with its name check.
            if (!Choosable(_row) || (_rows[_row].Faint && _rows[_row].Kind != FactionPaint.RowKind.Button)) return;
            var entry = _entries[_row];
            // Choose prefers a menu, then a turn, then a plain action.
            if (entry.Menu != null && entry.Menu.Count > 0)
            {
                _acts      = entry.Menu;
                _menuTitle = entry.MenuTitle;
                _menu      = true;
                _asking    = false;
                _act       = 0;
                // A menu of one act that asks goes straight to its confirmation.
                if (_acts.Count == 1 && _acts[0].Ask) Ask(0);
                Audio.GameSounds.UI("UI/Paper/Slide");
                return;
            }
            // Choosing a stepper turns it forward.
            if (entry.Turn != null) { Turn(_row, 1); return; }
            entry.Do?.Invoke();
        }

        void ReadMenu(Vector2Int mouse, bool moved, bool click, int hint)
        {
            if (_asking)
            {
                // While asking, -1 lights No and -2 lights Yes.
                var step = MenuInput.Step;
                // Any step toggles between No and Yes.
                if (step.x != 0 || step.y != 0) _act = _act == -2 ? -1 : -2;
                foreach (var (rect, act) in new[] { (_drawn.No, -1), (_drawn.Yes, -2) })
                {
                    if (MenuInput.Pad || !rect.Contains(mouse)) continue;
                    Cursors.Want(CursorArt.Kind.Hand);
                    if (moved) _act = act;
                    if (click) { _act = act; Confirm(); return; }
                }
                if (MenuInput.Choose) { Confirm(); return; }
                if (MenuInput.Back || Core.Pointer.Down(1)) Unask();
                return;
            }

            int step0 = MenuInput.Step.y;
            // MenuFocus.Next moves the lit act within the act count.
            if (step0 != 0) _act = MenuFocus.Next(_act, step0, _acts.Count);
            for (int i = 0; i < _drawn.Acts.Count; i++)
            {
                if (MenuInput.Pad || !_drawn.Acts[i].Contains(mouse)) continue;
                Cursors.Want(CursorArt.Kind.Hand);
                if (moved || click) _act = i;
                if (click) { Do(i); return; }
            }
            // Back from the act list closes only the menu and leaves the screen open.
            if (MenuInput.Choose || hint == 1) Do(_act);
            else if (MenuInput.Back || Core.Pointer.Down(1) || hint == 2) _menu = false;
        }

        void Do(int i)
        {
            // An act that asks opens the prompt instead of running; any other act closes the menu
            // before it runs.
            if (i < 0 || i >= _acts.Count) return;
            if (_acts[i].Ask) { Ask(i); return; }
            _menu = false;
            _acts[i].Run?.Invoke();
        }

        /// <summary>
        /// Setting _act to -1 lights No first, so a stray choose declines.
        /// </summary>
        void Ask(int i) { _asking = true; _asked = i; _act = -1; }

        void Confirm()
        {
            // Only Yes runs the act, and the index is checked again against the current acts
            // before running.
            bool yes = _act == -2;
            int asked = _asked;
            Unask();
            if (!yes || asked < 0 || asked >= _acts.Count) return;
            _menu = false;
            _acts[asked].Run?.Invoke();
        }

        void Unask()
        {
            // Returns the lit act to the one that was asked about. A one-act menu closes
            // altogether, because it opened straight into the question.
            _asking = false;
            _act = Mathf.Clamp(_asked, 0, Mathf.Max(0, _acts.Count - 1));
            if (_acts.Count == 1) _menu = false;
        }
        #endregion

        #region Paint

        void Paint()
        {
            // The preview shield shows only on the pages that edit _look.
            bool sliders = _page == Page.Found || _page == Page.Arms;
            var view = new FactionPaint.View
            {
                Title = _title, Sub = _sub, Shield = _shield,
                Rows = _rows, Row = _row, Top = _top, Note = _note,
                Said    = Time.unscaledTime < _saidUntil ? _said : null,
                Menu    = _menu, Asking = _asking, LitAct = _act, Asked = _asked,
                Acts = _acts, MenuTitle = _menuTitle,
                Name = _name, Caret = NetArt.CaretOn,
                Preview = sliders ? _look : null,
                Pad = MenuInput.Pad,
            };

            var p = _surface.Begin();
            FactionPaint.Paint(p, _surface.Size, _surface.Mouse, ref view, _drawn);
            // FactionPaint can change Top, and the new value is kept for the next frame.
            _top = view.Top;

            // The pad keyboard is drawn last, centred near the bottom, so it sits over the rows.
            if (_entry.PadKeyboardOpen) _entry.DrawKeyboard(p, (p.W - _entry.KeyboardWidth) / 2, p.H - _entry.KeyboardHeight - 4);
            _surface.Show(p);
        }
        #endregion

        /// <summary>
        /// What choosing a row does: Do runs a plain action, Turn steps a value, and Menu opens a
        /// list of acts. A default entry does nothing.
        /// </summary>
        struct Entry
        {
            public Action Do;
            public Action<int> Turn;
            /// <summary>The title the acts of a picked row are shown under.</summary>
            public string MenuTitle;
            public List<FactionPaint.Act> Menu;
            public string Note;
        }

        /// <summary>What a page opened with `OpenSheet` may put on the screen: its title and subtitle,
        /// headers, plain lines and lines to choose.</summary>
        public sealed class Sheet
        {
            /// <summary>
            /// Build sets this just before the builder runs, and the setters below write straight
            /// into that screen.
            /// </summary>
            internal FactionScreen Screen;

            public string Title { set => Screen._title = value; }
            public string Sub   { set => Screen._sub = value; }

            public void Header(string label) => Screen.Header(label);

            /// <summary>
            /// Lines are faint by default, and a plain line has no action, so it cannot be chosen.
            /// </summary>
            public void Line(string label, string right = null, bool typed = false, bool faint = true)
                => Screen.Add(new FactionPaint.Row { Label = label, Right = right, Typed = typed, Faint = faint });

            /// <summary>
            /// Only lines added this way can be chosen; picking one runs act, and its note shows
            /// while it is lit.
            /// </summary>
            public void Choice(string label, Action act, string right = null, bool faint = false, string note = null)
                => Screen.Add(new FactionPaint.Row { Label = label, Right = right, Faint = faint },
                    new Entry { Do = act, Note = note });
        }
        /// <summary>
        /// Order matters: Update compares pages by position, treating everything up to Join as
        /// no-faction pages and Mine onward as member pages.
        /// </summary>
        enum Page : byte { Choice, Found, Join, Mine, Arms, Offer, Renounce, Conduct, Letters, Sheet }
    }
}
