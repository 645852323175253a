using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Core;
using static Core.Enums;
using Games;
using Player;
using UI.Pixel;

namespace Modes.Brawl
{
    /// <summary>The brawl mode's loadout screen: the saved kits, their weapons, carried things,
    ///     build, looks, banner and armour pieces, offered by level, grants and the arena's rules.</summary>
    public sealed partial class LoadoutScreen : IPixelGame, IPixelFullScreen
    {
        /// <summary>Set before opening to fix the screen's size, for screenshots.</summary>
        public static Vector2Int? ShotSize;

        /// <summary>
        /// One pixel per 360 screen lines, and never below 2. At 1080 lines the zoom is 3, giving
        /// 640 by 360. At 720 lines the zoom is 2, also giving 640 by 360.
        /// </summary>
        public int Zoom => Mathf.Max(2, Mathf.RoundToInt(Screen.height / 360f));
        /// <summary>
        /// ShotSize replaces the computed size. Otherwise the size never drops below 600 by 340.
        /// </summary>
        public int Width => ShotSize?.x ?? Mathf.Max(600, Mathf.CeilToInt(Screen.width / (float)Zoom));
        public int Height => ShotSize?.y ?? Mathf.Max(340, Mathf.CeilToInt(Screen.height / (float)Zoom));
        public bool Done { get; private set; }
        public bool UsesMouse => true;
        private int Columns => _columns;
        /// <summary>
        /// Always at least one row, even when the grid is shorter than one cell.
        /// </summary>
        private int GridRows => Mathf.Max(1, _choices.height / Cell);

        private int _columns = 5, _slot, _litSlot, _litChoice, _litSet, _choiceTop, _setTop, _frames;
        private bool _follow = true, _savedOpen, _combosOpen;
        private RectInt _combosButton, _combosSheet, _combosClose;
        private bool _keysUsed;
        private const int SetRow = 12;

        private const int Cell = 26;

        private const int SavedRow = 24;

        private const int Tile = 19, TileStep = 20;

        private const int Swatch = 14, SwatchStep = 17, SwatchColumns = 6;
        private const int RowLines = 4;

        private readonly RectInt[] _tabRects = new RectInt[4];
        private readonly RectInt[] _slotCards = new RectInt[5];
        private int _tab = 1;
        private int _hoverTab = -1, _hoverSlotCard = -1;
        private (int place, int i) _hoverTile = (-1, -1);
        private readonly List<(int place, int i, RectInt at)> _tiles = new();
        private readonly List<(int, RectInt)> _rowRects = new();
        private int _visibleSettings = 8;
        private int _armTab = -1;
        private int _panel = 2, _wzone, _hoverChoice = -1;
        private RectInt _choices = new RectInt(0, 0, 130, 220);
        private readonly RectInt[] _actions = new RectInt[4];
        private RectInt _prev, _next, _nameRect, _popup, _page;
        private int _armTop, _armCount;
        private int _hoverSaved = -1, _hoverAction = -1;
        private float _lastRowClick = -10f;
        private readonly TextLine _name = new(24, TextLine.Kind.Any, 0);
        private readonly TextEntry _entry = new();

        private readonly bool _deploy;
        private readonly List<Loadout> _edit;
        private readonly Dictionary<int, PixelPaint> _icons = new();
        private string _said;
        private float _saidFor;
        private PixelPaint _paint;
        private readonly Dictionary<int, float> _turns = new();
        private RectInt _settings, _button, _savedBox;
        private int _litSaved, _savedTop, _active;
        private float _deleteArmed, _leaveArmed;
        private readonly Dictionary<(int slot, int choice), string> _blocked = new();
        private bool _renaming;
        private readonly string _opened;
        private string _blockedFor;
        private static LoadoutScreen _shown;

        private Setting? _picking;
        private int _pickLit;
        private RectInt _pickRect;
        private List<int> _pickIds = new();
        private RectInt _figureBox, _turnLeft, _turnRight;
        private readonly Mannequin _mannequin = new();
        private Dir _facing = Dir.Down;
        private int _dragFrom = int.MinValue;
        private readonly Dictionary<int, int> _rowTop = new();
        private readonly Dictionary<int, int> _rowLines = new();
        private readonly Dictionary<(int, int, int, int, int), PixelPaint> _headIcons = new();
        private readonly Dictionary<string, PixelPaint> _bannerIcons = new();
        private readonly Dictionary<int, PixelPaint> _pieceIcons = new();
        private readonly Dictionary<int, PixelPaint> _shieldIcons = new();

