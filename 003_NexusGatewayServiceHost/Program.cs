/*
 * Entry point of the gateway service host. It parses launch options, runs the database bootstrap
 * or update validation mode and exits, or otherwise resolves the cloud profile and data roots,
 * loads any stored pairing token, registers services and serves controllers, the local hub and
 * health checks. A malformed command line exits with 2 and a normal shutdown with 0. Pairing is
 * decided once at startup: a token compatible with the profile supplies the access token and club
 * id, otherwise the gateway starts unpaired.
 */
using Nexus.Gateway.Core;
using Nexus.Gateway.ServiceHost;
using Nexus.Gateway.ServiceHost.Health;
using Nexus.Gateway.ServiceHost.Logging;

GatewayRuntimeLaunchOptions launchOptions;
try
{
    launchOptions = GatewayRuntimeLaunchOptions.Parse(args);
}
catch (ArgumentException exception)
{
    Console.Error.WriteLine(exception.Message);
    // Exit code 2 marks a bad command line, apart from whatever codes the bootstrap and preflight
    // modes return.
    return 2;
}

if (launchOptions.Mode == GatewayRuntimeLaunchMode.BootstrapDatabase)
{
    // Both one-shot modes return their own exit code before any web host is built.
    return await GatewayRuntimeDatabaseBootstrap.RunAsync(launchOptions, Console.Out);
}

if (launchOptions.Mode == GatewayRuntimeLaunchMode.ValidateUpdate)
{
    return await GatewayUpdatePreflight.RunAsync(launchOptions, Console.Out);
}

var builder = WebApplication.CreateBuilder(launchOptions.ApplicationArgs);

// The production data root and key ring default to folders beside the content root; a managed
// child names its production data root and profile on the command line.
var productionDataRoot = launchOptions.ProductionDataRoot
    ?? builder.Configuration["Gateway:DataRoot"]
    ?? Path.Combine(builder.Environment.ContentRootPath, "data");
// The key ring root comes only from configuration or the content root, never from launch options.
var keyRingRoot = builder.Configuration["Gateway:KeyRingRoot"]
    ?? Path.Combine(builder.Environment.ContentRootPath, "keys");
// A profile named on the command line wins; otherwise the saved selection is read from the
// production data root, made absolute first.
var profile = launchOptions.CloudProfileId is { } cloudProfileId
    ? GatewayCloudProfiles.Resolve(cloudProfileId)
    : GatewayCloudProfileSelectionStore.Load(
        GatewayDataPaths.GetCloudProfileSelectionPath(Path.GetFullPath(productionDataRoot)));
var profileRuntime = GatewayCloudProfileRuntime.Create(profile, productionDataRoot, keyRingRoot);
// The profile's data root is created before the token store, the log file and the stores below
// write under it.
Directory.CreateDirectory(profileRuntime.DataRoot);
var storagePaths = new GatewayStoragePaths(profileRuntime.DataRoot);
var tokenStore = new TokenStore(storagePaths);

var storedToken = await tokenStore.LoadAsync(CancellationToken.None);
// The reason starts as the no-token case; when a token exists IsCompatible assigns it through its
// out parameter, so the startup log states why the gateway is or is not paired.
var pairingReason = "No stored pairing.";
var paired = storedToken is not null
    && GatewayStoredTokenPolicy.IsCompatible(storedToken, profile, out pairingReason);

