// Stand-in for Steamworks.NET's SteamUGC: the Workshop calls the game makes, answered from a local folder (see LocalWorkshop).
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    public static class SteamUGC
    {
        /// <summary>
        /// bIncludeLocallyDisabled is ignored here; the count comes from the local folder's
        /// subscribed list, or is zero when LocalSteam is not running.
        /// </summary>
        public static uint GetNumSubscribedItems(bool bIncludeLocallyDisabled = false)
            => LocalSteam.Running ? (uint)LocalWorkshop.Subscribed().Count : 0;

        public static uint GetSubscribedItems(PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries, bool bIncludeLocallyDisabled = false)
        {
            if (!LocalSteam.Running || pvecPublishedFileID == null) return 0;
            var subscribed = LocalWorkshop.Subscribed();
            uint count = (uint)System.Math.Min(subscribed.Count, System.Math.Min(cMaxEntries, pvecPublishedFileID.Length));
            for (int i = 0; i < count; i++) pvecPublishedFileID[i] = new PublishedFileId_t(subscribed[i]);
            return count;
        }

        public static uint GetItemState(PublishedFileId_t nPublishedFileID)
            => LocalSteam.Running ? (uint)LocalWorkshop.State(nPublishedFileID.m_PublishedFileId) : 0;

        public static bool GetItemInstallInfo(PublishedFileId_t nPublishedFileID, out ulong punSizeOnDisk, out string pchFolder, uint cchFolderSize, out uint punTimeStamp)
        {
            bool installed = LocalWorkshop.InstallInfo(nPublishedFileID.m_PublishedFileId, out punSizeOnDisk, out pchFolder, out punTimeStamp);
            if (installed && cchFolderSize > 0 && pchFolder.Length >= cchFolderSize) pchFolder = pchFolder.Substring(0, (int)cchFolderSize - 1);
            return installed;
        }

        public static bool GetItemDownloadInfo(PublishedFileId_t nPublishedFileID, out ulong punBytesDownloaded, out ulong punBytesTotal)
            => LocalWorkshop.DownloadInfo(nPublishedFileID.m_PublishedFileId, out punBytesDownloaded, out punBytesTotal);

        /// <summary>Queues the item's download; it lands on the next RunCallbacks with DownloadItemResult_t and ItemInstalled_t.</summary>
        public static bool DownloadItem(PublishedFileId_t nPublishedFileID, bool bHighPriority)
            => LocalWorkshop.Download(nPublishedFileID.m_PublishedFileId);

        public static SteamAPICall_t SubscribeItem(PublishedFileId_t nPublishedFileID)
        {
            var call = LocalSteam.NewCall();
            var result = LocalWorkshop.Subscribe(nPublishedFileID.m_PublishedFileId);
            CallResult<RemoteStorageSubscribePublishedFileResult_t>.Answer(call,
                new RemoteStorageSubscribePublishedFileResult_t { m_eResult = result, m_nPublishedFileId = nPublishedFileID });
            return call;
        }

        /// <summary>
        /// Unlike Steamworks.NET, no RemoteStorageUnsubscribePublishedFileResult_t is ever answered
        /// on the returned call, so a CallResult waiting on it never fires.
        /// </summary>
        public static SteamAPICall_t UnsubscribeItem(PublishedFileId_t nPublishedFileID)
        {
            LocalWorkshop.Unsubscribe(nPublishedFileID.m_PublishedFileId);
            return LocalSteam.NewCall();
        }

        /// <summary>
        /// eFileType is ignored, and the answer never sets
        /// m_bUserNeedsToAcceptWorkshopLegalAgreement, so it stays false.
        /// </summary>
        public static SteamAPICall_t CreateItem(AppId_t nConsumerAppId, EWorkshopFileType eFileType)
        {
            var call = LocalSteam.NewCall();
            var result = LocalWorkshop.Create(nConsumerAppId.m_AppId, out ulong id);
            CallResult<CreateItemResult_t>.Answer(call, new CreateItemResult_t { m_eResult = result, m_nPublishedFileId = new PublishedFileId_t(id) });
            return call;
        }

        public static UGCUpdateHandle_t StartItemUpdate(AppId_t nConsumerAppId, PublishedFileId_t nPublishedFileID)
            => LocalWorkshop.Start(nConsumerAppId.m_AppId, nPublishedFileID.m_PublishedFileId);

        public static bool SetItemTitle(UGCUpdateHandle_t handle, string pchTitle)
            => pchTitle != null && pchTitle.Length <= 128 && LocalWorkshop.Change(handle, u => { u.Title = pchTitle; return true; });

        public static bool SetItemDescription(UGCUpdateHandle_t handle, string pchDescription)
            => pchDescription != null && pchDescription.Length <= 8000 && LocalWorkshop.Change(handle, u => { u.Description = pchDescription; return true; });

        /// <summary>False for a folder that is not there.</summary>
        public static bool SetItemContent(UGCUpdateHandle_t handle, string pszContentFolder)
            => !string.IsNullOrEmpty(pszContentFolder) && Directory.Exists(pszContentFolder)
               && LocalWorkshop.Change(handle, u => { u.Content = Path.GetFullPath(pszContentFolder); return true; });

        public static bool SetItemPreview(UGCUpdateHandle_t handle, string pszPreviewFile)
            => !string.IsNullOrEmpty(pszPreviewFile) && File.Exists(pszPreviewFile)
               && LocalWorkshop.Change(handle, u => { u.Preview = Path.GetFullPath(pszPreviewFile); return true; });

        /// <summary>
        /// bAllowAdminTags is ignored in this stub.
        /// </summary>
        public static bool SetItemTags(UGCUpdateHandle_t updateHandle, IList<string> pTags, bool bAllowAdminTags = false)
            => pTags != null && LocalWorkshop.Change(updateHandle, u => { u.Tags = new List<string>(pTags); return true; });

        public static bool SetItemVisibility(UGCUpdateHandle_t handle, ERemoteStoragePublishedFileVisibility eVisibility)
            => LocalWorkshop.Change(handle, u => { u.Visibility = (int)eVisibility; return true; });

        /// <summary>Publishes what was set since StartItemUpdate; the answer comes on the next RunCallbacks.</summary>
        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t handle, string pchChangeNote)
        {
            var call = LocalSteam.NewCall();
            var result = LocalWorkshop.Submit(handle, pchChangeNote, out ulong id);
            // As with CreateItem, m_bUserNeedsToAcceptWorkshopLegalAgreement is never set here, so
            // it stays false, whereas Steamworks.NET can report it as true.
            CallResult<SubmitItemUpdateResult_t>.Answer(call, new SubmitItemUpdateResult_t { m_eResult = result, m_nPublishedFileId = new PublishedFileId_t(id) });
            return call;
        }

        public static EItemUpdateStatus GetItemUpdateProgress(UGCUpdateHandle_t handle, out ulong punBytesProcessed, out ulong punBytesTotal)
            => LocalWorkshop.Progress(handle, out punBytesProcessed, out punBytesTotal);

        public static UGCQueryHandle_t CreateQueryUGCDetailsRequest(PublishedFileId_t[] pvecPublishedFileID, uint unNumPublishedFileIDs)
        {
            int count = (int)System.Math.Min(unNumPublishedFileIDs, (uint)(pvecPublishedFileID?.Length ?? 0));
            var ids = new ulong[count];
            for (int i = 0; i < count; i++) ids[i] = pvecPublishedFileID[i].m_PublishedFileId;
            return LocalWorkshop.NewQuery(ids);
        }

        public static bool SetReturnChildren(UGCQueryHandle_t handle, bool bReturnChildren)
        {
            var query = LocalWorkshop.QueryOf(handle);
            if (query == null) return false;
            query.Children = bReturnChildren;
            return true;
        }

        public static SteamAPICall_t SendQueryUGCRequest(UGCQueryHandle_t handle)
        {
            var query = LocalWorkshop.QueryOf(handle);
            if (query == null) return SteamAPICall_t.Invalid;
            LocalWorkshop.Run(query);
            var call = LocalSteam.NewCall();
            // Unlike Steamworks.NET, the query runs at once, m_eResult is always OK, the total
            // equals the returned count and m_bCachedData stays false.
            CallResult<SteamUGCQueryCompleted_t>.Answer(call, new SteamUGCQueryCompleted_t
            {
                m_handle = handle,
                m_eResult = EResult.k_EResultOK,
                m_unNumResultsReturned = (uint)query.Found.Length,
                m_unTotalMatchingResults = (uint)query.Found.Length,
            });
            return call;
        }

        public static bool GetQueryUGCResult(UGCQueryHandle_t handle, uint index, out SteamUGCDetails_t pDetails)
        {
            pDetails = default;
            var query = LocalWorkshop.QueryOf(handle);
            if (query?.Found == null || index >= query.Found.Length) return false;
            pDetails = query.Found[index];
            return true;
        }

        public static bool GetQueryUGCChildren(UGCQueryHandle_t handle, uint index, PublishedFileId_t[] pvecPublishedFileID, uint cMaxEntries)
        {
            var query = LocalWorkshop.QueryOf(handle);
            if (query?.Kids == null || !query.Children || index >= query.Kids.Length || pvecPublishedFileID == null) return false;
            var kids = query.Kids[index];
            int count = (int)System.Math.Min(cMaxEntries, (uint)System.Math.Min(kids.Count, pvecPublishedFileID.Length));
            for (int i = 0; i < count; i++) pvecPublishedFileID[i] = new PublishedFileId_t(kids[i]);
            return true;
        }

        public static bool ReleaseQueryUGCRequest(UGCQueryHandle_t handle)
        {
            bool had = LocalWorkshop.QueryOf(handle) != null;
            LocalWorkshop.Release(handle);
            return had;
        }

        public static SteamAPICall_t AddDependency(PublishedFileId_t nParentPublishedFileID, PublishedFileId_t nChildPublishedFileID)
        {
            var call = LocalSteam.NewCall();
            var result = LocalWorkshop.Depend(nParentPublishedFileID.m_PublishedFileId, nChildPublishedFileID.m_PublishedFileId, true);
            CallResult<AddUGCDependencyResult_t>.Answer(call, new AddUGCDependencyResult_t
            {
                m_eResult = result, m_nPublishedFileId = nParentPublishedFileID, m_nChildPublishedFileId = nChildPublishedFileID,
            });
            return call;
        }

        public static SteamAPICall_t RemoveDependency(PublishedFileId_t nParentPublishedFileID, PublishedFileId_t nChildPublishedFileID)
        {
            var call = LocalSteam.NewCall();
            var result = LocalWorkshop.Depend(nParentPublishedFileID.m_PublishedFileId, nChildPublishedFileID.m_PublishedFileId, false);
            CallResult<RemoveUGCDependencyResult_t>.Answer(call, new RemoveUGCDependencyResult_t
            {
                m_eResult = result, m_nPublishedFileId = nParentPublishedFileID, m_nChildPublishedFileId = nChildPublishedFileID,
            });
            return call;
        }
    }
}
