// TEMPORARY scaffold (issue 8): signatures only; replaced by Core/Steam.cs and stubs/Steamworks.
namespace WarhoundsModEditor.Core
{
    public static class Steam
    {
        public static bool EnsureInit(uint appId, out string message) { message = ""; return false; }
        public static void Shutdown() { }
    }
}
namespace Steamworks
{
    public enum EResult { k_EResultOK = 1, k_EResultTimeout, k_EResultServiceUnavailable, k_EResultNotLoggedOn, k_EResultLimitedUserAccount, k_EResultInvalidParam, k_EResultInsufficientPrivilege, k_EResultAccessDenied }
    public enum EItemUpdateStatus { k_EItemUpdateStatusInvalid, k_EItemUpdateStatusPreparingConfig, k_EItemUpdateStatusPreparingContent, k_EItemUpdateStatusUploadingContent, k_EItemUpdateStatusUploadingPreviewFile, k_EItemUpdateStatusCommittingChanges }
    public enum ERemoteStoragePublishedFileVisibility { k_ERemoteStoragePublishedFileVisibilityPublic, k_ERemoteStoragePublishedFileVisibilityFriendsOnly, k_ERemoteStoragePublishedFileVisibilityPrivate }
    public enum EWorkshopFileType { k_EWorkshopFileTypeCommunity }
    public struct AppId_t { public AppId_t(uint value) { } }
    public struct PublishedFileId_t { public ulong m_PublishedFileId; public PublishedFileId_t(ulong value) { m_PublishedFileId = value; } }
    public struct UGCUpdateHandle_t { }
    public struct SteamAPICall_t { }
    public struct CreateItemResult_t { public EResult m_eResult; public PublishedFileId_t m_nPublishedFileId; public bool m_bUserNeedsToAcceptWorkshopLegalAgreement; }
    public struct SubmitItemUpdateResult_t { public EResult m_eResult; public PublishedFileId_t m_nPublishedFileId; public bool m_bUserNeedsToAcceptWorkshopLegalAgreement; }
    public sealed class CallResult<T>
    {
        public delegate void APIDispatchDelegate(T result, bool ioFailure);
        public static CallResult<T> Create(APIDispatchDelegate handler) => new();
        public void Set(SteamAPICall_t call) { }
    }
    public static class SteamAPI { public static bool Init() => false; public static void Shutdown() { } public static void RunCallbacks() { } }
    public static class SteamUGC
    {
        public static SteamAPICall_t CreateItem(AppId_t app, EWorkshopFileType type) => default;
        public static UGCUpdateHandle_t StartItemUpdate(AppId_t app, PublishedFileId_t item) => default;
        public static bool SetItemTitle(UGCUpdateHandle_t h, string v) => false;
        public static bool SetItemDescription(UGCUpdateHandle_t h, string v) => false;
        public static bool SetItemVisibility(UGCUpdateHandle_t h, ERemoteStoragePublishedFileVisibility v) => false;
        public static bool SetItemTags(UGCUpdateHandle_t h, IList<string> tags, bool allowAdminTags = false) => false;
        public static bool SetItemContent(UGCUpdateHandle_t h, string v) => false;
        public static bool SetItemPreview(UGCUpdateHandle_t h, string v) => false;
        public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t h, string note) => default;
        public static EItemUpdateStatus GetItemUpdateProgress(UGCUpdateHandle_t h, out ulong done, out ulong total) { done = total = 0; return default; }
    }
}
