using System;
using System.Collections;
using System.Collections.Generic;
using Camera;
using Core;
using Environment;
using Modding;
using Modes;
using Player;
using UnityEngine;
using UnityEngine.Profiling;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using World;

namespace UI.Pixel
{
    /// <summary>A whole-screen cover held over hard loads (scene changes, the next map's setup), so
    /// nobody watches the world build. Drawn on the spot.</summary>
    public class LoadingScreen : MonoBehaviour
    {
        const float Fade = 0.3f;
        const float NoticeFor = 2.6f;
        private const float TipFor = 9f;   // how long one tip is shown
        const float TipFade = 0.35f;        // the fade from one tip into the next
        static LoadingScreen _instance;
        PixelCanvas _canvas;  // its own layer, above everything the user could see
        RawImage _image;
        Texture2D _texture;
        Color32[] _flipped;
        PixelPaint _backdrop;      // the picture without the progress track
        PixelPaint _strip;         // just the bottom rows, redrawn each time the nib or the bar comes round
        Color32[] _stripFlipped;
        LoadingCard _backdropOf;   // the card the canvases were built for - a new one rebuilds them
        float _tipAge;             // seconds this tip has been up
        int _footWas = int.MinValue;
        int _tipY = -1;             // screen row where the tip is to be written; -1 when there is none
        float _tipShown = 1f;      // the tip's own fade, folded into the bottom strip - it must leave the nib alone
        RawImage _ground;          // the opening land, drawn under the loading page
        Texture2D _groundTexture;
        FallingLeaves.Layer _leaves; // the falling leaves, between the ground and the page
        LoadingCard _card;
        string _noticeText;  // a notice carries its own words for this screen only
        bool _down;
        float _shown;
        float _progress;
        float _shownProgress;
        float _noticeLeft;   // counting down
        float _notice;       // the fade of the notice, 0..1
        float _time;         // the clock the leaves fall by
        static Color32[] _titlePx;
        static int _titleW;
        static int _titleH;
        static int _sceneLoads;
        static bool _quitWanted;
        const float After = 1f;      // how long everything must have been still before the settle ends
        const float Longest = 90f;   // the longest a settle waits
        static long _tidiedFrom;
        /// <summary>
        /// Starts well in the past so the once-a-second rule never blocks the first collection.
        /// </summary>
        static float _tidiedAt = -10f;
        static bool _warmedCatalogs;
        static bool _warmedFaces;
        static bool _warmedPainted;

        /// <summary>True once the screen has fully covered the display.</summary>
        public static bool IsDown => _instance != null && _instance._down && _instance._shown >= 1f;

        /// <summary>
        /// Still true through the fade-out after Hide, unlike IsDown.
        /// </summary>
        public static bool IsUp => _instance != null && (_instance._down || _instance._shown > 0f);

        /// <summary>The fraction of the load behind, 0..1 - it only climbs.</summary>
        public static float Progress { set { if (_instance != null) { _instance._progress = Mathf.Max(_instance._progress, Mathf.Clamp01(value)); } } }

        // ---- starting ----

        // Statics survive entering Play mode with domain reload off, so they are reset here.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _instance = null;
            _warmedPainted = _warmedFaces = _warmedCatalogs = false;
            _sceneLoads = 0;
            _quitWanted = false;
            // Removing before adding keeps exactly one handler registered, even when this runs
            // again in the same domain with domain reload off.
            Application.wantsToQuit -= WantsToQuit;
            Application.wantsToQuit += WantsToQuit;
        }

        /// <summary>Not while a scene load is in flight - Application.Quit then cancels the load on
        /// its part, so the main menu comes up instead of closing. Remember the wish and keep the
        /// screen; the loader's own coroutine honours it once the load has really let go.</summary>
        static bool WantsToQuit()
        {
            // A false return cancels the quit. It is refused only while a scene operation is
            // counted as in flight, and the wish is kept in the flag.
            if (_sceneLoads <= 0) { return true; }
            _quitWanted = true;
            return false;
        }

