/*
 * Holds the result of a player action and decides whether that result answers a given request.
 */
namespace Nexus.Shared.DTOs.CloudEdge;

public sealed class CloudEdgePlayerActionResultV1
{
    public Guid OperationId { get; set; }
    public string RequestHash { get; set; } = string.Empty;
    public string ActionId { get; set; } = string.Empty;
    public string ActionKind { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public string DeliveryState { get; set; } = string.Empty;
    public long? SessionId { get; set; }
    public Guid? EntitlementId { get; set; }
}

public static class CloudEdgePlayerActionResultV1Validator
{
    /// <summary>
    /// Accepts only a non-null result whose operation id, request hash, action id and kind equal
    /// the request's under ordinal, case-sensitive comparison. Its outcome must count as committed
    /// and its delivery state must not be blank.
    /// </summary>
    public static bool IsValidFor(CloudEdgePlayerActionRequestV1 request, CloudEdgePlayerActionResultV1? result) =>
        result is not null && result.OperationId == request.OperationId
            && string.Equals(result.RequestHash, request.RequestHash, StringComparison.Ordinal)
            && string.Equals(result.ActionId, request.ActionId, StringComparison.Ordinal)
            && string.Equals(result.ActionKind, request.ActionKind, StringComparison.Ordinal)
            && PlayerActionOutcomesV1.IsCommitted(result.Outcome)
            && !string.IsNullOrWhiteSpace(result.DeliveryState);
}
