/*
 * A WPF control that loads price lists from the database into a grid when it is loaded, marks them
 * dirty when tracked fields change, and saves them on the Save button or automatically when it
 * unloads or is hidden with pending changes. Each row item gets a PropertyChanged handler,
 * attached through the collection's CollectionChanged event and again by explicit attach and
 * detach calls around bulk rebuilds. While a load or restore runs, the _cargando flag makes edits,
 * loads and saves do nothing. Applying a list rewrites one product price column from another by a
 * percentage and then queues every product for sync in the background.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;

namespace sistemaStock.Ventanas
{
    public partial class ListasPreciosControl : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Pairs a boolean with the symbol shown for it; SignOptions maps true to "+" and false to
        /// "-".
        /// </summary>
        public sealed class SignOption
        {
            public SignOption(bool value, string display)
            {
                Value = value;
                Display = display;
            }

            public bool Value { get; }
            public string Display { get; }
        }

        public IReadOnlyList<SignOption> SignOptions { get; } = new[]
        {
            new SignOption(true, "+"),
            new SignOption(false, "-")
        };

        private readonly IDatabaseHelper _dbHelper;
        private readonly ConnectionMonitor? _connectionMonitor;
        /// <summary>
        /// Set while the collection is rebuilt; while true, property events are ignored and
        /// CargarListasAsync and GuardarListasAsync return at once.
        /// </summary>
        private bool _cargando;
        /// <summary>
        /// Set by edits to tracked fields and cleared after a successful load, restore or save; the
        /// unload, hide and apply paths read it to decide whether to save first.
        /// </summary>
        private bool _hasChanges;
        private ListCollectionView? _listasComboView;
        private List<ListaPrecio> _snapshot = new();

        public ObservableCollection<ListaPrecio> Listas { get; } = new();

        /// <summary>
        /// The view is created on first access and the same instance is returned afterwards.
        /// </summary>
        public ICollectionView ListasComboView =>
            _listasComboView ?? (_listasComboView = new ListCollectionView(Listas));

        public ListasPreciosControl()
        {
            InitializeComponent();
            DataContext = this;

            // If resolving the helper throws, NullDatabaseHelper is used instead, so the control
            // can still be constructed.
            try
            {
                _dbHelper = App.ServiceProvider.GetRequiredService<IDatabaseHelper>();
            }
            catch (Exception)
            {
                _dbHelper = new NullDatabaseHelper();
            }

            // GetService returns null when the monitor is not registered, so the monitor is
            // optional.
            _connectionMonitor = App.ServiceProvider.GetService<ConnectionMonitor>();
            _connectionMonitor?.BindToControl(this);
            // With this handler in place, each Add attaches the row handler and each Remove
            // detaches it.
            Listas.CollectionChanged += Listas_CollectionChanged;

            Loaded += async (_, __) => await CargarListasAsync();
            // Saves silently, with showMessage false, so errors during unload or hide are only
            // logged.
            Unloaded += async (_, __) =>
            {
                if (_hasChanges)
                {
                    await GuardarListasAsync(showMessage: false);
                }
            };
            IsVisibleChanged += async (_, e) =>
            {
                if (e.NewValue is bool visible && !visible && _hasChanges)
                {
                    await GuardarListasAsync(showMessage: false);
                }
            };
        }

        private async Task CargarListasAsync()
        {
            // Prevents a second load from overlapping the first, for example when Loaded fires
            // again.
            if (_cargando) return;
            _cargando = true;
            try
            {
                var listas = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                    _dbHelper,
                    (db, ct) => db.GetListasPreciosAsync(ct),
                    "ListasPreciosControl.Cargar");
                // Clear raises a Reset event whose OldItems is null, so the CollectionChanged
                // handler cannot unhook the old items; they are detached here first.
                DetachListaHandlers(Listas);
                Listas.Clear();
                foreach (var lista in listas)
                {
                    Listas.Add(lista);
                }

                _snapshot = listas.Select(CloneLista).ToList();
                _hasChanges = false;
                // The Add calls above already attached handlers; AttachListaHandlers removes
                // before adding, so no item ends up subscribed twice.
                AttachListaHandlers(Listas);
            }
            catch (Exception)
            {
                CustomMessageBox.Show("No se pudieron cargar las listas de precios.", "Listas de precios",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _cargando = false;
            }
        }

        /// <summary>
        /// Copies the stored fields into a new instance so the snapshot shares no objects with the
        /// rows in the grid.
        /// </summary>
        private static ListaPrecio CloneLista(ListaPrecio lista)
        {
            return new ListaPrecio
            {
                Id = lista.Id,
                Nombre = lista.Nombre,
                BaseListId = lista.BaseListId,
                Porcentaje = lista.Porcentaje,
                EsIncremento = lista.EsIncremento,
                Activa = lista.Activa,
                Orden = lista.Orden,
                FechaMod = lista.FechaMod
            };
        }

        private async void BtnGuardar_Click(object sender, RoutedEventArgs e)
        {
            await GuardarListasAsync(showMessage: true);
        }

        private async void BtnRestablecer_Click(object sender, RoutedEventArgs e)
        {
            // Finishes any open grid edit before the collection can be replaced.
            CommitEdits();
            if (CustomMessageBox.Show("¿Restablecer las listas de precios a los valores por defecto?",
                    "Restablecer listas de precios", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // Setting this flag blocks the automatic saves triggered by unload or hide while
                // the defaults are written.
                _cargando = true;
                var defaults = PrecioListaHelper.BuildDefaultListas().Select(CloneLista).ToList();
                DetachListaHandlers(Listas);
                Listas.Clear();
                foreach (var lista in defaults)
                {
                    Listas.Add(lista);
                }
                AttachListaHandlers(Listas);
                // Saves directly rather than through GuardarListasAsync, which would return at
                // once because _cargando is set.
                await _dbHelper.SaveListasPreciosAsync(Listas);
                _snapshot = Listas.Select(CloneLista).ToList();
                _hasChanges = false;
                CustomMessageBox.Show("Listas de precios restablecidas.", "Listas de precios", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppLog.Error("Ajustes", "RestablecerListasPrecios", "Error al restablecer listas de precios.", ex, "FALLA");
                CustomMessageBox.Show("No se pudieron restablecer las listas de precios.", "Listas de precios", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                _cargando = false;
                // Runs on both success and failure; attaching again is harmless because each item
                // is unsubscribed before it is subscribed.
                AttachListaHandlers(Listas);
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Keeps each item's subscription in step with Add, Remove and Replace; Reset carries no
        /// OldItems, which is why bulk clears detach explicitly.
        /// </summary>
        private void Listas_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.OldItems != null)
            {
                foreach (ListaPrecio vm in e.OldItems)
                {
                    vm.PropertyChanged -= ListaPrecio_PropertyChanged;
                }
            }

            if (e.NewItems != null)
            {
                foreach (ListaPrecio vm in e.NewItems)
                {
                    vm.PropertyChanged += ListaPrecio_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// Removing before adding means repeated calls leave exactly one handler per item.
        /// </summary>
        private void AttachListaHandlers(IEnumerable<ListaPrecio> listas)
        {
            foreach (var lista in listas)
            {
                lista.PropertyChanged -= ListaPrecio_PropertyChanged;
                lista.PropertyChanged += ListaPrecio_PropertyChanged;
            }
        }

        private void DetachListaHandlers(IEnumerable<ListaPrecio> listas)
        {
            foreach (var lista in listas)
            {
                lista.PropertyChanged -= ListaPrecio_PropertyChanged;
            }
        }

        /// <summary>
        /// Only the listed properties mark changes, so stamping FechaMod during a save does not
        /// make the lists dirty again.
        /// </summary>
        private void ListaPrecio_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (_cargando) return;
            if (e.PropertyName is nameof(ListaPrecio.Activa)
                or nameof(ListaPrecio.BaseListId)
                or nameof(ListaPrecio.Porcentaje)
                or nameof(ListaPrecio.PorcentajeValor)
                or nameof(ListaPrecio.EsIncremento)
                or nameof(ListaPrecio.Nombre))
            {
                _hasChanges = true;
            }
        }

        private async void BtnAplicarLista_Click(object sender, RoutedEventArgs e)
        {
            // The clicked button's DataContext is the grid row's ListaPrecio.
            if (sender is not Button { DataContext: ListaPrecio lista })
            {
                return;
            }

            CommitEdits();
            // Builds the name used in messages; a blank name with Id 7 becomes "Lista 7".
            var nombreLista = string.IsNullOrWhiteSpace(lista.Nombre) ? $"Lista {lista.Id}" : lista.Nombre.Trim();
            // Stops before any change when the percentage would leave prices at zero or below;
            // with the formula below, -100 turns a base of 200 into 0.
            if (!PrecioRedondeo.PorcentajeDejaPrecioPositivo(lista.Porcentaje))
            {
                CustomMessageBox.Show(
                    $"El porcentaje de \"{nombreLista}\" dejaría todos los precios en cero o negativos. " +
                    "Ingresá un descuento menor a 100% y volvé a aplicar; no se cambió ningún precio.",
                    "Aplicar lista de precios", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var confirm = CustomMessageBox.Show(
                $"¿Aplicar la configuración de \"{nombreLista}\" a todos los productos?\nEsto sobrescribirá los precios existentes de esa lista.",
                "Aplicar lista de precios",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
            {
                return;
            }

            // Saves pending edits first so the stored list settings match the values being
            // applied.
            if (_hasChanges)
            {
                await GuardarListasAsync(showMessage: false);
            }

            // A list with no base falls back to list 1.
            var baseListId = lista.BaseListId ?? 1;
            var baseColumn = PrecioListaHelper.GetColumnName(baseListId);
            var targetColumn = PrecioListaHelper.GetColumnName(lista.Id);
            // Column names come from PrecioListaHelper and the percentage is passed as a
            // parameter. With a base of 150, a Porcentaje of 20 gives 180.00 and -10 gives 135.00,
            // so the sign comes from Porcentaje itself. Products whose base is 0 or less are left
            // as they are.
            var sql = $@"UPDATE Productos
                            SET {targetColumn} = ROUND(({baseColumn}) * (1 + (@Porcentaje / 100.0)), 2)
                            WHERE {baseColumn} > 0;";
            try
            {
                // Disables the whole control so the update cannot be started again while it runs.
                IsEnabled = false;
                await _dbHelper.ExecuteAsync(sql, new
                {
                    Porcentaje = lista.Porcentaje
                });
                // Failures while reading ids or queueing sync are swallowed so they do not turn a
                // successful price update into an error message.
                try
                {
                    var allIds = await CloudOfflineUiFallbackHelper.ExecuteReadAsync(
                        _dbHelper,
                        (db, ct) => db.QueryAsync<int>("SELECT Id FROM Productos", null, ct),
                        "ListasPreciosControl.ObtenerProductosParaSync");
                    if (allIds.Any())
                    {
                        // Runs on the thread pool without being awaited and queues every product
                        // id, not only those whose price changed.
                        _ = Task.Run(async () =>
                        {
                            try
                            {
                                await _dbHelper.QueueTiendaNubeSyncBatchAsync(allIds, "upsert");
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }

                }
                catch (Exception)
                {
                }
                AppLog.Info("Ajustes", "AplicarListaPrecios", $"Aplicada lista {lista.Id}.", "OK",
                    extra: new Dictionary<string, string?>
                    {
                        ["ListaId"] = lista.Id.ToString(),
                        ["BaseListId"] = baseListId.ToString(),
                        ["Porcentaje"] = lista.Porcentaje.ToString()
                    });
                CustomMessageBox.Show("Precios aplicados a los productos.", "Listas de precios", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                AppLog.Error("Ajustes", "AplicarListaPrecios", "Error al aplicar lista de precios.", ex, "FALLA", extra: new Dictionary<string, string?>
                {
                    ["ListaId"] = lista.Id.ToString()
                });
                CustomMessageBox.Show("No se pudieron aplicar los precios a los productos.", "Listas de precios", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Re-enables the control whether the update succeeded or failed.
                IsEnabled = true;
            }
        }

        /// <summary>
        /// Commits the cell and then the row so a value still in an open editor reaches the bound
        /// item before it is saved or applied.
        /// </summary>
        private void CommitEdits()
        {
            GridListas?.CommitEdit(DataGridEditingUnit.Cell, true);
            GridListas?.CommitEdit(DataGridEditingUnit.Row, true);
        }

        private async Task GuardarListasAsync(bool showMessage)
        {
            // Returns without saving while a load or restore is rebuilding the collection.
            if (_cargando) return;
            try
            {
                CommitEdits();
                foreach (var lista in Listas)
                {
                    // Every list is stamped with the current time, including lists that were not
                    // edited.
                    lista.FechaMod = DateTime.Now;
                }
                await _dbHelper.SaveListasPreciosAsync(Listas);
                _snapshot = Listas.Select(CloneLista).ToList();
                // Cleared only on success; after a failure _hasChanges stays true, so the next
                // unload, hide or apply tries to save again.
                _hasChanges = false;
                AppLog.Info("Ajustes", "GuardarListasPrecios", "Listas de precios guardadas.", "OK");
                if (showMessage)
                {
                    CustomMessageBox.Show("Listas de precios guardadas.", "Listas de precios", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                AppLog.Error("Ajustes", "GuardarListasPrecios", "Error al guardar listas de precios.", ex, "FALLA");
                if (showMessage)
                {
                    CustomMessageBox.Show("No se pudieron guardar las listas de precios.", "Listas de precios", MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
        }
    }
}
