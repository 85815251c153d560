/*
 * Checks the install layout rules: where the WebView2 runtime directory may sit, and which
 * components are versioned on their own with a manifest inside their own directory.
 */
using Nexus.Shared.Updates;

namespace Nexus.Gateway.Tests.Shared;

public class UpdateLayoutTests
{
    /// <summary>
    /// The executable must sit directly in a one-segment directory, with either separator and any
    /// case. COM1 and con.txt are refused as reserved Windows device names, but COM0 is not.
    /// Trailing dots, nesting and other directories fail.
    /// </summary>
    [Theory]
    [InlineData("webview2", "webview2\\MSEDGEWEBVIEW2.exe", true)]
    [InlineData("COM0", "COM0/msedgewebview2.exe", true)]
    [InlineData("COM1", "COM1/msedgewebview2.exe", false)]
    [InlineData("con.txt", "con.txt/msedgewebview2.exe", false)]
    [InlineData("a/b", "a/b/msedgewebview2.exe", false)]
    [InlineData("webview2.", "webview2./msedgewebview2.exe", false)]
    [InlineData("webview2", "other/msedgewebview2.exe", false)]
    [InlineData("webview2", "webview2/bin/msedgewebview2.exe", false)]
    public void WebView2_needs_one_safe_directory_holding_its_executable(string directory, string executable, bool valid)
    {
        if (valid) Assert.Equal(directory, ManagedRuntimeLayout.RequireWebView2Directory(directory, executable));
        else Assert.Throws<InvalidOperationException>(() => ManagedRuntimeLayout.RequireWebView2Directory(directory, executable));
    }

    /// <summary>
    /// Component names are trimmed and matched without case. Rooted paths, '..', a missing file
    /// name, a colon and a path outside the component's directory all fail, and shell is not
    /// independent even with its manifest inside its own directory.
    /// </summary>
    [Theory]
    [InlineData("host", "host/bin/manifest.json", true, true)]
    [InlineData(" Control ", "control\\manifest.json", false, true)]
    [InlineData("host", "control/manifest.json", false, false)]
    [InlineData("host", "/host/manifest.json", false, false)]
    [InlineData("host", "host/../manifest.json", false, false)]
    [InlineData("host", "host/", false, false)]
    [InlineData("host", "host/a:b", false, false)]
    [InlineData("shell", "shell/manifest.json", false, false)]
    public void Independent_components_keep_their_manifest_inside_their_own_directory(string component, string path, bool host, bool independent)
    {
        Assert.Equal(host, InstallIntegrityComponentPolicy.IsIndependentlyVersionedHost(component, path));
        Assert.Equal(independent, InstallIntegrityComponentPolicy.IsIndependentPackageComponent(component, path));
    }
}
