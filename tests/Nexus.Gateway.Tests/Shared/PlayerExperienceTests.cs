/*
 * Checks how player experience queries are normalized per module, how request keys are derived
 * from them and how response envelopes are validated. Invalid queries throw instead of being
 * adjusted.
 */
using System.Text.Json;
using Nexus.Shared.DTOs.CloudEdge;

namespace Nexus.Gateway.Tests.Shared;

public class PlayerExperienceTests
{
    [Fact]
    public void Entitlement_queries_normalize_to_one_request_key_and_a_valid_envelope()
    {
        var query = new CloudEdgePlayerExperienceQueryV1 { PageSize = 0, Cursor = " c1 ", ZoneId = 4, View = " History " };
        // Module and view are trimmed and lowercased, page size 0 becomes the default 20, and the
        // cursor is trimmed. Entitlements gets player_entitlement_page_v1 as its capability.
        var normalized = CloudEdgePlayerExperienceContractV1.NormalizeQuery(" entitlements ", query);
        Assert.Equal((20, "c1", 4, "history", "player_entitlement_page_v1"),
            (normalized.PageSize, normalized.Cursor, normalized.ZoneId, normalized.View, normalized.Capability));

        // The key comes from the normalized query, so an equivalent query with different casing
        // gives the same key, while another capability gives a new one.
        var key = CloudEdgePlayerExperienceContractV1.BuildRequestKey("entitlements", query);
        Assert.Equal(key, CloudEdgePlayerExperienceContractV1.BuildRequestKey("entitlements",
            new() { PageSize = 20, Cursor = "c1", ZoneId = 4, View = "HISTORY", Capability = "player_entitlement_page_v1" }));
        query.Capability = "player_entitlement_actions_v2";
        Assert.NotEqual(key, CloudEdgePlayerExperienceContractV1.BuildRequestKey("entitlements", query));
        // For home, page size and view do not affect the key, which equals the one for a null
        // query.
        Assert.Equal(CloudEdgePlayerExperienceContractV1.BuildRequestKey("home", new() { PageSize = 5, View = "x" }),
            CloudEdgePlayerExperienceContractV1.BuildRequestKey("home", null!));

        var envelope = new CloudEdgePlayerExperienceEnvelopeV1
        {
            Module = "entitlements",
            Capability = "player_action_v1",
            ClubId = 1,
            WorkstationId = 7,
            OwnerUserId = 9,
            OwnerEpoch = 2,
            AuthorityEpoch = Guid.NewGuid(),
            AuthorityRevision = 3,
            RequestKey = key,
            Version = new string('a', 64),
            GeneratedAtUtc = DateTime.UtcNow,
            Payload = JsonDocument.Parse("{}").RootElement,
        };
        Assert.True(CloudEdgePlayerExperienceEnvelopeV1Validator.IsValid(envelope));
        // Only the module changes, and the envelope stops being valid.
        envelope.Module = "home";
        Assert.False(CloudEdgePlayerExperienceEnvelopeV1Validator.IsValid(envelope));
    }

    [Theory]
    [InlineData("Home", 20, null, null, "available", "")]
    [InlineData("home", 20, "c1", null, "available", "")]
    [InlineData("loyalty", 20, null, 3, "available", "")]
    [InlineData("quests", 51, null, null, "available", "")]
    [InlineData("quests", -1, null, null, "available", "")]
    [InlineData("achievements", 20, null, 3, "available", "")]
    [InlineData("offers", 20, null, 0, "available", "")]
    [InlineData("entitlements", 20, null, null, "archived", "")]
    [InlineData("offers", 20, null, null, "available", "player_home_summary_v1")]
    [InlineData("quests", 20, null, null, "available", " player_quest_page_v1x")]
    public void Invalid_queries_throw_instead_of_being_clamped(string module, int pageSize, string? cursor, int? zoneId, string view, string capability)
    {
        // Rows cover a capitalized module, a cursor on home, zones on loyalty, achievements and
        // offers, page sizes 51 and -1, the view 'archived', a home summary capability on offers,
        // and a quest capability with a leading space and a suffix. Each must throw.
        var query = new CloudEdgePlayerExperienceQueryV1 { PageSize = pageSize, Cursor = cursor, ZoneId = zoneId, View = view, Capability = capability };
        Assert.Throws<ArgumentException>(() => CloudEdgePlayerExperienceContractV1.NormalizeQuery(module, query));
    }
}
