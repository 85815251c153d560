/*
 * Holds the gateway contract for player-experience data: which modules exist, which capability
 * strings each module accepts, and how a request's query is normalized, hashed and checked when
 * the envelope comes back. A caller passes a module name and query through NormalizeModule and
 * NormalizeQuery, and BuildRequestKey hashes that normalized form. The envelope validator then
 * expects RequestKey and Version in the same 64-character lower-case hex form that the hash
 * produces. The remaining classes are JSON payload shapes for each module.
 * StoreCatalogProductRevisionV1 derives a content hash for a catalog product that does not depend
 * on the order of its components.
 */
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Nexus.Shared.DTOs.CloudEdge;

public static class CloudEdgePlayerExperienceContractV1
{
    public const int SchemaVersion = 1;
    public const string CloudRoute = "api/gateway/player-experience/v1";
    public const string LocalRoute = "api/gateway/player-experience/v1";
    public const string HomeModule = "home";
    public const string EntitlementsModule = "entitlements";
    public const string AchievementsModule = "achievements";
    public const string QuestsModule = "quests";
    public const string LoyaltyModule = "loyalty";
    public const string OffersModule = "offers";
    public const string EntitlementPageCapability = "player_entitlement_page_v1";
    public const string EntitlementActionsCapability = "player_entitlement_actions_v1";
    public const string UnifiedEntitlementActionsCapability = "player_entitlement_actions_v2";
    public const string PlayerActionCapability = "player_action_v1";

    public const int DefaultPageSize = 20;
    public const int MaximumPageSize = 50;
    public const int MaximumCursorLength = 128;
    public const int MaximumViewLength = 32;
    public const int WarningPayloadBytes = 65_536;
    public const int MaximumEnvelopeBytes = 131_072;
    public const string StaleHeader = "X-BRISANEX-Player-Experience-Stale";
    /// <summary>
    /// Module names are matched ordinally after trimming, so they are case-sensitive.
    /// </summary>
    public static readonly IReadOnlyList<string> Modules = new[]
    {
        HomeModule,
        EntitlementsModule,
        AchievementsModule,
        QuestsModule,
        LoyaltyModule,
        OffersModule
    };

    /// <summary>
    /// A null module trims to null and matches no entry, so this returns false instead of throwing.
    /// </summary>
    public static bool IsKnownModule(string module) =>
        Modules.Contains(module?.Trim(), StringComparer.Ordinal);

