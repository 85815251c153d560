/*
 * Tests zone filtering of the hidden_games list in a parsed shell config, which the filter edits
 * in place. One shared JSON text is used for each case. It mixes scope key spellings and value
 * cases, numeric and string zone ids, and a bare string element.
 */
using System.Text.Json.Nodes;
using Nexus.Gateway.Core;

namespace Nexus.Gateway.Tests.Core;

public class ShellConfigZoneFilterTests
{
    private const string Config = """
        {"hidden_games":[
          {"id":1,"hidden_in_zone_ids":[2,3]},
          {"id":2,"applicabilityScope":"ClubOnly","hidden_in_zone_ids":[3]},
          {"id":3,"applicabilityScope":"Global","hidden_in_zone_ids":[2]},
          {"id":4,"Applicability_scope":"clubonly","hidden_in_zone_ids":["2"]},
          "bare"]}
        """;

    [Fact]
    public void Club_scoped_games_hidden_in_the_zone_become_visible()
    {
        var config = JsonNode.Parse(Config)!;
        // The filter returns nothing the test uses; the assertions read the same node afterwards,
        // so the change is made in place.
        GatewayShellConfigZoneFilter.FilterHiddenGamesForZone(config, 2);
        var ids = config["hidden_games"]!.AsArray().Select(game => (int)game!["id"]!).ToArray();
        // For zone 2, game 1 (no scope, zone 2 listed) and the bare "bare" element are dropped.
        // Games 2, 3 and 4 stay in their original order, game 4 despite its string zone id and its
        // differently spelled scope key and value.
        Assert.Equal(new[] { 2, 3, 4 }, ids);
    }

    [Theory]
    [InlineData(null)]
    [InlineData(0)]
    public void An_unknown_zone_leaves_the_config_untouched(int? zoneId)
    {
        var config = JsonNode.Parse(Config)!;
        GatewayShellConfigZoneFilter.FilterHiddenGamesForZone(config, zoneId);
        // A fresh parse of the same text is the baseline, so a null or zero zone must leave every
        // element unchanged, the bare string included.
        Assert.True(JsonNode.DeepEquals(JsonNode.Parse(Config), config));
    }
}
