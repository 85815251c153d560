/*
 * Integration tests over ShellsHost that store cloud authority deliveries and push presentations
 * into the gateway, then read what the runtime is served. A delivery is checked against its
 * compatibility envelope before anything is stored. A presentation is stored only for a club, MAC
 * and workstation the gateway can place, and it is served only when it matches the stored
 * authority's owner.
 */
using Nexus.Gateway.ServiceHost;

namespace Nexus.Gateway.Tests.Shells;

public class SessionAuthorityTests
{
    [Fact]
    public async Task A_stored_delivery_is_the_runtime_authority_and_only_its_owners_presentation_is_served()
    {
        await using var hosts = await ShellsHost.StartAsync();
        var epoch = Guid.NewGuid();
        Assert.Equal(GatewaySessionAuthorityApplyStatus.Applied,
            (await hosts.StoreAuthorityAsync(Authorities.Delivery(epoch, revision: 4))).Status);

        // The runtime reads the stored v2 envelope with the delivery's revision, epoch, owner and
        // a payload hash.
        var authority = await hosts.Gateway.Get<SessionAuthorityService>().GetForRuntimeAsync(ShellsHost.Mac, default);
        Assert.True(authority!.IsV2);
        Assert.Equal((4L, epoch, 42L), (authority.Envelope.Revision, authority.Envelope.AuthorityEpoch!.Value, authority.Envelope.OwnerUserId!.Value));
        Assert.False(string.IsNullOrEmpty(authority.Envelope.PayloadHash));

        var presentations = hosts.Gateway.Get<SessionPresentationService>();
        // Presentations for another owner or another owner epoch are applied but not served. Only
        // the one matching owner 42 at epoch 3 is served.
        foreach (var (presentation, served) in new[]
        {
            (Authorities.Presentation(version: 1, owner: 43), false),
            (Authorities.Presentation(version: 2, ownerEpoch: 4), false),
            (Authorities.Presentation(version: 3), true),
        })
        {
            var result = await presentations.HandleIncomingAsync(ShellsHost.Mac, presentation, "signalr", default);
            Assert.Equal(SessionPresentationIngressStatus.Applied, result.Status);
            Assert.Equal(served, await presentations.GetCurrentAsync(ShellsHost.Mac, default) is not null);
        }
    }

    [Fact]
    public async Task A_delivery_whose_compatibility_envelope_disagrees_is_refused_and_nothing_is_stored()
    {
        await using var hosts = await ShellsHost.StartAsync();
        var delivery = Authorities.Delivery(Guid.NewGuid());
        // Changing the owner and the club in the compatibility envelope yields one error each,
        // subject and resource, and no authority is stored.
        delivery.CompatibilityEnvelope!.OwnerUserId = 43;
        delivery.CompatibilityEnvelope.ClubId = 8;

        var error = await Assert.ThrowsAsync<CanonicalAuthorityCompatibilityException>(() => hosts.StoreAuthorityAsync(delivery));
        Assert.Equal(["compatibility_resource_mismatch", "compatibility_subject_mismatch"], error.Errors);
        Assert.Null(await hosts.Gateway.Get<SessionAuthorityService>().GetForRuntimeAsync(ShellsHost.Mac, default));
    }

    [Theory]
    [InlineData("other_club")]
    [InlineData("unbound_mac")]
    [InlineData("other_workstation")]
    public async Task A_presentation_the_gateway_cannot_place_is_invalid_and_not_stored(string fault)
    {
        await using var hosts = await ShellsHost.StartAsync();
        // Each fault makes the presentation unplaceable: another club, a MAC with no binding, or
        // the MAC rebound to workstation 13. In every case the result is Invalid and nothing is
        // stored.
        var presentation = Authorities.Presentation(version: 1, clubId: fault == "other_club" ? 8 : ShellsHost.ClubId);
        if (fault == "unbound_mac") presentation.DeviceId = "AA-BB-CC-00-11-23";
        if (fault == "other_workstation") hosts.Bind(ShellsHost.Mac, 13);

        var presentations = hosts.Gateway.Get<SessionPresentationService>();
        var result = await presentations.HandleIncomingAsync(presentation.DeviceId, presentation, "signalr", default);
        Assert.Equal(SessionPresentationIngressStatus.Invalid, result.Status);
        Assert.Null(await presentations.GetStoredAsync(presentation.DeviceId, default));
    }
}
