/*
 * Gives the contract version, a 250-item per-request cap and the capability header for
 * batch-reconciling session presentations.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nexus.Shared.DTOs;

public static class SessionPresentationBatchReconcileContract
{
    public const int ContractVersion = 1;
    public const int MaxItemsPerRequest = 250;
    public const string CapabilityHeaderName = "X-Nexus-Gateway-Capability";
}
