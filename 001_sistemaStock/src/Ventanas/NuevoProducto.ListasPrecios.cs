/*
 * Provides the product form's branch-aware autocomplete queries, its five price lists,
 * barcode-scanner capture and the loading and barcode validation of variants. Price list 1 is
 * typed by the user, and lists 2–5 are derived from a base list plus a percentage unless they are
 * flagged in _listaPrecioManual. New products recalculate the lists directly in
 * RecalcularListasPrecios. In edit mode the work goes through ListaPrecioSeguimiento, using
 * originals that IniciarSeguimientoListasEdicion must snapshot first, plus _listasRecalculoPedido,
 * which the lazily created "Recalcular" buttons fill. Programmatic writes to the price boxes set
 * _suppressListaPrecioAutoCalc so the shared TextChanged handler does not run again.
 */
using System.Linq;

namespace sistemaStock.Ventanas
{
    public partial class NuevoProducto : System.Windows.Controls.UserControl, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Loads the distinct Articulo values for autocomplete and drops whitespace-only entries.
        /// _articulosBase is assigned only after the query succeeds, so an exception leaves the
        /// previous list in place.
        /// </summary>
        private async System.Threading.Tasks.Task CargarArticulosAsync()
        {
            try
            {
                var items = await _dbHelper.QueryAsync<string>(BuildDistinctAutocompleteSql("Articulo"), GetDistinctAutocompleteParameters());
                _articulosBase = items.Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
            }
            catch (System.Exception)
            {
               
            }
        }
        /// <summary>
        /// Same flow as CargarArticulosAsync but for Marca, sharing the SQL builder and the
        /// parameter object.
        /// </summary>
        private async System.Threading.Tasks.Task CargarMarcasAsync()
        {
            try
            {
                var items = await _dbHelper.QueryAsync<string>(BuildDistinctAutocompleteSql("Marca"), GetDistinctAutocompleteParameters());
                _marcasBase = items.Where(m => !string.IsNullOrWhiteSpace(m)).ToList();
            }
            catch (System.Exception)
            {

            }
        }
        /// <summary>
        /// Autocomplete is limited to one branch only in cloud mode with the catalog mode
        /// "separate" (compared case-insensitively). Otherwise every branch's products are
        /// included.
        /// </summary>
        private static bool ShouldScopeAutocompleteBySucursal()
        {
            return sistemaStock.Helpers.SucursalContextHelper.IsCloudMode
                   && string.Equals(
                       sistemaStock.Helpers.SucursalContextHelper.GetCurrentCatalogMode(),
                       "separate",
                       System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A non-positive current branch id becomes 1, for example 0 → 1, matching the COALESCE
        /// default used in the SQL clauses.
        /// </summary>
        private static int GetAutocompleteSucursalId()
        {
            int sucursalId = sistemaStock.Helpers.SucursalContextHelper.GetCurrentSucursalId();
            return sucursalId > 0 ? sucursalId : 1;
        }

        private static object GetDistinctAutocompleteParameters()
        {
            if (!ShouldScopeAutocompleteBySucursal())
            {
                return null;
            }

            return new { SucursalId = GetAutocompleteSucursalId() };
        }

        /// <summary>
        /// fieldName is inserted as-is into the SQL text, so callers pass a column name such as
        /// Articulo or Marca. Unscoped, "Marca" gives SELECT DISTINCT Marca FROM Productos WHERE
        /// Marca IS NOT NULL AND Marca &lt;&gt; '' ORDER BY Marca.
        /// </summary>
        private static string BuildDistinctAutocompleteSql(string fieldName)
        {
            string condicion = fieldName + " IS NOT NULL AND " + fieldName + " <> ''";
            if (ShouldScopeAutocompleteBySucursal())
            {
                // The interpolated {1} becomes the literal 1, so rows with a null SucursalId are
                // counted as branch 1.
                condicion += $" AND COALESCE(SucursalId, {1}) = @SucursalId";
            }

            return $"SELECT DISTINCT {fieldName} FROM Productos WHERE {condicion} ORDER BY {fieldName}";
        }

        private static string BuildProductoAutocompleteSucursalClause(string alias = "")
        {
            if (!ShouldScopeAutocompleteBySucursal())
            {
                return string.Empty;
            }

            var prefix = string.IsNullOrWhiteSpace(alias) ? string.Empty : alias.Trim() + ".";
            return $" AND COALESCE({prefix}SucursalId, {1}) = @SucursalId";
        }

        /// <summary>
        /// One handler serves all five price boxes; the sender is mapped back to its list id.
        /// </summary>
        private void TxtPrecioVentaLista_TextChanged(System.Object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            // SetPrecioLista raises this flag while it writes a box, so computed values do not
            // count as user edits and do not start another recalculation.
            if (_suppressListaPrecioAutoCalc)
            {
                return;
            }

            int? listaId = (sender as System.Windows.Controls.TextBox) switch
            {
                var t when t == txtPrecioVenta => 1,
                var t when t == txtPrecioVenta2 => 2,
                var t when t == txtPrecioVenta3 => 3,
                var t when t == txtPrecioVenta4 => 4,
                var t when t == txtPrecioVenta5 => 5,
                _ => null
            };

            if (listaId is null)
            {
                return;
            }

            // Only lists 2–5 can be flagged manual. Typing in list 1 changes the base of the
            // derived lists rather than freezing it.
            if (listaId.Value > 1)
            {
                _listaPrecioManual[listaId.Value] = true;
            }

            // The cache is updated only when the box holds a valid non-negative price; blank or
            // invalid text leaves the cached value alone. SetPrecioListaCache ignores list 1.
            if (TryLeerPrecioLista(GetPrecioTextBox(listaId.Value), GetCostoUnitarioActual(), out var precio, out var tieneValor) && tieneValor)
            {
                SetPrecioListaCache(listaId.Value, precio);
            }

            // Edit mode compares against the loaded originals; a new product derives the lists
            // directly from list 1.
            if (EsEdicion)
            {
                AplicarSeguimientoListasEdicion();
            }
            else
            {
                RecalcularListasPrecios();
            }

            // Runs after every change, including edits to list 1 alone, so variants track the
            // parent's current prices.
            SincronizarVariantesConPreciosPadreActuales();
        }

        /// <summary>
        /// Snapshots the stored prices as the originals for edit tracking. It clears pending
        /// recalculations and manual flags, and passes an empty set to hide every recalculate
        /// button. Until it runs, AplicarSeguimientoListasEdicion does nothing.
        /// </summary>
        private void IniciarSeguimientoListasEdicion(sistemaStock.Models.Producto p)
        {
            _preciosListaOriginales = new System.Collections.Generic.Dictionary<int, decimal>
            {
                [1] = p.PrecioVenta,
                [2] = p.PrecioVenta2,
                [3] = p.PrecioVenta3,
                [4] = p.PrecioVenta4,
                [5] = p.PrecioVenta5
            };
            _listasRecalculoPedido.Clear();
            // Iterates a copy of the keys so the dictionary can be written inside the loop.
            foreach (var listaId in _listaPrecioManual.Keys.ToList())
            {
                _listaPrecioManual[listaId] = false;
            }

            ActualizarBotonesRecalcularLista(new System.Collections.Generic.HashSet<int>());
        }

        private void AplicarSeguimientoListasEdicion()
        {
            // Nothing to track before the originals exist or when no list definitions are loaded.
            if (_preciosListaOriginales == null || _listasPrecios.Count == 0)
            {
                return;
            }

            var costo = GetCostoUnitarioActual();
            // Inactive or unselected lists are left out of both the comparison and the rewrite.
            var listasActivas = _listasPrecios
                .Where(l => l.Activa && IsListaSeleccionada(l.Id))
                .ToList();

            var actuales = new System.Collections.Generic.Dictionary<int, decimal>();
            foreach (var lista in listasActivas)
            {
                // Blank or unparsable boxes are left out of actuales, so the helper treats them as
                // missing rather than as zero.
                if (TryLeerPrecioLista(GetPrecioTextBox(lista.Id), costo, out var precio, out var tieneValor) && tieneValor)
                {
                    actuales[lista.Id] = precio;
                }
            }

            var editadasManualmente = _listaPrecioManual
                .Where(kvp => kvp.Value)
                .Select(kvp => kvp.Key)
                .ToHashSet();

            // The helper receives the originals, the current values, the manually edited ids and
            // the queued recalculation requests. It returns target prices plus the set of lists
            // that should offer a recalculate button.
            var resultado = sistemaStock.Helpers.ListaPrecioSeguimiento.Aplicar(
                listasActivas, _preciosListaOriginales, actuales, editadasManualmente, _listasRecalculoPedido);

            // List 1 is never rewritten here. Boxes that already show the computed value are left
            // untouched.
            foreach (var lista in listasActivas.Where(l => l.Id > 1))
            {
                if (!resultado.Precios.TryGetValue(lista.Id, out var calculado))
                {
                    continue;
                }

                if (!actuales.TryGetValue(lista.Id, out var actual) || actual != calculado)
                {
                    SetPrecioLista(lista.Id, calculado);
                }
            }

            ActualizarBotonesRecalcularLista(resultado.OfrecenRecalcular);
        }

        /// <summary>
        /// Buttons exist only for lists 2–5 and are created the first time a list is offered. After
        /// that they are only shown or collapsed, never removed.
        /// </summary>
        private void ActualizarBotonesRecalcularLista(System.Collections.Generic.IReadOnlySet<int> ofrecen)
        {
            for (int listaId = 2; listaId <= 5; listaId++)
            {
                bool ofrece = ofrecen.Contains(listaId);
                if (!_botonesRecalcularLista.TryGetValue(listaId, out var boton))
                {
                    if (!ofrece)
                    {
                        continue;
                    }

                    // If the box has no vertical StackPanel ancestor, no button is made; the list
                    // is tried again on the next call.
                    var columna = ColumnaDelPrecio(GetPrecioTextBox(listaId));
                    if (columna == null)
                    {
                        continue;
                    }

                    boton = CrearBotonRecalcularLista(listaId);
                    columna.Children.Add(boton);
                    _botonesRecalcularLista[listaId] = boton;
                }

                boton.Visibility = ofrece ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                if (ofrece)
                {
                    boton.ToolTip = TextoAyudaRecalcularLista(listaId);
                }
            }
        }

        /// <summary>
        /// Walks up the logical tree starting at the box itself and returns the first vertical
        /// StackPanel. It returns null if there is none or if cuadro is null, because the loop body
        /// never runs.
        /// </summary>
        private static System.Windows.Controls.StackPanel ColumnaDelPrecio(System.Windows.Controls.TextBox cuadro)
        {
            for (System.Windows.DependencyObject nodo = cuadro; nodo != null; nodo = System.Windows.LogicalTreeHelper.GetParent(nodo))
            {
                if (nodo is System.Windows.Controls.StackPanel pila
                    && pila.Orientation == System.Windows.Controls.Orientation.Vertical)
                {
                    return pila;
                }
            }

            return null;
        }

        /// <summary>
        /// The template holds only a ContentPresenter, so the button draws as underlined text
        /// without button chrome. Tag carries the list id that BtnRecalcularLista_Click reads, and
        /// the button starts collapsed.
        /// </summary>
        private System.Windows.Controls.Button CrearBotonRecalcularLista(int listaId)
        {
            var contenido = new System.Windows.Controls.TextBlock
            {
                Text = "Recalcular",
                FontSize = 12.5,
                TextDecorations = System.Windows.TextDecorations.Underline
            };
            // Resource references, unlike fixed values, follow later changes to these resources.
            contenido.SetResourceReference(System.Windows.Controls.TextBlock.FontFamilyProperty, "PriratoBodyFontFamily");
            contenido.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "AppMutedTextBrush");

            var plantilla = new System.Windows.Controls.ControlTemplate(typeof(System.Windows.Controls.Button))
            {
                VisualTree = new System.Windows.FrameworkElementFactory(typeof(System.Windows.Controls.ContentPresenter))
            };

            var boton = new System.Windows.Controls.Button
            {
                Name = $"btnRecalcularLista{listaId}",
                Content = contenido,
                Template = plantilla,
                Tag = listaId,
                Cursor = System.Windows.Input.Cursors.Hand,
                Margin = new System.Windows.Thickness(0, 4, 0, 0),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                Visibility = System.Windows.Visibility.Collapsed
            };
            System.Windows.Automation.AutomationProperties.SetName(boton, "Recalcular precio de la lista");
            boton.Click += BtnRecalcularLista_Click;
            return boton;
        }

        /// <summary>
        /// The base defaults to list 1 when BaseListId is null, and its name falls back to "Lista
        /// N" when blank. The es-AR format gives +10 for 10, -5,5 for -5.5 and 0 for zero.
        /// </summary>
        private string TextoAyudaRecalcularLista(int listaId)
        {
            var definicion = GetListaPrecio(listaId);
            if (definicion == null)
            {
                return "Vuelve a calcular este precio desde su lista base.";
            }

            var baseId = definicion.BaseListId ?? 1;
            var nombreBase = GetListaPrecio(baseId)?.Nombre?.Trim();
            var origen = string.IsNullOrWhiteSpace(nombreBase) ? $"Lista {baseId}" : nombreBase;
            var porcentaje = definicion.Porcentaje.ToString("+0.##;-0.##;0", System.Globalization.CultureInfo.GetCultureInfo("es-AR"));
            return $"Este precio se puso a mano. Tocá para volver a calcularlo desde «{origen}» ({porcentaje} %).";
        }

        /// <summary>
        /// Clears the manual flag and queues the list, then reruns edit tracking so the helper can
        /// recompute that list from its base. Focus then returns to the list's price box.
        /// </summary>
        private void BtnRecalcularLista_Click(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            if (!(sender is System.Windows.Controls.Button boton && boton.Tag is int listaId))
            {
                return;
            }

            _listaPrecioManual[listaId] = false;
            _listasRecalculoPedido.Add(listaId);
            AplicarSeguimientoListasEdicion();
            SincronizarVariantesConPreciosPadreActuales();
            GetPrecioTextBox(listaId)?.Focus();
        }

        /// <summary>
        /// Ids outside 1–5 yield null, and every caller checks for null.
        /// </summary>
        private System.Windows.Controls.TextBox GetPrecioTextBox(int listaId) => listaId switch
        {
            1 => txtPrecioVenta,
            2 => txtPrecioVenta2,
            3 => txtPrecioVenta3,
            4 => txtPrecioVenta4,
            5 => txtPrecioVenta5,
            _ => null
        };

        /// <summary>
        /// An unparsable or negative cost counts as 0 in every price calculation.
        /// </summary>
        private decimal GetCostoUnitarioActual()
        {
            if (sistemaStock.Helpers.GananciaPrecio.TryParseImporte(txtPrecioUnitario.Text, out var costo)
                && costo >= 0)
            {
                return costo;
            }

            return 0m;
        }

        /// <summary>
        /// New-product path: lists 2–5 are derived from list 1 through each list's base chain. Edit
        /// mode is excluded because AplicarSeguimientoListasEdicion handles it.
        /// </summary>
        private void RecalcularListasPrecios()
        {
            if (_listasPrecios.Count == 0 || EsEdicion)
            {
                return;
            }

            // Needs list 1 to be selected and to hold a valid, non-blank price; otherwise the
            // derived boxes keep their text.
            if (!IsListaSeleccionada(1))
            {
                return;
            }

            if (!TryLeerPrecioLista(txtPrecioVenta, GetCostoUnitarioActual(), out var precioLista1, out var tieneValorLista1) || !tieneValorLista1)
            {
                return;
            }

            var calculados = new System.Collections.Generic.Dictionary<int, decimal>
            {
                [1] = precioLista1
            };

            // Manual lists seed the results, so a list based on a manual one derives from the
            // typed value.
            foreach (var kvp in _listaPrecioManual)
            {
                if (kvp.Value && TryLeerPrecioLista(GetPrecioTextBox(kvp.Key), GetCostoUnitarioActual(), out var precioManual, out var tieneManual) && tieneManual)
                {
                    calculados[kvp.Key] = precioManual;
                }
            }

            var listasAuto = _listasPrecios
                .Where(l => l.Id > 1 && l.Activa && IsListaSeleccionada(l.Id))
                .ToList();

            // Repeats up to 10 passes until nothing changes, so chains resolve whatever the list
            // order. If list 3 is based on 2, which is based on 1, and 3 is visited first, its
            // base falls back to list 1 in pass one and is corrected in pass two.
            for (int i = 0; i < 10; i++)
            {
                var huboCambios = false;
                foreach (var lista in listasAuto)
                {
                    if (_listaPrecioManual.TryGetValue(lista.Id, out var esManual) && esManual)
                    {
                        continue;
                    }

                    var baseId = lista.BaseListId ?? 1;
                    // A base that is missing from the results (inactive, unselected or blank)
                    // falls back to list 1's price.
                    var baseCalculada = calculados.TryGetValue(baseId, out var baseValor) ? baseValor : precioLista1;
                    var calculado = sistemaStock.Helpers.PrecioListaHelper.CalcularPrecio(baseCalculada, lista.Porcentaje);
                    if (!calculados.TryGetValue(lista.Id, out var actual) || actual != calculado)
                    {
                        calculados[lista.Id] = calculado;
                        huboCambios = true;
                    }
                }

                if (!huboCambios)
                {
                    break;
                }
            }

            // Only automatic lists are written; manual boxes keep exactly what the user typed.
            foreach (var lista in listasAuto)
            {
                if (_listaPrecioManual.TryGetValue(lista.Id, out var esManual) && esManual)
                {
                    continue;
                }

                if (!calculados.TryGetValue(lista.Id, out var precio))
                {
                    continue;
                }

                SetPrecioLista(lista.Id, precio);
            }
        }

        /// <summary>
        /// Writes the cache and then the formatted box text under the suppression flag, so the
        /// TextChanged handler returns at once.
        /// </summary>
        private void SetPrecioLista(int listaId, decimal valor)
        {
            SetPrecioListaCache(listaId, valor);

            var tb = GetPrecioTextBox(listaId);
            if (tb == null)
            {
                return;
            }

            _suppressListaPrecioAutoCalc = true;
            tb.Text = FormatMoneda(valor);
            _suppressListaPrecioAutoCalc = false;
        }

        /// <summary>
        /// Only lists 2–5 have cached fields; any other id is ignored.
        /// </summary>
        private void SetPrecioListaCache(int listaId, decimal valor)
        {
            switch (listaId)
            {
                case 2: _precioVenta2 = valor; break;
                case 3: _precioVenta3 = valor; break;
                case 4: _precioVenta4 = valor; break;
                case 5: _precioVenta5 = valor; break;
            }
        }

        /// <summary>
        /// Outcomes: a null box returns false with tieneValor false, and blank text returns true
        /// with tieneValor false. A valid non-negative price returns true with the price;
        /// unparsable or negative input returns false with tieneValor true.
        /// </summary>
        private bool TryLeerPrecioLista(
            System.Windows.Controls.TextBox tb,
            decimal costoUnitario,
            out decimal precio,
            out bool tieneValor)
        {
            precio = 0m;
            tieneValor = false;

            if (tb == null)
            {
                return false;
            }

            var texto = tb.Text?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(texto))
            {
                return true;
            }

            tieneValor = true;
            if (!TryCalcularPrecioVenta(texto, costoUnitario, out precio) || precio < 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Keeps fallback for a missing box or blank text and fails only on invalid input.
        /// </summary>
        private bool TryObtenerPrecioListaFinal(int listaId, decimal costoUnitario, decimal fallback, out decimal valor)
        {
            valor = fallback;
            var tb = GetPrecioTextBox(listaId);
            if (tb == null)
            {
                return true;
            }

            if (!TryLeerPrecioLista(tb, costoUnitario, out var calculado, out var tieneValor))
            {
                return false;
            }

            if (tieneValor)
            {
                valor = calculado;
            }

            return true;
        }

        /// <summary>
        /// An active but unselected list is saved as 0, and so is an inactive list on a new
        /// product. An inactive list in edit mode still reads its box, or keeps fallback if the box
        /// is blank.
        /// </summary>
        private bool TryObtenerPrecioListaParaGuardar(int listaId, decimal costoUnitario, decimal fallback, out decimal valor)
        {
            valor = fallback;
            var activa = GetListaPrecio(listaId)?.Activa ?? false;
            var seleccionada = IsListaSeleccionada(listaId);

            if (activa && !seleccionada)
            {
                valor = 0m;
                return true;
            }

            if (!activa && !EsEdicion)
            {
                valor = 0m;
                return true;
            }

            return TryObtenerPrecioListaFinal(listaId, costoUnitario, fallback, out valor);
        }

        /// <summary>
        /// Stricter than TryObtenerPrecioListaFinal: blank, zero or negative prices fail. A missing
        /// box succeeds with 0.
        /// </summary>
        private bool TryLeerPrecioSeleccionado(int listaId, decimal costoUnitario, out decimal valor)
        {
            valor = 0m;
            var tb = GetPrecioTextBox(listaId);
            if (tb == null)
            {
                return true;
            }

            if (!TryLeerPrecioLista(tb, costoUnitario, out var calculado, out var tieneValor))
            {
                return false;
            }

            if (!tieneValor)
            {
                return false;
            }

            if (calculado <= 0)
            {
                return false;
            }

            valor = calculado;
            return true;
        }

        /// <summary>
        /// Detects scanner input: digits typed while no other text box has focus are buffered, and
        /// a following Enter with at least three buffered digits counts as a scan.
        /// </summary>
        private async void UserControl_PreviewKeyDown(System.Object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Typing into any other text box clears the buffer so ordinary input is never taken
            // for a scan.
            if (System.Windows.Input.Keyboard.FocusedElement is
                    System.Windows.Controls.Primitives.TextBoxBase focusedTb &&
                focusedTb != txtCodigoBarra)
            {
                _scanBuffer.Clear();
                return;
            }

            // Digits are not buffered while the barcode box has focus; only Enter goes on.
            if (txtCodigoBarra.IsKeyboardFocusWithin && e.Key != System.Windows.Input.Key.Enter)
            {
                _scanBuffer.Clear();
                return;
            }

            if (e.Key == System.Windows.Input.Key.Enter)
            {
                if (txtPrecioVenta.IsKeyboardFocusWithin)
                    return;

                var barcode = _scanBuffer.ToString();
                _scanBuffer.Clear();

                // A scan of 7791234567890 followed by Enter fills the barcode box, marks the key
                // handled and starts the background price comparison. Shorter buffers are
                // discarded silently.
                if (barcode.Length >= 3)
                {
                    txtCodigoBarra.Text = barcode;
                    e.Handled = true;
                    IniciarComparacionPreciosEnSegundoPlano(barcode);

                    // Skipped while an autocomplete is already running. Otherwise the duplicate
                    // check runs before the code lookup, and the idle timer is stopped after both.
                    if (!Autocompletando)
                    {
                        await RunAutocompleteAsync(async token =>
                        {
                            await CheckCodigoBarraDuplicadoAsync();
                            await AutocompletarPorCodigoAsync(token);
                            _barcodeIdleTimer.Stop();
                        });
                    }
                }
                return;
            }

            if (!txtCodigoBarra.IsKeyboardFocusWithin)
            {
                // Top-row and numpad digits map to '0'–'9'; any other key resets the buffer, so a
                // scan must be digits only.
                if (e.Key >= System.Windows.Input.Key.D0 && e.Key <= System.Windows.Input.Key.D9)
                {
                    _scanBuffer.Append((char)('0' + (e.Key - System.Windows.Input.Key.D0)));
                }
                else if (e.Key >= System.Windows.Input.Key.NumPad0 && e.Key <= System.Windows.Input.Key.NumPad9)
                {
                    _scanBuffer.Append((char)('0' + (e.Key - System.Windows.Input.Key.NumPad0)));
                }
                else
                {
                    _scanBuffer.Clear();
                }
            }
        }

        /// <summary>
        /// Loads the direct children of a saved parent product as editable variants and records
        /// which barcodes and images they were loaded with.
        /// </summary>
        private async System.Threading.Tasks.Task CargarVariantesAsync()
        {
            // Precargar las variantes solo si este producto es padre.
            if (!ProductoId.HasValue || !EsProductoPadre)
            {
                return;
            }

            try
            {
                const string sql = @"SELECT Id, Talle, Color, VarianteAtributo1Nombre, VarianteAtributo2Nombre, CAST(Cantidad AS DECIMAL(18,3)) AS Cantidad, CAST(StockMinimo AS REAL) AS StockMinimo, ImagenPath, ImagenUrl, ImagenKey, Articulo, Marca, CodigoBarra, Categoria,
                                            Precio, PrecioUnitario, PrecioVenta, PrecioVenta2, PrecioVenta3, PrecioVenta4, PrecioVenta5
                                     FROM Productos
                                     WHERE PadreID = @Pid";

                // Variants are read as Producto rows and then copied into Variante items.
                var variantes = await _dbHelper.QueryAsync<sistemaStock.Models.Producto>(sql, new { Pid = ProductoId.Value });
                var valoresPadre = BuildDefaultVariantValues();
                // Cleared before rebuilding so it holds only codes from this load.
                _codigosPropiosCargados.Clear();

                // Select is lazy: the lambda, with its writes to _codigosPropiosCargados and
                // _imagenesVariantesOriginales, runs when the ObservableCollection is built below.
                var nuevas = variantes.Select(v =>
                {
                    // The row's code is resolved against the parent's code as loaded, and a
                    // non-null result is remembered as already accepted for the later validation.
                    var codigoPropio = sistemaStock.Helpers.VariantBarcodeRules.ResolveOwnCode(v.CodigoBarra, _codigoBarraOriginalCargado);
                    if (codigoPropio != null)
                    {
                        _codigosPropiosCargados.Add(codigoPropio);
                    }

                    var item = new sistemaStock.Models.Variante
                    {
                        Id = v.Id,
                        CodigoBarra = codigoPropio,
                        Talle = v.Talle,
                        Color = v.Color,
                        Atributo1Nombre = PreferNonEmpty(v.VarianteAtributo1Nombre, VarianteAtributo1Nombre),
                        Atributo2Nombre = PreferNonEmpty(v.VarianteAtributo2Nombre, VarianteAtributo2Nombre),
                        Cantidad = v.Cantidad,
                        CantidadOriginal = v.Cantidad,
                        StockMinimo = v.StockMinimo,
                        ImagenPath = v.ImagenPath,
                        ImagenUrl = v.ImagenUrl,
                        ImagenKey = v.ImagenKey,
                        Precio = v.Precio,
                        PrecioUnitario = v.PrecioUnitario,
                        PrecioVenta = v.PrecioVenta,
                        PrecioVenta2 = v.PrecioVenta2,
                        PrecioVenta3 = v.PrecioVenta3,
                        PrecioVenta4 = v.PrecioVenta4,
                        PrecioVenta5 = v.PrecioVenta5
                    };

                    // Sets the customization flags by comparing the item with the parent's default
                    // values.
                    ActualizarFlagsPersonalizacionVariante(item, valoresPadre);
                    // Keyed by variant id, so a repeated id would keep only the last image triple.
                    _imagenesVariantesOriginales[v.Id] = (v.ImagenPath, v.ImagenUrl, v.ImagenKey);
                    return item;
                });

                Variantes = new System.Collections.ObjectModel.ObservableCollection<sistemaStock.Models.Variante>(nuevas);
                ActualizarNombresAtributosVariantes();

                // Si el producto tiene variantes, el stock total es la suma
                if (Variantes.Any() && EsProductoPadre)
                {
                    // A parent with variants shows their summed stock, for example 2.5 + 3 → 5.5,
                    // and its own minimum stock is cleared.
                    txtStockMinimo.Clear();
                    txtCantidad.Text = FormatCantidad(Variantes.Sum(v => v.Cantidad));
                }
            }
            catch (System.Exception)
            {
   
            }
        }
        /// <summary>
        /// Non-positive ids skip the query and report no children.
        /// </summary>
        private async System.Threading.Tasks.Task<bool> TieneHijosDirectosAsync(int productoId)
        {
            if (productoId <= 0)
            {
                return false;
            }

            var total = await _dbHelper.ExecuteScalarAsync<long>(
                "SELECT COUNT(1) FROM Productos WHERE PadreID = @Id",
                new { Id = productoId });
            return total > 0;
        }

        /// <summary>
        /// Uses p.Id when positive, otherwise ProductoId, otherwise 0; with 0 the child query is
        /// skipped and tieneHijos is false.
        /// </summary>
        private async System.Threading.Tasks.Task<sistemaStock.Helpers.ProductoVariantFamilyState> ObtenerEstadoFamiliaVariantesAsync(sistemaStock.Models.Producto p)
        {
            if (p == null)
            {
                return sistemaStock.Helpers.ProductoVariantFamilyState.Simple;
            }

            var productoId = p.Id > 0 ? p.Id : ProductoId ?? 0;
            var tieneHijos = productoId > 0 && await TieneHijosDirectosAsync(productoId);
            return sistemaStock.Helpers.VariantModeHelper.Classify(p, tieneHijos);
        }

        /// <summary>
        /// After normalization the product's PadreID is read back from the database and cached. It
        /// is null when the row has no parent.
        /// </summary>
        private async System.Threading.Tasks.Task NormalizarFamiliaVariantesSiHaceFaltaAsync(int productoId)
        {
            if (!VariantesHabilitadas || productoId <= 0)
            {
                return;
            }

            await _dbHelper.NormalizeVariantFamilyForProductAsync(productoId);

            var padreId = await _dbHelper.ExecuteScalarAsync<int?>(
                "SELECT PadreID FROM Productos WHERE Id = @Id LIMIT 1",
                new { Id = productoId });
            _padreIdActual = padreId;
        }

        // Ninguna variante puede quedar con un código que ya usa otro producto.
        private async System.Threading.Tasks.Task<bool> CodigosPropiosVariantesSonValidosAsync()
        {
            // A blank parent code is passed as null, so own codes are resolved against no parent
            // code.
            string codigoPadre = string.IsNullOrWhiteSpace(txtCodigoBarra.Text) ? null : txtCodigoBarra.Text.Trim();
            var codigos = Variantes.Select(v => v.CodigoBarra).ToList();

            // Runs the in-memory rules first; the callback accepts codes that were loaded from the
            // database. The same 5 is passed to Describe.
            var problemaPropio = sistemaStock.Helpers.VariantBarcodeRules.Validate(
                codigoPadre,
                codigos,
                5,
                codigo => _codigosPropiosCargados.Contains(codigo));
            if (problemaPropio != null)
            {
                // The message names the offending variant and, when OtherIndex is 0 or more, the
                // variant it collides with.
                Msg(sistemaStock.Helpers.VariantBarcodeRules.Describe(
                    problemaPropio,
                    sistemaStock.Helpers.VariantBarcodeRules.DescribeVariant(Variantes[problemaPropio.Index]),
                    problemaPropio.OtherIndex >= 0
                        ? sistemaStock.Helpers.VariantBarcodeRules.DescribeVariant(Variantes[problemaPropio.OtherIndex])
                        : null,
                    5));
                return false;
            }

            // Only codes that resolve as the variants' own, against the current parent code, are
            // checked in the database.
            var propios = codigos
                .Select(c => sistemaStock.Helpers.VariantBarcodeRules.ResolveOwnCode(c, codigoPadre))
                .Where(c => c != null)
                .Select(c => c!)
                .ToList();
            // No own codes means nothing can collide with other products.
            if (propios.Count == 0)
            {
                return true;
            }

            try
            {
                // Passes 0 for an unsaved product, along with the branch clause and branch id, so
                // the lookup follows the autocomplete scoping.
                var ajenos = await sistemaStock.Helpers.VariantBarcodeRules.FindUsedOutsideFamilyAsync(
                    _dbHelper, ProductoId ?? 0, propios, BuildProductoAutocompleteSucursalClause(), GetAutocompleteSucursalId());
                if (ajenos.Count == 0)
                {
                    return true;
                }

                // Only the first conflict is reported; its variant is found by ordinal comparison
                // of the resolved codes.
                var conflicto = ajenos[0];
                var variante = Variantes.First(v => string.Equals(
                    sistemaStock.Helpers.VariantBarcodeRules.ResolveOwnCode(v.CodigoBarra, codigoPadre),
                    conflicto.Code,
                    System.StringComparison.Ordinal));
                Msg(sistemaStock.Helpers.VariantBarcodeRules.DescribeOutsideFamily(
                    conflicto,
                    sistemaStock.Helpers.VariantBarcodeRules.DescribeVariant(variante)));
                return false;
            }
            catch (System.Exception)
            {
                // Any failure during the lookup returns false, so the check fails instead of
                // letting unverified codes through.
                Msg("No se pudo verificar el código de barras de las variantes. Intente nuevamente.");
                return false;
            }
        }
    }
}