        /// <summary>Opens the screen for editing the saved kits.</summary>
        public static void Open() => Show(false);

        /// <summary>The same screen, on the way into the arena.</summary>
        public static void Deploy() => Show(true);

        private static void Show(bool deploy)
        {
            // While the host already shows a game, opening does nothing.
            if (PixelGameHost.IsOpen) return;
            Unstamp(); // a fresh screen shouldn't inherit the cached lists
            _shown = new LoadoutScreen(deploy);
            PixelGameHost.Show(_shown);
        }

        public static void Close()
        {
            // The text entry is released before the screen is marked done.
            if (_shown != null) { _shown._entry.Release(); _shown.Done = true; }
            _shown = null;
        }

        public static bool IsOpen => _shown != null && !_shown.Done;

        /// <summary>The open loadout screen, if there is one.</summary>
        public static LoadoutScreen Current => IsOpen ? _shown : null;

        /// <summary>
        /// Runs at the start of every play session, so statics left from the last one don't carry
        /// over even when the domain isn't reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _shown = null;
            BearsCache.Clear();
            Unstamp();
        }

        private LoadoutScreen(bool deploy)
        {
            PlayAccount.Refresh();
            _deploy = deploy;
            _edit = new List<Loadout>();
            // Copies, so edits here don't touch Loadouts.Saved.
            foreach (var l in Loadouts.Saved) _edit.Add(l.Copy());
            // There is always at least one kit to show, so _slot can index _edit.
            if (_edit.Count == 0) _edit.Add(Loadouts.Fresh(0));
            // A saved active index outside the kit list is held to the nearest kit.
            _slot = _active = _litSaved = Mathf.Clamp(Loadouts.Active, 0, _edit.Count - 1);
            _opened = Sign();
            // _tab starts at 1, whose rows always begin with the face entries, so [0] exists as
            // long as TabParts has more than one entry.
            LightSlot(TabRows(_tab)[0].place);
        }

        private Loadout Shown => _edit[_slot];

        /// <summary>The skin of the kit currently shown, or 0 with no screen open.</summary>
        private static int ShownSkin => _shown?._edit == null ? 0 : _shown.Shown.Skin;

        /// <summary>Local dev mode, unless the brawl being held says otherwise.</summary>
        private static bool Dev => Progression.LocalDev && (BrawlMode.HeldTo?.Item2 ?? true);

        /// <summary>The level the pieces are judged by: the player's level, held down to the
        ///     brawl's cap if there is one; no limit in dev mode.</summary>
        private static int Earned => Dev ? int.MaxValue : Mathf.Min(Progression.Level, BrawlMode.HeldTo?.Item1 ?? int.MaxValue);

        /// <summary>The earned level as the player's grants raise it.</summary>
        private static int Level => Grants.Level(Earned, Grants.Mine);

        /// <summary>A place's level - the banner goes by the earned level, the rest by <see cref="Level"/>.</summary>
        private static int LevelAt(Place place) => place.Kind == Kind.Banner ? Earned : Level;

        /// <summary>The rows offered under a tab, with the slot each is shown under. Empty for
        ///     the Things tab and any tab out of range.</summary>
        private static List<(string slot, int place)> TabRows(int tab)
        {
            var list = new List<(string slot, int place)>();
            // Tab 0 is the Things tab, which has no rows here.
            if (tab <= 0 || tab >= TabParts.Length) return list;
            var places = Places();
            if (tab == 1) // the face and hair first
            {
                // These kinds are always in Places, so FindIndex finds them. Layers are checked
                // below because they may be absent.
                list.Add(("Face", places.FindIndex(p => p.Kind == Kind.Eyes)));
                list.Add(("Face", places.FindIndex(p => p.Kind == Kind.Skin)));
                list.Add(("Hair", places.FindIndex(p => p.Kind == Kind.Hair)));
                list.Add(("Hair", places.FindIndex(p => p.Kind == Kind.Beard)));
                list.Add(("Hair", places.FindIndex(p => p.Kind == Kind.HairColour)));
            }
            foreach (var (slot, layers) in TabParts[tab])
                foreach (var layer in layers)
                {
                    int i = places.FindIndex(p => p.Kind == Kind.Layer && p.Layer == layer);
                    // Layers with nothing offered have no place and are left off the tab.
                    if (i >= 0) list.Add((slot, i));
                }
            if (tab == 2) // the banner last
            {
                list.Add(("Back", places.FindIndex(p => p.Kind == Kind.Banner)));
            }
            return list;
        }

