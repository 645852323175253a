/*
 * Keeps the game's mods in step with the Steam Workshop: it reads the player's subscriptions,
 * subscribes to and downloads items on request, and publishes the player's own items. Each
 * requested download is a Getting record in the shared Gets list. Hook creates the Steam callbacks
 * and a hidden persistent object whose Ticker calls Tick every frame. Steam's answers and Tick
 * move records to Done or Failed through Down and Fail, and Tick reloads the mod list once
 * something arrived and the main menu is up. Publishing runs Publish, then Submit, then Depend,
 * holding each pending Steam call in a static field or list until it is answered.
 */
using System.IO;
using Steamworks;
using UnityEngine;

namespace Modding
{
    /// <summary>The Steam Workshop beneath mods: subscribe to ours, put ours up, keep them current.</summary>
    public static class Workshop
    {
        /// <summary>
        /// Opened by Submit when Steam reports that the Workshop legal agreement still has to be
        /// accepted.
        /// </summary>
        public const string Agreement = "https://steamcommunity.com/sharedfiles/workshoplegalagreement";

        /// <summary>
        /// Created once by Hook and kept in these fields so the Steam callbacks stay registered for
        /// the rest of the run.
        /// </summary>
        static Steamworks.Callback<DownloadItemResult_t> _downloaded;
        static Steamworks.Callback<ItemInstalled_t> _installed;
        /// <summary>
        /// Set by Down when an item finishes, and cleared by Tick once the mod list has been
        /// reloaded.
        /// </summary>
        static bool _arrived;
        /// <summary>
        /// The hidden object that carries the Ticker; Hook recreates it when it is null.
        /// </summary>
        static GameObject _ticker;

        /// <summary>How a workshop download stands right now.</summary>
        public enum Fetch
        {
            /// <summary>
            /// Queued covers both a fresh request and one waiting in Fail's back-off for its next
            /// retry.
            /// </summary>
            Queued,
            Downloading,
            Done,
            Failed
        }

        /// <summary>
        /// One record per item id in Gets; Get and Installed look an id up with Find before adding,
        /// so an id is not listed twice by them.
        /// </summary>
        public sealed class Getting
        {
            public ulong Id;
            public string Name;
            public Fetch State;
            public ulong Bytes;
            public ulong Total;
            public string Problem;
            /// <summary>
            /// Set once a download has been requested; Get returns early while this is set and the
            /// record is not Over.
            /// </summary>
            public bool Asked;
            /// <summary>
            /// Counts the retries Fail has scheduled; after four, the next failure is final.
            /// </summary>
            public int Tries;
            /// <summary>
            /// Unscaled time at which Tick asks Steam for the download again; 0 means no retry is
            /// pending.
            /// </summary>
            public float RetryAt;

            /// <summary>
            /// Total is unsigned, so this guard only catches 0; e.g. Bytes 512 of Total 2048 gives
            /// 0.25.
            /// </summary>
            public float Part => Total <= 0 ? 0f : Mathf.Clamp01((float)Bytes / Total);
            public bool Over => State == Fetch.Done || State == Fetch.Failed;
        }

        /// <summary>How many subscribed items were still missing or out of date when the subscriptions were last read.</summary>
        public static int Waiting { get; private set; }

        /// <summary>
        /// Runs at subsystem registration so a play session starts with no records, callbacks,
        /// ticker or upload left from the one before.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Waiting = 0;
            Gets.Clear();
            Subscribing.Clear();
            _downloaded = null;
            _installed = null;
            _arrived = false;
            _ticker = null;
            Changed = null;
            _created = null;
            _submitted = null;
            _update = UGCUpdateHandle_t.Invalid;
        }

