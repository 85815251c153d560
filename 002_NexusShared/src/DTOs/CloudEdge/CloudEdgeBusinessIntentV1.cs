/*
 * Carries one business intent: the contract identity, an operation id with its idempotency key, an
 * authority fence (workstation, owner epoch, authority epoch and revision), a request hash, an
 * execution window and one payload for the operation. The contract fields default to the V1
 * constants, so a newly built instance already passes the validator's contract check. The caller
 * must fill in every other field.
 */
namespace Nexus.Shared.DTOs.CloudEdge;

public sealed class CloudEdgeBusinessIntentV1
{
    public string Contract { get; set; } = CloudEdgeBusinessIntentContractV1.ContractName;
    public int SchemaVersion { get; set; } = CloudEdgeBusinessIntentContractV1.SchemaVersion;
    public string Capability { get; set; } = CloudEdgeBusinessIntentContractV1.Capability;
    public Guid OperationId { get; set; }
    public string IdempotencyKey { get; set; } = string.Empty;
    public int WorkstationId { get; set; }
    public long ExpectedOwnerEpoch { get; set; }
    public Guid ExpectedAuthorityEpoch { get; set; }
    public long ExpectedAuthorityRevision { get; set; }
    public string RequestHash { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public DateTime ExpiresAtUtc { get; set; }
    /// <summary>
    /// Exactly one of these four payloads must be set, and it must be the one named by Operation;
    /// otherwise the validator reports an error.
    /// </summary>
    public PurchaseProductIntentV1? PurchaseProduct { get; set; }
    public PurchasePlayEntitlementIntentV1? PurchasePlayEntitlement { get; set; }
    public ClaimAchievementRewardIntentV1? ClaimAchievementReward { get; set; }
    public SpinLoyaltyIntentV1? SpinLoyalty { get; set; }
}

public sealed class PurchaseProductIntentV1
{
    public int ProductId { get; set; }
    public string ProductRevision { get; set; } = string.Empty;
    public int Quantity { get; set; } = 1;
}

public sealed class PurchasePlayEntitlementIntentV1
{
    public int TariffId { get; set; }
    public Guid TariffRevisionId { get; set; }
}

public sealed class ClaimAchievementRewardIntentV1
{
    public int AchievementId { get; set; }
}

public sealed class SpinLoyaltyIntentV1
{
    public string ProgramId { get; set; } = string.Empty;
    public string ProgramRevision { get; set; } = string.Empty;
}
