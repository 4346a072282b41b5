/*
 * Finds the game's install folder by checking Steam library folders first, then two GOG registry
 * keys, and accepts a folder only when the game executable exists under it. SteamRoot reads the
 * per-user Steam path before the machine-wide one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace SelveRo;

public static class GameFinder
{
    public const string ExeRelative = @"bin\x64\Cyberpunk2077.exe";

    public static bool IsGameFolder(string dir) =>
        !string.IsNullOrWhiteSpace(dir) && File.Exists(Path.Combine(dir, ExeRelative));

    public static bool IsSteam(string dir) =>
        dir.Contains("steamapps", StringComparison.OrdinalIgnoreCase);

    /// <summary>First known install location, or null. Steam libraries first, then GOG.</summary>
    public static string? Find()
    {
        foreach (string lib in SteamLibraries())
        {
            string candidate = Path.Combine(lib, "steamapps", "common", "Cyberpunk 2077");
            if (IsGameFolder(candidate)) return candidate;
        }
        foreach (string key in new[]
        {
            @"SOFTWARE\WOW6432Node\GOG.com\Games\1423049311",   // GOG's own GameID for CP77
            @"SOFTWARE\GOG.com\Games\1423049311",
        })
        {
            using RegistryKey? k = Registry.LocalMachine.OpenSubKey(key);
            // The "path" value must be a string naming a valid game folder; otherwise the next key
            // is tried.
            if (k?.GetValue("path") is string p && IsGameFolder(p)) return p;
        }
        return null;
    }

    public static string? SteamRoot()
    {
        using (RegistryKey? k = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam"))
            if (k?.GetValue("SteamPath") is string p && Directory.Exists(p))
                return p.Replace('/', '\\');
        using (RegistryKey? k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam"))
            if (k?.GetValue("InstallPath") is string p && Directory.Exists(p))
                return p;
        return null;
    }

    static IEnumerable<string> SteamLibraries()
    {
        string? root = SteamRoot();
        if (root == null) yield break;
        // The Steam root is itself a library, so it is yielded before the entries from
        // libraryfolders.vdf.
        yield return root;
        string vdf = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        if (!File.Exists(vdf)) yield break;
        // The lazy pattern captures each quoted "path" value, and doubled backslashes are halved,
        // so D:\\Games becomes D:\Games.
        foreach (Match m in Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""(.+?)"""))
            yield return m.Groups[1].Value.Replace(@"\\", @"\");
    }

    public static string Version(string dir)
    {
        try
        {
            FileVersionInfo v = FileVersionInfo.GetVersionInfo(Path.Combine(dir, ExeRelative));
            // Falls back from product version to file version to empty; any exception also yields
            // an empty string.
            return v.ProductVersion ?? v.FileVersion ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// Only checks whether the archive\pc\ep1 directory exists.
    /// </summary>
    public static bool HasPhantomLiberty(string dir) =>
        Directory.Exists(Path.Combine(dir, "archive", "pc", "ep1"));
}
