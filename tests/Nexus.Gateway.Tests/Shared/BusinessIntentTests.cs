/*
 * Tests the cloud-edge business intent contract: its validator, its request hash, and how a commit
 * result binds to an intent. Purchase builds a valid product purchase intent and lets a case
 * change it. It then computes the request hash, so each case fails only on the rule it targets.
 * Committed builds a matching committed result for an intent, which a test may alter before
 * validating.
 */
using Nexus.Shared.DTOs.CloudEdge;

namespace Nexus.Gateway.Tests.Shared;

public class BusinessIntentTests
{
    private static readonly DateTime Now = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
    /// <summary>
    /// A 64-character lowercase hex product revision, reused by the intent and the commit result.
    /// </summary>
    private static readonly string Revision = new('c', 64);

    private static CloudEdgeBusinessIntentV1 Purchase(Action<CloudEdgeBusinessIntentV1>? change = null)
    {
        var operationId = Guid.NewGuid();
        var intent = new CloudEdgeBusinessIntentV1
        {
            OperationId = operationId,
            IdempotencyKey = " " + CloudEdgeBusinessIntentContractV1.BuildIdempotencyKey(operationId).ToUpperInvariant(),
            WorkstationId = 7,
            ExpectedOwnerEpoch = 2,
            ExpectedAuthorityEpoch = Guid.NewGuid(),
            ExpectedAuthorityRevision = 3,
            Operation = CloudEdgeBusinessIntentContractV1.PurchaseProductOperation,
            CreatedAtUtc = Now,
            ExpiresAtUtc = Now.AddHours(1),
            PurchaseProduct = new() { ProductId = 5, ProductRevision = Revision, Quantity = 2 },
        };
        change?.Invoke(intent);
        // The hash is computed after the change, so rule cases are not masked by a hash mismatch.
        intent.RequestHash = CloudEdgeBusinessIntentRequestHashV1.Compute(intent);
        return intent;
    }

    private static CloudEdgeBusinessCommitResultV1 Committed(CloudEdgeBusinessIntentV1 intent) => new()
    {
        Contract = CloudEdgeBusinessCommitContractV1.ContractName,
        SchemaVersion = 1,
        Capability = CloudEdgeBusinessCommitContractV1.Capability,
        OperationId = intent.OperationId,
        RequestHash = intent.RequestHash,
        Operation = intent.Operation,
        Committed = true,
        Outcome = CloudEdgeBusinessCommitContractV1.CommittedOutcome,
        CommittedAtUtc = Now,
        PurchaseProduct = new() { OrderId = 1, ProductId = 5, Quantity = 2, UnitAmount = 1.5m, TotalAmount = 3m, Currency = "EUR", ProductRevision = Revision.ToUpperInvariant() },
    };

    [Fact]
    public void A_purchase_intent_validates_and_its_commit_result_binds_to_it()
    {
        var intent = Purchase();
        Assert.Empty(CloudEdgeBusinessIntentV1Validator.Validate(intent));
        Assert.True(CloudEdgeBusinessIntentRequestHashV1.Matches(intent));
        Assert.True(CloudEdgeBusinessCommitResultV1Validator.IsValidForIntent(intent, Committed(intent)));

        var otherHash = Committed(intent);
        otherHash.RequestHash = new string('d', 64);
        // A result is bound to its intent through the request hash and the purchase details: a
        // different hash or quantity fails.
        Assert.False(CloudEdgeBusinessCommitResultV1Validator.IsValidForIntent(intent, otherHash));
        var otherQuantity = Committed(intent);
        otherQuantity.PurchaseProduct!.Quantity = 3;
        Assert.False(CloudEdgeBusinessCommitResultV1Validator.IsValidForIntent(intent, otherQuantity));
        var replay = Committed(intent);
        replay.Outcome = CloudEdgeBusinessCommitContractV1.AlreadyAppliedOutcome;
        // An already-applied outcome on a product purchase fails IsValid even before any intent is
        // compared.
        Assert.False(CloudEdgeBusinessCommitResultV1Validator.IsValid(replay));
    }

