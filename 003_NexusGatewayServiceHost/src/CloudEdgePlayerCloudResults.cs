/*
 * Result records carry the outcome of cloud edge player calls. Action and entitlement results pair
 * a status and an integer status code with an optional commit payload and error code. Club
 * preference and experience results reuse shared NotModified and Unsupported instances that carry
 * no snapshot. A helper trims a player message and returns null when it is blank or over limits.
 */
using System.Text;
using Nexus.Shared.DTOs.CloudEdge;

namespace Nexus.Gateway.ServiceHost
{
    public sealed record CloudEdgePlayerActionCloudResult(
        CloudEdgePlayerActionCloudStatus Status,
        int StatusCode,
        CloudEdgePlayerActionResultV1? Commit,
        string? ErrorCode = null,
        string? UserMessage = null);

    public sealed record CloudEdgePlayerClubPreferencesResult(
        CloudEdgePlayerClubPreferencesStatus Status,
        PlayerClubPreferencesSnapshotV1? Snapshot)
    {
        /// <summary>
        /// One shared instance serves every not-modified reply, so callers can compare by reference
        /// or value.
        /// </summary>
        public static readonly CloudEdgePlayerClubPreferencesResult NotModified =
            new(CloudEdgePlayerClubPreferencesStatus.NotModified, null);

        public static readonly CloudEdgePlayerClubPreferencesResult Unsupported =
            new(CloudEdgePlayerClubPreferencesStatus.Unsupported, null);
    }

    public sealed record CloudEdgePlayerEntitlementActionCloudResult(
        CloudEdgePlayerEntitlementActionCloudStatus Status,
        int StatusCode,
        CloudEdgePlayerEntitlementActionResultV1? Commit,
        string? ErrorCode = null);

    public sealed record CloudEdgePlayerExperienceResult(
        CloudEdgePlayerExperienceStatus Status,
        CloudEdgePlayerExperienceEnvelopeV1? Snapshot)
    {
        public static readonly CloudEdgePlayerExperienceResult NotModified = new(CloudEdgePlayerExperienceStatus.NotModified, null);
        public static readonly CloudEdgePlayerExperienceResult Unsupported = new(CloudEdgePlayerExperienceStatus.Unsupported, null);

        public static CloudEdgePlayerExperienceResult FromSnapshot(CloudEdgePlayerExperienceEnvelopeV1 snapshot)
            => new(CloudEdgePlayerExperienceStatus.Snapshot, snapshot);
    }

    internal static class CloudPlayerMessageLimits
    {
        public const int MaximumCharacters = 512;
        public const int MaximumUtf8Bytes = 2048;

        public static string? Normalize(string? message)
        {
            var normalized = message?.Trim();
            // The byte limit is checked first. For example, 600 ASCII characters are 600 bytes and
            // pass here, then fail at the 513th rune below.
            if (string.IsNullOrWhiteSpace(normalized)
                || Encoding.UTF8.GetByteCount(normalized) > MaximumUtf8Bytes)
                return null;

            var characters = 0;
            // Runes are counted, so a surrogate pair such as an emoji counts as one character.
            foreach (var rune in normalized.EnumerateRunes())
            {
                characters++;
                // A single control rune left inside after trimming, such as a tab or newline,
                // rejects the whole message instead of being stripped.
                if (characters > MaximumCharacters || Rune.IsControl(rune))
                    return null;
            }

            return normalized;
        }
    }
}
