/*
 * Tests the catalog snapshot contract and its entity tag matching, plus the store product revision
 * hash. The snapshot test starts from a valid snapshot and breaks one field at a time. The
 * revision test checks which product changes alter the hash.
 */
using System.Text.Json;
using Nexus.Shared.DTOs.CloudEdge;

namespace Nexus.Gateway.Tests.Shared;

public class CatalogTests
{
    [Fact]
    public void A_catalog_snapshot_is_valid_for_a_known_plane_and_served_under_its_entity_tag()
    {
        var snapshot = new CloudEdgeCatalogSnapshotV1
        {
            Plane = CloudEdgeCatalogContractV1.NormalizePlane(" tariff-catalog "),
            ClubId = 1,
            Version = new string('e', 64),
            GeneratedAtUtc = DateTime.UtcNow,
            Payload = JsonDocument.Parse("{\"zones\":[]}").RootElement,
        };
        Assert.True(CloudEdgeCatalogSnapshotV1Validator.IsValid(snapshot));
        var tag = CloudEdgeCatalogContractV1.FormatEntityTag(snapshot.Version);
        // One header value may hold a comma-separated list, and it matches when any entry is the
        // snapshot's tag.
        Assert.True(CloudEdgeCatalogContractV1.MatchesEntityTag(["\"other\", " + tag], snapshot.Version));

        snapshot.Version = snapshot.Version.ToUpperInvariant();
        // The version must be lowercase hex, and the payload must be a JSON object: an array or an
        // undefined element is refused.
        Assert.False(CloudEdgeCatalogSnapshotV1Validator.IsValid(snapshot));
        snapshot.Version = new string('e', 64);
        snapshot.Payload = JsonDocument.Parse("[]").RootElement;
        Assert.False(CloudEdgeCatalogSnapshotV1Validator.IsValid(snapshot));
        snapshot.Payload = default;
        Assert.False(CloudEdgeCatalogSnapshotV1Validator.IsValid(snapshot));
        // "App-Catalog" is not normalized but rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => CloudEdgeCatalogContractV1.NormalizePlane("App-Catalog"));
    }

    [Theory]
    [InlineData("W/\"v1\"", true)]
    [InlineData("v1", true)]
    [InlineData("*", true)]
    [InlineData("\"v2\", \"v3\"", false)]
    [InlineData("\"V1\"", false)]
    public void Entity_tags_match_like_if_none_match(string header, bool expected)
    {
        // A weak "W/" prefix, an unquoted value and "*" all match "v1". A list without it, or a
        // differently cased tag, does not.
        Assert.Equal(expected, CloudEdgeCatalogContractV1.MatchesEntityTag([header], "v1"));
    }

    [Fact]
    public void Product_revision_ignores_component_order_and_text_noise_but_not_price()
    {
        StoreCatalogProductV1 Product(string name, decimal price, params StoreCatalogComponentV1[] components) => new()
        {
            ProductId = 5, CategoryId = 2, Name = name, Type = "Bundle", ListPrice = price, Currency = "eur", Components = components,
        };
        var drink = new StoreCatalogComponentV1 { Type = "product", ProductId = 3, Quantity = 1 };
        var hour = new StoreCatalogComponentV1 { Type = "tariff", TariffId = 4, Quantity = 1 };

        // The revision is 64 lowercase hex digits with no prefix.
        var revision = StoreCatalogProductRevisionV1.Compute(Product("Combo", 9m, drink, hour));
        Assert.Matches("^[0-9a-f]{64}$", revision);
        // Reordering components and padding the name give the same revision.
        Assert.Equal(revision, StoreCatalogProductRevisionV1.Compute(Product(" Combo ", 9m, hour, drink)));
        // Matches accepts an uppercase revision but not one with a "sha256:" prefix. Changing the
        // price from 9 to 9.5 changes the revision.
        Assert.True(StoreCatalogProductRevisionV1.Matches(Product("Combo", 9m, drink, hour), revision.ToUpperInvariant()));
        Assert.False(StoreCatalogProductRevisionV1.Matches(Product("Combo", 9.5m, drink, hour), revision));
        Assert.False(StoreCatalogProductRevisionV1.Matches(Product("Combo", 9m, drink, hour), "sha256:" + revision));
    }
}