    /// <summary>
    /// Returns the trimmed name or throws; for example, " home " returns "home", while "Home"
    /// throws because matching is case-sensitive.
    /// </summary>
    public static string NormalizeModule(string module)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(module);
        var value = module.Trim();
        if (!IsKnownModule(value))
        {
            throw new ArgumentException(
                "Unknown player experience module.",
                nameof(module));
        }
        return value;
    }

    /// <summary>
    /// Gives the default capability for each module. The fallback arm can only run if Modules gains
    /// a name that has no case here.
    /// </summary>
    public static string CapabilityFor(string module)
    {
        var value = NormalizeModule(module);
        return value switch
        {
            HomeModule => "player_home_summary_v1",
            EntitlementsModule => EntitlementPageCapability,
            AchievementsModule => "player_achievement_page_v1",
            QuestsModule => "player_quest_page_v1",
            LoyaltyModule => "player_loyalty_summary_v1",
            OffersModule => "player_offer_page_v1",
            _ => throw new InvalidOperationException("Unknown player experience module.")
        };
    }

    /// <summary>
    /// Returns the query's own capability when the module supports it, otherwise the module
    /// default; an unsupported explicit capability throws inside NormalizeQuery.
    /// </summary>
    public static string CapabilityFor(
        string module,
        CloudEdgePlayerExperienceQueryV1 query) =>
        NormalizeQuery(NormalizeModule(module), query).Capability;

    /// <summary>
    /// Entitlements accept four capabilities and offers accept two; every other module accepts only
    /// its default from CapabilityFor. An unknown module throws through NormalizeModule rather than
    /// returning false.
    /// </summary>
    public static bool IsSupportedCapability(
        string module,
        string capability)
        => NormalizeModule(module) switch
        {
            EntitlementsModule => capability == EntitlementPageCapability
                || capability == EntitlementActionsCapability
                || capability == UnifiedEntitlementActionsCapability
                || capability == PlayerActionCapability,
            OffersModule => capability == "player_offer_page_v1"
                || capability == PlayerActionCapability,
            var value => string.Equals(
                capability,
                CapabilityFor(value),
                StringComparison.Ordinal)
        };

    /// <summary>
    /// Does not look at the module, so PlayerActionCapability counts here even when it comes from
    /// an offers query.
    /// </summary>
    public static bool IsEntitlementActionsCapability(string capability) =>
        capability == EntitlementActionsCapability
        || capability == UnifiedEntitlementActionsCapability
        || capability == PlayerActionCapability;

    public static bool IsPlayerActionCapability(string capability) =>
        string.Equals(
            capability,
            PlayerActionCapability,
            StringComparison.Ordinal);

    /// <summary>
    /// Builds a new query and leaves the input untouched. A null query takes the class defaults. A
    /// blank capability is replaced by the module default before the support check.
    /// </summary>
    public static CloudEdgePlayerExperienceQueryV1 NormalizeQuery(
        string module,
        CloudEdgePlayerExperienceQueryV1 query)
    {
        var normalized = NormalizeModule(module);
        query ??= new CloudEdgePlayerExperienceQueryV1();

        var defaultCapability = CapabilityFor(normalized);
        var capability = string.IsNullOrWhiteSpace(query.Capability)
            ? defaultCapability
            : query.Capability.Trim();
        if (!IsSupportedCapability(normalized, capability))
        {
            throw new ArgumentException(
                "Player experience capability is not supported by this module.",
                nameof(query));
        }

        // Home and loyalty are the non-paged modules; for them the caller's PageSize and View are
        // discarded and replaced with fixed values.
        var pagedModule = normalized == EntitlementsModule
            || normalized == AchievementsModule
            || normalized == QuestsModule
            || normalized == OffersModule;
        if (!pagedModule)
        {
            if (!string.IsNullOrWhiteSpace(query.Cursor)
                || query.ZoneId is not null)
            {
                throw new ArgumentException(
                    "This player experience module does not support paging or zone filters.",
                    nameof(query));
            }

            return new CloudEdgePlayerExperienceQueryV1
            {
                PageSize = 1,
                View = "default",
                Capability = capability
            };
        }

        // Both 0 and the class default resolve to 20; a negative size is not remapped and fails
        // the range check below.
        var pageSize = query.PageSize == 0 ? DefaultPageSize : query.PageSize;
        // ZoneId is <= 0 only matches a non-null value, so an absent zone is allowed. Cursor and
        // View lengths are measured before trimming, so padding counts against their limits. Only
        // entitlements and offers accept a zone; for example, ZoneId 3 on achievements throws.
        if (pageSize < 1 || pageSize > MaximumPageSize
            || query.ZoneId is <= 0
            || query.Cursor?.Length > MaximumCursorLength
            || query.View?.Length > MaximumViewLength
            || (query.ZoneId is not null
                && normalized != EntitlementsModule
                && normalized != OffersModule))
        {
            throw new ArgumentException(
                "Player experience query is invalid.",
                nameof(query));
        }
        // Only entitlements keep a view, lower-cased after trimming, so " History " becomes
        // "history"; other paged modules always get "default".
        var view = normalized == EntitlementsModule
            ? string.IsNullOrWhiteSpace(query.View)
                ? "available"
                : query.View.Trim().ToLowerInvariant()
            : "default";
        if (normalized == EntitlementsModule
            && view is not ("available" or "history"))
        {
            throw new ArgumentException(
                "Entitlement view must be available or history.",
                nameof(query));
        }

        return new CloudEdgePlayerExperienceQueryV1
        {
            PageSize = pageSize,
            Cursor = string.IsNullOrWhiteSpace(query.Cursor)
                ? null
                : query.Cursor.Trim(),
            ZoneId = query.ZoneId,
            View = view,
            Capability = capability
        };
    }

    /// <summary>
    /// Hashes the normalized query, so inputs that differ only in whitespace, a blank cursor or a
    /// PageSize of 0 versus 20 produce the same key. Capability is part of the hash only for action
    /// capabilities. As a result, a page request without a capability and one naming the module
    /// default hash alike.
    /// </summary>
    public static string BuildRequestKey(
        string module,
        CloudEdgePlayerExperienceQueryV1 query)
    {
        var normalizedModule = NormalizeModule(module);
        var normalized = NormalizeQuery(normalizedModule, query);
        var payload = IsEntitlementActionsCapability(normalized.Capability)
            ? JsonSerializer.SerializeToUtf8Bytes(new
            {
                SchemaVersion,
                Module = normalizedModule,
                normalized.PageSize,
                normalized.Cursor,
                normalized.ZoneId,
                normalized.View,
                normalized.Capability
            })
            : JsonSerializer.SerializeToUtf8Bytes(new
            {
                SchemaVersion,
                Module = normalizedModule,
                normalized.PageSize,
                normalized.Cursor,
                normalized.ZoneId,
                normalized.View
            });
        // SHA-256 rendered as 64 lower-case hex characters, the form
        // CloudEdgePlayerExperienceEnvelopeV1Validator.IsSha256 requires.
        return Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant();
    }

    /// <summary>
    /// Wraps the version in double quotes without escaping; for example, abc becomes "abc".
    /// </summary>
    public static string FormatEntityTag(string version)
    {
        return $"\"{version}\"";
    }

    public static bool MatchesEntityTag(
        IEnumerable<string> headerValues,
        string version)
    {
        return CloudEdgeCatalogContractV1.MatchesEntityTag(headerValues, version);
    }
}

