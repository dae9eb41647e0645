/*
 * Models the start-screen dashboard: cards made of rows, chart bars, and an aggregate holding
 * lists, status texts and cash-box flags. Deferred data comes through delegate properties that
 * take a CancellationToken, plus a query record when paging. Both System.Text.Json and Newtonsoft
 * skip these delegates, so serialized output carries only plain data. Rows and cards use init-only
 * setters, so ConDetalles returns a modified copy instead of changing a row. Snapshot returns a
 * copy of the dashboard with its own Indicadores, Resumen and Barras collections.
 */
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using MaterialDesignThemes.Wpf;
using sistemaStock.Helpers;

namespace sistemaStock.Models;

public sealed class InicioFila
{
    public string Titulo { get; init; } = string.Empty;
    public string Descripcion { get; init; } = string.Empty;
    public string Valor { get; init; } = string.Empty;
    public string Fecha { get; init; } = string.Empty;
    public PackIconKind Icono { get; init; } = PackIconKind.FileDocumentOutline;
    public IReadOnlyList<InicioFila> Detalles { get; init; } = Array.Empty<InicioFila>();
    /// <summary>
    /// True once Detalles has any element; the default empty array keeps Count safe without a null
    /// check.
    /// </summary>
    public bool TieneDetalles => Detalles.Count > 0;
    public string Filtro { get; init; } = string.Empty;
    public string Etiqueta { get; init; } = string.Empty;
    public bool TieneEtiqueta => !string.IsNullOrEmpty(Etiqueta);
    public string Busqueda { get; init; } = string.Empty;
    public InicioDocumento? Documento { get; init; }
    public bool TieneDocumento => Documento != null;
    public InicioDestino Destino { get; init; }
    /// <summary>
    /// Clave and CajaSesion are ignored by both serializers, so a row that is serialized and read
    /// back has both as null.
    /// </summary>
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public InicioDetalleClave? Clave { get; init; }
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public InicioCajaSesion? CajaSesion { get; init; }

    /// <summary>
    /// Copies every init property except Detalles, which it replaces. A property added to
    /// InicioFila must also be copied here, or ConDetalles drops it silently.
    /// </summary>
    internal InicioFila ConDetalles(IReadOnlyList<InicioFila> detalles) =>
        new()
        {
            Titulo = Titulo,
            Descripcion = Descripcion,
            Valor = Valor,
            Fecha = Fecha,
            Icono = Icono,
            Detalles = detalles,
            Filtro = Filtro,
            Etiqueta = Etiqueta,
            Busqueda = Busqueda,
            Documento = Documento,
            Destino = Destino,
            Clave = Clave,
            CajaSesion = CajaSesion
        };
}

/// <summary>Sesión de caja asociada a una fila del resumen del inicio.</summary>
public sealed record InicioCajaSesion(
    long Id,
    DateTime FechaApertura,
    DateTime? FechaCierre);

/// <summary>Referencia al documento de una fila del inicio.</summary>
public sealed record InicioDocumento(
    long Id,
    string Tipo,
    DateTime Fecha,
    int SucursalId);

