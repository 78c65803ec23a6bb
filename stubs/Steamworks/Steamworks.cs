// Stand-in for the Steamworks.NET library (no Steam client or servers here): only the members the
// editor calls, in that library's shape. A local folder plays the Workshop; it is named by the
// environment variable WARHOUNDS_WORKSHOP_DIR. Without it (or when the folder does not exist)
// SteamAPI.Init fails, as it does when Steam is not running. The app id is read from SteamAppId.
// Layout: <folder>/<appId>/<itemId>/ holds content/ (the mod folder), preview.* and item.json
// (title, description, tags, visibility, changeNote). Calls finish over RunCallbacks ticks.
using Newtonsoft.Json.Linq;

namespace Steamworks;

/// <summary>
/// Setting a second call on the same CallResult here leaves the first one pending, and its result
/// still goes to this handler. Steamworks.NET's CallResult drops the earlier call when Set is given
/// a new one.
/// </summary>
public enum EResult
{
    k_EResultOK = 1, k_EResultInvalidParam = 8, k_EResultFileNotFound = 9, k_EResultAccessDenied = 15,
    k_EResultTimeout = 16, k_EResultServiceUnavailable = 20, k_EResultNotLoggedOn = 21,
    k_EResultInsufficientPrivilege = 24, k_EResultLimitedUserAccount = 112,
}
public enum EItemUpdateStatus { k_EItemUpdateStatusInvalid, k_EItemUpdateStatusPreparingConfig, k_EItemUpdateStatusPreparingContent, k_EItemUpdateStatusUploadingContent, k_EItemUpdateStatusUploadingPreviewFile, k_EItemUpdateStatusCommittingChanges }
public enum ERemoteStoragePublishedFileVisibility { k_ERemoteStoragePublishedFileVisibilityPublic, k_ERemoteStoragePublishedFileVisibilityFriendsOnly, k_ERemoteStoragePublishedFileVisibilityPrivate }
public enum EWorkshopFileType { k_EWorkshopFileTypeCommunity }

public struct AppId_t { public uint m_AppId; public AppId_t(uint value) => m_AppId = value; }
public struct PublishedFileId_t { public ulong m_PublishedFileId; public PublishedFileId_t(ulong value) => m_PublishedFileId = value; }
public struct UGCUpdateHandle_t { public ulong m_UGCUpdateHandle; }
public struct SteamAPICall_t { public ulong m_SteamAPICall; }
public struct CreateItemResult_t { public EResult m_eResult; public PublishedFileId_t m_nPublishedFileId; public bool m_bUserNeedsToAcceptWorkshopLegalAgreement; }
public struct SubmitItemUpdateResult_t { public EResult m_eResult; public PublishedFileId_t m_nPublishedFileId; public bool m_bUserNeedsToAcceptWorkshopLegalAgreement; }

public sealed class CallResult<T>
{
    public delegate void APIDispatchDelegate(T result, bool ioFailure);
    readonly APIDispatchDelegate handler;
    CallResult(APIDispatchDelegate handler) => this.handler = handler;
    public static CallResult<T> Create(APIDispatchDelegate handler) => new(handler);

    /// <summary>The handler gets the call's result on the RunCallbacks tick that finishes it.</summary>
    public void Set(SteamAPICall_t call)
    {
        if (SteamAPI.Calls.FirstOrDefault(c => c.Id == call.m_SteamAPICall) is { } pending)
            pending.Handler = (result, failure) => handler(result is T value ? value : default, failure);
    }
}

public static class SteamAPI
{
    internal sealed class Call
    {
        public ulong Id;
        public IEnumerator<object> Work;
        public object Result;
        public bool IoFailure;
        public Action<object, bool> Handler;
    }

    internal static readonly List<Call> Calls = new();
    static ulong lastCall;
    internal static string Workshop;

