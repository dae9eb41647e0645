/*
 * Holds the row view models behind the barcode label control, plus small helpers that build parts
 * of its UI. BarcodeItemVM keeps one product's five list prices, its chosen price list and its
 * copy count. It works out the shown price through PrecioListaHelper, using the lists registered
 * as active. It also loads a thumbnail in the background and hands the result to the WPF
 * dispatcher. BlockRowVM mirrors one label block's visibility, font size, bold and uppercase
 * flags. It raises PropertyChanged for bindings and Changed so the parent control hears about
 * edits.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using sistemaStock.Converters;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using Application = System.Windows.Application;
using UserControl = System.Windows.Controls.UserControl;

namespace sistemaStock.Ventanas
{
public partial class CustomBarcodeControl : UserControl
{
    /// <summary>
    /// The default status text is what bindings see until code assigns another value.
    /// </summary>
    public static readonly DependencyProperty PriceListsStatusProperty = DependencyProperty.Register(
        nameof(PriceListsStatus),
        typeof(string),
        typeof(CustomBarcodeControl),
        new PropertyMetadata("Cargando listas…"));

    // Debounce: amortigua la ráfaga de renders mientras se tipea en un
    // TextBox (cada tecla dispara TextChanged). 250 ms es el punto medio
    // entre percepción de respuesta inmediata y coalescing efectivo.
    private static readonly TimeSpan PreviewDebounce = TimeSpan.FromMilliseconds(250);
    private static readonly TimeSpan FitSliceBudget = TimeSpan.FromMilliseconds(20);

    /// <summary>
    /// A null column is ignored, so callers can pass a column that may be absent without checking
    /// first.
    /// </summary>
    private void AddColumnOption(DataGridColumn column, string id, string displayName,
        bool defaultVisible, bool requiresVariants = false)
    {
        if (column == null)
            return;

        // Options are appended in call order, and duplicate ids are not checked.
        _columnOptions.Add(new CodigosColumnOption(
            id, displayName, column, defaultVisible, requiresVariants));
    }

    internal static System.Windows.Controls.TextBlock CreateWarningText(
        string text, string tag, double size, FontWeight weight, Thickness margin)
    {
        var tb = new System.Windows.Controls.TextBlock
        {
            Text = text,
            Tag = tag,
            FontSize = size,
            FontWeight = weight,
            Margin = margin,
            TextWrapping = TextWrapping.Wrap
        };
        // A resource reference rather than a fixed brush lets the text colour follow later changes
        // to the "AppWarningForegroundBrush" resource.
        tb.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AppWarningForegroundBrush");
        return tb;
    }

    public sealed class BarcodeItemVM : INotifyPropertyChanged
    {
        private readonly decimal _priceList1;
        private readonly decimal _priceList2;
        private readonly decimal _priceList3;
        private readonly decimal _priceList4;
        private readonly decimal _priceList5;
        /// <summary>
        /// Price list ids run from 1 to 5, and 1 is the starting list.
        /// </summary>
        private int _selectedListaPrecioId = 1;
        /// <summary>
        /// Stays null until EnsureSelectedListaPrecioId receives at least one id between 1 and 5.
        /// </summary>
        private IReadOnlyList<int>? _activeListIds;
        private int _copies = 1;
        private BitmapSource? _thumbnailSource;

        public BarcodeItemVM(string code, string articulo, decimal price, decimal iva, bool isCustom,
            decimal? price2 = null, decimal? price3 = null, decimal? price4 = null, decimal? price5 = null,
            string? dato = null, string? unidadMedida = null, string? talle = null, string? color = null,
            string? marca = null, string? categoria = null, bool ventaPorPeso = false,
            string? imagenUrl = null, string? imagenPath = null, int productId = 0, bool loadThumbnail = true,
            int? parentProductId = null)
        {
            Code = code;
            Articulo = articulo;
            Iva = iva;
            IsCustom = isCustom;
            _priceList1 = price;
            // Any missing list price falls back to the base price. For example, price 100 with
            // price3 null gives list 3 a price of 100.
            _priceList2 = price2 ?? price;
            _priceList3 = price3 ?? price;
            _priceList4 = price4 ?? price;
            _priceList5 = price5 ?? price;
            Dato = dato;
            UnidadMedida = unidadMedida;
            Talle = talle;
            Color = color;
            Marca = marca;
            Categoria = categoria;
            VentaPorPeso = ventaPorPeso;
            ImagenUrl = imagenUrl;
            ImagenPath = imagenPath;
            ProductId = productId;
            ParentProductId = parentProductId;
            // The task is discarded because EnsureThumbnailAsync catches its own exceptions. Pass
            // loadThumbnail false to defer the image load.
            if (loadThumbnail)
                _ = EnsureThumbnailAsync();
        }

        public int ProductId { get; }
        public int? ParentProductId { get; }
        public string Code { get; }
        /// <summary>
        /// A positive ProductId gives "PRODUCT:42" for product 42. Otherwise the raw code is used.
        /// Invariant culture keeps the digits culture-independent.
        /// </summary>
        public string CacheIdentity =>
            ProductId > 0 ? $"PRODUCT:{ProductId.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : Code;
        /// <summary>
        /// Product 42 gives "P42". With ProductId 0, Code "ABC", Talle "M" and a null Color, the
        /// key is "CABC|M|". The P and C prefixes keep the two forms from colliding.
        /// </summary>
        internal string HistoryKey =>
            ProductId > 0 ? $"P{ProductId.ToString(System.Globalization.CultureInfo.InvariantCulture)}" : $"C{Code}|{Talle}|{Color}";
        public string Articulo { get; }
        /// <summary>
        /// Recomputed on every read from the selected list and the active list ids.
        /// </summary>
        public decimal Price => GetPriceByListId(SelectedListaPrecioId);
        /// <summary>
        /// Formatted with Argentine culture rules no matter which culture the thread uses.
        /// </summary>
        public string PriceDisplay => Price.ToCurrencyClean(System.Globalization.CultureInfo.GetCultureInfo("es-AR"));
        public string PriceList1Display => _priceList1.ToCurrencyClean(System.Globalization.CultureInfo.GetCultureInfo("es-AR"));
        public string PriceList2Display => _priceList2.ToCurrencyClean(System.Globalization.CultureInfo.GetCultureInfo("es-AR"));
        public string PriceList3Display => _priceList3.ToCurrencyClean(System.Globalization.CultureInfo.GetCultureInfo("es-AR"));
        public string PriceList4Display => _priceList4.ToCurrencyClean(System.Globalization.CultureInfo.GetCultureInfo("es-AR"));
        public string PriceList5Display => _priceList5.ToCurrencyClean(System.Globalization.CultureInfo.GetCultureInfo("es-AR"));
        public decimal Iva { get; }
        public bool IsCustom { get; }
        public string? Dato { get; }
        public string? UnidadMedida { get; }
        public string? Talle { get; }
        public string? Color { get; }
        public string? Marca { get; }
        public string? Categoria { get; }
        public bool VentaPorPeso { get; }
        public string? ImagenUrl { get; }
        public string? ImagenPath { get; }

        /// <summary>Selección de fila (no sustituye <see cref="SelectedListaPrecioId"/>).</summary>
        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                // Notifies and raises SelectedChanged on every assignment, even when the value is
                // unchanged.
                _isSelected = value;
                OnProp(nameof(IsSelected));
                SelectedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        private bool _isSelected;

        public event EventHandler? SelectedChanged;

        /// <summary>
        /// El historial de impresión indica que conviene reimprimir la etiqueta: nunca se imprimió o
        /// cambió el precio desde la última vez.
        /// </summary>
        public bool MostrarSoloNuevaImpresion
        {
            get => _mostrarSoloNuevaImpresion;
            private set
            {
                if (_mostrarSoloNuevaImpresion == value) return;
                _mostrarSoloNuevaImpresion = value;
                OnProp(nameof(MostrarSoloNuevaImpresion));
            }
        }
        private bool _mostrarSoloNuevaImpresion;

        /// <summary>Vuelve a consultar el historial para saber si hay que reimprimir.</summary>
        internal void RefreshReprintBadge(LabelPrintHistoryStore history)
            => MostrarSoloNuevaImpresion = history != null && history.NeedsReprint(this);

        /// <summary>Lista activa del producto. Por defecto Venta 1.</summary>
        public int SelectedListaPrecioId
        {
            // Non-positive stored values read back as list 1.
            get => _selectedListaPrecioId > 0 ? _selectedListaPrecioId : 1;
            set
            {
                // Setting 0 or -3 stores 1. The alias, Price and PriceDisplay are then notified,
                // because all three depend on this value.
                var normalized = value <= 0 ? 1 : value;
                if (_selectedListaPrecioId == normalized)
                    return;

                _selectedListaPrecioId = normalized;
                OnProp(nameof(SelectedListaPrecioId));
                OnProp(nameof(ListaPrecioSeleccionada));
                OnProp(nameof(Price));
                OnProp(nameof(PriceDisplay));
            }
        }

        /// <summary>Alias para binding compacto (mismo valor que <see cref="SelectedListaPrecioId"/>).</summary>
        public int? ListaPrecioSeleccionada
        {
            get => SelectedListaPrecioId;
            set
            {
                // A null from the binding is ignored, so clearing the selector keeps the current
                // list.
                if (value.HasValue)
                    SelectedListaPrecioId = value.Value;
            }
        }

        /// <summary>
        /// The array is ordered list 1 to list 5. How an inactive or unknown id resolves is left to
        /// PrecioListaHelper.
        /// </summary>
        public decimal GetPriceByListId(int listaPrecioId) =>
            PrecioListaHelper.ResolverPrecioEfectivo(
                new[] { _priceList1, _priceList2, _priceList3, _priceList4, _priceList5 },
                listaPrecioId, _activeListIds);

        public void EnsureSelectedListaPrecioId(IEnumerable<int>? listaIds)
        {
            // Keeps ids from 1 to 5 and drops repeats, preserving first-seen order. For example,
            // {0, 3, 3, 7, 2} becomes [3, 2].
            var ids = (listaIds ?? Enumerable.Empty<int>())
                .Where(id => id >= 1 && id <= 5)
                .Distinct()
                .ToList();
            // With no valid ids, both the active set and the selection stay as they were.
            if (ids.Count == 0)
                return;

            _activeListIds = ids;
            // If the current list is not active, the first active id takes over. With a selection
            // of 1 and ids [3, 2], list 3 is selected.
            if (!ids.Contains(SelectedListaPrecioId))
                SelectedListaPrecioId = ids[0];
        }

        /// <summary>
        /// Re-raises only the alias notification, so bindings re-read a value that has not changed.
        /// </summary>
        internal void NotifyPriceListSelection()
        {
            OnProp(nameof(ListaPrecioSeleccionada));
        }

        public BitmapSource? ThumbnailSource
        {
            // Shows the placeholder until a thumbnail has been loaded.
            get => _thumbnailSource ?? ProductThumbnailConverter.PlaceholderImage;
            private set
            {
                if (ReferenceEquals(_thumbnailSource, value))
                    return;

                _thumbnailSource = value;
                OnProp(nameof(ThumbnailSource));
            }
        }

        public async Task EnsureThumbnailAsync()
        {
            try
            {
                // An image that is already loaded is not resolved again.
                if (_thumbnailSource != null)
                    return;

                var thumb = await ProductThumbnailConverter.ResolveAsync(ImagenUrl, ImagenPath);
                var dispatcher = Application.Current?.Dispatcher;
                // The await may resume off the UI thread, so the assignment is posted to the
                // dispatcher. It runs inline when there is no Application dispatcher or when
                // already on its thread.
                if (dispatcher != null && !dispatcher.CheckAccess())
                    _ = dispatcher.BeginInvoke(new Action(() => ThumbnailSource = thumb));
                else
                    ThumbnailSource = thumb;
            }
            catch
            {
                // El thumbnail es decorativo; una falla no debe interrumpir.
            }
        }

        public int Copies
        {
            get => _copies;
            set
            {
                // The value passes through EffectiveCopies first, so the stored count can differ
                // from what was entered. The notification is raised anyway so the bound field
                // shows the normalized count.
                _copies = BarcodePrintService.EffectiveCopies(value);
                OnProp(nameof(Copies));
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Every caller here passes the property name with nameof.
        /// </summary>
        void OnProp([CallerMemberName] string? p = null) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
    }

    // ViewModel mutable para un bloque de la etiqueta. Los cambios notifican
    // al control padre via Changed.
    public sealed partial class BlockRowVM : INotifyPropertyChanged
    {
        /// <summary>
        /// Copies the block's values into fields. The constructor keeps no reference to block.
        /// </summary>
        public BlockRowVM(BarcodeLabelBlock block)
        {
            Kind = block.Kind;
            _visible = block.Visible;
            _tamano = block.Size;
            _bold = block.Bold;
            _uppercase = block.Uppercase;
        }

        public BarcodeBlockKind Kind { get; }
        public string Nombre => BarcodeLabelLayouts.DisplayName(Kind);
        public BarcodeSizeVM? BarcodeSize { get; set; }
        /// <summary>
        /// The barcode size row is shown only when a size view model is attached and the block is
        /// visible.
        /// </summary>
        public bool ShowsBarcodeSize => BarcodeSize != null && _visible;

        private bool _visible;
        public bool Visible
        {
            get => _visible;
            set
            {
                if (_visible == value) return;
                _visible = value;
                OnProp(nameof(Visible));
                // Visibility feeds ShowsBarcodeSize, so both are notified before Changed fires.
                OnProp(nameof(ShowsBarcodeSize));
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        private double _tamano;
        public double Tamano => _tamano;
        public string TamanoTexto
        {
            // "0.##" with invariant culture renders 12.5 as "12.5" and 10 as "10".
            get => _tamano.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
            set
            {
                // Text that cannot be parsed leaves the size unchanged and raises nothing.
                if (!NumberParsingHelper.TryParseDecimalFlexible(value, out var parsed))
                    return;
                // Clamped to the range 1 to MaxFontSize. For example, 0.5 becomes 1.
                var next = Math.Clamp((double)parsed, 1d, MaxFontSize);
                // Even without a real change, TamanoTexto is notified so the box reverts to the
                // stored text. Typing a size above the maximum while already at the maximum shows
                // the maximum again.
                if (Math.Abs(_tamano - next) < 0.001)
                {
                    OnProp(nameof(TamanoTexto));
                    return;
                }

                _tamano = next;
                OnProp(nameof(TamanoTexto));
                // Changed fires only when the size actually changes.
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Applies a size that comes from outside without raising Changed, so syncing does not
        /// start another round of change handling.
        /// </summary>
        public void SyncTamano(double value)
        {
            var next = Math.Clamp(value, 1d, MaxFontSize);
            if (Math.Abs(_tamano - next) < 0.001)
                return;

            _tamano = next;
            OnProp(nameof(TamanoTexto));
        }

        private bool _bold;
        public bool Bold
        {
            get => _bold;
            set
            {
                if (_bold == value) return;
                _bold = value;
                OnProp(nameof(Bold));
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool _uppercase;
        public bool Uppercase
        {
            get => _uppercase;
            set
            {
                if (_uppercase == value) return;
                _uppercase = value;
                OnProp(nameof(Uppercase));
                Changed?.Invoke(this, EventArgs.Empty);
            }
        }

        private bool _weightEditable = true;
    }
}
}