        /// <summary>Every mod the player has on Steam that is already here.</summary>
        /// <remarks>
        ///     These are the install folders of the subscribed items.
        ///     The ones still missing or out of date are asked for here.
        /// </remarks>
        public static System.Collections.Generic.List<string> Installed()
        {
            var done = new System.Collections.Generic.List<string>();
            // Reset before the Steam check, so Waiting reads 0 whenever Steam is not ready.
            Waiting = 0;
            if (!Core.Steam.Ready) return done;
            try
            {
                // The count is read first to size the array; GetSubscribedItems then returns how
                // many it actually filled, and the loop uses that number.
                uint count = SteamUGC.GetNumSubscribedItems(false);
                if (count == 0) return done;
                var ids = new PublishedFileId_t[count];
                count = SteamUGC.GetSubscribedItems(ids, count, false);

                for (int i = 0; i < count; i++)
                {
                    var state = (EItemState)SteamUGC.GetItemState(ids[i]);
                    // An installed item that also needs an update is both returned here and queued
                    // below, so its old folder still loads now.
                    if ((state & EItemState.k_EItemStateInstalled) != 0 &&
                        SteamUGC.GetItemInstallInfo(ids[i], out _, out string folder, 1024, out _))
                        done.Add(folder);

                    // Items not installed, or installed but out of date, are asked for; each one
                    // adds 1 to Waiting.
                    if ((state & EItemState.k_EItemStateInstalled) == 0 ||
                        (state & EItemState.k_EItemStateNeedsUpdate) != 0)
                    {
                        ulong id = ids[i].m_PublishedFileId;
                        // The callbacks and ticker must exist before Steam starts answering these
                        // downloads.
                        Hook();
                        // An existing record is left as it is; a new one is marked Asked so a
                        // later Get does not ask again while it is still coming.
                        if (Find(id) == null) Gets.Add(new Getting { Id = id, Asked = true });
                        SteamUGC.DownloadItem(ids[i], bHighPriority: true);
                        Waiting++;
                    }
                }
            }
            catch (System.Exception ex) { Debug.LogWarning($"[Workshop] the subscriptions could not be read: {ex.Message}"); }
            // A Steam exception is logged and the folders found up to that point are still
            // returned.
            return done;
        }

        /// <summary>Subscribes to an item by ID, so one can get one's mods without leaving the game.</summary>
        public static bool Subscribe(ulong id) => Get(id) != null;

        /// <summary>Every download asked for in this run.</summary>
        public static System.Collections.Generic.IReadOnlyList<Getting> Gettings => Gets;
        /// <summary>
        /// Entries leave this list only through Unsubscribe or the static reset.
        /// </summary>
        static readonly System.Collections.Generic.List<Getting> Gets = new System.Collections.Generic.List<Getting>();

        /// <summary>How many of them are still coming.</summary>
        public static int Coming
        {
            // Counts the records that are neither Done nor Failed.
            get { int n = 0; foreach (var g in Gets) if (!g.Over) n++; return n; }
        }

        /// <summary>True when an item arrived that has not yet been loaded into the mod list.</summary>
        public static bool Arrived => _arrived;

        /// <summary>Raised after arrived items have been loaded into the mod list.</summary>
        public static event System.Action Changed;

        /// <summary>
        /// A linear search that returns the first record with this id, or null.
        /// </summary>
        public static Getting Find(ulong id)
            => Gets.Find(g => g.Id == id);

        /// <summary>Subscribes to a workshop item and asks Steam to download it.</summary>
        public static Getting Get(ulong id, string name = null)
        {
            // Returns null without Steam or for id 0, which Subscribe turns into false.
            if (!Core.Steam.Ready || id == 0) return null;
            Hook();
            var get = Find(id);
            if (get == null)
            {
                get = new Getting { Id = id, Name = name };
                Gets.Add(get);
            }
            else if (!string.IsNullOrEmpty(name)) get.Name = name;

            // A request still in flight is returned unchanged; a Done or Failed record falls
            // through and is asked for again from a clean state.
            if (get.Asked && !get.Over) return get;
            get.Asked = true;
            get.State = Fetch.Queued;
            get.Problem = null;
            get.Total = get.Bytes = 0;
            get.Tries = 0;

            var pub = new PublishedFileId_t(id);
            // The CallResult is kept in Subscribing so it stays referenced until Steam answers;
            // Tick drops it once it is no longer active.
            var sub = CallResult<RemoteStorageSubscribePublishedFileResult_t>.Create();
            sub.Set(SteamUGC.SubscribeItem(pub),
                (r, failed) =>
                {
                    // A refused subscription goes through Fail; the "it is…" messages from
                    // SubscribeSaid end the record at once, while other results are retried as
                    // downloads.
                    if (failed || r.m_eResult != EResult.k_EResultOK)
                        Fail(id, failed ? "Steam gave no answer" : SubscribeSaid(r.m_eResult));
                });
            Subscribing.Add(sub);
            // The download is requested straight away rather than after the subscription answer
            // arrives.
            if (!SteamUGC.DownloadItem(pub, bHighPriority: true)) Fail(id, "Steam would not start the download");
            return get;
        }

