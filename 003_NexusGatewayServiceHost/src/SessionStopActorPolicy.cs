/*
 * Decides which user a session stop is attributed to. An authority that is present must pass V2
 * validation. A V2 authority supplies the owner, and any positive cached user id must agree with
 * that owner. Without a V2 authority, the cached id is used. On failure the method returns false
 * with an error code and userId 0.
 */
using Nexus.Shared.DTOs;

namespace Nexus.Gateway.ServiceHost;

internal static class SessionStopActorPolicy
{
    public static bool TryResolve(
        SessionAuthorityLkgEntry? authority,
        long? cachedUserId,
        out long userId,
        out string? error)
    {
        userId = 0;
        error = null;

        if (authority is not null && !SessionAuthorityV2Semantics.Validate(authority.Envelope).IsValid)
        {
            error = "player_authority_invalid";
            return false;
        }

        if (authority?.IsV2 == true)
        {
            var envelope = authority.Envelope;
            // A V2 owner needs a positive id and epoch, an auth session, and an access state of
            // Active, AwaitingTariff or Restricted.
            if (envelope.OwnerUserId is not > 0 ||
                envelope.OwnerEpoch is not > 0 ||
                string.IsNullOrWhiteSpace(envelope.AuthSessionId) ||
                envelope.AccessState is not ("Active" or "AwaitingTariff" or "Restricted"))
            {
                error = "player_owner_required";
                return false;
            }

            if (cachedUserId is > 0 && cachedUserId != envelope.OwnerUserId)
            {
                error = "player_owner_mismatch";
                return false;
            }

            userId = envelope.OwnerUserId.Value;
            return true;
        }

        if (cachedUserId is > 0)
        {
            userId = cachedUserId.Value;
            return true;
        }

        error = "player_authentication_required";
        return false;
    }
}
