/*
 * Validates the bootstrap launch options, resolves the runtime data root and passes its gateway.db
 * to GatewayRuntimeDatabaseContinuity.BootstrapLegacyAsync, then reports the outcome as a result
 * record. RunAsync wraps ExecuteAsync, writes the result to the given writer as one camel-cased
 * JSON line and turns it into a process exit code. ExecuteAsync reports invalid arguments, a
 * missing directory and a failed inspection as failure codes rather than exceptions.
 */
using System.Text.Json;

namespace Nexus.Gateway.ServiceHost;

internal static class GatewayRuntimeDatabaseBootstrap
{
    /// <summary>
    /// Camel-case naming makes the properties appear as success, code, databaseInstanceId and
    /// databaseSchemaVersion in the output line.
    /// </summary>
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
        // Any failure code maps to the same exit code 10, so callers must read the JSON line to
        // tell failures apart.
        return result.Success
            ? 0
            : 10;
    }

    public static async Task<GatewayRuntimeDatabaseBootstrapResult> ExecuteAsync(
        GatewayRuntimeLaunchOptions options,
        CancellationToken cancellationToken = default)
    {
        if (options.Mode != GatewayRuntimeLaunchMode.BootstrapDatabase ||
            string.IsNullOrWhiteSpace(options.RuntimeDataRoot))
        {
            return GatewayRuntimeDatabaseBootstrapResult.Failure(
                "database_bootstrap_arguments_invalid");
        }

        // A relative root is resolved against the current directory; the directory is only checked
        // here and never created.
        var dataRoot = Path.GetFullPath(options.RuntimeDataRoot);
        if (!Directory.Exists(dataRoot))
        {
            return GatewayRuntimeDatabaseBootstrapResult.Failure(
                "runtime_data_root_missing");
        }

        var inspected = await GatewayRuntimeDatabaseContinuity.BootstrapLegacyAsync(
            Path.Combine(dataRoot, "gateway.db"),
            cancellationToken);
        // A missing identity counts as failure even when IsValid is true, and the inspection's own
        // code is passed through.
        if (!inspected.IsValid || inspected.Identity is null)
        {
            return GatewayRuntimeDatabaseBootstrapResult.Failure(
                inspected.Code);
        }

        return new GatewayRuntimeDatabaseBootstrapResult
        {
            Success = true,
            Code = "ok",
            DatabaseInstanceId = inspected.Identity.Value.DatabaseInstanceId,
            DatabaseSchemaVersion = inspected.Identity.Value.SchemaVersion
        };
    }
}

/// <summary>
/// The instance id and schema version stay null on every failure result.
/// </summary>
internal sealed record GatewayRuntimeDatabaseBootstrapResult
{
    public required bool Success { get; init; }

    public required string Code { get; init; }

    public Guid? DatabaseInstanceId { get; init; }

    public int? DatabaseSchemaVersion { get; init; }

    public static GatewayRuntimeDatabaseBootstrapResult Failure(string code)
        => new()
        {
            Success = false,
            Code = code
        };
}