        /// <summary>The loader's own check after a load has let go - it runs the quit here, on
        /// Unity's own terms, and wins by the flag.</summary>
        static bool QuitNow()
        {
            if (!_quitWanted) { return false; }
            _quitWanted = false;
            Application.Quit();    // runs WantsToQuit again - the flag is already down, so it lets go
            return true;
        }

        /// <summary>A play scene opened directly (not through a load) starts with nothing covering it
        /// while its world builds. So when a player is already in the scene and no mode takes the
        /// start over, the screen goes up at once and comes down once the world has settled.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void StartedHere()
        {
            if (Headless.Active) { return; }   // no boot animation headless
            if (IsUp || ModeFlow.TakesOver || FindAnyObjectByType<PlayerMovement>() == null) { return; }
            Show(Starting());
            // Makes IsDown true at once, so Settle is not preceded by a fade and HoldWorld can
            // snap the camera on the first Update.
            _instance._shown = 1f;   // up at once, not fading
            _instance.StartCoroutine(_instance.StartRoutine());
        }

        IEnumerator StartRoutine()
        {
            yield return Settle(0f);
            // Release the moment it has settled.
            Hide();
        }

        /// <summary>Bring the screen down, and up until released with Hide.</summary>
        public static void Show(LoadingCard card)
        {
            var self = Ensure();
            // Assigned at once, so the first frame that covers already draws this card.
            self._card = card ?? Starting();
            if (!self._card.Plain)
            {
                var storyCard = self._card;
                // Only a card that has no tip gets a random one. A given tip is kept.
                storyCard.Tip ??= LoadingTips.Any();
            }
            // An already-down screen keeps its bar, so a second Show during a load never sends
            // progress backwards.
            if (!self._down) { self._progress = self._shownProgress = 0f; }
            self._tipAge = 0f;
            self._tipShown = 1f;   // a new load shows its tip at once
            self._down = true;
            BuildTimes.LoadBegan();
        }

        public static void Hide()
        {
            // A full bar on release, so the fade-out shows the load finishing rather than stopping
            // short.
            if (_instance != null) { _instance._progress = 1f; _instance._down = false; }
            BuildTimes.LoadEnded();
        }

        /// <summary>Put the screen up for a moment to say something happened that the game world could not
        /// show - the screen holds the display, so the player watches rather than guessing.</summary>
        public static void Notice(string text = null)
        {
            var self = Ensure();
            self._noticeText = text;
            self._noticeLeft = NoticeFor;
        }

        /// <summary>The card a load gets when it has nothing of its own to say.</summary>
        public static LoadingCard Starting() => new LoadingCard { Sub = "Pohronie, in the autumn of the year 1438" };

        /// <summary>Load a scene behind this screen and hold it a beat once it is in. Destroys this
        /// object's callers' coroutines on the way - the caller's own wait goes with the scene.</summary>
        public static void Load(string scene, LoadingCard card)
        {
            // Ensure returns the same instance both times, so the coroutine runs on the persistent
            // host, not on the caller.
            Ensure().StartCoroutine(Ensure().LoadRoutine(scene, card));
        }

        IEnumerator LoadRoutine(string scene, LoadingCard card)
        {
            var loading = Loading(scene, card);
            while (loading.MoveNext()) { yield return loading.Current; }
            Hide();
        }