/// <summary>
/// The defaults here feed NormalizeQuery, but the View default is only kept for entitlements.
/// </summary>
public sealed class CloudEdgePlayerExperienceQueryV1
{
    public int PageSize { get; set; } = CloudEdgePlayerExperienceContractV1.DefaultPageSize;
    public string? Cursor { get; set; }
    public int? ZoneId { get; set; }
    public string View { get; set; } = "available";
    public string Capability { get; set; } = string.Empty;
}

/// <summary>
/// Transport contract only. This is not an EF Core entity and intentionally
/// does not implement catalog revision/tombstone semantics.
/// </summary>
public sealed class CloudEdgePlayerExperienceEnvelopeV1
{
    public int SchemaVersion { get; set; } = CloudEdgePlayerExperienceContractV1.SchemaVersion;
    public string Module { get; set; } = string.Empty;
    public string Capability { get; set; } = string.Empty;
    public int ClubId { get; set; }
    public int WorkstationId { get; set; }
    public long OwnerUserId { get; set; }
    public long OwnerEpoch { get; set; }
    public Guid AuthorityEpoch { get; set; }
    public long AuthorityRevision { get; set; }
    /// <summary>
    /// Must be the lower-case SHA-256 hex form for the envelope to validate, like Version.
    /// </summary>
    public string RequestKey { get; set; } = string.Empty;
    public string Version { get; set; } = string.Empty;
    public DateTime GeneratedAtUtc { get; set; }
    public string? NextCursor { get; set; }
    /// <summary>
    /// A default JsonElement is not an Object, so an envelope whose Payload was never set fails
    /// validation.
    /// </summary>
    public JsonElement Payload { get; set; }
}

