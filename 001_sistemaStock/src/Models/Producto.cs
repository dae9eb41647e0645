/*
 * Models one product: most properties keep a backing field and raise PropertyChanged through
 * OnProp on every set, so bound views refresh. A few setters normalize input first. Cantidad and
 * ToleranciaPeso round to three decimals, and StockMinimo and ToleranciaPeso skip notification
 * when the normalized value is unchanged. ImagenPath is stored raw and resolved on each read
 * against a per-user image folder, with a fallback to an Imagenes folder beside the executable.
 * Clone gives a detached copy for editing.
 */
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using sistemaStock.Helpers;

namespace sistemaStock.Models;

public class Producto : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// SucursalId, Id, NumeroSucursal and SucursalCodigo are auto-properties and raise no
    /// PropertyChanged; SucursalId starts at 1.
    /// </summary>
    public int SucursalId { get; set; } = 1;
    public int Id { get; set; }
    public long? NumeroSucursal { get; set; }
    public string? SucursalCodigo { get; set; }

    private string _articulo = string.Empty;
    public string Articulo
    {
        get => _articulo;
        set { _articulo = value; OnProp(); }
    }

    private string? _marca;
    public string? Marca
    {
        get => _marca;
        set { _marca = value; OnProp(); }
    }

    private string? _codigoBarra;
    public string? CodigoBarra
    {
        get => _codigoBarra;
        set { _codigoBarra = value; OnProp(); }
    }

    private string? _categoria;
    public string? Categoria
    {
        get => _categoria;
        set { _categoria = value; OnProp(); }
    }

    private string? _dato;
    public string? Dato
    {
        get => _dato;
        set { _dato = value; OnProp(); }
    }

    private string? _unidadMedida;
    public string? UnidadMedida
    {
        get => _unidadMedida;
        set { _unidadMedida = value; OnProp(); }
    }

    private string? _talle;
    public string? Talle
    {
        get => _talle;
        set { _talle = value; OnProp(); }
    }

    private string? _color;
    public string? Color
    {
        get => _color;
        set { _color = value; OnProp(); }
    }

    private string? _varianteAtributo1Nombre;
    public string? VarianteAtributo1Nombre
    {
        get => _varianteAtributo1Nombre;
        set { _varianteAtributo1Nombre = value; OnProp(); }
    }

    private string? _varianteAtributo2Nombre;
    public string? VarianteAtributo2Nombre
    {
        get => _varianteAtributo2Nombre;
        set { _varianteAtributo2Nombre = value; OnProp(); }
    }

    // El <c>Lazy</c> difiere la creación de la carpeta hasta el primer acceso a ImgDir.
    private static readonly Lazy<string> _imgDirLazy = new(() =>
    {
        // Builds a fixed per-user path under LocalApplicationData; the lambda runs once per
        // process, on the first read of ImgDir.
        var d = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JalraFen", "PRIRATO", "ImgProductos");
        // CreateDirectory does nothing when the folder already exists, so this also succeeds on
        // every run after the first.
        Directory.CreateDirectory(d);
        return d;
    });

    /// <summary>
    /// Dir. canónico para resolver <see cref="ImagenPath"/>, dentro de <c>LocalAppData</c>.
    /// </summary>
    public static string ImgDir => _imgDirLazy.Value;

    /// <summary>
    /// Imagenes folder beside the application's base directory, the last fallback ImagenPath uses
    /// for relative names missing from ImgDir.
    /// </summary>
    private static readonly string LegacyImgDir =
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Imagenes");

    /// <summary>
    /// Resuelve un path absoluto guardado hacia el absoluto actual. Los paths
    /// antiguos guardados como <c>*/Imagenes/*</c> que ya no existen se buscan por
    /// nombre en <c>imageDirectory</c>. Los demás paths, como <c>ProveedorLogos/*</c>, quedan intactos.
    /// </summary>
    internal static string ResolveStoredFullPath(string storedPath, string imageDirectory)
    {
        // Only paths whose immediate parent folder is named Imagenes, in any letter case, are
        // remapped; a bare file name has no directory, so the parent is null and the path is
        // returned as is.
        var parentFolder = Path.GetFileName(Path.GetDirectoryName(storedPath));
        if (!string.Equals(parentFolder, "Imagenes", StringComparison.OrdinalIgnoreCase))
        {
            return storedPath;
        }

        if (File.Exists(storedPath))
        {
            return storedPath;
        }

        // Example: if stored C:\old\Imagenes\a.jpg is missing, ImgDir\a.jpg is tried and returned
        // if it exists; otherwise the original stored path comes back even though it does not
        // exist.
        var localStoragePath = Path.Combine(
            imageDirectory,
            Path.GetFileName(storedPath));
        return File.Exists(localStoragePath)
            ? localStoragePath
            : storedPath;
    }

    private string? _imagenPath;
    public string? ImagenPath
    {
        get
        {
            // Null, empty or whitespace-only stored values all read as no image.
            if (string.IsNullOrWhiteSpace(_imagenPath)) return null;
            // Absolute paths go through ResolveStoredFullPath so old Imagenes locations can map
            // into ImgDir.
            if (Path.IsPathRooted(_imagenPath))
                return ResolveStoredFullPath(_imagenPath, ImgDir);

            // Relative names, e.g. foo.png, resolve to ImgDir\foo.png when that file exists, else
            // to the legacy Imagenes folder without checking that the file exists there.
            var full = Path.Combine(ImgDir, _imagenPath);
            if (File.Exists(full)) return full;
            return Path.Combine(LegacyImgDir, _imagenPath);
        }
        // The raw value is kept, so every read repeats the file-system checks; RutaImagenCruda
        // returns it unresolved.
        set { _imagenPath = value; OnProp(); }
    }

    // URL pública de la imagen.
    private string? _imagenUrl;
    public string? ImagenUrl
    {
        get => _imagenUrl;
        set { _imagenUrl = value; OnProp(); }
    }

    /// <summary>Hay algún tipo de referencia de imagen (path local o URL pública)?
    /// Distinta a <see cref="ImagenPath"/> (resuelve paths locales con fallback a <c>Imagenes/</c>).</summary>
    public bool TieneImagenReferencia => !string.IsNullOrWhiteSpace(_imagenPath) || !string.IsNullOrWhiteSpace(_imagenUrl);

    /// <summary>El <c>ImagenPath</c> guardado tal cual, sin resolver contra
    /// <c>ImgDir</c>.</summary>
    public string? RutaImagenCruda => _imagenPath;

    private string? _imagenKey;
    public string? ImagenKey
    {
        get => _imagenKey;
        set { _imagenKey = value; OnProp(); }
    }

    // Proveedor por defecto (solo dato para armar compra, no afecta stock)
    public int? ProveedorPredeterminadoID { get; set; }

    // Relación Padre-Hijo (null = padre o producto simple)
    public int? PadreID { get; set; }

    private decimal _cantidad;
    public decimal Cantidad
    {
        get => _cantidad;
        // Math.Round with no mode rounds half to even: 1.2345 becomes 1.234 and 1.2355 becomes
        // 1.236. Notifies even when the value is unchanged.
        set { _cantidad = Math.Round(value, 3); OnProp(); }
    }

    private decimal? _stockMinimo;
    public decimal? StockMinimo
    {
        get => _stockMinimo;
        set
        {
            // Compares after StockMinimoHelper.Normalize, so a value that normalizes to the
            // current one raises nothing.
            var normalized = StockMinimoHelper.Normalize(value);
            if (_stockMinimo == normalized)
                return;

            _stockMinimo = normalized;
            OnProp();
            // StockMinimoDisplay is computed from _stockMinimo, so its bindings need their own
            // notification.
            OnProp(nameof(StockMinimoDisplay));
        }
    }

    public string StockMinimoDisplay
    {
        get
        {
            if (!_stockMinimo.HasValue)
                return "General";

            // Whole values drop decimals (5.000 gives 5); others keep up to three, with a dot
            // whatever the culture (2.5 gives 2.5, 0.1234 gives 0.123).
            var text = _stockMinimo.Value % 1m == 0m
                ? decimal.Truncate(_stockMinimo.Value).ToString(CultureInfo.InvariantCulture)
                : _stockMinimo.Value.ToString("0.###", CultureInfo.InvariantCulture);
            // Weighed products get a kg suffix, e.g. 2.5 kg.
            return VentaPorPeso ? $"{text} kg" : text;
        }
    }

    private decimal _precio;
    public decimal Precio
    {
        get => _precio;
        set { _precio = value; OnProp(); }
    }

    private decimal _precioUnitario;
    public decimal PrecioUnitario
    {
        get => _precioUnitario;
        set { _precioUnitario = value; OnProp(); }
    }

    private decimal _alicuotaIva = BusinessRegion.DefaultIva;
    public decimal AlicuotaIva
    {
        // Reads pass the stored rate through BusinessRegion.EffectiveIva instead of returning the
        // field, while the setter stores the given value unchanged.
        get => BusinessRegion.EffectiveIva(_alicuotaIva);
        set { _alicuotaIva = value; OnProp(); }
    }

    // IVA de costo/compra dentro de Stock. Es independiente de AlicuotaIva
    // (venta del artículo) para no mezclar compras con operaciones comerciales.
    private decimal? _ivaGestionPorcentaje;
    public decimal? IvaGestionPorcentaje
    {
        get => _ivaGestionPorcentaje;
        set { _ivaGestionPorcentaje = value; OnProp(); }
    }

    private decimal _precioVenta;
    public decimal PrecioVenta
    {
        get => _precioVenta;
        set { _precioVenta = value; OnProp(); }
    }

    // Listas de precios alternativas
    private decimal _precioVenta2;
    public decimal PrecioVenta2
    {
        get => _precioVenta2;
        set { _precioVenta2 = value; OnProp(); }
    }

    private decimal _precioVenta3;
    public decimal PrecioVenta3
    {
        get => _precioVenta3;
        set { _precioVenta3 = value; OnProp(); }
    }

    private decimal _precioVenta4;
    public decimal PrecioVenta4
    {
        get => _precioVenta4;
        set { _precioVenta4 = value; OnProp(); }
    }

    private decimal _precioVenta5;
    public decimal PrecioVenta5
    {
        get => _precioVenta5;
        set { _precioVenta5 = value; OnProp(); }
    }

    public string IdentificadorSucursal
    {
        get
        {
            // Null, zero or negative NumeroSucursal falls back to the global Id.
            if (NumeroSucursal is not > 0L)
            {
                return Id.ToString();
            }

            // Pads to at least six digits: 42 gives 000042, and a SucursalCodigo of " ab " turns
            // it into AB-000042.
            var numero = NumeroSucursal.Value.ToString("000000");
            return string.IsNullOrWhiteSpace(SucursalCodigo)
                ? numero
                : SucursalCodigo.Trim().ToUpperInvariant() + "-" + numero;
        }
    }

    /// <summary>Identificador numérico visible en Stock: el sufijo de la sucursal
    /// cuando existe; el Id global solo queda como fallback legacy sin sufijo.</summary>
    public string NumeroVisibleStock =>
        NumeroSucursal is > 0L
            ? NumeroSucursal.Value.ToString(CultureInfo.InvariantCulture)
            : Id.ToString(CultureInfo.InvariantCulture);

    private bool _ventaPorPeso;
    public bool VentaPorPeso
    {
        get => _ventaPorPeso;
        set { _ventaPorPeso = value; OnProp(); }
    }

    private decimal? _toleranciaPeso = 0m;
    public decimal? ToleranciaPeso
    {
        get => _toleranciaPeso;
        set
        {
            // Rounds half away from zero to three decimals (0.0005 becomes 0.001); null stays
            // null, and the field starts at 0, not null.
            var normalized = value.HasValue
                ? Math.Round(value.Value, 3, MidpointRounding.AwayFromZero)
                : (decimal?)null;
            if (_toleranciaPeso == normalized)
                return;

            _toleranciaPeso = normalized;
            OnProp();
        }
    }

    // SOLO UI / AUDITORÍA.
    private string _fechaRegistro = "";
    public string FechaRegistro
    {
        get => _fechaRegistro;
        set { _fechaRegistro = value; OnProp(); }
    }

    private string _fechaRegistroFormateada = "";
    public string FechaRegistroFormateada
    {
        get => _fechaRegistroFormateada;
        set { _fechaRegistroFormateada = value; OnProp(); }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnProp(); }
    }

    /// <summary>
    /// True cuando este producto es un padre de variantes agrupado LOCALMENTE en la vista,
    /// no un producto persistido.
    /// </summary>
    private bool _esProductoPadreVisual;
    public bool EsProductoPadreVisual
    {
        get => _esProductoPadreVisual;
        set { _esProductoPadreVisual = value; OnProp(); }
    }

    private string? _nombreProveedor;
    public string? NombreProveedor
    {
        get => _nombreProveedor;
        set { _nombreProveedor = value; OnProp(); }
    }

    public Producto Clone()
    {
        // MemberwiseClone copies every field; all of them are value types or strings, so edits on
        // the clone leave the original untouched.
        var clon = (Producto)MemberwiseClone();
        // The copied event delegate is cleared so the original's subscribers are not notified by
        // changes to the clone.
        clon.PropertyChanged = null;
        return clon;
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name; the StockMinimo setter passes
    /// StockMinimoDisplay explicitly.
    /// </summary>
    protected void OnProp([CallerMemberName] string? propertyName = null)
        => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
}
