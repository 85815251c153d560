/*
 * Checks WorkstationBindingGuard.IsBound against a stored binding. A token is bound only when its
 * mac claim normalises to the bound MAC and its workstation_id claim names the bound workstation.
 */
using System.Security.Claims;
using Nexus.Gateway.ServiceHost;

namespace Nexus.Gateway.Tests.Shells;

public class DeviceTokenTests
{
    [Theory]
    [InlineData("aa:bb:cc:00:11:22", "12", "Active", true)]
    [InlineData("AABBCC001123", "12", "Active", false)]
    [InlineData("AABBCC001122", "13", "Active", false)]
    [InlineData(null, "12", "Active", false)]
    public async Task A_binding_holds_for_the_token_naming_its_mac_and_workstation(
        string? mac, string workstationId, string state, bool bound)
    {
        await using var hosts = await ShellsHost.StartAsync();
        hosts.Bind(ShellsHost.Mac, ShellsHost.WorkstationId, state);
        // The binding is stored under the MAC as lower-case hex with no separators.
        Assert.True(hosts.Gateway.Get<WorkstationMappingStore>().TryGetBinding("aabbcc001122", out var binding));
        Assert.Equal(state, binding.Status.ToString());

        var claims = new List<Claim> { new("workstation_id", workstationId) };
        // The null row leaves out the mac claim, and that token is not bound.
        if (mac is not null) claims.Add(new Claim("mac", mac));
        Assert.Equal(bound, WorkstationBindingGuard.IsBound(binding, new ClaimsPrincipal(new ClaimsIdentity(claims, "test"))));
    }
}
