using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
	public partial class CustomBarcodeControl : UserControl
	{
		private List<(BarcodeItemVM Item, IReadOnlyList<BarcodeFitIssue> Issues)> CurrentFitProblems()
		{
			var problems = new List<(BarcodeItemVM Item, IReadOnlyList<BarcodeFitIssue> Issues)>();
			foreach (var item in LabelItems.Where(i => i.IsSelected))
			{
				// Items with no cached result yet count as having no problems until their check
				// finishes.
				if (_fitCache.TryGetValue(FitKeyOf(item), out var issues) && issues.Count > 0)
				{
					problems.Add((item, issues));
				}
			}
			return problems;
		}

		private List<BarcodeItemVM> PrintOrder()
		{
			// Each selected item appears once per copy, in list order; an item with 3 copies adds
			// three consecutive entries, and items with zero copies are left out.
			return LabelItems.Where(i => i.IsSelected && i.Copies > 0)
				.SelectMany(i => Enumerable.Repeat(i, i.Copies))
				.ToList();
		}

		private void RequestPreviewRefresh()
		{
			_previewRefreshPending = true;
			RestartPreviewTimer();
		}

		private void RestartPreviewTimer()
		{
			if (_previewTimer == null)
			{
				_previewTimer = new DispatcherTimer(DispatcherPriority.Background)
				{
					Interval = PreviewDebounce
				};
				// Every tick stops the timer first, so it fires once per restart and acts as a
				// debounce: repeated requests within PreviewDebounce end in a single preview
				// update and fit check.
				_previewTimer.Tick += (_, _) =>
				{
					_previewTimer.Stop();
					if (_previewRefreshPending)
					{
						UpdatePreview();
						_previewTimer.Stop();
					}
					// The fit check runs on every tick, even with no preview pending, since
					// ScheduleFitCheck restarts the timer only to re-run the check.
					StartFitJob(budgeted: true);
				};
			}
			_previewTimer.Stop();
			_previewTimer.Start();
		}

		private void ScheduleFitCheck()
		{
			// Una evaluación cancelada deja de valer aunque su resultado no se imprima.
			// Nada selecionado y nada pendiente: no hay check que hacer
			_fitJob = null;
			// With nothing selected and no preview waiting, the card is refreshed from the cache
			// right away, which clears it because CurrentFitProblems only reports selected items.
			if (!LabelItems.Any(i => i.IsSelected) && !_previewRefreshPending)
			{
				_previewTimer?.Stop();
				ShowFitCard(CurrentFitProblems());
				return;
			}
			RestartPreviewTimer();
		}

		internal void FlushPreview()
		{
			_previewTimer?.Stop();
			if (_previewRefreshPending)
			{
				UpdatePreview();
			}
			_previewTimer?.Stop();
			// Unbudgeted, the whole check finishes before returning, so callers see up-to-date
			// warnings immediately.
			StartFitJob(budgeted: false);
		}

		/// <summary>
		/// Tamaño de la etiqueta individual para el chequeo: la celda de la hoja A4 o, en térmica,
		/// el papel configurado (57 x 30 mm si no hay valores).
		/// </summary>
		private static (double widthMm, double heightMm) FitLabelSizeMm()
		{
			var s = Properties.Settings.Default;
			if (UsesA4)
			{
				var sheet = CurrentSheet();
				return (sheet.CellWidthMm, sheet.CellHeightMm);
			}
			// A paper size of zero or less in the settings falls back to 57 x 30 mm.
			var width = s.LabelPaperWidth > 0 ? s.LabelPaperWidth : 57;
			var height = s.LabelPaperHeight > 0 ? s.LabelPaperHeight : 30;
			return (width, height);
		}

		/// <summary>
		/// Identidad de la configuración que condiciona la evaluación: si cambia, los resultados
		/// guardados dejan de valer.
		/// </summary>
		private static string FitSignature(BarcodeLabelTemplate t, double widthMm, double heightMm, int dpi)
		{
			// Blocks are ordered by key so the same formats give the same text regardless of
			// dictionary order.
			var formats = t.FormatoBloques == null
				? string.Empty
				: string.Join(",", t.FormatoBloques.OrderBy(f => f.Key)
					.Select(f => $"{f.Key}:{f.Value.Bold}:{f.Value.Uppercase}"));
			var parts = new object[]
			{
				t.Modelo,
				t.FontFamily?.Source,
				t.TextAlignment,
				t.DigitosEspaciados,
				t.TalleEstilo,
				t.ShowName,
				t.ShowPrice,
				t.ShowTalle,
				t.ShowColor,
				t.ShowMarca,
				string.Join(",", t.OrdenBloques),
				formats,
				t.ImageWidth,
				t.ImageHeight,
				t.Spacing,
				t.PriceFontSize,
				t.NameFontSize,
				t.CodeFontSize,
				t.DetailsFontSize,
				t.MarcaFontSize,
				t.TalleFontSize,
				t.ColorFontSize,
				widthMm,
				heightMm,
				dpi,
				Properties.Settings.Default.BarcodeTalleDivisor,
				Properties.Settings.Default.MonedaId
			};
			// Invariant culture keeps numbers such as 57.5 written with a dot whatever the user's
			// locale, so the same settings always give the same signature.
			return string.Join("|", parts.Select(p => Convert.ToString(p, CultureInfo.InvariantCulture)));
		}

		/// <summary>
		/// Prepara el chequeo: calcula la firma con el tamaño/DPI actuales, invalida los resultados
		/// guardados si la configuración cambió y deja pendientes los items sin resultado.
		/// Budgeted lo corre el temporizador con techo por tajada (Tick); sin techo lo corre
		/// FlushPreview y termina entero.
		/// </summary>
		private void StartFitJob(bool budgeted)
		{
			var items = LabelItems.Where(i => i.IsSelected).ToList();
			if (items.Count == 0) { ShowFitProblems(); return; }

			var template = BuildCurrentTemplate();
			var (widthMm, heightMm) = FitLabelSizeMm();
			// A DPI of zero or less falls back to 203.
			var dpi = Properties.Settings.Default.BarcodeDpi > 0 ? Properties.Settings.Default.BarcodeDpi : 203;
			var signature = FitSignature(template, widthMm, heightMm, dpi);
			// Any change in template, label size, DPI, talle divisor or currency gives a new
			// signature and drops every stored result, so no item keeps a verdict measured under
			// other settings.
			if (signature != _fitCacheSignature)
			{
				_fitCache.Clear();
				_fitCacheSignature = signature;
			}

			var pending = new List<(FitKey key, BarcodeItemVM item)>();
			var seen = new HashSet<FitKey>();
			foreach (var item in items)
			{
				var key = FitKeyOf(item);
				// A key already cached, or repeated among the selected items, is skipped, so items
				// that share a key are rendered and checked only once per job and all of them read
				// the same cache entry.
				if (_fitCache.ContainsKey(key) || !seen.Add(key)) continue;
				pending.Add((key, item));
			}

			var job = new FitJob(template, widthMm, heightMm, dpi, pending, budgeted);
			_fitJob = job;
			ContinueFitJob(job);
		}

		/// <summary>
		/// Avanza el chequeo pendiente; un job reemplazado se descarta. En modo acotado (Budgeted)
		/// cada tajada devuelve el control al dispatcher al agotar FitSliceBudget; sin techo
		/// termina de una vez. Al terminar muestra los problemas.
		/// </summary>
		private void ContinueFitJob(FitJob job)
		{
			// A newer StartFitJob, or ScheduleFitCheck setting _fitJob to null, replaces this job;
			// a slice queued on the dispatcher for the old job then ends here without writing to
			// the cache or showing problems.
			if (!ReferenceEquals(job, _fitJob)) return;

			var deadline = Stopwatch.StartNew();
			while (job.Next < job.Pending.Count)
			{
				// The budget is checked before each item, so one slice evaluates at least one
				// label even when that label alone takes longer than FitSliceBudget.
				if (job.Budgeted && deadline.Elapsed >= FitSliceBudget)
				{
					// Ceder al dispatcher entre tajadas: mouse/teclado/repaints pasan antes
					// de seguir un elemento más del chequeo en vivo.
					Dispatcher.BeginInvoke(new Action(() => ContinueFitJob(job)), DispatcherPriority.Background);
					return;
				}
				// Next advances before the evaluation, so the position survives between slices and
				// a resumed slice picks up at the first unchecked item.
				var (key, item) = job.Pending[job.Next++];
				_fitCache[key] = EvaluateFit(item, job);
				FitLabelsBuilt++;
			}
			_fitJob = null;

			FitEvaluations++;
			ShowFitProblems();
		}

		/// <summary>
		/// Code128 solo acepta ASCII imprimible: el chequeo usa una copia saneada del código sin
		/// cambiar el texto cargado. Si el texto es válido se devuelve sin copia.
		/// </summary>
		private static string PrintableCode(string? code)
		{
			code ??= string.Empty;
			// For example, a code with a tab between digits is checked without the tab; an empty
			// or null code stays empty.
			return code.Any(c => c < 32 || c > 126)
				? new string(code.Where(c => c >= 32 && c <= 126).ToArray())
				: code;
		}

		private static IReadOnlyList<BarcodeFitIssue> EvaluateFit(BarcodeItemVM item, FitJob job)
		{
			try
			{
				// The sanitized code is used only here, so the code shown and printed for the item
				// is left as loaded.
				var barcode = new CustomBarcode(PrintableCode(item.Code), item.Articulo, item.Price, item.VentaPorPeso);
				var panel = BarcodeLabelRenderer.BuildBarcodePanel(barcode, job.Template, job.WidthMm, job.HeightMm,
					item.Iva, item.Dato, item.UnidadMedida, item.Talle, item.Color, item.Marca);
				return BarcodeFitChecker.Evaluate(panel, job.Template, job.Dpi);
			}
			catch
			{
				// Si la etiqueta no se puede evaluar, no se marca con problemas.
				return Array.Empty<BarcodeFitIssue>();
			}
		}

		/// Muestra los problemas de los items seleccionados, actualiza el texto del botón
		/// imprimir y las marcas de la vista previa.
		private void ShowFitProblems()
		{
			ShowFitCard(CurrentFitProblems());
			BtnPrint.Content = PrintButtonText(CountLabelsToPrint(LabelItems), CurrentFitProblems().Count > 0);
			ApplyFitMarks();
		}

		/// <summary>
		/// Tarjeta de advertencias: resumen + detalle por etiqueta. No se reconstruye si el texto
		/// no cambió.
		/// </summary>
		private void ShowFitCard(List<(BarcodeItemVM Item, IReadOnlyList<BarcodeFitIssue> Issues)> problems)
		{
			if (PnlFitWarnings == null) return;

			// The joined line text identifies what is shown; an empty list gives an empty string,
			// which also hides the card after earlier warnings.
			var signature = string.Join("\n", problems.Select(p => FitLineText(p.Item, p.Issues)));
			if (signature == _fitShownSignature) return;
			_fitShownSignature = signature;

			PnlFitWarnings.Children.Clear();
			PnlFitWarnings.Visibility = problems.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
			if (problems.Count > 0)
			{
				PnlFitWarnings.Children.Add(BuildFitCard(problems));
				ApplyFitCardDetail();
			}
		}

		private void ApplyFitCardDetail()
		{
			if (PnlFitWarnings == null ||
				PnlFitWarnings.Children.Count == 0 ||
				!(PnlFitWarnings.Children[0] is Border card) ||
				!(card.Child is StackPanel body))
			{
				return;
			}
			foreach (var child in body.Children.OfType<FrameworkElement>().Where(c => Equals(c.Tag, "FitDetail")))
			{
				// Detail lines are hidden while the advanced panel is visible, so only the summary
				// remains in that mode.
				child.Visibility = _advancedVisible ? Visibility.Collapsed : Visibility.Visible;
			}
		}

		private static string FitLineText(BarcodeItemVM item, IReadOnlyList<BarcodeFitIssue> issues)
		{
			var articulo = item.Articulo.Trim();
			// Names longer than 40 characters are cut and end with an ellipsis so one line does
			// not fill the card.
			if (articulo.Length > 40) articulo = articulo.Substring(0, 40).TrimEnd() + "…";
			return articulo + ": " +
				string.Join("; ", issues.Select(i => i.Message));
		}

		private static Border BuildFitCard(List<(BarcodeItemVM Item, IReadOnlyList<BarcodeFitIssue> Issues)> problems)
		{
			var details = new StackPanel();
			foreach (var (item, issues) in problems)
			{
				details.Children.Add(CreateWarningText(
					FitLineText(item, issues),
					"FitLine",
					11.756,
					FontWeights.Normal,
					new Thickness(0, 2, 0, 0)));
			}

			var body = new StackPanel();
			body.Children.Add(CreateWarningText(
				FitSummaryText(problems.Count),
				"FitSummary",
				12.825,
				FontWeights.SemiBold,
				new Thickness(0)));
			// The detail list scrolls after 72 units of height, so many problem labels do not push
			// the preview down.
			body.Children.Add(new ScrollViewer
			{
				Tag = "FitDetail",
				MaxHeight = 72,
				Margin = new Thickness(0, 4, 0, 0),
				HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
				VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
				Content = details
			});
			body.Children.Add(CreateWarningText(
				"Podés imprimir igual, pero conviene revisar esas etiquetas.",
				"FitDetail",
				11.756,
				FontWeights.Normal,
				new Thickness(0, 4, 0, 0)));

			var card = new Border
			{
				Padding = new Thickness(10, 8, 10, 8),
				BorderThickness = new Thickness(1),
				CornerRadius = new CornerRadius(6),
				Child = body
			};
			card.SetResourceReference(Border.BackgroundProperty, "AppWarningBackgroundBrush");
			card.SetResourceReference(Border.BorderBrushProperty, "AppWarningBorderBrush");
			return card;
		}

		/// Marca visual de una etiqueta: borde resaltado + aviso en el accessible name cuando
		/// tiene problemas.
		private static void MarkFitOutline(Border outline, bool problem)
		{
			outline.BorderThickness = new Thickness(problem ? 3 : 1);
			outline.SetResourceReference(Border.BorderBrushProperty,
				problem ? "AppDangerBrush" : "BordeBorderBrush");
			// An empty name on a clean label removes the spoken warning that an earlier problem
			// left.
			AutomationProperties.SetName(outline, problem ? "Esta etiqueta tiene problemas" : string.Empty);
		}

		private void ApplyFitMarks()
		{
			// A4: las marcas se dibujan al volver a renderizar la página.
			if (UsesA4)
			{
				if (PnlSheetPreview.Visibility == Visibility.Visible)
				{
					RenderSheetPreview(CurrentSheet(), CountLabelsToPrint(LabelItems), _previewIndex);
				}
				return;
			}

			// Térmica: el Border con Tag 'LabelOutline' es el outline de la etiqueta:
			// borde resaltado + accessible name cuando el item visto tiene problemas, y
			// nada cuando no — así una corrección limpia la marca al toque.
			if (PreviewPanel.Children.Count != 1 ||
				!(PreviewPanel.Children[0] is Grid wrapper) ||
				!(wrapper.Children.OfType<Border>().FirstOrDefault(
					b => b.Tag is string t && t == "LabelOutline") is Border outline))
			{
				return;
			}
			var visible = LabelItems.Where(i => i.IsSelected).ToList();
			// The index is clamped to the number of selected items, so a stale _previewIndex after
			// deselecting still marks an existing item.
			var badItem = visible.Count > 0 && HasFitProblems(visible[ClampPreviewIndex(_previewIndex, visible.Count)]);
			MarkFitOutline(outline, badItem);
		}

		internal int SheetCursor => _sheetCursor;

		private void Control_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Con Alt, WPF pasa la tecla como SystemKey (el Key real es Key.System):
			var key = e.Key == Key.System ? e.SystemKey : e.Key;
			if (HandleShortcut(key, Keyboard.Modifiers, e.OriginalSource))
			{
				e.Handled = true;
			}
		}

		internal bool HandleShortcut(Key key, ModifierKeys modifiers, object? source)
		{
			// Teclas sin modificadores dentro de la hoja A4: mueven o fijan el cursor de celda
			// (ver HandleSheetKey).
			if (modifiers == ModifierKeys.None
				&& source is DependencyObject so && IsInSheet(so)
				&& HandleSheetKey(key))
			{
				return true;
			}

			if (modifiers == ModifierKeys.Control)
			{
				// Ctrl+F: foco a la búsqueda de artículos
				if (key == Key.F)
				{
					TxtSearch.Focus();
					TxtSearch.SelectAll();
					return true;
				}
				// Ctrl+P: Imprimir etiquetas (mismo comando que el botón)
				if (key == Key.P)
				{
					if (BtnPrint.IsEnabled)
					{
						PrintShortcutInvoker.Invoke(BtnPrint);
					}
					// Ctrl+P is consumed even when printing is disabled, so it does not reach any
					// other handler.
					return true;
				}
				return false;
			}

			// Escape con texto en la búsqueda: limpiar y no cerrar la ventana. Un desplegable abierto
			// conserva Escape para cerrarse.
			if (key == Key.Escape && modifiers == ModifierKeys.None)
			{
				// Escape is left unhandled when the search box is empty or a drop-down is open, so
				// the window or the ComboBox can still use it.
				if ((source is DependencyObject doe && InOpenDropDown(doe)) || TxtSearch.Text.Length == 0)
				{
					return false;
				}
				TxtSearch.Clear();
				return true;
			}

			// El espacio pertenece al control enfocado (botones, ComboBox, textos); en cualquier
			// otro lado marca/desmarca la fila actual. + y - suman o restan copias.
			bool editing = source is TextBoxBase || source is PasswordBox;
			bool plainOrShift = modifiers == ModifierKeys.None || modifiers == ModifierKeys.Shift;
			if (key == Key.Space && modifiers == ModifierKeys.None && !UsesSpace(source))
			{
				var current = CurrentRow();
				return current != null && ToggleRow(current);
			}
			// Plus also accepts Shift because on many layouts the plus sign needs Shift; minus
			// accepts only no modifier.
			if ((key == Key.Add || key == Key.OemPlus) && !editing && plainOrShift)
			{
				var current = CurrentRow();
				return current != null && StepRow(current, 1);
			}
			if ((key == Key.Subtract || key == Key.OemMinus) && !editing && modifiers == ModifierKeys.None)
			{
				var current = CurrentRow();
				return current != null && StepRow(current, -1);
			}
			return false;
		}

		/// <summary>Fila actual del DataGrid: la del foco de celda manda sobre SelectedItem, que
		/// DgCodes_SelectionChanged limpia en cada selección.</summary>
		private BarcodeItemVM? CurrentRow()
		{
			// CurrentItem comes first because DgCodes_SelectionChanged clears SelectedItem right
			// after each selection.
			return dgCodes.CurrentItem as BarcodeItemVM ?? dgCodes.SelectedItem as BarcodeItemVM;
		}

		private static bool ToggleRow(BarcodeItemVM row)
		{
			row.IsSelected = !row.IsSelected;
			return true;
		}

		private static bool StepRow(BarcodeItemVM row, int delta)
		{
			ChangeCopies(row, delta);
			return true;
		}

		private static bool UsesSpace(object? source)
		{
			return source is TextBoxBase or PasswordBox or ButtonBase or ComboBox or ListBoxItem;
		}

		/// <summary>ComboBox con el desplegable abierto entre los padres del origen: Escape lo
		/// maneja el propio control.</summary>
		private static bool InOpenDropDown(DependencyObject node)
		{
			// Non-visual elements such as Run have no visual parent, so the walk also follows
			// logical parents to reach the ComboBox.
			for (var d = node; d != null; d = d is Visual or Visual3D
				? VisualTreeHelper.GetParent(d) ?? LogicalTreeHelper.GetParent(d)
				: LogicalTreeHelper.GetParent(d))
			{
				if (d is ComboBox cb) return cb.IsDropDownOpen;
			}
			return false;
		}

		private bool IsInSheet(DependencyObject node)
		{
			return SheetBorder != null && (ReferenceEquals(node, SheetBorder)
				|| (node is Visual visual && SheetBorder.IsAncestorOf(visual)));
		}

		/// <summary>
		/// Navegación por teclado de la hoja A4: las flechas mueven el cursor, Home/End van a la
		/// primera/última celda y Enter o Espacio fijan la celda de inicio.
		/// Devuelve si consumió la tecla (sin consumir, el evento sigue de burbuja).
		/// </summary>
		private bool HandleSheetKey(Key key)
		{
			var sheet = CurrentSheet();
			// A cursor of 0 means no cursor, so movement starts from the chosen start cell.
			var grid = _sheetCursor > 0 ? _sheetCursor : _a4StartCell;
			switch (key)
			{
				case Key.Left: grid -= 1; break;
				case Key.Right: grid += 1; break;
				case Key.Up: grid -= sheet.Columns; break;
				case Key.Down: grid += sheet.Columns; break;
				case Key.Home: grid = 1; break;
				case Key.End: grid = sheet.CellsPerSheet; break;
				case Key.Enter:
				case Key.Space:
					// Enter and Space fix the clamped cell as the start of printing; the arrows
					// only move the cursor.
					_sheetCursor = BarcodeSheetLayout.ClampStart(grid, sheet.CellsPerSheet);
					SetA4StartCell(_sheetCursor);
					RedrawSheet();
					return true;
				default: return false;
			}
			// ClampStart keeps the cursor inside 1..CellsPerSheet, so Left on cell 1 or Down on
			// the last row cannot leave the sheet.
			_sheetCursor = BarcodeSheetLayout.ClampStart(grid, sheet.CellsPerSheet);
			RedrawSheet();
			return true;
		}

		private void RedrawSheet()
		{
			if (PnlSheetPreview.Visibility == Visibility.Visible)
			{
				// Re-render con el cursor nuevo.
				RenderSheetPreview(CurrentSheet(), CountLabelsToPrint(LabelItems), _previewIndex);
			}
		}

		private void SheetBorder_FocusChanged(object sender, KeyboardFocusChangedEventArgs e)
		{
			// Entrar a la hoja arranca el cursor en la celda de inicio;
			// salir borra el cursor.
			if (!ReferenceEquals(e.Source, SheetBorder)) return;
			// Focus events from children bubble up as well; only the sheet border itself starts or
			// clears the cursor.
			_sheetCursor = SheetBorder.IsKeyboardFocused ? _a4StartCell : 0;
			RedrawSheet();
		}

		private void DgCodes_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Llevar el item elegido al principio de la lista
			if (e.AddedItems.Count > 0 && e.AddedItems[0] is BarcodeItemVM newSelectedItem)
			{
				var index = Items.IndexOf(newSelectedItem);
				if (index > 0)
				{
					// Moving the chosen item to the top keeps the newest pick first; index 0 is
					// already in place and -1 means it is not in Items.
					Items.Move(index, 0);
				}
			}

			UpdatePreview();
			if (dgCodes.SelectedItem != null)
			{
				// Selection is cleared after each pick so the same row raises SelectionChanged
				// again when clicked a second time.
				dgCodes.SelectedItem = null;
			}
			if (dgCodes.SelectedItems.Count > 0) dgCodes.SelectedItems.Clear();
		}
	}
}