        /// <summary>Which tab a place belongs to.</summary>
        private static int TabOf(int place)
        {
            // Places 0 to 4 are the weapon, the shield and the three carried things, which make up
            // the Things tab. Anything on no tab's rows, the build among them, falls back to tab
            // 1.
            if (place < 5) return 0;
            for (int t = 1; t < TabParts.Length; t++)
                if (TabRows(t).Exists(r => r.place == place)) return t;
            return 1;
        }

        /// <summary>What a layer is called on the screen.</summary>
        private static string LayerName(ArmorLayer layer)
            => layer switch
            {
                ArmorLayer.Boots => "Feet",
                ArmorLayer.Gloves => "Hands",
                ArmorLayer.Helmet => "Helmet or hat",
                ArmorLayer.Coif => "Coif or hood",
                ArmorLayer.Cap => "Cap",
                ArmorLayer.Collar => "Collar",
                ArmorLayer.Standard => "Mail collar",
                ArmorLayer.Aventail => "Aventail",
                ArmorLayer.Crest => "Plume",
                ArmorLayer.Padding => "Padding",
                ArmorLayer.Plate => "Plate",
                ArmorLayer.Coat => "Coat",
                ArmorLayer.Hose => "Hose",
                _ => layer.ToString(),
            };

        #region Points

        private static List<Place> _places;

        /// <summary>What the cached lists were built from: the weapon and piece sets, the arena's
        ///     rules and the player's grants. <see cref="Restamp"/> checks it once a frame and
        ///     clears the caches when any of it changes.</summary>
        private static (string[] weapons, string[] pieces, ArenaRules rules, int held) _stamp;

        private static void Unstamp()
        {
            ChoiceLists.Clear();
            OfferedLists.Clear();
            _places = null;
            _stamp = default;
            _stampFrame = -1;
        }

        private static void Restamp()
        {
            // Only the first call in a frame compares stamps, so a change made partway through a
            // frame is seen on the next one.
            if (_stampFrame == Time.frameCount) return;
            _stampFrame = Time.frameCount;
            // ValueTuple equality compares the two arrays by reference, so handing in new weapon
            // or piece arrays clears the caches, while editing an existing array in place does
            // not. The grants count only through their integer key.
            var now = (BrawlKit.Weapons, BrawlKit.Pieces, ArenaRules.Current, held: GrantsKey(Grants.Mine));
            if (now.Equals(_stamp)) return;
            Unstamp();
            _stamp = now;
            // Without this, every later call in the same frame would compare and rebuild again.
            _stampFrame = Time.frameCount; // Unstamp reset it
        }

        /// <summary>
        /// The key is a sum, so the order of the grants doesn't matter, and case doesn't either. A
        /// null set gives -1 and an empty one gives 0. With one grant g the key is 1 + hash(g) *
        /// 31.
        /// </summary>
        private static int GrantsKey(ICollection<string> grants)
        {
            if (grants == null) return -1;
            int key = grants.Count;
            foreach (var g in grants)
                key += System.StringComparer.OrdinalIgnoreCase.GetHashCode(g ?? "") * 31;
            return key;
        }

        private static List<Place> Places()
        {
            Restamp();
            if (_places != null) return _places;
            _places = new List<Place>
            {
                new() { Kind = Kind.Weapon },
                new() { Kind = Kind.Shield },
                new() { Kind = Kind.Carried, Index = 0 },
                new() { Kind = Kind.Carried, Index = 1 },
                new() { Kind = Kind.Carried, Index = 2 },
                new() { Kind = Kind.Build },
                new() { Kind = Kind.Eyes },
                new() { Kind = Kind.Skin },
                new() { Kind = Kind.Hair },
                new() { Kind = Kind.Beard },
                new() { Kind = Kind.HairColour },
                new() { Kind = Kind.Banner },
            };
            // Layers with nothing offered get no place, so the places past the banner at 11 can
            // shift when grants or pieces change. That is why this list is cleared along with the
            // choice caches.
            foreach (var layer in LayerOrder)
                if (Offered(layer).Count > 0) _places.Add(new Place { Kind = Kind.Layer, Layer = layer });
            return _places;
        }