        /// <summary>Gives the subscription up, for a mod the player has left.</summary>
        public static bool Unsubscribe(ulong id)
        {
            if (!Core.Steam.Ready || id == 0) return false;
            // Steam's answer is not awaited; the record is dropped and true returned once the
            // request is sent.
            SteamUGC.UnsubscribeItem(new PublishedFileId_t(id));
            Gets.RemoveAll(g => g.Id == id);
            return true;
        }

        static readonly System.Collections.Generic.List<CallResult<RemoteStorageSubscribePublishedFileResult_t>> Subscribing
            = new System.Collections.Generic.List<CallResult<RemoteStorageSubscribePublishedFileResult_t>>();

        /// <summary>
        /// Safe to call repeatedly: callbacks are created only while _downloaded is null, and the
        /// ticker only while _ticker is null.
        /// </summary>
        static void Hook()
        {
            if (_downloaded == null)
            {
                _downloaded = Steamworks.Callback<DownloadItemResult_t>.Create(r =>
                {
                    // Results for other apps are ignored, and so are ids with no record, since
                    // Down and Fail look the id up.
                    if (r.m_unAppID.m_AppId != Core.Steam.AppId) return;
                    ulong id = r.m_nPublishedFileId.m_PublishedFileId;
                    if (r.m_eResult == EResult.k_EResultOK) Down(id);
                    else Fail(id, Said(r.m_eResult));
                });
                _installed = Steamworks.Callback<ItemInstalled_t>.Create(r =>
                {
                    if (r.m_unAppID.m_AppId == Core.Steam.AppId) Down(r.m_nPublishedFileId.m_PublishedFileId);
                });
            }
            if (_ticker == null)
            {
                // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes;
                // DontDestroyOnLoad keeps it across scene loads.
                _ticker = new GameObject("Workshop downloads") { hideFlags = HideFlags.HideAndDontSave };
                Object.DontDestroyOnLoad(_ticker);
                _ticker.AddComponent<Ticker>();
            }
        }

        /// <summary>
        /// Ignores unknown ids and records already Done, so the installed callback and Tick can
        /// both report the same item harmlessly.
        /// </summary>
        static void Down(ulong id)
        {
            var get = Find(id);
            if (get == null || get.State == Fetch.Done) return;
            get.State = Fetch.Done;
            // Raises Bytes to at least Total so Part reads 1 for a finished item.
            get.Bytes = System.Math.Max(get.Bytes, get.Total);
            get.Problem = null;
            _arrived = true;
        }

        static void Fail(ulong id, string why)
        {
            var get = Find(id);
            if (get == null) return;
            // Retries back off by 3 seconds per try: the first failure waits 3 s, then 6, 9 and
            // 12; the fifth failure is final. A null reason or one starting with "it is" is final
            // at once.
            if (get.Tries < 4 && why != null && !why.StartsWith("it is"))
            {
                get.Tries++;
                get.State = Fetch.Queued;
                // Unscaled time, so a paused or slowed game does not delay the retry.
                get.RetryAt = Time.unscaledTime + 3f * get.Tries;
                return;
            }
            get.State = Fetch.Failed;
            get.Problem = why;
        }

        /// <summary>
        /// The mod list is reloaded only while the main menu is up and no mode is running.
        /// </summary>
        static bool CanRead => UI.Pixel.MainMenu.IsUp && !Modes.ModeFlow.Running;

