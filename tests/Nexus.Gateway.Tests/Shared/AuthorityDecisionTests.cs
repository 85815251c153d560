/*
 * Tests the validators of two authority contracts. Signed builds a valid canonical decision, lets
 * a case change it, then fingerprints it, so rule breaks are checked against a matching hash. The
 * delivery ack cases each start from a valid ack, change one field and expect exactly one error
 * code.
 */
using Nexus.Shared.DTOs.AuthorityV2;

namespace Nexus.Gateway.Tests.Shared;

public class AuthorityDecisionTests
{
    /// <summary>
    /// A fixed UTC instant keeps the issue time and the deadlines reproducible across runs.
    /// </summary>
    private static readonly DateTime Now = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

    private static CanonicalAuthorityDecisionV1 Signed(Action<CanonicalAuthorityDecisionV1>? change = null)
    {
        var decision = new CanonicalAuthorityDecisionV1
        {
            ClubId = 1,
            Resource = new() { ResourceId = "ws:7" },
            Authority = new() { Epoch = Guid.NewGuid(), Revision = 3, DecisionId = Guid.NewGuid(), IssuedAtUtc = Now },
            Subject = new() { Kind = "Player", OwnerUserId = 9, OwnerEpoch = 2, AuthSessionId = "auth-1" },
            Access = new() { State = "Active", Reason = "TariffStarted" },
            Session = new() { SessionId = 42, Lifecycle = "Active", EntitlementId = Guid.NewGuid().ToString() },
            Billing = new() { Mode = "Prepaid", TimerMode = "FixedDeadline", EnforcementDeadlineUtc = Now.AddHours(1) },
        };
        change?.Invoke(decision);
        // Hashing after the change means a faulty decision still carries a correct hash, so a rule
        // error shows up instead of a hash mismatch.
        decision.Authority.PayloadHash = CanonicalAuthorityDecisionV1Fingerprint.Compute(decision);
        return decision;
    }

    [Fact]
    public void A_signed_decision_validates_and_any_later_change_breaks_its_hash()
    {
        var decision = Signed();
        // The fingerprint is "sha256:" followed by 64 lowercase hex digits.
        Assert.Matches("^sha256:[0-9a-f]{64}$", decision.Authority.PayloadHash);
        Assert.Empty(CanonicalAuthorityDecisionV1Validator.Validate(decision));

        decision.Billing.EnforcementDeadlineUtc = Now.AddHours(2);
        // Editing a field after signing yields only payload_hash_invalid, since the decision's
        // other rules still hold.
        Assert.Equal(new[] { "payload_hash_invalid" }, CanonicalAuthorityDecisionV1Validator.Validate(decision));
        Assert.Equal(new[] { "decision_required" }, CanonicalAuthorityDecisionV1Validator.Validate(null));
    }

    [Theory]
    [InlineData("restrictions-order", "restrictions_not_canonical")]
    [InlineData("restriction-unknown", "restrictions_invalid")]
    [InlineData("paused", "paused_session_not_allowed")]
    [InlineData("guest-with-owner", "subject_invalid")]
    [InlineData("guest-releasing", "ownerless_continuity_invalid")]
    [InlineData("locked-with-session", "access_state_derivation_invalid")]
    [InlineData("deadline-without-timer", "unexpected_enforcement_deadline")]
    [InlineData("local-issue-time", "authority_identity_invalid")]
    [InlineData("empty-entitlement", "session_invalid")]
    [InlineData("billing-without-session", "inactive_billing_invalid")]
    public void Decision_rules(string fault, string errorCode)
    {
        var decision = Signed(d =>
        {
            switch (fault)
            {
                // Security before Balance is not the canonical order. The state is set to
                // Restricted so restrictions and access state still agree.
                case "restrictions-order": (d.Restrictions, d.Access.State) = (["Security", "Balance"], "Restricted"); break;
                case "restriction-unknown": d.Restrictions = ["Noise"]; break;
                case "paused": d.Session!.Lifecycle = "Paused"; break;
                case "guest-with-owner": d.Subject.Kind = "Guest"; break;
                // A guest with no owner id but a release-previous-owner continuity policy is
                // refused, while the plain guest case fails on the owner id still set from the
                // base decision.
                case "guest-releasing": (d.Subject, d.Continuity.Policy) = (new() { Kind = "Guest", OwnerEpoch = 2 }, "ReleasePreviousOwner"); break;
                case "locked-with-session": d.Access.State = "Locked"; break;
                case "deadline-without-timer": d.Billing.TimerMode = "CloudMetered"; break;
                case "local-issue-time": d.Authority.IssuedAtUtc = DateTime.SpecifyKind(Now, DateTimeKind.Local); break;
                case "empty-entitlement": d.Session!.EntitlementId = Guid.Empty.ToString(); break;
                // Dropping the session while prepaid fixed-deadline billing remains gives
                // inactive_billing_invalid.
                case "billing-without-session": (d.Session, d.Access.State) = (null, "AwaitingTariff"); break;
            }
        });

        // Contains, not Equal, because one change may break more than one rule.
        Assert.Contains(errorCode, CanonicalAuthorityDecisionV1Validator.Validate(decision));
    }

    [Theory]
    [InlineData(null, null)]
    [InlineData("uppercase-prefixed-hash", null)]
    [InlineData("short-hash", "hash_invalid")]
    [InlineData("stage-case", "status_invalid")]
    [InlineData("unspecified-time", "status_invalid")]
    [InlineData("no-endpoint", "identity_invalid")]
    [InlineData("schema-2", "contract_invalid")]
    public void Delivery_ack_rules(string? fault, string? errorCode)
    {
        // The base ack uses a bare 64-character lowercase hash with no prefix, and the null case
        // expects no errors for it.
        var ack = new AuthorityDeliveryAckV1
        {
            DeliveryId = Guid.NewGuid(),
            EndpointId = "gateway-1",
            AuthorityEpoch = Guid.NewGuid(),
            Revision = 3,
            DecisionId = Guid.NewGuid(),
            PayloadHash = new string('a', 64),
            Stage = AuthorityDeliveryAckStagesV1.Persisted,
            OccurredAtUtc = Now,
        };
        switch (fault)
        {
            // A "sha256:" prefix with uppercase hex is still accepted, while 63 hex digits give
            // hash_invalid.
            case "uppercase-prefixed-hash": ack.PayloadHash = "sha256:" + new string('A', 64); break;
            case "short-hash": ack.PayloadHash = "sha256:" + new string('a', 63); break;
            // Both a stage spelled otherwise than the contract constant and a time of Unspecified
            // kind give status_invalid.
            case "stage-case": ack.Stage = "Persisted"; break;
            case "unspecified-time": ack.OccurredAtUtc = DateTime.SpecifyKind(Now, DateTimeKind.Unspecified); break;
            case "no-endpoint": ack.EndpointId = " "; break;
            // Any schema version other than the default is reported as contract_invalid.
            case "schema-2": ack.SchemaVersion = 2; break;
        }

        // Equal on the whole list means each case must produce exactly one error code, or none.
        Assert.Equal(errorCode is null ? [] : new[] { errorCode }, AuthorityDeliveryAckV1Validator.Validate(ack));
    }
}