        /// <summary>Every offered plain piece in a layer, leaving out Makes and what the
        ///     player's grants hide.</summary>
        private static List<int> Offered(ArmorLayer layer)
        {
            Restamp();
            if (OfferedLists.TryGetValue(layer, out var list)) return list;
            list = new List<int>();
            var held = Grants.Mine;
            for (int i = 0; i < BrawlKit.Pieces.Length; i++)
                if (BrawlKit.LayerOf(i) == layer && !BrawlKit.IsMake(i) && !Grants.HiddenFrom(held, BrawlKit.Pieces[i]))
                    list.Add(i);
            // By unlock level, then material, then weight, then name
            list.Sort((a, b) =>
            {
                // When levels tie, pieces sort by material, then by weight, then by name. Pieces
                // with no armour count as material 0 and weight 0.
                int ka = Loadouts.PieceLevel(a, held), kb = Loadouts.PieceLevel(b, held);
                if (ka != kb) return ka.CompareTo(kb);
                var pa = BrawlKit.ArmourOf(a);
                var pb = BrawlKit.ArmourOf(b);
                // ArmourOf may give no object; Unity's bool conversion tests for that.
                int ma = pa ? (int)pa.material : 0, mb = pb ? (int)pb.material : 0;
                if (ma != mb) return ma.CompareTo(mb);
                float wa = pa ? pa.Weight(0f) : 0, wb = pb ? pb.Weight(0f) : 0;
                return wa == wb ? string.CompareOrdinal(BrawlKit.PieceName(a), BrawlKit.PieceName(b)) : wa.CompareTo(wb);
            });
            OfferedLists[layer] = list;
            return list;
        }

        /// <summary>Whether the player's grants hide a piece.</summary>
        private static bool Hidden(int piece) => piece >= 0 && piece < BrawlKit.Pieces.Length
            && Grants.HiddenFrom(Grants.Mine, BrawlKit.Pieces[piece]);

        /// <summary>The shapes offered for a piece, minus the hidden ones.</summary>
        private static List<int> Makes(int piece)
        {
            var list = BrawlKit.MakesOf(piece);
            list.RemoveAll(m => m != piece && Hidden(m)); // the piece itself is always kept
            return list;
        }

        #endregion

        /// <summary>
        /// Clamped because a restamp can shrink the place list while _litSlot still points past its
        /// end.
        /// </summary>
        private Place Lit => Places()[Mathf.Clamp(_litSlot, 0, Places().Count - 1)];

        // The slot being looked at may be one of the three things brought along into the
        // arena - what they carry there, set from this same screen.
        private bool LitCarried => Lit.Kind == Kind.Carried;

        private int LitWeapon
        {
            get => LitCarried ? Shown.Carried[Lit.Index] : Shown.Weapon;
            set { if (LitCarried) Shown.Carried[Lit.Index] = value; else Shown.Weapon = value; }
        }

        private string[] LitHilt
        {
            get => LitCarried ? Shown.CarriedHilts[Lit.Index] : Shown.Hilt;
            set { if (LitCarried) Shown.CarriedHilts[Lit.Index] = value; else Shown.Hilt = value; }
        }

        private byte[] LitTints => LitCarried ? Shown.CarriedTints[Lit.Index] : Shown.WeaponTints;

        /// <summary>The choices for a place - -1 for nothing where that's allowed - built once
        ///     per place and cached in <see cref="ChoiceLists"/>.</summary>
        private static List<int> Choices(Place place)
        {
            Restamp();
            // The eyes on offer depend on the skin shown, so it's part of the key.
            var key = (place.Kind,
                place.Kind == Kind.Layer ? place.Layer : default,
                place.Kind == Kind.Eyes ? ShownSkin : 0);
            if (ChoiceLists.TryGetValue(key, out var cached)) return cached;
            var list = new List<int>();
            ChoiceLists[key] = list;
            switch (place.Kind)
            {
                case Kind.Weapon or Kind.Shield or Kind.Carried:
                    // The weapon place is the only one with no empty choice.
                    if (place.Kind != Kind.Weapon) list.Add(-1); // nothing, or empty handed
                    for (int i = 0; i < BrawlKit.Weapons.Length; i++)
                        if (Skins.IsFace(i) && BrawlKit.Valid(i) && ArenaRules.Offers(i)
                            && !(place.Kind == Kind.Weapon && BrawlKit.OnlyCarried(i))) list.Add(i);
                    // Shield codes are added for all three kinds, the weapon included, and Taken
                    // reads the shield through the same ShieldCode.
                    for (int i = 0; i < BrawlKit.Shields.Length; i++) list.Add(BrawlKit.ShieldCode(i));
                    break;
                case Kind.Build:
                    for (int g = 0; g <= 4; g++) list.Add(g);
                    break;
                case Kind.Eyes:
                    for (int e = 0; e < Player.BodyLook.EyeCount(ShownSkin); e++) list.Add(e);
                    break;
                case Kind.Skin:
                    for (int s = 0; s < Player.BodyLook.SkinCount; s++) list.Add(s);
                    break;
                case Kind.Hair:
                    for (int h = 0; h < Player.HairLook.Hairs.Length; h++) list.Add(h);
                    break;
                case Kind.Beard:
                    for (int b = 0; b < Player.HairLook.Beards.Length; b++) list.Add(b);
                    break;
                case Kind.HairColour:
                    for (int c = 0; c < Player.HairLook.Colours.Length; c++) list.Add(c);
                    break;
                case Kind.Banner:
                    for (int c = 0; c < BackBanner.Cuts.Length; c++)
                        if (!BackBanner.Hidden(c, Grants.Mine)) list.Add(c - 1); // c 0 is nothing at all: -1
                    break;
                default:
                    list.Add(-1);
                    list.AddRange(Offered(place.Layer));
                    break;
            }
            return list;
        }

