/*
 * Computes and checks SHA-256 request hashes for business intents, and validates the commit
 * results returned for them. A result passes through three layers.
 * CloudEdgeBusinessCommitEnvelopeV1Validator checks the shared envelope, and
 * CloudEdgeBusinessCommitResultV1Validator.IsValid checks the payload for each operation.
 * IsValidForIntent then requires CloudEdgeBusinessCommitBindingV1.Matches to tie the result to its
 * intent by operation id, operation name and request hash before it compares payload fields.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Nexus.Shared.DTOs.CloudEdge;

public static class CloudEdgeBusinessIntentRequestHashV1
{
    /// <summary>
    /// Web defaults write camelCase property names, so the hash depends on these options as well as
    /// on the property list and its order below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions =
        new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public static string Compute(CloudEdgeBusinessIntentV1 intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // Only purchase_play_entitlement intents include PurchasePlayEntitlement in the hashed
        // material, so that field never affects the hash of any other operation. Properties
        // serialize in the order written in each anonymous type, and reordering them changes every
        // hash.
        var digest = intent.Operation == "purchase_play_entitlement"
            ? SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
            {
                intent.Contract,
                intent.SchemaVersion,
                intent.Capability,
                intent.OperationId,
                intent.IdempotencyKey,
                intent.Operation,
                intent.WorkstationId,
                intent.ExpectedOwnerEpoch,
                intent.ExpectedAuthorityEpoch,
                intent.ExpectedAuthorityRevision,
                intent.CreatedAtUtc,
                intent.ExpiresAtUtc,
                intent.PurchaseProduct,
                intent.PurchasePlayEntitlement,
                intent.ClaimAchievementReward,
                intent.SpinLoyalty
            }, JsonOptions))
            : SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(new
            {
                intent.Contract,
                intent.SchemaVersion,
                intent.Capability,
                intent.OperationId,
                intent.IdempotencyKey,
                intent.Operation,
                intent.WorkstationId,
                intent.ExpectedOwnerEpoch,
                intent.ExpectedAuthorityEpoch,
                intent.ExpectedAuthorityRevision,
                intent.CreatedAtUtc,
                intent.ExpiresAtUtc,
                intent.PurchaseProduct,
                intent.ClaimAchievementReward,
                intent.SpinLoyalty
            }, JsonOptions));
        // Lowercase hex of the 32-byte digest gives a 64-character string.
        return Convert.ToHexString(digest).ToLowerInvariant();
    }

    public static bool Matches(CloudEdgeBusinessIntentV1 intent)
    {
        ArgumentNullException.ThrowIfNull(intent);
        // The IsSha256 check runs first, so Convert.FromHexString only sees values that passed it.
        // The stored and recomputed hashes are then compared as decoded bytes in fixed time.
        return CloudEdgeBusinessIntentV1Validator.IsSha256(intent.RequestHash)
            && CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(Compute(intent)),
                Convert.FromHexString(intent.RequestHash));
    }
}

public static class CloudEdgeBusinessCommitEnvelopeV1Validator
{
    public static bool IsValid(CloudEdgeBusinessCommitResultV1? result)
    {
        // Checks only the fields shared by every operation. Committed must be true even when
        // Outcome is already_applied, and CommittedAtUtc must carry DateTimeKind.Utc, so a
        // timestamp with Kind Unspecified or Local fails.
        return result is not null
            && result.Contract == "brisanex.cloud.business_commit_result"
            && result.SchemaVersion == CloudEdgeBusinessCommitContractV1.SchemaVersion
            && result.Capability == "commerce_loyalty_commit_result_v1"
            && result.OperationId != Guid.Empty
            && CloudEdgeBusinessIntentV1Validator.IsSha256(result.RequestHash)
            && !string.IsNullOrWhiteSpace(result.Operation)
            && result.Operation.Length <= 128
            && result.Committed
            && result.Outcome is "committed" or "already_applied"
            && result.CommittedAtUtc.Kind == DateTimeKind.Utc;
    }
}

public static class CloudEdgeBusinessCommitBindingV1
{
    public static bool Matches(
        CloudEdgeBusinessIntentV1 intent,
        CloudEdgeBusinessCommitResultV1 result)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(result);
        // Binds a result to its intent through the same OperationId, the same Operation string
        // compared ordinally, and request hashes whose decoded bytes are equal. Both hashes must
        // pass IsSha256 before they are decoded.
        return intent.OperationId == result.OperationId
            && string.Equals(intent.Operation, result.Operation, StringComparison.Ordinal)
            && CloudEdgeBusinessIntentV1Validator.IsSha256(intent.RequestHash)
            && CloudEdgeBusinessIntentV1Validator.IsSha256(result.RequestHash)
            && CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(intent.RequestHash),
                Convert.FromHexString(result.RequestHash));
    }
}

public static class CloudEdgeBusinessCommitResultV1Validator
{
    public static bool IsValid(CloudEdgeBusinessCommitResultV1? result)
    {
        // Envelope validation returns false for null, so the null-forgiving result! is only
        // reached with a non-null result.
        if (!CloudEdgeBusinessCommitEnvelopeV1Validator.IsValid(result)
            || !CloudEdgeBusinessIntentContractV1.IsKnownOperation(result!.Operation))
        {
            return false;
        }

        // purchase_product and purchase_play_entitlement accept only the committed outcome, while
        // claim_achievement_reward also accepts already_applied. Each branch requires the payloads
        // of the other operations to be null.
        return result.Operation switch
        {
            "purchase_product" =>
                result is
                {
                    // The nested property patterns also require PurchaseProduct to be non-null,
                    // which the amount and currency checks after the pattern rely on.
                    Outcome: "committed",
                    PurchaseProduct.OrderId: > 0,
                    PurchaseProduct.ProductId: > 0,
                    PurchaseProduct.Quantity: > 0,
                    PurchasePlayEntitlement: null,
                    AchievementReward: null,
                } &&
                result.PurchaseProduct.UnitAmount >= 0m &&
                result.PurchaseProduct.TotalAmount >= 0m &&
                !string.IsNullOrWhiteSpace(result.PurchaseProduct.Currency) &&
                CloudEdgeBusinessIntentV1Validator.IsSha256(result.PurchaseProduct.ProductRevision),
            "purchase_play_entitlement" =>
                result is
                {
                    Outcome: "committed",
                    PurchaseProduct: null,
                    PurchasePlayEntitlement: { OrderId: > 0, OrderItemId: > 0 } payment,
                    AchievementReward: null,
                } &&
                payment.PaidAmount >= 0m &&
                !string.IsNullOrWhiteSpace(payment.Currency) &&
                payment.EntitlementId != Guid.Empty &&
                payment.TariffId > 0 &&
                payment.TariffRevisionId != Guid.Empty &&
                !string.IsNullOrWhiteSpace(payment.Name),
            "claim_achievement_reward" =>
                result is
                {
                    // AchievementReward must be present with a positive AchievementId. Its
                    // AlreadyApplied flag must be true exactly when Outcome is already_applied, so
                    // a committed result that reports AlreadyApplied is rejected.
                    PurchaseProduct: null,
                    PurchasePlayEntitlement: null,
                    AchievementReward: { AchievementId: > 0 } reward,
                } &&
                !string.IsNullOrWhiteSpace(reward.RewardType) &&
                reward.RewardValue >= 0m &&
                reward.AlreadyApplied ==
                    (result.Outcome == "already_applied") &&
                reward.AppliedAtUtc.Kind == DateTimeKind.Utc,
            _ => false,
        };
    }

    public static bool IsValidForIntent(
        CloudEdgeBusinessIntentV1 intent,
        CloudEdgeBusinessCommitResultV1 result)
    {
        ArgumentNullException.ThrowIfNull(intent);
        ArgumentNullException.ThrowIfNull(result);
        // Structural validity and the binding are both checked before any payload field is
        // compared with the intent.
        if (!IsValid(result) || !CloudEdgeBusinessCommitBindingV1.Matches(intent, result))
        {
            return false;
        }

        // Each branch compares only identifiers the intent fixed. A product purchase compares
        // product id, quantity and revision (ignoring case), an entitlement compares tariff id and
        // tariff revision id, and a reward claim compares achievement id. An intent without the
        // payload for its own operation fails.
        return intent.Operation switch
        {
            "purchase_product" =>
                intent.PurchaseProduct is { } purchase
                && result.PurchaseProduct is { } payment
                && payment.ProductId == purchase.ProductId
                && payment.Quantity == purchase.Quantity
                && string.Equals(
                    payment.ProductRevision,
                    purchase.ProductRevision,
                    StringComparison.OrdinalIgnoreCase),
            "purchase_play_entitlement" =>
                intent.PurchasePlayEntitlement is { } tariffPurchase
                && result.PurchasePlayEntitlement is { } tariffPayment
                && tariffPayment.TariffId == tariffPurchase.TariffId
                && tariffPayment.TariffRevisionId == tariffPurchase.TariffRevisionId,
            "claim_achievement_reward" =>
                intent.ClaimAchievementReward is { } claim
                && result.AchievementReward is { } reward
                && reward.AchievementId == claim.AchievementId,
            _ => false,
        };
    }
}
