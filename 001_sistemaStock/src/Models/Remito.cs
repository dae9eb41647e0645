using System.Collections.Generic;
using System.Linq;

namespace sistemaStock.Models;

/// <summary>
/// Cabecera del remito.
/// </summary>
public class Remito
{
    public long Id { get; set; } // PK
    public int SucursalId { get; set; } = 1;
    public string NumeroInterno { get; set; } = string.Empty;
    public System.DateTime FechaHora { get; set; } = System.DateTime.Now;
    public RemitoOrigen Origen { get; set; } = RemitoOrigen.Directo;
    public RemitoEstado Estado { get; set; } = RemitoEstado.Emitido;

    // Comportamiento operativo
    public bool ImpactaStock { get; set; }

    // Relación con venta origen (opcional)
    public long? VentaOrigenId { get; set; }

    // Mostrar precios en el remito
    public bool MostrarPrecios { get; set; }

    // Moneda
    public string MonedaId { get; set; } = "ARS";
    /// <summary>
    /// Defaults to a rate of 1 for the default ARS currency.
    /// </summary>
    public decimal MonedaCotizacion { get; set; } = 1;

    // Importes
    public decimal Subtotal { get; set; }
    public decimal Descuento { get; set; }
    public decimal Recargo { get; set; }
    public decimal TotalFinal { get; set; }

    // Lista de precios
    public int ListaPrecioId { get; set; } = 1;

    // Cliente receptor
    public int ClienteId { get; set; }
    public int? TipoDocReceptor { get; set; }
    public string? NroDocReceptor { get; set; }
    public string? CondicionIvaReceptor { get; set; }
    public string RazonSocialReceptor { get; set; } = string.Empty;

    // Logística
    public System.DateTime? FechaEntrega { get; set; }
    public string DomicilioEntrega { get; set; } = string.Empty;
    public string? ReceptorNombre { get; set; }
    public string? ReceptorDocumento { get; set; }
    public string? Transportista { get; set; }
    public string? Vehiculo { get; set; }
    public string? Patente { get; set; }
    public int? CantidadBultos { get; set; }

    // Texto libre
    public string? OrdenCompra { get; set; }
    public string? Observaciones { get; set; }
    public string? Leyenda { get; set; }

    // Snapshot datos emisor
    public string? EmisorRazonSocial { get; set; }
    public string? EmisorDomicilio { get; set; }
    public string? EmisorCondicionIva { get; set; }
    public string? EmisorBusinessName { get; set; }
    public string? EmisorBusinessAddress { get; set; }
    public string? EmisorIngresosBrutos { get; set; }
    public string? EmisorProvincia { get; set; }
    public string? EmisorCuit { get; set; }
    public string? EmisorInicioActividades { get; set; }

    // Auditoría
    public int? VendedorId { get; set; }
    public int? AnuladoPorUsuarioId { get; set; }
    public System.DateTime? AnuladoEn { get; set; }
    public string? MotivoAnulacion { get; set; }
    public System.DateTime? ConvertidoEn { get; set; }

    public long? NumeroSucursal { get; set; }
    public string? SucursalCodigo { get; set; }
    public string? NumeroInternoOriginal { get; set; }
    public string? OfflineSyncId { get; set; }
    public System.DateTime? UpdatedAtUtc { get; set; }

    /// <summary>
    /// Uses the same branch format as Producto; without a branch number it falls back to
    /// NumeroInterno, and to Id only when that is blank.
    /// </summary>
    public string IdentificadorSucursal =>
        NumeroSucursal is > 0L
            ? string.IsNullOrWhiteSpace(SucursalCodigo)
                ? NumeroSucursal.Value.ToString("000000")
                : SucursalCodigo.Trim().ToUpperInvariant() + "-" + NumeroSucursal.Value.ToString("000000")
            : string.IsNullOrWhiteSpace(NumeroInterno) ? Id.ToString() : NumeroInterno;

    // Items
    public List<RemitoItem> Items { get; set; } = new();

    // Impresión en ticket
    /// <summary>
    /// Internal document kind printed as the ticket title: "R" (remito, non-fiscal).
    /// </summary>
    public string TipoComprobanteInterno => "R";

    /// <summary>
    /// Date up to which the remito can still be turned into a sale; null when it has no limit.
    /// </summary>
    public System.DateTime? PlazoRenovacionVenta { get; set; }

    /// <summary>
    /// Symbol for amounts in a foreign currency (US$ for dollars); null for the local currency,
    /// whose symbol comes from the culture.
    /// </summary>
    public string? MonedaSimbolo => sistemaStock.Helpers.CurrencyFormatter.IsUsdCurrency(MonedaId) ? "US$" : null;

    /// <summary>VAT of all items (sum of each item's MontoIvaItem).</summary>
    public decimal IvaTotal => Items.Sum(i => i.MontoIvaItem);

    /// <summary>Adjustments besides the items: surcharge minus discount.</summary>
    public decimal Otros => Recargo - Descuento;

    /// <summary>AFIP code of the issuer's VAT condition, 0 when the text is not a known one.</summary>
    public int EmisorCondicionIvaCodigo =>
        sistemaStock.Helpers.AfipReceptorValidacion.CodigoCondicionIva(EmisorCondicionIva?.Trim() ?? string.Empty);

    /// <summary>AFIP code of the receptor's VAT condition, 0 when the text is not a known one.</summary>
    public int ReceptorCondIvaCodigo =>
        sistemaStock.Helpers.AfipReceptorValidacion.CodigoCondicionIva(CondicionIvaReceptor?.Trim() ?? string.Empty);
}

/// <summary>
/// Detalle de ítem de remito.
/// </summary>
public class RemitoItem
{
    public long Id { get; set; }
    public long RemitoId { get; set; }
    public int SucursalId { get; set; }
    public int? ProductoId { get; set; }
    public long? VentaItemOrigenId { get; set; }

    // Snapshot de producto
    public string Articulo { get; set; } = string.Empty;
    public string? Marca { get; set; }
    public string? Categoria { get; set; }
    public string? CodigoBarra { get; set; }
    public string? ImagenPath { get; set; }
    public string? ImagenUrl { get; set; }

    // Cantidades y precios
    public int ListaPrecioId { get; set; } = 1;
    public decimal Cantidad { get; set; }
    public decimal PrecioUnitario { get; set; }
    public decimal Importe { get; set; }

    // Peso / unidad / variante
    public bool VentaPorPeso { get; set; }
    public string? UnidadMedida { get; set; }
    public string? Talle { get; set; }
    public string? Color { get; set; }
    public string? Atributo1Nombre { get; set; }
    public string? Atributo2Nombre { get; set; }

    // IVA
    public decimal AlicuotaIvaAplicada { get; set; }
    public decimal MontoIvaItem { get; set; }

    // Costo
    public decimal CostoUnitario { get; set; }

    public string DescripcionCompleta
    {
        get
        {
            // Blank parts are skipped and the unit "u" is left out, so shirt, size M, red, "u"
            // gives "shirt - Talle M - red".
            string?[] parts = {
                Articulo,
                string.IsNullOrWhiteSpace(Talle) ? null : $"Talle {Talle}",
                string.IsNullOrWhiteSpace(Color) ? null : Color,
                string.IsNullOrWhiteSpace(UnidadMedida) || UnidadMedida == "u" ? null : UnidadMedida
            };
            return string.Join(" - ", System.Linq.Enumerable.Where(parts, p => !string.IsNullOrWhiteSpace(p)));
        }
    }
}