        /// <summary>
        /// Called every frame by Ticker; it polls each unfinished record, since Steam's callbacks
        /// alone are not relied on.
        /// </summary>
        static void Tick()
        {
            if (!Core.Steam.Ready) return;
            foreach (var get in Gets)
            {
                if (get.State == Fetch.Done) continue;
                var pub = new PublishedFileId_t(get.Id);
                var state = (EItemState)SteamUGC.GetItemState(pub);
                // A Failed record is still watched: if Steam later shows the item whole, it
                // becomes Done.
                if (get.State == Fetch.Failed)
                {
                    if (Whole(state)) Down(get.Id);
                    continue;
                }
                // Clears RetryAt before asking, so one retry is sent per scheduled time; a refusal
                // goes back through Fail.
                if (get.RetryAt > 0 && Time.unscaledTime >= get.RetryAt)
                {
                    get.RetryAt = 0;
                    if (!SteamUGC.DownloadItem(pub, bHighPriority: true)) Fail(get.Id, "Steam would not start the download");
                }
                // Progress is copied only when Steam reports a non-zero total, so earlier figures
                // stay until then.
                if (SteamUGC.GetItemDownloadInfo(pub, out ulong done, out ulong total) && total > 0)
                {
                    get.Bytes = done;
                    get.Total = total;
                }
                // A record that is neither downloading nor whole keeps its current state.
                if ((state & EItemState.k_EItemStateDownloading) != 0) get.State = Fetch.Downloading;
                else if (Whole(state)) Down(get.Id);
            }
            if (_arrived && CanRead)
            {
                // Cleared before the reload, so anything arriving during it triggers another
                // reload on a later frame.
                _arrived = false;
                Mods.Reload();
                Changed?.Invoke();
            }
            Subscribing.RemoveAll(c => !c.IsActive());
        }

        /// <summary>
        /// Whole means installed and subscribed, with no update needed and no download pending.
        /// </summary>
        static bool Whole(EItemState state)
            => (state & EItemState.k_EItemStateInstalled) != 0
               && (state & (EItemState.k_EItemStateNeedsUpdate | EItemState.k_EItemStateDownloadPending)) == 0
               && (state & EItemState.k_EItemStateSubscribed) != 0;

        /// <summary>
        /// Gives three subscribe results their own wording; those messages start with "it is",
        /// which Fail treats as final. Everything else is described by Said.
        /// </summary>
        static string SubscribeSaid(EResult r) => r switch
        {
            EResult.k_EResultFileNotFound =>
                "it is no longer on the Workshop",
            EResult.k_EResultAccessDenied =>
                "it is private or hidden from this account",
            EResult.k_EResultLimitExceeded =>
                "this account is subscribed to too many items",
            _ => Said(r)
        };

        /// <summary>The workshop items a manifest's needs point at, falling back on installed mods with the same id.</summary>
        public static ulong[] NeedsOf(Newtonsoft.Json.Linq.JObject manifest)
        {
            // Needs with no workshop id fall back to an installed mod with the same id and a
            // workshop id above 1; the last such mod wins. Zero and repeated ids are left out.
            var ids = new System.Collections.Generic.List<ulong>();
            foreach (var need in ModNeeds.Read(manifest, null))
            {
                ulong got = need.Workshop;
                if (got == 0 && Mods.Installed != null)
                    foreach (var f in Mods.Installed)
                        if (f.Id == need.Id && f.Workshop > 1) got = f.Workshop;
                if (got != 0 && !ids.Contains(got)) ids.Add(got);
            }
            return ids.ToArray();
        }

        /// <summary>The dependency calls still waiting for Steam's answer, kept so they are not collected.</summary>
        static readonly System.Collections.Generic.List<object> Depending
            = new System.Collections.Generic.List<object>();
        #region Publishing

        /// <summary>
        /// Valid from StartItemUpdate until the submit answer arrives; with _created it is what
        /// makes Busy true.
        /// </summary>
        static UGCUpdateHandle_t _update = UGCUpdateHandle_t.Invalid;
        static CallResult<CreateItemResult_t> _created;
        static CallResult<SubmitItemUpdateResult_t> _submitted;

        /// <summary>True while an upload is going up.</summary>
        public static bool Busy => _update != UGCUpdateHandle_t.Invalid || (_created != null && _created.IsActive());

