/*
 * Keeps a cache of painted horse sprite frames, keyed by look, pose and heading. Each lookup
 * checks memory first, then the disk store in GenCache, and otherwise paints the frame, either on
 * a background task (Get) or on the spot (Now). Pump runs at most once per Unity frame. It turns
 * finished background paints into textures and sprites, writes up to two packed frames to disk,
 * and trims the least recently used frames once more than 400 are held. All of this shared state
 * lives in unsynchronised static collections, so every public entry point is meant to be called
 * from the main thread; only the Paint and Pack work inside a task runs elsewhere.
 */
namespace Animals
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;
    using Environment;
    using UnityEngine;

    public static class HorseFrames
    {
        /// <summary>
        /// One cached frame: the sprite built from the picture's colour and normal textures, plus
        /// the picture itself.
        /// </summary>
        public sealed class Frame
        {
            public Sprite sprite;
            public HorsePicture picture;
            /// <summary>
            /// Value of `_tick` at the last lookup or Touch; Trim frees the lowest values first.
            /// </summary>
            public long used;
        }

        public const float PixelsPerUnit = 24f;
        /// <summary>
        /// Number of headings around a full turn, so each one is 360/64 = 5.625 degrees wide.
        /// </summary>
        public const int Headings = 64;

        /// <summary>
        /// Frames held in memory, keyed by the hash from Key.
        /// </summary>
        static readonly Dictionary<ulong, Frame> Kept = new Dictionary<ulong, Frame>();
        /// <summary>
        /// Background paints in flight; each yields the picture and its packed bytes, both made off
        /// the main thread.
        /// </summary>
        readonly static Dictionary<ulong, Task<(HorsePicture picture, byte[] stored)>> Painting =
            new Dictionary<ulong, Task<(HorsePicture, byte[])>>();
        /// <summary>
        /// Scratch list reused by Pump, so Painting isn't changed while it is being enumerated.
        /// </summary>
        readonly static List<ulong> Done = new List<ulong>();
        /// <summary>
        /// Keys already found absent from disk; Keep removes a key once its frame exists.
        /// </summary>
        readonly static HashSet<ulong> Missing = new HashSet<ulong>();
        /// <summary>
        /// Packed frames waiting to be put to disk, drained two per Pump.
        /// </summary>
        readonly static Queue<(ulong key, byte[] stored)> Writes = new Queue<(ulong, byte[])>();

        static long _tick;
        /// <summary>
        /// Zero means not yet computed.
        /// </summary>
        static ulong _code;

        const int Most = 400;
        /// <summary>
        /// Cap on concurrent background paints; for example, 8 processors give 6, and 1 processor
        /// still gives 2.
        /// </summary>
        readonly static int AtOnce = Mathf.Clamp(System.Environment.ProcessorCount - 2, 2, 12);
        const int Sub = 3;
        /// <summary>
        /// Starts at -1 so the first Pump call always runs.
        /// </summary>
        static int _pumped = -1;

        /// <summary>
        /// Steps per side of zero for each dial; for example, neck takes 2*17-1 = 33 values between
        /// -1 and 1.
        /// </summary>
        const int Steps = 17;
        const int Tip = 11;
        const int Nod = 9;
        const int Bend = 7;
        const int Slope = 9;
        const int Arching = 5;

        /// <summary>
        /// Snaps each dial to its grid. For example, neck 0.53 gives round(0.53*16)/16 = 0.5, and
        /// breathe becomes either 0 or 1.
        /// </summary>
        public static HorsePose Stepped(HorsePose pose)
        {
            return new HorsePose {
                neck = Mathf.Round(Mathf.Clamp(pose.neck, -1f, 1f) * (Steps - 1f)) / (Steps - 1f),
                turn = Mathf.Round(Mathf.Clamp(pose.turn, -1f, 1f) * (Tip - 1f)) / (Tip - 1f),
                nod = Mathf.Round(Mathf.Clamp(pose.nod, -1f, 1f) * (Nod - 1f)) / (Nod - 1f),
                bend = Mathf.Round(Mathf.Clamp(pose.bend, -1f, 1f) * (Bend - 1f)) / (Bend - 1f),
                breathe = Mathf.Round(Mathf.Clamp01(pose.breathe)),
                pitch = Mathf.Round(Mathf.Clamp(pose.pitch, -1f, 1f) * (Slope - 1f)) / (Slope - 1f),
                roll = Mathf.Round(Mathf.Clamp(pose.roll, -1f, 1f) * (Slope - 1f)) / (Slope - 1f),
                arch = Mathf.Round(Mathf.Clamp(pose.arch, -1f, 1f) * (Arching - 1f)) / (Arching - 1f)
            };
        }

        // One index for a stepped pose, a bin per dial.
        public static int PoseKey(HorsePose pose)
        {
            // Assumes a stepped pose, so each bin index runs from 0 to 2*n-2. For example, neck
            // 0.5 gives 8+16 = 24.
            int a = Mathf.RoundToInt(pose.neck * (Steps - 1f)) + (Steps - 1);
            int b = Mathf.RoundToInt(pose.turn * (Tip - 1f)) + (Tip - 1);
            int c = Mathf.RoundToInt(pose.nod * (Nod - 1f)) + (Nod - 1);
            int d = Mathf.RoundToInt(pose.bend * (Bend - 1f)) + (Bend - 1);
            int e = Mathf.RoundToInt(pose.pitch * (Slope - 1f)) + (Slope - 1);
            int f = Mathf.RoundToInt(pose.roll * (Slope - 1f)) + (Slope - 1);
            int g = Mathf.RoundToInt(pose.arch * (Arching - 1f)) + (Arching - 1);
            int h = Mathf.RoundToInt(pose.breathe);
            unchecked
            {
                // Mixed-radix packing with breathe as a 2-way digit. The product of all bin counts
                // is 796,701,906, so the index stays within an int.
                return ((((((a * (Tip * 2 - 1) + b) * (Nod * 2 - 1) + c) * (Bend * 2 - 1) + d) * 2 + h)
                    * (Slope * 2 - 1) + e) * (Slope * 2 - 1) + f) * (Arching * 2 - 1) + g;
            }
        }

        // How far, in steps, a value must move from the held step before it
        // is let go.
        const float Threshold = 0.8f;

        // The stepped pose, keeping the held step for each dial that has not
        // moved far enough from it, so a dial near a boundary doesn't flicker
        // between two bins.
        public static HorsePose Stepped(HorsePose pose, HorsePose held)
        {
            HorsePose next = Stepped(pose);
            next.neck = Hold(pose.neck, held.neck, next.neck, Steps - 1f);
            next.turn = Hold(pose.turn, held.turn, next.turn, Tip - 1f);
            next.nod = Hold(pose.nod, held.nod, next.nod, Nod - 1f);
            next.bend = Hold(pose.bend, held.bend, next.bend, Bend - 1f);
            next.pitch = Hold(pose.pitch, held.pitch, next.pitch, Slope - 1f);
            next.arch = Hold(pose.arch, held.arch, next.arch, Arching - 1f);
            return next;
        }

        static float Hold(float raw, float held, float stepped, float steps)
        {
            // Distance from the held value, measured in steps. With 16 neck steps and held 0.5:
            // raw 0.53 gives 0.48 and keeps 0.5, while raw 0.56 gives 0.96 and lets go to 0.5625.
            float turn = Mathf.Abs(Mathf.Clamp(raw, -1f, 1f) - held) * steps;
            return turn < Threshold ? held : stepped;
        }

        // Keeps the held heading until the yaw has moved far enough from it.
        public static int Step(float yaw, int held)
        {
            // A negative held value means no heading is held yet.
            if (held < 0) return Step(yaw);
            // The angle difference divided by one heading's width gives the distance in headings,
            // which is compared against the same 0.8 threshold used for the pose dials.
            return Mathf.Abs(Mathf.DeltaAngle(Yaw(held) * Mathf.Rad2Deg, yaw * Mathf.Rad2Deg) / 5.625f)
                < Threshold ? held : Step(yaw);
        }

        // The frame already there for this pose and heading, or null; never
        // starts a paint.
        public static Frame Ready(ulong lookKey, HorsePose pose, int step)
        {
            Pump();
            return Find(Key(lookKey, pose, step));
        }

        // The nearest of `Headings` headings for a yaw in radians.
        public static int Step(float yaw)
        {
            // The second modulo folds negatives. For example, yaw -0.1 rad gives round(-1.02) =
            // -1, which becomes 63.
            int step = Mathf.RoundToInt(yaw / (Mathf.PI * 2f) * Headings) % Headings;
            return (step + Headings) % Headings;
        }

        public static float Yaw(int step) { return step * Mathf.PI * 2f / Headings; }

        public static ulong KeyOf(HorseLook look)
        {
            // The look key mixes in Code, so a different Code yields new keys and older stored
            // frames are simply not found.
            var h = GenCache.Key.Of("horse");
            h.Add(Code);
            h.Add((int)look.coat); h.Add(look.size); h.Add(look.heavy);
            h.Add(look.neck); h.Add(look.head); h.Add((int)look.face);
            h.Add(look.halter);
            h.Add(look.tack);
            // Saddle, livery, armour and drape details are hashed only when their flag is set, so
            // unused settings never split the cache.
            if (look.tack)
            {
                h.Add((int)look.saddle); h.Add((int)look.livery);
            }
            h.Add(look.drape);
            h.Add(look.armour);
            if (look.armour)
            {
                h.Add((int)look.armourSkin);
                h.Add((int)look.armourFinish);
                h.Add((int)look.armourColour);
            }
            if (look.drape)
            {
                h.Add((int)look.drapeSkin);
                h.Add((int)look.drapeColour);
                h.Add((int)look.drapeSecond);
            }
            return h.Value;
        }

        static ulong Code
        {
            get
            {
                // Computed once and kept in `_code`; the file list passed to GenCache.Code decides
                // the value.
                return _code != 0 ? _code : _code = GenCache.Code(new[] {
                    "../Animals/HorseModel.cs", "../Animals/HorsePainter.cs", "../Animals/HorseShape.cs",
                    "../Animals/HorseLook.cs", "../Animals/HorseFrames.cs",
                    "../Animals/HorseTack.cs", "../Animals/HorseDrape.cs", "../Animals/HorseArmour.cs",
                    "../Animals/HorseRays.cs"});
            }
        }

        static ulong Key(ulong look, HorsePose pose, int step)
        {
            // Dials are hashed as given, so two poses share a frame only when their floats match
            // exactly; passing Stepped poses makes nearby poses collide on purpose.
            var h = GenCache.Key.Of("horse frame");
            h.Add(look);
            h.Add(step);
            h.Add(pose.neck); h.Add(pose.turn); h.Add(pose.nod); h.Add(pose.bend);
            h.Add(pose.breathe);
            h.Add(pose.pitch); h.Add(pose.roll); h.Add(pose.arch);
            return h.Value;
        }

        // The frame for this step and pose, or null while it is still being
        // painted; starts a paint in the background when there is room.
        // `look` is copied because the paint runs on another thread.
        public static Frame Get(HorseLook look, ulong lookKey, HorsePose pose, int step)
        {
            Pump();
            ulong key = Key(lookKey, pose, step);
            Frame kept = Find(key);
            // When the key is already painting or `AtOnce` paints are running, `kept` is null
            // here, so the caller gets null and can ask again on a later frame.
            if (kept != null || Painting.ContainsKey(key) || Painting.Count >= AtOnce) return kept;

            HorseLook copy = look.Copy();
            float yaw = Yaw(step);
            // The key stays in Painting until Pump or Now collects the task, which stops a second
            // paint of the same frame from starting.
            Painting[key] = Task.Run(() =>
            {
                var picture = Paint(copy, pose, yaw);
                return (picture, Pack(picture));
            });
            return null;
        }

        // The frame for this step and pose no matter what, painting it on the
        // spot when no copy is ready.
        public static Frame Now(HorseLook look, ulong lookKey, HorsePose pose, int step)
        {
            Pump();
            ulong key = Key(lookKey, pose, step);
            Frame kept = Find(key);
            if (kept != null) return kept;

            if (Painting.TryGetValue(key, out var running))
            {
                // Removing the key first means Pump will never also keep this task's result.
                Painting.Remove(key);
                // A paint already under way is waited for rather than started again.
                if (running.Status == TaskStatus.Running || running.IsCompleted)
                {
                    // This blocks the main thread until the background paint finishes.
                    var done = running.Result;
                    return Keep(key, done.picture, done.stored);
                }
            }
            // Also reached when the task had not started yet. That task stays queued, but since it
            // is no longer in Painting, its result is never kept.
            var picture = Paint(look, pose, Yaw(step));
            return Keep(key, picture, Pack(picture));
        }

        // Marks a frame as recently used, so `Trim` keeps it longer.
        public static void Touch(Frame frame)
        {
            if (frame != null) frame.used = ++_tick;
        }

        static HorsePicture Paint(HorseLook look, HorsePose pose, float yaw)
        {
            return HorsePainter.Paint(HorseModel.Build(look, pose), yaw, 31f * look.size,
                look.Colours(), Sub);
        }

        static Frame Find(ulong key)
        {
            if (Kept.TryGetValue(key, out var frame))
            {
                frame.used = ++_tick;
                return frame;
            }
            // Keys already looked for on disk and not found are not read again.
            if (Missing.Contains(key)) return null;

            HorsePicture from = Read(key);
            // A null `stored` keeps a frame read from disk from being queued for writing back.
            if (from != null) return Keep(key, from, null);
            Missing.Add(key);
            return null;
        }

        static void Pump()
        {
            // Many lookups in one Unity frame share a single pump.
            if (_pumped == Time.frameCount) return;
            _pumped = Time.frameCount;
            Done.Clear();
            foreach (var pair in Painting)
                if (pair.Value.IsCompleted) Done.Add(pair.Key);
            foreach (ulong key in Done)
            {
                var task = Painting[key];
                Painting.Remove(key);
                // A finished task with a null picture is dropped silently; a faulted one is logged
                // and its key can be painted again later.
                if (task.Status == TaskStatus.RanToCompletion && task.Result.picture != null)
                    Keep(key, task.Result.picture, task.Result.stored);
                else if (task.Exception != null)
                    Debug.LogException(task.Exception.InnerException ?? task.Exception);
            }
            // At most two disk writes per frame spreads the IO cost across frames.
            for (int i = 0; i < 2 && Writes.Count > 0; i++)
            {
                var mine = Writes.Dequeue();
                GenCache.Put(mine.key, mine.stored);
            }
            if (Kept.Count > Most) Trim();
        }

        static Frame Keep(ulong key, HorsePicture picture, byte[] stored)
        {
            Missing.Remove(key);
            if (stored != null) Writes.Enqueue((key, stored));
            // Point filtering keeps the pixel art crisp, and DontSave keeps these runtime textures
            // out of saved scenes.
            var colour = new Texture2D(picture.width, picture.height, TextureFormat.RGBA32, false) { name = "Horse"};
            colour.filterMode = FilterMode.Point;
            colour.wrapMode = TextureWrapMode.Clamp;
            colour.hideFlags = HideFlags.DontSave;
            colour.SetPixels32(picture.colour);
            // The second argument discards the CPU copy of the pixels after upload; the pixel data
            // stays in `picture`.
            colour.Apply(false, true);
            // The final `true` makes this texture linear, as normal data should not be
            // colour-converted.
            var normal = new Texture2D(picture.width, picture.height, TextureFormat.RGBA32, false, true)
                { name = "Horse Bumps" };
            normal.filterMode = FilterMode.Point;
            normal.wrapMode = TextureWrapMode.Clamp;
            normal.hideFlags = HideFlags.DontSave;
            normal.SetPixels32(picture.normal);
            normal.Apply(false, true);
            var sprite = Made(colour, normal, picture);
            var frame = new Frame { sprite = sprite, picture = picture, used = ++_tick };
            Kept[key] = frame;
            return frame;
        }

        public static Sprite Made(Texture2D colour, Texture2D normal, HorsePicture picture)
        {
            // Converts the pivot from pixels to the 0..1 range Sprite.Create expects. For example,
            // pivot (32, 8) on a 64x48 picture gives (0.5, 0.1667).
            var pivot = new Vector2(picture.pivot.x / picture.width, picture.pivot.y / picture.height);
            // The normal texture is attached as the secondary texture `_NormalMap`, so sprite
            // shaders can sample it.
            var sprite = Sprite.Create(colour, new Rect(0, 0, picture.width, picture.height),
                pivot, PixelsPerUnit, 0, SpriteMeshType.FullRect, Vector4.zero, false,
                new[] { new SecondarySpriteTexture { name = "_NormalMap", texture = normal } });
            sprite.name = "Horse";
            sprite.hideFlags = HideFlags.DontSave;
            return sprite;
        }

        static void Trim()
        {
            var all = new List<KeyValuePair<ulong, Frame>>(Kept);
            all.Sort((a, b) => a.Value.used.CompareTo(b.Value.used));
            // Removes 100 frames beyond the excess. For example, 401 kept frames lose their 101
            // oldest, leaving 300, so Trim doesn't run again on every pump.
            for (int i = 0; i < all.Count - Most + 100; i++)
            {
                var frame = all[i].Value;
                Kept.Remove(all[i].Key);
                Free(frame);
            }
        }

        static void Free(Frame frame)
        {
            if (frame.sprite == null) return;
            // The textures are fetched before the sprite is destroyed, because they can't be
            // reached afterwards.
            var colour = frame.sprite.texture;
            var secondary = new SecondarySpriteTexture[frame.sprite.GetSecondaryTextureCount()];
            frame.sprite.GetSecondaryTextures(secondary);
            Gone(frame.sprite);
            Gone(colour);
            foreach (var texture in secondary) Gone(texture.texture);
        }

        static void Gone(UnityEngine.Object thing)
        {
            if (thing == null) return;
            // Destroy is deferred and works only in play mode; in the editor, DestroyImmediate is
            // used instead.
            if (Application.isPlaying) UnityEngine.Object.Destroy(thing);
            else UnityEngine.Object.DestroyImmediate(thing);
        }

        static byte[] Pack(HorsePicture picture)
        {
            using (var bytes = new MemoryStream())
            using (var w = new BinaryWriter(bytes))
            {
                // Read expects this exact field order, so any change here must be made there too.
                w.Write(picture.width); w.Write(picture.height);
                w.Write(picture.pivot.x); w.Write(picture.pivot.y);
                GenCache.Write(w, picture.colour);
                GenCache.Write(w, picture.normal);
                GenCache.Write(w, picture.depth);
                GenCache.Write(w, picture.solid);
                GenCache.Write(w, picture.trunk);
                w.Flush();
                return bytes.ToArray();
            }
        }

        static HorsePicture Read(ulong key)
        {
            byte[] bytes = GenCache.Get(key);
            if (bytes == null) return null;
            try
            {
                using (var r = new BinaryReader(new MemoryStream(bytes)))
                {
                    var picture = new HorsePicture { width = r.ReadInt32(), height = r.ReadInt32() };
                    picture.pivot = new Vector2(r.ReadSingle(), r.ReadSingle());
                    picture.colour = GenCache.ReadPixels(r);
                    picture.normal = GenCache.ReadPixels(r);
                    picture.depth = GenCache.ReadFloats(r);
                    picture.solid = GenCache.ReadBools(r);
                    picture.trunk = GenCache.ReadBools(r);
                    // Only the colour, solid and trunk lengths are checked against width*height; a
                    // null return makes Find record the key as missing.
                    return picture.colour.Length == picture.width * picture.height
                        && picture.solid.Length == picture.colour.Length
                        && picture.trunk.Length == picture.colour.Length ? picture : null;
                }
            }
            catch (Exception) { return null; }
        }
    }
}
