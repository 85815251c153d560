/*
 * Data shapes for the cloud's answer to a committed business operation. The top-level result
 * echoes the contract, capability, operation id and request hash, and holds one optional detail
 * section for each commit kind: product purchase, play-entitlement purchase and achievement
 * reward.
 */
namespace Nexus.Shared.DTOs.CloudEdge;

public sealed class CloudEdgeBusinessCommitResultV1
{
    public string Contract { get; set; } = string.Empty;
    public int SchemaVersion { get; set; }
    public string Capability { get; set; } = string.Empty;
    public Guid OperationId { get; set; }
    public string RequestHash { get; set; } = string.Empty;
    public string Operation { get; set; } = string.Empty;
    public bool Committed { get; set; }
    public string Outcome { get; set; } = string.Empty;
    public DateTime CommittedAtUtc { get; set; }
    /// <summary>
    /// Each commit kind has its own nullable section; nothing in this type limits how many of them
    /// are set.
    /// </summary>
    public PurchaseProductCommitV1? PurchaseProduct { get; set; }
    public PurchasePlayEntitlementCommitV1? PurchasePlayEntitlement { get; set; }
    public AchievementRewardCommitV1? AchievementReward { get; set; }
}

public sealed class PurchaseProductCommitV1
{
    public long OrderId { get; set; }
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    public decimal UnitAmount { get; set; }
    /// <summary>
    /// Unit and total amounts are both carried as sent; nothing here checks that the total equals
    /// unit amount times quantity.
    /// </summary>
    public decimal TotalAmount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public string ProductRevision { get; set; } = string.Empty;
}

public sealed class PurchasePlayEntitlementCommitV1
{
    public long OrderId { get; set; }
    public long OrderItemId { get; set; }
    public decimal PaidAmount { get; set; }
    public string Currency { get; set; } = string.Empty;
    public Guid EntitlementId { get; set; }
    public int TariffId { get; set; }
    public Guid TariffRevisionId { get; set; }
    public string Name { get; set; } = string.Empty;
}

public sealed class AchievementRewardCommitV1
{
    public int AchievementId { get; set; }
    public string RewardType { get; set; } = string.Empty;
    public decimal RewardValue { get; set; }
    public bool AlreadyApplied { get; set; }
    public DateTime AppliedAtUtc { get; set; }
}