    [Fact]
    public void Request_hash_refuses_a_changed_intent_and_ignores_a_foreign_entitlement_payload()
    {
        var intent = Purchase();
        intent.PurchaseProduct!.Quantity = 3;
        // Editing the intent after hashing, or replacing the hash with a malformed value, makes
        // Matches false.
        Assert.False(CloudEdgeBusinessIntentRequestHashV1.Matches(intent));
        intent.RequestHash = "not-a-hash";
        Assert.False(CloudEdgeBusinessIntentRequestHashV1.Matches(intent));

        var plain = Purchase();
        plain.PurchasePlayEntitlement = new() { TariffId = 4 };
        // A payload for another operation is not part of the hash, so attaching one leaves the
        // match intact. Switching the operation to that payload's kind changes the hash and breaks
        // it.
        Assert.True(CloudEdgeBusinessIntentRequestHashV1.Matches(plain));
        plain.Operation = CloudEdgeBusinessIntentContractV1.PurchasePlayEntitlementOperation;
        Assert.False(CloudEdgeBusinessIntentRequestHashV1.Matches(plain));
    }

    [Theory]
    [InlineData("window-24h", null)]
    [InlineData("window-24h-1m", "execution_window_invalid")]
    [InlineData("local-time", "execution_window_invalid")]
    [InlineData("two-payloads", "typed_payload_invalid")]
    [InlineData("quantity-101", "purchase_payload_invalid")]
    [InlineData("other-key", "idempotency_key_invalid")]
    [InlineData("operation-case", "operation_invalid")]
    [InlineData("no-owner-epoch", "authority_fence_invalid")]
    [InlineData("spin-without-program", "spin_payload_invalid")]
    public void Intent_rules(string fault, string? errorCode)
    {
        var intent = Purchase(i =>
        {
            switch (fault)
            {
                // The execution window may be exactly 24 hours, and one more minute is refused.
                case "window-24h": i.ExpiresAtUtc = Now.AddHours(24); break;
                case "window-24h-1m": i.ExpiresAtUtc = Now.AddHours(24).AddMinutes(1); break;
                case "local-time": i.CreatedAtUtc = Now.ToLocalTime(); break;
                case "two-payloads": i.ClaimAchievementReward = new() { AchievementId = 1 }; break;
                // The base quantity of 2 is accepted and 101 is refused.
                case "quantity-101": i.PurchaseProduct!.Quantity = 101; break;
                // A random key not derived from the operation id is refused even though it is well
                // formed.
                case "other-key": i.IdempotencyKey = Guid.NewGuid().ToString(); break;
                case "operation-case": i.Operation = "Purchase_Product"; break;
                case "no-owner-epoch": i.ExpectedOwnerEpoch = 0; break;
                // "spin_loyalty" passes as an operation, and the error is on the payload, which
                // has a revision but no program.
                case "spin-without-program": (i.Operation, i.PurchaseProduct, i.SpinLoyalty) = ("spin_loyalty", null, new() { ProgramRevision = Revision }); break;
            }
        });

        Assert.Equal(errorCode is null ? [] : new[] { errorCode }, CloudEdgeBusinessIntentV1Validator.Validate(intent));
    }

    [Theory]
    [InlineData("committed", false, true)]
    [InlineData("already_applied", true, true)]
    [InlineData("already_applied", false, false)]
    [InlineData("committed", true, false)]
    public void A_reward_claim_result_must_agree_on_already_applied(string outcome, bool alreadyApplied, bool valid)
    {
        // A claim intent replaces the purchase payload with a reward payload before hashing.
        var intent = Purchase(i => (i.Operation, i.PurchaseProduct, i.ClaimAchievementReward) =
            (CloudEdgeBusinessIntentContractV1.ClaimAchievementRewardOperation, null, new() { AchievementId = 8 }));
        var result = Committed(intent);
        result.Outcome = outcome;
        result.PurchaseProduct = null;
        result.AchievementReward = new() { AchievementId = 8, RewardType = "bonus", RewardValue = 5m, AlreadyApplied = alreadyApplied, AppliedAtUtc = Now };

        // For reward claims, a "committed" outcome needs AlreadyApplied false and
        // "already_applied" needs it true. Either mismatch is invalid.
        Assert.Equal(valid, CloudEdgeBusinessCommitResultV1Validator.IsValidForIntent(intent, result));
    }
}
