/*
 * Decides whether a component name and its release-relative manifest path form a canonical pair
 * for the host or control component. Both public checks use one private test. That test trims the
 * component and matches it case-insensitively, turns backslashes into slashes and rejects rooted
 * paths. It then requires the first segment to equal the component and every later segment to be a
 * plain name.
 */
using System;
using System.IO;
using System.Linq;

namespace Nexus.Shared.Updates;

public static class InstallIntegrityComponentPolicy
{
    private const string RuntimeHostComponent = "host";
    private const string ClientControlComponent = "control";

    /// <summary>True only for the host component whose manifest path lies inside its own directory.</summary>
    public static bool IsIndependentlyVersionedHost(string component, string manifestPath)
        => IsCanonicalComponentPath(component, manifestPath, RuntimeHostComponent);

    /// <summary>True for the host or control component whose manifest path lies inside its own directory.</summary>
    public static bool IsIndependentPackageComponent(string component, string manifestPath)
        => IsCanonicalComponentPath(component, manifestPath, RuntimeHostComponent)
        || IsCanonicalComponentPath(component, manifestPath, ClientControlComponent);

    private static bool IsCanonicalComponentPath(string component, string manifestPath, string expectedComponent)
    {
        if (!string.Equals(component?.Trim(), expectedComponent, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(manifestPath)) return false;

        var relative = manifestPath.Replace('\\', '/');
        if (relative.StartsWith('/') || Path.IsPathRooted(relative)) return false;

        // The split keeps at most two parts, so the remainder stays whole: "host/bin/app.json"
        // gives "host" and "bin/app.json", while "host" alone yields one part and fails the count
        // check.
        var parts = relative.Split('/', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !string.Equals(parts[0], expectedComponent, StringComparison.OrdinalIgnoreCase) ||
            string.IsNullOrWhiteSpace(parts[1])) return false;

        return !parts[1].Split('/').Any(segment =>
            string.IsNullOrWhiteSpace(segment) || segment is "." or ".." || segment.Contains(':'));
    }
}
