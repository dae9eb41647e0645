/*
 * Undoes the most recent Excel import recorded for the current database. It loads the latest
 * ledger for the connection string, asks the undo service for a preview and, after confirmation,
 * applies the undo and reports what changed. A ledger is deleted from the store only once it has
 * no pending work, so a partial undo can be retried. Any failure is logged and shown, and the
 * method then reports that nothing changed.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using sistemaStock.Helpers;
using sistemaStock.Services;

namespace sistemaStock.Ventanas
{
    /// <summary>
    /// Deshacer la última importación de Excel de esta base: muestra lo que se va a deshacer, pide
    /// confirmación, lo aplica y cuenta el resultado.
    /// </summary>
    internal static class ImportUndoUi
    {
        /// <returns>true si se deshizo algún cambio (hay que recargar el listado).</returns>
        public static async Task<bool> RunAsync(Window? owner, IDatabaseHelper db)
        {
            // Ledgers are looked up by connection string, so an import made on a different
            // database is never offered here.
            var ledger = ImportUndoStore.Latest(db.GetConnectionString());
            if (ledger == null)
            {
                CustomMessageBox.ShowInfo("No hay ninguna importación para deshacer.", "Deshacer importación");
                return false;
            }

            var service = new ImportUndoService(db);
            try
            {
                var preview = await service.PreviewAsync(ledger);
                if (preview.NothingToDo)
                {
                    CustomMessageBox.ShowInfo(preview.Describe(), "Deshacer importación");
                    // Even when the preview shows nothing to undo, a ledger that still has pending
                    // work is kept.
                    if (!ledger.HasPendingWork)
                        ImportUndoStore.Remove(ledger);
                    return false;
                }

                // Example: a file named precios.xlsx adds " de «precios.xlsx»" to the question;
                // without a name nothing is added.
                var archivo = string.IsNullOrWhiteSpace(ledger.FileName) ? string.Empty : $" de «{ledger.FileName}»";
                if (CustomMessageBox.Show(
                        $"¿Deshacer la importación{archivo}?\n\n{preview.Describe()}",
                        "Deshacer importación",
                        MessageBoxButton.YesNo,
                        MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return false;
                }

                var report = await service.UndoAsync(ledger);
                if (!ledger.HasPendingWork)
                    ImportUndoStore.Remove(ledger);

                CustomMessageBox.ShowInfo(report.Describe(), "Deshacer importación");
                // Returns true only when the report shows that something was undone, which tells
                // the caller to reload the list.
                return !report.NothingToDo;
            }
            catch (Exception ex)
            {
                // The ledger is not removed on failure, so the same import can be retried.
                AppLog.Error("Stock", "DeshacerImportacion", "No se pudo deshacer la importación.", ex, "FALLA",
                    extra: new Dictionary<string, string> { ["Archivo"] = ledger.FileName ?? string.Empty });
                CustomMessageBox.Show("No se pudo deshacer la importación: " + ex.Message, "Deshacer importación",
                    MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }
        }
    }
}
