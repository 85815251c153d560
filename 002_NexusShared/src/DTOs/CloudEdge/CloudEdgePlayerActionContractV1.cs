/*
 * Defines the player action contract: its names, routes, size and lifetime limits, the permitted
 * action kinds, business states and outcomes, and action descriptors. The factory fills a
 * descriptor and then derives its ActionId as a SHA-256 over the descriptor fields plus owner
 * epoch, authority epoch and authority revision. As a result, the same action under a different
 * epoch or revision gets a different id.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Nexus.Shared.DTOs.CloudEdge;

public static class CloudEdgePlayerActionContractV1
{
    public const string ContractName = "brisanex.player-action";
    public const int SchemaVersion = 1;
    public const string Capability = "player_action_v1";
    public const string CloudRoute = "api/gateway/player-actions/v1";
    public const string LocalRoute = "api/v1/player-actions";
    /// <summary>
    /// Both byte limits equal 16 * 1024 = 16384.
    /// </summary>
    public const int MaximumRequestBytes = 16 * 1024;
    public const int MaximumResponseBytes = 16 * 1024;
    public static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(5);
    public static readonly TimeSpan MaximumFutureClockSkew = TimeSpan.FromMinutes(1);
    public static string BuildIdempotencyKey(Guid operationId)
    {
        // The N format writes the Guid as 32 hex digits without hyphens, so each key is the fixed
        // prefix followed by 32 characters.
        return $"gateway:player-action:{operationId:N}";
    }
}

public static class PlayerActionKindsV1
{
    public const string TariffStart = "tariff.start";
    public const string TariffPurchase = "tariff.purchase";
    public const string EntitlementResume = "entitlement.resume";
    public const string SessionSwitchEntitlement = "session.switch_entitlement";
    public const string SessionLeave = "session.leave";
    public const string PlayerLogout = "player.logout";

    /// <summary>
    /// Ordinal comparison makes kind lookups case-sensitive.
    /// </summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal)
        {
            TariffStart,
            TariffPurchase,
            EntitlementResume,
            SessionSwitchEntitlement,
            SessionLeave,
            PlayerLogout,
        };
}

public static class PlayerActionBusinessStatesV1
{
    public const string Allowed = "allowed";
    public const string Blocked = "blocked";

    public static bool IsKnown(string? value) => value == Allowed || value == Blocked;
}

public static class PlayerActionOutcomesV1
{
    public const string Committed = "committed";
    public const string Replayed = "replayed";

    /// <summary>
    /// A replayed outcome counts as committed, the same as a fresh commit.
    /// </summary>
    public static bool IsCommitted(string? value) => value == Committed || value == Replayed;
}

public sealed class PlayerActionSubjectV1
{
    public int? TariffId { get; set; }
    public Guid? TariffRevisionId { get; set; }
    public Guid? EntitlementId { get; set; }
    public long? SessionId { get; set; }
}

public sealed class PlayerActionDescriptorV1
{
    public string ActionId { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    /// <summary>
    /// Defaults to blocked, so a descriptor that is never set otherwise is not allowed.
    /// </summary>
    public string BusinessState { get; set; } = PlayerActionBusinessStatesV1.Blocked;
    public string? Blocker { get; set; }
    public bool RequiresConfirmation { get; set; }
    public string RequiredCapability { get; set; } =
        CloudEdgePlayerActionContractV1.Capability;
    public PlayerActionSubjectV1 Subject { get; set; } = new();
}

public static class PlayerActionDescriptorV1Factory
{
    public static PlayerActionDescriptorV1 Create(
        string kind,
        bool enabled,
        string? blocker,
        bool requiresConfirmation,
        PlayerActionSubjectV1 subject,
        long ownerEpoch,
        Guid authorityEpoch,
        long authorityRevision)
    {
        ArgumentNullException.ThrowIfNull(subject);
        // Blocker is kept only when the action is disabled and the text is not blank, and then it
        // is trimmed. An enabled action always has a null Blocker.
        var descriptor = new PlayerActionDescriptorV1
        {
            Kind = kind,
            BusinessState = enabled
                ? PlayerActionBusinessStatesV1.Allowed
                : PlayerActionBusinessStatesV1.Blocked,
            Blocker = enabled || string.IsNullOrWhiteSpace(blocker) ? null : blocker.Trim(),
            RequiresConfirmation = requiresConfirmation,
            Subject = subject,
        };
        // ActionId is computed last because its hash covers every other descriptor field. Setting
        // a field afterwards would leave the id out of date.
        descriptor.ActionId = ComputeActionId(descriptor, ownerEpoch, authorityEpoch, authorityRevision);
        return descriptor;
    }

    public static string ComputeActionId(
        PlayerActionDescriptorV1 descriptor,
        long ownerEpoch,
        Guid authorityEpoch,
        long authorityRevision)
    {
        ArgumentNullException.ThrowIfNull(descriptor);
        // Schema is a literal 1 inside the material, so changing it changes every ActionId.
        var material = new
        {
            Schema = 1,
            descriptor.Kind,
            descriptor.BusinessState,
            descriptor.Blocker,
            descriptor.RequiresConfirmation,
            descriptor.RequiredCapability,
            Subject = new
            {
                descriptor.Subject.TariffId,
                descriptor.Subject.TariffRevisionId,
                descriptor.Subject.EntitlementId,
                descriptor.Subject.SessionId,
            },
            ownerEpoch,
            authorityEpoch,
            authorityRevision,
        };
        // Default serializer options are used here rather than Web options, so property names are
        // written exactly as declared. Switching options would produce different ids.
        var digest = SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(material));
        return Convert.ToHexString(digest).ToLowerInvariant();
    }
}
