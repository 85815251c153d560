/*
 * Tests the player action contracts. Descriptors have an ActionId bound to their content and to
 * owner and authority fences. Requests built from them carry a request hash, results are checked
 * against their request, and entitlement action requests are checked against the capability
 * version they name. The TariffStart helper yields a valid request that each rule test alters.
 */
using Nexus.Shared.DTOs.CloudEdge;

namespace Nexus.Gateway.Tests.Shared;

public class PlayerActionTests
{
    private static readonly DateTime Now = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
    private static readonly Guid AuthorityEpoch = Guid.NewGuid();

    /// <summary>
    /// Builds a request from a tariff-start descriptor using owner epoch 2, the shared authority
    /// epoch and revision 3, the same fences the request expects. The optional change runs before
    /// the hash is computed, so altered requests still match their hash and any error comes from
    /// the validation rules.
    /// </summary>
    private static CloudEdgePlayerActionRequestV1 TariffStart(Action<CloudEdgePlayerActionRequestV1>? change = null)
    {
        // Because the action is offered, the 'ignored' blocker text is dropped, as the
        // null-blocker check in the descriptor test shows.
        var descriptor = PlayerActionDescriptorV1Factory.Create(PlayerActionKindsV1.TariffStart, true, "ignored", false,
            new() { TariffId = 3, TariffRevisionId = Guid.NewGuid() }, 2, AuthorityEpoch, 3);
        var request = new CloudEdgePlayerActionRequestV1
        {
            OperationId = Guid.NewGuid(),
            ActionId = descriptor.ActionId,
            ActionKind = descriptor.Kind,
            Subject = descriptor.Subject,
            WorkstationId = 7,
            OwnerUserId = 9,
            ExpectedOwnerEpoch = 2,
            ExpectedAuthorityEpoch = AuthorityEpoch,
            ExpectedAuthorityRevision = 3,
            ExpectedAuthSessionId = "auth-1",
            ProjectionVersion = new string('b', 64),
            CreatedAtUtc = Now,
            ExpiresAtUtc = Now.AddMinutes(2),
        };
        change?.Invoke(request);
        request.RequestHash = CloudEdgePlayerActionRequestHashV1.Compute(request);
        return request;
    }

    [Fact]
    public void An_offered_action_is_requested_and_its_replayed_result_accepted()
    {
        var request = TariffStart();
        Assert.Empty(CloudEdgePlayerActionRequestV1Validator.Validate(request));
        Assert.True(CloudEdgePlayerActionRequestHashV1.Matches(request));

        var result = new CloudEdgePlayerActionResultV1
        {
            OperationId = request.OperationId,
            RequestHash = request.RequestHash,
            ActionId = request.ActionId,
            ActionKind = request.ActionKind,
            Outcome = PlayerActionOutcomesV1.Replayed,
            DeliveryState = "Applied",
        };
        // A Replayed outcome echoing the request's id, hash and action passes. A lowercase outcome
        // and an uppercased hash each fail, so both compare by exact case.
        Assert.True(CloudEdgePlayerActionResultV1Validator.IsValidFor(request, result));
        result.Outcome = "rejected";
        Assert.False(CloudEdgePlayerActionResultV1Validator.IsValidFor(request, result));
        result.Outcome = PlayerActionOutcomesV1.Committed;
        result.RequestHash = request.RequestHash.ToUpperInvariant();
        Assert.False(CloudEdgePlayerActionResultV1Validator.IsValidFor(request, result));
    }

    [Fact]
    public void Descriptor_action_id_commits_to_its_content_and_authority()
    {
        var subject = new PlayerActionSubjectV1 { SessionId = 42 };
        // An action that is not offered becomes Blocked, and its blocker is trimmed from ' busy '
        // to 'busy'.
        var blocked = PlayerActionDescriptorV1Factory.Create(PlayerActionKindsV1.SessionLeave, false, " busy ", true, subject, 2, AuthorityEpoch, 3);
        Assert.Equal((PlayerActionBusinessStatesV1.Blocked, "busy"), (blocked.BusinessState, blocked.Blocker));
        // Recomputing with the same fences reproduces the ActionId; moving the revision from 3 to
        // 4 changes it.
        Assert.Equal(blocked.ActionId, PlayerActionDescriptorV1Factory.ComputeActionId(blocked, 2, AuthorityEpoch, 3));
        Assert.NotEqual(blocked.ActionId, PlayerActionDescriptorV1Factory.ComputeActionId(blocked, 2, AuthorityEpoch, 4));
        Assert.Null(PlayerActionDescriptorV1Factory.Create(PlayerActionKindsV1.SessionLeave, true, "busy", true, subject, 2, AuthorityEpoch, 3).Blocker);

        var request = TariffStart();
        // Changed after hashing, the revision no longer matches the stored hash.
        request.ExpectedAuthorityRevision = 4;
        Assert.False(CloudEdgePlayerActionRequestHashV1.Matches(request));
    }

