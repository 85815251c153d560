/*
 * Splits the process's command line into launcher-control options and the remaining host
 * arguments, and records the mode, the captured identities and this process's ID and start time in
 * an immutable record. Parse walks the arguments once: boolean flags set local switches, and
 * valued options go through TryReadValue and then through ParseGuid, ParsePositiveInt or path
 * checks, all of which trim input via RequireValue. Only after the loop does it resolve the mode
 * and check which options that mode requires or forbids, so the order of flags on the command line
 * does not matter. Every rejected input throws an ArgumentException whose message is a snake_case
 * code.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Nexus.Gateway.Core;

namespace Nexus.Gateway.ServiceHost;

/// <summary>
/// Describes how this executable was launched. A natural process start always
/// parses as a visible host. Managed children additionally require a complete
/// captured update, database and process identity.
/// </summary>
public sealed record GatewayRuntimeLaunchOptions
{
    /// <summary>
    /// Launcher flags are matched case-insensitively in Parse, and any argument matching none of
    /// them is passed through unchanged in ApplicationArgs.
    /// </summary>
    private const string ManagedChildFlag = "--runtime-host-child";
    private const string ValidateUpdateFlag = "--validate-update";
    private const string BootstrapDatabaseFlag = "--bootstrap-runtime-database";
    private const string ReleaseIdFlag = "--release-id";
    private const string DataRootFlag = "--runtime-data-root";
    private const string ProductionDataRootFlag = "--production-data-root";
    private const string CloudProfileIdFlag = "--cloud-profile-id";
    private const string DatabaseInstanceIdFlag = "--expected-database-instance-id";
    private const string DatabaseSchemaMinFlag = "--expected-database-schema-min";
    private const string DatabaseSchemaMaxFlag = "--expected-database-schema-max";
    /// <summary>
    /// Only this exact text enables the capability, so a form such as "=false" matches no flag and
    /// ends up in ApplicationArgs instead.
    /// </summary>
    private const string RuntimeHostUpdateWorkerCapability =
        "--runtime-host-update-worker=true";

    /// <summary>
    /// Exact launch mode selected by the user or broker.
    /// </summary>
    public required GatewayRuntimeLaunchMode Mode { get; init; }

    /// <summary>
    /// Remaining production-host arguments, already stripped of launcher flags.
    /// </summary>
    public required string[] ApplicationArgs { get; init; }

    /// <summary>
    /// Candidate release captured for update validation.
    /// </summary>
    public Guid? ReleaseId { get; init; }

    /// <summary>
    /// Durable data root owned by the runtime broker.
    /// </summary>
    public string? RuntimeDataRoot { get; init; }

    /// <summary>
    /// Exact cloud operating-data root selected for this runtime evaluation.
    /// </summary>
    public string? ProductionDataRoot { get; init; }

    /// <summary>
    /// Cloud profile identity paired with <see cref="ProductionDataRoot"/>.
    /// </summary>
    public string? CloudProfileId { get; init; }

    /// <summary>
    /// Durable Gateway database identity expected by the broker.
    /// </summary>
    public Guid? ExpectedDatabaseInstanceId { get; init; }

    /// <summary>
    /// Lowest accepted database schema version for candidate validation.
    /// </summary>
    public int? ExpectedDatabaseSchemaMin { get; init; }

    /// <summary>
    /// Highest accepted database schema version for candidate validation.
    /// </summary>
    public int? ExpectedDatabaseSchemaMax { get; init; }

    /// <summary>
    /// Permits only this separate managed child to record its safe state
    /// during production update. User interfaces never enable this flag.
    /// </summary>
    public bool RuntimeHostUpdateWorkerEnabled { get; init; }

    /// <summary>
    /// Operating-system process ID that owns this invocation.
    /// </summary>
    public required int ProcessId { get; init; }

    /// <summary>
    /// Operating-system start time captured for this invocation. The broker
    /// uses this to prevent a recycled process ID from being trusted.
    /// </summary>
    public required DateTimeOffset ProcessStartedAtUtc { get; init; }

    /// <summary>
    /// True when this process was launched as a managed child.
    /// </summary>
    public bool IsManagedChild =>
        Mode == GatewayRuntimeLaunchMode.ManagedChild;

    /// <summary>
    /// Separates launch-control arguments from production arguments. Flags
    /// are compared case-insensitively; valued options accept either a
    /// following argument or an "=" suffix.
    /// </summary>
    public static GatewayRuntimeLaunchOptions Parse(string[] args)
    {
        // A null array throws here, but an empty array is accepted and parses as LegacyService
        // with no application arguments.
        ArgumentNullException.ThrowIfNull(args);

        // Sized to the input length because at most every argument is passed through.
        List<string> applicationArgs = new(args.Length);
        bool managedChild = false;
        bool validateUpdate = false;
        bool bootstrap = false;
        Guid? releaseId = null;
        string? runtimeDataRoot = null;
        string? productionDataRoot = null;
        string? cloudProfileId = null;
        Guid? databaseInstanceId = null;
        int? schemaMin = null;
        int? schemaMax = null;
        bool runtimeHostUpdateWorkerEnabled = false;

        // The loop index is passed by ref to TryReadValue, which advances it past a separate value
        // argument so that argument is not examined again as a flag.
        for (int index = 0; index < args.Length; index++)
        {
            string current = args[index];

            if (string.Equals(current, ManagedChildFlag,
                StringComparison.OrdinalIgnoreCase))
            {
                managedChild = true;
            }
            else if (string.Equals(current, ValidateUpdateFlag,
                StringComparison.OrdinalIgnoreCase))
            {
                validateUpdate = true;
            }
            else if (string.Equals(current, BootstrapDatabaseFlag,
                StringComparison.OrdinalIgnoreCase))
            {
                bootstrap = true;
            }
            else if (string.Equals(current, RuntimeHostUpdateWorkerCapability,
                StringComparison.OrdinalIgnoreCase))
            {
                runtimeHostUpdateWorkerEnabled = true;
            }
            else if (TryReadValue(args, ref index, current, ReleaseIdFlag,
                out string releaseIdText))
            {
                // If an option is repeated, the later value overwrites the earlier one, and each
                // value is validated as soon as it is read.
                releaseId = ParseGuid(releaseIdText, "release_id_invalid");
            }
            else if (TryReadValue(args, ref index, current, DataRootFlag,
                out string dataRoot))
            {
                // Environment variables are expanded before the absolute-path check, so a value
                // like "%ROOT%\data" passes only if the expansion yields a fully qualified path.
                string expanded = Environment.ExpandEnvironmentVariables(
                    RequireValue(dataRoot, "runtime_data_root_missing"));

                if (!Path.IsPathFullyQualified(expanded))
                {
                    throw new ArgumentException("runtime_data_root_not_absolute");
                }

                // GetFullPath normalizes segments such as "..", so "C:\a\..\b" is stored as
                // "C:\b".
                runtimeDataRoot = Path.GetFullPath(expanded);
            }
            else if (TryReadValue(args, ref index, current,
                ProductionDataRootFlag, out string productionRoot))
            {
                string expanded = Environment.ExpandEnvironmentVariables(
                    RequireValue(productionRoot,
                        "production_data_root_missing"));

                if (!Path.IsPathFullyQualified(expanded))
                {
                    throw new ArgumentException(
                        "production_data_root_not_absolute");
                }

                productionDataRoot = Path.GetFullPath(expanded);
            }
            else if (TryReadValue(args, ref index, current,
                CloudProfileIdFlag, out string profileId))
            {
                // The stored value is the ProfileId returned by GatewayCloudProfiles.Resolve, not
                // the raw argument text.
                cloudProfileId = GatewayCloudProfiles.Resolve(
                    RequireValue(profileId, "cloud_profile_id_missing")).ProfileId;
            }
            else if (TryReadValue(args, ref index, current,
                DatabaseInstanceIdFlag, out string instanceIdText))
            {
                databaseInstanceId = ParseGuid(instanceIdText,
                    "database_instance_id_invalid");
            }
            else if (TryReadValue(args, ref index, current,
                DatabaseSchemaMinFlag, out string schemaMinText))
            {
                // The range is checked after the loop because min and max may appear in either
                // order on the command line.
                schemaMin = ParsePositiveInt(schemaMinText,
                    "database_schema_min_invalid");
            }
            else if (TryReadValue(args, ref index, current,
                DatabaseSchemaMaxFlag, out string schemaMaxText))
            {
                schemaMax = ParsePositiveInt(schemaMaxText,
                    "database_schema_max_invalid");
            }
            else
            {
                applicationArgs.Add(current);
            }
        }

        // Counts the mode flags that were set; two or more throw, so at most one mode flag is set
        // when the chain below runs and its order of tests does not decide anything.
        if (Convert.ToInt32(managedChild) + Convert.ToInt32(validateUpdate) +
            Convert.ToInt32(bootstrap) > 1)
        {
            throw new ArgumentException("runtime_launch_mode_conflict");
        }

        // With no mode flag set, the process is treated as a LegacyService launch.
        GatewayRuntimeLaunchMode mode = bootstrap
            ? GatewayRuntimeLaunchMode.BootstrapDatabase
            : validateUpdate
                ? GatewayRuntimeLaunchMode.ValidateUpdate
                : managedChild
                    ? GatewayRuntimeLaunchMode.ManagedChild
                    : GatewayRuntimeLaunchMode.LegacyService;

        // The worker capability is accepted only together with the managed-child flag.
        if (runtimeHostUpdateWorkerEnabled &&
            mode != GatewayRuntimeLaunchMode.ManagedChild)
        {
            throw new ArgumentException(
                "runtime_host_update_worker_requires_managed_child");
        }

        // Both managed-child and update-validation launches need the release, data root, database
        // identity and a schema range.
        if (mode is GatewayRuntimeLaunchMode.ManagedChild
            or GatewayRuntimeLaunchMode.ValidateUpdate)
        {
            if (releaseId is null)
            {
                throw new ArgumentException("release_id_missing");
            }

            if (string.IsNullOrWhiteSpace(runtimeDataRoot))
            {
                throw new ArgumentException("runtime_data_root_missing");
            }

            if (databaseInstanceId is null)
            {
                throw new ArgumentException("database_instance_id_missing");
            }

            // Equal bounds are allowed: min 3 and max 3 pass, while min 5 and max 3 throw.
            if (schemaMin is null || schemaMax is null ||
                schemaMax < schemaMin)
            {
                throw new ArgumentException("database_schema_range_invalid");
            }

            // The production data root and cloud profile must appear together or not at all;
            // supplying only one throws.
            if ((productionDataRoot is null) != (cloudProfileId is null))
            {
                throw new ArgumentException(
                    "cloud_profile_runtime_arguments_incomplete");
            }
        }
        else if (mode == GatewayRuntimeLaunchMode.BootstrapDatabase)
        {
            // Bootstrap needs only the runtime data root and rejects every update-validation
            // option below.
            if (string.IsNullOrWhiteSpace(runtimeDataRoot))
            {
                throw new ArgumentException("runtime_data_root_missing");
            }

            if (releaseId is not null || databaseInstanceId is not null ||
                schemaMin is not null || schemaMax is not null ||
                productionDataRoot is not null || cloudProfileId is not null)
            {
                throw new ArgumentException("database_bootstrap_arguments_invalid");
            }
        }
        else if (releaseId is not null || runtimeDataRoot is not null ||
            databaseInstanceId is not null || schemaMin is not null ||
            schemaMax is not null || productionDataRoot is not null ||
            cloudProfileId is not null)
        {
            throw new ArgumentException(
                "runtime_arguments_require_explicit_mode");
        }

        using Process currentProcess = Process.GetCurrentProcess();

        // Environment.ProcessId and the start time of the current process are read in the same
        // call, so the broker can match the record to this exact process instance.
        return new GatewayRuntimeLaunchOptions
        {
            Mode = mode,
            ApplicationArgs = applicationArgs.ToArray(),
            ReleaseId = releaseId,
            RuntimeDataRoot = runtimeDataRoot,
            ProductionDataRoot = productionDataRoot,
            CloudProfileId = cloudProfileId,
            ExpectedDatabaseInstanceId = databaseInstanceId,
            ExpectedDatabaseSchemaMin = schemaMin,
            ExpectedDatabaseSchemaMax = schemaMax,
            RuntimeHostUpdateWorkerEnabled = runtimeHostUpdateWorkerEnabled,
            ProcessId = Environment.ProcessId,
            ProcessStartedAtUtc = currentProcess.StartTime.ToUniversalTime()
        };
    }

    /// <summary>
    /// Matches one valued option either as the exact flag followed by a separate argument, or as
    /// "flag=value" in a single argument, and returns false without changing the index when neither
    /// form matches.
    /// </summary>
    private static bool TryReadValue(
        IReadOnlyList<string> args,
        ref int index,
        string argument,
        string option,
        out string value)
    {
        string prefix = option + "=";

        if (string.Equals(argument, option, StringComparison.OrdinalIgnoreCase))
        {
            if (index + 1 >= args.Count)
            {
                // A valued flag given as the last argument has nothing after it, so the error code
                // is built from the flag name: "--release-id" becomes "release_id_missing".
                throw new ArgumentException(option.TrimStart('-').Replace('-', '_') + "_missing");
            }

            // The next argument is taken as the value even if it starts with "--", so
            // "--release-id --validate-update" reads "--validate-update" as the release ID and
            // ParseGuid then rejects it.
            value = args[++index];
            return true;
        }

        if (argument.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            // For "--release-id=abc" the value is "abc"; "--release-id=" yields an empty value,
            // which RequireValue later rejects with the caller's error code.
            value = argument[prefix.Length..];
            return true;
        }

        value = string.Empty;
        return false;
    }

    /// <summary>
    /// Rejects Guid.Empty as well as text that fails to parse, and reports both cases with the same
    /// error code.
    /// </summary>
    private static Guid ParseGuid(string value, string errorCode)
    {
        if (!Guid.TryParse(RequireValue(value, errorCode), out Guid parsed) ||
            parsed == Guid.Empty)
        {
            throw new ArgumentException(errorCode);
        }

        return parsed;
    }

    private static int ParsePositiveInt(string value, string errorCode)
    {
        // Zero, negative numbers and values beyond Int32 range all fail, so "0", "-2" and
        // "99999999999" throw while " 7 " parses as 7 after trimming.
        if (!int.TryParse(
                RequireValue(value, errorCode),
                out int parsed) ||
            parsed <= 0)
        {
            throw new ArgumentException(errorCode);
        }

        return parsed;
    }

    /// <summary>
    /// Null, empty and whitespace-only values throw; any other value is returned with its
    /// surrounding whitespace removed.
    /// </summary>
    private static string RequireValue(string value, string errorCode)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException(errorCode);
        }

        return value.Trim();
    }
}
