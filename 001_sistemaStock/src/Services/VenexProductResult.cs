/*
 * Carries one product's price, name, image and URL; Name and Url default to empty.
 */
namespace sistemaStock.Services;

public sealed class VenexProductResult
{
    public decimal Price { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Image { get; init; }
    public string Url { get; init; } = string.Empty;
}
