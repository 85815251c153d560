/*
 * Defines the fixed identity, routes, size and time limits, and the four operation names of
 * version 1 of the edge business-intent contract, which the validator checks intents against.
 * IsKnownOperation matches exactly and is case-sensitive, so a null or differently cased operation
 * name is rejected.
 */
namespace Nexus.Shared.DTOs.CloudEdge;

public static class CloudEdgeBusinessIntentContractV1
{
    public const string ContractName = "brisanex.edge.business_intent";
    public const int SchemaVersion = 1;
    public const string Capability = "commerce_loyalty_intent_v1";
    public const string CloudRoute = "api/gateway/business-intents/v1";
    public const string LocalRoute = "api/edge/business-intents/v1";
    public const int MaximumRequestBytes = 32 * 1024;
    public const int MaximumResponseBytes = 32 * 1024;
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromHours(24);
    public static readonly TimeSpan MaximumFutureClockSkew = TimeSpan.FromMinutes(5);
    public const string PurchaseProductOperation = "purchase_product";
    public const string PurchasePlayEntitlementOperation = "purchase_play_entitlement";
    public const string ClaimAchievementRewardOperation = "claim_achievement_reward";
    public const string SpinLoyaltyOperation = "spin_loyalty";

    /// <summary>
    /// The "D" format gives 36 lowercase characters with hyphens. The validator compares the
    /// trimmed key to this value, ignoring case.
    /// </summary>
    public static string BuildIdempotencyKey(Guid operationId) => operationId.ToString("D");

    public static bool IsKnownOperation(string operation) =>
        operation is PurchaseProductOperation
            or PurchasePlayEntitlementOperation
            or ClaimAchievementRewardOperation
            or SpinLoyaltyOperation;
}
