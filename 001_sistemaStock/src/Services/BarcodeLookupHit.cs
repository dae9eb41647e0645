/*
 * Immutable record with value equality that carries one barcode lookup result's text fields and
 * image URL.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Web;

namespace sistemaStock.Services
{
    /// <summary>
    /// BuscarImagen defaults to true when a caller omits it.
    /// </summary>
    internal sealed record BarcodeLookupHit(
        string Source,
        string Articulo,
        string Marca,
        string Categoria,
        string Dato,
        string UnidadMedida,
        string ImagenUrl,
        bool BuscarImagen = true);
}
