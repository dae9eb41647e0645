/*
 * Handles the Save action of the product form. It validates and parses every input, builds one
 * Producto from the form, and persists it in one of two ways. A family is saved as a parent plus
 * one row per entry in Variantes, and removed children are deleted. A single product is saved on
 * its own, but a new product whose code already exists may instead add its stock to the existing
 * one. All validation and parsing happen before the first database write, so an early return
 * leaves stored data untouched. After a successful write it resets session image bookkeeping,
 * notifies other views, shows the result, and starts fire-and-forget image cleanup and, in cloud
 * mode, TiendaNube sync.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Web.WebView2.Core;
using PdfSharp.Pdf.IO;
using PdfiumViewer;
using sistemaStock.Controls;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Models;
using System;
using sistemaStock.Services;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;
using sistemaStock.Ventanas;
using MySqlConnector;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using QRCoder;
using System.Globalization;
using MessageBox = sistemaStock.Helpers.CustomMessageBox;
using Padding = System.Windows.Thickness;
using XamlAlignment = System.Windows.TextAlignment;
using WinSize = System.Drawing.Size;
using WpfBrush = System.Windows.Media.Brush;
using WpfColor = System.Windows.Media.Color;
using WpfFontFamily = System.Windows.Media.FontFamily;
using WpfCursors = System.Windows.Input.Cursors;
using WpfImage = System.Windows.Controls.Image;
using WpfKey = System.Windows.Input.Key;
using WpfPoint = System.Windows.Point;
using WpfSystemFonts = System.Windows.SystemFonts;

namespace sistemaStock.Ventanas
{
    public partial class NuevoProducto : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Runs as an async void event handler. While it awaits, the UI stays responsive and a
        /// second click can arrive, which is why _isSaving is checked before anything else.
        /// </summary>
        private async void Guardar_Click(object sender, RoutedEventArgs e)
        {
            // Measures the durations reported in duracionMs. It is restarted once the save
            // actually begins, so logged times exclude the guard and the request log.
            var sw = Stopwatch.StartNew();
            var lastMs = 0L;
            // "NVP-SAVE-" has 9 characters and the GUID in N format gives 32 hex digits. Slicing
            // to 17 keeps the prefix plus 8 hex digits, e.g. "NVP-SAVE-3f2a9c1b…" becomes
            // "NVP-SAVE-3F2A9C1B". The same id tags every log entry of this attempt.
            var operationId = $"NVP-SAVE-{Guid.NewGuid():N}"[..17].ToUpperInvariant();
            // Request time in UTC, logged with the "O" round-trip format.
            var timestamp = DateTime.UtcNow;
            // Checkpoint helper that only stores the elapsed milliseconds in lastMs; calling it
            // has no effect on the save itself.
            void TraceAsync(string msg)
            {
                lastMs = sw.ElapsedMilliseconds;
            }

            // Drops a click that arrives while an earlier save is still awaiting and logs it as
            // blocked. "NUEVO" stands in for the id when the form holds a product not yet stored.
            if (_isSaving)
            {
                AppLog.Advertencia(
                    "Stock",
                    "GuardarProductoBloqueado",
                    "Se ignora un click en Guardar porque ya hay un guardado en curso.",
                    "BLOQUEADO",
                    operationId,
                    extra: new Dictionary<string, string>
                    {
                        ["ProductoId"] = ProductoId?.ToString(CultureInfo.InvariantCulture) ?? "NUEVO",
                        ["Articulo"] = txtArticulo.Text.Trim()
                    });
                return;
            }

            // Written before the flag is set, so it records every accepted click, including ones
            // that later fail validation.
            AppLog.Info(
                "Stock",
                "GuardarProductoSolicitado",
                "El usuario hizo click en Guardar.",
                "OK",
                operationId,
                extra: new Dictionary<string, string>
                {
                    ["ProductoId"] = ProductoId?.ToString(CultureInfo.InvariantCulture) ?? "NUEVO",
                    ["Articulo"] = txtArticulo.Text.Trim(),
                    ["RequestedAtUtc"] = timestamp.ToString("O", CultureInfo.InvariantCulture)
                });

            // Set before entering the try blocks. The inner finally clears it on every exit,
            // including the early validation returns, since a return inside try still runs
            // finally.
            _isSaving = true;
            // Disposed in the outer finally after _isSaving is cleared; the null-conditional call
            // there tolerates a null scope.
            var mirrorScope = App.BeginMirrorSensitiveOperation("NuevoProducto.Guardar");
            try
            {
            sw.Restart();
            lastMs = 0;
            // Becomes true only after the success log. The closing log in finally is therefore
            // written only for completed saves; validation returns and exceptions leave it false.
            var completedSuccessfully = false;

            try
            {
                // Falta decides whether required data is missing. When it is, each blank box is
                // highlighted, and focus goes to the first blank one in the order article,
                // quantity, unit price, sale price.
                if (Falta(txtArticulo, txtCantidad, txtPrecioUnitario, txtPrecioVenta))
                {
                    var faltantesNuevoProd = DescribirCamposFaltantes(txtArticulo, txtCantidad, txtPrecioUnitario, txtPrecioVenta);
                    AppLog.Advertencia(
                        "Stock",
                        "GuardarProductoValidacion",
                        "No se pudo iniciar el guardado porque faltan campos obligatorios.",
                        "FALLA",
                        operationId,
                        duracionMs: sw.ElapsedMilliseconds,
                        extra: new Dictionary<string, string>
                        {
                            ["ProductoId"] = ProductoId?.ToString(CultureInfo.InvariantCulture) ?? "NUEVO",
                            ["Articulo"] = txtArticulo.Text.Trim(),
                            ["CamposFaltantes"] = faltantesNuevoProd
                        });
                    foreach (var tb in new[] { txtArticulo, txtCantidad, txtPrecioUnitario, txtPrecioVenta })
                    {
                        if (string.IsNullOrWhiteSpace(tb.Text))
                        {
                            ResaltarCampoInvalido(tb);
                        }
                    }
                    new[] { txtArticulo, txtCantidad, txtPrecioUnitario, txtPrecioVenta }.First(tb => string.IsNullOrWhiteSpace(tb.Text)).Focus();
                    Msg($"Complete los campos obligatorios: {faltantesNuevoProd}.");
                    return;
                }

                AppLog.Info(
                    "Stock",
                    "GuardarProducto",
                    "Inicio de guardado de producto.",
                    "OK",
                    operationId,
                    duracionMs: sw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["ProductoId"] = ProductoId?.ToString(CultureInfo.InvariantCulture) ?? "NUEVO",
                        ["Articulo"] = txtArticulo.Text.Trim(),
                        ["RequestedAtUtc"] = timestamp.ToString("O", CultureInfo.InvariantCulture)
                    });
                TraceAsync("Validaciones iniciales OK");

                // The log and message describe the rule as at least 5 characters or an empty
                // field; the check itself belongs to CodigoBarraSePuedeGuardar. The logged "Largo"
                // is measured on the trimmed text.
                if (!CodigoBarraSePuedeGuardar(txtCodigoBarra.Text))
                {
                    AppLog.Advertencia(
                        "Stock",
                        "GuardarProductoValidacion",
                        "No se pudo iniciar el guardado porque el código de barras es demasiado corto.",
                        "FALLA",
                        operationId,
                        duracionMs: sw.ElapsedMilliseconds,
                        extra: new Dictionary<string, string>
                        {
                            ["ProductoId"] = ProductoId?.ToString(CultureInfo.InvariantCulture) ?? "NUEVO",
                            ["Articulo"] = txtArticulo.Text.Trim(),
                            ["Largo"] = txtCodigoBarra.Text.Trim().Length.ToString(CultureInfo.InvariantCulture),
                            ["LargoMinimo"] = 5.ToString(CultureInfo.InvariantCulture)
                        });
                    ResaltarCampoInvalido(txtCodigoBarra);
                    txtCodigoBarra.Focus();
                    txtCodigoBarra.SelectAll();
                    Msg("El código de barras debe tener al menos 5 caracteres, o quedar vacío.");
                    return;
                }

                // Own-code validation of variants runs only for families. A false result ends the
                // save here, with no message from this method.
                if (Variantes.Count > 0 && !await CodigosPropiosVariantesSonValidosAsync())
                {
                    return;
                }

                decimal cantidad;
                // In weight mode the quantity goes through PesoHelper, whose message cites inputs
                // such as "0,250" or "250g". A blank tolerance counts as 0, and a negative or
                // unreadable one is refused. ToleranciaPeso is assigned here, before the remaining
                // checks, so it keeps the parsed value even if a later check aborts.
                if (VentaPorPeso)
                {
                    if (!PesoHelper.TryParse(txtCantidad.Text, out cantidad) || cantidad < 0) { Msg("Cantidad inválida. Ej: 0,250 o 250g"); return; }
                    var tolText = txtToleranciaPeso.Text.Trim();
                    decimal tol;
                    if (string.IsNullOrWhiteSpace(tolText)) tol = 0;
                    else if (!NumberParsingHelper.TryParseCantidad(tolText, out tol) || tol < 0) { Msg("Tolerancia inválida."); txtToleranciaPeso.Focus(); return; }
                    ToleranciaPeso = tol;
                }
                else
                {
                    // Unit-based products use the generic quantity parser and always store a null
                    // tolerance.
                    if (!NumberParsingHelper.TryParseCantidad(txtCantidad.Text, out cantidad) || cantidad < 0) { Msg("Cantidad inválida."); return; }
                    ToleranciaPeso = null;
                }

                // A blank field means no minimum (null), and zero is a valid minimum. Negative or
                // unreadable text aborts with focus on the field.
                decimal? stockMinimo;
                var stockMinimoText = txtStockMinimo.Text.Trim();
                if (string.IsNullOrWhiteSpace(stockMinimoText))
                {
                    stockMinimo = null;
                }
                else if (NumberParsingHelper.TryParseCantidad(stockMinimoText, out var stockMinimoValor) && stockMinimoValor >= 0)
                {
                    stockMinimo = stockMinimoValor;
                }
                else
                {
                    Msg("Stock mínimo inválido. Ingresá un número mayor o igual a cero o dejalo vacío.");
                    txtStockMinimo.Focus();
                    return;
                }

                // A parent with variants stores no minimum of its own; each child row takes
                // StockMinimo from its variant entry instead.
                if (Variantes.Count > 0 && EsProductoPadre)
                {
                    stockMinimo = null;
                }

                // Raw texts are captured before the fallback branches below may rewrite these
                // boxes. The price diagnostic log can then show what was typed next to the parsed
                // values.
                var precioCostoRaw = txtPrecio.Text;
                var precioUnitarioRaw = txtPrecioUnitario.Text;
                // A failed image persistence blocks the save, and the stored error text is
                // appended to the message.
                if (_imagenPersistenciaFallida)
                {
                    Msg($"No se puede guardar el producto porque la imagen no quedó persistida correctamente. {_imagenPersistenciaError}");
                    return;
                }

                // esEdicion is set to false once the rows are written. edicionOriginal keeps the
                // starting value for the post-save flow: snack and return to Stock, or label offer
                // and clearing the form.
                var esEdicion = ProductoId != null;
                var edicionOriginal = esEdicion;

                decimal precioCostoLote;
                decimal puCosto;
                // Cost is resolved in four ways. In unit-price entry, the unit cost is also stored
                // as the lot cost. If the lot cost can't be read, an edit restores the persisted
                // lot cost (and the persisted unit cost, or 0); otherwise the save stops. An edit
                // with _lockPU reads the unit cost from its box. In all other cases the unit cost
                // is derived from lot cost and quantity.
                if (IngresoPorPrecioUnitario)
                {
                    if (!GananciaPrecio.TryParseImporte(txtPrecioUnitario.Text, out puCosto) || puCosto < 0) { Msg("Precio Unitario de Costo inválido."); txtPrecioUnitario.Focus(); return; }
                    precioCostoLote = puCosto;
                    // Setting _lockPU makes later edit saves read the unit cost from its box
                    // instead of dividing the lot cost again.
                    _lockPU = true;
                }
                else if (!GananciaPrecio.TryParseImporte(txtPrecio.Text, out precioCostoLote) || precioCostoLote < 0)
                {
                    if (esEdicion && _precioLotePersistido.HasValue)
                    {
                        precioCostoLote = _precioLotePersistido.Value;
                        puCosto = _puCostoPersistido ?? 0m;
                        AppLog.Advertencia(
                            "Stock",
                            "GuardarProductoPrecioLoteRestaurado",
                            "El Precio de Costo en pantalla no se pudo leer; se conservó el valor persistido.",
                            "WARN",
                            operationId,
                            extra: new Dictionary<string, string>
                            {
                                ["ProductoId"] = ProductoId?.ToString(CultureInfo.InvariantCulture) ?? "NUEVO",
                                ["PrecioLoteTexto"] = txtPrecio.Text,
                                ["PrecioLotePersistido"] = precioCostoLote.ToString(CultureInfo.InvariantCulture)
                            });
                        // The box is rewritten with the restored value so the form shows what will
                        // actually be stored.
                        txtPrecio.Text = FormatMoneda(precioCostoLote);
                    }
                    else
                    {
                        Msg("Precio de Costo inválido.");
                        txtPrecio.Focus();
                        return;
                    }
                }
                else if (esEdicion)
                {
                    if (_lockPU)
                    {
                        // An unreadable unit cost falls back to the persisted one, or 0 when none
                        // exists. It is logged together with the lot cost and quantity for
                        // diagnosis.
                        if (!GananciaPrecio.TryParseImporte(txtPrecioUnitario.Text, out puCosto))
                        {
                            puCosto = _puCostoPersistido ?? 0m;
                            AppLog.Advertencia(
                                "Stock",
                                "GuardarProductoPURestaurado",
                                "El Precio Unitario de Costo en pantalla no se pudo leer; se conservó el valor persistido.",
                                "WARN",
                                operationId,
                                extra: new Dictionary<string, string>
                                {
                                    ["ProductoId"] = ProductoId?.ToString(CultureInfo.InvariantCulture) ?? "NUEVO",
                                    ["PUTexto"] = txtPrecioUnitario.Text,
                                    ["PrecioLote"] = precioCostoLote.ToString(CultureInfo.InvariantCulture),
                                    ["Cantidad"] = cantidad.ToString(CultureInfo.InvariantCulture),
                                    ["PUPersistido"] = puCosto.ToString(CultureInfo.InvariantCulture)
                                });
                            txtPrecioUnitario.Text = FormatMoneda(puCosto);
                        }
                    }
                    else
                    {
                        // The unit cost is lot cost divided by quantity, rounded to 2 decimals
                        // with Math.Round's default to-even rule. For example, 1000 / 3 gives
                        // 333.33, and 1 / 8 = 0.125 becomes 0.12. A zero quantity gives 0 instead
                        // of dividing. The lock then keeps this value on the next edit save.
                        puCosto = cantidad > 0 ? Math.Round(precioCostoLote / cantidad, 2) : 0m;
                        _lockPU = true;
                    }
                }
                else
                {
                    // New products derive the unit cost the same way but do not set the lock.
                    puCosto = cantidad > 0 ? Math.Round(precioCostoLote / cantidad, 2) : 0m;
                }

                decimal? ivaGestionPct = null;
                decimal alicuotaIva;

                // Uruguay stores the selected management IVA percentage and keeps AlicuotaIva at
                // 0. Other regions read the combo rate only when fiscal mode is on (0 otherwise)
                // and pass it through BusinessRegion.EffectiveIva.
                if (BusinessRegion.IsUruguay)
                {
                    if (!IvaGestionUySeleccionadoEsValido())
                    {
                        Msg("Seleccioná el IVA de gestión: 22% — Tasa básica, 10% — Tasa mínima, Exonerado o Sin configurar.");
                        cmbIvaGestionUy.Focus();
                        return;
                    }

                    var opt = ObtenerIvaGestionUySeleccionado();
                    ivaGestionPct = opt.Percentage;

                    alicuotaIva = 0;
                }
                else
                {
                    var selectedAlicuota = BusinessRegion.FiscalEnabled && cmbAlicuota.SelectedItem is decimal alicuotaSeleccionada
                        ? alicuotaSeleccionada
                        : 0m;

                    // With fiscal mode on, an item that is not a decimal, or is negative, is
                    // refused with focus on the combo.
                    if (BusinessRegion.FiscalEnabled && (cmbAlicuota.SelectedItem is not decimal || selectedAlicuota < 0))
                    {
                        Msg("Seleccioná una alícuota de IVA válida.");
                        cmbAlicuota.Focus();
                        return;
                    }

                    alicuotaIva = BusinessRegion.EffectiveIva(selectedAlicuota);
                }



                // -1 is the "no supplier" selection and is saved as null.
                var productoProveedorId = (ProveedorSeleccionadoId != -1) ? ProveedorSeleccionadoId : null;
                var (pVenta2, pVenta3, pVenta4, pVenta5) = (0m, 0m, 0m, 0m);

                // List 1 is validated only when selected. When it isn't, pv stays 0, and that 0 is
                // what gets stored as PrecioVenta.
                var pv = 0m;
                if (IsListaSeleccionada(1) && !TryLeerPrecioSeleccionado(1, puCosto, out pv))
                {
                    Msg("Precio de Venta Unitario inválido o vacío."); txtPrecioVenta.Focus(); return;
                }

                // For a form not in edit mode (the EsEdicion property), the derived lists are
                // recalculated from current inputs before lists 2 to 5 are read. In edit mode the
                // existing list values are kept.
                if (!EsEdicion)
                {
                    RecalcularListasPrecios();
                }
                // Lists 2 to 5 follow the same two steps. First, a selected list must have
                // readable text. Then TryObtenerPrecioListaParaGuardar resolves the value to store
                // from the matching backing field, whether or not the list is selected. The two
                // messages differ ("inválido o vacío" versus "inválido"), so the failing step can
                // be told apart.
                if (IsListaSeleccionada(2) && !TryLeerPrecioSeleccionado(2, puCosto, out _))
                {
                    Msg("Precio de Venta Lista 2 inválido o vacío.");
                    FocalizarListaPrecio(txtPrecioVenta2);
                    return;
                }

                if (!TryObtenerPrecioListaParaGuardar(2, puCosto, _precioVenta2, out pVenta2))
                {
                    Msg("Precio de Venta Lista 2 inválido.");
                    FocalizarListaPrecio(txtPrecioVenta2);
                    return;
                }
                if (IsListaSeleccionada(3) && !TryLeerPrecioSeleccionado(3, puCosto, out _))
                {
                    Msg("Precio de Venta Lista 3 inválido o vacío.");
                    FocalizarListaPrecio(txtPrecioVenta3);
                    return;
                }

                if (!TryObtenerPrecioListaParaGuardar(3, puCosto, _precioVenta3, out pVenta3))
                {
                    Msg("Precio de Venta Lista 3 inválido.");
                    FocalizarListaPrecio(txtPrecioVenta3);
                    return;
                }
                if (IsListaSeleccionada(4) && !TryLeerPrecioSeleccionado(4, puCosto, out _))
                {
                    Msg("Precio de Venta Lista 4 inválido o vacío.");
                    FocalizarListaPrecio(txtPrecioVenta4);
                    return;
                }

                if (!TryObtenerPrecioListaParaGuardar(4, puCosto, _precioVenta4, out pVenta4))
                {
                    Msg("Precio de Venta Lista 4 inválido.");
                    FocalizarListaPrecio(txtPrecioVenta4);
                    return;
                }
                if (IsListaSeleccionada(5) && !TryLeerPrecioSeleccionado(5, puCosto, out _))
                {
                    Msg("Precio de Venta Lista 5 inválido o vacío.");
                    FocalizarListaPrecio(txtPrecioVenta5);
                    return;
                }

                if (!TryObtenerPrecioListaParaGuardar(5, puCosto, _precioVenta5, out pVenta5))
                {
                    Msg("Precio de Venta Lista 5 inválido.");
                    FocalizarListaPrecio(txtPrecioVenta5);
                    return;
                }
                // Cloud mode drops the local path and keeps the key; local mode keeps the path and
                // drops the key. The URL is kept in both. A manual delete clears all three.
                string? imagenPath = IsCloudMode ? null : _imagenPath;
                string? imagenUrl = _imagenUrl;
                string? imagenKey = IsCloudMode ? _imagenKey : null;

                if (_imagenEliminadaManual)
                {
                    imagenPath = null;
                    imagenUrl = null;
                    imagenKey = null;
                }

                // Path and URL are compared case-insensitively against the loaded originals, and a
                // new product always counts as modified. This flag drives parent-image inheritance
                // in variants, the background cleanup and the cloud cache invalidation.
                var imagenModificada = !esEdicion
                    || !string.Equals(_imagenPath, _imagenOriginal, StringComparison.OrdinalIgnoreCase)
                    || !string.Equals(_imagenUrl, _imagenUrlOriginal, StringComparison.OrdinalIgnoreCase)
                    || _imagenEliminadaManual;

                // Talle and Color are set on the base only when variants are enabled and the form
                // is editing or holds a single variant; otherwise they are null. Cantidad is left
                // out here and filled in by the family or simple branch below.
                var productoBase = new Producto
                {
                    Id = ProductoId ?? 0,
                    Articulo = txtArticulo.Text.Trim(),
                    Marca = string.IsNullOrWhiteSpace(txtMarca.Text) ? null : txtMarca.Text.Trim(),
                    CodigoBarra = string.IsNullOrWhiteSpace(txtCodigoBarra.Text) ? null : txtCodigoBarra.Text.Trim(),
                    Categoria = string.IsNullOrWhiteSpace(txtCategoria.Text) ? null : txtCategoria.Text.Trim(),
                    Dato = string.IsNullOrWhiteSpace(txtDato.Text) ? null : txtDato.Text.Trim(),
                    UnidadMedida = string.IsNullOrWhiteSpace(cmbUnidadMedida.Text) ? null : cmbUnidadMedida.Text.Trim(),
                    Talle = VariantesHabilitadas && (EsEdicion || UnicaVariante) ? VariantValueNormalizer.NormalizeAttribute1(txtTalleEdit.Text) : null,
                    Color = VariantesHabilitadas && (EsEdicion || UnicaVariante) ? VariantValueNormalizer.NormalizeAttribute2(txtColorEdit.Text) : null,
                    VarianteAtributo1Nombre = GetVarianteAtributo1NombreParaGuardar(),
                    VarianteAtributo2Nombre = GetVarianteAtributo2NombreParaGuardar(),
                    AlicuotaIva = alicuotaIva,
                    IvaGestionPorcentaje = ivaGestionPct,
                    Precio = precioCostoLote,
                    PrecioUnitario = puCosto,
                    PrecioVenta = pv,
                    PrecioVenta2 = pVenta2,
                    PrecioVenta3 = pVenta3,
                    PrecioVenta4 = pVenta4,
                    PrecioVenta5 = pVenta5,
                    VentaPorPeso = VentaPorPeso,
                    ToleranciaPeso = ToleranciaPeso,
                    StockMinimo = stockMinimo,
                    ProveedorPredeterminadoID = productoProveedorId,
                    // En modo Cloud el archivo vive en el servidor: no se guarda una ruta local
                    // en ImagenPath; la imagen se identifica por ImagenUrl/ImagenKey. En modo Local
                    // se mantiene la ruta del archivo en disco (comportamiento actual).
                    ImagenPath = imagenPath,
                    ImagenUrl = imagenUrl,
                    ImagenKey = imagenKey
                };

                // Stays 0 for edits and for stock merged into an existing product. A non-zero
                // value is what allows the label offer after a new save.
                int productoNuevoId = 0;
                SumarStockResultado? sumadoAlExistente = null;
    string? articuloSumado = null;

                // Family path: the family-code confirmation can cancel before anything is written.
                if (Variantes.Any())
                {
                    if (!await ConfirmarCodigoDeFamiliaAsync(productoBase, !esEdicion))
                    {
                        TraceAsync("Guardado cancelado por el aviso de código existente (familia)");
                        return;
                    }

                    // In edit mode, the children to delete are the stored child ids minus the ids
                    // still listed. For example, stored {10, 11, 12} with 10, 12 and a new entry
                    // with Id 0 listed gives {11}. Entries with Id 0 never affect the difference.
                    // For a new family the list stays empty.
                    List<int>? childrenToDelete = new();
                    if (esEdicion)
                    {
                        // Variantes removidas en esta sesión: las que estaban guardadas pero ya no están en la lista.
                        var currentChildren = await _dbHelper.QueryAsync<Producto>("SELECT Id FROM Productos WHERE PadreID = @Pid", new { Pid = productoBase.Id });
                        var remainingIds = Variantes.Where(v => v.Id > 0).Select(v => v.Id).ToList();
                        childrenToDelete = currentChildren.Select(x => x.Id).Except(remainingIds).ToList();
                    }

                    // Stock del padre (stock total = suma de variantes)
                    productoBase.Cantidad = Variantes.Sum(v => v.Cantidad);

                    // Files produced for variants in local mode are collected here so they can be
                    // deleted if the database save throws.
                    var variantesToSave = new List<ProductoFamiliaHijo>();
                    var imagenesCopiadas = new List<string>();
                    foreach (var v in Variantes)
                    {
                        // Both flags are true when the variant has no personalized value. In that
                        // case the child row takes the parent's cost, or all five of the parent's
                        // sale prices.
                        var customCost = !v.TieneCostoPersonalizado;
                        var customSalePrice = !v.TienePrecioVentaPersonalizado;

                        // La imagen de la variante permanece separada, pero la imagen de familia también existe en el producto padre.
                        string? varImgPath = null;
                        string? varImgUrl = null;
                        string? varImgKey = null;
                        // If either the parent image or this variant's image was removed by hand,
                        // the child keeps a null path, URL and key.
                        var ownsImagePayload = !_imagenEliminadaManual && !v.ImagenEliminadaManual;
                        if (IsCloudMode)
                        {
                            if (ownsImagePayload)
                            {
                                // Familia: si la lista marcó la imagen del padre como modificada,
                                // todas las variantes heredan la nueva imagen del padre (los eventos
                                // de selección de variante suelen dejar el propio ImagenUrl de la
                                // variante en null). Pero una variante con una imagen propia
                                // explícita que cambió ella sola conserva la suya. Caso contrario
                                // hereda la imagen del padre (si el padre tenía alguna).
                                var varImgUrlSrc = (imagenModificada
                                    && !string.IsNullOrWhiteSpace(productoBase.ImagenUrl)
                                    && (string.IsNullOrWhiteSpace(v.ImagenUrl)
                                        || string.Equals(v.ImagenUrl, _imagenUrlOriginal, StringComparison.OrdinalIgnoreCase)))
                                    ? productoBase.ImagenUrl
                                    : v.ImagenUrl ?? productoBase.ImagenUrl;
                                // Example: the parent URL changed to A and the variant URL is null
                                // or equals the loaded original, so the child gets A. A variant
                                // holding its own URL B that differs from the original keeps B.
                                // When nothing was modified, the child keeps its own URL or falls
                                // back to the parent's.
                                varImgUrl = varImgUrlSrc;
                                // The key follows the chosen URL: the parent key when the URL
                                // equals the parent URL, otherwise the variant's own key.
                                varImgKey = string.Equals(varImgUrl, productoBase.ImagenUrl, StringComparison.OrdinalIgnoreCase)
                                    ? productoBase.ImagenKey
                                    : v.ImagenKey;
                            }
                        }
                        else
                        {
                            if (ownsImagePayload)
                            {
                                // Mismo criterio que en modo cloud: la imagen modificada del padre
                                // se propaga a las variantes que no tienen una personalizada en la
                                // sesión.
                                var varImgPathSrc = (imagenModificada
                                    && !string.IsNullOrWhiteSpace(productoBase.ImagenPath)
                                    && (string.IsNullOrWhiteSpace(v.ImagenPath) || v.ImagenPath == _imagenOriginal))
                                        ? CopiarImagenVariante(productoBase.ImagenPath, v, imagenesCopiadas)
                                        : v.ImagenPath ?? productoBase.ImagenPath;
                                // In the inheriting case the path is the result of
                                // CopiarImagenVariante, which receives imagenesCopiadas; otherwise
                                // the variant keeps its path or falls back to the parent's. The
                                // local URL simply falls back to the parent's.
                                varImgPath = varImgPathSrc;
                                varImgUrl = v.ImagenUrl ?? productoBase.ImagenUrl;
                            }
                        }
                        // The barcode is resolved by VariantBarcodeRules from the variant code and
                        // the family code. Article, brand, category, tax and supplier always come
                        // from the parent, while stock and minimum come from the variant.
                        var varProd = new Producto
                        {
                            Id = v.Id, // 0 para nuevas, > 0 para update
                            Articulo = productoBase.Articulo,
                            Marca = productoBase.Marca,
                            CodigoBarra = VariantBarcodeRules.ResolveChildCode(v.CodigoBarra, productoBase.CodigoBarra),
                            Categoria = productoBase.Categoria,
                            Dato = productoBase.Dato,
                            UnidadMedida = productoBase.UnidadMedida,
                            Talle = VariantValueNormalizer.NormalizeAttribute1(v.Talle),
                            Color = VariantValueNormalizer.NormalizeAttribute2(v.Color),
                            VarianteAtributo1Nombre = GetVarianteAtributo1NombreParaGuardar(),
                            VarianteAtributo2Nombre = GetVarianteAtributo2NombreParaGuardar(),
                            AlicuotaIva = productoBase.AlicuotaIva,
                            IvaGestionPorcentaje = productoBase.IvaGestionPorcentaje,
                            Cantidad = v.Cantidad,
                            StockMinimo = v.StockMinimo,
                            Precio = customCost ? productoBase.Precio : v.Precio,
                            PrecioUnitario = customCost ? productoBase.PrecioUnitario : v.PrecioUnitario,
                            PrecioVenta = customSalePrice ? productoBase.PrecioVenta : v.PrecioVenta,
                            PrecioVenta2 = customSalePrice ? productoBase.PrecioVenta2 : v.PrecioVenta2,
                            PrecioVenta3 = customSalePrice ? productoBase.PrecioVenta3 : v.PrecioVenta3,
                            PrecioVenta4 = customSalePrice ? productoBase.PrecioVenta4 : v.PrecioVenta4,
                            PrecioVenta5 = customSalePrice ? productoBase.PrecioVenta5 : v.PrecioVenta5,
                            ProveedorPredeterminadoID = productoBase.ProveedorPredeterminadoID,
                            PadreID = productoBase.Id,
                            ImagenPath = varImgPath,
                            ImagenUrl = varImgUrl,
                            ImagenKey = varImgKey
                        };

                        // Only variants already stored during an edit carry a stock movement: the
                        // difference against the loaded quantity, adjusted with
                        // PesoHelper.AjustarAPeso. For example, 7 now against 5 loaded gives 2
                        // before adjustment. New variants and creations pass 0.
                        bool esExistente = esEdicion && v.Id > 0;
                        decimal movTol = esExistente && v.CantidadOriginal.HasValue
                            ? PesoHelper.AjustarAPeso(v.Cantidad - v.CantidadOriginal.Value)
                            : 0m;
                        variantesToSave.Add(new ProductoFamiliaHijo(varProd, esExistente, movTol));
                    }

                    ProductoFamiliaSaveResult result;
                    try
                    {
                        // The parent, its children and the deletions go to
                        // SaveProductoFamiliaAsync in a single request.
                        result = await _dbHelper.SaveProductoFamiliaAsync(new ProductoFamiliaSaveRequest(
                            productoBase,
                            esEdicion,
                            variantesToSave,
                            childrenToDelete));
                    }
                    catch
                    {
                        // Any failure deletes the variant files collected above and rethrows, so
                        // the general handler reports it. Session image collections are not
                        // cleared on this path.
                        BorrarArchivosImagen(imagenesCopiadas);
                        throw;
                    }

                    productoBase.Id = result.PadreId;
                    ProductoId = result.PadreId;
                    // ProductoId now holds the parent id, so a later save from this form goes down
                    // the edit path. productoNuevoId is set only for a family created now.
                    productoNuevoId = esEdicion ? 0 : result.PadreId;

                    // Actualizamos IDs en memory local
                    for (int i = 0; i < Variantes.Count && i < result.HijosIds.Count; i++)
                    {
                        // Ids are mapped back by position, pairing the i-th variant with the i-th
                        // returned id, and the loop stops at the shorter list. Resetting
                        // CantidadOriginal makes the next save's movement start from the current
                        // quantity.
                        Variantes[i].Id = result.HijosIds[i];
                        Variantes[i].CantidadOriginal = Variantes[i].Cantidad; // Reseteamos el original
                    }
                    TraceAsync("Familia de variantes persistida");
                    esEdicion = false; // Ya no es edición, es un nuevo padre o actualización completa
                }
                else
                {
                    // Producto Simple
                    productoBase.Cantidad = cantidad;

                    if (VariantesHabilitadas && esEdicion && productoBase.Id > 0)
                    {
                        // Editing a stored product with variants enabled first runs the family
                        // normalization for its id.
                        await NormalizarFamiliaVariantesSiHaceFaltaAsync(productoBase.Id);
                    }

                    if (VariantesHabilitadas && !EsProductoPadre)
                    {
                        // A product that is not a parent is attached to the loaded parent only
                        // when _padreIdActual is positive; otherwise PadreID is null.
                        productoBase.PadreID = _padreIdActual > 0 ? _padreIdActual : null;
                    }

                    // Only edits compute a stock difference; a new product starts from the typed
                    // quantity.
                    var stockDelta = esEdicion ? CalcularDeltaStockEditado(cantidad) : 0m;

                    int productoGuardadoId;
                    if (!esEdicion)
                    {
                        // Producto nuevo: avisar si el código ya existe; ofrecer sumar al existente.
                        var dupResult = await ResolverCodigoExistenteAlGuardarAsync(productoBase, cantidad, puCosto, precioCostoLote);
                        // The resolver returns a decision, an optional merge result and the
                        // article the stock went to. Cancelar ends the save without a write from
                        // this method.
                        if (dupResult.Item1 == DuplicadoCodigoDecision.Cancelar)
                        {
                            TraceAsync("Guardado cancelado por el aviso de código existente");
                            return;
                        }
                        sumadoAlExistente = dupResult.Item2;
                        articuloSumado = dupResult.Item3;
                        // When stock was added to an existing product, no new row is saved, and
                        // the existing product's id is used from here on.
                        productoGuardadoId = sumadoAlExistente != null
                            ? sumadoAlExistente.ProductoId
                            : await SaveProductoLocalAsync(productoBase, esEdicion);

                        if (sumadoAlExistente != null)
                        {
                            productoBase.Id = productoGuardadoId;
                        }
                    }
                    else
                    {
                        // An edit that changes stock saves through SaveProductoConStockAsync with
                        // the difference; an unchanged quantity uses the plain save.
                        productoGuardadoId = stockDelta != 0m
                            ? await _dbHelper.SaveProductoConStockAsync(productoBase, stockDelta, true)
                            : await SaveProductoLocalAsync(productoBase, esEdicion);
                    }

                    if (esEdicion)
                    {
                        // The loaded quantity and its text become the new baseline only when stock
                        // changed. Another save in the same session then computes its difference
                        // from what was just stored.
                        _cantidadCargada = stockDelta != 0m ? productoBase.Cantidad : _cantidadCargada;
                        _cantidadTextoCargada = stockDelta != 0m ? txtCantidad.Text : _cantidadTextoCargada;
                    }

                    // Solo contarlo como producto nuevo si no se sumó stock a uno existente.
                    if (!esEdicion && sumadoAlExistente == null)
                    {
                        productoNuevoId = productoGuardadoId;
                    }
                    TraceAsync("Producto persistido");
                    esEdicion = false;
                }

                // Borrado diferido: tanto para variantes como simple, nos aseguramos de borrar archivos que fueron marcados para eliminar.
                var archivosObsoletos = _archivosPendientesDeBorrado.ToList();

                // An original variant image becomes obsolete when the variant is gone from the
                // list, its image was deleted by hand, or its path or URL changed
                // (case-insensitive). The original tuple is kept for cleanup.
                var imagenesVariantesObsoletas = new List<(string?, string?, string?)>();
                foreach (var original in _imagenesVariantesOriginales)
                {
                    var actual = Variantes.FirstOrDefault(v => v.Id == original.Key);
                    if (actual == null || actual.ImagenEliminadaManual ||
                        !string.Equals(actual.ImagenPath, original.Value.Path, StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(actual.ImagenUrl, original.Value.Url, StringComparison.OrdinalIgnoreCase))
                    {
                        imagenesVariantesObsoletas.Add(original.Value);
                    }
                }

                // These collections are cleared only after a successful write; the copies taken
                // just above are what the background cleanup uses. The snapshot is then rebuilt
                // from variants with a stored id, which now includes ids just assigned.
                _archivosPendientesDeBorrado.Clear();
                _archivosImagenSesion.Clear();
                _clavesNubeSesion.Clear();
                _imagenesVariantesOriginales.Clear();
                foreach (var v in Variantes.Where(v => v.Id > 0))
                {
                    _imagenesVariantesOriginales[v.Id] = (v.ImagenPath, v.ImagenUrl, v.ImagenKey);
                }

                // El Id del producto raíz sincronizable del padre: si productoBase es variante,
                // usa el id del padre; si es simple o ya es padre, es el suyo mismo.
                var productoRaizSyncId = productoBase.PadreID is > 0
                    ? productoBase.PadreID.Value
                    : productoBase.Id;

                // Invalidar cachés y notificar cambios a otras ventanas.
                _geminiService?.InvalidateProductCache();

                // True only for an edit whose control is still the main window content. The
                // notification passes the negation, and the same flag later decides whether to
                // navigate back to Stock.
                var mainWindow = Application.Current.MainWindow as MainWindow;
                var returnsDirectlyToStock = edicionOriginal
                    && mainWindow is not null
                    && ReferenceEquals(mainWindow.MainContent.Content, this);
                _productEventService?.NotifyProductUpdated(productoBase.Id, !returnsDirectlyToStock);
                TraceAsync("Eventos y cachés actualizados");

                // Price diagnostic with raw and parsed cost values and the entry mode, "1" for
                // unit-price entry.
                AppLog.Info(
                    "Stock",
                    "GuardarProductoPrecios",
                    "Diagnostico de precios al guardar producto.",
                    "TRACE",
                    operationId,
                    duracionMs: sw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["PrecioCostoRaw"] = precioCostoRaw,
                        ["PrecioCostoParsed"] = precioCostoLote.ToString(CultureInfo.InvariantCulture),
                        ["PrecioUnitarioRaw"] = precioUnitarioRaw,
                        ["PrecioUnitarioParsed"] = puCosto.ToString(CultureInfo.InvariantCulture),
                        ["ModoCostoUnitario"] = IngresoPorPrecioUnitario ? "1" : "0"
                    });

                // A stock merge gets a confirmation built from the merge result, with the
                // resolver's article name or the form's; otherwise the regular success message is
                // fetched.
                var mensajeGuardado = sumadoAlExistente != null
                    ? Helpers.SumarStockTextos.Confirmacion(articuloSumado ?? productoBase.Articulo, cantidad,
                        sumadoAlExistente.StockNuevo, sumadoAlExistente.LotesConPrecioActualizado)
                    : await GetSaveSuccessMessageAsync();

                var mensaje = mensajeGuardado;
                // When DebeAvisarVentaBajoCosto flags the sale price against the unit cost, both
                // amounts are appended to the message and logged against the product id.
                if (DebeAvisarVentaBajoCosto(pv, puCosto))
                {
                    mensaje += $" Atención: el precio de venta ({FormatMoneda(pv)}) es menor que el costo unitario ({FormatMoneda(puCosto)}).";
                    AppLog.Advertencia(
                        "Stock",
                        "VentaBajoCosto",
                        "Se guardó un producto con precio de venta por debajo del costo unitario.",
                        "WARN",
                        operationId,
                        "Producto",
                        productoBase.Id.ToString(CultureInfo.InvariantCulture),
                        extra: new Dictionary<string, string>
                        {
                            ["Articulo"] = productoBase.Articulo,
                            ["PrecioVenta"] = pv.ToString(CultureInfo.InvariantCulture),
                            ["PrecioUnitarioCosto"] = puCosto.ToString(CultureInfo.InvariantCulture),
                            ["Cantidad"] = cantidad.ToString(CultureInfo.InvariantCulture),
                        });
                }

                TraceAsync("Mensaje de guardado resuelto");

                // After an edit, the unit cost is locked, the message is shown, and the view
                // returns to Stock only when this control was the main content.
                if (edicionOriginal)
                {
                    _lockPU = true;
                    await SnackAsync(mensaje);

                    if (returnsDirectlyToStock && mainWindow is not null)
                    {
                        await mainWindow.MostrarStockAsync(forceRefresh: false);
                    }

                    TraceAsync("Retorno a Stock solicitado");
                }
                else
                {
                    // For a new product in Argentina, the chosen rate becomes the default for the
                    // next product. User settings are then saved.
                    if (BusinessRegion.IsArgentina)
                    {
                        Settings.Default.UltimoIvaPredeterminado = alicuotaIva;
                    }

                    UserSettingsSaveHelper.TrySaveFromCaller();
                    // Producto nuevo: ofrecer imprimir la etiqueta con el producto recién creado.
                    if (DebeOfrecerEtiqueta(esProductoNuevo: !edicionOriginal, productoNuevoId))
                        SnackConEtiqueta(mensaje, productoNuevoId);
                    else
                        SnackAsync(mensaje);
                    // The form is cleared after the message is queued, leaving it empty for the
                    // next product.
                    Limpiar();
                    TraceAsync("Formulario limpiado");
                }

                AppLog.Info(
                    "Stock",
                    "GuardarProducto",
                    "Producto guardado correctamente.",
                    "OK",
                    operationId,
                    duracionMs: sw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["ProductoId"] = productoBase.Id.ToString(CultureInfo.InvariantCulture),
                        ["Articulo"] = productoBase.Articulo,
                        ["CodigoBarra"] = productoBase.CodigoBarra
                    });
                // Set only here, after every persistence step and message has finished.
                completedSuccessfully = true;

                // TiendaNube sync runs only in cloud mode with a real database helper, a positive
                // root id and a plan that allows it. It runs on the thread pool without being
                // awaited, so a failure there is only logged and never changes the save result.
                if (IsCloudMode
                    && _dbHelper != null
                    && _dbHelper is not NullDatabaseHelper
                    && productoRaizSyncId > 0
                    && PlanGatingHelper.PlanPermiteIntegracionTiendaNube())
                {
                    _ = Task.Run(async () =>
                    {
                        try
                        {
                            // The product is queued first. The worker is then started for that one
                            // product id, limited to one page of size 1.
                            await _dbHelper.EnsureTiendaNubeSyncQueuedAsync(productoRaizSyncId);
                            // CreatedFromApp: el cmdlet exige ProductId o CreatedFromApp.
                            StartupServicesCoordinator.TryStartTiendaNubeWorkerIfConfigured(
                                $"producto guardado desde App ({productoRaizSyncId})",
                                new[] { $"-ProductId {productoRaizSyncId}", "-PageSize 1", "-MaxPagesPerRun 1", "-CreatedFromApp" });
                        }
                        catch (Exception exSync)
                        {
                            AppLog.Advertencia(
                                "Stock",
                                "GuardarProducto",
                                "No se pudo disparar el worker de TiendaNube tras el guardado.",
                                "SYNC_ERROR",
                                extra: new Dictionary<string, string> { ["Error"] = exSync.Message });
                        }
                    });
                }

                // Captures what the cleanup needs at this moment in one object, so the background
                // task does not read fields of this control that a later save may change.
                // guardoFamiliaActual is true when variants exist or the product has a parent
                // link.
                var seguimiento = new SeguimientoGuardado
                {
                    productoRaizSyncId = productoRaizSyncId,
                    archivosObsoletos = archivosObsoletos,
                    imagenesVariantesObsoletas = imagenesVariantesObsoletas,
                    imagenModificada = imagenModificada,
                    imagenEliminadaManualActual = _imagenEliminadaManual,
                    guardoFamiliaActual = Variantes.Any() || VariantModeHelper.HasParentLink(productoBase.PadreID),
                    codigoBarraActual = productoBase.CodigoBarra,
                    productoIdActual = productoBase.Id,
                    talleActual = productoBase.Talle,
                    colorActual = productoBase.Color,
                    isCloudModeActual = IsCloudMode,
                    guardado = new GuardadoEstado { sw = sw, owner = this }
                };

                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Cleanup runs off the UI thread and only when something is obsolete. Its
                        // errors are logged and never reach the user.
                        if (archivosObsoletos.Count > 0 || imagenesVariantesObsoletas.Count > 0)
                        {
                            await seguimiento.LimpiarImagenesAsync();
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLog.Error("Stock", "GuardarProducto", "Fallo tarea paralela de imagen", ex, "IMAGE_CLEANUP_ERROR");
                    }
                });

                if (IsCloudMode && imagenModificada && !string.IsNullOrWhiteSpace(_imagenUrlOriginal))
                {
                    // When a cloud image was replaced or removed, the cached copy of the original
                    // URL is dropped so views stop showing it.
                    ImageHelper.InvalidateCache(_imagenUrlOriginal);
                }

                // The manual-delete flag is reset only on the success path.
                _imagenEliminadaManual = false;
            }
            catch (StockCantidadFueraDeRangoException ex)
            {
                // Out-of-range quantities are handled apart from other errors: a warning box, a
                // "RECHAZADO" log, and focus plus selection on the quantity field for correction.
                Helpers.CustomMessageBox.Show(
                    ex.Message,
                    "Cantidad fuera de rango",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                AppLog.Advertencia(
                    "Stock",
                    "GuardarProducto",
                    "Cantidad fuera de rango.",
                    "RECHAZADO",
                    operationId,
                    extra: new Dictionary<string, string>
                    {
                        ["Articulo"] = txtArticulo.Text.Trim()
                    });
                txtCantidad.Focus();
                txtCantidad.SelectAll();
            }
            catch (Exception ex)
            {
                // Any other failure shows the exception message and logs it with the elapsed time
                // and the product id, or "N/A" when none exists.
                Msg("Error al guardar el producto: " + ex.Message);
                AppLog.Error(
                    "Stock",
                    "GuardarProducto",
                    "Error al guardar el producto.",
                    ex,
                    "FALLA",
                    operationId,
                    duracionMs: sw.ElapsedMilliseconds,
                    extra: new Dictionary<string, string>
                    {
                        ["ProductoId"] = ProductoId?.ToString(CultureInfo.InvariantCulture) ?? "N/A",
                        ["Articulo"] = txtArticulo.Text.Trim()
                    });
            }
            finally
            {
                if (completedSuccessfully)
                {
                    // Closing log, written only when completedSuccessfully was set.
                    AppLog.Info(
                        "Stock",
                        "GuardarProductoFin",
                        "Finalizó el guardado de producto.",
                        "OK",
                        operationId,
                        duracionMs: sw.ElapsedMilliseconds,
                        extra: new Dictionary<string, string>
                        {
                            ["ProductoId"] = ProductoId?.ToString(CultureInfo.InvariantCulture) ?? "N/A",
                            ["Articulo"] = txtArticulo.Text.Trim()
                        });
                }

                // Cleared on every exit path of the inner try, so a failed or cancelled save never
                // blocks the next click.
                _isSaving = false;
            }
            }
            finally
            {
                // Ends the mirror-sensitive scope after _isSaving is cleared, on every path
                // including exceptions.
                mirrorScope?.Dispose();
            }
        }
    }
}