        /// <summary>The fraction of the upload that is across, by Steam's own saying; -1 when none is going.</summary>
        public static float Progress
        {
            get
            {
                // e.g. 3 MB across of 4 MB reads 0.75; a total of 0, before Steam has sized the
                // upload, reads 0.
                if (_update == UGCUpdateHandle_t.Invalid) return -1f;
                SteamUGC.GetItemUpdateProgress(_update, out ulong done, out ulong total);
                if (total <= 0) return 0f;
                return (float)done / total;
            }
        }

        /// <summary>What a publisher says about their own item.</summary>
        public sealed class Item
        {
            /// <summary>0 is a new item; anything else is an item already on the Workshop.</summary>
            public ulong Id;

            /// <summary>The folder with everything inside it, manifest.json included.</summary>
            public string Folder;

            public string Title;
            public string Description;

            /// <summary>A picture for the page, or none.</summary>
            public string Preview;

            /// <summary>
            /// Empty by default so Submit can copy the tags into a list without a null check.
            /// </summary>
            public string[] Tags = new string[0];

            /// <summary>Who may see it.</summary>
            public Seen Visibility = Seen.Public;

            /// <summary>Other mods this one requires, by their workshop id.</summary>
            public ulong[] Needs = new ulong[0];

            /// <summary>What changed this time.</summary>
            public string Note;
        }

        /// <summary>
        /// Submit maps each value to Steam's visibility; anything else becomes Public.
        /// </summary>
        public enum Seen { Public, FriendsOnly, Private, Unlisted }

        /// <summary>What the page says afterwards.</summary>
        public sealed class Outcome
        {
            public bool Done;
            public ulong Id;

            /// <summary>Steam wants the Workshop agreement accepted first.</summary>
            public bool NeedsAgreement;

            /// <summary>null when it worked.</summary>
            public string Problem;
        }

        /// <summary>
        /// done is called at once when Steam is not running or an upload is busy, and otherwise
        /// later from Steam's answer.
        /// </summary>
        public static void Publish(Item item, System.Action<Outcome> done)
        {
            if (!Core.Steam.Ready) { done(new Outcome { Problem = "Steam is not running." }); return; }
            if (Busy) { done(new Outcome { Problem = "Another upload is still going." }); return; }

            if (item.Id == 0)
            {
                // Held in _created so Busy is true while the item is being made.
                _created = CallResult<CreateItemResult_t>.Create();
                _created.Set(SteamUGC.CreateItem(new AppId_t(Core.Steam.AppId), EWorkshopFileType.k_EWorkshopFileTypeCommunity),
                    (r, failed) =>
                    {
                        _created = null;
                        if (failed || r.m_eResult != EResult.k_EResultOK)
                        {
                            done(new Outcome { Problem = "The Workshop would not make the item: " + (failed ? "no answer" : Said(r.m_eResult)) });
                            return;
                        }
                        // The new id is written back into the caller's Item, so Submit, Depend and
                        // the caller all see it.
                        item.Id = r.m_nPublishedFileId.m_PublishedFileId;
                        Submit(item, r.m_bUserNeedsToAcceptWorkshopLegalAgreement, done);
                    });
                return;
            }
            // An existing item goes straight to Submit, with no agreement flag of its own.
            Submit(item, false, done);
        }

