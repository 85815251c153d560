/*
 * Checks a business intent and returns each rule it breaks as an error code, where an empty list
 * means the intent passed. Validate runs the envelope checks in turn, each adding at most one
 * code, and then calls ValidateTypedPayload, so one call can return several codes.
 */
namespace Nexus.Shared.DTOs.CloudEdge;

public static class CloudEdgeBusinessIntentV1Validator
{
    public static IReadOnlyList<string> Validate(CloudEdgeBusinessIntentV1? intent)
    {
        var errors = new List<string>();
        // A null intent returns at once with only this code, because none of the later checks can
        // run without an intent.
        if (intent is null)
        {
            errors.Add("intent_required");
            return errors;
        }
        if (intent.Contract != CloudEdgeBusinessIntentContractV1.ContractName ||
            intent.SchemaVersion != CloudEdgeBusinessIntentContractV1.SchemaVersion ||
            intent.Capability != CloudEdgeBusinessIntentContractV1.Capability)
            errors.Add("contract_invalid");
        if (intent.OperationId == Guid.Empty) errors.Add("operation_id_required");
        // The key is trimmed before the comparison, but the 256 limit applies to the untrimmed
        // length. An operation id in uppercase with spaces around it still passes.
        if (string.IsNullOrWhiteSpace(intent.IdempotencyKey) ||
            intent.IdempotencyKey.Length > 256 ||
            !string.Equals(
                intent.IdempotencyKey.Trim(),
                CloudEdgeBusinessIntentContractV1.BuildIdempotencyKey(intent.OperationId),
                StringComparison.OrdinalIgnoreCase))
            errors.Add("idempotency_key_invalid");
        if (!IsSha256(intent.RequestHash)) errors.Add("request_hash_invalid");
        if (!CloudEdgeBusinessIntentContractV1.IsKnownOperation(intent.Operation)) errors.Add("operation_invalid");
        if (intent.WorkstationId <= 0 ||
            intent.ExpectedOwnerEpoch <= 0 ||
            intent.ExpectedAuthorityEpoch == Guid.Empty ||
            intent.ExpectedAuthorityRevision <= 0)
            errors.Add("authority_fence_invalid");
        // Both times must be UTC-kind, expiry must come after creation, and the span may not
        // exceed 24 hours. For example, created 10:00 and expiring 10:00 the next day passes, but
        // expiring 10:01 fails.
        if (intent.CreatedAtUtc == default || intent.ExpiresAtUtc == default ||
            intent.CreatedAtUtc.Kind != DateTimeKind.Utc ||
            intent.ExpiresAtUtc.Kind != DateTimeKind.Utc ||
            intent.ExpiresAtUtc <= intent.CreatedAtUtc ||
            intent.ExpiresAtUtc - intent.CreatedAtUtc > CloudEdgeBusinessIntentContractV1.MaximumLifetime)
            errors.Add("execution_window_invalid");

        ValidateTypedPayload(intent, errors);
        return errors;
    }

    /// <summary>
    /// Null fails because the null-propagated length never equals 64. Hex digits of either case are
    /// accepted.
    /// </summary>
    public static bool IsSha256(string? value) => value?.Length == 64 && value.All(Uri.IsHexDigit);

    private static void ValidateTypedPayload(CloudEdgeBusinessIntentV1 intent, ICollection<string> errors)
    {
        var payloadCount = (intent.PurchaseProduct is null ? 0 : 1)
            + (intent.PurchasePlayEntitlement is null ? 0 : 1)
            + (intent.ClaimAchievementReward is null ? 0 : 1)
            + (intent.SpinLoyalty is null ? 0 : 1);
        // If there is no payload or more than one, only this code is added and the
        // operation-specific checks are skipped.
        if (payloadCount != 1)
        {
            errors.Add("typed_payload_invalid");
            return;
        }

        // An unknown operation matches no case and adds nothing here, since operation_invalid was
        // already recorded. A payload set for a different operation leaves the expected property
        // null, so that case's check fails.
        switch (intent.Operation)
        {
            case CloudEdgeBusinessIntentContractV1.PurchaseProductOperation:
                if (intent.PurchaseProduct is not { ProductId: > 0, Quantity: >= 1 and <= 100 }
                    || !IsSha256(intent.PurchaseProduct.ProductRevision))
                    errors.Add("purchase_payload_invalid");
                break;
            case CloudEdgeBusinessIntentContractV1.PurchasePlayEntitlementOperation:
                if (intent.PurchasePlayEntitlement is not { TariffId: > 0 }
                    || intent.PurchasePlayEntitlement.TariffRevisionId == Guid.Empty)
                    errors.Add("play_entitlement_purchase_payload_invalid");
                break;
            case CloudEdgeBusinessIntentContractV1.ClaimAchievementRewardOperation:
                if (intent.ClaimAchievementReward?.AchievementId is not > 0)
                    errors.Add("reward_claim_payload_invalid");
                break;
            case CloudEdgeBusinessIntentContractV1.SpinLoyaltyOperation:
                if (string.IsNullOrWhiteSpace(intent.SpinLoyalty?.ProgramId)
                    || intent.SpinLoyalty.ProgramId.Length > 128
                    || !IsSha256(intent.SpinLoyalty.ProgramRevision))
                    errors.Add("spin_payload_invalid");
                break;
        }
    }
}