        /// <summary>The loading itself, for a caller that loads among things of its own but wants this
        /// screen, its cards and its settling. It does NOT take the screen down - that is the caller's
        /// to choose; Load pairs the two. `began` is handed the scene operation once it is underway, for
        /// a caller that wants to watch it between the load's frames.</summary>
        public static IEnumerator Loading(string scene, LoadingCard card, Action<AsyncOperation> began = null)
        {
            Show(card);
            // The scene is swapped only once the cover is opaque, so the swap itself is never
            // seen.
            while (!IsDown) { yield return null; }   // hold for the screen to cover the frame first
            Core.TimeScale.Reset("LoadingScreen");
            AudioListener.pause = false;     // a fade or the menus may have left the listener held - don't open muted
            PauseMenu.Shut();                // the pause menu does not go with the scene
            double from = BuildTimes.Now;
            BuildTimes.Phase = "scene loading " + scene;
            var op = SceneManager.LoadSceneAsync(scene);
            if (op == null) { yield break; }   // unknown scene - the build has no fallback here

            began?.Invoke(op);
            // The count covers only the pending operation, so quits are deferred for exactly that
            // span. The finally keeps it balanced if the iterator is disposed mid-load.
            _sceneLoads++;
            // The scene operation fills the first three quarters of the bar and Settle climbs from
            // 0.75. For example, op.progress 0.9 shows as 0.675.
            try { while (!op.isDone) { Progress = op.progress * 0.75f; yield return null; } }
            finally { _sceneLoads--; }
            // QuitNow runs only after the finally has dropped the count, so the Application.Quit
            // it makes is not deferred again by this load.
            if (QuitNow()) { yield break; }     // let go as it quits rather than settle one
            BuildTimes.Took("scene " + scene + " loaded", BuildTimes.Now - from);
            BuildTimes.Phase = "scene starting";
            yield return null;   // one frame for the scene to draw before the settling begins
            yield return Settle(0.75f);
        }

        static bool Refreshing =>
            BuildQueue.Busy || Grass.Busy || GroundClutter.Busy || WaterArea.Busy
            || SurfaceTiles.Busy || NavGrid.Busy || ValleyRelief.Busy || BakedSheets.Busy || Audio.SoundSets.Warming;

        /// <summary>Names what is still working, for the log - the waiting must say which
        /// thing it was waiting on, or a stall reads as the game hanging.</summary>
        static string Waiting =>
            (BuildQueue.Busy ? $"builds {BuildQueue.Left} " : "") +
            (Grass.Busy ? "grass " : "") + (GroundClutter.Busy ? "clutter " : "") +
            (WaterArea.Busy ? "water " : "") + (SurfaceTiles.Busy ? "surfaces " : "") +
            (NavGrid.Busy ? "nav " : "") + (ValleyRelief.Busy ? "valley " : "") +
            (BakedSheets.Busy ? "sheets " : "") + (Audio.SoundSets.Warming ? "sounds " : "");

        public static IEnumerator Settle(float from)
        {
            BuildQueue.Rush = true;
            // Floored at 1 so the division below never divides by zero. An empty queue reads as
            // fully built at once.
            int first = Mathf.Max(1, BuildQueue.Left);
            float until = Time.unscaledTime + Longest;
            // -1 means not yet quiet. Otherwise it holds the unscaled time the current quiet
            // stretch began.
            float still = -1f;
            double began = BuildTimes.Now;
            float told = Time.unscaledTime + 5f;   // while it settles, say what it waits on now and
            // then - a stall with nothing in the log reads as the game having died.
            BuildTimes.Phase = "settling";
            // Let the frame the builds were queued on pass before measuring - the first pass of the
            // prefabs would otherwise still be pending.
            yield return null;
            // Two frames are skipped, not one.
            yield return null;
            WarmPictures();
            // The baseline the first Tidy measures growth from. Later collections re-base it.
            _tidiedFrom = Profiler.GetMonoUsedSizeLong();
            while (Time.unscaledTime < until)
            {
                if (QuitNow()) { yield break; }   // the wish landed mid-settle - let go as it quits
                Tidy(last: false);
                // Any busy frame restarts the quiet stretch, so the loop breaks only after After
                // (1 s) of unbroken quiet, or at the Longest (90 s) cap.
                if (Refreshing) { still = -1f; }
                else if (still < 0f) { still = Time.unscaledTime; }
                if (still >= 0f && Time.unscaledTime - still >= After) { break; }
                if (Time.unscaledTime >= told) { told = Time.unscaledTime + 5f; Debug.Log("[Startup] still settling: " + Waiting); }
                // If the queue grows past its starting size, the ratio clamps to 1 and done to 0.
                // Progress only climbs, so the bar holds rather than falls.
                float done = 1f - Mathf.Clamp01((float)BuildQueue.Left / first);
                // Example: from 0.75, first 40 and 10 left gives done 0.75 and 0.75 + 0.22 * 0.75
                // = 0.915. The quiet term then adds up to 0.03 over the last second.
                Progress = Mathf.Lerp(from, 0.97f, done)
                           + (still >= 0f ? (Time.unscaledTime - still) / After * 0.03f : 0f);
                yield return null;
            }

            // Reached on both exits, so this tells a timeout apart from a settle that broke out of
            // the loop early.
            if (Time.unscaledTime >= until)
            {
                Debug.LogWarning($"[Loading Screen] still refreshing after {Longest}s - let go anyway: {Waiting}");
            }
            Tidy(last: true);   // whatever the waits left behind, before the game drops onto it
            BuildTimes.Took("settled", BuildTimes.Now - began);
            BuildQueue.Rush = false;
            Progress = 1f;
        }

