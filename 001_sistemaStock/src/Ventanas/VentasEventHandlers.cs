/*
 * Turns a code read by the scanner into cart changes in the sales window. A scan first takes the
 * cart mutation gate. It is then tried in turn as a budget QR, a sale-history QR and a scale
 * label. Only after that is it looked up as a product barcode, using zero-padded candidates and
 * then a normalized fallback. The products found decide the next step: a weight dialog, a direct
 * FIFO add, a single line, or a variant selector whose choice comes back through
 * ProcesarProductoSeleccionadoAsync. The remaining handlers enable the add command and cancel a
 * pending multiple-entry open held in a shared CancellationTokenSource.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ClosedXML.Excel;
using GridControl = System.Windows.Controls.DataGrid;
using MySqlConnector;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas;

public partial class Ventas
{
    /// <summary>
    /// Inyecta un código leído por el lector dentro del flujo normal de Ventas.
    /// </summary>
    internal Task ProcesarCodigoExternoAsync(string codigo)
    {
        // Codes from the external reader go through the same gate, QR checks and lookup branches
        // as any other scan.
        return ProcessScanCodeAsync(codigo);
    }

    /// <summary>
    /// Returns true when the label carries a positive amount, or a positive quantity on a label
    /// that is not a unit label. For example, Amount null with Quantity 0.350 on a weight label
    /// gives true, while Quantity 2 on a unit label gives false.
    /// </summary>
    private static bool EtiquetaTraePesoOImporteParaProductoPorPeso(ScaleLabelParseResult parsed)
    {
        if (parsed.Amount is > 0m)
        {
            return true;
        }

        return parsed.Quantity is > 0m && !EsEtiquetaUnidad(parsed);
    }

    // Procesa un código de barras escaneado.
    private async Task ProcessScanCodeAsync(string codigo)
    {
        // TryBeginMutation returns null while another cart mutation holds the gate, and the scan
        // is then dropped rather than queued. The using keeps the gate taken until the method
        // ends, across every await and modal dialog below.
        using var cartMutation = CheckoutGate.TryBeginMutation();
        if (cartMutation is null)
        {
            return;
        }

        var swScan = Stopwatch.StartNew();
        if (RechazarMutacionDuranteConversion()) return;

        // QR de presupuesto: restaurar sin tocar el catálogo de productos.
        if (PresupuestoBarcodeHelper.TryParsePayload(codigo, out var presupuestoId))
        {
            // Budget QRs restore the saved budget and never reach the product catalog.
            await RestaurarPresupuestoAsync(presupuestoId);
            return;
        }

        // QR de venta o factura electrónica del historial: abrir el detalle.
        if (HistorialBarcodeHelper.TryParseVentaPayload(codigo, out var ventaIdQr, out var referenciaQr))
        {
            if (Window.GetWindow(this) is MainWindow mainWindowVenta)
            {
                // The history view is started without awaiting, so the scan ends while the detail
                // is still loading.
                _ = mainWindowVenta.MostrarHistorialVentaAsync(ventaIdQr, referenciaQr, true);
            }
            return;
        }

        // Scale labels are tried before the catalog so that a label code is not searched as a
        // plain barcode.
        if (await TryProcesarCodigoEtiquetaBalanzaAsync(codigo))
        {
            return;
        }

        try
        {
            // When the cart does not reserve stock, the lookups also return products with no
            // stock.
            var filtrarPorStock = !CarritoSinReservaStock;              // Filtrar por stock si no es sin reserva
            var swLookup = Stopwatch.StartNew();
            // Parents that have variants are removed from the result. The normalized search runs
            // only when the zero-candidate variant lookup found nothing, and it is called without
            // a stock flag.
            var productos = ExcluirPadresConVariantes(await BuscarVariantesPorCodigoConCerosAsync(codigo, filtrarPorStock));
            if (productos.Count == 0)
            {
                productos = await BuscarProductosPorCodigoNormalizadoAsync(codigo);
            }
            var tieneVariantes = productos.Any(p => !string.IsNullOrWhiteSpace(p.Talle) || !string.IsNullOrWhiteSpace(p.Color));
            // A single product without talle or color may still belong to a family. Its relatives
            // are read by article, brand and category with the same stock filter. If any relative
            // has a talle or color, the list is replaced by the family so the selector can show
            // it.
            if (!tieneVariantes && productos.Count == 1)
            {
                var p0 = productos[0];
                IList<Producto> relacionados = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetVariantesAsync(
                        articulo: p0.Articulo,
                        marca: p0.Marca,
                        categoria: p0.Categoria,
                        soloConStock: filtrarPorStock,
                        ignorarFiltroCodigo: false,
                        cancellationToken: ct),
                    "Ventas.ProcessScanCode.Relacionados",
                    timeoutMs: 2500);
                if (relacionados.Any(r => !string.IsNullOrWhiteSpace(r.Talle) || !string.IsNullOrWhiteSpace(r.Color)))
                {
                    productos = ExcluirPadresConVariantes(relacionados);
                    tieneVariantes = true;
                }
            }
            swLookup.Stop();

            // True only when variant mode is on and the lookup returned at least one product with
            // talle or color.
            var escaneoSobreProductoPadre = VariantModeHelper.AreVariantsEnabled()
                && tieneVariantes
                && productos.Count > 0;

            // Caso especial: desde un hijo ya seleccionado no debe saltar el selector
            // aunque el archivo todavía tenga hermanos cargados. Si todos son hermanos
            // (mismo padre) o comparten una sola talla/color, se agregan directo.
            var esFamiliaDeVarianteUnica = false;
            if (escaneoSobreProductoPadre)
            {
                // The checks short-circuit in cost order. SonVariantesDelMismoPadreUnicoAsync runs
                // only if the single-variant test fails, and the own-code test runs only if both
                // fail.
                esFamiliaDeVarianteUnica = await EsProductoUnicaVarianteAsync(productos[0])
                    || await SonVariantesDelMismoPadreUnicoAsync(productos);
                if (!esFamiliaDeVarianteUnica)
                {
                    esFamiliaDeVarianteUnica = await EsCodigoPropioDeVarianteAsync(productos, codigo);
                }
            }

            // Weight sale is ignored in clothing mode, so those products fall through to the
            // variant and duplicate branches.
            var productosPorPeso = productos
                .Where(p => p.VentaPorPeso && !Settings.Default.ModoIndumentaria)
                .ToList();

            // The weight branch comes before all other branches, even when the same scan also
            // matched variants.
            if (productosPorPeso.Count > 0)
            {
                var respVenta = productosPorPeso[0];

                // Usar la cantidad total de todos los productos agrupados.
                var cantidadTotalAgrupada = productosPorPeso.Sum(p => p.Cantidad);

                // Preparar Producto temporal con cantidad total para el diálogo.
                var productoTemporal = respVenta.Clone();
                // The dialog shows the combined stock of every matching row while keeping the
                // first row's other fields. For example, rows holding 1.2 and 0.8 kg show 2.0 kg.
                productoTemporal.Cantidad = cantidadTotalAgrupada;

                // List 1 is used when no list is selected. If the list price cannot be resolved,
                // the clone's PrecioVenta is used instead.
                var listaIdPeso = ListaPrecioSeleccionadaId > 0 ? ListaPrecioSeleccionadaId : 1;
                var precioPeso = TryResolverListaPrecioParaProducto(
                    respVenta,
                    listaIdPeso,
                    out _,
                    out var precioListaPeso,
                    out _)
                    ? precioListaPeso
                    : productoTemporal.PrecioVenta;

                var peso = new PesoDialog(productoTemporal, precioPeso)
                {
                    Owner = Window.GetWindow(this)
                };

                if (peso.ShowDialog() == true)
                {
                    // The weight from the dialog passes through PesoHelper.AjustarAPeso. FIFO then
                    // spreads it across the weight rows using the first row's effective tolerance.
                    var pesoAjustado = PesoHelper.AjustarAPeso(peso.PesoKg);
                    await AgregarProductoFIFOAsync(
                        productosPorPeso,
                        pesoAjustado,
                        ObtenerToleranciaEfectiva(respVenta),
                        respVenta.Articulo,
                        mostrarMensaje: true);
                }

                // Focus goes back to the window so the next scanner input lands here.
                // ConsumirCantidadEscaneo is not called on this path.
                Focus();
                Keyboard.Focus(this);
                return;
            }

            // Familia de variante única: se agrega directo por FIFO.
            if (esFamiliaDeVarianteUnica)
            {
                // A single-variant family is added with zero tolerance and the first product's
                // name as the label.
                await AgregarProductoFIFOAsync(
                    productos, 
                    CantidadEscaneoPorDefecto, 
                    0m, //Tolerancia
                    productos[0].Articulo,
                    mostrarMensaje: true);

                // The pending scan quantity is consumed only after a direct add. The weight and
                // selector paths leave it in place.
                ConsumirCantidadEscaneo();
                Focus();
                Keyboard.Focus(this);
                return;
            } 
            else if (!tieneVariantes && productos.Count > 1)
            {
                // Escaneo de código de barra duplicado
                var tolerancia = ObtenerToleranciaEfectiva(productos[0]);
                // The same barcode on several rows without variants is treated as batches. The
                // quantity is split FIFO across them using the first row's tolerance.
                await AgregarProductoFIFOAsync(
                    productos,
                    CantidadEscaneoPorDefecto,
                    tolerancia,
                    productos[0].Articulo,
                    mostrarMensaje: true);

                ConsumirCantidadEscaneo();
                Focus();
                Keyboard.Focus(this);
                return;
            }

            // A unique non-variant product is added as a single line with stock checks bypassed.
            if (productos.Count == 1 && !tieneVariantes)
            {
                // Código único: agregar la cantidad de escaneo como única línea.
                await AgregarProductoAsync(
                    productos[0],
                    CantidadEscaneoPorDefecto,
                    ignorarStock: true);
                ConsumirCantidadEscaneo();
                swScan.Stop();
                Focus();
                Keyboard.Focus(this);
                return;
            }

            if (productos.Count > 0)
            {
                // The cart session stays held while the modal selector is open and is released at
                // the end of this block. The first callback adds FIFO without its own message,
                // passing the list id chosen in the selector.
                using var selectorSession = HoldCartSessionForSelector();
                var agregado = new AddProductoVenta(
                        productos,
                        (vars, cant, tol, nombre, listaId) =>
                            AgregarProductoFIFOAsync(vars, cant, tol, nombre, mostrarMensaje: false, listaPrecioId: listaId),
                        (prod, cant, listaId) =>
                            AgregarProductoDesdeSelectorRapidoAsync(prod, cant, listaId),
                        codigo,
                        listaPrecioId: ListaPrecioSeleccionadaId,
                        permitirSinStock: CarritoSinReservaStock,
                        database: CartDatabaseSession.Capture(_dbHelper))
                {
                    Owner = Window.GetWindow(this)
                };

                // The chosen product and quantity are added through
                // AgregarProductoDesdeSelectorRapidoAsync. The snackbar reports the amount that
                // call returns, which is 0 when nothing was added.
                if (agregado.ShowDialog() == true && agregado.Resultado is var resultadoSeleccion && resultadoSeleccion.HasValue)
                {
                    var total = await AgregarProductoDesdeSelectorRapidoAsync(
                        resultadoSeleccion.Value.Producto,
                        resultadoSeleccion.Value.Cantidad,
                        resultadoSeleccion.Value.ListaPrecioId);
                    MostrarProductoAgregadoSnackbar(resultadoSeleccion.Value.Producto, total);
                }

                Focus();
                Keyboard.Focus(this);
                return;
            }

            // This point is reached only when every lookup returned nothing. The branch clause is
            // appended only when it is not empty, yet SucursalId is always sent as a parameter.
            var sucursalClause = ProductosSucursalClause(string.Empty);

            // ¿Existe el producto pero sin stock disponible?
            var sqlStock = "SELECT Articulo FROM Productos WHERE CodigoBarra = @CodigoBarra" +
                           (string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : $" AND {sucursalClause}") +
                           " ORDER BY Id DESC LIMIT 1";
            // Takes the Articulo of the newest row (highest Id) with this exact barcode. A
            // non-blank name means the product exists but had no stock for the filtered lookup.
            var nombreExistente = await _dbHelper.ExecuteScalarAsync<string?>(sqlStock, new
            {
                CodigoBarra = codigo,
                SucursalId = GetScopedProductosSucursalId()
            });
            if (!string.IsNullOrWhiteSpace(nombreExistente))
            {
                Msg($"Stock insuficiente para '{nombreExistente}'.", "Ventas", MessageBoxImage.Information);
                return;
            }

            var sqlHayProducto =
                "SELECT COUNT(1) FROM Productos WHERE CodigoBarra = @CodigoBarra" +
                (string.IsNullOrWhiteSpace(sucursalClause) ? string.Empty : $" AND {sucursalClause}");
            // This count runs only when the first query found no row or a row with a blank
            // Articulo. A positive count therefore covers blank-named rows, and the message falls
            // back to showing the code.
            var hay = await _dbHelper.ExecuteScalarAsync<long>(sqlHayProducto, new
            {
                CodigoBarra = codigo,
                SucursalId = GetScopedProductosSucursalId()
            });
            if (hay > 0)
            {
                Msg($"No hay stock disponible para el código «{codigo}».", "Ventas", MessageBoxImage.Information);
                return;
            }

            Msg($"Código «{codigo}» no encontrado en el catálogo.", "Ventas", MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            // Any failure in lookup, dialogs or adding is shown as a message. The using still
            // releases the cart gate.
            Msg("Error al procesar código de barras: " + ex.Message, "Ventas", MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Fallback search that tolerates case and punctuation differences. It returns only rows whose
    /// stored barcode matches one of the scan's candidates.
    /// </summary>
    private async Task<List<Producto>> BuscarProductosPorCodigoNormalizadoAsync(string codigo)
    {
        var normalizado = BarcodeLookupHelper.Normalizar(codigo);
        // If normalizing leaves nothing, the method returns an empty list without querying.
        if (normalizado.Length == 0)
        {
            return new List<Producto>();
        }

        // "0005031" y "5031" tienen el MISMO normalizado, así que un fallback
        // por normalizado sin esto levanta un producto que no es el leído — en caja
        // eso es cobrar el artículo equivocado. Acá se exige la coincidencia
        // con uno de los candidatos.
        IReadOnlyList<string> candidatos = BarcodeLookupHelper.GenerarCandidatos(codigo);

        // The search uses the raw code. The results are then filtered in memory against the
        // candidates and the normalized form.
        var todos = await CloudOfflineFastReadHelper.ExecuteReadAsync(
            _dbHelper,
            (db, ct) => db.SearchProductosAsync(codigo, ct),
            "Ventas.ProcessScanCode.CodigoNormalizado",
            timeoutMs: 2500);

        var encontrados = ExcluirPadresConVariantes(todos
            .Where(p => BarcodeLookupHelper.CoincideConCandidatos(p.CodigoBarra, candidatos, normalizado))
            .ToList());

        if (encontrados.Count > 0)
        {
            // The log entry is written only on a hit. It records the first stored barcode so a
            // case or punctuation mismatch in the catalog can be traced.
            AppLog.Info(
                "Ventas",
                "ScanCodigoNormalizado",
                "El código escaneado se encontró normalizando mayúsculas y signos.",
                "OK",
                extra: new Dictionary<string, string>
                {
                    ["CodigoEscaneado"] = codigo,
                    ["CodigoNormalizado"] = normalizado,
                    ["ProductosEncontrados"] = encontrados.Count.ToString(CultureInfo.InvariantCulture),
                    ["CodigoGuardado"] = encontrados[0].CodigoBarra
                });
        }

        return encontrados;
    }
    /// <summary>
    /// Looks up variants by barcode, trying each zero-padding candidate until one returns rows.
    /// </summary>
    private async Task<IList<Producto>> BuscarVariantesPorCodigoConCerosAsync(string codigo, bool soloConStock)
    {
        IReadOnlyList<string> candidatos = BarcodeLookupHelper.GenerarCandidatos(codigo);
        // With one candidate or none, a single query uses the raw scanned code instead of the
        // candidate.
        if (candidatos.Count <= 1)
        {
            return await CloudOfflineFastReadHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetVariantesAsync(
                    codigoBarra: codigo,
                    soloConStock: soloConStock,
                    cancellationToken: ct),
                "Ventas.ProcessScanCode.VariantesPorCodigo",
                timeoutMs: 2500);
        }

        // Candidates are queried in the order GenerarCandidatos returns them. The first non-empty
        // result wins, so that order sets the priority and later candidates are not read.
        foreach (var candidato in candidatos)
        {
            IList<Producto> variantes = await CloudOfflineFastReadHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetVariantesAsync(
                    codigoBarra: candidato,
                    soloConStock: soloConStock,
                    cancellationToken: ct),
                "Ventas.ProcessScanCode.VariantesPorCodigoCeros",
                timeoutMs: 2500);
            if (variantes.Count > 0)
            {
                return variantes;
            }
        }

        // An empty array when no candidate matched, which makes the caller try the normalized
        // search.
        return Array.Empty<Producto>();
    }

    // Procesa un producto seleccionado (usado para FIFO).
    private async Task<decimal> ProcesarProductoSeleccionadoAsync(
        Producto producto,
        decimal cantidadDeseada,
        int? listaPrecioId = null)
    {
        // The explicit list wins, otherwise the selected list. Zero or negative falls back to list
        // 1.
        var listaId = listaPrecioId ?? ListaPrecioSeleccionadaId;
        if (listaId <= 0) listaId = 1;

        // A parent with variants is refused. The 0 result tells callers that nothing was added.
        if (await EsProductoPadreConVariantesAsync(producto))
        {
            Msg("No se puede vender el producto padre directamente. Seleccioná una de sus variantes.", "Seleccioná una variante", MessageBoxImage.Information);
            return 0m;
        }

        var codigoDeBarras = producto.CodigoBarra;

        var filtrarPorStock = !CarritoSinReservaStock;

        // For a variant, the rows are re-read by barcode, article, brand, category, talle and
        // color, so FIFO stays on exactly the chosen size and color.
        if (!string.IsNullOrWhiteSpace(producto.Talle) || !string.IsNullOrWhiteSpace(producto.Color))
        {
            // Caso específico con variantes: priorizar código + talle + color para respetar el producto seleccionado.
            var mismos = ExcluirPadresConVariantes(await CloudOfflineFastReadHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetVariantesAsync(
                    producto.CodigoBarra,
                    producto.Articulo,
                    producto.Marca,
                    producto.Categoria,
                    producto.Talle,
                    producto.Color,
                    filtrarPorStock,
                    false,
                    ct),
                "Ventas.AgregarProductoPeso.VariantesExactas",
                timeoutMs: 2500));

            // Tolerance applies only to weight products outside clothing mode. The same rule is
            // repeated in each branch below.
            var toleranciaMismos = PesoHelper.ObtenerToleranciaEfectiva(
                producto.VentaPorPeso && !Settings.Default.ModoIndumentaria,
                producto.ToleranciaPeso);
            return await AgregarProductoFIFOAsync(mismos, cantidadDeseada, toleranciaMismos, producto.Articulo, mostrarMensaje: true, listaPrecioId: listaId);
        }

        // Without talle or color, every row sharing the barcode is a FIFO batch.
        if (!string.IsNullOrWhiteSpace(codigoDeBarras))
        {
            var variantes = ExcluirPadresConVariantes(await CloudOfflineFastReadHelper.ExecuteReadAsync(
                _dbHelper,
                (db, ct) => db.GetVariantesAsync(
                    codigoBarra: codigoDeBarras,
                    soloConStock: filtrarPorStock,
                    cancellationToken: ct),
                "Ventas.AgregarProductoPeso.VariantesPorCodigo",
                timeoutMs: 2500));

            var tolerancia = PesoHelper.ObtenerToleranciaEfectiva(
                producto.VentaPorPeso && !Settings.Default.ModoIndumentaria,
                producto.ToleranciaPeso);

            return await AgregarProductoFIFOAsync(
                variantes,
                cantidadDeseada,
                tolerancia,
                producto.Articulo,
                mostrarMensaje: true,
                listaPrecioId: listaId);
        }

        // Without a barcode, the rows are matched by description fields with the code filter
        // ignored.
        var relacionados = ExcluirPadresConVariantes(await CloudOfflineFastReadHelper.ExecuteReadAsync(
            _dbHelper,
            (db, ct) => db.GetVariantesAsync(
                articulo: producto.Articulo,
                marca: producto.Marca,
                categoria: producto.Categoria,
                talle: producto.Talle,
                color: producto.Color,
                soloConStock: filtrarPorStock,
                ignorarFiltroCodigo: true,
                cancellationToken: ct),
            "Ventas.AgregarProducto.VariantesSinCodigo",
            timeoutMs: 2500));

        var toleranciaGeneral = PesoHelper.ObtenerToleranciaEfectiva(
            producto.VentaPorPeso && !Settings.Default.ModoIndumentaria,
            producto.ToleranciaPeso);

        return await AgregarProductoFIFOAsync(relacionados, cantidadDeseada, toleranciaGeneral, producto.Articulo, mostrarMensaje: true, listaPrecioId: listaId);
    }
    /// <summary>
    /// Runs the add inside the selector's held cart session. A null product returns 0 without
    /// touching the cart.
    /// </summary>
    private async Task<decimal> AgregarProductoDesdeSelectorRapidoAsync(
        Producto producto,
        decimal cantidadDeseada,
        int? listaPrecioId = null)
    {
        var listaId = listaPrecioId ?? ListaPrecioSeleccionadaId;
        if (listaId <= 0) listaId = 1;

        var sw = Stopwatch.StartNew();

        try
        {
            if (producto is null)
            {
                return 0m;
            }

            return await AgregarConSesionDelSelectorAsync(() =>
                    ProcesarProductoSeleccionadoAsync(producto, cantidadDeseada, listaId))
                ;
        }
        finally
        {
            sw.Stop();
        }
    }
    /// <summary>
    /// Reports whether every unlinked relative of the product shares its exact talle and color.
    /// </summary>
    private async Task<bool> EsProductoUnicaVarianteAsync(Producto producto)
    {
        if (producto == null) return false;

        // Products with a parent link return false here. The caller confirms them through the
        // parent check instead.
        if (VariantModeHelper.HasParentLink(producto))
        {
            // Con enlace explícito lo confirma el llamador
            // vía SonVariantesDelMismoPadreUnicoAsync.
            return false;
        }

        // Sin enlace: buscar relacionados.
        var art = producto.Articulo;
        var marca = producto.Marca ?? string.Empty;
        var cod = producto.CodigoBarra ?? string.Empty;

        // Relatives are read including out-of-stock rows, so stock does not change the answer.
        var relacionados = await CloudOfflineFastReadHelper.ExecuteReadAsync(
            _dbHelper,
            (db, ct) => db.GetVariantesAsync(
                articulo: art,
                marca: marca,
                codigoBarra: cod,
                soloConStock: false,
                ignorarFiltroCodigo: true,
                cancellationToken: ct),
            "Ventas.EsProductoUnicaVariante.Relacionados",
            timeoutMs: 2500);

        // todos deben compartir talle/color exacto
        var talleReferencia = (producto.Talle ?? string.Empty).Trim();
        var colorReferencia = (producto.Color ?? string.Empty).Trim();

        foreach (var r in relacionados)
        {
            // The product itself is skipped, so with no other relatives the loop ends and the
            // result is true.
            if (r.Id == producto.Id) continue;
            var talle = (r.Talle ?? string.Empty).Trim();
            var color = (r.Color ?? string.Empty).Trim();

            // Talle and color are compared trimmed and case-insensitively. For example, " M " and
            // "m" count as equal.
            if (!talle.Equals(talleReferencia, StringComparison.OrdinalIgnoreCase) ||
                !color.Equals(colorReferencia, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Decides whether the scanned code belongs to the variant rather than to its parent. It
    /// applies only when the first product has a parent link.
    /// </summary>
    private async Task<bool> EsCodigoPropioDeVarianteAsync(IList<Producto> productos, string codigoEscaneado)
    {
        if (productos.Count == 0 || !VariantModeHelper.HasParentLink(productos[0]))
        {
            return false;
        }

        // The null-forgiving Value relies on HasParentLink having been checked just above.
        var padreId = productos[0].PadreID!.Value;
        var codigoPadre = await CloudOfflineFastReadHelper.ExecuteReadAsync(
            _dbHelper,
            (db, ct) => db.ExecuteScalarAsync<string?>(
                "SELECT CodigoBarra FROM Productos WHERE Id = @Id",
                new { Id = padreId },
                ct,
                nameof(EsCodigoPropioDeVarianteAsync)),
            "Ventas.ProcessScanCode.CodigoPadre",
            timeoutMs: 2500);

        // The same candidates and normalization as the lookup are used, so matching here agrees
        // with how the products were found. Blank stored codes never match.
        IReadOnlyList<string> candidatos = BarcodeLookupHelper.GenerarCandidatos(codigoEscaneado);
        var normalizado = BarcodeLookupHelper.Normalizar(codigoEscaneado);
        return VarianteFamiliaHelper.EsCodigoPropioDeVariante(
            productos.ToList(),
            codigoPadre,
            guardado => !string.IsNullOrWhiteSpace(guardado)
                && BarcodeLookupHelper.CoincideConCandidatos(guardado, candidatos, normalizado));
    }

    /// <summary>
    /// Detecta que un conjunto de variantes pertenece al mismo padre único,
    /// sin depender de Talle/Color. Los ítems sin enlace de padre no cuentan para
    /// decidir por sí solos: así evitamos agregar directo productos no relacionados
    /// que no viven bajo la misma familia padre.
    /// </summary>
    private async Task<bool> SonVariantesDelMismoPadreUnicoAsync(IList<Producto> productos)
    {
        // A null list is treated as empty. Only rows with a parent link are kept.
        var hijos = (productos ?? Array.Empty<Producto>())
            .Where(p => p != null && VariantModeHelper.HasParentLink(p))
            .ToList();
        if (hijos.Count == 0)
        {
            return false;
        }

        // Every linked row must point to the same parent, otherwise the selector is shown.
        var padreIds = hijos.Select(p => p.PadreID!.Value).Distinct().ToList();
        if (padreIds.Count != 1)
        {
            return false;
        }

        var padreId = padreIds[0];
        // Siblings are read by the first child's article, brand and category, ignoring stock so
        // that out-of-stock siblings still count.
        var hermanos = await CloudOfflineFastReadHelper.ExecuteReadAsync(
            _dbHelper,
            (db, ct) => db.GetVariantesAsync(
                articulo: hijos[0].Articulo,
                marca: hijos[0].Marca,
                categoria: hijos[0].Categoria,
                soloConStock: false,
                ignorarFiltroCodigo: false,
                cancellationToken: ct),
            "Ventas.VariantesPadreUnico.Hermanas",
            timeoutMs: 2500);

        // Rows under other parents or with no parent are dropped before VariantModeHelper decides
        // whether the family has one variant.
        var ligados = hermanos
            .Where(p => p != null && p.PadreID.HasValue && p.PadreID.Value == padreId)
            .ToList();
        if (ligados.Count == 0)
        {
            return false;
        }

        return VariantModeHelper.EsFamiliaDeVarianteUnica(ligados);
    }

    private void AbrirAgregarProducto_CanExecute(object sender, CanExecuteRoutedEventArgs e)
    {
        // Disabled while a multiple entry is busy or while the cart cannot be changed.
        e.CanExecute = !IsIngresoMultipleBusy && PuedeMutarCarrito;
    }

    private async Task AbrirAgregarProducto_ExecutedAsync(object sender, ExecutedRoutedEventArgs e)
    {
        await AbrirAgregarProductoInternalAsync(autoReadScale: false);
    }
    private async Task AbrirAgregarProductoBalanza_ExecutedAsync(object sender, ExecutedRoutedEventArgs e)
    {
        // Without a configured scale, the add with auto-read is refused with a message.
        if (!Settings.Default.ScaleEnabled)
        {
            Msg("La balanza no está configurada.", "Balanza", MessageBoxImage.Information);
            return;
        }

        await AbrirAgregarProductoInternalAsync(autoReadScale: true);
    }

    public void CancelPendingIngresoMultipleOpen(string? reason = null)
    {
        // Exchange takes the source and leaves null in one step. Concurrent callers therefore
        // cancel it at most once, and later calls return early.
        var cts = Interlocked.Exchange(ref _abrirIngresoMultipleCts, null);
        if (cts is null)
        {
            return;
        }

        // Logging and Cancel happen only if the source was not already cancelled. The reason
        // defaults to "UI" when blank.
        if (!cts.IsCancellationRequested)
        {
            AppLog.Info(
                "Ventas",
                "IngresoMultipleCancelado",
                "Se cancela la apertura pendiente de ingreso multiple.",
                "CANCELADO",
                extra: new Dictionary<string, string>
                {
                    ["Motivo"] = string.IsNullOrWhiteSpace(reason) ? "UI" : reason!
                });
            cts.Cancel();
        }
    }

    private void OnAnyButtonClickWhilePreparingIngresoMultiple(object sender, RoutedEventArgs e)
    {
        // Acts only while a multiple-entry open is pending and the click came from an element in
        // the visual tree.
        if (!HasPendingIngresoMultipleOpen || e.OriginalSource is not DependencyObject dep)
        {
            return;
        }

        var clicked = VisualTreeHelpers.FindAncestor<ButtonBase>(dep);
        // Clicks on the multiple-entry button itself are ignored so it cannot cancel its own open.
        // Any other button cancels it, giving its Name as the reason.
        if (clicked is null || ReferenceEquals(clicked, btnIngresoMultiple))
        {
            return;
        }

        CancelPendingIngresoMultipleOpen($"button:{clicked.Name}");
    }
}
