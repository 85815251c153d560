using System.Text.Json;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// The candidate's database preflight of --validate-update: a read-only inspection of
/// &lt;runtime-data-root&gt;/gateway.db against the expected identity and schema range, reported as
/// one camelCase JSON line; exit code 0 on success, 10 on any failure code.
/// </summary>
internal static class GatewayUpdatePreflight
{
    private static readonly JsonSerializerOptions WireJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase
    };

    public static async Task<int> RunAsync(
        GatewayRuntimeLaunchOptions options,
        TextWriter output,
        CancellationToken cancellationToken = default)
    {
        var result = await ExecuteAsync(options, cancellationToken);
        await output.WriteLineAsync(JsonSerializer.Serialize(result, WireJsonOptions));
        return result.Success ? 0 : 10;
    }

    public static async Task<GatewayUpdatePreflightResult> ExecuteAsync(
        GatewayRuntimeLaunchOptions options,
        CancellationToken cancellationToken = default)
    {
        // Parsing already required every value for this mode; the inspection rejects an empty id
        // and an invalid range itself.
        var inspected = await GatewayRuntimeDatabaseContinuity.InspectReadOnlyAsync(
            Path.Combine(options.RuntimeDataRoot!, "gateway.db"),
            options.ExpectedDatabaseInstanceId ?? Guid.Empty,
            options.ExpectedDatabaseSchemaMin ?? 0,
            options.ExpectedDatabaseSchemaMax ?? 0,
            cancellationToken);
        if (!inspected.IsValid || inspected.Identity is null)
        {
            return GatewayUpdatePreflightResult.Failure(inspected.Code);
        }

        return new GatewayUpdatePreflightResult
        {
            Success = true,
            Code = inspected.Code,
            ReleaseId = options.ReleaseId,
            DatabaseInstanceId = inspected.Identity.Value.DatabaseInstanceId,
            DatabaseSchemaVersion = inspected.Identity.Value.SchemaVersion
        };
    }
}
