using System;
using System.Text;
using sistemaStock.Ventanas;

namespace sistemaStock.Helpers
{
    // Avisa que quedaron comprobantes fiscales sin confirmar con AFIP o rechazados,
    // una sola vez por cada resumen distinto.
    internal static class AfipRevisionAviso
    {
        // Último resumen ya avisado: el mismo resumen no se muestra dos veces.
        private static string? ultimoResumenAvisado;

        internal static async System.Threading.Tasks.Task MostrarSiCorrespondeAsync(string resumen)
        {
            if (string.IsNullOrWhiteSpace(resumen)) return;
            try
            {
                // Comprueba, marca el aviso y muestra el modal en el hilo de la ventana.
                // Si ya se avisó por este resumen, o no hay ventana principal cargada,
                // no hace nada.
                var app = System.Windows.Application.Current;
                // Without an application or dispatcher, as in tests, nothing is shown.
                if (app?.Dispatcher == null) return;
                await app.Dispatcher.InvokeAsync(() =>
                {
                    // The check and the write run on the dispatcher thread, so two calls with the
                    // same summary cannot both get past this point.
                    if (string.Equals(System.Threading.Volatile.Read(ref ultimoResumenAvisado), resumen, StringComparison.Ordinal)) return;

                    if (System.Windows.Application.Current?.MainWindow is not MainWindow main || !main.IsLoaded)
                        return;

                    // Marked before the dialog opens, so a dialog that fails still counts as shown
                    // for this summary.
                    System.Threading.Volatile.Write(ref ultimoResumenAvisado, resumen);
                    // El modal corre sin esperarlo.
                    _ = MostrarDialogoAsync(main, resumen);
                }).Task.ConfigureAwait(false);
            }
            catch (Exception)
            {
                // Un aviso que no abre no debe tumbar el arranque.
            }
        }

        private static async System.Threading.Tasks.Task MostrarDialogoAsync(MainWindow main, string resumen)
        {
            var sb = new StringBuilder();
            sb.AppendLine(resumen);
            sb.AppendLine();
            sb.Append("Podés verlos ahora mismo en Informes → Historial con el filtro ya aplicado.");

            var pulso = CustomMessageBox.ShowStackedOptions(
                sb.ToString(),
                "Comprobantes fiscales a revisar",
                190,
                "Ver comprobantes",
                "Más tarde");
            // Index 0 is the first option, "Ver comprobantes"; "Más tarde" or closing the dialog
            // does nothing.
            if (pulso == 0)
                await main.MostrarComprobantesConProblemaFiscalAsync();
        }
    }
}
