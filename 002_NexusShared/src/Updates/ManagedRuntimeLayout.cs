/*
 * Checks the WebView2 entry of a release manifest and throws if it is malformed. The relative path
 * must be one directory name that Windows accepts. After backslashes become slashes, the
 * executable path must equal that directory plus "/msedgewebview2.exe", compared
 * case-insensitively.
 */
using System;
using System.Linq;

namespace Nexus.Shared.Updates;

/// <summary>Release-manifest vocabulary for certified Windows runtime payloads.</summary>
public static class ManagedRuntimeLayout
{
    public const string WebView2ExecutableName = "msedgewebview2.exe";

    /// <summary>Requires one fixed WebView2 subdirectory whose executable path matches it.</summary>
    public static string RequireWebView2Directory(string relativePath, string executable)
    {
        if (!IsDirectoryName(relativePath) || !string.Equals(
            executable?.Replace('\\', '/'),
            relativePath + "/" + WebView2ExecutableName,
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                "VELNEVAN WebView2 requires one release-relative directory and its matching msedgewebview2.exe path.");
        }
        return relativePath;
    }

    private static bool IsDirectoryName(string name)
    {
        if (string.IsNullOrEmpty(name) || name.Length > 255 || name is "." or ".." ||
            name.EndsWith('.') || name.EndsWith(' ') ||
            name.Any(c => char.IsControl(c) || "<>:\"/\\|?*".Contains(c))) return false;
        // Reserved device names are matched on the text before the first dot with trailing spaces
        // removed, so "nul.txt" and "COM1 .x" are rejected. The COM/LPT rule applies only to
        // four-character stems ending in 1–9 or a superscript digit, so "COM0" passes.
        var stem = name.Split('.')[0].TrimEnd(' ').ToUpperInvariant();
        return stem is not ("CON" or "PRN" or "AUX" or "NUL" or "CONIN$" or "CONOUT$") &&
               (stem.Length != 4 || !stem.StartsWith("COM", StringComparison.Ordinal) &&
                !stem.StartsWith("LPT", StringComparison.Ordinal) || !"123456789¹²³".Contains(stem[3]));
    }
}