    [Theory]
    [InlineData("leave", null)]
    [InlineData("logout-without-session", null)]
    [InlineData("start-with-session", "action_subject_invalid")]
    [InlineData("leave-without-session", "action_subject_invalid")]
    [InlineData("resume-empty-entitlement", "action_subject_invalid")]
    [InlineData("uppercase-action-id", "action_identity_invalid")]
    [InlineData("unknown-kind", "action_identity_invalid")]
    [InlineData("six-minutes", "execution_window_invalid")]
    [InlineData("no-auth-session", "authority_fence_invalid")]
    public void Request_rules(string fault, string? errorCode)
    {
        // The 'leave' case swaps the kind but keeps the tariff-start ActionId and still expects no
        // errors. Subjects must fit the kind: tariff start takes no session, leave needs one, and
        // resume refuses an empty entitlement id. A two-minute window passes but a six-minute one
        // does not, and a blank auth session breaks the authority fence.
        var request = TariffStart(r =>
        {
            switch (fault)
            {
                case "leave": (r.ActionKind, r.Subject) = (PlayerActionKindsV1.SessionLeave, new() { SessionId = 42 }); break;
                case "logout-without-session": (r.ActionKind, r.Subject) = (PlayerActionKindsV1.PlayerLogout, new()); break;
                case "start-with-session": r.Subject.SessionId = 42; break;
                case "leave-without-session": (r.ActionKind, r.Subject) = (PlayerActionKindsV1.SessionLeave, new()); break;
                case "resume-empty-entitlement": (r.ActionKind, r.Subject) = (PlayerActionKindsV1.EntitlementResume, new() { EntitlementId = Guid.Empty }); break;
                case "uppercase-action-id": r.ActionId = r.ActionId.ToUpperInvariant(); break;
                case "unknown-kind": r.ActionKind = "tariff.Start"; break;
                case "six-minutes": r.ExpiresAtUtc = Now.AddMinutes(6); break;
                case "no-auth-session": r.ExpectedAuthSessionId = " "; break;
            }
        });

        var errors = CloudEdgePlayerActionRequestV1Validator.Validate(request);
        if (errorCode is null) Assert.Empty(errors);
        else Assert.Contains(errorCode, errors);
    }

    /// <summary>
    /// Each row yields exactly one error or none. v1 allows leave_forfeit but not session.leave,
    /// and v2 the reverse. Resume must not carry a session, end_metered must carry one, and -1 is
    /// refused. v3 is an unknown version and leave_later an unknown kind.
    /// </summary>
    [Theory]
    [InlineData("player_entitlement_actions_v1", "session.leave_forfeit", 42L, null)]
    [InlineData("player_entitlement_actions_v1", "entitlement.resume", null, null)]
    [InlineData("player_entitlement_actions_v2", "session.leave", 42L, null)]
    [InlineData("player_entitlement_actions_v2", "session.leave_forfeit", 42L, "action_capability_invalid")]
    [InlineData("player_entitlement_actions_v1", "session.leave", 42L, "action_capability_invalid")]
    [InlineData("player_entitlement_actions_v1", "entitlement.resume", 42L, "session_identity_invalid")]
    [InlineData("player_entitlement_actions_v1", "session.end_metered", null, "session_identity_invalid")]
    [InlineData("player_entitlement_actions_v1", "session.pause_and_leave", -1L, "session_identity_invalid")]
    [InlineData("player_entitlement_actions_v3", "entitlement.resume", null, "version_invalid")]
    [InlineData("player_entitlement_actions_v1", "session.leave_later", null, "action_identity_invalid")]
    public void Entitlement_action_is_checked_against_its_capability_and_session(string capability, string kind, long? sessionId, string? errorCode)
    {
        var request = new CloudEdgePlayerEntitlementActionRequestV1
        {
            Capability = capability,
            OperationId = Guid.NewGuid(),
            ActionKind = kind,
            EntitlementId = Guid.NewGuid(),
            SessionId = sessionId,
            ExpectedAuthorityEpoch = Guid.NewGuid(),
            ExpectedAuthorityRevision = 3,
            ExpectedOwnerEpoch = 2,
            ExpectedAuthSessionId = "auth-1",
            PortfolioVersion = new string('f', 64),
        };

        var errors = CloudEdgePlayerEntitlementActionRequestV1Validator.Validate(request);
        Assert.Equal(errorCode is null ? [] : new[] { errorCode }, errors);
    }
}