public static class CloudEdgePlayerExperienceEnvelopeV1Validator
{
    /// <summary>
    /// A null envelope fails the property pattern and returns false. IsKnownModule runs before
    /// IsSupportedCapability, so an unknown module short-circuits to false instead of reaching the
    /// throwing NormalizeModule. Every numeric identity must be at least 1, and a null NextCursor
    /// is allowed.
    /// </summary>
    public static bool IsValid(
        CloudEdgePlayerExperienceEnvelopeV1? envelope)
    {
        return envelope is { SchemaVersion: CloudEdgePlayerExperienceContractV1.SchemaVersion }
            && CloudEdgePlayerExperienceContractV1.IsKnownModule(envelope.Module)
            && CloudEdgePlayerExperienceContractV1.IsSupportedCapability(
                envelope.Module,
                envelope.Capability)
            && envelope.ClubId > 0
            && envelope.WorkstationId > 0
            && envelope.OwnerUserId > 0
            && envelope.OwnerEpoch > 0
            && envelope.AuthorityEpoch != Guid.Empty
            && envelope.AuthorityRevision > 0
            && envelope.GeneratedAtUtc.Kind == DateTimeKind.Utc
            && envelope.Payload.ValueKind == JsonValueKind.Object
            && IsSha256(envelope.RequestKey)
            && IsSha256(envelope.Version)
            && (envelope.NextCursor is null || envelope.NextCursor.Length <= CloudEdgePlayerExperienceContractV1.MaximumCursorLength);
    }

    /// <summary>
    /// Stricter than the acknowledgement hash check: it accepts no prefix and no upper-case digits,
    /// so "ABC…" of length 64 fails.
    /// </summary>
    public static bool IsSha256(string? value)
        => value is { Length: 64 }
            && value.All(character => character is (>= '0' and <= '9') or (>= 'a' and <= 'f'));
}

public sealed class PlayerHomeSummaryV1
{
    public PlayerHomeProfileV1 Profile { get; set; } = new();
    public PlayerWalletSummaryV1 Wallet { get; set; } = new();
    public PlayerLoyaltySummaryV1 Loyalty { get; set; } = new();
    public PlayerCurrentSessionSummaryV1? CurrentSession { get; set; }
    public IReadOnlyList<string> AvailableModules { get; set; } =
        Array.Empty<string>();
}

public sealed class PlayerHomeProfileV1
{
    public string DisplayName { get; set; } = string.Empty;
    public string Handle { get; set; } = string.Empty;
    public string? AvatarUrl { get; set; }
}

public sealed class PlayerWalletSummaryV1
{
    public decimal Balance { get; set; }
    public decimal BonusBalance { get; set; }
    public string Currency { get; set; } = string.Empty;
}

public sealed class PlayerCurrentSessionSummaryV1
{
    public long SessionId { get; set; }
    public string? TariffName { get; set; }
    public int? RemainingSeconds { get; set; }
    public DateTime? DeadlineUtc { get; set; }
}

public sealed class PlayerEntitlementPageV1
{
    public string View { get; set; } = "available";
    public int? RequestedZoneId { get; set; }
    public DateTime AsOfUtc { get; set; }
    public IReadOnlyList<PlayerEntitlementItemV1> Items { get; set; } =
        Array.Empty<PlayerEntitlementItemV1>();
}

public static class PlayerEntitlementActionKindsV1
{
    public const string Resume = "entitlement.resume";
    public const string Switch = "session.switch_entitlement";
    public const string Leave = "session.leave";
    public const string LeaveForfeit = "session.leave_forfeit";
    public const string LeaveRetain = "session.leave_retain";
    public const string PauseAndLeave = "session.pause_and_leave";
    public const string EndMetered = "session.end_metered";

    /// <summary>
    /// Ordinal set of every action kind above, for case-sensitive membership checks.
    /// </summary>
    public static readonly IReadOnlySet<string> All =
        new HashSet<string>(StringComparer.Ordinal)
        {
            Resume, Switch,
            Leave, LeaveForfeit, LeaveRetain,
            PauseAndLeave, EndMetered
        };
}