public sealed class InicioTarjeta
{
    public string Titulo { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to a dash, so a card whose value has not been set still shows a placeholder instead
    /// of an empty string.
    /// </summary>
    public string Valor { get; init; } = "—";
    public string Subtitulo { get; init; } = string.Empty;
    public string Detalle { get; init; } = string.Empty;
    public PackIconKind Icono { get; init; }
    public IReadOnlyList<InicioFila> Filas { get; init; } = Array.Empty<InicioFila>();
    public bool Oculto { get; init; }
    public bool Cargando { get; init; }
    public InicioResalte Resalte { get; init; }
    public InicioDestino Destino { get; init; }
    /// <summary>
    /// CargarFilas loads rows on demand and CargarPagina serves paged queries. Either may be null,
    /// so callers must check before invoking.
    /// </summary>
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public Func<CancellationToken, Task<IReadOnlyList<InicioFila>>>? CargarFilas { get; init; }
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public Func<InicioDetalleConsulta, CancellationToken, Task<InicioDetallePagina>>? CargarPagina { get; init; }
}

public sealed class InicioBarra
{
    public string Dia { get; init; } = string.Empty;
    public double Alto { get; init; }
    public string Importe { get; init; } = string.Empty;
    public string Descripcion { get; init; } = string.Empty;
    public bool Negativo { get; init; }
    public bool NoNegativo => !Negativo;
}

public sealed class InicioDashboard
{
    public string Contexto { get; init; } = string.Empty;
    public bool EsAdministrador { get; init; }
    public bool EsEmpleado => !EsAdministrador;
    public bool ImportesVisibles { get; init; }
    /// <summary>
    /// These three lists have private setters, so outside this class only Snapshot replaces them.
    /// Resumen is an ObservableCollection, so adding or removing cards notifies its observers.
    /// </summary>
    public List<InicioTarjeta> Indicadores { get; private set; } = new();
    public ObservableCollection<InicioTarjeta> Resumen { get; private set; } = new();
    public List<InicioBarra> Barras { get; private set; } = new();
    public IReadOnlyList<InicioFila> Movimientos { get; set; } = Array.Empty<InicioFila>();
    public IReadOnlyList<InicioFila> Stock { get; set; } = Array.Empty<InicioFila>();
    public IReadOnlyList<InicioFila> Productos { get; set; } = Array.Empty<InicioFila>();
    public IReadOnlyList<InicioFila> VentasSemana { get; set; } = Array.Empty<InicioFila>();
    public string MovimientosTitulo { get; init; } = "Mis movimientos recientes";
    public string MovimientosDescripcion { get; init; } = "Ventas, notas, presupuestos y remitos del usuario conectado.";
    /// <summary>
    /// Computed on every read, so it reflects the code CurrencyFormatter returns at that moment.
    /// </summary>
    public string VentasSemanaSubtitulo => "Ventas menos notas de crédito, más notas de débito · " + CurrencyFormatter.GetLocalDisplayCode();
    public string MovimientosEstado { get; set; } = "Sin documentos propios en los últimos 30 días.";
    public string StockEstado { get; set; } = "No hay productos con bajo stock.";
    public string StockResumen { get; set; } = string.Empty;
    public string ProductosEstado { get; set; } = "Todavía no hay ventas propias esta semana.";
    public string GraficoEstado { get; set; } = string.Empty;
    public string Aviso { get; set; } = string.Empty;
    public int CantidadVentasSemana { get; set; }
    public bool CajaAbierta { get; set; }
    public bool CajaDisponible { get; set; }
    public bool PuedeAccionarCaja { get; set; }
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public Func<CancellationToken, Task<IReadOnlyList<InicioFila>>>? CargarVentasSemana { get; set; }
    public string AccionCaja => CajaAbierta ? "Ver caja" : "Abrir caja";
    public string CajaAyuda => CajaAbierta
        ? "Consultá tu sesión y sus movimientos."
        : "Abrí el control de caja para iniciar tu sesión.";
    public bool TieneAviso => !string.IsNullOrEmpty(Aviso);
    /// <summary>
    /// The preview properties take at most the first five items in list order, with no sorting of
    /// their own.
    /// </summary>
    public IEnumerable<InicioFila> MovimientosPreview => Movimientos.Take(5);
    public IEnumerable<InicioFila> StockPreview => Stock.Take(5);
    public int StockTotal { get; set; }
    /// <summary>
    /// Both System.Text.Json and Newtonsoft ignore this delegate, like the neighbouring loaders.
    /// </summary>
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public Func<CancellationToken, Task<IReadOnlyList<InicioFila>>>? CargarStock { get; set; }
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public Func<InicioDetalleConsulta, CancellationToken, Task<InicioDetallePagina>>? CargarPaginaStock { get; set; }
    [JsonIgnore, Newtonsoft.Json.JsonIgnore] public Func<InicioDetalleConsulta, CancellationToken, Task<InicioDetallePagina>>? CargarPaginaVentasSemana { get; set; }
    public IEnumerable<InicioFila> ProductosPreview => Productos.Take(5);
    public bool SinMovimientos => Movimientos.Count == 0;
    public bool SinStock => Stock.Count == 0;
    public bool SinProductos => Productos.Count == 0;
    public bool DatosListos { get; set; }
    /// <summary>
    /// The Confirmado variants also require DatosListos. An empty list before loading finishes
    /// therefore never reports "no data".
    /// </summary>
    public bool SinMovimientosConfirmado => DatosListos && Movimientos.Count == 0;
    public bool SinStockConfirmado => DatosListos && Stock.Count == 0;
    public bool SinProductosConfirmado => DatosListos && Productos.Count == 0;

    /// <summary>
    /// MemberwiseClone copies references only. The three collections are rebuilt so adding or
    /// removing items on the copy leaves the original untouched. The cards and bars inside them are
    /// still shared, as are Movimientos, Stock, Productos, VentasSemana and the loader delegates.
    /// </summary>
    internal InicioDashboard Snapshot()
    {
        var copia = (InicioDashboard)MemberwiseClone();
        copia.Indicadores = new List<InicioTarjeta>(Indicadores);
        copia.Resumen = new ObservableCollection<InicioTarjeta>(Resumen);
        copia.Barras = new List<InicioBarra>(Barras);
        return copia;
    }
}

/// <summary>
/// Carries a fixed Spanish message saying the context or permissions changed; the constructor takes
/// no arguments.
/// </summary>
internal sealed class InicioDetalleContextChangedException : InvalidOperationException
{
    public InicioDetalleContextChangedException()
        : base("El contexto o los permisos cambiaron.")
    {
    }
}

public sealed record InicioDetalleConsulta(
    string Texto = "",
    string Categoria = "Todos",
    InicioDetalleClave? Ancla = null,
    bool Anterior = false,
    int Tamano = 50,
    DateTime? Desde = null,
    DateTime? Hasta = null);
