/*
 * Three immutable records that describe one activation: a detailed journal, a short receipt for a
 * candidate, and a final result. They share the plan and transaction identifiers and the candidate
 * release identity, so a receipt or result can be matched back to its journal. Their properties
 * are init-only, so an instance is changed only by copying it with a with-expression. Two
 * instances compare equal when all their property values are equal.
 */
using System;

namespace Nexus.Gateway.Core.RuntimeHost
{
    public sealed record GatewayRuntimeActivationJournal
    {
        /// <summary>
        /// Every required property must be set in the object initializer, or the code does not
        /// compile. Nullable members such as Previous, ChildProcessId and HealthEvidence may be
        /// left null.
        /// </summary>
        public required int SchemaVersion { get; init; }
        public required int RuntimeHostApi { get; init; }
        public required Guid TransactionId { get; init; }
        public required Guid PlanId { get; init; }
        public required int Attempt { get; init; }
        public required int RollbackAttempt { get; init; }
        public required GatewayRuntimeActivationPhase Phase { get; init; }
        public required GatewayRuntimeReleaseIdentity Current { get; init; }
        public required GatewayRuntimeReleaseIdentity Candidate { get; init; }
        public GatewayRuntimeReleaseIdentity? Previous { get; init; }
        public required Guid ExpectedDatabaseInstanceId { get; init; }
        public required int ExpectedDatabaseSchemaMin { get; init; }
        public required int ExpectedDatabaseSchemaMax { get; init; }
        public required long PointerGeneration { get; init; }
        public required long AccumulatedHealthyMilliseconds { get; init; }
        public int? ChildProcessId { get; init; }
        public DateTimeOffset? ChildProcessStartedAtUtc { get; init; }
        public GatewayRuntimeHealthEvidence? HealthEvidence { get; init; }
        public required DateTimeOffset StartedAtUtc { get; init; }
        public required DateTimeOffset PhaseUpdatedAtUtc { get; init; }
        public string? TerminalErrorCode { get; init; }
        public required bool RollbackPerformed { get; init; }
    }

    public sealed record GatewayRuntimeCandidateReceipt
    {
        /// <summary>
        /// The receipt repeats PlanId, TransactionId and Candidate from the journal, but keeps only
        /// one phase and an acceptance time.
        /// </summary>
        public required int SchemaVersion { get; init; }
        public required Guid PlanId { get; init; }
        public required Guid TransactionId { get; init; }
        public required GatewayRuntimeActivationPhase Phase { get; init; }
        public required GatewayRuntimeReleaseIdentity Candidate { get; init; }
        public required DateTimeOffset AcceptedAtUtc { get; init; }
    }

    public sealed record GatewayRuntimeActivationResult
    {
        public required int SchemaVersion { get; init; }
        public required Guid PlanId { get; init; }
        public required Guid TransactionId { get; init; }
        public required GatewayRuntimeReleaseIdentity Candidate { get; init; }
        public required GatewayRuntimeActivationResultOutcome Outcome { get; init; }
        public required bool RollbackPerformed { get; init; }
        public string? TerminalErrorCode { get; init; }
        public required DateTimeOffset CompletedAtUtc { get; init; }
        /// <summary>
        /// AcknowledgedAtUtc is the only optional timestamp in the result, and it stays null unless
        /// a copy sets it.
        /// </summary>
        public DateTimeOffset? AcknowledgedAtUtc { get; init; }
    }
}
