/*
 * Builds the bench inspector panel for the picked entry, a JObject in the mod project, and the
 * base-picture textures the editor draws underneath. Inspector() clears the panel and rebuilds it
 * from _entry, _weapon and the base prefab. Each edit then follows the same order: change _entry,
 * call _project.Changed(), Later() and State(), then rebuild with Inspector() or swap one block
 * with ReplaceRow. BodyGuide caches a body atlas in _bodyGuide and _bodyRects, which GuideFor
 * reads to overlay body parts on a sheet. During a slider drag, HeatShown reads the shared
 * _heatMoving/_heatMovingTo pair so the heat graph previews values not yet stored.
 */
using System;
using System.Collections.Generic;
using Firearms;
using Modding.Bench.Pick;
using Net.Bodies;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    public sealed partial class ModBench : MonoBehaviour
    {
        /// <summary>
        /// Leaves text fields selectable but read-only, and disables every other control under
        /// side, including elements with the "b-seg" class. Only buttons whose text is exactly
        /// "Back" stay usable.
        /// </summary>
        private static void LockSide(VisualElement side)
        {
            side.Query<TextField>().ForEach(t => t.isReadOnly = true);
            side.Query<DropdownField>().ForEach(d => d.SetEnabled(false));
            side.Query<Toggle>().ForEach(t => t.SetEnabled(false));
            side.Query<PickField>().ForEach(f => f.SetEnabled(false));
            side.Query(null, "b-seg").ForEach(g => g.SetEnabled(false));
            side.Query<Button>().ForEach(b => { if (b.text != "Back") b.SetEnabled(false); });
        }

        /// <summary>
        /// Builds once, then returns the cached atlas. Nothing is cached when the prefab or its
        /// sprites are missing, so a later call tries again.
        /// </summary>
        private Texture2D BodyGuide()
        {
            if (_bodyGuide != null) return _bodyGuide;
            GameObject body = PrefabTable.Get("body/Player");
            if (body == null) return null;
            List<Sprite> all = new List<Sprite>();
            // Walks every DirectionFlipper, including inactive ones, and takes the four facing
            // sprites that BodyLook.OfBody accepts, skipping nulls and repeats.
            foreach (DirectionFlipper flipper in body.GetComponentsInChildren<DirectionFlipper>(true))
                foreach (Sprite sprite in new[] {flipper.down, flipper.left, flipper.right, flipper.up})
                    if (sprite != null && BodyLook.OfBody(sprite) && !all.Contains(sprite)) all.Add(sprite);
            if (all.Count == 0) return null;
            // The atlas runs from the origin to the furthest sprite edge. For example, rects
            // (0,0,16,16) and (16,0,16,24) give a 32×24 texture.
            int needed = 0, bottom = 0;
            foreach (Sprite sprite in all)
            {
                needed = Mathf.Max(needed, Mathf.CeilToInt(sprite.rect.xMax));
                bottom = Mathf.Max(bottom, Mathf.CeilToInt(sprite.rect.yMax));
            }
            _bodyGuide = new Texture2D(needed, bottom, TextureFormat.RGBA32, false) {filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp};
            // Filling with a zeroed array leaves every gap between sprites at alpha 0, and
            // GuideFor skips those pixels.
            _bodyGuide.SetPixels32(new Color32[needed * bottom]);
            // Each rect is stored in atlas coordinates, bottom-up, so GuideFor can match sheet
            // cells against it directly.
            _bodyRects.Clear();
            foreach (Sprite sprite in all)
            {
                // The readable copy from ModKit.Pixels is only needed for the copy into the atlas,
                // so it is destroyed straight after.
                Texture2D read = ModKit.Pixels(sprite);
                _bodyGuide.SetPixels32((int)sprite.rect.x, (int)sprite.rect.y, read.width, read.height, read.GetPixels32());
                _bodyRects.Add(new RectInt((int)sprite.rect.x, (int)sprite.rect.y, read.width, read.height));
                Destroy(read);
            }
            _bodyGuide.Apply(false);
            return _bodyGuide;
        }

        /// <summary>
        /// Returns the base's picture to draw under the one being edited. It returns null when
        /// there is no prefab or entry, or when OnShot is set.
        /// </summary>
        private Texture2D Onion(out Vector2Int at)
        {
            at = Vector2Int.zero;
            GameObject prefab = BasePrefab();
            if (prefab == null || _entry == null || OnShot) return null;
            string name = BaseOf(_entry);
            if (_weapon)
            {
                Texture2D look = BaseLook(name, prefab);
                if (look == null) return null;
                try
                {
                    // at is the mod's grip minus the base's grip, so the two pictures line up. For
                    // example, grip (12,5) and pivot (10,4) give at (2,1). A ModProblem while
                    // reading the grip leaves at at zero and still returns the picture.
                    if (BaseGrip(prefab, look.height) is { } pivot && ModRead.Pixel(_entry, "grip") is { } grip)
                        at = grip - pivot;
                }
                catch (ModProblem)
                {
                }
                return look;
            }
            // Sheets are cached per base and slot. The "picture" slot uses name.png and every
            // other slot uses name.slot.png, so base "vest" with slot "back" wants
            // "vest.back.png".
            string key = name + "|" + _slot;
            // A destroyed texture compares equal to null under Unity's ==, so a stale cache entry
            // falls through and is loaded again.
            if (BaseSheets.TryGetValue(key, out Texture2D ready) && ready != null) return ready;
            Dictionary<string, Texture2D> loaded = new();
            ModKit.Start(prefab, name, loaded, out JObject owners);
            string shape = _slot == "picture" ? name + ".png" : name + "." + _slot + ".png";
            foreach (KeyValuePair<string, Texture2D> picture in loaded)
                if (picture.Key == shape)
                {
                    picture.Value.filterMode = FilterMode.Point;
                    BaseSheets[key] = picture.Value;
                }
                else
                {
                    // ModKit.Start loads every picture of the base, and only the wanted one is
                    // kept. If none matches, nothing is cached and the method returns null.
                    Destroy(picture.Value);
                }
            return BaseSheets.TryGetValue(key, out Texture2D sheet) ? sheet : null;
        }

        /// <summary>Where the weapon is held, in the picture's pixels. Null when the prefab will not say.</summary>
        private static Vector2Int? BaseGrip(GameObject prefab, int height)
        {
            ProceduralWeapon weapon = prefab.GetComponentInChildren<ProceduralWeapon>(true);
            if (weapon == null || weapon.mainGrip == null || weapon.weaponSprite == null || weapon.weaponSprite.sprite == null) return null;
            Sprite sprite = weapon.weaponSprite.sprite;
            // Moves the grip into the sprite's local space, scales it to pixels and adds the
            // pivot, giving a bottom-up sprite pixel that ModPictures.Pixel converts using the
            // picture height.
            Vector2 point = sprite.pivot + (Vector2)weapon.weaponSprite.transform.InverseTransformPoint(weapon.mainGrip.position) * sprite.pixelsPerUnit;
            return ModPictures.Pixel(point, height);
        }

        /// <summary>
        /// Only one guide texture lives at a time, because the previous one is destroyed before
        /// anything else happens. The method returns null when the atlas is missing, when there are
        /// no cells, or when no body pixel lands in the result.
        /// </summary>
        private Texture2D GuideFor(int width, int height, List<ValueTuple<RectInt, string>> cells)
        {
            if (_guide != null) { Destroy(_guide); _guide = null; }
            Texture2D body = BodyGuide();
            if (body == null || cells.Count == 0) return null;
            Color32[] body32 = body.GetPixels32();
            Color32[] shown = new Color32[width * height];
            bool any = false;
            foreach ((RectInt rect, string _) in cells)
            {
                // Cell rects count y from the top, and this flips them to the texture's bottom-up
                // rows. With height 64, a cell at y 0 and height 16 becomes y 48.
                RectInt my = new RectInt(rect.x, height - rect.yMax, rect.width, rect.height);
                foreach (RectInt there in _bodyRects)
                {
                    int left = Mathf.Max(my.xMin, there.xMin), bottom = Mathf.Max(my.yMin, there.yMin);
                    int right = Mathf.Min(my.xMax, there.xMax), top = Mathf.Min(my.yMax, there.yMax);
                    if (right <= left || top <= bottom) continue;
                    float loud = (right - left) * (top - bottom);
                    // A cell and a body rect are paired only when their overlap covers at least
                    // half of each one's area. Two 16×16 rects sharing 16×8 = 128 pixels just
                    // pass.
                    if (loud < 0.5f * my.width * my.height || loud < 0.5f * there.width * there.height) continue;
                    for (int y = bottom; y < top; y++)
                        for (int x = left; x < right; x++)
                        {
                            // The same x and y index both the atlas and the guide, so this assumes
                            // the sheet's layout matches the atlas. Pixels outside either texture
                            // are skipped.
                            if (x >= body.width || y >= body.height || x >= width || y >= height) continue;
                            Color32 pixel = body32[y * body.width + x];
                            if (pixel.a <= 0) continue;
                            shown[y * width + x] = pixel;
                            any = true;
                        }
                }
            }
            if (!any) return null;
            _guide = new Texture2D(width, height, TextureFormat.RGBA32, false) {filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp};
            _guide.SetPixels32(shown);
            _guide.Apply(false);
            return _guide;
        }

        /// <summary>
        /// The property is read fresh on each use, so callbacks see whether "heat" currently
        /// exists. A missing value or one that is not an object both give null.
        /// </summary>
        private JObject HeatEntry => _entry != null && _entry["heat"] is JObject heat ? heat : null;

        private VisualElement HeatSection()
        {
            // Clearing these first makes HeatShown do nothing whenever this build has no heat
            // numbers.
            _heatGraph = null;
            _heatSum = null;
            JObject heat = HeatEntry;
            VisualElement seg = BenchLook.Seg(new[] {"No", "Heats"}, heat != null ? 1 : 0, value =>
            {
                // Picking the state already in place does nothing.
                if (value == (HeatEntry != null ? 1 : 0)) return;
                if (value == 0)
                {
                    // Removal waits for confirmation, while adding happens at once. Both paths
                    // call _project.Undo() before changing _entry, and both rebuild the whole
                    // inspector.
                    Ask("Remove heating?", "The numbers below go. Undo puts them back.", "Remove", () =>
                    {
                        _project.Undo();
                        _entry.Remove("heat");
                        _project.Changed();
                        Later();
                        Inspector();
                        State();
                    });
                }
                else
                {
                    _project.Undo();
                    _entry["heat"] = new JObject();
                    _project.Changed();
                    Later();
                    Inspector();
                    State();
                }
            });
            seg.tooltip = "Heats as it fires; too hot, it locks and vents until it has cooled";
            VisualElement s = BenchLook.Section("Heat", seg);
            if (heat == null) return s;
            _heatGraph = new HeatGraph();
            s.Add(_heatGraph);
            _heatSum = BenchLook.Text("", "faint", "b-heat-sum");
            s.Add(_heatSum);
            // While a slider is dragged, its unsaved value overrides the stored one so the graph
            // follows the drag. The end callback clears the override and redraws.
            foreach ((string key, string label, float min, float max, float step, double size, float otherwise, string title) in HeatNumbers)
                s.Add(ShotSlider(heat, key, label, min, max, step, false, size, title, value =>
                {
                    _heatMoving = key;
                    _heatMovingTo = (float)value;
                    HeatShown();
                }, otherwise, "Tick: where a gun that heats starts", _ => { _heatMoving = null; HeatShown(); }));
            HeatShown();
            return s;
        }

        private void HeatShown()
        {
            JObject heat = HeatEntry;
            // V prefers the value being dragged, then a stored integer or float, then the default.
            // Anything stored that is not numeric also falls back to the default.
            float V(string key, float otherwise) => key == _heatMoving ? _heatMovingTo
                : heat[key] is JValue v && v.Type is JTokenType.Integer or JTokenType.Float ? (float)(JToken)v : otherwise;
            if (_heatGraph == null || heat == null) return;
            GameObject prefab = _built != null ? _built : BasePrefab();
            Firearm gun = prefab?.GetComponentInChildren<Firearm>(true);
            // With no Firearm found, the gun is treated as automatic and fires at 600 a minute.
            // Otherwise the entry's weapon override for the current mode wins over the prefab's
            // rate.
            bool auto = gun == null || gun.mode == Firearm.FireMode.Automatic;
            string on = auto ? "roundsPerMinute" : "singleRate";
            float rate = _entry["weapon"]?[on] is JValue v2 && v2.Type is JTokenType.Integer or JTokenType.Float ? (float)(JToken)v2
                : gun != null ? (auto ? gun.roundsPerMinute : gun.singleRate) : 600f;
            HeatGraph.Run run = HeatGraph.Simulate(V("perShot", 0.06f), V("cooling", 0.4f), V("coolDelay", 0.35f), V("unlockAt", 0.3f), V("ventBoost", 1.3f), rate);
            _heatGraph.Show(run, V("unlockAt", 0.3f));
            _heatGraph.tooltip = $"The trigger held from cold, {Mathf.RoundToInt(rate)} a minute{(auto ? " on automatic" : "")}; red: locked";
            // A negative Shots means the simulated gun never locks, and an infinite Locked means
            // it never cools back down.
            if (run.Shots < 0) _heatSum.text = $"Never locks at {Mathf.RoundToInt(rate)} a minute";
            else if (float.IsInfinity(run.Locked)) _heatSum.text = $"Locks after {run.Shots} shots ({run.LockAt:0.0} s) and never cools";
            else _heatSum.text = $"Locks after {run.Shots} shots ({run.LockAt:0.0} s) · locked {run.Locked:0.0} s · cold {run.Cold:0.0} s after";
        }

        private void Inspector()
        {
            // Each call discards the whole panel, so controls and their references (_problemBox,
            // _statsBox, _strip) are recreated every time.
            _inspector.Clear();
            _problemBox = null;
            _statsBox = null;
            if (_project == null) return;
            if (_entry == null)
            {
                _inspector.Add(BenchLook.Text("Nothing picked", "b-empty"));
                return;
            }
            GameObject prefab = BasePrefab();
            // The box is added before Problems() runs so there is something to fill. The stats
            // section appears only when the base prefab exists.
            _problemBox = BenchLook.Box();
            _inspector.Add(_problemBox);
            Problems();
            if (prefab != null) _inspector.Add(StatsSection());
            VisualElement details = BenchLook.Section("Details", null);
            // In this branch the entry is shown against the base's own title: blank fields fall
            // back to the base's name and description. In the other branch the entry has its own
            // id, name and a changeable base.
            if (Changing)
            {
                details.Add(BenchLook.Prop("Changes", BenchLook.Text(BaseTitle(prefab, BaseOf(_entry))), "Every one of ours in the game - in hands, on racks, in loadouts - takes this mod's picture and numbers"));
                TextField name = BenchLook.Field(_entry.Value<string>("title") ?? "", s =>
                {
                    SetText("title", s);
                    List();
                }, false, false);
                name.textEdition.placeholder = BaseTitle(prefab, BaseOf(_entry));
                details.Add(BenchLook.Prop("Name", name, "What players see it called; blank keeps ours"));
                TextField description = BenchLook.Field(_entry.Value<string>("description") ?? "", s => SetText("description", s), true, false);
                description.textEdition.placeholder = "ours";
                details.Add(BenchLook.Prop("Description", description, "What players read about it; blank keeps ours"));
            }
            else
            {
                details.Add(BenchLook.Prop("Id", BenchLook.Field(_entry.Value<string>("name"), Rename, false, true), "In the game it is " + _project.Id + ".<id>: letters, digits and _"));
                details.Add(BenchLook.Prop("Name", BenchLook.Field(_entry.Value<string>("title") ?? "", s =>
                {
                    SetText("title", s);
                    List();
                }, false, false), "What players see it called; blank: made from its id"));
                details.Add(BenchLook.Prop("Description", BenchLook.Field(_entry.Value<string>("description") ?? "", s => SetText("description", s), true, false), "What players read about it"));
                VisualElement from = BenchLook.Box("row", "grow");
                from.Add(BenchLook.Text(BaseTitle(prefab, _entry.Value<string>("base")), "grow"));
                from.Add(BenchLook.Tip(BenchLook.Btn("Change", () => Library(_weapon, true), null, "sm ghost"), "Make it from another of ours"));
                details.Add(BenchLook.Prop("Made from", from, "How it moves, sounds and fits is the base's; the picture and the numbers are this one's"));
            }
            _inspector.Add(details);
            // Without a prefab the item counts as not a gun, so no shot or heat sections appear
            // and melee numbers are listed.
            bool gun = prefab != null && prefab.GetComponentInChildren<Firearm>(true) != null;
            _strip = null;
            if (_weapon)
            {
                Hands();
                if (gun)
                {
                    _inspector.Add(ShotSection());
                    _inspector.Add(HeatSection());
                }
                _inspector.Add(SoundsSection(gun));
            }
            else
            {
                Sheets(prefab);
            }
            VisualElement numbers = BenchLook.Section("Numbers", BenchLook.Text("blank: the base's", "faint"));
            numbers.Add(PointsRow());
            // Pieces use PieceNumbers, and weapons use GunNumbers or MeleeNumbers. Number can
            // return null for a row, and such rows are left out.
            foreach ((string key, string label, string title) in !_weapon ? PieceNumbers : gun ? GunNumbers : MeleeNumbers)
            {
                VisualElement row = this.Number(key, label, title, true);
                if (row != null) numbers.Add(row);
            }
            _inspector.Add(numbers);
            VisualElement every = BenchLook.Section("Every number", null);
            VisualElement list = BenchLook.Box();
            Button show = null;
            // show is declared first so the click handler can remove its own button. Every then
            // fills the list only on demand.
            show = BenchLook.Btn("Show every number the base has", () =>
            {
                show.RemoveFromHierarchy();
                Every(list);
            }, "search", "sm");
            every.Add(show);
            every.Add(list);
            _inspector.Add(every);
            VisualElement end = BenchLook.Section("", null);
            VisualElement buttons = BenchLook.Box("row");
            Button duplicate = BenchLook.Btn("Duplicate", () =>
            {
                JObject copy = _project.Duplicate(_entry, _weapon);
                Select(copy, _weapon);
                State();
                Toast("Copied as " + NameOf(copy));
            }, "copy", "ghost");
            duplicate.tooltip = "A copy of it, pictures and all, to make another from";
            buttons.Add(duplicate);
            buttons.Add(BenchLook.Box("sp"));
            buttons.Add(BenchLook.Tip(BenchLook.Btn("Remove from the mod", () =>
            {
                // The prompt names the entry by its title, or by NameOf when it has none.
                Ask("Remove " + (_entry.Value<string>("title") ?? NameOf(_entry)) + "?", "Its pictures stay in the folder.", "Remove", () =>
                {
                    _project.Remove(_entry);
                    Select(null, _weapon);
                    State();
                }, null, null);
            }, "x", "ghost danger"), "Takes it out of the mod; its pictures stay in the folder"));
            end.Add(buttons);
            _inspector.Add(end);
        }

        private int AutoPoints()
        {
            // A built prefab is preferred over the base, so the worked-out points follow the mod's
            // current numbers. Without a prefab the result is 0.
            GameObject prefab = _built != null ? _built : BasePrefab();
            if (prefab == null) return 0;
            return _weapon
                ? Modes.Brawl.Points.WorthOf(prefab.GetComponentInChildren<Player.WeaponPickup>(true), BaseOf(_entry))
                : Modes.Brawl.Points.WorthOf(prefab.GetComponentInChildren<Player.ArmorPiece>(true));
        }

        private VisualElement PointsRow()
        {
            JToken points = _entry["points"];
            VisualElement row = BenchLook.Box("b-field-row");
            // The "set" class marks a row whose points are stored, as against worked out.
            row.EnableInClassList("set", points != null);
            Label label = BenchLook.Text("Loadout points");
            label.tooltip = $"What it costs of a loadout's {ListPage} points. Blank: worked out from its numbers, as the game does for its own.";
            row.Add(label);
            VisualElement block = BenchLook.Box("b-field-block", "b-points");
            List<float> peers = new List<float>();
            // Peers' worths become marks on the slider, so the stored value can be compared with
            // similar items.
            foreach (Base peer in Peers())
                peers.Add(_weapon
                    ? Modes.Brawl.Points.WorthOf(peer.Prefab.GetComponentInChildren<Player.WeaponPickup>(true), peer.Name)
                    : Modes.Brawl.Points.WorthOf(peer.Prefab.GetComponentInChildren<Player.ArmorPiece>(true)));
            int worked = AutoPoints();
            BenchSlider slider = new BenchSlider(0f, 100f, points != null ? (float)points : worked, worked, peers, 1d, true, true);
            slider.tooltip = $"Marks: what {peers.Count} of ours of its kind cost · tick: what its numbers make it";
            // Dragging only rewrites the text and does not fire the field's callback. Letting go
            // stores the rounded value, so 37.6 is stored as 38.
            slider.Moving += n => _pointsField.SetValueWithoutNotify(((int)n).ToString());
            slider.Set += n =>
            {
                _entry["points"] = (int)Math.Round(n);
                _project.Changed();
                Later();
                State();
                // Every change rebuilds this whole block in place, so the reset button, the
                // worked-out value and the marks match the new state.
                ReplaceRow(block, PointsRow());
            };
            _pointsField = BenchLook.Field(points != null ? Shown(points) : "", text =>
            {
                // A blank entry removes the override. A whole number from 0 to ListPage is stored.
                // Anything else only shows a toast and leaves the entry untouched.
                if (string.IsNullOrWhiteSpace(text))
                {
                    _entry.Remove("points");
                }
                else if (int.TryParse(text.Trim(), out int n) && n >= 0 && n <= ListPage)
                {
                    _entry["points"] = n;
                }
                else
                {
                    Toast($"Points are a whole number from 0 to {ListPage}");
                    return;
                }
                _project.Changed();
                Later();
                State();
                ReplaceRow(block, PointsRow());
            }, false, true);
            _pointsField.AddToClassList("num");
            _pointsField.textEdition.placeholder = AutoPoints().ToString();
            if (points != null)
            {
                Label was = BenchLook.Text(AutoPoints().ToString(), "faint", "mono", "b-was");
                was.tooltip = "What its numbers make it";
                row.Add(was);
            }
            row.Add(_pointsField);
            if (points != null)
            {
                Button reset = BenchLook.Btn(null, () =>
                {
                    _entry.Remove("points");
                    _project.Changed();
                    Later();
                    State();
                    ReplaceRow(block, PointsRow());
                }, "x", "sm ghost");
                reset.tooltip = "Worked out from its numbers";
                reset.AddToClassList("b-reset");
                row.Add(reset);
            }
            block.Add(row);
            block.Add(slider);
            return block;
        }

        private void PointsShown()
        {
            // A field removed from the panel has a null panel, so a stale reference left after a
            // rebuild is skipped.
            if (_pointsField != null && _pointsField.panel != null && _entry != null)
                _pointsField.textEdition.placeholder = AutoPoints().ToString();
        }

        private static void ReplaceRow(VisualElement row, VisualElement fresh)
        {
            // A row already detached, for example one already replaced, is left alone. Otherwise
            // the new row takes the old one's index so the order is kept.
            if (row.parent == null) return;
            VisualElement parent = row.parent;
            int index = parent.IndexOf(row);
            row.RemoveFromHierarchy();
            parent.Insert(index, fresh);
        }

        private void Problems()
        {
            // The row badge is updated even when no inspector box exists. Without the box, nothing
            // else happens.
            if (_rowBadge != null)
                _rowBadge.style.display = _problems.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            if (_problemBox == null) return;
            _problemBox.Clear();
            if (_problems.Count == 0) return;
            VisualElement section = BenchLook.Section("Problems", null);
            foreach (string problem in _problems)
                section.Add(BenchLook.Text(problem, "b-problem"));
            _problemBox.Add(section);
        }

        private void Rename(string wanted)
        {
            // The id is trimmed, and an unchanged id does nothing. Each character must be an ASCII
            // letter, digit or _, so "my gun" fails on the space.
            string name = wanted.Trim();
            if (name == _entry.Value<string>("name")) return;
            foreach (char c in name)
            {
                bool ok = c >= 'a' && c <= 'z' || c >= 'A' && c <= 'Z' || c >= '0' && c <= '9' || c == '_';
                if (!ok)
                {
                    Toast("An id is letters, digits and _ only");
                    Inspector();
                    return;
                }
            }
            // An empty id is caught here because the character loop passes it. An id that
            // UniqueName would alter is already taken. Both rejections rebuild the inspector so
            // the field shows the stored id again.
            if (name.Length == 0 || _project.UniqueName(name) != name)
            {
                Toast(name.Length == 0 ? "It needs an id" : "Another thing in this mod is called that");
                Inspector();
                return;
            }
            _entry["name"] = name;
            _project.Changed();
            Later();
            List();
            State();
        }

        private void SetText(string key, string value)
        {
            // Blank or whitespace-only text removes the key so the fallback shows. Anything else
            // is stored trimmed.
            if (string.IsNullOrWhiteSpace(value)) _entry.Remove(key);
            else _entry[key] = value.Trim();
            _project.Changed();
            Later();
            State();
        }

        private static string BaseTitle(GameObject prefab, string name)
        {
            // The title comes from the weapon pickup's display name, then the armor piece's
            // display name, then a spaced form of the name. A missing prefab gives the name with a
            // note instead.
            if (prefab == null) return name + " (not in this version of the game)";
            Player.WeaponPickup pickup = prefab.GetComponentInChildren<Player.WeaponPickup>(true);
            if (pickup != null && !string.IsNullOrEmpty(pickup.DisplayName)) return pickup.DisplayName;
            Player.ArmorPiece piece = prefab.GetComponentInChildren<Player.ArmorPiece>(true);
            if (piece != null && !string.IsNullOrEmpty(piece.displayName)) return piece.displayName;
            return ModRead.Spaced(name ?? "");
        }
    }
}
