using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// Generated answers kept by a hash of what they were built from: in memory within a budget, and compressed
    /// in a bounded folder in persistent data, so the same job is not built again in this run or the next.
    /// </summary>
    public static class GenCache
    {
        // The server keeps less in memory than a client does.
        static long MemoryBudget => Core.Headless.Active ? 16L << 20 : 48L << 20;
        /// <summary>
        /// 2L &lt;&lt; 30 is 2 GiB of compressed files, counted by file length.
        /// </summary>
        const long DiskBudget = 2L << 30;

        /// <summary>
        /// The tick comes from _tick and rises with each use, so the lowest tick is the least
        /// recently used answer and the first to go.
        /// </summary>
        static readonly Dictionary<ulong, (byte[] bytes, long tick)> Held = new Dictionary<ulong, (byte[], long)>();
        static readonly object Lock = new object();

        /// <summary>
        /// The identity of the code behind a maker. Assemblies are not identified by their bytes: the build's
        /// identity and the version stand for them instead, kept per set of names asked for.
        /// </summary>
        public static ulong Code(params string[] files)
        {
            string name = string.Join("|", files);
            Folder.ToString();
            GenCache.Key on;
            // The lock is let go between the look and the store, so two threads can both work out
            // the value. They get the same one, since it comes only from the build identity and
            // the version.
            lock (Lock) if (Sources.TryGetValue(name, out ulong was)) return was;
            on = GenCache.Key.Of("code");
            on.Add(Application.buildGUID);
            on.Add(Application.version);
            lock (Lock) Sources[name] = on.Value;
            return on.Value;
        }

        #region On disk

        // Made on first use; empty when it cannot be made, and then nothing goes to disk.
        static string Folder
        {
            get
            {
                lock (Lock) if (_folder != null) return _folder;
                string was = System.IO.Path.Combine(Application.persistentDataPath, "GenCache");
                // Any failure leaves an empty path, which Get and Put take to mean memory only.
                try { System.IO.Directory.CreateDirectory(was); } catch (Exception) { was = ""; }
                // Two threads can both try to make the folder; the first value stored is the one
                // every caller keeps.
                lock (Lock) return _folder ?? (_folder = was);
            }
        }
        static string FileOf(ulong key) => System.IO.Path.Combine(Folder, key.ToString("x16") + ".gen");
        static string _folder;

        static long _held, _tick;
        static bool _trimmed;

        /// <summary>
        /// The answer kept for a key - from memory, from what waits to be written, or from disk - or null.
        /// </summary>
        public static byte[] Get(ulong key)
        {
            // Fresh is per thread, so one thread rebuilding leaves the others reading the cache.
            // Put does not look at it, so what is rebuilt is still stored.
            if (Fresh) return null;
            lock (Lock)
            {
                if (Held.TryGetValue(key, out (byte[] bytes, long tick) kept))
                {
                    Held[key] = (kept.bytes, ++_tick);
                    return kept.bytes;
                }
                if (Writing.TryGetValue(key, out byte[] waiting))
                {
                    // Found while waiting to be written: it is held in memory again, since the
                    // budget may have dropped it from there.
                    Holding(key, waiting);
                    return waiting;
                }
            }
            if (string.IsNullOrEmpty(Folder)) return null;
            string path = FileOf(key);
            try
            {
                if (!System.IO.File.Exists(path)) return null;
                byte[] data;
                using (System.IO.FileStream stream = System.IO.File.OpenRead(path))
                {
                    byte[] head = new byte[Head];
                    // A short file or a wrong magic reads as missing rather than failing.
                    if (!ReadAll(stream, head, Head) || BinaryPrimitives.ReadUInt32LittleEndian(head) != Magic) return null;
                    int length = BinaryPrimitives.ReadInt32LittleEndian(head.AsSpan(4));
                    // Keeps a damaged header from reaching the allocation below.
                    if (length < 0) return null;
                    data = new byte[length];
                    using (DeflateStream inflate = new DeflateStream(stream, CompressionMode.Decompress))
                    {
                        // A stream that ends before the stated length reads as missing, so a
                        // cut-off file never returns part of an answer.
                        if (!ReadAll(inflate, data, length)) return null;
                    }
                }
                // Dates the file as in use, so the trim, which drops the oldest by write time,
                // keeps it.
                Touch(key);
                Hold(key, data);
                return data;
            }
            catch (Exception) { return null; }
        }

        // A file found on disk is touched once a run, so the trim keeps what is still in use.
        static void Touch(ulong key)
        {
            lock (Lock)
            {
                // Touched keeps its keys for the whole run, so each file's time is set at most
                // once.
                if (!Touched.Add(key)) return;
                Touching.Add(key);
                // Only one writing thread runs at a time; a running one reaches this key before it
                // stops.
                if (_writing) return;
                _writing = true;
            }
            System.Threading.Tasks.Task.Run(WriteAll);
        }

        static readonly HashSet<ulong> Touched = new HashSet<ulong>();
        static readonly List<ulong> Touching = new List<ulong>();

        static bool ReadAll(System.IO.Stream from, byte[] into, int count)
        {
            int was = 0;
            // Stream.Read can return fewer bytes than asked. The loop keeps reading, and a read of
            // nothing means the stream ended early.
            while (was < count)
            {
                int read = from.Read(into, was, count - was);
                if (read <= 0) return false;
                was += read;
            }
            return true;
        }

        /// <summary>
        /// A file is a header - magic and the expanded length - followed by the deflated answer. A file that does
        /// not start with the magic is read as nothing.
        /// </summary>
        const uint Magic = 0x31434E47;   // "GNC1" as it lies on disk
        /// <summary>
        /// Four bytes of magic, then the expanded length as a little-endian int.
        /// </summary>
        const int Head = 8;

        /// <summary>
        /// Set on a thread to build everything afresh: nothing is read from the cache there.
        /// </summary>
        [ThreadStatic] public static bool Fresh;

        // Answers put but not on disk yet; they are found here until the writing thread is done with them.
        static readonly Dictionary<ulong, byte[]> Writing = new Dictionary<ulong, byte[]>();
        static bool _writing;

        /// <summary>
        /// Keeps an answer in memory and queues it to be written to disk.
        /// </summary>
        public static void Put(ulong key, byte[] data)
        {
            if (data == null) return;
            Hold(key, data);
            if (string.IsNullOrEmpty(Folder)) return;
            lock (Lock)
            {
                // A second Put before the first is written replaces the waiting bytes, and the
                // check after writing keeps the newer ones queued.
                Writing[key] = data;
                if (_writing) return;
                _writing = true;
            }
            // The writer clears _writing under the same lock only when it finds nothing left, so
            // no queued key is left without a writer.
            System.Threading.Tasks.Task.Run(WriteAll);
        }

        /// <summary>
        /// Megabytes held in memory, how many answers wait to be written, and their megabytes.
        /// </summary>
        public static (double megabytes, int entries, double queued) Size()
        {
            lock (Lock)
            {
                long wants = 0;
                foreach (byte[] data in Writing.Values) wants += data.Length;
                return (_held / 1048576.0, Writing.Count, wants / 1048576.0);
            }
        }

        /// <summary>
        /// Writes the queued answers, then touches the files found this run, on one thread until both are empty.
        /// </summary>
        static void WriteAll()
        {
            while (true)
            {
                ulong key = 0;
                byte[] data = null;
                lock (Lock)
                {
                    // Queued answers are always taken before any touch. A touch carries no bytes,
                    // which is how the step below tells the two apart.
                    if (Writing.Count > 0) { foreach (KeyValuePair<ulong, byte[]> first in Writing) { key = first.Key; data = first.Value; break; } }
                    else if (Touching.Count > 0) { key = Touching[Touching.Count - 1]; Touching.RemoveAt(Touching.Count - 1); }
                    else { _writing = false; break; }
                }
                // A touch sets the write time to now; a missing file or a failure is passed over.
                if (data == null) { try { System.IO.File.SetLastWriteTimeUtc(FileOf(key), DateTime.UtcNow); } catch (Exception) { } continue; }
                WriteOut(key, data);
                // Only if what was written is still what was waiting for the key: an answer can be put again.
                lock (Lock) if (Writing.TryGetValue(key, out byte[] was) && was == data) Writing.Remove(key);
            }
        }

        // Written to a part file and moved into place, so a reader never finds half an answer.
        static void WriteOut(ulong key, byte[] data)
        {
            try
            {
                string to = FileOf(key);
                // The thread id in the part name keeps two writers from sharing a part file.
                string at = to + "." + System.Threading.Thread.CurrentThread.ManagedThreadId + ".part";
                using (System.IO.FileStream stream = System.IO.File.Create(at))
                {
                    byte[] head = new byte[Head];
                    BinaryPrimitives.WriteUInt32LittleEndian(head, Magic);
                    BinaryPrimitives.WriteInt32LittleEndian(head.AsSpan(4), data.Length);
                    stream.Write(head, 0, Head);
                    using (DeflateStream deflate = new DeflateStream(stream, CompressionLevel.Fastest))
                    {
                        deflate.Write(data, 0, data.Length);
                    }
                }
                // File.Move does not replace an existing file, so the old one is deleted first. In
                // between, a reader finds no file and treats the key as missing.
                if (System.IO.File.Exists(to)) System.IO.File.Delete(to);
                System.IO.File.Move(at, to);
                // Trim looks at the folder only once a run, after the first file written.
                Trim();
            }
            catch (Exception) { }
        }

        static void Hold(ulong key, byte[] data)
        {
            lock (Lock) Holding(key, data);
        }

        // Under the lock: keeps an answer and drops the least recently used ones beyond the memory budget.
        static void Holding(ulong key, byte[] data)
        {
            // Replacing a key takes its old size out first, so _held stays the sum of what is
            // held.
            if (Held.TryGetValue(key, out (byte[] bytes, long tick) was)) _held -= was.bytes.Length;
            Held[key] = (data, ++_tick);
            _held += data.Length;
            // At least one answer is always kept, even when it alone is over the budget. Each
            // eviction scans every entry for the lowest tick.
            while (_held > MemoryBudget && Held.Count > 1)
            {
                ulong oldest = 0;
                long when = long.MaxValue;
                foreach (KeyValuePair<ulong, (byte[] bytes, long tick)> entry in Held)
                {
                    if (entry.Value.tick < when) { when = entry.Value.tick; oldest = entry.Key; }
                }
                _held -= Held[oldest].bytes.Length;
                Held.Remove(oldest);
            }
        }

        static void Trim()
        {
            lock (Lock) { if (_trimmed) return; _trimmed = true; }
            try
            {
                // Only .gen files count toward the size; part files are neither counted nor
                // deleted.
                System.IO.FileInfo[] files = new System.IO.DirectoryInfo(Folder).GetFiles("*.gen");
                long size = 0;
                foreach (System.IO.FileInfo file in files) size += file.Length;
                // Over 2 GiB, the oldest files by write time are deleted until at most 1.5 GiB
                // remain. For example, 2.2 GiB of files loses about 0.7 GiB.
                if (size <= DiskBudget) return;
                Array.Sort(files, (a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                foreach (System.IO.FileInfo file in files)
                {
                    if (size <= DiskBudget * 3L / 4) break;
                    size -= file.Length;
                    file.Delete();
                }
            }
            catch (Exception) { }
        }

        #endregion

        static readonly Dictionary<string, ulong> Sources = new Dictionary<string, ulong>();

        /// <summary>
        /// A hash of everything an answer is made from: anything a maker or a catalogue can change the answer
        /// with has to be added to it.
        /// </summary>
        public struct Key
        {
            ulong _hash;
            public static Key Of(string what)
            {
                // This is FNV-1a, 64-bit: this offset basis and the prime below, applied one byte
                // at a time.
                Key key = new Key { _hash = 14695981039346656037ul };
                key.Add(what);
                return key;
            }
            public ulong Value => _hash;
            public void Add(byte b) { _hash = (_hash ^ b) * 1099511628211ul; }
            /// <summary>
            /// Bytes go in low first, so the hash does not depend on the machine's byte order.
            /// </summary>
            public void Add(int value) { for (int b = 0; b < 4; b++) Add((byte)(value >> b * 8)); }
            public void Add(ulong value) { for (int b = 0; b < 8; b++) Add((byte)(value >> b * 8)); }
            public void Add(bool value) { Add((byte)(value ? 1 : 0)); }
            /// <summary>
            /// Floats are rounded to 1/2048 before hashing, so values that close mostly hash alike.
            /// 0.5 adds 1024, and 0.50002 adds 1024 too. NaN adds int.MinValue.
            /// </summary>
            public void Add(float value) => Add(float.IsNaN(value) ? int.MinValue : Mathf.RoundToInt(value * 2048f));
            public void Add(Vector2 value) { Add(value.x); Add(value.y); }
            public void Add(Vector3 value) { Add(value.x); Add(value.y); Add(value.z); }
            public void Add(Vector4 value) { Add(value.x); Add(value.y); Add(value.z); Add(value.w); }
            public void Add(Color value) { Add(value.r); Add(value.g); Add(value.b); Add(value.a); }

            public void Add(string value)
            {
                // Null adds -1, which no length can be. The length goes first, so "ab" then "c"
                // hashes unlike "a" then "bc".
                if (value == null) { Add(-1); return; }
                Add(value.Length);
                // Both bytes of each UTF-16 char go in, so characters past the first 256 count in
                // full.
                foreach (char c in value) { Add((byte)c); Add((byte)(c >> 8)); }
            }

            public void Add(System.Collections.Generic.IList<Vector2> values)
            {
                // A null list adds -1 where a count would be, and nothing after it.
                Add(values == null ? -1 : values.Count);
                for (int i = 0; values != null && i < values.Count; i++) Add(values[i]);
            }

            public void Add(System.Collections.Generic.IList<float> values)
            {
                Add(values == null ? -1 : values.Count);
                for (int i = 0; values != null && i < values.Count; i++) Add(values[i]);
            }

            /// <summary>
            /// Hashes a maker's settings by what they serialize to.
            /// </summary>
            public void AddFields(UnityEngine.Object of)
            {
                // -2, like -1 and -3, marks a null apart from any count or length.
                if (of == null) { Add(-2); return; }
                string json = JsonUtility.ToJson(of);
                // The same settings with a different object behind them, or with the data read off disk a
                // second time, serialize to strings that differ only in instance ids - and the hash would
                // tell two identical jobs apart. The id of an object in this process is not what it is made of.
                Add(StripIds(json));
            }

            public void Add(Texture2D texture)
            {
                if (texture == null) { Add(-3); return; }
                // Only the name and size go in, not the pixels: two textures with the same name
                // and size give the same key.
                Add(texture.name);
                Add(texture.width);
                Add(texture.height);
            }
        }

        const string idField = "\"instanceID\":";

        static string StripIds(string json)
        {
            StringBuilder cut = new StringBuilder(json.Length);
            for (int i = 0; i < json.Length; i++)
            {
                if (string.CompareOrdinal(json, i, idField, 0, idField.Length) == 0)
                {
                    // Skips the field name, then its digits and minus sign; the step back makes up
                    // for the loop's own step. What is left is only hashed, so it need not stay
                    // valid JSON.
                    i += idField.Length;
                    while (i < json.Length && (char.IsDigit(json[i]) || json[i] == '-')) i++;
                    i--;
                }
                else cut.Append(json[i]);
            }
            return cut.ToString();
        }

        #region Memory

        public static void Write(System.IO.BinaryWriter into, Color32[] pixels)
        {
            if (pixels == null) { into.Write(-1); return; }
            into.Write(pixels.Length);
            // The count comes first, with -1 for a null array, then each pixel as its raw four
            // bytes.
            into.Write((ReadOnlySpan<byte>)MemoryMarshal.AsBytes(pixels.AsSpan()));
        }

        public static Color32[] ReadPixels(System.IO.BinaryReader from)
        {
            int count = from.ReadInt32();
            if (count < 0) return null;
            Color32[] pixels = new Color32[count];
            MemoryMarshal.AsBytes(pixels.AsSpan()).Fill(0);
            Span<byte> rest = MemoryMarshal.AsBytes(pixels.AsSpan());
            // BinaryReader.Read may fill less than asked, so the loop reads until every pixel is
            // in and throws if the stream ends first.
            while (rest.Length > 0)
            {
                int got = from.Read(rest);
                if (got <= 0) throw new EndOfStreamException();
                rest = rest.Slice(got);
            }
            return pixels;
        }

        public static void Write(System.IO.BinaryWriter into, float[] values)
        {
            into.Write(values != null ? values.Length : -1);
            if (values == null) return;
            // Values are copied in the machine's own byte order.
            byte[] bytes = new byte[values.Length * 4];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            into.Write(bytes);
        }

        public static float[] ReadFloats(System.IO.BinaryReader from)
        {
            int count = from.ReadInt32();
            if (count < 0) return null;
            float[] values = new float[count];
            Buffer.BlockCopy(from.ReadBytes(count * 4), 0, values, 0, count * 4);
            return values;
        }

        // An array of floats as bytes: its length, then its values.
        public static byte[] Floats(float[] values)
        {
            int count = values != null ? values.Length : -1;
            // Four bytes of count, then four per value: three floats take 16 bytes, and null takes
            // 4 with the count -1.
            byte[] bytes = new byte[4 + Math.Max(0, count) * 4];
            BinaryPrimitives.WriteInt32LittleEndian(bytes, count);
            if (values != null) MemoryMarshal.AsBytes(values.AsSpan()).CopyTo(bytes.AsSpan(4));
            return bytes;
        }

        public static bool ReadFloatsInto(byte[] data, float[] into)
        {
            if (data == null || into == null || data.Length < 4) return false;
            int count = BinaryPrimitives.ReadInt32LittleEndian(data);
            // The target must be the exact length, and a stored null, -1, never matches. Dividing
            // the space rather than multiplying the count keeps a huge count from overflowing.
            if (count != into.Length || (data.Length - 4) / 4 < count) return false;
            data.AsSpan(4, count * 4).CopyTo(MemoryMarshal.AsBytes(into.AsSpan()));
            return true;
        }

        public static void Write(System.IO.BinaryWriter into, bool[] values)
        {
            into.Write(values != null ? values.Length : -1);
            if (values == null) return;
            byte[] bytes = new byte[values.Length];
            // One byte per flag, 1 or 0.
            for (int i = 0; i < values.Length; i++) bytes[i] = (byte)(values[i] ? 1 : 0);
            into.Write(bytes);
        }

        public static bool[] ReadBools(System.IO.BinaryReader from)
        {
            int count = from.ReadInt32();
            if (count < 0) return null;
            byte[] bytes = from.ReadBytes(count);
            bool[] values = new bool[count];
            // Any nonzero byte reads as true.
            for (int i = 0; i < count; i++) values[i] = bytes[i] != 0;
            return values;
        }

        public static void Write(System.IO.BinaryWriter into, Vector2[] values)
        {
            into.Write(values != null ? values.Length : -1);
            // Each vector is its x then its y as two floats, eight bytes.
            for (int i = 0; values != null && i < values.Length; i++)
            { into.Write(values[i].x); into.Write(values[i].y); }
        }

        public static Vector2[] ReadVectors(System.IO.BinaryReader from)
        {
            int count = from.ReadInt32();
            if (count < 0) return null;
            Vector2[] values = new Vector2[count];
            for (int i = 0; i < count; i++) values[i] = new Vector2(from.ReadSingle(), from.ReadSingle());
            return values;
        }

        #endregion

        #region All at once

        /// <summary>
        /// A picture as bytes: width, height, pivot and standing point, then its pixels and, if given, its bumps.
        /// </summary>
        public static byte[] Picture(Color32[] pixels, int w, int h, Vector2 pivot, Vector2 stands)
            => Picture(pixels, w, h, pivot, stands, null);

        public static byte[] Picture(Color32[] pixels, int w, int h, Vector2 pivot, Vector2 stands, Color32[] bumps)
        {
            // 24 header bytes, then a count and four bytes per pixel for each set. A 2 by 2
            // picture with no bumps takes 24 + 4 + 16 = 44 bytes.
            byte[] data = new byte[24 + Size(pixels) + (bumps != null ? Size(bumps) : 0)];
            Span<byte> span = data;
            BinaryPrimitives.WriteInt32LittleEndian(span, w);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(4), h);
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(8), BitConverter.SingleToInt32Bits(pivot.x));
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(12), BitConverter.SingleToInt32Bits(pivot.y));
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(16), BitConverter.SingleToInt32Bits(stands.x));
            BinaryPrimitives.WriteInt32LittleEndian(span.Slice(20), BitConverter.SingleToInt32Bits(stands.y));
            int at = Lay(span, 24, pixels);
            // Without bumps nothing follows the pixels, not even a count; the reader takes that as
            // no bumps.
            if (bumps != null) Lay(span, at, bumps);
            return data;
        }

        static int Size(Color32[] pixels) => 4 + (pixels != null ? pixels.Length : 0) * 4;

        static int Lay(Span<byte> into, int at, Color32[] pixels)
        {
            BinaryPrimitives.WriteInt32LittleEndian(into.Slice(at), pixels != null ? pixels.Length : -1);
            at += 4;
            if (pixels == null) return at;
            MemoryMarshal.AsBytes(pixels.AsSpan()).CopyTo(into.Slice(at));
            return at + pixels.Length * 4;
        }

        public static bool Picture(byte[] data, out Color32[] pixels, out int w, out int h, out Vector2 pivot, out Vector2 stands)
            => ReadPicture(data, out pixels, out w, out h, out pivot, out stands, out _);

        public static bool Picture(byte[] data, out Color32[] pixels, out int w, out int h, out Vector2 pivot, out Vector2 stands, out Color32[] bumps)
            => ReadPicture(data, out pixels, out w, out h, out pivot, out stands, out bumps);

        public static bool ReadPicture(ReadOnlySpan<byte> data, out Color32[] pixels, out int w, out int h, out Vector2 pivot, out Vector2 stands, out Color32[] bumps)
        {
            bumps = null;
            pixels = null;
            w = h = 0;
            pivot = stands = default;
            if (data.Length < 24) return false;
            w = BinaryPrimitives.ReadInt32LittleEndian(data);
            h = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(4));
            pivot = new Vector2(FloatAt(data.Slice(8)), FloatAt(data.Slice(12)));
            stands = new Vector2(FloatAt(data.Slice(16)), FloatAt(data.Slice(20)));
            int at = 24;
            if (!Take(data, ref at, out pixels)) return false;
            // Bumps are read only when bytes remain past the pixels.
            if (at < data.Length)
            {
                if (!Take(data, ref at, out bumps)) return false;
                // Bumps of the wrong size are dropped, and the picture still reads.
                if (bumps != null && bumps.Length != w * h) bumps = null;
            }
            // True only when pixels are present and exactly w by h. On false, the outs still hold
            // what was read.
            return pixels != null && pixels.Length == w * h;
        }

        static float FloatAt(ReadOnlySpan<byte> data) => BitConverter.Int32BitsToSingle(BinaryPrimitives.ReadInt32LittleEndian(data));

        static bool Take(ReadOnlySpan<byte> data, ref int at, out Color32[] pixels)
        {
            pixels = null;
            if (data.Length - at < 4) return false;
            int count = BinaryPrimitives.ReadInt32LittleEndian(data.Slice(at));
            at += 4;
            // A negative count is a null set and reads as success with null.
            if (count < 0) return true;
            // Dividing the space left keeps a huge count from overflowing.
            if ((data.Length - at) / 4 < count) return false;
            pixels = new Color32[count];
            data.Slice(at, count * 4).CopyTo(MemoryMarshal.AsBytes(pixels.AsSpan()));
            at += count * 4;
            return true;
        }

        /// <summary>
        /// Where the pixels of a picture start in its bytes, or -1 when the bytes are not a whole picture.
        /// </summary>
        public static int PixelsAt(byte[] data, out int w, out int h)
        {
            w = h = 0;
            // 28 is the 24-byte header plus the pixel count.
            if (data == null || data.Length < 28) return -1;
            w = BinaryPrimitives.ReadInt32LittleEndian(data);
            h = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
            int count = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(24));
            // Only pixels exactly w by h that fit in the bytes pass; bumps after them are ignored.
            if (w < 0 || h < 0 || count < 0 || count != w * h || (data.Length - 28) / 4 < count) return -1;
            return 28;
        }

        public static bool PictureInto(byte[] data, Color32[] into, out int w, out int h)
        {
            int at = PixelsAt(data, out w, out h);
            // The target can be longer than w by h; only its first w*h pixels are written.
            if (at < 0 || into == null || into.Length < w * h) return false;
            data.AsSpan(at, w * h * 4).CopyTo(MemoryMarshal.AsBytes(into.AsSpan()));
            return true;
        }

        #endregion
    }
}