        /// <summary>Collect once the heap has grown by `GrowFull` since the last collection (`GrowLast`
        /// on the final pass), and while settling never more than once a second. `last` is the wind
        /// down: whatever the waits left behind is tidied before the game drops onto it.</summary>
        static void Tidy(bool last)
        {
            // 384 MB of growth before a collection while settling. The final pass needs only 128
            // MB.
            const long GrowFull = 384L << 20;
            const long GrowLast = 128L << 20;
            long now = Profiler.GetMonoUsedSizeLong();
            // The heap shrank, from a collection made elsewhere, so growth is measured again from
            // the new low.
            if (now < _tidiedFrom) { _tidiedFrom = now; }
            long grown = now - _tidiedFrom;
            if (grown < (last ? GrowLast : GrowFull)) { return; }
            // ...but never twice in a second - each collection of the standing heap takes a while.
            if (!last && Time.unscaledTime - _tidiedAt < 1f) { return; }

            double from = BuildTimes.Now;
            GC.Collect();
            _tidiedFrom = Profiler.GetMonoUsedSizeLong();
            _tidiedAt = Time.unscaledTime;
            double took = BuildTimes.Now - from;
            // Shifting by 20 turns bytes into whole megabytes for the log.
            Debug.Log($"[Loading Screen] heap collected: {now >> 20} -> {_tidiedFrom >> 20} MB in {took:0} ms");
        }

