/*
 * Interprets a scanned code as a scale-label barcode for the sales control and turns it into a
 * cart line or a decision to fall back. TryProcesarCodigoEtiquetaBalanzaAsync picks the active
 * profile from settings, parses the code and hands the result to
 * ProcesarResultadoEtiquetaBalanzaAsync. That method either adds a "sum" total as one line, or
 * looks up a "product" by PLU. A PLU with no match goes through the configured no-match action:
 * manual selection, a generic item, normal code, or asking the user. Every method returns true
 * when the scan was consumed, even if only a warning was shown. It returns false when the caller
 * should go on with the normal barcode search. Cart changes go through _carrito,
 * NotifyTotalChanged and keyboard focus on this control.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using sistemaStock.Helpers;
using sistemaStock.Models;
using Settings = sistemaStock.Properties.Settings;
using UserControl = System.Windows.Controls.UserControl;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns false, so normal lookup runs, when the feature is off, no profile service
        /// exists, no enabled profile resolves, or the code fits the profile under neither parse. A
        /// strict TryParse runs first. Only if it fails is a second TryParse made with the extra
        /// true argument, and that result is then judged by its ChecksumValid flag.
        /// </summary>
        private async Task<bool> TryProcesarCodigoEtiquetaBalanzaAsync(string codigo)
        {
            if (!Settings.Default.ScaleLabelBarcodeEnabled)
            {
                return false;
            }

            if (_scaleLabelBarcodeProfileService == null)
            {
                return false;
            }

            ScaleLabelBarcodeProfile activeProfile = null;
            // A null or blank setting becomes empty, which skips the lookup below and leaves the
            // first enabled profile as the choice.
            var selectedProfileId = Settings.Default.ScaleLabelBarcodeProfileId?.Trim() ?? string.Empty;
            if (!string.IsNullOrWhiteSpace(selectedProfileId))
            {
                // "custom_ui" builds the profile from settings. If that build fails, label
                // handling ends with false and does not fall back to the stored profiles.
                if (string.Equals(selectedProfileId, "custom_ui", StringComparison.OrdinalIgnoreCase))
                {
                    if (!ScaleLabelBarcodeRuntimeHelper.TryBuildCustomProfileFromSettings(out activeProfile, out _))
                    {
                        return false;
                    }
                }
                else
                {
                    // FindById may yield null for an unknown id, in which case the ??= below
                    // supplies the first enabled profile.
                    activeProfile = _scaleLabelBarcodeProfileService.FindById(selectedProfileId);
                }
            }

            activeProfile ??= _scaleLabelBarcodeProfileService.GetFirstEnabledProfile();
            // The Enabled test also covers a profile found by id or built from settings. A
            // disabled selected profile is not swapped for another enabled one; the scan just goes
            // to normal lookup.
            if (activeProfile == null || !activeProfile.Enabled)
            {
                return false;
            }

            if (_scaleLabelBarcodeParser.TryParse(codigo, activeProfile, out var parsed))
            {
                // Runtime overrides are applied before processing on both the strict and the
                // fallback path, so later steps see the adjusted values.
                parsed = ScaleLabelBarcodeRuntimeHelper.ApplyRuntimeOverrides(activeProfile, parsed);
                return await ProcesarResultadoEtiquetaBalanzaAsync(codigo, activeProfile, parsed);
            }

            // Reached only when the strict parse failed; if this second parse also fails, the code
            // is not a label for this profile.
            var parsedWithoutChecksum = _scaleLabelBarcodeParser.TryParse(codigo, activeProfile, out var fallbackParsed, true);
            if (!parsedWithoutChecksum)
            {
                return false;
            }

            var ignoreInvalidChecksum = Settings.Default.ScaleLabelBarcodeIgnoreInvalidChecksum;
            // The user is asked only when the checksum is invalid, the ignore setting is off, and
            // the profile asks. With the ignore setting on, or a profile that does not ask, the
            // fallback result is processed with no prompt.
            if (!fallbackParsed.ChecksumValid && !ignoreInvalidChecksum && activeProfile.AskOnInvalidChecksum)
            {
                const string message = "El codigo coincide con un perfil de etiqueta de balanza, pero no supera el digito de control EAN-13.\n\nSi elegis Si, se forzara la interpretacion.\nSi elegis No, se continuara con la busqueda normal por codigo.";
                var owner = Window.GetWindow(this);
                // The dialog is owned by the hosting window only when that window is loaded and
                // visible; otherwise an unowned dialog is shown.
                var dialogResult = owner != null && owner.IsLoaded && owner.IsVisible
                    ? CustomMessageBox.Show(owner, message, "Checksum invalido", MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    : CustomMessageBox.Show(message, "Checksum invalido", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (dialogResult != MessageBoxResult.Yes)
                {
                    return false;
                }
            }

            fallbackParsed = ScaleLabelBarcodeRuntimeHelper.ApplyRuntimeOverrides(activeProfile, fallbackParsed);
            // Only acceptance caused by the ignore setting is logged here; acceptance after a Yes
            // in the dialog is not.
            if (!fallbackParsed.ChecksumValid && ignoreInvalidChecksum)
            {
                AppLog.Info(
                    nameof(Ventas),
                    "ScannerBalanzaChecksumIgnorado",
                    "Se interpretó una etiqueta con checksum inválido por configuración.",
                    resultado: "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Perfil"] = activeProfile.Id,
                        ["Codigo"] = codigo,
                        ["PLU"] = fallbackParsed.Plu,
                        ["Opcion"] = "IgnorarChecksumInvalido"
                    });
            }

            return await ProcesarResultadoEtiquetaBalanzaAsync(codigo, activeProfile, fallbackParsed);
        }

        /// <summary>
        /// Branches on Kind. Exceptions thrown anywhere below, including from
        /// CalcularCantidadDesdeEtiqueta and the no-match paths, land in the catch, which shows the
        /// message and returns true so the scan is not retried as a normal code.
        /// </summary>
        private async Task<bool> ProcesarResultadoEtiquetaBalanzaAsync(string codigoOriginal, ScaleLabelBarcodeProfile profile, ScaleLabelParseResult parsed)
        {
            try
            {
                // Kind is trimmed and lowercased, so only "sum" and "product" are handled; any
                // other kind, or a null one, returns false.
                var kind = parsed.Kind?.Trim().ToLowerInvariant() ?? string.Empty;
                if (kind == "sum")
                {
                    // A missing amount becomes 0 and gets the warning; this still returns true, so
                    // a bad sum code is not searched as a product code.
                    var amountArs = parsed.Amount ?? 0m;
                    if (amountArs <= 0m)
                    {
                        Msg("El codigo de suma no contiene un importe valido.", "Balanza", MessageBoxImage.Warning);
                        return true;
                    }

                    // Amount 1234.50 on a sum code adds one line "SUMA BALANZA" at that price;
                    // logging happens here because AgregarCodigoSumaBalanza does not log.
                    AgregarCodigoSumaBalanza(amountArs, parsed.ItemsCount, codigoOriginal);
                    AppLog.Info(nameof(Ventas), "ScannerBalanzaSuma", "Codigo suma de balanza interpretado.", resultado: "OK",
                        extra: new Dictionary<string, string>
                        {
                            ["Perfil"] = profile.Id,
                            ["Codigo"] = codigoOriginal,
                            ["Importe"] = amountArs.ToString(CultureInfo.InvariantCulture),
                            ["Checksum"] = parsed.ChecksumValid ? "OK" : "INVALIDO"
                        });
                    return true;
                }

                if (!string.Equals(kind, "product", StringComparison.Ordinal))
                {
                    return false;
                }

                if (string.IsNullOrWhiteSpace(parsed.Plu))
                {
                    Msg("No se pudo extraer PLU desde la etiqueta de balanza.", "Balanza", MessageBoxImage.Warning);
                    return true;
                }

                // The stopwatch times only the PLU lookup, for the Ms field of the log entry
                // below.
                var sw = Stopwatch.StartNew();
                var productos = await BuscarProductosPorPluAsync(parsed.Plu);
                sw.Stop();
                AppLog.Info(nameof(Ventas), "ScannerBalanzaLookupPlu", "Busqueda de producto por PLU finalizada.",
                    resultado: productos.Count > 0 ? "OK" : "SIN_MATCH",
                    extra: new Dictionary<string, string>
                    {
                        ["Perfil"] = profile.Id,
                        ["Codigo"] = codigoOriginal,
                        ["PLU"] = parsed.Plu,
                        ["Ms"] = sw.ElapsedMilliseconds.ToString(CultureInfo.InvariantCulture),
                        ["Resultados"] = productos.Count.ToString(CultureInfo.InvariantCulture)
                    });

                if (productos.Count == 0)
                {
                    AppLog.Advertencia(nameof(Ventas), "ScannerBalanzaPlu", "PLU no encontrado en catalogo.", resultado: "FALLA",
                        extra: new Dictionary<string, string>
                        {
                            ["Perfil"] = profile.Id,
                            ["Codigo"] = codigoOriginal,
                            ["PLU"] = parsed.Plu
                        });

                    // No catalog match; the outcome, true or false, comes from the configured
                    // no-match action.
                    return await ResolverEtiquetaSinMatchPorPluAsync(codigoOriginal, profile, parsed);
                }

                // The first product wins; BuscarProductosPorPluAsync orders matches by candidate
                // position and Id and prefers rows within stock tolerance.
                var producto = productos[0];
                // A label carrying a positive weight is refused for a product not sold by weight,
                // unless the label mode marks it as units.
                if (parsed.Quantity.HasValue && parsed.Quantity.Value > 0m && !producto.VentaPorPeso && !EsEtiquetaUnidad(parsed))
                {
                    Msg("La etiqueta codifica peso y el producto encontrado no esta configurado para venta por peso.", "Balanza", MessageBoxImage.Warning);
                    return true;
                }

                // A weighted product whose label fails EtiquetaTraePesoOImporteParaProductoPorPeso
                // is passed back to normal code search, except in ModoIndumentaria.
                if (producto.VentaPorPeso && !Settings.Default.ModoIndumentaria && !EtiquetaTraePesoOImporteParaProductoPorPeso(parsed))
                {
                    RegistrarFallbackCodigoNormalEtiqueta(parsed.Plu, codigoOriginal);
                    return false;
                }

                var cantidad = CalcularCantidadDesdeEtiqueta(parsed, producto);
                // CalcularCantidadDesdeEtiqueta throws for most invalid cases; this check is a
                // second guard.
                if (cantidad <= 0m)
                {
                    Msg("La cantidad calculada desde la etiqueta es invalida.", "Balanza", MessageBoxImage.Warning);
                    return true;
                }

                await ProcesarProductoSeleccionadoAsync(producto, cantidad);
                // Focus returns to this control so the next scan is received here.
                Focus();
                Keyboard.Focus(this);

                AppLog.Info(nameof(Ventas), "ScannerBalanzaProducto", "Etiqueta de balanza interpretada.", resultado: "OK",
                    extra: new Dictionary<string, string>
                    {
                        ["Perfil"] = profile.Id,
                        ["Codigo"] = codigoOriginal,
                        ["PLU"] = parsed.Plu,
                        ["Cantidad"] = cantidad.ToString(CultureInfo.InvariantCulture),
                        ["Checksum"] = parsed.ChecksumValid ? "OK" : "INVALIDO"
                    });
                return true;
            }
            catch (Exception ex)
            {
                Msg("No se pudo interpretar la etiqueta de balanza: " + ex.Message, "Balanza", MessageBoxImage.Warning);
                AppLog.Error(nameof(Ventas), "ScannerBalanza", "Error interpretando etiqueta de balanza.", ex, "FALLA",
                    extra: new Dictionary<string, string>
                    {
                        ["Perfil"] = profile.Id,
                        ["Codigo"] = codigoOriginal
                    });
                return true;
            }
        }

        /// <summary>
        /// The setting is normalized first; any value other than the three named actions leads to
        /// asking the user.
        /// </summary>
        private async Task<bool> ResolverEtiquetaSinMatchPorPluAsync(string codigoOriginal, ScaleLabelBarcodeProfile profile, ScaleLabelParseResult parsed)
        {
            var noMatchAction = ScaleLabelBarcodeRuntimeHelper.NormalizeNoMatchAction(Settings.Default.ScaleLabelBarcodeNoMatchAction);
            return noMatchAction switch
            {
                "SelectProduct" => await SeleccionarProductoManualParaEtiquetaAsync(codigoOriginal, profile, parsed),
                "Generic" => await ResolverGenericoSinMatchAsync(codigoOriginal, profile, parsed),
                "NormalCode" => false,
                _ => await PreguntarAccionEtiquetaSinMatchAsync(codigoOriginal, profile, parsed)
            };
        }

        /// <summary>
        /// With a positive amount the user gets three choices, including a generic item. Without
        /// one, the label is treated as weight-only and the generic option is withheld.
        /// </summary>
        private async Task<bool> PreguntarAccionEtiquetaSinMatchAsync(string codigoOriginal, ScaleLabelBarcodeProfile profile, ScaleLabelParseResult parsed)
        {
            var fallbackAmount = parsed.Amount.HasValue && parsed.Amount.Value > 0m;
            var owner = Window.GetWindow(this);

            if (fallbackAmount)
            {
                const string message = "PLU {0} no encontrado en Codigo de barra.\n\nSi elegis Si, podras seleccionar el producto manualmente.\nSi elegis No, se agregara un item generico.\nSi elegis Cancelar, se continuara con la busqueda normal por codigo.";
                var result = owner != null && owner.IsLoaded && owner.IsVisible
                    ? CustomMessageBox.Show(owner, string.Format(message, parsed.Plu), "PLU no encontrado", MessageBoxButton.YesNoCancel, MessageBoxImage.Question)
                    : CustomMessageBox.Show(string.Format(message, parsed.Plu), "PLU no encontrado", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    return await SeleccionarProductoManualParaEtiquetaAsync(codigoOriginal, profile, parsed);
                }

                if (result == MessageBoxResult.No)
                {
                    return await ResolverGenericoSinMatchAsync(codigoOriginal, profile, parsed);
                }

                // Cancel, or any result other than Yes or No such as closing the dialog, logs the
                // fallback and sends the code to normal search.
                RegistrarFallbackCodigoNormalEtiqueta(parsed.Plu, codigoOriginal);
                return false;
            }

            const string weightMessage = "PLU {0} no encontrado en Codigo de barra.\n\nLa etiqueta codifica peso, por lo que no conviene agregarla como generico.\n\nSi elegis Si, podras seleccionar el producto manualmente.\nSi elegis No, se continuara con la busqueda normal por codigo.";
            var weightResult = owner != null && owner.IsLoaded && owner.IsVisible
                ? CustomMessageBox.Show(owner, string.Format(weightMessage, parsed.Plu), "PLU no encontrado", MessageBoxButton.YesNo, MessageBoxImage.Question)
                : CustomMessageBox.Show(string.Format(weightMessage, parsed.Plu), "PLU no encontrado", MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (weightResult == MessageBoxResult.Yes)
            {
                return await SeleccionarProductoManualParaEtiquetaAsync(codigoOriginal, profile, parsed);
            }

            RegistrarFallbackCodigoNormalEtiqueta(parsed.Plu, codigoOriginal);
            return false;
        }

        /// <summary>
        /// A generic item needs a positive amount. When the Generic action is configured and the
        /// label has none, the user is asked to choose between manual selection and normal search
        /// instead.
        /// </summary>
        private async Task<bool> ResolverGenericoSinMatchAsync(string codigoOriginal, ScaleLabelBarcodeProfile profile, ScaleLabelParseResult parsed)
        {
            if (!parsed.Amount.HasValue || parsed.Amount.Value <= 0m)
            {
                return await PreguntarSeleccionManualOPasoNormalAsync(codigoOriginal, profile, parsed);
            }

            AgregarProductoGenericoEtiquetaBalanza(parsed.Amount.Value, parsed.Plu, codigoOriginal, profile);
            return true;
        }

        private async Task<bool> PreguntarSeleccionManualOPasoNormalAsync(string codigoOriginal, ScaleLabelBarcodeProfile profile, ScaleLabelParseResult parsed)
        {
            const string message = "PLU {0} no encontrado en Codigo de barra.\n\nLa etiqueta codifica peso y no se puede agregar como generico.\n\nSi elegis Si, podras seleccionar el producto manualmente.\nSi elegis No, se continuara con la busqueda normal por codigo escaneado.";
            var owner = Window.GetWindow(this);
            var result = owner != null && owner.IsLoaded && owner.IsVisible
                ? CustomMessageBox.Show(owner, string.Format(message, parsed.Plu), "PLU no encontrado", MessageBoxButton.YesNo, MessageBoxImage.Question)
                : CustomMessageBox.Show(string.Format(message, parsed.Plu), "PLU no encontrado", MessageBoxButton.YesNo, MessageBoxImage.Question);

            if (result == MessageBoxResult.Yes)
            {
                return await SeleccionarProductoManualParaEtiquetaAsync(codigoOriginal, profile, parsed);
            }

            RegistrarFallbackCodigoNormalEtiqueta(parsed.Plu, codigoOriginal);
            return false;
        }

        /// <summary>
        /// Logging only; each caller returns false itself after calling this.
        /// </summary>
        private void RegistrarFallbackCodigoNormalEtiqueta(string plu, string codigoOriginal)
        {
            AppLog.Info(nameof(Ventas), "ScannerBalanzaFallback", "Se fuerza fallback a codigo normal por PLU sin match.", resultado: "OK",
                extra: new Dictionary<string, string>
                {
                    ["PLU"] = plu,
                    ["Codigo"] = codigoOriginal
                });
        }

        /// <summary>
        /// Returns true when the selector is cancelled, so an abandoned selection consumes the scan
        /// and no normal search follows.
        /// </summary>
        private async Task<bool> SeleccionarProductoManualParaEtiquetaAsync(string codigoOriginal, ScaleLabelBarcodeProfile profile, ScaleLabelParseResult parsed)
        {
            // The session object is disposed when this method exits, after the selected product
            // has been processed.
            using var selectorSession = HoldCartSessionForSelector();

            var owner = Window.GetWindow(this);
            var addWindow = new AddProductoVenta(null, null, null, null, false, ObtenerListaPrecioCabeceraVenta(), true, "Seleccionar producto de balanza", false, false, default, CartDatabaseSession.Capture(_dbHelper))
            {
                Owner = owner
            };
            var dialogResult = addWindow.ShowDialog();
            // Resultado is a tuple; Item1 is the product and Item3 the price list id, which is
            // passed to both the quantity calculation and processing.
            if (dialogResult != true || addWindow.Resultado is not { } seleccion)
            {
                return true;
            }

            var producto = seleccion.Item1;
            // Same weight check as the automatic path, applied to the product the user picked.
            if (parsed.Quantity.HasValue && parsed.Quantity.Value > 0m && !producto.VentaPorPeso && !EsEtiquetaUnidad(parsed))
            {
                Msg("La etiqueta codifica peso y el producto seleccionado no esta configurado para venta por peso.", "Balanza", MessageBoxImage.Warning);
                return true;
            }

            var cantidad = CalcularCantidadDesdeEtiqueta(parsed, producto, seleccion.Item3);
            if (cantidad <= 0m)
            {
                Msg("La cantidad calculada desde la etiqueta es invalida.", "Balanza", MessageBoxImage.Warning);
                return true;
            }

            await ProcesarProductoSeleccionadoAsync(producto, cantidad, seleccion.Item3);
            Focus();
            Keyboard.Focus(this);
            AppLog.Info(nameof(Ventas), "ScannerBalanzaSeleccionManual", "Etiqueta de balanza vinculada manualmente a un producto.", resultado: "OK",
                extra: new Dictionary<string, string>
                {
                    ["Perfil"] = profile.Id,
                    ["Codigo"] = codigoOriginal,
                    ["PLU"] = parsed.Plu,
                    ["ProductoId"] = producto.Id.ToString(CultureInfo.InvariantCulture),
                    ["Producto"] = producto.Articulo,
                    ["Cantidad"] = cantidad.ToString(CultureInfo.InvariantCulture)
                });
            return true;
        }

        private void AgregarProductoGenericoEtiquetaBalanza(decimal importeArs, string plu, string codigoOriginal, ScaleLabelBarcodeProfile profile)
        {
            // Negative amounts are raised to 0 before PesoHelper.AjustarAPeso, so only a positive
            // adjusted amount reaches the cart.
            var importeFinal = PesoHelper.AjustarAPeso(Math.Max(0m, importeArs));
            if (importeFinal <= 0m)
            {
                Msg("La etiqueta no contiene un importe valido para agregar un item generico.", "Balanza", MessageBoxImage.Warning);
                return;
            }

            // PLU "123" yields "BALANZA GENERICO PLU 123"; a blank PLU leaves the plain
            // description.
            var descripcion = "BALANZA GENERICO";
            if (!string.IsNullOrWhiteSpace(plu))
            {
                descripcion += " PLU " + plu;
            }

            // The item is priced at the label amount with quantity 1. The scanned code is stored
            // on ProductoOriginal.CodigoBarra, and the sale currency and rate are applied before
            // insertion.
            var item = new VentaItemViewModel(descripcion, importeFinal, 1m, 21m, false);
            item.ProductoOriginal.CodigoBarra = codigoOriginal;
            item.UpdateCurrency(SaleCurrency, SaleRate);
            // Index 0 places the new line at the top of the cart. The cache is then invalidated
            // and totals are refreshed, because the cart content changed.
            _carrito.Insert(0, item);
            _geminiService?.InvalidateProductCache();
            NotifyTotalChanged();
            Focus();
            Keyboard.Focus(this);

            AppLog.Info(nameof(Ventas), "ScannerBalanzaGenerico", "Etiqueta de balanza agregada como item generico.", resultado: "OK",
                extra: new Dictionary<string, string>
                {
                    ["Perfil"] = profile.Id,
                    ["Codigo"] = codigoOriginal,
                    ["PLU"] = plu,
                    ["Importe"] = importeFinal.ToString(CultureInfo.InvariantCulture)
                });

            Msg($"Se agrego {descripcion} por {importeFinal.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"))}.", "Balanza", MessageBoxImage.Information);
        }

        /// <summary>
        /// Builds a cart line the same way as the generic item. It returns silently when the
        /// adjusted amount is not positive and does no logging of its own.
        /// </summary>
        private void AgregarCodigoSumaBalanza(decimal importeArs, int? itemsCount, string codigoOriginal)
        {
            var importeFinal = PesoHelper.AjustarAPeso(Math.Max(0m, importeArs));
            if (importeFinal <= 0m)
            {
                return;
            }

            var descripcion = "SUMA BALANZA";
            // itemsCount 3 gives "SUMA BALANZA (3 items)"; null or 0 leaves the count out.
            if (itemsCount.HasValue && itemsCount.Value > 0)
            {
                descripcion += $" ({itemsCount.Value} items)";
            }

            var item = new VentaItemViewModel(descripcion, importeFinal, 1m, 21m, false);
            item.ProductoOriginal.CodigoBarra = codigoOriginal;
            item.UpdateCurrency(SaleCurrency, SaleRate);
            _carrito.Insert(0, item);
            _geminiService?.InvalidateProductCache();
            NotifyTotalChanged();
            Focus();
            Keyboard.Focus(this);

            Msg($"Se agrego {descripcion} por {importeFinal.ToCurrencyClean(CultureInfo.GetCultureInfo("es-AR"))}.", "Balanza", MessageBoxImage.Information);
        }

        /// <summary>
        /// Searches every barcode form the PLU could have been stored under. Rows with Cantidad at
        /// or above minus the weight tolerance are preferred: with tolerance 0.5, stock -0.3 is
        /// kept and -0.8 is dropped. If none pass, all matches are returned so a sale can still
        /// proceed.
        /// </summary>
        private async Task<IList<Producto>> BuscarProductosPorPluAsync(string plu)
        {
            var candidates = GenerarCandidatosCodigoBarraDesdePlu(plu);
            if (candidates.Count == 0)
            {
                return Array.Empty<Producto>();
            }

            var productos = await BuscarProductosPorCodigosBarraAsync(candidates);
            if (productos.Count == 0)
            {
                return productos;
            }

            var conStockPositivo = productos
                .Where(p => p.Cantidad >= p.ToleranciaPeso.GetValueOrDefault() * -1m)
                .ToList();
            return conStockPositivo.Count > 0 ? conStockPositivo : productos;
        }

        private async Task<IList<Producto>> BuscarProductosPorCodigosBarraAsync(IReadOnlyList<string> codigosBarra)
        {
            if (codigosBarra.Count == 0)
            {
                return Array.Empty<Producto>();
            }

            // The branch clause is appended with AND only when non-empty, and SucursalId is passed
            // as a parameter for it.
            var productosClause = ProductosSucursalClause("");
            var selectSql =
                @"SELECT Id, SucursalId, NumeroSucursal, Articulo, Marca, Categoria, Talle, Color, CodigoBarra, PadreID, PrecioVenta,
                                              PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5,
                                              CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad, PrecioUnitario,
                                              AlicuotaIva, VentaPorPeso,
                                              CAST(ToleranciaPeso AS DECIMAL(18,3)) AS ToleranciaPeso, ImagenPath, ImagenUrl
                                       FROM Productos
                                       WHERE CodigoBarra IN @Codigos" + (string.IsNullOrWhiteSpace(productosClause) ? string.Empty : " AND " + productosClause) + @"
                                       ORDER BY FechaRegistro ASC, Id ASC";

            // The list is bound to @Codigos for the IN clause. The SQL order by FechaRegistro is
            // replaced by the reordering below.
            var productos = await CloudOfflineFastReadHelper.ExecuteReadAsync<List<Producto>>(
                _dbHelper,
                (db, ct) => db.QueryAsync<Producto>(selectSql, new { Codigos = codigosBarra, SucursalId = GetScopedProductosSucursalId() }, ct, "BuscarProductosPorCodigosBarraAsync"),
                "Ventas.BuscarProductosPorCodigosBarra",
                default,
                2500);

            if (productos.Count == 0)
            {
                return productos;
            }

            // Maps each candidate to its position; ToDictionary requires distinct keys, which
            // GenerarCandidatosCodigoBarraDesdePlu guarantees through its seen set.
            var orderByCodigo = codigosBarra
                .Select((codigo, index) => new { codigo, index })
                .ToDictionary(x => x.codigo, x => x.index, StringComparer.Ordinal);

            // Products whose code matches an earlier candidate come first; a null or unknown code
            // sorts last with int.MaxValue, and ties go to the lower Id.
            return productos
                .OrderBy(p => orderByCodigo.TryGetValue(p.CodigoBarra ?? string.Empty, out var idx) ? idx : int.MaxValue)
                .ThenBy(p => p.Id)
                .ToList();
        }

        /// <summary>
        /// Keeps only digits, then adds the raw digits, the form without leading zeros, and
        /// zero-padded forms up to the longer of 14 and the digit count, capped at 18. For "00123":
        /// "00123", "123", then lengths 4 to 14 with the length-5 duplicate skipped, giving 12
        /// candidates. All zeros normalize to "0"; no digits gives an empty list.
        /// </summary>
        private static IReadOnlyList<string> GenerarCandidatosCodigoBarraDesdePlu(string plu)
        {
            var digits = new string((plu ?? string.Empty)
                .Trim()
                .Where(char.IsDigit)
                .ToArray());
            if (string.IsNullOrWhiteSpace(digits))
            {
                return Array.Empty<string>();
            }

            var normalized = digits.TrimStart('0');
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = "0";
            }

            var candidates = new List<string>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            // The set drops repeated values so each candidate is queried once and keys stay unique
            // for the ordering dictionary.
            void TryAdd(string value)
            {
                if (string.IsNullOrWhiteSpace(value) || !seen.Add(value))
                {
                    return;
                }
                candidates.Add(value);
            }

            TryAdd(digits);
            TryAdd(normalized);

            var maxLength = Math.Clamp(Math.Max(14, digits.Length), normalized.Length, 18);
            for (var len = normalized.Length + 1; len <= maxLength; len++)
            {
                TryAdd(normalized.PadLeft(len, '0'));
            }

            return candidates;
        }

        /// <summary>
        /// Quantity on the label wins over amount. Otherwise amount is divided by the list price:
        /// 1500 at 3000 per kg gives 0.5. A list id of 0 or less becomes 1. Every failure throws
        /// InvalidOperationException; all callers run inside the try of
        /// ProcesarResultadoEtiquetaBalanzaAsync, which shows the message.
        /// </summary>
        private decimal CalcularCantidadDesdeEtiqueta(ScaleLabelParseResult parsed, Producto producto, int? listaPrecioId = null)
        {
            var listaId = listaPrecioId ?? ListaPrecioSeleccionadaId;
            if (listaId <= 0)
            {
                listaId = 1;
            }

            decimal cantidad;
            if (parsed.Quantity.HasValue)
            {
                cantidad = parsed.Quantity.Value;
            }
            else if (parsed.Amount.HasValue)
            {
                var precioUnitario = PrecioListaHelper.GetPrecioVenta(producto, listaId);
                // Dividing by a zero or negative price is refused, and the price list name is put
                // in the error message.
                if (precioUnitario <= 0m)
                {
                    var listaNombre = ObtenerNombreListaPrecio(listaId);
                    throw new InvalidOperationException($"El producto no tiene precio para {listaNombre}.");
                }

                cantidad = parsed.Amount.Value / precioUnitario;
            }
            else
            {
                throw new InvalidOperationException("La etiqueta no contiene cantidad ni importe.");
            }

            // The adjustment runs before unit rounding, so rounding works on the adjusted value.
            cantidad = PesoHelper.AjustarAPeso(cantidad);

            var esUnidad = string.Equals(parsed.Mode, "unit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(parsed.Mode, "unidad", StringComparison.OrdinalIgnoreCase);

            // Only products not sold by weight, or any product in ModoIndumentaria, are rounded to
            // whole units. In unit mode 2.5 becomes 3 and 0.3 becomes 1, because of the Math.Max
            // floor.
            if (!producto.VentaPorPeso || Settings.Default.ModoIndumentaria)
            {
                if (esUnidad)
                {
                    cantidad = Math.Max(1m, Math.Round(cantidad, 0, MidpointRounding.AwayFromZero));
                }
            }

            if (cantidad <= 0m)
            {
                throw new InvalidOperationException("La cantidad calculada no es valida.");
            }

            return cantidad;
        }

        /// <summary>
        /// A null mode counts as not unit; surrounding spaces and case are ignored when matching
        /// "unit" or "unidad".
        /// </summary>
        private static bool EsEtiquetaUnidad(ScaleLabelParseResult parsed)
        {
            var mode = (parsed.Mode ?? string.Empty).Trim();
            return string.Equals(mode, "unit", StringComparison.OrdinalIgnoreCase)
                || string.Equals(mode, "unidad", StringComparison.OrdinalIgnoreCase);
        }
    }
}
