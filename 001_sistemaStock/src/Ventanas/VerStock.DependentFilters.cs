using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    public partial class VerStock : UserControl
    {
        #region Async Filters Loading

        /// <summary>
        /// Carga asíncrona de filtros en background.
        /// Consulta la base de datos para obtener elementos distintos (categorías, proveedores).
        /// Utiliza CancellationToken para evitar cargar datos obsoletos si el stock se actualiza.
        /// </summary>
        private async Task LoadDependentFiltersAsync()
        {
            // Skips while the control is not yet loaded or still initializing, so filter combos
            // are never filled before their first build.
            if (!_isControlLoaded || _initializing)
                return;

            try
            {
                // Cancels any earlier load first, so only the newest request can write the cached
                // lists; a late result from an older call is dropped.
                _dependentFilterCts?.Cancel();
                _dependentFilterCts?.Dispose();
            }
            catch { }
            var cts = new CancellationTokenSource();
            // Ownership token: the finally block only clears this field if it still holds this
            // call's source, so a newer load's source is left in place.
            _dependentFilterCts = cts;
            var ct = cts.Token;

            try
            {
                // If the instance helper is missing, resolve one from App for background queries.
                if (_dbHelper == null || _dbHelper is NullDatabaseHelper)
                {
                    var resolved = App.ServiceProvider?.GetService<IDatabaseHelper>();
                    if (resolved != null)
                    {
                        _dbHelper = CreateStockDatabaseHelper(resolved);
                    }
                }
                IDatabaseHelper db = _dbHelper ?? new NullDatabaseHelper();

                // Each query leaves out its own filter: suppliers are listed under the chosen
                // category and variants but any supplier, so picking one supplier does not shrink
                // its own combo to a single entry.
                var taskProvs = db.GetStockExportItemsAsync(BuildFilterOptionsQuery(_filterCategoria, null, _filterVariante1, _filterVariante2), ct);
                var taskCats = db.GetStockExportItemsAsync(BuildFilterOptionsQuery(null, _filterProveedor, _filterVariante1, _filterVariante2), ct);

                await Task.WhenAll(taskProvs, taskCats);

                // If this operation was cancelled while awaiting, stop applying results.
                ct.ThrowIfCancellationRequested();

                // Results are read only after the cancellation check above, so stale lists never
                // replace newer ones.
                _cachedProveedores = BuildDistinctFilterValues(taskProvs.Result, p => p.NombreProveedor);
                _cachedCategorias = BuildDistinctFilterValues(taskCats.Result, p => p.Categoria);

                // Preserve existing filter selections. Only repopulate combos so
                // previously chosen filters remain applied when background loads finish.
                CargarCombosFiltros();
            }
            catch (OperationCanceledException)
            {
                // Cancelled — ignore
            }
            catch (Exception)
            {
                // Background load failed — UI remains usable.
            }
            finally
            {
                // A newer call may already have replaced the field; clearing it then would lose
                // that call's source.
                if (_dependentFilterCts == cts) _dependentFilterCts = null;
                cts.Dispose();
            }
        }

        #endregion
    }
}