        /// <summary>Touch the pictures the game's renderers need, so none of them is read in on a frame
        /// during play: the catalogue's items and every skin's faces, then the player's gear, then the
        /// shared images.</summary>
        static void WarmPictures()
        {
            try
            {
                using var timed = BuildTimes.Step("item pictures warmed");
                var warmed = new List<Sprite>();
                if (!_warmedCatalogs)
                {
                    _warmedCatalogs = true;
                    var listed = Resources.Load<Saving.ContentCatalog>("ContentCatalog");
                    if (listed != null)
                    {
                        foreach (var entry in listed.entries)
                        {
                            if (entry.asset is ItemData idata) { warmed.Add(idata.ItemSprite); }
                            else if (entry.asset is GameObject pickup) { Gear(pickup, warmed); }
                        }
                    }
                }
                // A brawl's or a battle's rings show every warrior's face every frame, so those modes
                // warm the painted faces too.
                bool brawl = GameModes.Current is Modes.Brawl.BrawlMode || GameModes.Current is Modes.Battle.BattleMode;
                // Faces once, from the catalogue's own roster - every skin's pictures, whichever one
                // is worn.
                if (!_warmedFaces || (brawl && !_warmedPainted))
                {
                    _warmedFaces = true;
                    // Records that the painted set has been warmed, so a later brawl does not redo
                    // it. A non-brawl pass after a brawl warms nothing here.
                    _warmedPainted |= brawl;
                    var listed = Resources.Load<Saving.ContentCatalog>("ContentCatalog");
                    if (listed != null) { foreach (var entry in listed.entries) { if (entry.asset is GameObject enemy) { Faces(enemy, warmed, brawl); } } }
                    foreach (var face in ModResources.LoadAll<Sprite>("Hair")) { warmed.Add(face); }
                    // The shields that can be swapped to mid-game, front and side.
                    foreach (var name in new[] { "Austria", "Celje", "Chalice", "Hungary", "Hunyadi", "Kremnica", "Stiavnica", "Zvolen" })
                    {
                        warmed.Add(ModResources.Load<Sprite>("Shields/Heater_" + name + "_front"));
                        warmed.Add(ModResources.Load<Sprite>("Shields/Heater_" + name + "_side"));
                    }
                    // A brawl also draws the player's body, and the standard-size sheets are warmed
                    // for the sheet layout.
                    if (brawl)
                    {
                        Faces(Net.Bodies.PrefabTable.Get("body/Player"), warmed, painted: true);
                        // A set, because many sprites share one texture. Only 144x112 textures
                        // count as the standard-size sheets.
                        var sheets = new HashSet<Texture>();
                        foreach (var face in warmed)
                        { if (face != null && face.texture != null
                                   && face.texture.width == 144
                                   && face.texture.height == 112) { sheets.Add(face.texture); } }
                        SheetLayout.Warm(sheets);
                    }
                }
                var player = PlayerMovement.Find();
                var bag = player != null ? player.GetComponent<CharacterInventory>() : null;
                if (bag != null)
                {
                    for (int slot = 0; slot < bag.ItemsCount(); slot++)
                    { if (bag.ItemAt(slot) != null) { warmed.Add(bag.ItemAt(slot).ItemSprite); } }
                    // Every gear slot and both hands - a thrown weapon's icon is drawn mid-flight too.
                    for (int slot = 0; slot < 5; slot++) { Gear(bag.InSlot(slot), warmed); }
                    Gear(bag.CurrentWeaponHeld, warmed);
                    Gear(bag.OffHandHeld, warmed);
                    // And everything the outfit wears.
                    if (bag.Outfit != null) { foreach (var ap in bag.Outfit.Worn) { Gear(ap, warmed); } }
                }
                PixelUI.Warm(warmed);
            }
            catch (Exception error) { Debug.LogException(error); }   // warming is best-effort - never stand the load up
        }

        /// <summary>Every image a thing shows - a skin is one set over every possible warrior and shield,
        /// so its faces must be warmed whether or not they are in the inventory.</summary>
        static void Faces(GameObject thing, List<Sprite> into, bool painted)
        {
            if (thing == null) { return; }
            if (thing.TryGetComponent(out Shield shield))
            {
                into.Add(shield.front); into.Add(shield.back); into.Add(shield.side);
            }
            if (!painted) { return; }
            // A weapon's carry, sheathed and scabbard images.
            if (thing.TryGetComponent(out ProceduralWeapon carrying))
            {
                into.Add(carrying.Icon); into.Add(carrying.sheathedSprite); into.Add(carrying.scabbardSprite);
            }
            // Every renderer's sprite, and a direction flipper's four pictures.
            foreach (var shows in thing.GetComponentsInChildren<SpriteRenderer>(true))
            {
                into.Add(shows.sprite);
                if (shows.TryGetComponent(out DirectionFlipper turned))
                { into.Add(turned.down); into.Add(turned.up); into.Add(turned.left); into.Add(turned.right); }
            }
        }

        /// <summary>One slot's images, wherever its thing sits. A gear is a prefab whose icon lives on
        /// the root ArmorPiece, or else in its children's down pictures; the weapon and the shield are
        /// pictures apiece.</summary>
        static void Gear(Component thing, List<Sprite> into) { if (thing != null) { Gear(thing.gameObject, into); } }

