namespace Nexus.Gateway.Core;

/// <summary>
/// Response from the cloud after claiming a pairing code.
/// </summary>
public sealed class ClaimResponse
{
}
