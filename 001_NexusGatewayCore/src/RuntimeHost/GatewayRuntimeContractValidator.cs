/*
 * Checks runtime host contract records against their structural rules and throws
 * GatewayRuntimeContractException at the first broken rule, so a caller gets either a normal
 * return or one exception naming a field or rule. Validate<T> dispatches on the runtime type to
 * one public method per record. Compound records reuse those methods, as when a manifest, pointer,
 * journal, receipt or result checks its nested release identities through ValidateReleaseIdentity.
 * Every check ends in the bool Require, and the typed Require overloads choose their rule by
 * argument type: a Guid must be non-empty, a DateTimeOffset must be explicit UTC, and a string
 * given without a length limit must be a safe relative path. The only shared state is three
 * immutable compiled patterns, so the methods can be called in any order.
 */
namespace Nexus.Gateway.Core.RuntimeHost;

using System.Text.RegularExpressions;
using System.Text.Json;

public static partial class GatewayRuntimeContractValidator
{
    /// <summary>
    /// Used only for versions: one or more ASCII letters, digits, underscores, dots, plus signs or
    /// hyphens, so "1.2.0-rc+7" passes while a space or slash fails; RequireVersion caps the length
    /// at 64 separately.
    /// </summary>
    private static readonly Regex IdentifierPattern =
        new("^[A-Za-z0-9_.+-]+$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// Lowercase hex only, exactly 64 digits, so an uppercase digest fails; the fingerprint code
    /// lowercases its output and so yields this form.
    /// </summary>
    private static readonly Regex Sha256Pattern =
        new("^[0-9a-f]{64}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);
    /// <summary>
    /// An uppercase letter first, then 1 to 127 of A-Z, 0-9 or underscore, so codes run from 2 to
    /// 128 characters: "E" is too short and "disk_full" fails on case.
    /// </summary>
    private static readonly Regex TerminalErrorCodePattern =
        new("^[A-Z][A-Z0-9_]{1,127}$", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// A null value matches no case and falls to default. The message names the static type
    /// argument, so Validate&lt;object&gt;(x) reports System.Object rather than x's own type.
    /// Health evidence has no case here and is checked only inside activation journals.
    /// </summary>
    public static void Validate<T>(T value)
    {
        switch (value)
        {
            case GatewayRuntimeReleaseIdentity v:
                ValidateReleaseIdentity(v);
                break;
            case GatewayRuntimeReleaseManifest v:
                ValidateReleaseManifest(v);
                break;
            case GatewayRuntimeCandidateEvidence v:
                ValidateCandidateEvidence(v);
                break;
            case GatewayRuntimeSubmitCandidateRequest v:
                ValidateSubmitCandidateRequest(v);
                break;
            case GatewayRuntimePlanResultRequest v:
                ValidatePlanResultRequest(v);
                break;
            case GatewayRuntimeAckResultRequest v:
                ValidateAckResultRequest(v);
                break;
            case GatewayRuntimePointer v:
                ValidatePointer(v);
                break;
            case GatewayRuntimeActivationJournal v:
                ValidateActivationJournal(v);
                break;
            case GatewayRuntimeCandidateReceipt v:
                ValidateCandidateReceipt(v);
                break;
            case GatewayRuntimeActivationResult v:
                ValidateActivationResult(v);
                break;
            case GatewayRuntimeBridgeJournal v:
                ValidateBridgeJournal(v);
                break;
            case GatewayRuntimeStatus v:
                ValidateRuntimeStatus(v);
                break;
            case GatewayRuntimeIpcEnvelope v:
                ValidateIpcEnvelope(v);
                break;
            case GatewayRuntimeIpcResponse v:
                ValidateIpcResponse(v);
                break;
            default:
                throw new GatewayRuntimeContractException(
                    "Unsupported runtime contract type: " + typeof(T).FullName);
        }
    }

    public static void ValidateReleaseIdentity(GatewayRuntimeReleaseIdentity value)
    {
        // ReleaseId is a Guid here, since it feeds CreateReleaseDirectoryName, so this overload
        // only rejects Guid.Empty.
        Require(value.ReleaseId, nameof(value.ReleaseId));
        RequireVersion(value.Version, nameof(value.Version));
        // The directory name is derived, not free: version "2.4.0" and a release ID give "2.4.0."
        // followed by the Guid's 32 lowercase hex digits without hyphens, and the ordinal
        // comparison means case must match too.
        Require(string.Equals(
                value.DirectoryName,
                CreateReleaseDirectoryName(value.Version, value.ReleaseId),
                StringComparison.Ordinal),
            nameof(value.DirectoryName) + " must equal version-dot-idhex.");
        RequireSha256(value.PackageSha256, nameof(value.PackageSha256));
        RequireSha256(value.PayloadManifestSha256, nameof(value.PayloadManifestSha256));
        Require(value.MinRuntimeHostApi > 0, nameof(value.MinRuntimeHostApi));
        Require(value.MinLocalDbSchemaVersion > 0, nameof(value.MinLocalDbSchemaVersion));
        // Produced may equal the minimum but not fall below it: with a minimum of 3, produced 3
        // passes and produced 2 fails.
        Require(value.ProducedLocalDbSchemaVersion >= value.MinLocalDbSchemaVersion,
            nameof(value.ProducedLocalDbSchemaVersion));
        RequireEntryPointFileName(value.EntryPoint);
    }

    public static void ValidateSubmitCandidateRequest(GatewayRuntimeSubmitCandidateRequest value)
    {
        Require(value.SchemaVersion == 1, "Request schema must be 1.");
        Require(value.PlanId, nameof(value.PlanId));
        // These paths go through the three-argument overload, so they only need to be non-blank
        // and at most 2048 characters; the relative-path rules do not apply.
        Require(value.PackagePath, 2048, nameof(value.PackagePath));
        Require(value.ManifestPath, 2048, nameof(value.ManifestPath));
        RequireSha256(value.ManifestSha256, nameof(value.ManifestSha256));
    }

    public static void ValidatePlanResultRequest(GatewayRuntimePlanResultRequest value)
    {
        Require(value.SchemaVersion == 1, "Request schema must be 1.");
        Require(value.PlanId, nameof(value.PlanId));
    }

    public static void ValidateAckResultRequest(GatewayRuntimeAckResultRequest value)
    {
        Require(value.SchemaVersion == 1, "Request schema must be 1.");
        Require(value.PlanId, nameof(value.PlanId));
        Require(value.TransactionId, nameof(value.TransactionId));
    }

    /// <summary>
    /// Envelope fields are checked first, then the identity fields, then every file entry. The app
    /// identifier must match ManagedAppIdentifier exactly.
    /// </summary>
    public static void ValidateReleaseManifest(GatewayRuntimeReleaseManifest value)
    {
        Require(value.SchemaVersion == GatewayRuntimeContractVersions.ReleaseManifest,
            "Release manifest schema must be 2.");
        Require(string.Equals(
                value.App,
                GatewayRuntimeReleaseManifest.ManagedAppIdentifier,
                StringComparison.Ordinal),
            "Release manifest app is not managed by this Runtime Host.");
        Require(value.PackageSize > 0, nameof(value.PackageSize));
        RequireVersion(value.MinGatewayVersion, nameof(value.MinGatewayVersion));
        Require(value.CreatedAtUtc, nameof(value.CreatedAtUtc));
        Require(value.ExpiresAtUtc, nameof(value.ExpiresAtUtc));
        // Strictly later: equal creation and expiry times fail.
        Require(value.ExpiresAtUtc > value.CreatedAtUtc, "Manifest expiry must follow creation.");
        // The identity view from ToIdentity gets the same directory-name, digest and entry-point
        // rules as any other release identity.
        ValidateReleaseIdentity(value.ToIdentity());

        // A null Files fails the property pattern; 1 to 5000 entries are allowed.
        Require(value.Files is { Count: > 0 and <= 5000 }, "Manifest needs bounded file list.");
        // Case-insensitive, so "Lib/A.dll" and "lib/a.dll" count as the same path.
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var foundEntryPoint = false;
        foreach (var file in value.Files)
        {
            // Each path goes through the relative-path overload: no leading slash, no backslash or
            // colon, and no empty, "." or ".." segment.
            Require(file.Path, nameof(file.Path));
            Require(file.Size > 0, nameof(file.Size));
            RequireSha256(file.Sha256, nameof(file.Sha256));
            Require(paths.Add(file.Path), "Manifest contains a duplicate file path.");
            // The entry point is a bare file name, so only a top-level entry can match it;
            // "bin/host.exe" in the list never satisfies an entry point of "host.exe".
            foundEntryPoint |= string.Equals(file.Path, value.EntryPoint, StringComparison.OrdinalIgnoreCase);
        }
        Require(foundEntryPoint, "Entry point is absent from the file manifest.");
    }

    public static void ValidateCandidateEvidence(GatewayRuntimeCandidateEvidence value)
    {
        Require(value.SchemaVersion == GatewayRuntimeContractVersions.CandidateEvidence, "Candidate evidence schema must be 1.");
        Require(value.PlanId, nameof(value.PlanId));
        Require(value.TransactionId, nameof(value.TransactionId));
        RequireSha256(value.SourceManifestSha256, nameof(value.SourceManifestSha256));
        Require(value.AcceptedAtUtc, nameof(value.AcceptedAtUtc));
        // Evidence is valid only if its embedded manifest passes every manifest rule as well.
        ValidateReleaseManifest(value.Manifest);
    }

    public static void ValidatePointer(GatewayRuntimePointer value)
    {
        Require(value.SchemaVersion == 1, "Pointer schema must be 1.");
        // Generation must be positive, so 0 is not a valid pointer.
        Require(value.Generation > 0, nameof(value.Generation));
        Require(value.OperationId, nameof(value.OperationId));
        ValidateReleaseIdentity(value.Current);
        if (value.Previous is not null)
        {
            ValidateReleaseIdentity(value.Previous);
            // Previous is optional, but when present it must be a different release from Current.
            Require(value.Previous.ReleaseId != value.Current.ReleaseId,
                "Pointer must not alias current and previous releases.");
        }

        Require(value.UpdatedAtUtc, nameof(value.UpdatedAtUtc));
    }

    public static void ValidateActivationJournal(GatewayRuntimeActivationJournal value)
    {
        Require(value.SchemaVersion == 1, "Activation journal schema must be 1.");
        Require(value.RuntimeHostApi == GatewayRuntimeContractVersions.RuntimeHostApi, "Runtime host API must be 1.");
        Require(value.TransactionId, nameof(value.TransactionId));
        Require(value.PlanId, nameof(value.PlanId));
        // The uint cast makes one comparison enforce 0 through 32: a negative attempt such as -1
        // wraps to 4294967295 and fails.
        Require((uint)value.Attempt <= 32,
            "Attempt is outside the bounded activation policy.");
        Require((uint)value.RollbackAttempt <= 32,
            "Rollback attempt is outside the bounded activation policy.");
        ValidateReleaseIdentity(value.Current);
        ValidateReleaseIdentity(value.Candidate);
        // Previous, when present, is only validated on its own and is not compared with Current or
        // Candidate.
        Require(value.Current.ReleaseId != value.Candidate.ReleaseId,
            "Activation journal cannot activate the already-current release.");
        if (value.Previous is not null)
        {
            ValidateReleaseIdentity(value.Previous);
        }

        Require(value.ExpectedDatabaseInstanceId, nameof(value.ExpectedDatabaseInstanceId));
        Require(value.ExpectedDatabaseSchemaMin > 0, nameof(value.ExpectedDatabaseSchemaMin));
        // Both bounds are inclusive and may be equal, e.g. min 4 and max 4.
        Require(value.ExpectedDatabaseSchemaMax >= value.ExpectedDatabaseSchemaMin,
            nameof(value.ExpectedDatabaseSchemaMax));
        Require(value.PointerGeneration > 0, nameof(value.PointerGeneration));
        Require(value.AccumulatedHealthyMilliseconds >= 0,
            nameof(value.AccumulatedHealthyMilliseconds));
        // Either both child process fields are set or both are null; a process ID of 0 or below is
        // rejected.
        Require(value.ChildProcessId is null or > 0, nameof(value.ChildProcessId));
        Require(value.ChildProcessId.HasValue == value.ChildProcessStartedAtUtc.HasValue,
            nameof(value.ChildProcessStartedAtUtc));
        if (value.ChildProcessStartedAtUtc is { } childStartedAt)
        {
            Require(childStartedAt, nameof(value.ChildProcessStartedAtUtc));
        }

        Require(value.StartedAtUtc, nameof(value.StartedAtUtc));
        Require(value.PhaseUpdatedAtUtc, nameof(value.PhaseUpdatedAtUtc));
        // Equal times pass; only a phase time before the start time fails.
        Require(value.PhaseUpdatedAtUtc >= value.StartedAtUtc, "Phase clock cannot move backwards.");
        ValidateTerminalErrorCode(value.TerminalErrorCode, nameof(value.TerminalErrorCode));
        // Evidence must agree with the expected database instance and with a schema inside
        // [ExpectedDatabaseSchemaMin, ExpectedDatabaseSchemaMax].
        if (value.HealthEvidence is not null)
        {
            ValidateHealthEvidence(value.HealthEvidence);
            Require(value.HealthEvidence.DatabaseInstanceId == value.ExpectedDatabaseInstanceId,
                "Health evidence does not match the expected database.");
            Require(value.HealthEvidence.DatabaseSchemaVersion >= value.ExpectedDatabaseSchemaMin
                    && value.HealthEvidence.DatabaseSchemaVersion <= value.ExpectedDatabaseSchemaMax,
                "Health evidence does not match the expected database schema.");
            // In these phases health is reported for the release in Current, which a rollback
            // restores; the other phases, a commit among them, report the candidate.
            var releaseId = value.Phase is GatewayRuntimeActivationPhase.HealthyRunning
                or GatewayRuntimeActivationPhase.Committing
                or GatewayRuntimeActivationPhase.RollingBack
                or GatewayRuntimeActivationPhase.PreviousStarting
                or GatewayRuntimeActivationPhase.RollbackProbation
                or GatewayRuntimeActivationPhase.RolledBack
                ? value.Current.ReleaseId
                : value.Candidate.ReleaseId;
            Require(value.HealthEvidence.ReleaseId == releaseId,
                "Health evidence does not match the observed release.");
            // Evidence ProcessId is always positive, so this also forces ChildProcessId to be set
            // whenever evidence exists, and through the pairing rule above a start time as well.
            Require(value.ChildProcessId == value.HealthEvidence.ProcessId,
                "Child process identity differs from health evidence.");
            Require(value.ChildProcessStartedAtUtc == value.HealthEvidence.ProcessStartedAtUtc,
                "Child process start differs from health evidence.");
        }

        // Together with the check below it, the flag is set exactly when the phase is RolledBack,
        // and that phase also needs evidence with UpdateReady.
        if (value.RollbackPerformed)
        {
            Require(value.Phase == GatewayRuntimeActivationPhase.RolledBack,
                "Rollback flag is valid only in the terminal rollback phase.");
            Require(value.HealthEvidence?.UpdateReady == true,
                "Rollback completion requires same-child previous-release readiness.");
        }

        Require(value.Phase != GatewayRuntimeActivationPhase.RolledBack || value.RollbackPerformed,
            "Terminal rollback requires an explicit completed-rollback flag.");
        // UpdateReady evidence implies ProcessLive and ControlReady, through
        // ValidateHealthEvidence.
        if (value.Phase == GatewayRuntimeActivationPhase.Committed)
        {
            Require(value.HealthEvidence?.UpdateReady == true,
                "Committed state requires fresh update-readiness evidence.");
        }
    }

    public static void ValidateCandidateReceipt(GatewayRuntimeCandidateReceipt value)
    {
        Require(value.SchemaVersion == 1, "Request schema must be 1.");
        Require(value.PlanId, nameof(value.PlanId));
        Require(value.TransactionId, nameof(value.TransactionId));
        ValidateReleaseIdentity(value.Candidate);
        Require(value.AcceptedAtUtc, nameof(value.AcceptedAtUtc));
    }

    public static void ValidateActivationResult(GatewayRuntimeActivationResult value)
    {
        Require(value.SchemaVersion == GatewayRuntimeContractVersions.ActivationResult, "Activation result schema must be 1.");
        Require(value.PlanId, nameof(value.PlanId));
        Require(value.TransactionId, nameof(value.TransactionId));
        ValidateReleaseIdentity(value.Candidate);
        ValidateTerminalErrorCode(value.TerminalErrorCode, nameof(value.TerminalErrorCode));
        Require(value.CompletedAtUtc, nameof(value.CompletedAtUtc));
        // Acknowledgement is optional; if it is present it must be explicit UTC and not earlier
        // than completion.
        if (value.AcknowledgedAtUtc is { } acknowledgedAt)
        {
            Require(acknowledgedAt, nameof(value.AcknowledgedAtUtc));
            Require(acknowledgedAt >= value.CompletedAtUtc,
                "Result acknowledgement must follow completion.");
        }

        // Together with the next rule, Committed carries no error code and every other outcome
        // must carry one, so a RolledBack result has both the flag and an error code.
        Require(value.RollbackPerformed ==
                (value.Outcome == GatewayRuntimeActivationResultOutcome.RolledBack),
            "Rollback flag contradicts the activation outcome.");
        Require((value.Outcome == GatewayRuntimeActivationResultOutcome.Committed) ==
                (value.TerminalErrorCode is null),
            "Committed outcome and terminal error code are contradictory.");
    }

    public static void ValidateIpcEnvelope(GatewayRuntimeIpcEnvelope value)
    {
        Require(value.ProtocolVersion == GatewayRuntimeContractVersions.IpcProtocol,
            "Runtime IPC protocol version is not supported.");
        Require(value.RequestId, nameof(value.RequestId));
        Require(value.SentAtUtc, nameof(value.SentAtUtc));
        // Any non-object payload fails, including an array, a string, or a default JsonElement
        // whose kind is Undefined.
        Require(value.Payload.ValueKind == JsonValueKind.Object,
            "Runtime IPC payload must be an object.");
    }

    public static void ValidateIpcResponse(GatewayRuntimeIpcResponse value)
    {
        Require(value.ProtocolVersion == GatewayRuntimeContractVersions.IpcProtocol,
            "Runtime IPC protocol version is not supported.");
        Require(value.RequestId, nameof(value.RequestId));
        Require(value.RespondedAtUtc, nameof(value.RespondedAtUtc));
        Require(value.Payload.ValueKind == JsonValueKind.Object,
            "Runtime IPC payload must be an object.");
        ValidateTerminalErrorCode(value.ErrorCode, nameof(value.ErrorCode));
        // Success is true exactly when ErrorCode is null, so a failed response needs a code that
        // passes TerminalErrorCodePattern.
        Require(value.Success == (value.ErrorCode is null),
            "Runtime IPC response success flag and error code are contradictory.");
    }
    /// <summary>
    /// Checks evidence on its own terms only; its match with a journal's database, release and
    /// child process is enforced by ValidateActivationJournal.
    /// </summary>
    private static void ValidateHealthEvidence(GatewayRuntimeHealthEvidence value)
    {
        Require(value.ReleaseId, nameof(value.ReleaseId));
        Require(value.ProcessId > 0, nameof(value.ProcessId));
        Require(value.ProcessStartedAtUtc, nameof(value.ProcessStartedAtUtc));
        Require(value.DatabaseInstanceId, nameof(value.DatabaseInstanceId));
        Require(value.DatabaseSchemaVersion > 0, nameof(value.DatabaseSchemaVersion));
        Require(value.ObservedAtUtc, nameof(value.ObservedAtUtc));
        // Equal times pass, so a process can be observed at the instant it started.
        Require(value.ObservedAtUtc >= value.ProcessStartedAtUtc,
            "Health evidence observation must follow process start.");
        if (value.UpdateReady)
        {
            // UpdateReady is the strongest claim and needs both weaker readiness flags to be set.
            Require(value.ProcessLive && value.ControlReady,
                "Update readiness requires process and control-plane readiness.");
        }
    }

    private static void ValidateLegacyServiceSnapshot(GatewayRuntimeLegacyServiceSnapshot value)
    {
        Require(value.ServiceName, 128, nameof(value.ServiceName));
        Require(value.ImagePath, 2048, nameof(value.ImagePath));
        Require(value.AccountName, 256, nameof(value.AccountName));
        Require(value.PayloadDirectory, 1024, nameof(value.PayloadDirectory));
        // The length check runs first, so a null or blank directory is rejected before the path
        // test reads it.
        Require(IsAbsoluteWindowsOrUncPath(value.PayloadDirectory),
            "Legacy payload directory must be an absolute path.");
        Require(value.DataRoot, 1024, nameof(value.DataRoot));
        Require(IsAbsoluteWindowsOrUncPath(value.DataRoot),
            "Legacy data root must be an absolute path.");
    }

    /// <summary>
    /// ToString("N") yields 32 lowercase hex digits without hyphens or braces.
    /// </summary>
    private static string CreateReleaseDirectoryName(string version, Guid releaseId) =>
        version + "." + releaseId.ToString("N");

    private static void RequireEntryPointFileName(string value)
    {
        // At most 128 characters. The file name must have no '/', '\' or ':', must not be "." or
        // "..", and must end in ".exe" in any case, so "Service.EXE" passes and "bin/service.exe"
        // fails.
        Require(value, 128, nameof(GatewayRuntimeReleaseIdentity.EntryPoint));
        Require(!value.Contains('/') && !value.Contains('\\') && !value.Contains(':') &&
            !string.Equals(value, ".", StringComparison.Ordinal) &&
            !string.Equals(value, "..", StringComparison.Ordinal) &&
            value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase),
            nameof(GatewayRuntimeReleaseIdentity.EntryPoint) + " is not a safe entry-point file name.");
    }

    /// <summary>
    /// The length check runs first, so null or blank input throws before any string method is
    /// called. Splitting on '/' rejects empty segments, which catches "a//b" and a trailing "a/";
    /// "lib/x.dll" passes and "a/../b" fails.
    /// </summary>
    private static void Require(string value, string fieldName)
    {
        Require(value, 512, fieldName);
        Require(!value.StartsWith('/') &&
            !value.Contains('\\') &&
            !value.Contains(':') &&
            value.Split('/').All(segment =>
                !string.Equals(segment, string.Empty, StringComparison.Ordinal) &&
                !string.Equals(segment, "..", StringComparison.Ordinal) &&
                !string.Equals(segment, ".", StringComparison.Ordinal)),
            fieldName + " is not a safe relative runtime path.");
    }

    private static void RequireVersion(string value, string fieldName)
    {
        Require(!string.IsNullOrWhiteSpace(value) && value.Length <= 64 &&
            IdentifierPattern.IsMatch(value), fieldName + " is invalid.");
    }

    private static void RequireSha256(string value, string fieldName)
    {
        Require(!string.IsNullOrWhiteSpace(value) && Sha256Pattern.IsMatch(value),
            fieldName + " is invalid.");
    }

    /// <summary>
    /// Null means that no error is reported and is accepted; any other value must match the
    /// pattern.
    /// </summary>
    private static void ValidateTerminalErrorCode(string? value, string fieldName)
    {
        if (value is not null)
        {
            Require(TerminalErrorCodePattern.IsMatch(value), fieldName + " is invalid.");
        }
    }

    /// <summary>
    /// Rejects default(DateTimeOffset) and any non-zero offset, so 10:00+02:00 fails even though it
    /// is the same instant as 08:00Z.
    /// </summary>
    private static void Require(DateTimeOffset value, string fieldName)
    {
        Require(value != default && value.Offset == TimeSpan.Zero,
            fieldName + " must be an explicit UTC timestamp.");
    }

    private static void Require(Guid value, string fieldName)
    {
        Require(value != Guid.Empty, fieldName + " must be non-empty.");
    }

    private static void Require(string? value, int maximumLength, string fieldName)
    {
        Require(!string.IsNullOrWhiteSpace(value) && value.Length <= maximumLength,
            fieldName + " is invalid.");
    }

    /// <summary>
    /// Accepts a drive root form such as "C:\data" or a UNC prefix such as "\\server\share";
    /// "C:data" and "/data" fail.
    /// </summary>
    private static bool IsAbsoluteWindowsOrUncPath(string value)
    {
        return (value.Length >= 3 && char.IsAsciiLetter(value[0]) && value[1] == ':' && value[2] == '\\') ||
            value.StartsWith(@"\\", StringComparison.Ordinal);
    }

    /// <summary>
    /// This is the one throw point for every rule, so every contract failure surfaces as
    /// GatewayRuntimeContractException.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition)
        {
            throw new GatewayRuntimeContractException(message);
        }
    }
}