        static void Submit(Item item, bool agreement, System.Action<Outcome> done)
        {
            var id = new PublishedFileId_t(item.Id);
            // The handle stays in _update until the submit answer clears it; Progress reads it
            // meanwhile.
            _update = SteamUGC.StartItemUpdate(new AppId_t(Core.Steam.AppId), id);
            SteamUGC.SetItemTitle(_update, item.Title ?? "");
            SteamUGC.SetItemDescription(_update, item.Description ?? "");

            // A refused folder is only logged; the update is still submitted.
            if (!SteamUGC.SetItemContent(_update, Path.GetFullPath(item.Folder)))
                Debug.LogWarning($"[Workshop] the folder was not taken: {item.Folder}");

            SteamUGC.SetItemTags(_update, new System.Collections.Generic.List<string>(item.Tags), false);
            SteamUGC.SetItemVisibility(_update, item.Visibility switch
            {
                Seen.FriendsOnly => ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityFriendsOnly,
                Seen.Private => ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPrivate,
                Seen.Unlisted => ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityUnlisted,
                _ => ERemoteStoragePublishedFileVisibility.k_ERemoteStoragePublishedFileVisibilityPublic
            });
            // The preview is optional; a refused one is only logged.
            if (!string.IsNullOrEmpty(item.Preview) && !SteamUGC.SetItemPreview(_update, Path.GetFullPath(item.Preview)))
                Debug.LogWarning($"[Workshop] the preview was not taken: {item.Preview}");

            _submitted = CallResult<SubmitItemUpdateResult_t>.Create();
            // A blank change note is sent as null.
            _submitted.Set(SteamUGC.SubmitItemUpdate(_update, string.IsNullOrWhiteSpace(item.Note) ? null : item.Note),
                (r, failed) =>
                {
                    _submitted = null;
                    // Cleared before done runs, so Busy is false and the caller may publish again
                    // from inside done.
                    _update = UGCUpdateHandle_t.Invalid;
                    if (failed || r.m_eResult != EResult.k_EResultOK)
                    {
                        // Either the create answer or this submit answer can ask for the
                        // agreement; its page is opened and NeedsAgreement is reported.
                        if (!failed && (agreement || r.m_bUserNeedsToAcceptWorkshopLegalAgreement))
                        {
                            Open(Agreement);
                            done(new Outcome { Id = item.Id, NeedsAgreement = true,
                                Problem = $"Steam wants the Workshop agreement accepted first - its page is open. Accept it, then send again." });
                            return;
                        }
                        // Access denied on submit gets its own wording here in place of Said's
                        // text.
                        string why = failed ? "no answer"
                            : r.m_eResult == EResult.k_EResultAccessDenied
                                ? "this Steam account does not own the game. Redeem a key for it on this account, then send again"
                            : Said(r.m_eResult);
                        done(new Outcome { Id = item.Id, Problem = "The upload failed: " + why });
                        return;
                    }
                    // Required items are set only after a successful submit; done is reported
                    // without waiting for them.
                    Depend(item);
                    done(new Outcome { Done = true, Id = item.Id, NeedsAgreement = agreement || r.m_bUserNeedsToAcceptWorkshopLegalAgreement });
                });
        }

        /// <summary>
        /// Sends only the difference between the wanted and current required items, e.g. Needs {0,
        /// 7, 9, own id} against Steam's {9, 11} adds 7 and removes 11.
        /// </summary>
        static void Depend(Item item)
        {
            if (item.Id == 0 || item.Needs == null) return;
            var want = new System.Collections.Generic.HashSet<ulong>(item.Needs);
            want.Remove(0);
            want.Remove(item.Id);
            var parent = new PublishedFileId_t(item.Id);

            // The current required items are read from Steam, so only the differences are sent.
            var query = SteamUGC.CreateQueryUGCDetailsRequest(new[] { parent }, 1);
            // Children are what Steam returns as the item's required items.
            SteamUGC.SetReturnChildren(query, true);
            // Declared before creation so the handler can remove its own CallResult from
            // Depending.
            CallResult<SteamUGCQueryCompleted_t> asked = null;
            asked = CallResult<SteamUGCQueryCompleted_t>.Create((r, failed) =>
            {
                Depending.Remove(asked);
                var have = new System.Collections.Generic.HashSet<ulong>();
                if (!failed && r.m_eResult == EResult.k_EResultOK
                    && SteamUGC.GetQueryUGCResult(query, 0, out SteamUGCDetails_t details) && details.m_unNumChildren > 0)
                {
                    var kids = new PublishedFileId_t[details.m_unNumChildren];
                    if (SteamUGC.GetQueryUGCChildren(query, 0, kids, details.m_unNumChildren))
                        foreach (var k in kids) have.Add(k.m_PublishedFileId);
                }
                // The query handle is released whether or not it succeeded.
                SteamUGC.ReleaseQueryUGCRequest(query);
                // On failure the current set stays empty, so every wanted item is sent as an add
                // and none is removed.
                if (failed)
                    Debug.LogWarning("[Workshop] the item's required items could not be read; they are set again next time");

                foreach (var add in want)
                    if (!have.Contains(add)) Required(SteamUGC.AddDependency(parent, new PublishedFileId_t(add)), add, true);
                foreach (var gone in have)
                    if (!want.Contains(gone)) Required(SteamUGC.RemoveDependency(parent, new PublishedFileId_t(gone)), gone, false);
            });
            asked.Set(SteamUGC.SendQueryUGCRequest(query));
            // Held in Depending until answered, so the CallResult stays referenced.
            Depending.Add(asked);
        }

