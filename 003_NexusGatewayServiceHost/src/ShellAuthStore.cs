namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The Shells' stored authentication, kept through IShellAuthPersistence (the gateway store).
/// </summary>
public sealed class ShellAuthStore
{
    private readonly IShellAuthPersistence _persistence;

    public ShellAuthStore(IShellAuthPersistence persistence)
    {
        _persistence = persistence;
    }
}
