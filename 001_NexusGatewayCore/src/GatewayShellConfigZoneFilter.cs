namespace Nexus.Gateway.Core;

using System.Text.Json.Nodes;

/// <summary>
/// Compatibility policy: filters hidden games from gateway shell config based on club zone.
/// </summary>
public static class GatewayShellConfigZoneFilter
{
    /// <summary>
    /// Filters hidden_games array in shell config by removing games hidden in the current club's zone.
    /// </summary>
    public static void FilterHiddenGamesForZone(JsonNode configNode, int? zoneId)
    {
        // A null, zero or negative zone leaves the config untouched, so every hidden game stays
        // hidden.
        if (!zoneId.HasValue || zoneId.Value <= 0)
        {
            return;  // No zone filtering if zone is unknown
        }

        if (configNode is not JsonObject configObject)
        {
            return;
        }

        // A missing, non-array or empty hidden_games entry is left exactly as it was.
        if (configObject["hidden_games"] is not JsonArray hiddenGamesArray || hiddenGamesArray.Count == 0)
        {
            return;  // No hidden games to filter
        }

        // Filter games: remove only those hidden in the current zone
        var filteredGames = new JsonArray();
        foreach (var gameNode in hiddenGamesArray)
        {
            // Non-object entries such as bare strings or numbers are dropped from the rebuilt
            // array, not carried over.
            if (gameNode is not JsonObject gameObject)
            {
                continue;
            }

            // Always keep games that aren't club-scoped
            if (!IsClubScoped(gameObject))
            {
                // Each node is cloned because a JsonNode can have only one parent and the original
                // still belongs to the old array.
                filteredGames.Add(gameObject.DeepClone());
                continue;
            }

            // Club-scoped games listed for this zone are removed from the hidden list, so they
            // become visible in this zone.
            if (IsHiddenInZone(gameObject, zoneId.Value))
            {
                // Game is in current zone's hidden list - filter it out (don't add to filteredGames)
                continue;
            }

            // Game is NOT in current zone's hidden list - include it
            filteredGames.Add(gameObject.DeepClone());
        }

        // Replaces the array in place; callers see the change through the node they passed in.
        configObject["hidden_games"] = filteredGames;
    }

    private static bool IsClubScoped(JsonObject gameObject)
    {
        // Looks up the mixed-case key first, then camelCase. A missing or blank scope counts as
        // club-scoped, the same as "ClubOnly".
        var scopeToken = GetString(gameObject, "Applicability_scope") ?? GetString(gameObject, "applicabilityScope");
        return string.IsNullOrWhiteSpace(scopeToken) || string.Equals(scopeToken, "ClubOnly", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsHiddenInZone(JsonObject gameObject, int zoneId)
    {
        // Get hiddenInZoneIds array from the game
        if (gameObject[HiddenInZoneIdsField] is not JsonArray hiddenInZoneIdsArray)
        {
            return false;  // No hidden zones specified
        }

        // Check if current zone is in the hidden list
        foreach (var item in hiddenInZoneIdsArray)
        {
            // Ids that are not readable as int, such as strings, never match.
            if (item is JsonValue value && value.TryGetValue<int>(out var hiddenZoneId) && hiddenZoneId == zoneId)
            {
                return true;
            }
        }

        return false;  // Zone is not in the hidden list
    }

    private static string? GetString(JsonObject obj, string propertyName)
    {
        // Returns null if the property is missing; a non-string value makes GetValue throw.
        return obj[propertyName]?.GetValue<string>();
    }

    private const string HiddenInZoneIdsField = "hidden_in_zone_ids";
}
