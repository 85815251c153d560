/*
 * Defines the MessagePack wire shapes for delivering an authority decision to an endpoint and for
 * the endpoint's acknowledgement of it, plus a validator for acknowledgements. Fields are bound by
 * their integer Key index rather than by name, so the indexes form the binary layout. The
 * validator returns error codes instead of throwing, and an empty list means the acknowledgement
 * passed every check.
 */
using MessagePack;

namespace Nexus.Shared.DTOs.AuthorityV2;

[MessagePackObject]
public sealed class AuthorityDeliveryEnvelopeV1
{
    /// <summary>
    /// Key indexes are the serialized positions; changing or reusing one breaks compatibility with
    /// peers already encoding this layout.
    /// </summary>
    [Key(0)]
    public string Contract { get; set; } = "brisanex.edge.delivery";
    [Key(1)]
    public int SchemaVersion { get; set; } = AuthorityDeliveryContractV1.SchemaVersion;
    [Key(2)]
    public Guid DeliveryId { get; set; }
    [Key(3)]
    public string EndpointId { get; set; } = string.Empty;
    [Key(4)]
    public string RequiredCapability { get; set; } = "authority_decision_v1";
    [Key(5)]
    public CanonicalAuthorityDecisionV1 Decision { get; set; } = new();
    [Key(6)]
    public SessionAuthorityEnvelope? CompatibilityEnvelope { get; set; }
}

/// <summary>
/// Acknowledgement reporting how far a delivery got; the Stage values it accepts are listed in the
/// validator below.
/// </summary>
[MessagePackObject]
public sealed class AuthorityDeliveryAckV1
{
    [Key(0)]
    public string Contract { get; set; } = "brisanex.edge.delivery-ack";
    [Key(1)]
    public int SchemaVersion { get; set; } = AuthorityDeliveryContractV1.SchemaVersion;
    [Key(2)]
    public Guid DeliveryId { get; set; }
    [Key(3)]
    public string EndpointId { get; set; } = string.Empty;
    [Key(4)]
    public Guid AuthorityEpoch { get; set; }
    [Key(5)]
    public long Revision { get; set; }
    [Key(6)]
    public Guid DecisionId { get; set; }
    [Key(7)]
    public string PayloadHash { get; set; } = string.Empty;
    [Key(8)]
    public string Stage { get; set; } = "received";
    [Key(9)]
    public DateTime OccurredAtUtc { get; set; }
    [Key(10)]
    public string Result { get; set; } = "success";
}

public static class AuthorityDeliveryAckV1Validator
{
    /// <summary>
    /// Ordinal comparison makes stage matching case-sensitive, so "Applied" is rejected.
    /// </summary>
    private static readonly IReadOnlySet<string> Stages =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "received", "persisted", "applied", "rendered"
        };

    public static IReadOnlyList<string> Validate(
        AuthorityDeliveryAckV1? acknowledgement)
    {
        var errors = new List<string>();
        // A null acknowledgement returns only this single code, since none of the later field
        // checks can run.
        if (acknowledgement is null) return ["ack_required"];
        if (acknowledgement.Contract != "brisanex.edge.delivery-ack"
            || acknowledgement.SchemaVersion != AuthorityDeliveryContractV1.SchemaVersion) errors.Add("contract_invalid");
        // Identity needs every Guid to be non-empty and Revision to be at least 1; for example,
        // Revision 0 adds identity_invalid.
        if (acknowledgement.DeliveryId == Guid.Empty
            || acknowledgement.DecisionId == Guid.Empty
            || acknowledgement.AuthorityEpoch == Guid.Empty
            || acknowledgement.Revision <= 0
            || string.IsNullOrWhiteSpace(acknowledgement.EndpointId))
            errors.Add("identity_invalid");
        if (!IsSha256(acknowledgement.PayloadHash))
            errors.Add("hash_invalid");
        // OccurredAtUtc must be set and have Kind Utc; a Local or Unspecified timestamp with a
        // valid stage still adds status_invalid.
        if (!Stages.Contains(acknowledgement.Stage)
            || acknowledgement.OccurredAtUtc == default
            || acknowledgement.OccurredAtUtc.Kind != DateTimeKind.Utc
            || string.IsNullOrWhiteSpace(acknowledgement.Result))
            errors.Add("status_invalid");
        return errors;
    }

    private static bool IsSha256(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // The "sha256:" prefix is optional; it is stripped before the length check, so both the
        // bare 64-digit form and the 71-character prefixed form pass.
        var hex = value.StartsWith("sha256:", StringComparison.Ordinal)
            ? value.AsSpan("sha256:".Length)
            : value.AsSpan();
        // Uri.IsHexDigit accepts both upper- and lower-case hex digits.
        return hex.Length == 64
            && hex.ToArray().All(Uri.IsHexDigit);
    }
}
