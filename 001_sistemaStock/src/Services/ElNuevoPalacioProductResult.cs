/*
 * Immutable record holding a product's name, price, image and optional URL.
 */
namespace sistemaStock.Services
{
    internal sealed record ElNuevoPalacioProductResult(string Name, decimal Price, string Image, string? Url = null);
}