        /// <summary>Which row shows as TAKEN on a place - the one worn(/carried) now, as a
        ///     choice value.</summary>
        private int Taken(Place place) => place.Kind switch
        {
            Kind.Weapon => Shown.Weapon,
            Kind.Shield => BrawlKit.ShieldCode(Shown.Shield),
            Kind.Carried => Shown.Carried[place.Index],
            Kind.Build => Shown.Girth,
            Kind.Eyes => Shown.Eyes,
            Kind.Skin => Shown.Skin,
            Kind.Hair => Shown.Hair,
            Kind.Beard => Shown.Beard,
            Kind.HairColour => Shown.HairColour,
            Kind.Banner => Shown.Banner - 1, // Shown is 0 meaning nothing - choice -1; else the cut
            _ => Shown.On(place.Layer),
        };

        private static int Cost(Place place, int value) => place.Kind switch
        {
            Kind.Weapon or Kind.Shield or Kind.Carried => Points.Thing(value),
            Kind.Layer => Points.Piece(value),
            _ => 0, // the build and the looks
        };

        private static int LevelOf(Place place, int value) => place.Kind switch
        {
            Kind.Weapon or Kind.Shield or Kind.Carried => value < 0 ? 1 : BrawlKit.ThingLevel(value, Grants.Mine),
            Kind.Layer => value < 0 ? 1 : Loadouts.PieceLevel(value, Grants.Mine),
            Kind.Banner => BackBanner.Level(value + 1, Grants.Mine),
            _ => 1, // the build and the looks: no level
        };

        private static string ChoiceName(Place place, int value) => place.Kind switch
        {
            Kind.Weapon => BrawlKit.ThingName(value),
            Kind.Carried => value < 0 ? "Nothing" : BrawlKit.ThingName(value),
            Kind.Shield => value < 0 ? BrawlKit.ShieldName(-1) : BrawlKit.ThingName(value),
            Kind.Build => Loadouts.GirthNames[Mathf.Clamp(value, 0, Loadouts.GirthSteps)],
            Kind.Eyes => Player.BodyLook.EyeName(ShownSkin, value),
            Kind.Skin => Player.BodyLook.SkinName(value),
            Kind.Hair => Player.HairLook.Hairs[Mathf.Clamp(value, 0, Player.HairLook.Hairs.Length - 1)].Item1,
            Kind.Beard => Player.HairLook.Beards[Mathf.Clamp(value, 0, Player.HairLook.Beards.Length - 1)].Item1,
            Kind.HairColour => Player.HairLook.Colours[Mathf.Clamp(value, 0, Player.HairLook.Colours.Length - 1)].Item1 + " hair",
            Kind.Banner => value < 0 ? "Nothing" : BackBanner.Name(value + 1),
            _ => value < 0 ? "Nothing" : BrawlKit.PieceName(BrawlKit.PlainOf(value)),
        };

        #region Drawing

        /// <summary>Opens the tab a layer belongs to, on that layer.</summary>
        public void Show(ArmorLayer layer, bool list = false)
        {
            int place = Places().FindIndex(pl => pl.Kind == Kind.Layer && pl.Layer == layer);
            if (place < 0) return;
            _tab = TabOf(place);
            LightSlot(place);
            // Panel 2 is the list and panel 3 is the other view.
            _panel = list ? 2 : 3;
        }

