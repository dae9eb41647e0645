/*
 * Fills the product form from the barcode typed in txtCodigoBarra. It searches the internal
 * Productos table first, fills blank fields from the row's parent or from one child row, resolves
 * an image, and stores the merged result in _autocompleteCache under a regional key. For Argentina
 * and Uruguay it then tries that cache (Argentina, new documents only) and ProductBarcodeLookup.
 * EsEdicion sets the mode: in edit mode the mode flag goes to every field setter, the weight-sale
 * and single-variant properties keep their values, and an internal hit continues to the regional
 * sources. In new mode an internal hit ends the method. Cancellation is logged as a warning; any
 * other exception is logged and shown to the user.
 */
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using sistemaStock.Helpers;
using sistemaStock.Models;
using QRCoder;
using sistemaStock.Services;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Threading.Tasks;

namespace sistemaStock.Ventanas
{
    public partial class NuevoProducto : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Caller-supplied token; it is checked between steps, so a cancelled run stops at the next
        /// check and exits through the OperationCanceledException handler without touching more
        /// fields.
        /// </summary>
        private async Task AutocompletarPorCodigoAsync(CancellationToken cancellationToken)
        {
            string gtin = txtCodigoBarra.Text.Trim();
            // The masked form, which keeps only the last four characters, is the one written to
            // every log entry below; the raw gtin is used only for queries, the cache key and
            // lookups.
            string gtinMasked = LogSanitizer.MaskValue(gtin, keepStart: 0, keepEnd: 4);
            cancellationToken.ThrowIfCancellationRequested();

            // An empty code returns here, before any form field, flag or image is reset.
            if (gtin.Length == 0)
            {
                AppLog.Advertencia("Stock", "Autocompletar",
                    "GTIN vacío, se omite autocompletado.",
                    resultado: "FALLA");
                return;
            }

            // soloVacios drives every branch below: true in edit mode, where existing data must be
            // kept, and false when a new product is being entered.
            bool soloVacios = EsEdicion;
            bool existeEnBd = false;

            // Cuando autocompletamos desde documento nuevo, reiniciamos la detección
            // de variantes. En edición no pisamos también la bandera del producto.
            if (!soloVacios)
            {
                // In new mode, size and colour are cleared silently first, so values from a
                // previous lookup cannot survive when the new code turns out to have no variant
                // data.
                if (VariantesHabilitadas)
                {
                    SetTextoSilencioso(txtTalleEdit, string.Empty);
                    SetTextoSilencioso(txtColorEdit, string.Empty);
                }
                UnicaVariante = false;
            }
            cancellationToken.ThrowIfCancellationRequested();

            // For example, "12" gives false and "779" gives true; the flag is written to the start
            // log entry, and the short-code case adds its own log line.
            bool allowExternalLookup = gtin.Length >= 3;
            var fuentesProbadas = new List<string>();
            AppLog.Info("Stock", "Autocompletar", "Inicio de autocompletado.",
                extra: new Dictionary<string, string>
                {
                    ["Gtin"]            = gtinMasked,
                    ["Len"]             = gtin.Length.ToString(),
                    ["FuentesExternas"] = allowExternalLookup ? "true" : "false"
                });
            if (!allowExternalLookup)
            {
                AppLog.Info("Stock", "Autocompletar",
                    "GTIN corto: se omiten fuentes externas.",
                    extra: new Dictionary<string, string> { ["Gtin"] = gtinMasked });
            }

            try
            {
                //PRIMERO: Buscar en la base de datos interna.
                if (!soloVacios)
                {
                    // In new mode the weight-sale state is reset before the search, so a product
                    // found without weight data does not inherit the previous product's checkbox
                    // or tolerance.
                    VentaPorPeso = false;
                    if (chkVentaPorPeso != null) chkVentaPorPeso.IsChecked = false;
                    ToleranciaPeso = null;
                }
                cancellationToken.ThrowIfCancellationRequested();

                fuentesProbadas.Add("BDInterna");
                // The branch clause is appended with an empty prefix. In edit mode the product
                // being edited and its own children (rows whose PadreID is its Id) are excluded,
                // so the form cannot match itself. The ORDER BY puts rows with a parent first,
                // then rows with size or colour set, then the lowest Id. Example: parent Id 5 with
                // no size and child Id 9 with size M share the code, so row 9 is chosen.
                string sqlBaseInterna = @"SELECT Id, Articulo, Marca, Categoria, Dato, UnidadMedida, Talle, Color, ImagenPath, ImagenUrl, ImagenKey, PadreID,
                                                   PrecioVenta, VentaPorPeso, CAST(ToleranciaPeso AS DECIMAL(18,3)) AS ToleranciaPeso
                                           FROM Productos
                                          WHERE CodigoBarra = @CodigoBarra"
                                     + BuildProductoAutocompleteSucursalClause("")
                                     + (soloVacios
                                         ? " AND Id <> @ExcluirId AND IFNULL(PadreID, 0) <> @ExcluirId"
                                         : string.Empty)
                                     + @"
                                       ORDER BY (CASE WHEN PadreID IS NULL THEN 1 ELSE 0 END),
                                                (CASE WHEN IFNULL(Talle,'') = '' AND IFNULL(Color,'') = '' THEN 1 ELSE 0 END),
                                                Id
                                          LIMIT 1";
                // A default token is passed to this query, so cancellation during it is seen only
                // at the explicit checks around it.
                var resp = await _dbHelper.QueryAsync<(
                    int Id,
                    string Articulo,
                    string Marca,
                    string Categoria,
                    string Dato,
                    string Unidad,
                    string Talle,
                    string Color,
                    string ImagenPath,
                    string ImagenUrl,
                    string ImagenKey,
                    int? PadreId,
                    decimal PrecioVenta,
                    bool VentaPorPeso,
                    decimal? ToleranciaPeso)>(
                    sqlBaseInterna,
                    new { CodigoBarra = gtin, SucursalActual = GetAutocompleteSucursalId(), ExcluirId = ProductoId ?? 0 }, cancellationToken: default);
                // FirstOrDefault on a value tuple gives the all-default tuple when no row came
                // back, and the comparison below treats that tuple as "not found".
                var encontrado = resp.FirstOrDefault();

                if (encontrado != (0, null, null, null, null, null, null, null, null, null, null, null, 0m, false, null))
                {
                    AppLog.Info("Stock", "Autocompletar", "Encontrado en BD interna.",
                        extra: new Dictionary<string, string> { ["Gtin"] = gtinMasked, ["Fuente"] = "BDInterna" });

                    // Encontrado: acumuladores locales que luego se aplican a la UI.
                    string artEnc = encontrado.Articulo;
                    string marEnc = encontrado.Marca;
                    string catEnc = encontrado.Categoria;
                    string datEnc = encontrado.Dato;
                    string uniEnc = encontrado.Unidad;
                    string talleEnc = encontrado.Talle;
                    string colorEnc = encontrado.Color;
                    decimal precioEnc = encontrado.PrecioVenta;
                    bool ventaPorPesoEnc = encontrado.VentaPorPeso;
                    decimal? tolPesoEnc = encontrado.ToleranciaPeso;

                    // A variant row takes its blank text fields from the parent. VentaPorPeso is
                    // true if either row has it, and the parent's price is used only when the
                    // variant's price is zero or negative.
                    if (encontrado.PadreId.HasValue && encontrado.PadreId.Value > 0)
                    {
                        // Si encontramos el producto como hijo (variante), completamos con los datos del padre
                        var respPadre = await _dbHelper.QueryAsync<(string Marca, string Categoria, string Dato, string Unidad, string Talle, string Color, bool VentaPorPeso, decimal? ToleranciaPeso, decimal PrecioVenta)>(
                              @"SELECT Marca, Categoria, Dato, UnidadMedida, Talle, Color, VentaPorPeso,
                                       CAST(ToleranciaPeso AS DECIMAL(18,3)) AS ToleranciaPeso, PrecioVenta
                                 FROM Productos WHERE Id = @Id LIMIT 1",
                              new { Id = encontrado.PadreId.Value });

                        var rowPadre = respPadre.FirstOrDefault();
                        // Same all-default-tuple test as above, for a parent Id that no longer
                        // matches a row.
                        if (!(rowPadre == (null, null, null, null, null, null, false, null, 0)))
                        {
                            marEnc = PreferNonEmpty(marEnc, rowPadre.Marca);
                            catEnc = PreferNonEmpty(catEnc, rowPadre.Categoria);
                            datEnc = PreferNonEmpty(datEnc, rowPadre.Dato);
                            uniEnc = PreferNonEmpty(uniEnc, rowPadre.Unidad);
                            talleEnc = PreferNonEmpty(talleEnc, rowPadre.Talle);
                            colorEnc = PreferNonEmpty(colorEnc, rowPadre.Color);
                            ventaPorPesoEnc = ventaPorPesoEnc || rowPadre.VentaPorPeso;
                            if (precioEnc <= 0m && rowPadre.PrecioVenta > 0m)
                                precioEnc = rowPadre.PrecioVenta;
                        }
                    }
                    else
                    {
                        // Si no es variante, completamos con los datos de un hijo
                        var respHijos = await _dbHelper.QueryAsync<(string Marca, string Categoria, string Dato, string Unidad, string Talle, string Color, bool VentaPorPeso, decimal? ToleranciaPeso, decimal PrecioVenta)>(
                            @"SELECT Marca, Categoria, Dato, UnidadMedida, Talle, Color, VentaPorPeso,
                                     CAST(ToleranciaPeso AS DECIMAL(18,3)) AS ToleranciaPeso, PrecioVenta
                               FROM Productos WHERE PadreID = @Padre LIMIT 1",
                            new { Padre = encontrado.Id });

                        // For a non-variant row, one child picked by LIMIT 1 with no ordering
                        // fills the gaps. Unlike the parent branch, a missing tolerance is also
                        // taken from that child.
                        var rowHijo = respHijos.FirstOrDefault();
                        if (!(rowHijo == (null, null, null, null, null, null, false, null, 0)))
                        {
                            marEnc = PreferNonEmpty(marEnc, rowHijo.Marca);
                            catEnc = PreferNonEmpty(catEnc, rowHijo.Categoria);
                            datEnc = PreferNonEmpty(datEnc, rowHijo.Dato);
                            uniEnc = PreferNonEmpty(uniEnc, rowHijo.Unidad);
                            talleEnc = PreferNonEmpty(talleEnc, rowHijo.Talle);
                            colorEnc = PreferNonEmpty(colorEnc, rowHijo.Color);
                            ventaPorPesoEnc = ventaPorPesoEnc || rowHijo.VentaPorPeso;
                            if (!tolPesoEnc.HasValue) tolPesoEnc = rowHijo.ToleranciaPeso;
                            if (precioEnc <= 0m && rowHijo.PrecioVenta > 0m) precioEnc = rowHijo.PrecioVenta;
                        }
                    }

                    // Each setter receives soloVacios, so the same calls serve both modes. Price
                    // is written only when positive; for example, 0 leaves the field empty.
                    SetCampoSiVacio(txtArticulo, artEnc, soloVacios);
                    SetCampoSiVacio(txtMarca, marEnc ?? "", soloVacios);
                    SetCampoSiVacio(txtCategoria, catEnc ?? "", soloVacios);
                    SetCampoSiVacio(txtDato, datEnc ?? "", soloVacios);
                    SetCampoSiVacioUnidad(uniEnc ?? "", soloVacios);
                    SetCampoSiVacio(txtPrecioVenta, precioEnc > 0m ? FormatMoneda(precioEnc) : string.Empty, soloVacios);

                    // In edit mode an image already on the form is kept; otherwise the found row's
                    // path, URL and key replace it, with the path resolved first.
                    bool tieneImagenLocal = !string.IsNullOrWhiteSpace(_imagenPath) || !string.IsNullOrWhiteSpace(_imagenUrl);
                    if (!soloVacios || !tieneImagenLocal)
                    {
                        _imagenPath = ResolveImagenPath(encontrado.ImagenPath);
                        _imagenUrl = encontrado.ImagenUrl;
                        _imagenKey = encontrado.ImagenKey;
                    }

                    // If there is still no image and the row is a variant, the parent's image is
                    // used. A URL wins over a local path, and taking the path clears the key.
                    if (string.IsNullOrWhiteSpace(_imagenPath) && string.IsNullOrWhiteSpace(_imagenUrl) && encontrado.PadreId.HasValue)
                    {
                        const string sqlImagenPadre = @"SELECT ImagenPath, ImagenUrl, ImagenKey FROM Productos WHERE Id = @Id LIMIT 1";
                        var respImagen = await _dbHelper.QueryAsync<(string ImagenPath, string ImagenUrl, string ImagenKey)>(sqlImagenPadre, new { Id = encontrado.PadreId.Value });
                        var image = respImagen.FirstOrDefault();
                        if (!string.IsNullOrWhiteSpace(image.ImagenUrl))
                        {
                            _imagenUrl = image.ImagenUrl;
                            _imagenKey = image.ImagenKey;
                        }
                        else if (!string.IsNullOrWhiteSpace(image.ImagenPath))
                        {
                            _imagenPath = ResolveImagenPath(image.ImagenPath);
                            _imagenKey = null;
                        }
                    }

                    // As a last resort, a shared image is searched by code, size and colour,
                    // passing the found Id.
                    if (string.IsNullOrWhiteSpace(_imagenPath) && string.IsNullOrWhiteSpace(_imagenUrl))
                    {
                        await TryResolverImagenCompartidaAsync(gtin, talleEnc, colorEnc, encontrado.Id, cancellationToken);
                    }

                    // Runs after every image source, so the preview shows whichever image ended up
                    // in _imagenPath or _imagenUrl, or none.
                    MostrarImagenSeleccionada();

                    if (VariantesHabilitadas)
                    {
                        SetCampoSiVacio(txtTalleEdit, talleEnc ?? string.Empty, soloVacios);
                        SetCampoSiVacio(txtColorEdit, colorEnc ?? string.Empty, soloVacios);
                    }

                    // Weight settings are applied only in new mode. Weight sale with no tolerance
                    // anywhere gets 0 instead of staying null.
                    if (!soloVacios)
                    {
                        VentaPorPeso = ventaPorPesoEnc;
                        if (chkVentaPorPeso != null) chkVentaPorPeso.IsChecked = VentaPorPeso;

                        if (tolPesoEnc.HasValue)
                            ToleranciaPeso = tolPesoEnc.Value;
                        else if (ventaPorPesoEnc)
                            ToleranciaPeso = 0m;
                    }

                    // A probe built from the merged values is passed to EsUnicaVarianteAsync.
                    Producto probeFamilia = new Producto
                    {
                        Id = encontrado.Id,
                        Articulo = artEnc,
                        Marca = marEnc,
                        CodigoBarra = gtin,
                        Categoria = catEnc,
                        Talle = talleEnc,
                        Color = colorEnc,
                        PadreID = encontrado.PadreId
                    };
                    // The result is computed in both modes because the cache entry below needs it,
                    // but the property is changed only for new documents.
                    bool esUnicaVariante = await EsUnicaVarianteAsync(probeFamilia);
                    if (!soloVacios)
                    {
                        UnicaVariante = esUnicaVariante;
                    }

                    // The cache entry keeps the merged values, with nulls turned into empty
                    // strings, and is what the Argentina cache branch below reads back on a later
                    // lookup.
                    _autocompleteCache[RegionalAutocompleteKey(gtin)] = (
                        artEnc, marEnc ?? "", catEnc ?? "", datEnc ?? "", uniEnc ?? "", talleEnc ?? "", colorEnc ?? "",
                        esUnicaVariante, ventaPorPesoEnc, tolPesoEnc, (decimal?)precioEnc);

                    existeEnBd = true;

                    // New mode stops after an internal hit. Edit mode falls through so the
                    // regional sources can still fill fields that stayed empty.
                    if (!soloVacios)
                    {
                        return;
                    }

                    artEnc = null; marEnc = null; catEnc = null; datEnc = null; uniEnc = null;
                    talleEnc = null; colorEnc = null;
                }
                else
                {
                    AppLog.Info("Stock", "Autocompletar", "No encontrado en BD interna.",
                        extra: new Dictionary<string, string> { ["Gtin"] = gtinMasked, ["Fuente"] = "BDInterna" });
                }

                // ARGENTINA + URUGUAY: Intentar en caché en memoria.
                if (BusinessRegion.IsArgentina || BusinessRegion.IsUruguay)
                {
                    // The cache is consulted only in Argentina and only in new mode. There an
                    // internal hit has already returned, so this runs only after the internal
                    // search missed.
                    if (BusinessRegion.IsArgentina && !soloVacios)
                    {
                        fuentesProbadas.Add("Cache");
                        if (_autocompleteCache.TryGetValue(RegionalAutocompleteKey(gtin), out var cached))
                        {
                            AppLog.Info("Stock", "Autocompletar", "Encontrado en caché.",
                                extra: new Dictionary<string, string> { ["Gtin"] = gtinMasked, ["Fuente"] = "Cache" });

                            // Cached values overwrite the fields silently. The unit goes straight
                            // into the combo's Text, not through the silent setter.
                            SetTextoSilencioso(txtArticulo, cached.Articulo);
                            SetTextoSilencioso(txtMarca, cached.Marca);
                            SetTextoSilencioso(txtCategoria, cached.Categoria);
                            SetTextoSilencioso(txtDato, cached.Descripcion);
                            cmbUnidadMedida.Text = cached.Unidad;
                            if (cached.PrecioVenta.HasValue)
                            {
                                SetTextoSilencioso(txtPrecioVenta, FormatMoneda(cached.PrecioVenta.Value));
                            }
                            if (VariantesHabilitadas)
                            {
                                SetTextoSilencioso(txtTalleEdit, cached.Talle);
                                SetTextoSilencioso(txtColorEdit, cached.Color);
                            }
                            UnicaVariante = cached.UnicaVariante;

                            // Flags de VentaPorPeso/Tolerancia desde la última búsqueda del mismo GTIN.
                            VentaPorPeso = cached.VentaPorPeso;
                            if (chkVentaPorPeso != null) chkVentaPorPeso.IsChecked = VentaPorPeso;
                            // Tolerance follows the cached flags. Weight sale with a tolerance
                            // uses it, weight sale without one gets 0, and no weight sale clears
                            // it to null.
                            if (cached.VentaPorPeso && cached.ToleranciaPeso.HasValue)
                                ToleranciaPeso = cached.ToleranciaPeso.Value;
                            else if (cached.VentaPorPeso)
                                ToleranciaPeso = 0m;
                            else
                                ToleranciaPeso = null;

                            // The old image is cleared before the image fetch is started without
                            // awaiting, so the form never shows the previous product's picture
                            // while it runs.
                            LimpiarImagenSeleccionada();
                            _ = AutocompletarImagenAsync(gtin, null, "Cache", cancellationToken);
                            return; // Ya autocompletamos, no hace falta ir por DB o API
                        }
                        else
                        {
                            AppLog.Info("Stock", "Autocompletar", "No encontrado en caché.",
                                extra: new Dictionary<string, string> { ["Gtin"] = gtinMasked, ["Fuente"] = "Cache" });
                        }
                    }
                    cancellationToken.ThrowIfCancellationRequested();

                    // fuentesProbadas is passed in, and its distinct entries are joined into the
                    // not-found log entry below.
                    var externalHit = await ProductBarcodeLookup.LookupAsync(gtin, fuentesProbadas, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();

                    if (externalHit != null)
                    {
                        // The result is applied only if the barcode box still holds the same code.
                        // A code typed while the lookup was running makes this stale result be
                        // dropped.
                        if (string.Equals(txtCodigoBarra.Text.Trim(), gtin, StringComparison.Ordinal))
                        {
                            AplicarResultadoExterno(gtin, externalHit, soloVacios, cancellationToken);
                        }
                    }
                    else if (BusinessRegion.IsArgentina && !existeEnBd)
                    {
                        // The not-found warning and message box appear only in Argentina and only
                        // when the internal search also missed. A miss in Uruguay, or in edit mode
                        // after an internal hit, shows nothing.
                        AppLog.Advertencia("Stock", "Autocompletar",
                            "Producto no encontrado en ninguna fuente.",
                            resultado: "FALLA",
                            extra: new Dictionary<string, string> { ["Gtin"] = gtinMasked, ["Fuentes"] = string.Join(",", fuentesProbadas.Distinct()) });
                        // In edit mode the current image is kept even when nothing was found.
                        if (!soloVacios)
                        {
                            LimpiarImagenSeleccionada();
                        }
                        CustomMessageBox.Show("Producto no encontrado. Ingrese manualmente los datos.", "No encontrado", MessageBoxButton.OK, MessageBoxImage.Warning);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is only logged; the user sees no message and the fields keep
                // whatever was already written.
                AppLog.Advertencia("Stock", "Autocompletar", "Autocompletado cancelado.",
                    resultado: "WARN", extra: new Dictionary<string, string> { ["Gtin"] = gtinMasked });
            }
            catch (Exception ex)
            {
                // Any other failure from the queries, image steps or external lookup is logged
                // with the exception and its message is shown in a dialog.
                AppLog.Error("Stock", "Autocompletar", "Error general en autocompletado.", ex);
                Msg("Ocurrió un error inesperado durante la búsqueda del código de barras: " + ex.Message);
            }
        }
    }
}