    public static bool Init()
    {
        var folder = Environment.GetEnvironmentVariable("WARHOUNDS_WORKSHOP_DIR");
        if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)
            || !uint.TryParse(Environment.GetEnvironmentVariable("SteamAppId"), out _)) return false;
        Workshop = Path.GetFullPath(folder);
        return true;
    }

    public static void Shutdown() { Workshop = null; Calls.Clear(); SteamUGC.Updates.Clear(); }

    /// <summary>Advances each pending call one step and hands finished ones to their CallResult.</summary>
    public static void RunCallbacks()
    {
        foreach (var call in Calls.ToArray())
        {
            // A handler's message box keeps the caller's timer ticking, so a nested run may have
            // delivered this call already.
            if (!Calls.Contains(call)) continue;
            if (call.Result == null && !call.IoFailure)
                try { if (call.Work.MoveNext()) call.Result = call.Work.Current; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { call.IoFailure = true; }
            if (call.Result == null && !call.IoFailure || call.Handler == null) continue;
            Calls.Remove(call);
            call.Handler(call.Result, call.IoFailure);
        }
    }

    /// <summary>Work yields null for each tick it takes and its result last.</summary>
    internal static SteamAPICall_t Start(IEnumerable<object> work)
    {
        if (Workshop == null) throw new InvalidOperationException("Steamworks is not initialized.");
        Calls.Add(new Call { Id = ++lastCall, Work = work.GetEnumerator() });
        return new SteamAPICall_t { m_SteamAPICall = lastCall };
    }
}

public static class SteamUGC
{
    internal sealed class Update
    {
        public string Item, Title, Description, Content, Preview;
        public ERemoteStoragePublishedFileVisibility? Visibility;
        public IList<string> Tags;
        public EItemUpdateStatus Status;
        public ulong Done, Total;
    }

    internal static readonly Dictionary<ulong, Update> Updates = new();

    static string AppFolder(AppId_t app) => Path.Combine(SteamAPI.Workshop, app.m_AppId.ToString());

    /// <summary>
    /// The file type is ignored in this stub. Steamworks.NET passes it to Steam, which creates an
    /// item of that kind.
    /// </summary>
    public static SteamAPICall_t CreateItem(AppId_t app, EWorkshopFileType type) => SteamAPI.Start(Create(app));

    static IEnumerable<object> Create(AppId_t app)
    {
        yield return null;
        var folder = Directory.CreateDirectory(AppFolder(app));
        var id = folder.GetDirectories().Select(d => ulong.TryParse(d.Name, out var n) ? n : 0).DefaultIfEmpty().Max() + 1;
        folder.CreateSubdirectory(id.ToString());
        yield return new CreateItemResult_t { m_eResult = EResult.k_EResultOK, m_nPublishedFileId = new(id) };
    }

    public static UGCUpdateHandle_t StartItemUpdate(AppId_t app, PublishedFileId_t item)
    {
        var handle = (ulong)Updates.Count + 1;
        Updates[handle] = new Update { Item = Path.Combine(AppFolder(app), item.m_PublishedFileId.ToString()) };
        return new UGCUpdateHandle_t { m_UGCUpdateHandle = handle };
    }

    static bool Set(UGCUpdateHandle_t h, Action<Update> set)
    {
        if (!Updates.TryGetValue(h.m_UGCUpdateHandle, out var update)) return false;
        set(update);
        return true;
    }

    public static bool SetItemTitle(UGCUpdateHandle_t h, string v) => Set(h, u => u.Title = v);
    public static bool SetItemDescription(UGCUpdateHandle_t h, string v) => Set(h, u => u.Description = v);
    public static bool SetItemVisibility(UGCUpdateHandle_t h, ERemoteStoragePublishedFileVisibility v) => Set(h, u => u.Visibility = v);
    /// <summary>
    /// allowAdminTags is ignored in this stub. Steamworks.NET passes it on to Steam.
    /// </summary>
    public static bool SetItemTags(UGCUpdateHandle_t h, IList<string> tags, bool allowAdminTags = false) => Set(h, u => u.Tags = tags);
    public static bool SetItemContent(UGCUpdateHandle_t h, string v) => Directory.Exists(v) && Set(h, u => u.Content = v);
    public static bool SetItemPreview(UGCUpdateHandle_t h, string v) => File.Exists(v) && Set(h, u => u.Preview = v);

