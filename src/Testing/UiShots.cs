/*
 * When the player is started with -uishots followed by a folder, this script writes a set of
 * screens and tables to that folder and then quits. Boot reads the arguments and attaches the
 * component. Start then runs as a single coroutine and does the work in order: it stages the
 * menus, fills the saved loadouts with sample gear and drives the open loadout screen through its
 * views. After that it paints the killfeed, writes the weapon and armour tables, measures the
 * polearms, charts their heads, and finally calls Vigour and ClothIcons. Every picture goes
 * through Save, which needs _dir to be set before any call. WaveBook is separate: it is an
 * in-world object that opens the wave menu for an arena.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using static Core.Enums;
using Interaction;
using Modes.Brawl;
using Net;
using Net.Combat;
using Player;
using UI.Pixel;
using UnityEngine;
using Saving;
using Audio;

namespace Testing
{
    using Environment = System.Environment;
    /// <summary>
    /// Renders the menus and the loadouts pages without a player at the controls. A Unity player
    /// started with -uishots <dir> writes each screen to that folder as a PNG, three screen-pixels
    /// to an art pixel, together with the weapon and armour tables, and then quits.
    /// </summary>
    public sealed class UiShots : MonoBehaviour
    {
        /// <summary>
        /// Output folder, taken from the argument that follows -uishots. Boot sets it before Start
        /// runs, and every path written below is combined with it.
        /// </summary>
        string _dir;

        /// <summary>
        /// Runs once, after the first scene has loaded. The loop stops one short of the end, so
        /// args[i + 1] always exists; a trailing -uishots with no folder after it creates nothing.
        /// Only the first -uishots found is used.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length - 1; i++)
            {
                if (args[i] != "-uishots") continue;
                GameObject host = new GameObject("UI Shots");
                // Keeps the host alive through scene changes, so the long coroutine is not cut
                // short.
                DontDestroyOnLoad(host);
                host.AddComponent<UiShots>()._dir = args[i + 1];
                return;
            }
        }

        /// <summary>
        /// Unity runs this as a coroutine. Each yield lets a frame pass, which gives the scene, and
        /// later the opened screen, a chance to build.
        /// </summary>
        IEnumerator Start()
        {
            Directory.CreateDirectory(_dir);
            yield return null;
            yield return null;

            // Every picture below is drawn with English text.
            Core.Loc.Language = "en";

            // The menus paint straight from the loaded art.
            MainMenu.LoadArt();

            // Both menu paints share this list, and nothing reads it here; the out value of Paint
            // is thrown away.
            List<UnityEngine.RectInt> mapAreas = new List<UnityEngine.RectInt>();
            // The second argument of Menu is the index of the lit item: Multiplayer here, and Host
            // a game on the next screen.
            MainMenuArt.Reading menu = Menu(new[] { "Singleplayer", "Multiplayer", "Settings", "Quit" }, 1);
            Save(MainMenuArt.Paint(in menu, mapAreas, out _), "1_menu");
            menu = Menu(new[] { "Server browser", "Host a game", "Loadouts", "Back" }, 2);
            Save(MainMenuArt.Paint(in menu, mapAreas, out _), "2_multiplayer");

            // Dress the loadout the screen opens with, so the figure carries colours and gear rather than the
            // untouched defaults.
            Progression.Heard(Progression.XpFor(25) + 400, false);
            // Array.IndexOf returns -1 for a name that is not in BrawlKit.Weapons, and that -1 is
            // then stored as the weapon, as it is in every similar lookup below.
            Loadout kit = Loadouts.Saved[0];
            kit.Name = "Woad and gold";
            kit.Weapon = Array.IndexOf<string>(BrawlKit.Weapons, "Falchion");
            kit.Pieces.Clear();
            kit.Pieces.AddRange(BrawlKit.PiecesOf(Array.FindIndex(BrawlKit.Harnesses,
                        (BrawlKit.Harness h) => h.Name == "Kettle hat and mail")));
            kit.Shield = Array.IndexOf(BrawlKit.Shields, "HeaterShield");
            kit.Girth = 4;
            // Fill the other loadouts too, so the list shows somebody dressed rather than the default harness.
            Loadouts.Saved[2].Weapon = Array.IndexOf<string>(BrawlKit.Weapons, "Halberd");
            Loadouts.Saved[2].Hilt = new[] { "HeadHalberdMaster", "LangetsLong", "HaftPainted", "TasselRed" };
            Loadouts.Saved[1].Weapon = Array.IndexOf<string>(BrawlKit.Weapons, "BallockDagger");
            int coif = BrawlKit.PieceIndex("Kettlehat");
            kit.Dyes[Loadout.Key(coif, 100)] = 27;
            kit.Dyes[Loadout.Key(coif, 101)] = 23;
            kit.Arms.Field = Field.Quarterly;
            kit.Arms.Tinctures[0] = 3;
            kit.Arms.Tinctures[1] = 23;
            kit.Arms.Emblem = 6;
            kit.Arms.EmblemDye = 22;
            // Sets the first loadout as the active one.
            Loadouts.Active = 0;
            Loadouts.Saved[1].Pieces.Clear();
            Loadouts.Saved[1].Pieces.AddRange(BrawlKit.PiecesOf(Array.FindIndex(BrawlKit.Harnesses,
                (BrawlKit.Harness h) => h.Name == "Noble's harness")));

            Loadouts.Saved[2].Name = "Halberdier";
            Loadouts.Saved[1].Name = "Noble harness";
            while (Loadouts.Saved.Count < 5) Loadouts.Saved.Add(Loadouts.Fresh(Loadouts.Saved.Count));
            // Indices 3 and 4 exist only because the loop above pads the list to five with Fresh
            // entries.
            Loadouts.Saved[3].Name = "Night watch";
            Loadouts.Saved[3].Weapon = Array.IndexOf<string>(BrawlKit.Weapons, "Spear");
            Loadouts.Saved[4].Name = "Hussite flail";
            Loadouts.Saved[4].Weapon = Array.IndexOf<string>(BrawlKit.Weapons, "Morningstar");

            // Shots render the pages at a fixed size.
            LoadoutScreen.ShotSize = new(640, 360);
            // Carried slots 0 and 1 of the first loadout get a dagger and a hand axe, so the
            // carried view has something to show.
            Loadouts.Saved[0].Carried[0] = Array.IndexOf<string>(BrawlKit.Weapons, "BallockDagger");
            Loadouts.Saved[0].Carried[1] = Array.IndexOf<string>(BrawlKit.Weapons, "Handaxe");

            // The screen is read only after a frame has passed. If Current is still null, every
            // loadout picture and the tour are skipped, but Close below still runs.
            LoadoutScreen.Open();
            yield return null;
            LoadoutScreen shown = LoadoutScreen.Current;
            if (shown != null)
            {
                Save(shown.Paint(), "3_loadouts");
                shown.ShowLook(4, 3);
                Save(shown.Paint(), "3_loadouts_face");
                shown.ShowLook(2, 1);
                Save(shown.Paint(), "3_loadouts_face2");
                // Turn the figure to the other three sides.
                shown.ShowLook(0, 0);
                // Turns the figure to three sides, one picture each; Dir.Down is set again
                // afterwards, before the body and limb overviews.
                foreach (Dir face in new[] { Dir.Right, Dir.Up, Dir.Left })
                {
                    shown.FaceFigure(face);
                    Save(shown.Paint(), "3_loadouts_turned_" + face);
                }
                shown.FaceFigure(Dir.Down);
                shown.Overview(2);
                Save(shown.Paint(), "3_loadouts_body");
                shown.Overview(3);
                Save(shown.Paint(), "3_loadouts_limbs");
                shown.ShowWeapon();
                Save(shown.Paint(), "3_loadouts_weapons");
                shown.Tab(2);
                shown.ShowWeapon();
                shown.ShowAttack(0, 1);
                Save(shown.Paint(), "3_loadouts_attack_alt");
                shown.ShowAttack(1, 0);
                Save(shown.Paint(), "3_loadouts_attack_grip");
                shown.ShowAttack(0, 2);
                Save(shown.Paint(), "3_loadouts_attack_close");
                // Attack 0, step 0 is restored before and after the combos card, so the later
                // views start from the first attack.
                shown.ShowAttack(0, 0);
                shown.OpenCombos(true);
                Save(shown.Paint(), "3_loadouts_combos");
                shown.OpenCombos(false);
                shown.ShowAttack(0, 0);
                // Try a helmet the way the player does, point at it and read the comparison panel.
                shown.Tab(0);
                shown.Show(ArmorLayer.Helmet, true);
                shown.Point(shown.ChoiceOf("Sallet"));
                Save(shown.Paint(), "3_loadouts_compare");
                shown.ShowWeapon();
                shown.Point(shown.ChoiceOf("Longsword"));
                Save(shown.Paint(), "3_loadouts_compare_weapon");
                shown.ShowCarried(2);
                shown.Point(shown.ChoiceOf("Mace"));
                Save(shown.Paint(), "3_loadouts_carried");

                shown.Show(ArmorLayer.Visor, true);
                shown.Point(shown.ChoiceOf("BascinetVisor"));
                Save(shown.Paint(), "3_loadouts_blocked");

                shown.Show(ArmorLayer.Coat, true);
                shown.Point(shown.ChoiceOf("DoubletBlack"));
                Save(shown.Paint(), "3_loadouts_blocked_coat");
                // Point(-1) clears the pointed choice, so the coat shot that follows shows no
                // comparison.
                shown.Point(-1);
                shown.Show(ArmorLayer.Coat, false);

                Save(shown.Paint(), "3_loadouts_coat");
                shown.PickColour();
                Save(shown.Paint(), "3_loadouts_colours");
                // Show(Coat, false) is called again after the colour picker, before the tab
                // change.
                shown.Show(ArmorLayer.Coat, false);

                shown.Tab(1);
                shown.Show(ArmorLayer.Helmet, false);
                Save(shown.Paint(), "3_loadouts_make");

                // Renaming is typing into the box, and deleting asks first.
                shown.Tab(0);
                // The first Typing call passes false and is shot half-typed. The second passes
                // true with the full name. Press(3) is called twice, and the picture is taken
                // between the two presses.
                shown.KeyList();
                shown.Press(0);
                shown.Typing("Bowman of Bre", false);
                Save(shown.Paint(), "3_loadouts_new");
                shown.Typing("Bowman of Brezno", true);
                shown.Press(3);
                Save(shown.Paint(), "3_loadouts_delete");
                shown.Press(3);

                // The deck view is shot at 640 by 400. The size goes back to 640 by 360 before the
                // tour, so all tour frames match the other loadout shots.
                LoadoutScreen.ShotSize = new(640, 400);
                shown.Tab(1);
                shown.Overview(1);
                Save(shown.Paint(), "3_loadouts_deck");

                LoadoutScreen.ShotSize = new(640, 360);
                Tour(shown);
            }
            LoadoutScreen.Close();

            // The killfeed, with lines of both kinds and of different ages, so the names, the weapons and the fade all show.
            PlayerSlot local = Roster.Local;
            // This matches the name used in two of the feed lines below.
            if (local != null) local.Name = "Tomas";
            // Each entry's At is an offset from now, so when the feed is painted at now the lines
            // are 5, 3, 2 and 1 seconds old.
            double now = Time.unscaledTimeAsDouble;
            ArenaRuntime.Feed.Clear();
            ArenaRuntime.Feed.Add(new(){ Killer = "Vojtech", Victim = "Matej z Brezna",
                Weapon = Weapon("Halberd"), At = now - 5 });
            // This line has an empty killer and no weapon, which makes it the second kind of line.
            ArenaRuntime.Feed.Add(new(){ Killer = "", Victim = "Ondrej", At = now - 3 });
            ArenaRuntime.Feed.Add(new(){ Killer = "Tomas", Victim = "Vojtech",
                Weapon = Weapon("Longsword"), At = now - 2 });
            ArenaRuntime.Feed.Add(new(){ Killer = "Matej z Brezna", Victim = "Tomas",
                Weapon = Weapon("Mace"), At = now - 1 });
            // The 280 by 90 feed is pasted at (10, 6) onto a 300 by 100 backdrop. That leaves 10
            // pixels on each side, 6 above and 4 below.
            PixelPaint view = new PixelPaint(300, 100);
            view.Fill(0, 0, view.W, view.H, new Color32(46, 56, 44, 255));
            PixelPaint feed = new PixelPaint(280, 90);
            ArenaOverlay.PaintFeed(feed, now);
            view.Paste(feed, 10, 6);
            Save(view, "4_killfeed");

            // The weight table: what each weapon and each piece of armour is worth, read off the game.
            StringBuilder csv = new StringBuilder("kind,name,a,b,c,d,e,f,g,h,i,j,level\n");
            // Weapon rows fill the generic columns in this order: a damage, b poise damage, c
            // armour pierce, d stamina cost, e windup, f reach, g one-handed as 1 or 0, h and i
            // zero, j points, and level is always 1. Any missing component along the pickup chain
            // leaves its columns at 0.
            for (int i = 0; i < BrawlKit.Weapons.Length; i++)
            {
                WeaponPickup pickup = BrawlKit.PickupOf(i);
                ProceduralWeapon handed = pickup != null ? pickup.GetComponentInChildren<ProceduralWeapon>(true) : null;
                WeaponDamage damage = handed != null ? handed.GetComponentInChildren<WeaponDamage>(true) : null;
                MeleeWeapon swung = handed as MeleeWeapon;
                float reach = 0;
                // If ListedReach throws, the exception is swallowed and reach stays 0, so one
                // weapon cannot stop the table.
                try { reach = swung != null ? swung.ListedReach : 0; } catch (Exception) { }
                csv.AppendLine(string.Join(",",
                    "weapon", BrawlKit.Weapons[i],
                    damage != null ? damage.damage : 0, damage != null ? damage.poiseDamage : 0,
                    handed != null ? handed.armorPierce : 0, handed != null ? handed.staminaCost : 0,
                    swung != null ? swung.windupTime : 0, reach,
                    handed != null && handed.oneHanded ? 1 : 0, 0, 0, Points.Weapon(i), 1));
            }
            for (int i = 0; i < BrawlKit.Pieces.Length; i++)
            {
                ArmorPiece piece = BrawlKit.ArmourOf(i);
                // Pieces with no ArmorPiece are left out, so the table can have fewer piece rows
                // than BrawlKit.Pieces has entries.
                if (piece == null) continue;
                // Piece rows keep the 13-column shape by joining two pairs of values into single
                // cells: arrow and weight as "arrow/weight" in column j, and level and points as
                // "level;points" in column level.
                csv.AppendLine(string.Join(",",
                    "piece", BrawlKit.Pieces[i],
                    piece.layer, piece.material, piece.head, piece.torso, piece.arms, piece.legs,
                    piece.cut, piece.stab, piece.blunt, piece.arrow + "/" + piece.Weight(0),
                    Loadouts.PieceLevel(i) + ";" + Points.Piece(i)));
            }
            File.WriteAllText(Path.Combine(_dir, "kit.csv"), csv.ToString());

            // What the polearms measure, so the reach stops being estimated.
            StringBuilder haft = new StringBuilder();
            foreach (string weapon in new[] { "Spear", "Noblespear", "BoarSpear", "Halberd", "Bill",
                "Billhook", "Glaive", "Bardiche", "Poleaxe", "Noblepoleaxe", "Polehammer", "Pitchfork", "Longaxe" })
            {
                // Each polearm's sprite is measured by Fittings.Measure and written as one line.
                // The sprite is saved as its own picture only when the weapon has one.
                GameObject asset = Content.Prefab(BrawlKit.WeaponId(Array.IndexOf<string>(BrawlKit.Weapons, weapon)));
                ProceduralWeapon handed = asset != null ? asset.GetComponentInChildren<ProceduralWeapon>(true) : null;
                Sprite picture = handed != null && handed.weaponSprite != null ? handed.weaponSprite.sprite : null;
                haft.AppendLine(weapon + " " + Fittings.Measure(picture));
                // The weapon's picture by itself.
                PixelPaint head = picture != null ? PixelUI.Pixels(picture) : null;
                if (head != null) Save(head, "haft_" + weapon);
            }
            File.WriteAllText(Path.Combine(_dir, "hafts.txt"), haft.ToString());

            // The heads themselves: every head choice of each pole weapon, one row each, the default one framed.
            string[] listed = { "Spear", "Halberd", "Bill", "Glaive", "Bardiche", "Poleaxe", "Polehammer" };
            // Each weapon gets a band 118 pixels tall, starting at 8 + row * 118. With seven
            // weapons the chart is 14 + 7 * 118 = 840 pixels high.
            PixelPaint chart = new PixelPaint(760, 14 + listed.Length * 118);
            chart.Fill(0, 0, chart.W, chart.H, new Color32(232, 220, 196, 255));
            for (int row = 0; row < listed.Length; row++)
            {
                int weapon = Array.IndexOf<string>(BrawlKit.Weapons, listed[row]);
                List<string> heads = Hilts.Choices(weapon, 0);
                int top = 8 + row * 118;
                int across = 96;
                PixelText.Draw(chart, BrawlKit.WeaponName(weapon), PixelArt.Caps, 8, top + 40, PopupArt.Rubric);
                chart.HLine(8, top + 118 - 6, chart.W - 16, MapInk.InkFaint);
                // Each head becomes a four-slot choice with only the first slot filled. The first
                // head in the list is written as null rather than by name, and that entry is the
                // one framed below.
                List<(string[] choice, string name)> named = new List<(string[], string)>();
                foreach (string head in heads)
                    named.Add((new string[] { head == heads[0] ? null : head, null, null, null },
                        Hilts.Name(head)));
                for (int k = 0; k < named.Count; k++)
                {
                    Sprite dressed = Hilts.Look(weapon, named[k].Item1);
                    PixelPaint drawn = dressed != null ? PixelUI.Pixels(dressed) : null;
                    if (drawn == null) continue;
                    // At most 56 source rows are used, and each source pixel is drawn as a 2 by 2
                    // block. The doubled height of 112 stays inside the band, above the caption at
                    // top + 106.
                    int height = Mathf.Min(56, drawn.H);
                    for (int y = 0; y < height; y++)
                        for (int x = 0; x < drawn.W; x++)
                        {
                            Color32 px = drawn.Px[y * drawn.W + x];
                            // Pixels with alpha below 8 are skipped, so the cream background shows
                            // through around the head.
                            if (px.a < 8) continue;
                            for (int dy = 0; dy < 2; dy++)
                                for (int dx = 0; dx < 2; dx++)
                                    chart.Set(across + x * 2 + dx, top + 2 + y * 2 + dy, px);
                        }
                    string said = named[k].Item2;
                    // The frame extends 3 pixels beyond the doubled sprite on each side and is 114
                    // pixels tall.
                    if (k == 0) chart.Frame(across - 3, top, drawn.W * 2 + 6, 114, PopupArt.Rubric, 1);
                    PixelText.Draw(chart, said, PixelArt.Body, across, top + 112 - 6,
                        k == 0 ? PopupArt.Rubric : MapInk.Ink);
                    // The next head starts after whichever is wider, the doubled sprite plus 10 or
                    // the caption plus 8. For example, a sprite 30 wide takes 70, a caption 90
                    // wide takes 98, so across advances by 98.
                    across += Mathf.Max(drawn.W * 2 + 10, PixelText.Width(said, PixelArt.Body) + 8);
                }
            }
            Save(chart, "6_heads");

            Vigour();
            ClothIcons();

            Debug.Log("[UiShots] written to " + _dir);
            // Ends the player once every file is written.
            Application.Quit();
        }

        /// <summary>
        /// Returns the pickup's display name, or the prefab name itself when there is no pickup.
        /// </summary>
        static string Weapon(string prefab)
        {
            WeaponPickup pickup = BrawlKit.PickupOf(Array.IndexOf<string>(BrawlKit.Weapons, prefab));
            return pickup != null ? pickup.DisplayName : prefab;
        }

        /// <summary>
        /// Every item is enabled, and the size and other fields are pinned, so each run paints the
        /// same menu.
        /// </summary>
        static MainMenuArt.Reading Menu(string[] items, int lit)
        {
            bool[] on = new bool[items.Length];
            for (int i = 0; i < on.Length; i++) on[i] = true;
            return new MainMenuArt.Reading { W = 480, H = 270, T = 8.65f,
                Items = items, Enabled = on, Item = lit, Version = "Closed alpha 0.1" };
        }

        /// <summary>
        /// Every frame of a walk through the loadouts screen, written as numbered pictures.
        /// </summary>
        void Tour(LoadoutScreen screen)
        {
            Directory.CreateDirectory(Path.Combine(_dir, "loadouts_tour"));
            int frame = 0;
            // Paints the screen once and writes that same picture `frames` times under running
            // four-digit numbers. Played back in sequence, each view is held for that many frames.
            // The counter is shared by all calls.
            void Hold(int frames)
            {
                PixelPaint picture = screen.Paint();
                for (int i = 0; i < frames; i++)
                    Save(picture, Path.Combine("loadouts_tour", frame++.ToString("0000")));
            }
            void Along(ArmorLayer layer, string[] pieces)
            {
                screen.Show(layer, true);
                foreach (string piece in pieces)
                {
                    int at = screen.ChoiceOf(piece);
                    // Pointing at each found piece holds for 16 frames. Afterwards the pointer is
                    // cleared, so the next layer starts unpointed.
                    if (at < 0) continue;   // not in the list this view showed
                    screen.Point(at);
                    Hold(16);
                }
                screen.Point(-1);
            }

            screen.Tab(0);
            screen.Overview(1);
            Hold(24);
            // The figure turned through the four sides.
            foreach (Dir face in new[] { Dir.Right, Dir.Up, Dir.Left, Dir.Down })
            {
                screen.FaceFigure(face);
                Hold(10);
            }
            // The head gear.
            Along(ArmorLayer.Helmet, new[] { "Skullcap", "Sallet", "Barbute", "Bascinet" });
            Along(ArmorLayer.Visor, new[] { "SalletVisor", "BascinetVisor" });
            Along(ArmorLayer.Coif, new[] { "HoodLiripipeGreen", "MailCoif" });
            Along(ArmorLayer.Bevor, new[] { "Bevor" });
            // The upper body.
            screen.Overview(2);
            Hold(20);
            Along(ArmorLayer.Plate, new[] { "Brigandine", "Breastplate", "Kastenbrust" });
            Along(ArmorLayer.Coat, new[] { "DoubletBlack", "Jupon", "Tabard" });
            screen.Show(ArmorLayer.Coat, false);
            Hold(14);
            // The colour picker.
            screen.PickColour();
            Hold(18);
            screen.Show(ArmorLayer.Coat, false);
            // The limbs.
            screen.Overview(3);
            Hold(16);
            Along(ArmorLayer.Gloves, new[] { "Gloves", "Gauntlets" });
            // The weapon and its attacks.
            screen.ShowWeapon();
            Hold(16);
            // Steps 0 to 2 of the first attack are shown, 16 frames each.
            for (int step = 0; step < 3; step++)
            {
                screen.ShowAttack(0, step);
                Hold(16);
            }
            screen.ShowAttack(0, 0);
            // The combos card over the weapon pane.
            screen.OpenCombos(true);
            Hold(30);
            screen.OpenCombos(false);
            // The weapon list with the comparison beneath, then the carried list.
            foreach (string weapon in new[] { "Longsword", "Mace", "Halberd", "Warhammer" })
            {
                screen.Point(screen.ChoiceOf(weapon));
                Hold(14);
            }
            screen.ShowCarried(2);
            Hold(10);
            // The carried list is walked the same way after switching to carried slot 2.
            foreach (string at in new[] { "Knife", "Mace" })
            {
                screen.Point(screen.ChoiceOf(at));
                Hold(14);
            }
            screen.Point(-1);
            // The keys, and how to make one.
            screen.Tab(1);
            screen.Show(ArmorLayer.Helmet, false);
            Hold(24);
            screen.KeyList();
            Hold(20);
        }

        /// <summary>
        /// Draws an icon for each piece of clothing that has none, from its model alone.
        /// </summary>
        void ClothIcons()
        {
            string dir = Path.Combine(_dir, "icons");
            Directory.CreateDirectory(dir);
            // The list is a copy of the piece names, so appending the women's clothes leaves
            // BrawlKit.Pieces unchanged. Each name is looked up as "thing/" plus the name.
            List<string> clothes = new List<string>(BrawlKit.Pieces);
            clothes.AddRange(WomensClothes);
            int drawn = 0;
            foreach (string cloth in clothes)
            {
                GameObject asset = Content.Prefab("thing/" + cloth);
                ArmorPiece to = asset != null ? asset.GetComponentInChildren<ArmorPiece>(true) : null;
                if (to == null || to.icon != null) continue;  // not gear, or it already has an icon

                // Unlike Save, icons are written at one pixel per art pixel and keep their
                // transparency.
                PixelPaint picture = Mannequin.PieceAlone(asset);
                if (picture == null) { Debug.LogWarning("[UiShots] nothing of " + cloth + " shows to draw its icon"); continue; }

                // Textures run bottom-up, so the rows are flipped.
                Texture2D texture = new Texture2D(picture.W, picture.H, TextureFormat.RGBA32, false);
                Color32[] pixels = new Color32[picture.W * picture.H];
                for (int y = 0; y < picture.H; y++)
                    for (int x = 0; x < picture.W; x++)
                        pixels[(picture.H - 1 - y) * picture.W + x] = picture.Px[y * picture.W + x];
                texture.SetPixels32(pixels);
                texture.Apply();
                File.WriteAllBytes(Path.Combine(dir, cloth + ".png"), texture.EncodeToPNG());
                UnityEngine.Object.Destroy(texture);
                drawn++;
            }
            Debug.Log("[UiShots] cloth icons drawn: " + drawn);
        }

        /// <summary>
        /// The stamina bar through a scripted fight: swings, a bleeding cut, over-extending and a dressing, one picture per frame.
        /// </summary>
        void Vigour()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "vigour"));
            // Runs a small stamina model at 30 frames a second for 13 seconds, which is about 390
            // frames. Each frame is fed to the bar and saved as one numbered picture.
            VigourBar bar = new VigourBar();
            List<VigourBar.Cut> cuts = new List<VigourBar.Cut>();
            float stamina = 180, health = 100, bleed = 0, regenAt = 0, regenFrom = -1;
            bool winded = false;
            // A swing clamps stamina at 0 and delays regeneration by 0.8 seconds, or by 1.7
            // seconds when it empties the bar. It also restarts the regeneration ramp, and an
            // empty bar sets winded.
            void Spend(float v, float cost)
            {
                stamina = Mathf.Max(0, stamina - cost);
                regenAt = v + (stamina <= 0 ? 1.7f : 0.8f);
                regenFrom = -1;
                winded |= stamina <= 0;
            }
            int frame = 0;
            const float dt = 1f / 30f;
            // A condition of the form elapsed >= at && elapsed - dt < at fires on exactly one
            // frame: the first frame at or past the time at.
            for (float elapsed = 0; elapsed < 13f; elapsed += dt)
            {
                // Four swings, then a hit that cuts and bleeds.
                foreach (float at in new[] { 0.8f, 1.4f, 2f, 2.6f })
                    if (elapsed >= at && elapsed - dt < at) Spend(elapsed, 24);
                if (elapsed >= 3.6f && elapsed - dt < 3.6f)
                {
                    health -= 34;
                    bleed = 1.2f;
                    cuts.Add(new() { Loss = 22, Bleeding = true });
                    bar.Hit(0.2f);
                }
                // Over-extending: each swing in the chain costs more than the last.
                foreach (float at in new[] { 5.2f, 5.6f, 6, 6.4f, 6.8f })
                    if (elapsed >= at && elapsed - dt < at) Spend(elapsed, 24 * Mathf.Pow(1.45f, (at - 5.2f) / 0.4f));

                // Dressing the cut stops the bleeding.
                if (elapsed >= 9.5f && elapsed - dt < 9.5f) { bleed = 0; cuts[0] = new() { Loss = 22, Dressed = true }; }

                // Health never drops below 1.
                health = Mathf.Max(1, health - bleed * dt);
                // The cap shrinks with health and with each cut. At health 66 it is 180 * (0.4 +
                // 0.6 * 0.66) = 143.3, and one cut of 22 brings it to 121.3.
                float cap = 180 * Mathf.Lerp(0.4f, 1, health / 100);
                foreach (VigourBar.Cut c in cuts) cap -= c.Loss;
                if (elapsed >= regenAt && stamina < cap)
                {
                    if (regenFrom < 0) regenFrom = elapsed;
                    // Regeneration runs at 22 a second, or 33 while winded. It ramps smoothly from
                    // 15% to the full rate over the first 1.2 seconds.
                    float rate = 22 * (winded ? 1.5f : 1)
                        * Mathf.Lerp(0.15f, 1, Mathf.SmoothStep(0, 1, (elapsed - regenFrom) / 1.2f));
                    stamina = Mathf.Min(cap, stamina + rate * dt);
                }
                stamina = Mathf.Min(stamina, cap);
                // Winded clears once stamina is back to 30% of the cap.
                if (winded && stamina >= cap * 0.3f) winded = false;
                VigourBar.Reading reading = default;
                reading.Current = stamina;
                reading.Cap = cap;
                reading.Full = 180;
                reading.Winded = winded;
                reading.Busy = true;
                reading.Bleeding = bleed;
                reading.Health = health;
                reading.HealthMax = 100;
                reading.Cuts = cuts;
                bar.Step(dt, reading);
                PixelPaint part = bar.Paint();
                // The bar is padded by 4 pixels on each side and 2 pixels above and below.
                PixelPaint fit = new PixelPaint(part.W + 8, part.H + 4);
                for (int y = 0; y < part.H; y++) for (int x = 0; x < part.W; x++)
                        fit.Px[(y + 2) * fit.W + x + 4] = part.Px[y * part.W + x];
                Save(fit, Path.Combine("vigour", frame++.ToString("0000")));
            }
        }

        /// <summary>
        /// Each art pixel becomes a 3 by 3 block, and rows are flipped for the texture. For
        /// example, pixel (2, 0) of a picture 10 high fills texture rows 27 to 29 and columns 6 to
        /// 8. A name may contain a subfolder, which the caller must create first, as Tour and
        /// Vigour do.
        /// </summary>
        void Save(PixelPaint picture, string name)
        {
            Texture2D texture = new Texture2D(picture.W * 3, picture.H * 3, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[texture.width * texture.height];
            for (int y = 0; y < picture.H; y++)
                for (int x = 0; x < picture.W; x++)
                {
                    Color32 px = picture.Px[y * picture.W + x];
                    // Partly transparent pixels are blended over a fixed dark colour, so every
                    // pixel in the PNG is opaque.
                    if (px.a < 255)
                        px = Color32.Lerp(new Color32(15, 11, 10, 255), new Color32(px.r, px.g, px.b, 255),
                            px.a / 255f);
                    for (int dy = 0; dy < 3; dy++)
                        for (int dx = 0; dx < 3; dx++)
                            pixels[((picture.H - 1 - y) * 3 + dy) * texture.width + x * 3 + dx] = px;
                }
            texture.SetPixels32(pixels);
            texture.Apply();
            File.WriteAllBytes(Path.Combine(_dir, name + ".png"), texture.EncodeToPNG());
            // The texture is destroyed after encoding so that each picture does not leave one
            // behind.
            UnityEngine.Object.Destroy(texture);
        }

        /// <summary>
        /// These names are added to the piece list only for ClothIcons, and they go through the
        /// same checks for an ArmorPiece and a missing icon.
        /// </summary>
        static readonly string[] WomensClothes =
        {
            "ApronWoman", "Cepiec", "ChemiseLinen", "CoatSheepskinWoman", "Fillet", "GirdleKeys",
            "GownBurgherGreen", "GownNobleScarlet", "GownWidowBlack", "HabitNun", "Headcloth", "HoodWoman",
            "HouppelandeWoad", "Kerchief", "KerchiefRed", "KirtleGreen", "KirtleMadder", "KirtleRusset",
            "KirtleWoad", "Kruseler", "MantleWoman", "NunVeil", "ShawlWool", "SmockWorkWoman",
            "SurcoteFur", "VeilWimple", "WomanShoes", "Wreath"
        };
    }

    /// <summary>
    /// An in-world interactable that plays a paper sound and opens the wave menu for its arena.
    /// </summary>
    public class WaveBook : MonoBehaviour, IInteractable
    {
        public Arena arena;

        bool _enabled = true;
        public bool Interactable
        {
            // Interaction is offered only when the flag is set, the component is active, an arena
            // is assigned and no pixel game window is open. The setter changes only the flag, so
            // setting true does not guarantee that reading it returns true.
            get => _enabled && isActiveAndEnabled && arena != null && !UI.Pixel.PixelGameHost.IsOpen;
            set => _enabled = value;
        }
        public string InteractionText => TestText.T("Read the roll");
        /// <summary>
        /// Beginning and ending an interaction do nothing; only OnInteracted acts.
        /// </summary>
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        public void OnInteracted()
        {
            GameSounds.UI("UI/Paper/Slide");
            UI.Pixel.PixelGameHost.Show(new WaveMenu(arena));
        }
    }
}
