/*
 * Carries a player action request and computes its SHA-256 request hash as lowercase hex. The hash
 * covers every request field except RequestHash, using Web JSON options and a fixed property
 * order. Matches recomputes the hash and compares it with the stored one.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Nexus.Shared.DTOs.CloudEdge;

/// <summary>
/// Public player action request.
/// </summary>
public sealed class CloudEdgePlayerActionRequestV1
{
    public string Contract { get; set; } = CloudEdgePlayerActionContractV1.ContractName;
    public int SchemaVersion { get; set; } = CloudEdgePlayerActionContractV1.SchemaVersion;
    public string Capability { get; set; } = CloudEdgePlayerActionContractV1.Capability;
    public Guid OperationId { get; set; }
    public string RequestHash { get; set; } = string.Empty;
    public string ActionId { get; set; } = string.Empty;
    public string ActionKind { get; set; } = string.Empty;
    public PlayerActionSubjectV1 Subject { get; set; } = new();
    public int WorkstationId { get; set; }
    public long OwnerUserId { get; set; }
    public long ExpectedOwnerEpoch { get; set; }
    public Guid ExpectedAuthorityEpoch { get; set; }
    public long ExpectedAuthorityRevision { get; set; }
    public string ExpectedAuthSessionId { get; set; } = string.Empty;
    public string ProjectionVersion { get; set; } = string.Empty;
    public bool ConfirmationAccepted { get; set; }
    /// <summary>
    /// Both timestamps are hashed as serialized, so the same instant with a different DateTimeKind
    /// can give a different hash.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
}

public static class CloudEdgePlayerActionRequestHashV1
{
    private static readonly JsonSerializerOptions JsonOptions =
        new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public static string Compute(CloudEdgePlayerActionRequestV1 request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // RequestHash is left out because it holds the result, and Subject is flattened into its
        // four ids. The anonymous type's declaration order sets the JSON property order, so
        // reordering or renaming a member changes every hash.
        var material = new
        {
            request.Contract,
            request.SchemaVersion,
            request.Capability,
            request.OperationId,
            request.ActionId,
            request.ActionKind,
            Subject = new
            {
                request.Subject.TariffId,
                request.Subject.TariffRevisionId,
                request.Subject.EntitlementId,
                request.Subject.SessionId,
            },
            request.WorkstationId,
            request.OwnerUserId,
            request.ExpectedOwnerEpoch,
            request.ExpectedAuthorityEpoch,
            request.ExpectedAuthorityRevision,
            request.ExpectedAuthSessionId,
            request.ProjectionVersion,
            request.ConfirmationAccepted,
            request.CreatedAtUtc,
            request.ExpiresAtUtc,
        };
        return Convert.ToHexString(
                SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(material, JsonOptions)))
            .ToLowerInvariant();
    }

    public static bool Matches(CloudEdgePlayerActionRequestV1 request)
    {
        // Compares ordinally against the lowercase recomputed value, so a RequestHash in uppercase
        // hex does not match even when the digest is the same.
        return string.Equals(request.RequestHash, Compute(request), StringComparison.Ordinal);
    }
}