        static void Gear(GameObject thing, List<Sprite> into)
        {
            if (thing == null) { return; }
            if (thing.TryGetComponent(out WeaponPickup owned)) { into.Add(owned.icon); }
            if (thing.TryGetComponent(out ProceduralWeapon drawn)) { into.Add(drawn.Icon); into.Add(drawn.sheathedSprite); }
            if (thing.TryGetComponent(out Shield shield)) { into.Add(shield.front); }
            if (!thing.TryGetComponent(out ArmorPiece armor))
            {
                // Without includeInactive this finds only an active renderer, unlike the armour
                // walk below, which includes inactive children.
                var shown = thing.GetComponentInChildren<SpriteRenderer>();   // anything else: its first picture
                if (shown != null) { into.Add(shown.sprite); }
                return;
            }
            // An armour icon stands for the whole piece. The child pictures are read only when it
            // has none.
            if (armor.icon != null) { into.Add(armor.icon); return; }
            // A gear with no icon of its own: every child's down picture, skipping the other directions.
            foreach (var part in thing.GetComponentsInChildren<SpriteRenderer>(true))
            {
                var end = part.gameObject.name;
                // Directions are told apart by the child object's name suffix. Any name not ending
                // in Up, Left or Right counts as the down picture.
                if (end.EndsWith("Up") || end.EndsWith("Left") || end.EndsWith("Right")) { continue; }
                var friend = part.GetComponent<DirectionFlipper>();
                // The flipper's down picture is preferred, and the renderer's current sprite is
                // used when it has none.
                into.Add(friend != null && friend.down != null ? friend.down : part.sprite);
            }
        }

        static LoadingScreen Ensure()
        {
            if (_instance != null) { return _instance; }
            var host = new GameObject("Loading Screen");
            // The host outlives scene loads, so the coroutines started on it keep running across
            // the very load they drive.
            DontDestroyOnLoad(host);
            return _instance = host.AddComponent<LoadingScreen>();
        }

        void Awake()
        {
            _canvas = PixelCanvas.Make("Loading Canvas", 500, false);
            _canvas.transform.SetParent(transform, worldPositionStays: false);
            // Sibling order is draw order: the ground first, then the leaves created next, then
            // the page over both.
            _ground = PixelUI.Picture("Loading Ground", _canvas.Content, null, false);   // first, so everything draws over it
            _ground.enabled = false;
            _leaves = new FallingLeaves.Layer(_canvas.Content);
            _image = PixelUI.Picture("Loading", _canvas.Content, null, false);
            _image.enabled = false;
            if (_titlePx == null)   // once, not per awake
            {
                var title = ModResources.Load<Texture2D>("PixelUI/Title");
                // GetPixels32 throws on a texture without CPU access. On that path the title
                // pixels stay null.
                if (title != null && title.isReadable)    // only a readable texture can be read back
                {
                    _titlePx = title.GetPixels32();
                    _titleW = title.width;
                    _titleH = title.height;
                }
            }
        }

        /// <summary>The starting hold: the world under the screen stands still, and, once the
        /// screen has covered the display, the camera is put back where its rules put it at that instant.</summary>
        bool _holding;

        void HoldWorld()
        {
            if (_down)
            {
                // Called every frame while down, under this screen's own key.
                Core.TimeScale.Pause(true, "LoadingScreen");
                _holding = true;
                // The camera is snapped each frame only once fully covered and time is stopped, so
                // its jumps stay hidden.
                if (_shown >= 1f && Time.timeScale <= 0f && CameraMovement.Active != null)
                { CameraMovement.Active.Snap(); }
            }
            else if (_holding)
            {
                _holding = false;
                Core.TimeScale.Pause(false, "LoadingScreen");    // let it back at release - never earlier
            }
        }

