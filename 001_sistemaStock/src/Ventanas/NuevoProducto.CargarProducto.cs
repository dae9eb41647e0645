/*
 * Loads one product row by ProductoId into the editing form and checks whether a typed barcode is
 * already used by another product. CargarProductoAsync writes the row into text boxes, tax
 * selectors, cost and sale price boxes, variant attribute names and the image. It also copies
 * loaded values into fields such as the original barcode, quantity, persisted prices and original
 * image, which other parts of the class compare against. Autocomplete suggestions stay blocked for
 * the whole load, and the popups are closed in the finally block. Each stage is timed and logged.
 */
using sistemaStock.Models;
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Helpers;
using System.Threading.Tasks;

namespace sistemaStock.Ventanas
{
    public partial class NuevoProducto : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Returns at once when ProductoId is null. Any exception inside the try is reported
        /// through Msg, and only when _cargarErrorMostrado is still false.
        /// </summary>
        private async Task CargarProductoAsync()
        {
            if (ProductoId == null)
                return;

            // The text writes below would otherwise count as typing; the finally block always
            // clears this flag again, even after an early return.
            _bloquearSugerencias = true;
            var swTotal = System.Diagnostics.Stopwatch.StartNew();
            long lastMs = 0;
            // Logs the time since the previous mark and since the start; marks at 40 ms and 65 ms
            // log delta=25 and total=65.
            void MarcarPerfEdit(string etapa) { var ms=swTotal.ElapsedMilliseconds; AppLog.Info("Stock", "EditarProductoPerf", $"{etapa} | delta={ms-lastMs} ms | total={ms} ms", "TRACE", duracionMs: ms); lastMs=ms; }
            try
            {
                // The CASTs fix the numeric types that the query returns for Cantidad, StockMinimo
                // and ToleranciaPeso before they are mapped onto Producto.
                var productos = await _dbHelper.QueryAsync<Producto>(
                    @"SELECT Id, Articulo, Marca, CodigoBarra, Categoria, Dato, UnidadMedida, Talle, Color, VarianteAtributo1Nombre, VarianteAtributo2Nombre, ImagenPath, ImagenUrl, ImagenKey,
                                           CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad, CAST(StockMinimo AS REAL) AS StockMinimo, AlicuotaIva, IvaGestionPorcentaje,
                                           Precio, PrecioUnitario, PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5,
                                           ProveedorPredeterminadoID, PadreID, VentaPorPeso,
                                           CAST(ToleranciaPeso AS DECIMAL(18,3)) AS ToleranciaPeso
                                   FROM Productos WHERE Id = @Id", new { Id = ProductoId.Value });
                MarcarPerfEdit("Producto base consultado");
                var productoCargado = productos.FirstOrDefault();
                // A PadreID of 0 or null both become null, so only a positive id counts as a
                // parent link.
                _padreIdActual = productoCargado?.PadreID > 0 ? productoCargado?.PadreID : null;

                if (productoCargado == null)
                {
                    Msg("Producto no encontrado para editar.");
                    return;
                }

                // Cargar campos base (UI y binding)
                SetTextoSilencioso(txtArticulo, productoCargado.Articulo);
                SetTextoSilencioso(txtMarca, productoCargado.Marca ?? "");
                txtCodigoBarra.Text = productoCargado.CodigoBarra ?? "";
                // The barcode is kept trimmed, or null when blank, as the value the product had
                // when it was loaded.
                _codigoBarraOriginalCargado = string.IsNullOrWhiteSpace(productoCargado.CodigoBarra)
                    ? null
                    : productoCargado.CodigoBarra.Trim();
                SetTextoSilencioso(txtCategoria, productoCargado.Categoria ?? "");
                txtDato.Text = productoCargado.Dato ?? "";
                cmbUnidadMedida.Text = productoCargado.UnidadMedida ?? "";
                VentaPorPeso = productoCargado.VentaPorPeso;
                if (chkVentaPorPeso is not null)
                    chkVentaPorPeso.IsChecked = VentaPorPeso;

                ToleranciaPeso = productoCargado.ToleranciaPeso;

                // FormatCantidad takes VentaPorPeso, so VentaPorPeso has to be assigned above
                // before the quantity and minimum stock are formatted.
                txtCantidad.Text = FormatCantidad(productoCargado.Cantidad, VentaPorPeso);
                _cantidadCargada = productoCargado.Cantidad;
                // The loaded quantity is kept both as a number and as the exact text shown, so
                // later code can tell whether the user changed it.
                _cantidadTextoCargada = txtCantidad.Text;
                txtStockMinimo.Text = productoCargado.StockMinimo.HasValue
                    ? FormatCantidad(productoCargado.StockMinimo.Value, VentaPorPeso)
                    : string.Empty;
                EstablecerAlicuotaSeleccionada(productoCargado.AlicuotaIva);
                if (BusinessRegion.IsUruguay)
                    SeleccionarIvaGestionUy(productoCargado.IvaGestionPorcentaje);

                txtPrecio.Text = FormatMoneda(productoCargado.Precio);
                // The lot cost and unit cost as stored in the database are kept apart from the
                // text boxes, which the user can edit.
                _precioLotePersistido = productoCargado.Precio;
                txtPrecioUnitario.Text = FormatMoneda(productoCargado.PrecioUnitario);
                _puCostoPersistido = productoCargado.PrecioUnitario;
                txtPrecioVenta.Text = FormatMoneda(productoCargado.PrecioVenta);
                txtPrecioVenta2.Text = FormatMoneda(productoCargado.PrecioVenta2);
                txtPrecioVenta3.Text = FormatMoneda(productoCargado.PrecioVenta3);
                txtPrecioVenta4.Text = FormatMoneda(productoCargado.PrecioVenta4);
                txtPrecioVenta5.Text = FormatMoneda(productoCargado.PrecioVenta5);

                // Guardar precios originales
                _precioVenta2 = productoCargado.PrecioVenta2;
                _precioVenta3 = productoCargado.PrecioVenta3;
                _precioVenta4 = productoCargado.PrecioVenta4;
                _precioVenta5 = productoCargado.PrecioVenta5;

                // Vigilar cambios en las listas y seleccionar la que coincida
                IniciarSeguimientoListasEdicion(productoCargado);
                // The price-list selection is worked out first from the loaded prices and then
                // again from the texts just written.
                ActualizarSeleccionDesdePrecios(productoCargado);
                ActualizarSeleccionDesdeTextos();

                ProveedorSeleccionadoId = productoCargado.ProveedorPredeterminadoID;

                VarianteAtributo1Nombre = productoCargado.VarianteAtributo1Nombre;
                VarianteAtributo2Nombre = productoCargado.VarianteAtributo2Nombre;
                // Only in generic-variant mode, for a child that has no attribute names of its
                // own, are the parent's names fetched. PreferNonEmpty keeps the child's value when
                // it is not blank.
                if (EsModoVariantesGenericas && productoCargado.PadreID.HasValue && productoCargado.PadreID.Value > 0 &&
                    string.IsNullOrWhiteSpace(VarianteAtributo1Nombre) && string.IsNullOrWhiteSpace(VarianteAtributo2Nombre))
                {
                    var padre = (await _dbHelper.QueryAsync<Producto>(
                        @"SELECT VarianteAtributo1Nombre, VarianteAtributo2Nombre
                                                       FROM Productos
                                                       WHERE Id = @Id
                                                       LIMIT 1", new { Id = productoCargado.PadreID.Value })).FirstOrDefault();
                    MarcarPerfEdit("Atributos heredados consultados");
                    if (padre != null)
                    {
                        VarianteAtributo1Nombre = PreferNonEmpty(VarianteAtributo1Nombre, padre.VarianteAtributo1Nombre);
                        VarianteAtributo2Nombre = PreferNonEmpty(VarianteAtributo2Nombre, padre.VarianteAtributo2Nombre);
                    }
                }

                txtTalleEdit.Text = productoCargado.Talle ?? string.Empty;
                txtColorEdit.Text = productoCargado.Color ?? string.Empty;

                // Determinar el estado de la familia de variantes una sola vez.
                var estadoFamilia = await ObtenerEstadoFamiliaVariantesAsync(productoCargado);
                // && short-circuits, so EsUnicaVarianteAsync is queried only when the product is
                // not a parent.
                var esUnicaVariante = estadoFamilia != ProductoVariantFamilyState.Parent && await EsUnicaVarianteAsync(productoCargado);

                _esUnicaVarianteEdicion = esUnicaVariante;
                MarcarPerfEdit("Estado de variantes resuelto");
                UnicaVariante = _esUnicaVarianteEdicion;

                EsProductoPadre = estadoFamilia == ProductoVariantFamilyState.Parent;

                // Actualizar atributos si es un producto padre
                if (EsProductoPadre)
                {
                    ActualizarNombresAtributosVariantes();
                }
                else
                {
                    // Non-parent products drop any variant rows left in the collection from
                    // earlier use.
                    Variantes.Clear();
                }

                // Cargar imagen.
                _imagenPath = productoCargado.ImagenPath;
                _imagenUrl = productoCargado.ImagenUrl;
                _imagenKey = productoCargado.ImagenKey;
                // A shared image is looked up by barcode, talle, color and id only when the
                // product has neither a path nor a URL of its own and has a barcode. Lookup
                // failures are swallowed, so the form still loads without an image.
                if (string.IsNullOrWhiteSpace(_imagenPath) &&
                    string.IsNullOrWhiteSpace(_imagenUrl) &&
                    !string.IsNullOrWhiteSpace(productoCargado.CodigoBarra))
                {
                    try
                    {
                        bool tieneVariante = VariantModeHelper.HasVariantIdentity(productoCargado);
                        if (IsCloudMode)
                        {
                            var sharedUrl = await _dbHelper.GetSharedImageUrlAsync(productoCargado.CodigoBarra, productoCargado.Talle, productoCargado.Color, productoCargado.Id, tieneVariante);
                            if (!string.IsNullOrWhiteSpace(sharedUrl)) _imagenUrl = sharedUrl;
                        }
                        else
                        {
                            var sharedPath = await _dbHelper.GetSharedImagePathAsync(productoCargado.CodigoBarra, productoCargado.Talle, productoCargado.Color, productoCargado.Id, tieneVariante);
                            if (!string.IsNullOrWhiteSpace(sharedPath))
                            {
                                var rel = sharedPath!;
                                // When the shared path is not absolute or no file exists there, it
                                // is passed through a Producto's ImagenPath property. Whatever
                                // that property returns is used, and the raw value is kept if it
                                // returns null.
                                if (!Path.IsPathRooted(rel) || !File.Exists(rel))
                                {
                                    var tmp = new Producto { ImagenPath = sharedPath };
                                    rel = tmp.ImagenPath ?? rel;
                                }
                                _imagenPath = rel;
                            }
                        }
                        MarcarPerfEdit("Imagen compartida resuelta");
                    }
                    catch { }
                }
                // The originals are captured after the shared-image fallback, so an inherited
                // image counts as unchanged.
                _imagenOriginal = _imagenPath;
                _imagenUrlOriginal = _imagenUrl;
                _imagenKeyOriginal = _imagenKey;
                MostrarImagenSeleccionada();
                MarcarPerfEdit("Imagen aplicada");

                // Bloquear PU
                _lockPU = true;
                // Cleared only after a successful load, so one failed load shows its error once
                // and later failures stay silent until a load succeeds.
                _cargarErrorMostrado = false;

                // Aplicar el modo inicial de ingreso de costo
                ActualizarModoIngresoCosto();
                MarcarPerfEdit("UI de edición preparada");
            }
            catch (Exception ex)
            {
                if (!_cargarErrorMostrado)
                {
                    Msg("Error al cargar el producto: " + ex.Message);
                    _cargarErrorMostrado = true;
                }
            }
            finally
            {
                // Desbloquear sugerencias al terminar de cargar
                _bloquearSugerencias = false;
                // Cerrar cualquier popup que se haya abierto durante la carga
                popupArticulos.IsOpen = false;
                popupMarcas.IsOpen = false;
                popupCategorias.IsOpen = false;
            }
        }

        private async Task CheckCodigoBarraDuplicadoAsync()
        {
            var cod = txtCodigoBarra.Text.Trim();
            // Solo evitamos recheck si el código no cambió desde el último check.
            if (string.IsNullOrWhiteSpace(cod) || cod == _lastCheckedBarcode)
            {
                // A blank code, or one equal to the last one checked, skips the query.
                _lastCheckedBarcode = cod;
                return;
            }

            // The code is recorded before the query runs, so after a failure the same code is not
            // checked again until it changes.
            _lastCheckedBarcode = cod;

            try
            {
                // The branch clause is added to the SQL, and its Sid parameter is supplied
                // alongside the barcode.
                var sql = "SELECT Id, Articulo FROM Productos WHERE CodigoBarra = @CodigoBarra" + BuildProductoAutocompleteSucursalClause() + " LIMIT 1";
                var duplicado = (await _dbHelper.QueryAsync<(int Id, string Articulo)>(sql, new { CodigoBarra = cod, Sid = GetAutocompleteSucursalId() })).FirstOrDefault();

                // A default tuple means no row matched. A match with the product's own id is not a
                // duplicate while editing.
                if (duplicado != default && (!ProductoId.HasValue || duplicado.Id != ProductoId.Value))
                {
                    // The warning goes into the message queue and does not block the user.
                    _messageQueue.Enqueue($"Ya existe «{duplicado.Articulo}» (ID {duplicado.Id}) con este código. Al guardar podés sumarle el stock a ese producto o crear otro lote.");
                }
            }
            catch (Exception)
            {
                // A failed query shows a warning box, and the duplicate check is simply skipped.
                CustomMessageBox.Show("No se pudo verificar el código de barras. Intente nuevamente.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
