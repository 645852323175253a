// Stand-in for the Steam Workshop behind SteamUGC: items kept in a local folder, subscriptions and installs per user.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Steamworks
{
    /// <summary>
    /// The Workshop as folders. Each item is &lt;STEAM_WORKSHOP_DIR&gt;/&lt;id&gt;/ (default
    /// &lt;temp&gt;/steam-standin/workshop) holding item.json, the published files under content/ and
    /// the preview picture; an item can be laid there by hand as well. A user's subscriptions are
    /// &lt;user folder&gt;/subscribed.json and the items "downloaded" for them are copied to
    /// &lt;user folder&gt;/workshop/&lt;id&gt;/, stamped in installed.json with the update they are of.
    /// </summary>
    internal static class LocalWorkshop
    {
        private const ulong FirstId = 1000;

        internal sealed class Item
        {
            public uint app { get; set; }
            public ulong owner { get; set; }
            public string title { get; set; } = "";
            public string description { get; set; } = "";
            public List<string> tags { get; set; } = new List<string>();
            public int visibility { get; set; }
            public long created { get; set; }
            public long updated { get; set; }
            public string preview { get; set; }
            public List<ulong> children { get; set; } = new List<ulong>();
            public List<string> notes { get; set; } = new List<string>();
        }

        internal sealed class Update
        {
            public uint App;
            public ulong Id;
            public string Title, Description, Content, Preview;
            public List<string> Tags;
            public int? Visibility;
            public bool Sent;
            public ulong Bytes;
        }

        internal sealed class Query
        {
            public ulong[] Ids;
            public bool Children;
            public SteamUGCDetails_t[] Found;
            public List<ulong>[] Kids;
        }

        private static readonly HashSet<ulong> _downloads = new HashSet<ulong>();
        private static readonly Dictionary<ulong, Update> _updates = new Dictionary<ulong, Update>();
        private static readonly Dictionary<ulong, Query> _queries = new Dictionary<ulong, Query>();

        public static string Folder
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable("STEAM_WORKSHOP_DIR");
                return Path.GetFullPath(string.IsNullOrEmpty(folder) ? Path.Combine(Path.GetTempPath(), "steam-standin", "workshop") : folder);
            }
        }

        private static string ItemFolder(ulong id) => Path.Combine(Folder, id.ToString(CultureInfo.InvariantCulture));
        private static string ContentFolder(ulong id) => Path.Combine(ItemFolder(id), "content");
        private static string UserFile(string name) => Path.Combine(LocalSteam.UserFolder(LocalSteam.UserId), name);
        public static string InstallFolder(ulong id) => Path.Combine(LocalSteam.UserFolder(LocalSteam.UserId), "workshop", id.ToString(CultureInfo.InvariantCulture));

        private static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { WriteIndented = true };

        private static T ReadJson<T>(string file) where T : class
        {
            try
            {
                return File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file)) : null;
            }
            catch (Exception e) when (e is IOException || e is JsonException)
            {
                UnityEngine.Debug.LogWarning("[Steam stand-in] " + file + " can't be read: " + e.Message);
                return null;
            }
        }

        private static void WriteJson(string file, object value)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllText(file, JsonSerializer.Serialize(value, Indented));
        }

        /// <summary>The item's record; an item folder laid down by hand without one counts as a public item of this app.</summary>
        public static Item Find(ulong id)
        {
            if (id == 0 || !Directory.Exists(ItemFolder(id)))
            {
                return null;
            }
            return ReadJson<Item>(Path.Combine(ItemFolder(id), "item.json")) ?? new Item { app = LocalSteam.AppId, title = id.ToString(CultureInfo.InvariantCulture), updated = 1 };
        }

        private static void Save(ulong id, Item item) => WriteJson(Path.Combine(ItemFolder(id), "item.json"), item);

        /// <summary>
        /// Only private items are kept from other users; friends-only items are shown to everyone
        /// in this stub, while Steam shows them only to the owner's friends.
        /// </summary>
        private static bool Hidden(Item item)
            => item.owner != LocalSteam.UserId
               && item.visibility == (int)ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPrivate;

        private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // ---- subscriptions and installs of the local user

        public static List<ulong> Subscribed() => ReadJson<List<ulong>>(UserFile("subscribed.json")) ?? new List<ulong>();

        private static Dictionary<string, long> Installed() => ReadJson<Dictionary<string, long>>(UserFile("installed.json")) ?? new Dictionary<string, long>();

        public static EResult Subscribe(ulong id)
        {
            lock (LocalSteam.Gate)
            {
                var item = Find(id);
                if (item == null) return EResult.k_EResultFileNotFound;
                if (Hidden(item)) return EResult.k_EResultAccessDenied;
                var subscribed = Subscribed();
                if (!subscribed.Contains(id))
                {
                    subscribed.Add(id);
                    WriteJson(UserFile("subscribed.json"), subscribed);
                }
                // Steam fetches what is subscribed to by itself.
                if ((State(id) & EItemState.k_EItemStateInstalled) == 0) _downloads.Add(id);
                return EResult.k_EResultOK;
            }
        }

        /// <summary>
        /// Only the subscription list changes: the installed copy and any queued download are left
        /// in place, whereas Steam removes an unsubscribed item's files from disk once the game
        /// quits.
        /// </summary>
        public static void Unsubscribe(ulong id)
        {
            lock (LocalSteam.Gate)
            {
                var subscribed = Subscribed();
                if (subscribed.Remove(id)) WriteJson(UserFile("subscribed.json"), subscribed);
            }
        }

        public static EItemState State(ulong id)
        {
            lock (LocalSteam.Gate)
            {
                var state = EItemState.k_EItemStateNone;
                if (Subscribed().Contains(id)) state |= EItemState.k_EItemStateSubscribed;
                if (Installed().TryGetValue(Key(id), out long stamp) && Directory.Exists(InstallFolder(id)))
                {
                    state |= EItemState.k_EItemStateInstalled;
                    var item = Find(id);
                    if (item != null && item.updated > stamp) state |= EItemState.k_EItemStateNeedsUpdate;
                }
                if (_downloads.Contains(id)) state |= EItemState.k_EItemStateDownloadPending | EItemState.k_EItemStateDownloading;
                return state;
            }
        }

        public static bool InstallInfo(ulong id, out ulong size, out string folder, out uint stamp)
        {
            size = 0;
            folder = null;
            stamp = 0;
            lock (LocalSteam.Gate)
            {
                if (!Installed().TryGetValue(Key(id), out long at) || !Directory.Exists(InstallFolder(id)))
                {
                    return false;
                }
                folder = InstallFolder(id);
                size = SizeOf(folder);
                stamp = (uint)Math.Max(0, at);
                return true;
            }
        }

        /// <summary>
        /// Bytes done always stay zero here, because Pump copies an item in one step and then drops
        /// it from the queue; Steam counts the bytes up as a download goes on.
        /// </summary>
        public static bool DownloadInfo(ulong id, out ulong done, out ulong total)
        {
            done = total = 0;
            lock (LocalSteam.Gate)
            {
                if (!_downloads.Contains(id)) return false;
                total = SizeOf(ContentFolder(id));
                return true;
            }
        }

        public static bool Download(ulong id)
        {
            if (id == 0 || !LocalSteam.Running) return false;
            lock (LocalSteam.Gate)
            {
                _downloads.Add(id);
            }
            return true;
        }

        /// <summary>Finishes the downloads asked for: each item's content is copied to the user's install folder.</summary>
        public static void Pump()
        {
            // Every queued item is copied in full during a single call, and both results are
            // posted at once; Steam downloads items over time and reports each one when it
            // finishes.
            ulong[] now;
            lock (LocalSteam.Gate)
            {
                if (_downloads.Count == 0) return;
                now = _downloads.ToArray();
                _downloads.Clear();
            }
            foreach (ulong id in now)
            {
                EResult result;
                uint app = LocalSteam.AppId;
                try
                {
                    lock (LocalSteam.Gate)
                    {
                        result = Install(id, ref app);
                    }
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    UnityEngine.Debug.LogWarning("[Steam stand-in] workshop item " + id + " can't be installed: " + e.Message);
                    result = EResult.k_EResultFail;
                }
                var file = new PublishedFileId_t(id);
                LocalSteam.Post(new DownloadItemResult_t { m_unAppID = new AppId_t(app), m_nPublishedFileId = file, m_eResult = result });
                if (result == EResult.k_EResultOK)
                {
                    LocalSteam.Post(new ItemInstalled_t { m_unAppID = new AppId_t(app), m_nPublishedFileId = file });
                }
            }
        }

        private static EResult Install(ulong id, ref uint app)
        {
            var item = Find(id);
            if (item == null) return EResult.k_EResultFileNotFound;
            app = item.app;
            if (Hidden(item)) return EResult.k_EResultAccessDenied;
            string into = InstallFolder(id);
            if (Directory.Exists(into)) Directory.Delete(into, true);
            Directory.CreateDirectory(into);
            if (Directory.Exists(ContentFolder(id))) Copy(ContentFolder(id), into);
            var installed = Installed();
            installed[Key(id)] = item.updated;
            WriteJson(UserFile("installed.json"), installed);
            return EResult.k_EResultOK;
        }

        // ---- publishing

        public static EResult Create(uint app, out ulong id)
        {
            // Ids come from the local folder, one past the highest numeric folder name and never
            // below FirstId; Steam's ids are given out by its servers.
            lock (LocalSteam.Gate)
            {
                Directory.CreateDirectory(Folder);
                id = FirstId;
                foreach (string dir in Directory.GetDirectories(Folder))
                {
                    if (ulong.TryParse(Path.GetFileName(dir), NumberStyles.None, CultureInfo.InvariantCulture, out ulong taken) && taken >= id)
                    {
                        id = taken + 1;
                    }
                }
                Directory.CreateDirectory(ItemFolder(id));
                long now = Now();
                Save(id, new Item { app = app, owner = LocalSteam.UserId, created = now, updated = now, visibility = (int)ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPrivate });
                return EResult.k_EResultOK;
            }
        }

        public static UGCUpdateHandle_t Start(uint app, ulong id)
        {
            var handle = LocalSteam.NewHandle();
            lock (LocalSteam.Gate)
            {
                _updates[handle] = new Update { App = app, Id = id };
            }
            return new UGCUpdateHandle_t(handle);
        }

        public static bool Change(UGCUpdateHandle_t handle, Func<Update, bool> change)
        {
            lock (LocalSteam.Gate)
            {
                return _updates.TryGetValue(handle.m_UGCUpdateHandle, out var update) && !update.Sent && change(update);
            }
        }

        /// <summary>
        /// The whole publish is done in this one call, under the lock; Steam's SubmitItemUpdate
        /// uploads in the background and reports later through SubmitItemUpdateResult_t.
        /// </summary>
        public static EResult Submit(UGCUpdateHandle_t handle, string note, out ulong id)
        {
            id = 0;
            lock (LocalSteam.Gate)
            {
                if (!_updates.TryGetValue(handle.m_UGCUpdateHandle, out var update) || update.Sent) return EResult.k_EResultInvalidParam;
                update.Sent = true;
                id = update.Id;
                var item = Find(update.Id);
                if (item == null) return EResult.k_EResultFileNotFound;
                if (item.owner != LocalSteam.UserId) return EResult.k_EResultAccessDenied;
                if (update.Content != null && !Directory.Exists(update.Content)) return EResult.k_EResultFileNotFound;
                if (update.Preview != null && !File.Exists(update.Preview)) return EResult.k_EResultFileNotFound;
                if (update.Content != null)
                {
                    if (Directory.Exists(ContentFolder(id))) Directory.Delete(ContentFolder(id), true);
                    Directory.CreateDirectory(ContentFolder(id));
                    Copy(update.Content, ContentFolder(id));
                    update.Bytes = SizeOf(ContentFolder(id));
                }
                if (update.Preview != null)
                {
                    if (item.preview != null) File.Delete(Path.Combine(ItemFolder(id), item.preview));
                    item.preview = "preview" + Path.GetExtension(update.Preview);
                    File.Copy(update.Preview, Path.Combine(ItemFolder(id), item.preview), true);
                }
                if (update.Title != null) item.title = update.Title;
                if (update.Description != null) item.description = update.Description;
                if (update.Tags != null) item.tags = update.Tags;
                if (update.Visibility != null) item.visibility = update.Visibility.Value;
                if (!string.IsNullOrEmpty(note)) item.notes.Add(note);
                // Always later than the last update, so installs of it read as out of date.
                item.updated = Math.Max(Now(), item.updated + 1);
                Save(id, item);
                return EResult.k_EResultOK;
            }
        }

        /// <summary>
        /// After submission this reports committing changes, with every byte already done; Steam
        /// steps through preparing content, uploading content and uploading the preview first,
        /// counting bytes as they upload.
        /// </summary>
        public static EItemUpdateStatus Progress(UGCUpdateHandle_t handle, out ulong done, out ulong total)
        {
            done = total = 0;
            lock (LocalSteam.Gate)
            {
                if (!_updates.TryGetValue(handle.m_UGCUpdateHandle, out var update)) return EItemUpdateStatus.k_EItemUpdateStatusInvalid;
                if (!update.Sent) return EItemUpdateStatus.k_EItemUpdateStatusPreparingConfig;
                done = total = update.Bytes;
                return EItemUpdateStatus.k_EItemUpdateStatusCommittingChanges;
            }
        }

        public static EResult Depend(ulong parent, ulong child, bool add)
        {
            lock (LocalSteam.Gate)
            {
                var item = Find(parent);
                if (item == null || Find(child) == null) return EResult.k_EResultFileNotFound;
                if (item.owner != LocalSteam.UserId) return EResult.k_EResultAccessDenied;
                if (add && !item.children.Contains(child)) item.children.Add(child);
                if (!add) item.children.Remove(child);
                Save(parent, item);
                return EResult.k_EResultOK;
            }
        }

        // ---- queries

        public static UGCQueryHandle_t NewQuery(ulong[] ids)
        {
            var handle = LocalSteam.NewHandle();
            lock (LocalSteam.Gate)
            {
                _queries[handle] = new Query { Ids = ids };
            }
            return new UGCQueryHandle_t(handle);
        }

        public static Query QueryOf(UGCQueryHandle_t handle)
        {
            lock (LocalSteam.Gate)
            {
                return _queries.TryGetValue(handle.m_UGCQueryHandle, out var query) ? query : null;
            }
        }

        public static void Release(UGCQueryHandle_t handle)
        {
            lock (LocalSteam.Gate)
            {
                _queries.Remove(handle.m_UGCQueryHandle);
            }
        }

        /// <summary>Reads every item the query names, as they are now.</summary>
        public static void Run(Query query)
        {
            lock (LocalSteam.Gate)
            {
                query.Found = new SteamUGCDetails_t[query.Ids.Length];
                query.Kids = new List<ulong>[query.Ids.Length];
                for (int i = 0; i < query.Ids.Length; i++)
                {
                    ulong id = query.Ids[i];
                    var item = Find(id);
                    bool seen = item != null && !Hidden(item);
                    query.Kids[i] = seen ? new List<ulong>(item.children) : new List<ulong>();
                    // Votes, score, file and preview handles and the other fields not set below
                    // stay at their defaults, since no such data is kept here; Steam fills them
                    // in.
                    query.Found[i] = !seen
                        ? new SteamUGCDetails_t { m_nPublishedFileId = new PublishedFileId_t(id), m_eResult = EResult.k_EResultFileNotFound }
                        : new SteamUGCDetails_t
                        {
                            m_nPublishedFileId = new PublishedFileId_t(id),
                            m_eResult = EResult.k_EResultOK,
                            m_eFileType = EWorkshopFileType.k_EWorkshopFileTypeCommunity,
                            m_nConsumerAppID = new AppId_t(item.app),
                            m_rgchTitle = item.title,
                            m_rgchDescription = item.description,
                            m_ulSteamIDOwner = item.owner,
                            m_rtimeCreated = (uint)Math.Max(0, item.created),
                            m_rtimeUpdated = (uint)Math.Max(0, item.updated),
                            m_eVisibility = (ERemoteStoragePublishedFileVisibility)item.visibility,
                            m_rgchTags = string.Join(",", item.tags),
                            m_nFileSize = (int)Math.Min(int.MaxValue, SizeOf(ContentFolder(id))),
                            m_unNumChildren = (uint)item.children.Count,
                        };
                }
            }
        }

        // ---- files

        private static string Key(ulong id) => id.ToString(CultureInfo.InvariantCulture);

        private static ulong SizeOf(string folder)
        {
            if (!Directory.Exists(folder)) return 0;
            ulong size = 0;
            foreach (string file in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories)) size += (ulong)new FileInfo(file).Length;
            return size;
        }

        private static void Copy(string from, string into)
        {
            foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
            {
                Directory.CreateDirectory(Path.Combine(into, Path.GetRelativePath(from, dir)));
            }
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                File.Copy(file, Path.Combine(into, Path.GetRelativePath(from, file)), true);
            }
        }
    }
}
