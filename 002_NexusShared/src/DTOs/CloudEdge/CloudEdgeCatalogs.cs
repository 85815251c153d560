/*
 * Data shapes for catalog documents: an app manifest whose categories and apps stay raw JSON, a
 * tariff catalog grouping TariffDto entries by zone, and a store catalog of categories and
 * products whose components refer to other products or tariffs.
 */
using System.Text.Json;
using Nexus.Shared.DTOs;
using Nexus.Shared.DTOs.Store;

namespace Nexus.Shared.DTOs.CloudEdge;

public sealed class ClubAppCatalogManifestV1
{
    public int SchemaVersion { get; set; } = 1;
    /// <summary>
    /// Kept as JsonElement so categories and apps pass through without a typed model. When left
    /// unset, they have ValueKind Undefined.
    /// </summary>
    public JsonElement Categories { get; set; }
    public JsonElement Apps { get; set; }
}

public sealed class TariffCatalogSnapshotV1
{
    public int SchemaVersion { get; set; } = 1;
    public string Currency { get; set; } = string.Empty;
    /// <summary>
    /// Collections default to empty arrays, so an object created without setting them has empty
    /// lists instead of null.
    /// </summary>
    public IReadOnlyList<TariffCatalogZoneV1> Zones { get; set; } =
        Array.Empty<TariffCatalogZoneV1>();
}

public sealed class TariffCatalogZoneV1
{
    public int ZoneId { get; set; }
    public string ZoneName { get; set; } = string.Empty;
    public decimal BaseHourlyRate { get; set; }
    public IReadOnlyList<TariffDto> Tariffs { get; set; } = Array.Empty<TariffDto>();
}

public sealed class StoreCatalogSnapshotV1
{
    public int SchemaVersion { get; set; } = 1;
    public string Currency { get; set; } = string.Empty;
    public IReadOnlyList<StoreCatalogCategoryV1> Categories { get; set; } =
        Array.Empty<StoreCatalogCategoryV1>();
    public IReadOnlyList<StoreCatalogProductV1> Products { get; set; } =
        Array.Empty<StoreCatalogProductV1>();
}

public sealed class StoreCatalogProductV1
{
    public int ProductId { get; set; }
    public string Revision { get; set; } = string.Empty;
    public int CategoryId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Type { get; set; } = string.Empty;
    public decimal ListPrice { get; set; }
    public string Currency { get; set; } = string.Empty;
    public int StockQuantity { get; set; }
    public bool IsAvailable { get; set; }
    public bool Highlighted { get; set; }
    public bool ApplyClubDiscount { get; set; }
    public string? ImageUrl { get; set; }
    public IReadOnlyList<StoreCatalogComponentV1> Components { get; set; } =
        Array.Empty<StoreCatalogComponentV1>();
    public int? AvailableZoneId { get; set; }
}

public sealed class StoreCatalogComponentV1
{
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// ProductId and TariffId are both nullable, and nothing here ties which one is set to Type.
    /// </summary>
    public int? ProductId { get; set; }
    public int? TariffId { get; set; }
    public int Quantity { get; set; }
    public decimal? DiscountPercent { get; set; }
}
