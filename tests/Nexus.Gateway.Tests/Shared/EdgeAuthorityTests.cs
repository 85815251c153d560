/*
 * Exercises the authority V2 contracts between edge and cloud: an edge intent with its request
 * hash, the cloud commit result, and the edge's reported state. Helpers build a valid intent and a
 * valid report. Each rule test then breaks one field and expects the matching validator error
 * code.
 */
using Nexus.Shared.DTOs.AuthorityV2;

namespace Nexus.Gateway.Tests.Shared;

public class EdgeAuthorityTests
{
    private static readonly DateTime Now = new(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
    private static readonly Guid Epoch = Guid.NewGuid();
    private static readonly string Hash = "sha256:" + new string('a', 64);

    /// <summary>
    /// Builds a valid stop intent. RequestHash is computed last, after every field is set, so
    /// Matches holds until a hashed field changes.
    /// </summary>
    private static EdgeIntentV1 Stop()
    {
        var intent = new EdgeIntentV1
        {
            OperationId = Guid.NewGuid(),
            IdempotencyKey = "stop-1",
            ClubId = 1,
            Resource = new() { ResourceId = "ws:7" },
            ExpectedAuthority = new() { Epoch = Epoch, Revision = 3 },
            Actor = new() { Kind = "User", ActorId = "9", Channel = "shell" },
            OperationKind = EdgeIntentOperationKindsV1.Stop,
            Payload = new() { SessionId = 42 },
            CreatedAtUtc = Now,
        };
        intent.RequestHash = EdgeIntentRequestHashV1.Compute(intent);
        return intent;
    }

    /// <summary>
    /// A valid report in which persisted revision 5 is ahead of applied revision 4 in the same
    /// epoch. The two hashes differ in form, one prefixed and lowercase, one bare and uppercase,
    /// and the validator accepts both.
    /// </summary>
    private static EdgeReportedStateV1 Report() => new()
    {
        ClubId = 1,
        Resource = new() { ResourceId = "ws:7" },
        EndpointId = "gateway-1",
        InstallationId = "install-1",
        BootId = "boot-1",
        ReportedAtUtc = Now,
        Connectivity = "Online",
        LastPersistedAuthority = new() { Epoch = Epoch, Revision = 5, PayloadHash = Hash },
        LastAppliedAuthority = new() { Epoch = Epoch, Revision = 4, PayloadHash = new string('A', 64) },
        EffectiveAccess = "Active",
        Capabilities = [AuthorityV2Capabilities.ReportedStateV1],
    };

    [Fact]
    public void Edge_intent_commit_result_and_reported_state_validate()
    {
        var intent = Stop();
        Assert.Empty(EdgeIntentV1Validator.Validate(intent));
        Assert.True(EdgeIntentRequestHashV1.Matches(intent));

        // A committed result carries its decision, a commit time and an Applied delivery state.
        var commit = new CloudCommitResultV1
        {
            OperationId = intent.OperationId,
            Outcome = CloudCommitOutcomesV1.Committed,
            CommittedAtUtc = Now,
            Decisions = [new() { Resource = new() { ResourceId = "ws:7" }, DecisionId = Guid.NewGuid(), AuthorityEpoch = Epoch, Revision = 4, PayloadHash = Hash }],
            Delivery = new() { State = AuthorityDeliveryStatesV1.Applied, ObservedAtUtc = Now },
        };
        Assert.Empty(CloudCommitResultV1Validator.Validate(commit));
        Assert.Empty(EdgeReportedStateV1Validator.Validate(Report()));
    }

    [Fact]
    public void Request_hash_covers_the_request_but_not_its_time_or_correlation()
    {
        var intent = Stop();
        (intent.CreatedAtUtc, intent.CorrelationId) = (Now.AddMinutes(1), "trace-1");
        // CreatedAtUtc and CorrelationId are outside the hash, so changing them keeps the match.
        Assert.True(EdgeIntentRequestHashV1.Matches(intent));

        // Null and false hash differently, so setting the flag to false breaks the match.
        intent.Payload.RemainderLossAcknowledged = false;
        Assert.False(EdgeIntentRequestHashV1.Matches(intent));
        intent.Payload.RemainderLossAcknowledged = null;
        intent.Payload.SessionId = 43;
        Assert.False(EdgeIntentRequestHashV1.Matches(intent));
        // A null hash never matches.
        intent.RequestHash = null!;
        Assert.False(EdgeIntentRequestHashV1.Matches(intent));
    }

    [Theory]
    [InlineData("no-fence", "authority_fence_required")]
    [InlineData("revision-without-epoch", "expected_authority_invalid")]
    [InlineData("anonymous-user", "actor_invalid")]
    [InlineData("kind-case", "operation_kind_invalid")]
    [InlineData("add-time-without-minutes", "payload_invalid")]
    [InlineData("unspecified-time", "created_at_invalid")]
    [InlineData("bare-hash", "operation_identity_invalid")]
    public void Edge_intent_rules(string fault, string errorCode)
    {
        var intent = Stop();
        // Assert.Contains tolerates other errors, so each case checks a single rule. The lowercase
        // 'stop' shows that kinds compare by exact case, and a hash stripped of its 'sha256:'
        // prefix is refused.
        switch (fault)
        {
            case "no-fence": intent.ExpectedAuthority = new(); break;
            case "revision-without-epoch": intent.ExpectedAuthority.Epoch = null; break;
            case "anonymous-user": intent.Actor.ActorId = null; break;
            case "kind-case": intent.OperationKind = "stop"; break;
            case "add-time-without-minutes": intent.OperationKind = EdgeIntentOperationKindsV1.AddTime; break;
            // A DateTime of Unspecified kind is refused for CreatedAtUtc.
            case "unspecified-time": intent.CreatedAtUtc = DateTime.SpecifyKind(Now, DateTimeKind.Unspecified); break;
            case "bare-hash": intent.RequestHash = intent.RequestHash["sha256:".Length..]; break;
        }

        Assert.Contains(errorCode, EdgeIntentV1Validator.Validate(intent));
    }

    [Theory]
    [InlineData("rejected", null)]
    [InlineData("committed-without-decision", "commit_shape_invalid")]
    [InlineData("rejected-with-time", "commit_shape_invalid")]
    [InlineData("outcome-case", "outcome_invalid")]
    [InlineData("delivery-case", "delivery_invalid")]
    public void Commit_result_shape_rules(string fault, string? errorCode)
    {
        // The unmodified result, with only an id and a rejection code, is valid. Each fault must
        // yield exactly one error, since the whole list is compared.
        var result = new CloudCommitResultV1 { OperationId = Guid.NewGuid(), Rejection = new() { Code = "stale_authority" } };
        switch (fault)
        {
            // A commit must carry a decision, and a rejection must carry no commit time.
            case "committed-without-decision": (result.Outcome, result.CommittedAtUtc, result.Rejection) = ("Committed", Now, null); break;
            case "rejected-with-time": result.CommittedAtUtc = Now; break;
            case "outcome-case": result.Outcome = "rejected"; break;
            case "delivery-case": result.Delivery.State = "applied"; break;
        }

        Assert.Equal(errorCode is null ? [] : new[] { errorCode }, CloudCommitResultV1Validator.Validate(result));
    }

    [Theory]
    [InlineData("applied-ahead", "reported_revision_invalid")]
    [InlineData("rendered-without-applied", "reported_revision_invalid")]
    [InlineData("mixed-epochs", "reported_revision_invalid")]
    [InlineData("no-revision", "reported_revision_invalid")]
    [InlineData("workstation-zero", "endpoint_identity_invalid")]
    [InlineData("no-capability", "reported_metadata_invalid")]
    [InlineData("access-case", "effective_state_invalid")]
    public void Reported_state_rules(string fault, string errorCode)
    {
        var report = Report();
        // Each fault yields exactly one code. Applied above persisted (6 over 5), rendered without
        // applied, differing epochs and no revision at all are each a revision fault.
        switch (fault)
        {
            case "applied-ahead": report.LastAppliedAuthority!.Revision = 6; break;
            case "rendered-without-applied": (report.LastRenderedAuthority, report.LastAppliedAuthority) = (report.LastAppliedAuthority, null); break;
            case "mixed-epochs": report.LastAppliedAuthority!.Epoch = Guid.NewGuid(); break;
            case "no-revision": (report.LastPersistedAuthority, report.LastAppliedAuthority) = (null, null); break;
            // Workstation id 0 is refused as an endpoint identity.
            case "workstation-zero": report.Resource.ResourceId = "ws:0"; break;
            case "no-capability": report.Capabilities = ["reported_state"]; break;
            case "access-case": report.EffectiveAccess = "active"; break;
        }

        Assert.Equal(new[] { errorCode }, EdgeReportedStateV1Validator.Validate(report));
    }

    [Fact]
    public void Workstation_ids_and_hashes_normalize()
    {
        // Ids need the 'ws:' prefix; a bare number fails.
        Assert.True(EdgeReportedStateV1Validator.TryParseWorkstationId("ws:12", out var id));
        Assert.Equal(12, id);
        Assert.False(EdgeReportedStateV1Validator.TryParseWorkstationId("12", out id));
        // A prefixed lowercase hash and a bare uppercase one normalize to the same value.
        Assert.Equal(EdgeReportedStateV1Validator.NormalizeHash(Hash), EdgeReportedStateV1Validator.NormalizeHash(new string('A', 64)));
    }
}
