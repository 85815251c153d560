using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;

namespace Nexus.Gateway.Tests.Host;

/// <summary>
/// Starts the service host's own Program in memory on a data folder of its own.
/// </summary>
public sealed class GatewayHost : WebApplicationFactory<Program>
{
    private readonly Dictionary<string, string?> _settings;

    public GatewayHost(string? dataRoot = null, Dictionary<string, string?>? settings = null)
    {
        DataRoot = dataRoot ?? Directory.CreateTempSubdirectory("nexus-gw-").FullName;
        _settings = settings ?? new();
        _settings.TryAdd("Gateway:DataRoot", Path.Combine(DataRoot, "data"));
        _settings.TryAdd("Gateway:KeyRingRoot", Path.Combine(DataRoot, "keys"));
        // The cloud is never the profile's real origin in a test: a closed loopback port unless a
        // test starts the stand-in.
        _settings.TryAdd("Gateway:ApiBaseUri", "http://127.0.0.1:9");
    }

    public string DataRoot { get; }

    public string ProductionDataRoot => Path.Combine(DataRoot, "data");

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (key, value) in _settings)
        {
            builder.UseSetting(key, value);
        }
    }

    public T Get<T>() where T : notnull
        => (T)Services.GetService(typeof(T))!;
}