        void Update()
        {
            BuildTimes.Frame();
            HoldWorld();
            // A held screen must climb and cover on real time - the world's time scale is held at
            // zero under it, so the unscaled clock, never Time.time.
            float delta = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            _time += delta;
            // The falling leaves run whenever this screen draws.
            _leaves = FallingLeaves.Layer.Again(_leaves, _image.transform.parent, _image.transform);
            // Fade of 0.3 s means a full cover or uncover takes 0.3 s of unscaled time.
            _shown = Mathf.MoveTowards(_shown, _down ? 1f : 0f, delta / Fade);
            // The displayed bar chases the real one at 4 per second so it never sits still on a backlog,
            // and never jumps straight to a new depth - it climbs to it.
            float step = _progress - _shownProgress;
            // A drop (the bar reset by Show) is shown at once. A rise is chased at four times the
            // gap per second, at least 0.08 per second, never past the real value. A gap of 0.5
            // closes at 2 per second.
            _shownProgress = step <= 0f ? _progress
                                        : Mathf.Min(_progress, _shownProgress + Mathf.Max(step * 4f, 0.08f) * delta);
            _noticeLeft = Mathf.Max(0f, _noticeLeft - delta);
            // The fade-out starts when Fade seconds remain, so the notice reaches zero just as its
            // count ends. Of the 2.6 s, it shows fully for about 2.0 s.
            _notice = Mathf.MoveTowards(_notice, _noticeLeft > Fade ? 1f : 0f, delta / Fade);
            // The tip: one line at a time (LoadingTips.cs), each shown for nine seconds with a gentle
            // fade into the next.
            if (_down && _card != null && !_card.Plain && !string.IsNullOrEmpty(_card.Tip))
            {
                _tipAge += delta;
                // Fades in for the first nine seconds. After that it fades out, and the next tip
                // comes only once it is fully gone, which restarts the age and the fade-in.
                if (_tipAge < TipFor) { _tipShown = Mathf.MoveTowards(_tipShown, 1f, delta / TipFade); }
                else if ((_tipShown = Mathf.MoveTowards(_tipShown, 0f, delta / TipFade)) <= 0f)
                { _card.Tip = LoadingTips.Next(_card.Tip); _tipAge = 0f; }
            }
            bool drawn = _shown > 0f || _notice > 0f;
            _image.enabled = drawn;
            if (!drawn)
            {
                _ground.enabled = false;
                _leaves.Show(_time, 0f);
                return;
            }
            // A notice drawn over no loading screen is shown fully opaque.
            _image.color = new Color(1f, 1f, 1f, _shown > 0f ? _shown : 1f);
            Paint();
        }

        /// <summary>The opening land under the loading screen, painted once per screen size, with the
        /// falling leaves shown over it.</summary>
        void Ground(Vector2Int size)
        {
            if (_groundTexture == null || _groundTexture.width != size.x || _groundTexture.height != size.y)
            {
                if (_groundTexture != null) { Destroy(_groundTexture); }
                var paper = new PixelPaint(size.x, size.y);
                LoadingArt.Ground(paper);
                var flip = new Color32[paper.Px.Length];
                for (int y = 0; y < paper.H; y++)
                { Array.Copy(paper.Px, y * paper.W, flip, (paper.H - 1 - y) * paper.W, paper.W); }   // the texture's own rows, bottom up
                _groundTexture = new Texture2D(size.x, size.y, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp,
                };
                _groundTexture.SetPixels32(flip);
                _groundTexture.Apply(false);
                _ground.texture = _groundTexture;
                PixelUI.Place(_ground.rectTransform, 0, 0, size.x, size.y);
            }
            _ground.color = new Color(1f, 1f, 1f, _shown);
            _ground.enabled = true;
            _leaves.Show(_time, _shown);
        }

        void Paint()
        {
            // While loading: the opening land under the loading page. Otherwise the notice, drawn alone.
            if (_shown > 0f && _notice <= 0f) { Ground(PixelUI.Size); PaintLoading(); return; }
            _ground.enabled = false;                   // no opening land under the notice
            _leaves.Show(_time, 0f);
            // Clearing the card this was built for forces PaintLoading to rebuild its backdrop,
            // since the texture now holds a notice.
            _backdropOf = null;                        // so the next loading screen starts its own
            var size = PixelUI.Size;
            var reading = Reading(size);
            reading.Notice = _shown > 0f ? 0f : _notice;
            reading.NoticeText = _noticeText;
            var painted = LoadingArt.Paint(reading);

            if (_texture == null || _texture.width != painted.W || _texture.height != painted.H)
            {
                if (_texture != null) { Destroy(_texture); }
                _texture = new Texture2D(painted.W, painted.H, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp
                };
                _flipped = new Color32[painted.Px.Length];
                _image.texture = _texture;
            }
            PixelPaint.Upload(painted, _texture, _flipped);
            PixelUI.Place(_image.rectTransform, 0, 0, painted.W, painted.H);
        }

