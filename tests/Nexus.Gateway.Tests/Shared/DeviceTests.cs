/*
 * Checks the static device policies: token expiry against a fixed clock, MAC and IP normalization,
 * adapter choice for workstation identity, and which commands must not be replayed.
 */
using System.Text;
using Nexus.Shared.Security;
using Nexus.Shared.Workstations;

namespace Nexus.Gateway.Tests.Shared;

public class DeviceTests
{
    private static readonly DateTimeOffset Now = new(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Only the payload varies: it is encoded as base64url, with '=' padding trimmed and '+' and
    /// '/' mapped to '-' and '_'.
    /// </summary>
    private static string Jwt(string payload) =>
        "e30." + Convert.ToBase64String(Encoding.UTF8.GetBytes(payload)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + ".sig";

    /// <summary>
    /// Now is Unix time 1767225600. So 1767226201 is 601 seconds ahead and usable, whether sent as
    /// a number or a numeric string, while 1767225900 is only 300 seconds ahead and is not.
    /// Fractional, missing and out-of-range exp values are unusable.
    /// </summary>
    [Theory]
    [InlineData("{\"exp\":1767226201}", true)]
    [InlineData("{\"exp\":\"1767226201\"}", true)]
    [InlineData("{\"exp\":1767225900}", false)]
    [InlineData("{\"exp\":1767226201.5}", false)]
    [InlineData("{\"sub\":\"device\"}", false)]
    [InlineData("{\"exp\":99999999999999}", false)]
    public void Device_token_is_usable_only_beyond_the_refresh_lead(string payload, bool usable)
    {
        var token = Jwt(payload);
        Assert.Equal(usable, DeviceTokenLifetimePolicy.HasUsableLifetime(token, Now));
        // An Unspecified-kind DateTime of the same instant must give the same answer.
        Assert.Equal(usable, DeviceTokenLifetimePolicy.HasUsableLifetime(token, DateTime.SpecifyKind(Now.UtcDateTime, DateTimeKind.Unspecified)));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("header.payload")]
    [InlineData("a.b.c")]
    [InlineData("a.!!!!.c")]
    [InlineData("a.bm90IGpzb24.c")]
    public void A_malformed_device_token_has_no_expiry(string? token)
    {
        // Failure must also leave the out value at default.
        Assert.False(DeviceTokenLifetimePolicy.TryGetExpiresAtUtc(token, out var expiresAt));
        Assert.Equal(default, expiresAt);
    }

    /// <summary>
    /// Separators ':', '-', '.' and space are dropped and hex digits uppercased. All-zero, all-FF,
    /// non-hex, five-octet and null input give empty, and IsValidMac must agree with whether the
    /// output is non-empty.
    /// </summary>
    [Theory]
    [InlineData("aa:bb-cc.dd ee ff", "AABBCCDDEEFF")]
    [InlineData("00-00-00-00-00-00", "")]
    [InlineData("ff:ff:ff:ff:ff:ff", "")]
    [InlineData("GG:BB:CC:DD:EE:FF", "")]
    [InlineData("AA:BB:CC:DD:EE", "")]
    [InlineData(null, "")]
    public void Mac_addresses_normalize_to_twelve_upper_hex_digits(string? input, string expected)
    {
        Assert.Equal(expected, WorkstationIdentity.NormalizeMac(input));
        Assert.Equal(expected.Length > 0, WorkstationIdentity.IsValidMac(input));
    }

    /// <summary>
    /// Surrounding whitespace is trimmed, while loopback, the IPv4 and IPv6 unspecified addresses
    /// and a host name all give empty.
    /// </summary>
    [Theory]
    [InlineData(" 10.0.0.5 ", "10.0.0.5")]
    [InlineData("127.0.0.1", "")]
    [InlineData("0.0.0.0", "")]
    [InlineData("::", "")]
    [InlineData("gateway", "")]
    public void Ip_addresses_without_device_identity_normalize_to_empty(string input, string expected)
    {
        Assert.Equal(expected, WorkstationIdentity.NormalizeIp(input));
    }

    [Fact]
    public void Preferred_ip_wins_then_the_most_physical_adapter()
    {
        WorkstationIdentity.NetworkIdentityCandidate Nic(string mac, string ip, int rank, bool isVirtual) => new(mac, ip, true, true, rank, isVirtual);
        var nics = new[] { Nic("00:00:00:00:00:00", "10.0.0.1", 9, false), Nic("aa-aa-aa-aa-aa-01", "10.0.0.2", 1, true), Nic("aa-aa-aa-aa-aa-02", "10.0.0.3", 2, false) };

        // A matching preferred IP wins even though its adapter is virtual.
        Assert.True(WorkstationIdentity.TrySelectPreferredIdentity(nics, "10.0.0.2", out var mac, out var ip));
        Assert.Equal(("AAAAAAAAAA01", "10.0.0.2"), (mac, ip));
        Assert.True(WorkstationIdentity.TrySelectPreferredIdentity(nics, "10.0.0.1", out mac, out ip));
        Assert.Equal(("AAAAAAAAAA02", "10.0.0.3"), (mac, ip));
        // With no qualifying adapter both outs come back as empty strings, not null.
        Assert.False(WorkstationIdentity.TrySelectPreferredIdentity(nics[..1], null, out mac, out ip));
        Assert.Equal(("", ""), (mac, ip));
    }

    [Theory]
    [InlineData("Reboot", true)]
    [InlineData("windows_logoff", true)]
    [InlineData("lock", false)]
    [InlineData(" ", false)]
    public void Power_and_session_commands_are_never_replayed(string action, bool nonReplayable)
    {
        Assert.Equal(nonReplayable, DeviceCommandDeliveryPolicy.IsNonReplayableInteractiveAction(action));
    }
}