builder.Logging.AddProvider(new FileLoggerProvider(Path.Combine(profileRuntime.DataRoot, "logs", "gateway.log")));
builder.Services.AddSingleton(launchOptions);
builder.Services.AddSingleton(profileRuntime);
builder.Services.AddSingleton(storagePaths);
builder.Services.AddSingleton(tokenStore);
builder.Services.AddSingleton<GatewayOperationFence>();
builder.Services.AddSingleton<GatewayUpdateStore>().AddSingleton<ShellSharedPayloadManager>();
builder.Services.AddSingleton<GatewayConfigStore>();
builder.Services.AddSingleton<GatewayAvatarStore>().AddSingleton<GatewayPlayerClubPreferencesCacheStore>();
builder.Services.AddSingleton<WorkstationMappingStore>();
builder.Services.AddSingleton<ShellConnectionStore>();
builder.Services.AddSingleton<ShellTariffPriceWarningDispatcher>();
builder.Services.AddHttpClient<ApiClient>();
// The player-action interface resolves through the typed ApiClient registration, so it gets the
// same HttpClient setup.
builder.Services.AddTransient<ICloudEdgePlayerActionCloudClient>(services => services.GetRequiredService<ApiClient>());
builder.Services.AddSingleton<GatewayAssetCache>();
builder.Services.AddSingleton<IShellAuthPersistence>(services => services.GetRequiredService<GatewayConfigStore>());
builder.Services.AddSingleton<ShellAuthStore>();
builder.Services.AddSingleton<SessionAuthorityService>();
builder.Services.AddSingleton<SessionAuthorityRecoveryThrottle>();
builder.Services.AddSingleton(new SessionAuthorityReconcileState(TimeProvider.System));
builder.Services.AddSessionPresentationTransport();
builder.Services.AddSingleton<IGatewayDeferredCloudWorkExecutor, GatewayDeferredCloudWorkExecutor>();
// The queue is one singleton exposed as itself, as its interface and as a hosted service, so the
// background loop and its callers share one instance; GatewayClient below is registered the same
// way.
builder.Services.AddSingleton<GatewayDeferredCloudWorkQueue>();
builder.Services.AddSingleton<IGatewayDeferredCloudWorkQueue>(services => services.GetRequiredService<GatewayDeferredCloudWorkQueue>());
builder.Services.AddHostedService(services => services.GetRequiredService<GatewayDeferredCloudWorkQueue>());
builder.Services.AddSingleton<GatewayConnectivityStateStore>();
builder.Services.AddSingleton<GatewayClient>();
builder.Services.AddHostedService(services => services.GetRequiredService<GatewayClient>());
builder.Services.AddSingleton<GatewayCloudProfileSwitchService>();
builder.Services.AddSingleton<IGatewayRuntimeHostClient, GatewayRuntimeHostClient>();
builder.Services.AddSingleton(new GatewayRuntimeUpdatePaths(profileRuntime.RuntimeUpdateRoot)).AddSingleton<GatewayRuntimeUpdateStore>();
builder.Services.AddSingleton<IGatewayRuntimeUpdateCloudClient, GatewayRuntimeUpdateCloudClient>();
builder.Services.Configure<GatewayOptions>(builder.Configuration.GetSection("Gateway"));
// PostConfigure runs after the Gateway section is bound, so the profile origin replaces any
// configured BaseUri and a compatible token replaces configured token and club id; an unpaired
// gateway keeps whatever configuration supplied.
builder.Services.PostConfigure<GatewayOptions>(options =>
{
    options.BaseUri = profile.CloudOrigin;
    if (paired)
    {
        // paired is true only when storedToken is not null, so the null-forgiving operator holds
        // here.
        options.AccessToken = storedToken!.Token;
        options.ClubId = storedToken.ClubId;
    }
});

builder.Services.AddControllers();
builder.Services.AddSignalR();
builder.Services.AddGatewayDeviceToken(profile, builder.Configuration["Gateway:ApiBaseUri"], LocalNexusHub.Path);

builder.Services.AddHealthChecks()
    .AddCheck<GatewayRuntimeProcessHealthCheck>("runtime_process")
    .AddCheck<GatewayFileLoggingHealthCheck>("file_logging")
    .AddCheck<GatewayDbUpdateHealthCheck>("gateway_db")
    .AddCheck<GatewayCloudProgressHealthCheck>("cloud_progress");

var app = builder.Build();
app.Logger.LogInformation(
    "Gateway starting. Profile={Profile} DataRoot={DataRoot} Paired={Paired} Reason={Reason}",
    profile.ProfileId, profileRuntime.DataRoot, paired, pairingReason);
app.UseAuthentication();
app.UseAuthorization();
app.MapHealthChecks("/health");
app.MapControllers();
app.MapHub<LocalNexusHub>(LocalNexusHub.Path);
// The config store is initialized after the build but before RunAsync, so hosted services start
// only once it is ready.
await app.Services.GetRequiredService<GatewayConfigStore>().InitializeAsync(CancellationToken.None);
await app.RunAsync();
return 0;
