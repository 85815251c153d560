using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

/// <summary>The session authority the gateway holds for a MAC; IsV2 when it validates as a V2 contract.</summary>
public sealed record SessionAuthorityLkgEntry(SessionAuthorityEnvelope Envelope)
{
    public bool IsV2 => SessionAuthorityV2Semantics.Validate(Envelope).IsV2;
}
