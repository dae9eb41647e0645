namespace sistemaStock.Helpers;

public static partial class HtmlInvoiceHelper
{
    /// <summary>
    /// Estrategia de resolución de los ejecutables del driver del navegador,
    /// usada por el bootstrap de Selenium.
    /// </summary>
    private enum DriverResolutionStrategy
    {
        Bundled,
        SeleniumManager,
    }
}

public record VentaResumenDto(
    string Articulo,
    string? Marca,
    string? Talle,
    string? Color,
    decimal CantidadVendida,
    bool VentaPorPeso)
{
    /// <summary>
    /// Parameterless constructor fills every positional value with a default: empty article name,
    /// null variant fields, zero quantity, not sold by weight. ProductoId stays zero unless set
    /// through init.
    /// </summary>
    public VentaResumenDto()
        : this(string.Empty, null, null, null, decimal.Zero, false)
    {
    }

    /// <summary>
    /// Identidad del artículo en la DB que lo origina. Cero para items
    /// sueltos sin producto_id.
    /// </summary>
    public int ProductoId { get; init; }
}

public record DeviceVersionInfo(string DeviceName, string Version, DateTime? LastSeen)
{
    /// <summary>
    /// Parameterless constructor leaves LastSeen and the branch fields null, with empty name and
    /// version.
    /// </summary>
    public DeviceVersionInfo()
        : this(string.Empty, string.Empty, null)
    {
    }

    /// <summary>
    /// Sucursal a la que pertenece el device (puede ser null).
    /// </summary>
    public int? SucursalId { get; init; }
    public string? SucursalNombre { get; init; }

    /// <summary>
    /// Unlike SucursalId, this count is not nullable and defaults to zero when not set.
    /// </summary>
    public int SucursalesActivas { get; init; }
}
