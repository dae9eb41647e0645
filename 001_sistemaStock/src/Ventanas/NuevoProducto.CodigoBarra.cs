/*
 * Handles the barcode side of the new-product form: looking up a typed or scanned code, filling
 * fields from a lookup hit, comparing market prices in the background, generating internal codes,
 * and finding or downloading a product image. Enter or the search button runs
 * BuscarPorCodigoBarraAsync, which validates the code, starts a cancellable price comparison, then
 * runs the duplicate check and autocomplete through RunAutocompleteAsync. Typing restarts an idle
 * timer that shows a hint tooltip when the user pauses in the barcode box. Background work shares
 * cancellation sources and the last compared code, so results for a code the user has since
 * changed are dropped.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas;

public partial class NuevoProducto : UserControl, INotifyPropertyChanged
{
	/// <summary>
	/// Decides whether the product is the only variant of its family. A parent with children, or a
	/// child whose parent has other children, is not alone. Otherwise it scans rows sharing
	/// article, brand, code and category, and fails if any other row differs in size or color.
	/// </summary>
	private async Task<bool> EsUnicaVarianteAsync(Producto p)
	{
		if (p == null)
		{
			return false;
		}
		// Uses the entity's Id when saved, else the form's ProductoId; with neither there is
		// nothing to compare and the result is false.
		int idProducto = ((p.Id > 0) ? p.Id : (ProductoId ?? 0));
		if (idProducto <= 0)
		{
			return false;
		}
		if (!p.PadreID.HasValue || p.PadreID.Value <= 0)
		{
			// A product without a parent that other rows point to is a family head, not a single
			// variant.
			if (await _dbHelper.ExecuteScalarAsync<long>("SELECT COUNT(1) FROM Productos WHERE PadreID = @Id", new { Id = idProducto }) > 0)
			{
				return false;
			}
		}
		if (p.PadreID.HasValue && p.PadreID.Value > 0)
		{
			if (p.PadreID.Value > 0)
			{
				// For a child it is unique only when no other row shares the parent; e.g. parent
				// 10 with children 11 and 12 gives count 1 for Id 11, so false.
				return await _dbHelper.ExecuteScalarAsync<long>("SELECT COUNT(1) FROM Productos WHERE PadreID = @Padre AND Id <> @Id", new
				{
					Padre = p.PadreID.Value,
					Id = idProducto
				}) == 0;
			}
		}
		string articulo = p.Articulo;
		string marca = p.Marca ?? string.Empty;
		string codigoBarra = p.CodigoBarra ?? string.Empty;
		string categoria = p.Categoria ?? string.Empty;
		string talleReferencia = (p.Talle ?? string.Empty).Trim();
		string colorReferencia = (p.Color ?? string.Empty).Trim();
		// IFNULL on both sides makes a null and an empty brand, code or category count as equal.
		foreach (Producto existing in await _dbHelper.QueryAsync<Producto>("SELECT Id, Talle, Color, PadreID\n                                               FROM Productos\n                                               WHERE Articulo=@Art\n                                                 AND IFNULL(Marca,'')=IFNULL(@Marca,'')\n                                                 AND IFNULL(CodigoBarra,'')=IFNULL(@Cod,'')\n                                                 AND IFNULL(Categoria,'')=IFNULL(@Cat,'')", new
		{
			Art = articulo,
			Marca = marca,
			Cod = codigoBarra,
			Cat = categoria
		}))
		{
			// Skips the product's own row so it never counts against itself.
			if (existing.Id == idProducto)
			{
				continue;
			}
			string talle = (existing.Talle ?? string.Empty).Trim();
			string color = (existing.Color ?? string.Empty).Trim();
			// Size and color are trimmed and compared case-insensitively, so " m " matches "M";
			// any other row with a different size or color makes the product not unique.
			if (!talle.Equals(talleReferencia, StringComparison.OrdinalIgnoreCase) || !color.Equals(colorReferencia, StringComparison.OrdinalIgnoreCase))
			{
				return false;
			}
		}
		return true;
	}

	/// <summary>
	/// Copies a lookup hit into the form, each field filtered by DebeRellenarCampo; article, brand
	/// and category go through SetTextoSilencioso, while Dato and unit are assigned directly.
	/// </summary>
	private void AplicarResultadoExterno(string gtin, BarcodeLookupHit hit, bool soloVacios, CancellationToken cancellationToken)
	{
		if (DebeRellenarCampo(txtArticulo.Text, hit.Articulo, soloVacios))
		{
			SetTextoSilencioso(txtArticulo, hit.Articulo);
		}
		if (DebeRellenarCampo(txtMarca.Text, hit.Marca, soloVacios))
		{
			SetTextoSilencioso(txtMarca, hit.Marca);
		}
		if (DebeRellenarCampo(txtCategoria.Text, hit.Categoria, soloVacios))
		{
			SetTextoSilencioso(txtCategoria, hit.Categoria);
		}
		if (DebeRellenarCampo(txtDato.Text, hit.Dato, soloVacios))
		{
			txtDato.Text = hit.Dato;
		}
		if (DebeRellenarCampo(cmbUnidadMedida.Text, hit.UnidadMedida, soloVacios))
		{
			cmbUnidadMedida.Text = hit.UnidadMedida;
		}
		if (BusinessRegion.IsArgentina)
		{
			// In Argentina the hit is also cached under a key prefixed with the country code, with
			// null brand, category, Dato and unit stored as empty strings.
			_autocompleteCache[RegionalAutocompleteKey(gtin)] = (hit.Articulo, hit.Marca ?? "", hit.Categoria ?? "", hit.Dato ?? "", hit.UnidadMedida ?? "", "", "", false, false, null, null);
		}
		// For these two source names, a full overwrite (soloVacios false) clears the selected
		// image before the image lookup below.
		bool esFuenteExterna = hit.Source == "PreciosClaros" || hit.Source == "CodigosPersonalizados";
		if (esFuenteExterna && !soloVacios)
		{
			LimpiarImagenSeleccionada();
		}
		if (!hit.BuscarImagen)
		{
			return;
		}
		// Not awaited: the image fetch runs on its own with the same token and swallows its own
		// exceptions.
		_ = AutocompletarImagenAsync(gtin, hit.ImagenUrl, hit.Source, cancellationToken);
	}

	/// <summary>
	/// A null suggestion never fills. With soloVacios false any non-null suggestion overwrites,
	/// even an empty one; with soloVacios true the field must be blank and the suggestion not.
	/// Example: actual "Yerba", sugerido "Té", soloVacios true gives false.
	/// </summary>
	internal static bool DebeRellenarCampo(string? actual, string? sugerido, bool soloVacios)
	{
		if (sugerido == null) return false;
		return (string.IsNullOrWhiteSpace(actual) && !string.IsNullOrWhiteSpace(sugerido)) || !soloVacios;
	}

	private void CodigoBarra_TextChanged(object sender, TextChangedEventArgs e)
	{
		ResetBarcodeIdleTimer();
		if (string.IsNullOrWhiteSpace(txtCodigoBarra.Text))
		{
			_lastCheckedBarcode = null;
		}
		// Once the text differs from the last compared code, the running comparison is cancelled
		// and its details and label cleared, so prices from another code are not left on screen.
		if (!string.Equals(txtCodigoBarra.Text.Trim(), _ultimoEanComparado, StringComparison.Ordinal))
		{
			_comparadorCts?.Cancel();
			_ultimoEanComparado = null;
			_ultimosPreciosDetalle.Clear();
			if (TxtPrecioPromedioComparado.Visibility == Visibility.Visible)
			{
				TxtPrecioPromedioComparado.Text = string.Empty;
				TxtPrecioPromedioComparado.Visibility = Visibility.Collapsed;
			}
		}
	}

	/// <summary>
	/// Starts a comparison only for codes of five or more characters that differ from the last one
	/// compared; the previous comparison is cancelled and replaced.
	/// </summary>
	private void IniciarComparacionPreciosEnSegundoPlano(string ean)
	{
		ean = ean?.Trim() ?? string.Empty;
		if (ean.Length < 5)
		{
			return;
		}
		if (string.Equals(ean, _ultimoEanComparado, StringComparison.Ordinal))
		{
			return;
		}
		_comparadorCts?.Cancel();
		CancellationTokenSource cts = new CancellationTokenSource();
		_comparadorCts = cts;
		// Recording the code before the task starts makes a repeated search for the same code a
		// no-op.
		_ultimoEanComparado = ean;
		_ = CompararPreciosEnSegundoPlanoAsync(ean, cts.Token);
	}

	private async Task CompararPreciosEnSegundoPlanoAsync(string ean, CancellationToken token)
	{
		try
		{
			if (_marketSearchService == null)
			{
				// The service is resolved lazily from the container and cached; if it is
				// unavailable, the comparison is skipped without a message.
				_marketSearchService = App.ServiceProvider.GetService<MarketPriceSearchService>();
			}
			if (_marketSearchService == null)
			{
				return;
			}
			IReadOnlyList<string> mercados = _marketSearchService.GetEnabledMarkets(Settings.Default.ModoIndumentaria);
			if (mercados.Count == 0)
			{
				return;
			}
			TxtPrecioPromedioComparado.Text = "Comparando precios en supermercados...";
			TxtPrecioPromedioComparado.Visibility = Visibility.Visible;
			MarketPriceSearchResult resultado = await _marketSearchService.SearchAsync(ean, mercados, null, token);
			if (token.IsCancellationRequested)
			{
				return;
			}
			// The box may have changed during the await; results apply only while it still holds
			// this trimmed code.
			if (!string.Equals(txtCodigoBarra.Text.Trim(), ean, StringComparison.Ordinal))
			{
				return;
			}
			// Only a positive average is shown. The detail list keeps outcomes the policy accepts
			// for the current country and code, sorted cheapest first.
			if (resultado.AveragePrice is decimal promedio && promedio > 0m)
			{
				PrecioPromedioComparado = promedio;
				_ultimosPreciosDetalle = resultado.Outcomes
					.Where(o => MarketComparisonPolicy.CanCompare(o.Result, BusinessRegion.RequireCountryCode(), ean))
					.Select(o => DetallePreciosComparadosWindow.Para(o.Market, o.Result.Price, o.Result.Url, o.Result.CurrencyConversion))
					.OrderBy(d => d.Precio)
					.ToList();
				TxtPrecioPromedioComparado.Text = "Precio promedio comparado: " + promedio.ToCurrencyClean(null);
				TxtPrecioPromedioComparado.Visibility = Visibility.Visible;
				return;
			}
			// No usable average hides the label but leaves _ultimoEanComparado set, so the same
			// code is not searched again.
			_ultimosPreciosDetalle.Clear();
			TxtPrecioPromedioComparado.Text = string.Empty;
			TxtPrecioPromedioComparado.Visibility = Visibility.Collapsed;
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception)
		{
			// On failure the last compared code is cleared so the same code can be retried; if
			// cancelled, the newer comparison owns the shared state and it is left alone.
			if (!token.IsCancellationRequested)
			{
				_ultimoEanComparado = null;
				_ultimosPreciosDetalle.Clear();
				TxtPrecioPromedioComparado.Text = string.Empty;
				TxtPrecioPromedioComparado.Visibility = Visibility.Collapsed;
			}
		}
	}

	/// <summary>
	/// The detail dialog opens modally, owned by the hosting window, only when there is a positive
	/// average and at least one detail row.
	/// </summary>
	private void TxtPrecioPromedioComparado_Click(object sender, MouseButtonEventArgs e)
	{
		if (_ultimosPreciosDetalle.Count == 0 || PrecioPromedioComparado <= 0m)
		{
			return;
		}
		new DetallePreciosComparadosWindow(_ultimosPreciosDetalle, PrecioPromedioComparado)
		{
			Owner = Window.GetWindow(this)
		}.ShowDialog();
	}

	private async void CodigoBarra_KeyDown(object sender, KeyEventArgs e)
	{
		ResetBarcodeIdleTimer();
		if (e.Key == Key.Enter)
		{
			// Marked handled before the await so Enter goes no further.
			e.Handled = true;
			await BuscarPorCodigoBarraAsync();
		}
	}

	private async void BtnBuscarCodigoBarra_Click(object sender, RoutedEventArgs e)
	{
		await BuscarPorCodigoBarraAsync();
	}

	private async Task BuscarPorCodigoBarraAsync()
	{
		// Autocompletando prevents overlapping searches.
		if (Autocompletando)
		{
			return;
		}
		string codigo = txtCodigoBarra.Text.Trim();
		if (codigo.Length == 0)
		{
			return;
		}
		if (!CodigoBarraEsValido(codigo))
		{
			// A code that fails search validation but can still be saved returns silently;
			// otherwise the field is highlighted and the rule shown.
			if (CodigoBarraSePuedeGuardar(codigo))
			{
				return;
			}
			ResaltarCampoInvalido(txtCodigoBarra);
			Msg("El código de barras debe tener al menos 5 caracteres, o quedar vacío.");
			return;
		}
		_scanBuffer.Clear();
		// The comparison runs unawaited, while the duplicate check and autocomplete run in order
		// with RunAutocompleteAsync's token; the idle timer is stopped afterwards so the hint does
		// not appear after a finished search.
		IniciarComparacionPreciosEnSegundoPlano(codigo);
		await RunAutocompleteAsync(async token =>
		{
			await CheckCodigoBarraDuplicadoAsync();
			await AutocompletarPorCodigoAsync(token);
			_barcodeIdleTimer.Stop();
		});
	}

	private async void BtnGenerarCodigoBarra_Click(object sender, RoutedEventArgs e)
	{
		if (!string.IsNullOrWhiteSpace(txtCodigoBarra.Text))
		{
			return;
		}
		try
		{
			// The callback counts rows holding the candidate code, returning true when the
			// candidate is already taken.
			string codigo = await CodigoBarraInterno.GenerarUnicoAsync(async candidato =>
				await _dbHelper.ExecuteScalarAsync<long>("SELECT COUNT(1) FROM Productos WHERE CodigoBarra = @CodigoBarra", new { CodigoBarra = candidato }) > 0, null);
			txtCodigoBarra.Text = codigo;
			// Setting Text can raise TextChanged, which restarts the idle timer; stopping it here
			// keeps the hint from appearing for a generated code.
			_barcodeIdleTimer.Stop();
			_messageQueue.Enqueue("Código " + codigo + " asignado a este producto. Imprimí su etiqueta en Stock → Código de barras.");
		}
		catch (Exception)
		{
			_messageQueue.Enqueue("No se pudo generar un código. Intentá de nuevo.");
		}
	}

	private void CodigoBarra_GotFocus(object sender, RoutedEventArgs e)
	{
		ResetBarcodeIdleTimer();
	}

	private void ResetBarcodeIdleTimer()
	{
		// Stop then Start restarts the interval from zero.
		_barcodeIdleTimer.Stop();
		_barcodeIdleTimer.Start();
		if (_barcodeToolTip != null)
		{
			_barcodeToolTip.IsOpen = false;
			_barcodeToolTip = null;
		}
	}

	/// <summary>
	/// One-shot: the hint appears only if the box still has focus and text and no autocomplete is
	/// running. A separate timer closes it after three seconds and then stops itself, unless a
	/// keypress closed it first.
	/// </summary>
	private void BarcodeIdleTimer_Tick(object sender, EventArgs e)
	{
		_barcodeIdleTimer.Stop();
		if (!txtCodigoBarra.IsKeyboardFocusWithin)
		{
			return;
		}
		if (string.IsNullOrWhiteSpace(txtCodigoBarra.Text))
		{
			return;
		}
		if (Autocompletando)
		{
			return;
		}
		_barcodeToolTip = new ToolTip
		{
			Content = "Presione ENTER para buscar y autocompletar",
			PlacementTarget = txtCodigoBarra,
			Placement = PlacementMode.Bottom,
			StaysOpen = false
		};
		_barcodeToolTip.IsOpen = true;
		DispatcherTimer closeTimer = new DispatcherTimer
		{
			Interval = TimeSpan.FromSeconds(3)
		};
		closeTimer.Tick += (s, _) =>
		{
			if (_barcodeToolTip != null)
			{
				_barcodeToolTip.IsOpen = false;
				_barcodeToolTip = null;
			}
			closeTimer.Stop();
		};
		closeTimer.Start();
	}

	private void CancelarAutocompletado_Click(object sender, RoutedEventArgs e)
	{
		CancelarAutocompletado();
	}

	/// <summary>
	/// Used on save: looks up a product by code, size and color. A lookup error is logged and
	/// treated as no match, so a new row is created. When a match exists a modal dialog asks; any
	/// choice but Sumar is returned with the existing article name, and Sumar adds the quantity to
	/// that row.
	/// </summary>
	private async Task<(DuplicadoCodigoDecision, SumarStockResultado?, string?)> ResolverCodigoExistenteAlGuardarAsync(Producto productoBase, decimal cantidad, decimal puCosto, decimal precioCostoLote)
	{
		ProductoExistenteLote? existente;
		try
		{
			existente = await _dbHelper.BuscarProductoExistentePorCodigoAsync(productoBase.CodigoBarra, productoBase.Talle, productoBase.Color);
		}
		catch (Exception ex)
		{
			AppLog.Advertencia("Stock", "BuscarCodigoExistente", "No se pudo verificar si el código ya existe al guardar; se crea el producto.", "OMITIDO", null, null, null, null, new Dictionary<string, string>
			{
				["Error"] = ex.GetType().Name
			});
			return (DuplicadoCodigoDecision.CrearLote, null, null);
		}
		if (existente == null)
		{
			return (DuplicadoCodigoDecision.CrearLote, null, null);
		}
		DuplicadoCodigoDialog dialogo = new DuplicadoCodigoDialog(existente, cantidad);
		if (Application.Current.MainWindow != null)
		{
			dialogo.Owner = Application.Current.MainWindow;
		}
		dialogo.ShowDialog();
		if (dialogo.Decision != DuplicadoCodigoDecision.Sumar)
		{
			return (dialogo.Decision, null, existente.Articulo);
		}
		// The unit cost, lot cost and five sale prices go in with the user's choice on whether to
		// update the existing prices.
		SumarStockPrecios precios = SumarStockPrecios.Desde(dialogo.ActualizarPrecios, puCosto, precioCostoLote, new decimal[]
		{
			productoBase.PrecioVenta,
			productoBase.PrecioVenta2,
			productoBase.PrecioVenta3,
			productoBase.PrecioVenta4,
			productoBase.PrecioVenta5
		});
		SumarStockResultado resultado = await _dbHelper.SumarStockAProductoExistenteAsync(existente.Id, cantidad, precios);
		AppLog.Info("Stock", "SumarStockProductoExistente", "Stock sumado a un producto existente en vez de crear otra fila.", "OK", null, "Producto", existente.Id.ToString(CultureInfo.InvariantCulture), null, new Dictionary<string, string>
		{
			["CodigoBarra"] = productoBase.CodigoBarra,
			["Cantidad"] = cantidad.ToString(CultureInfo.InvariantCulture),
			["StockNuevo"] = resultado.StockNuevo.ToString(CultureInfo.InvariantCulture),
			["ActualizoPrecios"] = dialogo.ActualizarPrecios ? "SI" : "NO"
		});
		return (DuplicadoCodigoDecision.Sumar, resultado, existente.Articulo);
	}

	/// <summary>
	/// Returns true to go on saving. The check is skipped when ShouldCheckCodeOnSave says so, a
	/// lookup error is logged and saving proceeds, and a code used outside the family proceeds only
	/// if the user picks CrearLote.
	/// </summary>
	private async Task<bool> ConfirmarCodigoDeFamiliaAsync(Producto productoBase, bool esAlta)
	{
		if (!VarianteFamiliaHelper.ShouldCheckCodeOnSave(esAlta, productoBase.CodigoBarra, _codigoBarraOriginalCargado))
		{
			return true;
		}
		VariantBarcodeConflict? conflicto;
		try
		{
			// Searches the trimmed code within the current branch filter and uses only the first
			// conflict found.
			conflicto = (await VariantBarcodeRules.FindUsedOutsideFamilyAsync(_dbHelper, productoBase.Id, new string[] { productoBase.CodigoBarra.Trim() }, BuildProductoAutocompleteSucursalClause(""), GetAutocompleteSucursalId())).FirstOrDefault();
		}
		catch (Exception ex)
		{
			AppLog.Advertencia("Stock", "BuscarCodigoExistenteFamilia", "No se pudo verificar si el código ya existe al guardar; se guarda la familia.", "OMITIDO", null, null, null, null, new Dictionary<string, string>
			{
				["Error"] = ex.GetType().Name
			});
			return true;
		}
		if (conflicto == null)
		{
			return true;
		}
		DuplicadoCodigoDialog dialogo = new DuplicadoCodigoDialog(conflicto.Articulo);
		if (Application.Current.MainWindow != null)
		{
			dialogo.Owner = Application.Current.MainWindow;
		}
		dialogo.ShowDialog();
		return dialogo.Decision == DuplicadoCodigoDecision.CrearLote;
	}

	/// <summary>
	/// Example: country "AR" and code "123" give "AR|123"; with no country code the key is "|123".
	/// </summary>
	private static string RegionalAutocompleteKey(string gtin)
	{
		return (BusinessRegion.CountryCode ?? string.Empty) + "|" + gtin;
	}

	/// <summary>
	/// Finds an image for the code in order: the image already selected; local files in the user
	/// folder then the install folder (in cloud mode, uploading such a file); then a remote URL
	/// from the hit, from market search in Uruguay or an online lookup in Argentina. Errors are
	/// swallowed and the placeholder shows if nothing loaded.
	/// </summary>
	private async Task AutocompletarImagenAsync(string gtin, string? remoteUrl = null, string? source = null, CancellationToken cancellationToken = default(CancellationToken))
	{
		ImagenCargando = true;
		try
		{
			cancellationToken.ThrowIfCancellationRequested();
			if (!string.IsNullOrWhiteSpace(_imagenUrl) || !string.IsNullOrWhiteSpace(_imagenPath))
			{
				MostrarImagenSeleccionada();
				return;
			}
			bool isCloud = IsCloudMode;
			string local = Path.Combine(_imagenesDir, gtin + ".webp");
			string instalada = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Imagenes", gtin + ".webp");
			if (!isCloud)
			{
				if (File.Exists(local))
				{
					_imagenPath = local;
					_imagenUrl = null;
					imgProducto.Source = LoadImage(local);
					return;
				}
				if (File.Exists(instalada))
				{
					_imagenPath = instalada;
					_imagenUrl = null;
					imgProducto.Source = LoadImage(instalada);
					return;
				}
			}
			else
			{
				// In cloud mode an unconfigured service ends the method, remote lookup included.
				if (_cloudImageService == null || !_cloudImageService.IsConfigured)
				{
					return;
				}
				string? existente = File.Exists(local) ? local : (File.Exists(instalada) ? instalada : null);
				if (!string.IsNullOrWhiteSpace(existente))
				{
					// A null upload result falls through to the remote lookup.
					CloudImageUploadResult? subida = await _cloudImageService.UploadImageAsync(existente, gtin + ".webp", cancellationToken, null);
					if (subida != null)
					{
						_imagenUrl = subida.FileUrl;
						_imagenKey = subida.Key;
						_imagenPath = null;
						MostrarImagenSeleccionada();
						return;
					}
				}
			}
			string? origin = source;
			string? url = remoteUrl;
			if (string.IsNullOrWhiteSpace(url))
			{
				if (BusinessRegion.IsUruguay)
				{
					string countryCode = BusinessRegion.RequireCountryCode();
					if (_marketSearchService == null)
					{
						_marketSearchService = App.ServiceProvider.GetService<MarketPriceSearchService>();
					}
					if (_marketSearchService == null || !MarketProductIdentity.IsGlobalTradeCode(gtin))
					{
						return;
					}
					IReadOnlyList<string> mercados = _marketSearchService.GetEnabledMarkets(Settings.Default.ModoIndumentaria);
					if (mercados.Count == 0)
					{
						return;
					}
					MarketPriceSearchResult resultado = await _marketSearchService.SearchAsync(gtin, mercados, null, cancellationToken);
					cancellationToken.ThrowIfCancellationRequested();
					// The region may have changed during the await; a result for another country
					// is discarded.
					if (BusinessRegion.CountryCode != countryCode)
					{
						return;
					}
					// Takes the first outcome the policy accepts that has an image; its market
					// becomes the origin.
					MarketSearchOutcome? outcome = resultado.Outcomes.FirstOrDefault(o => MarketComparisonPolicy.CanCompare(o.Result, countryCode, gtin) && !string.IsNullOrWhiteSpace(o.Result.Image));
					url = outcome?.Result?.Image;
					origin = outcome?.Market ?? origin;
					if (string.IsNullOrWhiteSpace(url))
					{
						return;
					}
				}
				else if (BusinessRegion.IsArgentina)
				{
					(string? urlOnline, string? origenOnline) = await BuscarImagenOnlineAsync(gtin, cancellationToken);
					url = urlOnline;
					origin = origenOnline ?? origin;
					if (string.IsNullOrWhiteSpace(url))
					{
						return;
					}
				}
				else
				{
					return;
				}
			}
			cancellationToken.ThrowIfCancellationRequested();
			if (string.IsNullOrWhiteSpace(url))
			{
				return;
			}
			using HttpClient client = new HttpClient();
			client.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0");
			byte[] bytes = await client.GetByteArrayAsync(url, cancellationToken);
			if (isCloud)
			{
				if (_cloudImageService == null)
				{
					return;
				}
				// A random part in the temp name keeps concurrent lookups of the same code from
				// sharing a file.
				string tempFile = Path.Combine(Path.GetTempPath(), $"prirato_{gtin}_{Guid.NewGuid():N}.webp");
				int maxSize = await ProductPhotoPolicy.ResolveMaxSizeAsync(_dbHelper, cancellationToken);
				await ImageHelper.SaveResizedImageAsync(bytes, tempFile, maxSize);
				CloudImageUploadResult? subida = await _cloudImageService.UploadImageAsync(tempFile, gtin + ".webp", cancellationToken, null);
				// Deletion errors are ignored so they cannot discard a completed upload.
				try
				{
					if (File.Exists(tempFile))
					{
						File.Delete(tempFile);
					}
				}
				catch
				{
				}
				if (subida != null)
				{
					_imagenUrl = subida.FileUrl;
					_imagenKey = subida.Key;
					if (!string.IsNullOrWhiteSpace(subida.Key))
					{
						_clavesNubeSesion.Add(subida.Key);
					}
					_imagenPath = null;
					MostrarImagenSeleccionada();
				}
			}
			else
			{
				// Only a file this call created is registered as a session file; overwriting an
				// existing one registers nothing.
				bool localExistia = File.Exists(local);
				await ImageHelper.SaveResizedImageAsync(bytes, local, 600);
				if (!localExistia)
				{
					RegistrarArchivoSesion(local);
				}
				_imagenPath = local;
				_imagenUrl = null;
				_imagenKey = null;
				imgProducto.Source = LoadImage(local);
			}
		}
		catch (OperationCanceledException)
		{
		}
		catch (Exception)
		{
		}
		finally
		{
			ImagenCargando = false;
			// Runs on every exit, early returns included, so the box never stays empty.
			if (imgProducto.Source == null)
			{
				imgProducto.Source = _placeholder;
			}
		}
	}

	private Task<(string? Url, string? Origin)> BuscarImagenOnlineAsync(string ean, CancellationToken cancellationToken = default(CancellationToken))
	{
		// Outside Argentina a pair of nulls is returned without any lookup.
		if (!BusinessRegion.IsArgentina)
		{
			return Task.FromResult((Url: (string?)null, Origin: (string?)null));
		}
		return ProductBarcodeLookup.FindArgentineImageAsync(ean, cancellationToken);
	}

	private void RootGrid_PreviewDragOver(object sender, DragEventArgs e)
	{
		// Shows a copy cursor only when an image path can be taken from the dragged data; marked
		// handled so nested controls do not change the effect.
		e.Effects = (TryObtenerRutaImagenDesdeDrop(e, out _) ? DragDropEffects.Copy : DragDropEffects.None);
		e.Handled = true;
	}

	private async void RootGrid_PreviewDrop(object sender, DragEventArgs e)
	{
		e.Handled = true;
		if (TryObtenerRutaImagenDesdeDrop(e, out var filePath))
		{
			await GuardarImagenAsync(filePath);
		}
	}

	private async void BtnCargarImagen_Click(object sender, RoutedEventArgs e)
	{
		Microsoft.Win32.OpenFileDialog openFileDialog = new()
		{
			Filter = "Imagen|*.webp;*.png;*.jpg;*.jpeg;*.bmp"
		};
		if (openFileDialog.ShowDialog().GetValueOrDefault())
		{
			await GuardarImagenAsync(openFileDialog.FileName);
		}
	}

	/// <summary>
	/// If the size can be read and the policy rates it small, an informational notice is shown; the
	/// image still loads, and an unreadable size shows nothing.
	/// </summary>
	private static void AvisarFotoChicaParaTienda(string? sourcePath)
	{
		(int Ancho, int Alto)? tuple = ProductPhotoPolicy.TryReadSize(sourcePath);
		if (tuple.HasValue && ProductPhotoPolicy.IsSmallForStore(tuple.Value.Ancho, tuple.Value.Alto))
		{
			CustomMessageBox.Show($"Esta foto mide {tuple.Value.Ancho} × {tuple.Value.Alto} píxeles y en tu Tienda Nube se va a ver pixelada.\n\nPara que se vea bien, usá una foto de {1280} píxeles o más de lado. La foto se cargó igual.", "Imagen", MessageBoxButton.OK, MessageBoxImage.Information, MessageBoxResult.None);
		}
	}
}
