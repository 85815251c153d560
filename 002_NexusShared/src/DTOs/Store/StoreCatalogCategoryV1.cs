/*
 * Declares the store catalog category type, which has no members.
 */
namespace Nexus.Shared.DTOs.Store;

public sealed class StoreCatalogCategoryV1
{
}