        /// <summary>The Things tab, the weapon column.</summary>
        public void ShowWeapon() { _tab = 0; LightSlot(0); _panel = 3; }

        /// <summary>The Things tab, the shield column.</summary>
        public void ShowShield() { _tab = 0; LightSlot(1); _panel = 3; }

        /// <summary>
        /// Carried thing i is place 2 + i, so i runs from 0 to 2.
        /// </summary>
        public void ShowCarried(int i) { _tab = 0; LightSlot(2 + i); _panel = 2; _wzone = 1; }

        private int _showGrip, _showBlow;
        public void ShowAttack(int grip, int blow) { _showGrip = grip; _showBlow = blow; }

        /// <summary>The face tab with the given eyes and skin, the eyes lit.</summary>
        public void ShowLook(int eyes, int skin)
        {
            Shown.Eyes = eyes;
            Shown.Skin = skin;
            _tab = 1;
            LightSlot(Places().FindIndex(p => p.Kind == Kind.Eyes));
            _panel = 2;
        }

        /// <summary>Which way the figure's drawn.</summary>
        public void FaceFigure(Dir facing) => _facing = facing;

        /// <summary>Opens or closes the combo sheet.</summary>
        public void OpenCombos(bool open) => _combosOpen = open;

        /// <summary>Opens on a whole tab, its first row lit.</summary>
        public void Overview(int tab = 1)
        {
            _tab = Mathf.Clamp(tab, 0, TabNames.Length - 1);
            var rows = TabRows(_tab);
            // Tab 0 lights the weapon. A tab with no rows falls back to place 0.
            LightSlot(_tab == 0 ? 0 : rows.Count > 0 ? rows[0].place : 0);
            _panel = 2;
        }

        /// <summary>Which choice of the lit place has the given prefab or piece name, or -1.</summary>
        public int ChoiceOf(string name)
        {
            var choices = Choices(Lit);
            for (int i = 0; i < choices.Count; i++)
                if (choices[i] >= 0 && ((Lit.Kind <= Kind.Carried ? BrawlKit.ThingPrefab(choices[i]) : Lit.Kind == Kind.Layer ? BrawlKit.Pieces[choices[i]] : "") == name)) return i;
            return -1;
        }

        public void Tab(int slot) => Pick(slot);

        /// <summary>Hovers one choice.</summary>
        public void Point(int choice) { _hoverChoice = Grid ? choice : -1; _hoverTile = !Grid && choice >= 0 ? (_litSlot, choice) : (-1, -1); }

        /// <summary>Presses an action, like a mouse button on it or a key.</summary>
        public void Press(int action) => Act(action);

        /// <summary>Types the lit row's new name straight: the first call starts renaming, then
        ///     each call sets the whole name, and <paramref name="done"/> ends it.</summary>
        public void Typing(string text, bool done = false)
        {
            // The first call starts a rename before the text is set, so Typing works without a
            // separate start.
            if (!_renaming) StartRename(false);
            _name.Set(text);
            if (done) EndRename(true);
        }

        /// <summary>Opens the list of saved kits on the one shown.</summary>
        public void KeyList() { _savedOpen = true; _litSaved = _slot; }

        /// <summary>Opens the picker on the first colour setting.</summary>
        public void PickColour()
        {
            foreach (var setting in Settings())
                if (IsColour(setting)) { OpenPicker(setting); return; }
        }

        #endregion

        private void LightSlot(int i)
        {
            _picking = null;
            _litSlot = Mathf.Clamp(i, 0, Places().Count - 1);
            // the taken row - what the slot wears now
            _litChoice = Mathf.Max(0, Choices(Lit).IndexOf(TakenInList(Lit)));
            _choiceTop = 0;
            _litSet = 0;
            _setTop = 0;
        }

        /// <summary>The taken value as it appears in the choices list.</summary>
        private int TakenInList(Place place)
        {
            // Layers are stored as the worn piece, which may be a Make, while the list only holds
            // plain pieces. Weapons are stored as skins, while the list only holds faces. Both are
            // mapped before the lookup.
            int taken = Taken(place);
            if (taken < 0) return taken;
            int want = place.Kind switch
            {
                Kind.Layer => BrawlKit.PlainOf(taken), // the list holds plain pieces
                Kind.Weapon or Kind.Carried => Skins.Face(taken),
                _ => taken,
            };
            return want;
        }
    }
}