public sealed class PlayerEntitlementActionV1
{
    public string Kind { get; set; } = string.Empty;
    // Compatibility aliases for the production web/Desktop advertisement.
    // Not part of the native Cloud wire contract.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? ActionId { get; set; }
    public bool Enabled { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? BusinessState { get; set; }
    public bool RequiresConfirmation { get; set; }
    public string? Blocker { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? RequiredCapability { get; set; }
    public Guid EntitlementId { get; set; }
    public long? SessionId { get; set; }
}

public sealed class PlayerEntitlementItemV1
{
    public Guid EntitlementId { get; set; }
    public int TariffId { get; set; }
    public Guid TariffRevisionId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string AllowanceKind { get; set; } = string.Empty;
    public long? GrantedSeconds { get; set; }
    public long FinalizedConsumedSeconds { get; set; }
    public long? RemainingSeconds { get; set; }
    public string UsageMeter { get; set; } = string.Empty;
    public string StopDisposition { get; set; } = string.Empty;
    public string Behavior { get; set; } = string.Empty;
    public DateTime PurchasedAtUtc { get; set; }
    public DateTime? FirstActivatedAtUtc { get; set; }
    public DateTime? EffectiveExpiresAtUtc { get; set; }
    public DateTime? NextTransitionAtUtc { get; set; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public PlayerPlayActiveConsumptionV1? ActiveConsumption { get; set; }
    public IReadOnlyList<PlayerEntitlementZoneV1> Zones { get; set; } =
        Array.Empty<PlayerEntitlementZoneV1>();
    /// <summary>
    /// Nullable, so an absent value is distinct from false.
    /// </summary>
    public bool? IsUsableAtRequestedZone { get; set; }
    public IReadOnlyList<string> Blockers { get; set; } =
        Array.Empty<string>();
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PlayerEntitlementActionV1>? Actions { get; set; }
}

public sealed class PlayerPlayActiveConsumptionV1
{
    public long SessionId { get; set; }
    public int WorkstationId { get; set; }
    public int ZoneId { get; set; }
    public DateTime StartedAtUtc { get; set; }
    public DateTime HardStopAtUtc { get; set; }
}

public sealed class PlayerEntitlementZoneV1
{
    public int ZoneId { get; set; }
    public string Name { get; set; } = string.Empty;
}

public sealed class PlayerAchievementPageV1
{
    public IReadOnlyList<PlayerAchievementItemV1> Items { get; set; } =
        Array.Empty<PlayerAchievementItemV1>();
}

public sealed class PlayerAchievementItemV1
{
    public int AchievementId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public bool Unlocked { get; set; }
    public string RewardType { get; set; } = string.Empty;
    public decimal RewardValue { get; set; }
}

public sealed class PlayerQuestPageV1
{
    public IReadOnlyList<PlayerQuestItemV1> Items { get; set; } =
        Array.Empty<PlayerQuestItemV1>();
}

public sealed class PlayerQuestItemV1
{
    public int AchievementId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Icon { get; set; }
    public string TriggerType { get; set; } = string.Empty;
    public int ProgressCurrent { get; set; }
    public int ProgressTarget { get; set; }
    public string RewardType { get; set; } = string.Empty;
    public decimal RewardValue { get; set; }
}

public sealed class PlayerLoyaltySummaryV1
{
    public int AchievementsCompleted { get; set; }
    public int AchievementsTotal { get; set; }
    public decimal PersonalDiscountPercent { get; set; }
    public IReadOnlyList<string> AvailableActions { get; set; } =
        Array.Empty<string>();
}

public sealed class PlayerOfferPageV1
{
    /// <summary>
    /// Omitted from JSON when no zone was requested.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public int? RequestedZoneId { get; set; }
    public DateTime AsOfUtc { get; set; }
    public IReadOnlyList<PlayerOfferItemV1> Items { get; set; } =
        Array.Empty<PlayerOfferItemV1>();

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PlayerActionDescriptorV1>? Actions { get; set; }
}

public sealed class PlayerOfferItemV1
{
    // Optional v2 full product/tariff display context. Null fields mean that
    // this cloud edition does not advertise that optional capability.
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public TariffDto? Presentation { get; set; }

    public int TariffId { get; set; }
    public Guid? TariffRevisionId { get; set; }
    public string Name { get; set; } = string.Empty;
    public decimal FixedPrice { get; set; }
    public string Currency { get; set; } = string.Empty;
    public long? GrantedSeconds { get; set; }
    public long? FirstUseLifetimeSeconds { get; set; }
    public bool AllZones { get; set; }
    public IReadOnlyList<int> ZoneIds { get; set; } =
        Array.Empty<int>();
    public string UsageMeter { get; set; } = string.Empty;
    public string StopDisposition { get; set; } = string.Empty;

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<PlayerActionDescriptorV1>? Actions { get; set; }
}

/// <summary>
/// Stable product version shared by the Offer page, specific-product mutation,
/// authority pipeline, and player side-effect scope.
/// </summary>
public static class StoreCatalogProductRevisionV1
{
    /// <summary>
    /// Web defaults write camelCase property names, so the hash depends on this naming policy as
    /// well as on the values.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    /// <summary>
    /// Produces a 64-character lower-case SHA-256 hex string over a normalized projection of the
    /// product. Type is trimmed and lower-cased, Currency trimmed and upper-cased, and Name trimmed
    /// with its case kept. A null Name, Type or Currency hashes the same as an empty one, while
    /// Description and ImageUrl stay null when null.
    /// </summary>
    public static string Compute(StoreCatalogProductV1 product)
    {
        ArgumentNullException.ThrowIfNull(product);
        // The sort key uses the hashed Type, trimmed and lower-cased, so values that differ only in
        // case or padding sort alike.
        var components = product.Components
            .OrderBy(component => component.Type?.Trim().ToLowerInvariant() ?? string.Empty, StringComparer.Ordinal)
            .ThenBy(component => component.ProductId)
            .ThenBy(component => component.TariffId)
            .ThenBy(component => component.Quantity)
            .ThenBy(component => component.DiscountPercent)
            .Select(component => new
            {
                Type = component.Type?.Trim().ToLowerInvariant() ?? string.Empty,
                component.ProductId,
                component.TariffId,
                component.Quantity,
                component.DiscountPercent
            })
            .ToArray();
        // SchemaVersion is fixed at 1 inside the hashed payload, so changing it changes every
        // computed revision.
        var payload = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(new
        {
            SchemaVersion = 1,
            product.ProductId,
            product.CategoryId,
            Name = product.Name?.Trim() ?? string.Empty,
            Type = product.Type?.Trim().ToLowerInvariant() ?? string.Empty,
            product.ListPrice,
            Currency = product.Currency?.Trim().ToUpperInvariant()
                ?? string.Empty,
            product.Highlighted,
            product.ApplyClubDiscount,
            Description = product.Description?.Trim(),
            ImageUrl = product.ImageUrl?.Trim(),
            product.AvailableZoneId,
            Components = components
        }, JsonOptions);
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(payload)).ToLowerInvariant();
    }

    /// <summary>
    /// The revision must pass the shared SHA-256 format check before hex decoding, and &amp;&amp;
    /// prevents decoding a rejected string. FixedTimeEquals then compares the 32 decoded bytes, and
    /// its timing does not depend on where they differ.
    /// </summary>
    public static bool Matches(StoreCatalogProductV1 product, string revision) =>
        CloudEdgeBusinessIntentV1Validator.IsSha256(revision)
        && System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            Convert.FromHexString(Compute(product)),
            Convert.FromHexString(revision));
}
