using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.Preview;

/// <summary>
/// Turns source-relative texture / mesh paths into existing files for the native preview: the mod folder first,
/// then the game's project root (the parent of the Assets folder that holds the game data).
/// </summary>
public sealed class AssetResolver
{
    const string StreamingAssetsPrefix = "Assets/StreamingAssets/";

    readonly ModProject? mod;
    readonly string? projectRoot;

    public string? ProjectRoot => projectRoot;

    public AssetResolver(GameData game, ModProject? mod)
    {
        this.mod = mod;
        // Trimming the separator keeps GetParent from returning the folder itself. A root of
        // "Game/Assets/Data/" gives the project root "Game". Otherwise the project root is null
        // and only mod files resolve.
        projectRoot = Directory.GetParent(game.Root.TrimEnd('\\', '/'))?.Name.Equals("Assets", StringComparison.OrdinalIgnoreCase) == true
            ? Directory.GetParent(game.Root.TrimEnd('\\', '/'))!.Parent?.FullName : null;
    }

    /// <summary>True for a relative path that does not start with the StreamingAssets prefix and has no
    /// "." or ".." segments.</summary>
    public static bool IsGameAssetPath(string path)
    {
        string normalised = path.Replace('\\', '/').Trim();
        // Paths under the StreamingAssets prefix are never looked up in the game installation.
        return !normalised.StartsWith(StreamingAssetsPrefix, StringComparison.OrdinalIgnoreCase)
               && !normalised.Split('/').Any(part => part == ".." || part == ".");   // never resolve outside the game folder
    }

    public string? Resolve(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // A rooted path skips the mod and game lookups and is returned only if the file exists.
        if (Path.IsPathRooted(path)) return File.Exists(path) ? path : null;
        // A mod file always wins over a game file with the same relative path.
        string? modFile = mod?.AssetFile(path);
        if (modFile != null && File.Exists(modFile)) return modFile;
        if (projectRoot != null && IsGameAssetPath(path))
        {
            string installed = Path.Combine(projectRoot, path.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(installed)) return installed;
        }
        return null;
    }
}
