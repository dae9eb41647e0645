/*
 * Declares small immutable records for invoice ingestion: a product query, a matched product with
 * its kind, match info with an optional score, and exact or fuzzy supplier candidates.
 */
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using sistemaStock.Helpers;
using sistemaStock.Models;
namespace sistemaStock.Services
{
    internal sealed record InvoiceProductQuery(string Codigo, string Articulo);
    internal sealed record InvoiceProductMatch(Producto Producto, string Tipo);
    internal sealed record InvoiceMatchInfo(InvoiceMatchKind Kind, int? Score);
    internal sealed record InvoiceSupplierMatch(Proveedor? Exact, Proveedor? Fuzzy);
}
