/*
 * Supplies helper types and value-filling methods for the NuevoProducto product form. Two methods
 * write supplied values into form fields, obeying a fill-only-empty flag in a CargaArchivoContext
 * passed by ref. A dialog built entirely in code asks what to do when a barcode is already in use,
 * and exposes the answer through Decision and ActualizarPrecios. ListaPrecioSeleccion is a
 * bindable row for picking price lists. The remaining classes hold save-flow state: GuardadoEstado
 * times steps, SeguimientoGuardado runs post-save sync and image cleanup through the owner form,
 * and ImagenCompartidaContexto adopts an image already used by another product with the same
 * barcode.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using sistemaStock.Models;
using sistemaStock.Services;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using Microsoft.Win32;
using System.IO;
using System.Data.Common;
using System.Data.SQLite;
using MySqlConnector;
using sistemaStock.Helpers;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Diagnostics;

namespace sistemaStock.Ventanas
{
    public partial class NuevoProducto : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Delegates the overwrite decision to DebeRellenarCampo, passing the unit combo's current
        /// text, the candidate value and the context's soloVacios flag. The combo's Text is
        /// replaced only when that check returns true.
        /// </summary>
        private void ApplyProviderFieldIfUsable(string? valor, ref CargaArchivoContext a)
        {
            if (DebeRellenarCampo(cmbUnidadMedida.Text, valor, a.soloVacios))
            {
                cmbUnidadMedida.Text = valor;
            }
        }

        /// <summary>
        /// Writes a computed sale price into txtPrecioVenta unless soloVacios is set and the field
        /// already holds a positive amount. For example, with soloVacios true, a current value of
        /// "1500" is kept, while "0", an empty field or unparsable text is overwritten.
        /// </summary>
        private void ApplyProfitabilityPriceIfUsable(decimal precio, ref CargaArchivoContext a)
        {
            if (a.soloVacios &&
                GananciaPrecio.TryParseImporte(txtPrecioVenta.Text, out var precioActual) &&
                precioActual > 0)
            {
                return;
            }

            // Only this path reaches the write. It runs whenever soloVacios is false, or when the
            // existing price is missing, unparsable or not greater than zero.
            SetTextoSilencioso(txtPrecioVenta, FormatMoneda(precio));
        }

        /// <summary>
        /// Ventana mínima para elegir qué hacer cuando el código ya existe (sin refactorizar a VistaBase).
        /// </summary>
        private sealed class DuplicadoCodigoDialog : Window
        {
            /// <summary>
            /// Created in both constructors but added to the layout only by the lot-aware one. With
            /// the string constructor it keeps its default unchecked state, so ActualizarPrecios
            /// reads false.
            /// </summary>
            private readonly CheckBox _chkPrecios;

            public bool ActualizarPrecios => _chkPrecios.IsChecked == true;
            /// <summary>
            /// Starts as Cancelar, so closing the window without pressing a button still reports a
            /// cancel.
            /// </summary>
            public DuplicadoCodigoDecision Decision { get; private set; } = DuplicadoCodigoDecision.Cancelar;

            /// <summary>
            /// Two-choice variant that receives only the existing article's name. The message text
            /// comes from VarianteFamiliaHelper.
            /// </summary>
            public DuplicadoCodigoDialog(string articuloExistente)
            {
                Title = "Este código ya existe";
                Width = 520;
                SizeToContent = SizeToContent.Height;
                MinWidth = 440;
                ResizeMode = ResizeMode.NoResize;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                WindowStyle = WindowStyle.ToolWindow;

                // Merges the layout dictionary before the style and font lookups below, so that
                // those resource keys can resolve.
                Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/sistemaStock;component/Modos/ModernLayout.xaml", UriKind.Relative)
                });
                SetResourceReference(FontFamilyProperty, "PriratoBodyFontFamily");

                var txtMensaje = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 16),
                    Text = VarianteFamiliaHelper.DescribeCodeUsedByAnotherProduct(articuloExistente)
                };

                _chkPrecios = new CheckBox();

                // This button is both IsDefault and IsCancel, so Enter and Esc both go back to
                // change the code. Proceeding requires an explicit click on btnSeguir.
                var btnVolver = new Button { Content = "Cambiar el código", Margin = new Thickness(2), Padding = new Thickness(12, 4, 12, 4), IsDefault = true, IsCancel = true };
                var btnSeguir = new Button { Content = "Seguir y guardar", Margin = new Thickness(2), Padding = new Thickness(12, 4, 12, 4) };

                if (TryFindResource("PriratoOutlinedButtonStyle") is Style outlineStyle)
                {
                    btnSeguir.Style = outlineStyle;
                }

                btnVolver.Click += (_, _) =>
                {
                    Decision = DuplicadoCodigoDecision.Cancelar;
                    DialogResult = false;
                };
                btnSeguir.Click += (_, _) =>
                {
                    // In this variant, continuing always means creating a new lot. There is no
                    // option here to add to the existing stock.
                    Decision = DuplicadoCodigoDecision.CrearLote;
                    DialogResult = true;
                };

                var acciones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                acciones.Children.Add(btnVolver);
                acciones.Children.Add(btnSeguir);

                var contenido = new StackPanel { Margin = new Thickness(16) };
                contenido.Children.Add(txtMensaje);
                contenido.Children.Add(acciones);
                Content = contenido;

                // Focus starts on the safe "change the code" action.
                Loaded += (_, _) => btnVolver.Focus();
            }

            /// <summary>
            /// Three-choice variant, shown when the existing product's stock and lot count are
            /// known, together with the quantity about to be loaded.
            /// </summary>
            public DuplicadoCodigoDialog(ProductoExistenteLote existente, decimal cantidad)
            {
                Title = "Este código ya existe";
                Width = 520;
                SizeToContent = SizeToContent.Height;
                MinWidth = 440;
                ResizeMode = ResizeMode.NoResize;
                WindowStartupLocation = WindowStartupLocation.CenterOwner;
                WindowStyle = WindowStyle.ToolWindow;

                Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri("/sistemaStock;component/Modos/ModernLayout.xaml", UriKind.Relative)
                });
                SetResourceReference(FontFamilyProperty, "PriratoBodyFontFamily");

                // Amounts are formatted with "0.###" in es-AR. For example, 12.5 shows as "12,5",
                // 10 shows as "10", and at most three decimals appear.
                var culture = CultureInfo.GetCultureInfo("es-AR");
                // The lot clause appears only for more than one lot. For example, Lotes = 3
                // produces ", repartido en 3 lotes", while Lotes = 1 produces nothing.
                var lotes = existente.Lotes > 1 ? $", repartido en {existente.Lotes} lotes" : string.Empty;
                var txtMensaje = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 12),
                    Text = $"«{existente.Articulo}» ya está cargado con este código (stock actual: " +
                        $"{existente.StockTotal.ToString("0.###", culture)}{lotes}).\n" +
                        $"Vas a cargar {cantidad.ToString("0.###", culture)} unidades: podés sumarlas al producto existente o crear otro lote."
                };

                _chkPrecios = new CheckBox
                {
                    Content = new TextBlock
                    {
                        Text = "También actualizar el precio de venta y el costo del producto existente con " +
                            "los valores cargados",
                        TextWrapping = TextWrapping.Wrap
                    },
                    Margin = new Thickness(0, 0, 0, 4)
                };

                var txtAyuda = new TextBlock
                {
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 0, 0, 16),
                    Opacity = 0.7,
                    Text = "Si no la marcás, el producto conserva sus precios y su costo actuales. " +
                        "El precio se aplica a todos sus lotes; el costo, solo al lote que recibe el stock."
                };

                // Enter triggers "Sumar" because that button is IsDefault. Esc maps to btnCancelar
                // because that button is IsCancel.
                var btnSumar = new Button { Content = "Sumar al producto existente", Margin = new Thickness(2), Padding = new Thickness(12, 4, 12, 4), IsDefault = true };
                var btnNuevoLote = new Button { Content = "Crear como otro lote", Margin = new Thickness(2), Padding = new Thickness(12, 4, 12, 4) };
                var btnCancelar = new Button { Content = "Cancelar", Margin = new Thickness(2), Padding = new Thickness(12, 4, 12, 4), IsCancel = true };

                if (TryFindResource("PriratoOutlinedButtonStyle") is Style outlineStyle)
                {
                    btnNuevoLote.Style = outlineStyle;
                    btnCancelar.Style = outlineStyle;
                }

                // Both Sumar and CrearLote close with DialogResult true, so callers must read
                // Decision to tell them apart. ActualizarPrecios is meaningful alongside either
                // choice.
                btnSumar.Click += (_, _) =>
                {
                    Decision = DuplicadoCodigoDecision.Sumar;
                    DialogResult = true;
                };
                btnNuevoLote.Click += (_, _) =>
                {
                    Decision = DuplicadoCodigoDecision.CrearLote;
                    DialogResult = true;
                };
                btnCancelar.Click += (_, _) =>
                {
                    Decision = DuplicadoCodigoDecision.Cancelar;
                    DialogResult = false;
                };

                var acciones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
                acciones.Children.Add(btnSumar);
                acciones.Children.Add(btnNuevoLote);
                acciones.Children.Add(btnCancelar);

                var contenido = new StackPanel { Margin = new Thickness(16) };
                contenido.Children.Add(txtMensaje);
                contenido.Children.Add(_chkPrecios);
                contenido.Children.Add(txtAyuda);
                contenido.Children.Add(acciones);
                Content = contenido;

                Loaded += (_, _) => btnSumar.Focus();
            }
        }

        /// <summary>
        /// Bindable price-list choice. Id and Nombre are fixed at construction, and IsEnabled is
        /// always true because it is assigned only in the constructor.
        /// </summary>
        public sealed class ListaPrecioSeleccion : INotifyPropertyChanged
        {
            private bool _isSelected;

            public ListaPrecioSeleccion(int id, string nombre, bool isSelected)
            {
                Id = id;
                Nombre = nombre;
                _isSelected = isSelected;
                IsEnabled = true;
            }

            public int Id { get; }
            public string Nombre { get; }
            public bool IsEnabled { get; }
            public bool IsSelected
            {
                get => _isSelected;
                set
                {
                    // Leaves the value unchanged and raises no PropertyChanged event when the new
                    // value equals the current one. Bindings are notified only on real changes.
                    if (_isSelected == value) return;
                    _isSelected = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
                }
            }

            public event PropertyChangedEventHandler? PropertyChanged;
        }

        /// <summary>
        /// Tracks elapsed time across save steps. The owner field links back to the form that the
        /// follow-up tasks act on.
        /// </summary>
        private sealed class GuardadoEstado
        {
            public Stopwatch sw = null!;
            public long lastMs;
            public NuevoProducto owner = null!;

            /// <summary>
            /// Reads the stopwatch and stores the reading in lastMs. The stopwatch must be assigned
            /// before the first call, because the field starts as null!.
            /// </summary>
            internal void MarcarTiempo(string detail)
            {
                var actualMs = sw.ElapsedMilliseconds;
                lastMs = actualMs;
            }
        }

        /// <summary>
        /// Holds the values that the post-save tasks work from, such as the product id, barcode,
        /// size, colour, image flags and mode, together with the GuardadoEstado that leads back to
        /// the form.
        /// </summary>
        private sealed class SeguimientoGuardado
        {
            public int productoRaizSyncId;
            public List<string> archivosObsoletos = null!;
            public List<(string Url, string? ImagenPath, string? ImagenKey)> imagenesVariantesObsoletas = null!;
            public bool imagenModificada;
            public bool imagenEliminadaManualActual;
            public bool guardoFamiliaActual;
            public string codigoBarraActual = null!;
            public int productoIdActual;
            public string talleActual = null!;
            public string colorActual = null!;
            public bool isCloudModeActual;
            public GuardadoEstado guardado = null!;

            /// <summary>
            /// Queues a single "upsert" for productoRaizSyncId through the owner's database helper,
            /// with no cancellation. Any exception is caught and discarded, so the awaiting caller
            /// never sees a failure from this step.
            /// </summary>
            internal async Task EncolarSincronizacionAsync()
            {
                try
                {
                    await guardado.owner._dbHelper.QueueTiendaNubeSyncBatchAsync(new[] { productoRaizSyncId }, "upsert", default);
                }
                catch (Exception)
                {
                }
            }

            /// <summary>
            /// Runs the image cleanup steps in order inside a single try. A failure in an earlier
            /// step skips the remaining ones, and the exception is not rethrown.
            /// </summary>
            internal async Task LimpiarImagenesAsync()
            {
                try
                {
                    await guardado.owner.DescartarImagenesObsoletasAsync(archivosObsoletos, imagenesVariantesObsoletas);
                    // The deletion of the previous cloud image is driven by imagenModificada.
                    await guardado.owner.TryDeletePreviousCloudImageAsync(imagenModificada);
                    // Shared-image cleanup runs only when the image was removed by hand, the save
                    // did not store a family, and a non-blank barcode exists.
                    if (imagenEliminadaManualActual && !guardoFamiliaActual &&
                        !string.IsNullOrWhiteSpace(codigoBarraActual))
                    {
                        AppLog.Info("Stock", "EliminarImagenProducto", "Limpiando imagen compartida por CodigoBarra.", "OK", extra: new Dictionary<string, string>
                        {
                            ["ProductoId"] = productoIdActual.ToString(CultureInfo.InvariantCulture),
                            ["CodigoBarra"] = codigoBarraActual,
                            ["Talle"] = talleActual,
                            ["Color"] = colorActual
                        });
                        await guardado.owner.ClearSharedImageAsync(codigoBarraActual, talleActual, colorActual, productoIdActual);
                        // The column reset is skipped when there is no database helper or when the
                        // helper is a NullDatabaseHelper.
                        if (guardado.owner._dbHelper != null && guardado.owner._dbHelper is not NullDatabaseHelper)
                        {
                            // Cloud mode stores images as a URL plus a key, so both columns are
                            // cleared. Local mode clears only the file path.
                            if (isCloudModeActual)
                            {
                                await guardado.owner._dbHelper.ExecuteAsync(
                                    "UPDATE Productos SET ImagenUrl = NULL, ImagenKey = NULL WHERE Id = @Id",
                                    new { Id = productoIdActual }, default, "Guardar_Click");
                            }
                            else
                            {
                                await guardado.owner._dbHelper.ExecuteAsync(
                                    "UPDATE Productos SET ImagenPath = NULL WHERE Id = @Id",
                                    new { Id = productoIdActual }, default, "Guardar_Click");
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Parameters for finding an image already used by another product with the same barcode.
        /// On a match, the image is applied to the owner form's image fields.
        /// </summary>
        private sealed class ImagenCompartidaContexto
        {
            public NuevoProducto owner = null!;
            public string codigoBarra = null!;
            public string talle = null!;
            public string color = null!;
            public int excludeId;
            public CancellationToken cancellationToken;

            /// <summary>
            /// Returns true and replaces the owner's image fields when a shared image is found.
            /// matchTalleColor is passed on to the lookup to control whether size and colour must
            /// also match.
            /// </summary>
            internal async Task<bool> TryUsarImagenCompartidaAsync(bool matchTalleColor)
            {
                // In cloud mode, only a URL is adopted. The local path and key are cleared so that
                // only one image source stays set.
                if (owner.IsCloudMode)
                {
                    var imageUrl = await owner._dbHelper.GetSharedImageUrlAsync(codigoBarra,
                        talle, color, excludeId, matchTalleColor, cancellationToken);
                    if (!string.IsNullOrWhiteSpace(imageUrl))
                    {
                        owner._imagenUrl = imageUrl;
                        owner._imagenPath = null;
                        owner._imagenKey = null;
                        return true;
                    }

                    return false;
                }

                var resultado = await owner._dbHelper.GetSharedImagePathAsync(codigoBarra,
                    talle, color, excludeId, matchTalleColor, cancellationToken);
                if (string.IsNullOrWhiteSpace(resultado))
                {
                    return false;
                }

                var path = resultado;
                // A relative path, or one that does not exist on disk, is passed through
                // Producto's ImagenPath property and read back. If that getter returns null, the
                // raw value is kept.
                if (!System.IO.Path.IsPathRooted(path) || !File.Exists(path))
                {
                    var tmpMapper = new Producto();
                    tmpMapper.ImagenPath = resultado;
                    path = tmpMapper.ImagenPath ?? path;
                }

                // In local mode, the path becomes the single image source, and the URL and key are
                // cleared.
                owner._imagenPath = path;
                owner._imagenUrl = null;
                owner._imagenKey = null;
                return true;
            }
        }
    }
}
