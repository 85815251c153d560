namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// shell-install.json under the data root: how the Shell is installed and, for a shared client
/// disk, where its payload root is.
/// </summary>
public sealed class ShellInstallManifest
{
    public string? InstallMode { get; set; }
    public string? PayloadRoot { get; set; }
}
