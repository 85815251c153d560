/*
 * Holds a saved gateway pairing token and decides whether it fits the active cloud profile.
 * StoredToken carries the schema version, club, profile id and cloud origin.
 * GatewayStoredTokenPolicy treats a version-0 token with no profile or origin as legacy, and
 * checks every other token against the current schema, profile id and origin.
 */
namespace Nexus.Gateway.Core;

public sealed record StoredToken
{
    public const int CurrentSchemaVersion = 2;

    public StoredToken()
    {
    }

    /// <summary>
    /// Leaves SchemaVersion at 0 and ProfileId and CloudOrigin unset, so IsLegacy reports such a
    /// token as legacy.
    /// </summary>
    public StoredToken(string token, int clubId)
    {
        Token = token;
        ClubId = clubId;
    }

    public StoredToken(string token, int clubId, string profileId, string cloudOrigin, int schemaVersion = CurrentSchemaVersion)
    {
        SchemaVersion = schemaVersion;
        Token = token;
        ClubId = clubId;
        ProfileId = profileId;
        CloudOrigin = cloudOrigin;
    }

    public int SchemaVersion { get; set; }
    public string Token { get; set; } = string.Empty;
    public int ClubId { get; set; }
    public string ProfileId { get; set; }
    public string CloudOrigin { get; set; }

    public void Deconstruct(out string token, out int clubId)
    {
        token = Token;
        clubId = ClubId;
    }
}

public static class GatewayStoredTokenPolicy
{
    public static bool IsLegacy(StoredToken token)
    {
        // All three conditions must hold; a version-0 token that carries a profile id is not
        // legacy and then fails the schema check in IsCompatible.
        return token.SchemaVersion == 0 && string.IsNullOrWhiteSpace(token.ProfileId) && string.IsNullOrWhiteSpace(token.CloudOrigin);
    }

    public static bool IsCompatible(StoredToken token, GatewayCloudProfileDefinition activeProfile, out string reason)
    {
        ArgumentNullException.ThrowIfNull(token);
        ArgumentNullException.ThrowIfNull(activeProfile);

        if (IsLegacy(token))
        {
            // Legacy tokens carry no profile, so they count as Production pairings; any other
            // active profile is rejected with a message that names Staging.
            if (activeProfile.Id == GatewayCloudProfileId.Production)
            {
                reason = "Legacy pairing matches Production.";
                return true;
            }

            reason = "Gateway pairing is for Production; active profile is Staging.";
            return false;
        }

        if (token.SchemaVersion != StoredToken.CurrentSchemaVersion)
        {
            reason = "Stored pairing schema is unsupported.";
            return false;
        }

        // ProfileId is compared ignoring case; a missing or relative CloudOrigin fails TryCreate
        // and is reported as an origin mismatch.
        if (!string.Equals(token.ProfileId, activeProfile.ProfileId, StringComparison.OrdinalIgnoreCase))
        {
            reason = "Gateway pairing is for a different cloud profile.";
            return false;
        }

        if (!Uri.TryCreate(token.CloudOrigin, UriKind.Absolute, out var tokenOrigin) ||
            !GatewayCloudProfiles.OriginsEqual(tokenOrigin, activeProfile.CloudOrigin))
        {
            reason = "Stored pairing cloud origin does not match active profile.";
            return false;
        }

        reason = "Pairing compatible with active cloud profile.";
        return true;
    }
}
