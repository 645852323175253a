// Stand-in for the Steamworks.NET callback and result structs the game handles, with the fields it reads.
namespace Steamworks
{
    public struct FloatingGamepadTextInputDismissed_t
    {
    }

    /// <summary>A friend asked to join through the friends list; the connect line is their rich presence "connect".</summary>
    public struct GameRichPresenceJoinRequested_t
    {
        public CSteamID m_steamIDFriend;
        public string m_rgchConnect;
    }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    public struct DownloadItemResult_t
    {
        public AppId_t m_unAppID;
        public PublishedFileId_t m_nPublishedFileId;
        public EResult m_eResult;
    }

    public struct ItemInstalled_t
    {
        public AppId_t m_unAppID;
        public PublishedFileId_t m_nPublishedFileId;
    }

    public struct RemoteStorageSubscribePublishedFileResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
    }

    public struct CreateItemResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
    }

    public struct SubmitItemUpdateResult_t
    {
        public EResult m_eResult;
        public bool m_bUserNeedsToAcceptWorkshopLegalAgreement;
        public PublishedFileId_t m_nPublishedFileId;
    }

    /// <summary>
    /// Steamworks.NET's struct also carries m_rgchNextCursor for paging, and this stub leaves it
    /// out.
    /// </summary>
    public struct SteamUGCQueryCompleted_t
    {
        public UGCQueryHandle_t m_handle;
        public EResult m_eResult;
        public uint m_unNumResultsReturned;
        public uint m_unTotalMatchingResults;
        public bool m_bCachedData;
    }

    /// <summary>One item of a query's answer.</summary>
    public struct SteamUGCDetails_t
    {
        /// <summary>
        /// Only some of the Steamworks.NET fields are here; votes, score, preview URL, file handles
        /// and the banned and accepted flags are absent.
        /// </summary>
        public PublishedFileId_t m_nPublishedFileId;
        public EResult m_eResult;
        public EWorkshopFileType m_eFileType;
        public AppId_t m_nConsumerAppID;
        public string m_rgchTitle;
        public string m_rgchDescription;
        public ulong m_ulSteamIDOwner;
        public uint m_rtimeCreated;
        public uint m_rtimeUpdated;
        public ERemoteStoragePublishedFileVisibility m_eVisibility;
        public string m_rgchTags;
        public int m_nFileSize;
        public uint m_unNumChildren;
    }

    public struct AddUGCDependencyResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
        public PublishedFileId_t m_nChildPublishedFileId;
    }

    public struct RemoveUGCDependencyResult_t
    {
        public EResult m_eResult;
        public PublishedFileId_t m_nPublishedFileId;
        public PublishedFileId_t m_nChildPublishedFileId;
    }
}