        /// <summary>The hold's inputs gathered once - the backdrop and the foot read the same picture.</summary>
        LoadingArt.Reading Reading(Vector2Int size)
        {
            return new LoadingArt.Reading
            {
                W = size.x, H = size.y, Shown = _shown, Card = _card, Progress = _shownProgress,
                TitlePx = _titlePx, TitleW = _titleW, TitleH = _titleH, Time = _time, TipShown = _tipShown,
            };
        }

        /// <summary>The hold screen in two parts: the backdrop painted once per card, and the foot - the
        /// nib, the bar and the tip - redrawn over a strip of its flipped pixels only when one of them
        /// changes.</summary>
        void PaintLoading()
        {
            var size = PixelUI.Size;
            var scene = Reading(size);
            // Rebuilt for a new card or screen size, or when no texture exists. Otherwise only the
            // foot is redrawn.
            if (_backdrop == null || !ReferenceEquals(_backdropOf, _card) || _backdrop.W != size.x || _backdrop.H != size.y || _texture == null)
            {
                // One read of the art - the tip's row comes from the backdrop.
                _backdrop = new PixelPaint(size.x, size.y);
                _tipY = LoadingArt.Backdrop(_backdrop, scene);
                _backdropOf = _card;
                // From two rows above the tip down to the bottom, at least 44 rows and at most the
                // screen. Example: height 360 with the tip at row 300 gives 62 rows. With no tip,
                // 44 rows.
                int height = _tipY >= 0 ? Mathf.Clamp(size.y - (_tipY - 2), 44, size.y) : Mathf.Min(44, size.y);
                _strip = new PixelPaint(size.x, height);
                _stripFlipped = new Color32[size.x * height];
                if (_texture == null || _texture.width != size.x || _texture.height != size.y)
                {
                    if (_texture != null) { Destroy(_texture); }
                    _texture = new Texture2D(size.x, size.y, TextureFormat.RGBA32, false)
                    { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                    _flipped = new Color32[size.x * size.y];
                    _image.texture = _texture;
                }
                // Texture rows run bottom up, so the painted rows are copied in reverse.
                for (int y = 0; y < size.y; y++)
                { Array.Copy(_backdrop.Px, y * size.x, _flipped, (size.y - 1 - y) * size.x, size.x); }
                _texture.SetPixels32(_flipped);   // Apply happens with the first strip upload
                // Forces the foot to draw over a fresh backdrop on this frame.
                _footWas = int.MinValue;
                PixelUI.Place(_image.rectTransform, 0, 0, size.x, size.y);
            }

            int strip = _strip.H;
            var nib = LoadingArt.Nib(_time);
            int barMeasure = Mathf.RoundToInt(Mathf.Clamp01(_shownProgress) * 1000);
            int tip = Mathf.FloorToInt(_tipShown * 16);   // the tip's own fade, as 16ths - the nib stays where it is
            // A key built from everything the foot shows. When it matches the last frame, the
            // upload is skipped.
            int foot = (((((barMeasure * 7 + nib.x) * 7 + nib.y) * 17 + tip) * 61 + LoadingArt.Glint(_time))
                                 ^ (_card?.Tip?.GetHashCode() ?? 0));   // different notes, different cards
            if (foot == _footWas) { return; }
            _footWas = foot;

            // The backdrop's bottom rows are copied in first, so the last foot drawing is erased
            // before the new one.
            Array.Copy(_backdrop.Px, (size.y - strip) * size.x, _strip.Px, 0, strip * size.x);
            LoadingArt.Foot(_strip, scene, size.y - strip, _tipY);
            for (int y = 0; y < strip; y++)
            { Array.Copy(_strip.Px, y * size.x, _stripFlipped, (strip - 1 - y) * size.x, size.x); }
            // Row 0 of the texture is the screen's bottom, so the strip lands at the foot.
            _texture.SetPixels32(0, 0, size.x, strip, _stripFlipped);
            // One Apply uploads the whole texture, including a backdrop set just before without an
            // Apply of its own.
            _texture.Apply(false);
        }
    }
}
