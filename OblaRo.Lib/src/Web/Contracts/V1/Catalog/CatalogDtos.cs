namespace OblaRo.Web.Contracts.V1.Catalog;

// The store's catalog as the web API sends it (JSON, camelCase names, enums as snake_case).

public enum ProductKindDto
{
    Credit,
    ProSyncSession
}

public enum ProductPriceKindDto
{
    OneTime,
    Recurring
}

/// <summary>
/// One page of the catalog's products.
/// </summary>
public record ProductsPageDto(IReadOnlyList<ProductDto> Items);

public record ProductDto(string Id, string Name, ProductKindDto Kind, bool Active, IReadOnlyList<ProductPriceDto> Prices);

/// <summary>
/// A price of a product; a tiered price gives the unit amount by quantity in <see cref="Tiers"/>.
/// </summary>
public record ProductPriceDto(string Id, ProductPriceKindDto Kind, bool Active, decimal Amount,
    IReadOnlyList<ProductPriceTierDto>? Tiers);

/// <summary>
/// The unit amount for quantities from QtyMin up to QtyMax; no QtyMax means no upper bound.
/// </summary>
public record ProductPriceTierDto(decimal QtyMin, decimal? QtyMax, decimal Amount);
