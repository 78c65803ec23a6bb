using Steamworks;

namespace WarhoundsModEditor.Core;

/// <summary>
/// Steam API процесса: запускается один раз и только для одной игры.
/// </summary>
public static class Steam
{
    static uint? startedFor;

    /// <summary>
    /// True when Steam is started for <paramref name="appId"/> (now or earlier); otherwise false
    /// with a message for the user.
    /// </summary>
    public static bool EnsureInit(uint appId, out string message)
    {
        message = "";
        if (startedFor == appId) return true;
        // Steam cannot switch games inside one process.
        if (startedFor != null)
        {
            message = Loc.T("Steam уже запущен для другой игры. Перезапустите редактор, чтобы публиковать для этой.");
            return false;
        }
        // Steam reads the game's app id from this variable.
        Environment.SetEnvironmentVariable("SteamAppId", appId.ToString());
        if (!SteamAPI.Init())
        {
            message = Loc.F($"Не удалось подключиться к Steam (AppID {appId}). Запустите Steam, войдите в аккаунт, у которого есть игра, и повторите.");
            return false;
        }
        startedFor = appId;
        return true;
    }

    public static void Shutdown()
    {
        if (startedFor == null) return;
        SteamAPI.Shutdown();
        startedFor = null;
    }
}