    public static SteamAPICall_t SubmitItemUpdate(UGCUpdateHandle_t h, string note) =>
        SteamAPI.Start(Updates.TryGetValue(h.m_UGCUpdateHandle, out var u) ? Submit(u, note) : new object[] { new SubmitItemUpdateResult_t { m_eResult = EResult.k_EResultInvalidParam } });

    static IEnumerable<object> Submit(Update u, string note)
    {
        var result = new SubmitItemUpdateResult_t { m_nPublishedFileId = new(ulong.Parse(Path.GetFileName(u.Item))) };
        u.Status = EItemUpdateStatus.k_EItemUpdateStatusPreparingConfig;
        yield return null;
        if (!Directory.Exists(u.Item))
        {
            u.Status = EItemUpdateStatus.k_EItemUpdateStatusInvalid;
            result.m_eResult = EResult.k_EResultFileNotFound;
            yield return result;
            yield break;
        }
        u.Status = EItemUpdateStatus.k_EItemUpdateStatusPreparingContent;
        var files = u.Content == null ? Array.Empty<FileInfo>() : new DirectoryInfo(u.Content).GetFiles("*", SearchOption.AllDirectories);
        u.Total = (ulong)files.Sum(f => f.Length);
        yield return null;
        if (u.Content != null)
        {
            u.Status = EItemUpdateStatus.k_EItemUpdateStatusUploadingContent;
            var target = Path.Combine(u.Item, "content");
            if (Directory.Exists(target)) Directory.Delete(target, true);
            foreach (var file in files)
            {
                var copy = Path.Combine(target, file.FullName.Substring(u.Content.Length).TrimStart(Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                file.CopyTo(copy);
                u.Done += (ulong)file.Length;
                yield return null;
            }
        }
        if (u.Preview != null)
        {
            u.Status = EItemUpdateStatus.k_EItemUpdateStatusUploadingPreviewFile;
            foreach (var old in Directory.GetFiles(u.Item, "preview.*")) File.Delete(old);
            File.Copy(u.Preview, Path.Combine(u.Item, "preview" + Path.GetExtension(u.Preview)));
            yield return null;
        }
        u.Status = EItemUpdateStatus.k_EItemUpdateStatusCommittingChanges;
        var infoPath = Path.Combine(u.Item, "item.json");
        var info = File.Exists(infoPath) ? JObject.Parse(File.ReadAllText(infoPath)) : new JObject();
        // Fields this update did not set keep their earlier values, as on the Workshop.
        if (u.Title != null) info["title"] = u.Title;
        if (u.Description != null) info["description"] = u.Description;
        if (u.Tags != null) info["tags"] = new JArray(u.Tags);
        if (u.Visibility != null) info["visibility"] = u.Visibility.ToString();
        info["changeNote"] = note ?? "";
        File.WriteAllText(infoPath, info.ToString());
        yield return null;
        u.Status = EItemUpdateStatus.k_EItemUpdateStatusInvalid;
        result.m_eResult = EResult.k_EResultOK;
        yield return result;
    }

    public static EItemUpdateStatus GetItemUpdateProgress(UGCUpdateHandle_t h, out ulong done, out ulong total)
    {
        Updates.TryGetValue(h.m_UGCUpdateHandle, out var u);
        done = u?.Done ?? 0;
        total = u?.Total ?? 0;
        return u?.Status ?? EItemUpdateStatus.k_EItemUpdateStatusInvalid;
    }
}