        /// <summary>
        /// Wraps one add or remove call in a CallResult held in Depending until answered; failures
        /// are only logged.
        /// </summary>
        static void Required(SteamAPICall_t call, ulong item, bool add)
        {
            if (add)
            {
                CallResult<AddUGCDependencyResult_t> result = null;
                result = CallResult<AddUGCDependencyResult_t>.Create((r, failed) =>
                {
                    Depending.Remove(result);
                    if (failed || r.m_eResult != EResult.k_EResultOK)
                        Debug.LogWarning($"[Workshop] item {item} could not be set as required: {(failed ? "no answer" : Said(r.m_eResult))}");
                });
                result.Set(call);
                Depending.Add(result);
                return;
            }
            CallResult<RemoveUGCDependencyResult_t> gone = null;
            gone = CallResult<RemoveUGCDependencyResult_t>.Create((r, failed) =>
            {
                Depending.Remove(gone);
                if (failed || r.m_eResult != EResult.k_EResultOK)
                    Debug.LogWarning($"[Workshop] item {item} could not be taken off the required items: {(failed ? "no answer" : Said(r.m_eResult))}");
            });
            gone.Set(call);
            Depending.Add(gone);
        }

        /// <summary>Opens an item's page on the Workshop.</summary>
        public static void OpenPage(ulong id)
            => Open($"https://steamcommunity.com/sharedfiles/filedetails/?id={id}");

        /// <summary>Opens a page in Steam's overlay when it is enabled, otherwise in the browser.</summary>
        public static void Open(string url)
        {
            // The Steam overlay is used only when Steam is ready and the overlay is enabled;
            // otherwise the system browser opens the page.
            if (Core.Steam.Ready && SteamUtils.IsOverlayEnabled())
                SteamFriends.ActivateGameOverlayToWebPage(url, EActivateGameOverlayToWebPageMode.k_EActivateGameOverlayToWebPageMode_Default);
            else Application.OpenURL(url);
        }
        #endregion

        /// <summary>
        /// Unlisted results fall back to the enum name without its prefix, e.g. k_EResultBusy
        /// becomes "Busy".
        /// </summary>
        static string Said(EResult r) => r switch
        {
            EResult.k_EResultInsufficientPrivilege =>
                "this Steam account may not publish (it may be limited or banned from the Workshop)",
            EResult.k_EResultBanned => "this Steam account may not publish to the Workshop",
            EResult.k_EResultTimeout => "Steam took too long - try again",
            EResult.k_EResultNotLoggedOn => "Steam is not signed in",
            EResult.k_EResultServiceUnavailable => "the Workshop is not available just now",
            EResult.k_EResultInvalidParam => "something sent was not accepted (a title, a tag or the preview)",
            EResult.k_EResultAccessDenied =>
                "Steam would not save its title and description (access denied). In Steamworks: publish the app's pending changes and check the Workshop is open to this account",
            EResult.k_EResultLimitExceeded => "the preview or the Steam Cloud quota is too small",
            EResult.k_EResultFileNotFound => "the mod's folder or its preview was not found",
            EResult.k_EResultDuplicateRequest => "it is already going up",
            EResult.k_EResultFail =>
                "Steam's download failed - restart Steam, or clear its download cache (Steam > Settings > Downloads)",
            _ => r.ToString().Replace("k_EResult", "")
        };

        /// <summary>Polls the downloads every frame.</summary>
        sealed class Ticker : MonoBehaviour
        {
            /// <summary>
            /// Runs Tick once per frame for as long as the ticker object lives.
            /// </summary>
            void Update() => Tick();
        }
    }
}
