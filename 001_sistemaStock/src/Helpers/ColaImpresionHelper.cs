using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Cola de impresión de WINDOWS, no del sistema. Cuando se manda a imprimir y la
    /// impresora no responde, el trabajo queda ahí. Al prender la impresora después,
    /// Windows lo imprime solo y la hoja puede salir a medio hacer, con las primeras
    /// líneas ilegibles.
    ///
    /// Eso no lo puede arreglar el programa que imprime, porque el trabajo ya está
    /// afuera. Los únicos arreglos son: descartar esos trabajos viejos antes de
    /// enviar uno nuevo, y avisarle al usuario qué hacer y por qué se perdió.
    /// </summary>
    internal sealed record ResumenColaImpresion(
        string Impresora,
        bool SinConexion,
        bool EnError,
        bool EnPausa,
        IReadOnlyList<TrabajoColaImpresion> Trabajos)
    {
        /// <summary>Cantidad de trabajos esperando en la cola.</summary>
        internal int Pendientes => Trabajos.Count;

        /// <summary>La impresora está sin conexión o en pausa: lo que se le mande queda esperando en la cola.</summary>
        internal bool NoPuedeImprimir => SinConexion || EnPausa;
    }

    internal static class ColaImpresionHelper
    {
        /// <summary>
        /// Un trabajo recién enviado también está en la cola mientras se procesa, y si se mirara
        /// asi no mas quedaría marcado como sospechoso. Por eso solo se consideran viejos los que
        /// tienen un rato, así distinguimos los enganchados de los que se están procesando.
        /// </summary>
        internal static readonly TimeSpan AntiguedadMinimaParaDescartar = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Un trabajo es viejo si se envió con holgura suficiente ANTES de ahora. Separado de
        /// lo demás porque es la regla que decide si un comprobante se pierde, y conviene poder
        /// probarla con fechas fabricadas -"hace una hora"- sin tener que esperar una hora.
        /// </summary>
        internal static bool EsTrabajoViejo(DateTime enviado, DateTime ahora, TimeSpan antiguedadMinima)
            => enviado != DateTime.MinValue && ahora - enviado >= antiguedadMinima;

        /// <summary>
        /// This is the same rule as EsTrabajoViejo with the fixed 5-minute threshold. For example,
        /// a job sent at 10:00 is discarded from 10:05 onward, but not at 10:04:59.
        /// </summary>
        internal static bool DebeDescartarse(TrabajoColaImpresion trabajo, DateTime ahora)
            => EsTrabajoViejo(trabajo.Enviado, ahora, AntiguedadMinimaParaDescartar);

        /// <summary>Trabajos viejos que hoy quedarían a medias si se enviara un comprobante; son los que se descartan antes de hacerlo.</summary>
        internal static IReadOnlyList<TrabajoColaImpresion> TrabajosViejos(ResumenColaImpresion resumen, DateTime ahora)
            => resumen.Trabajos.Where(trabajo => DebeDescartarse(trabajo, ahora)).ToArray();

        /// <summary>
        /// Mira qué tiene en la cola Windows para la impresora indicada. Devuelve null si no da
        /// mirarla: la impresora no existe o el servicio de cola falló. Que no se pueda mirar
        /// no tiene que impedir imprimir, por eso nunca lanza.
        /// </summary>
        internal static ResumenColaImpresion? Inspeccionar(string? impresora)
        {
            if (string.IsNullOrWhiteSpace(impresora))
                return null;

            try
            {
                using LocalPrintServer servidor = new LocalPrintServer();
                using PrintQueue cola = servidor.GetPrintQueue(impresora.Trim());
                cola.Refresh();

                // Each job is copied into a plain record, so the summary keeps no reference to the
                // queue or job objects, which are disposed when this method returns.
                TrabajoColaImpresion[] trabajos = cola.GetPrintJobInfoCollection()
                    .Select(job => new TrabajoColaImpresion(
                        job.JobName ?? string.Empty,
                        job.TimeJobSubmitted,
                        DescribirEstado(job),
                        job.IsInError || job.JobStatus.HasFlag(PrintJobStatus.Error)))
                    .ToArray();

                // The IsOffline property and the status flags are OR-ed together, so the printer
                // counts as offline if any one of them says so.
                bool sinConexion = cola.IsOffline
                                   || cola.QueueStatus.HasFlag(PrintQueueStatus.Offline)
                                   || cola.QueueStatus.HasFlag(PrintQueueStatus.NotAvailable);
                // Paper out, paper problems and user intervention are grouped under error. They
                // lead to a warning but never to a cancel, because only offline or paused counts
                // as stuck.
                bool enError = cola.IsInError
                               || cola.QueueStatus.HasFlag(PrintQueueStatus.Error)
                               || cola.QueueStatus.HasFlag(PrintQueueStatus.PaperOut)
                               || cola.QueueStatus.HasFlag(PrintQueueStatus.PaperProblem)
                               || cola.QueueStatus.HasFlag(PrintQueueStatus.UserIntervention);

                // The name is trimmed here as well as in GetPrintQueue, so the Impresora shown in
                // messages matches the queue that was actually read.
                return new ResumenColaImpresion(impresora.Trim(), sinConexion, enError, cola.IsPaused, trabajos);
            }
            catch (Exception)
            {
                // Any failure gives null, the same as having no printer name. Callers cannot tell
                // "no printer" from "queue unreadable", and in both cases printing goes ahead.
                return null;
            }
        }

        /// <summary>
        /// Cancela en Windows los trabajos de la impresora que llevan un rato encolados
        /// (ver <see cref="AntiguedadMinimaParaDescartar"/>) respecto de <paramref name="ahora"/>.
        /// Uno recién enviado puede estar todavía procesándose, por eso no se toca.
        /// Devuelve cuántos se cancelaron.
        /// </summary>
        internal static int DescartarViejos(string? impresora, DateTime ahora)
        {
            if (string.IsNullOrWhiteSpace(impresora))
                return 0;

            int descartados = 0;
            try
            {
                using LocalPrintServer servidor = new LocalPrintServer();
                using PrintQueue cola = servidor.GetPrintQueue(impresora.Trim());
                cola.Refresh();

                foreach (PrintSystemJobInfo job in cola.GetPrintJobInfoCollection())
                {
                    // The age check works on the live job info, not on a ResumenColaImpresion.
                    // Jobs are judged again at cancel time, so one that left the queue meanwhile
                    // is simply not listed.
                    if (EsTrabajoViejo(job.TimeJobSubmitted, ahora, AntiguedadMinimaParaDescartar))
                    {
                        try
                        {
                            job.Cancel();
                            // The counter only goes up after Cancel returns. Jobs whose cancel
                            // throws are left out of the returned count.
                            descartados++;
                        }
                        catch (Exception)
                        {
                            // Si uno no se puede cancelar, se sigue con los demás.
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Si no se puede mirar la cola no se puede descartar; la impresión sigue igual.
            }

            return descartados;
        }

        /// <summary>
        /// El trabajo recién mandado está atascado si la impresora está sin conexión o en
        /// pausa: no va a poder imprimirse, y lo único que queda es que Windows lo complete solo
        /// cuando se prenda la impresora, que es justamente lo que se quiere evitar.
        /// </summary>
        internal static bool DebeCancelarTrabajoAtascado(ResumenColaImpresion resumen)
            => resumen.NoPuedeImprimir;

        /// <summary>
        /// La impresora reporta un error, o el trabajo con ese nombre quedó con error:
        /// hay que avisarle al usuario.
        /// </summary>
        internal static bool DebeAvisarTrabajoConError(ResumenColaImpresion resumen, string nombreDocumento)
            => resumen.EnError || resumen.Trabajos.Any(trabajo => string.Equals(trabajo.Nombre, nombreDocumento, StringComparison.Ordinal) && trabajo.EnError);

        /// <summary>
        /// Cancela en Windows los trabajos de la impresora que tienen este nombre de documento.
        /// Devuelve cuántos se cancelaron.
        /// </summary>
        internal static int DescartarPorNombre(string impresora, string nombreDocumento)
        {
            int descartados = 0;
            try
            {
                using LocalPrintServer servidor = new LocalPrintServer();
                using PrintQueue cola = servidor.GetPrintQueue(impresora.Trim());
                cola.Refresh();

                foreach (PrintSystemJobInfo job in cola.GetPrintJobInfoCollection())
                {
                    // Names are compared ordinal and case-sensitive. Every job with this exact
                    // name is cancelled, including older duplicates with the same document name.
                    if (string.Equals(job.JobName, nombreDocumento, StringComparison.Ordinal))
                    {
                        try
                        {
                            job.Cancel();
                            descartados++;
                        }
                        catch (Exception)
                        {
                            // Si uno no se puede cancelar, se sigue con los demás.
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Si no se puede mirar la cola no se puede corregir, y la impresión se hizo igual.
            }

            return descartados;
        }

        /// <summary>
        /// Vigila la cola en segundo plano sin bloquear UI ni impresión.
        /// Se usa despues de enviar un trabajo: lo mira hasta 6 veces, cada 1,5 segundos.
        /// Si el trabajo sale de la cola, no hace nada. Si sigue ahí al final:
        /// - si la impresora está sin conexión o en pausa, lo cancela y avisa;
        /// - si hay un error, avisa y lo deja en cola.
        /// </summary>
        internal static void VigilarTrabajoEnviado(string impresora, string nombreDocumento, Action<string> avisar)
        {
            if (string.IsNullOrWhiteSpace(impresora) || string.IsNullOrWhiteSpace(nombreDocumento))
                return;

            // This runs fire-and-forget on the thread pool. The avisar callback is invoked from a
            // background thread, so the caller must marshal it to the UI thread itself.
            _ = Task.Run(async () =>
            {
                try
                {
                    for (int intento = 1; intento <= 6; intento++)
                    {
                        // The delay comes before each check, so the first look is at 1.5 s. The
                        // final verdict is reached after about 9 s (6 × 1.5 s) plus the time spent
                        // inspecting.
                        await Task.Delay(1500).ConfigureAwait(false);

                        ResumenColaImpresion? resumen = Inspeccionar(impresora);
                        // If the queue cannot be read at any point, watching stops without a
                        // warning.
                        if (resumen == null)
                            return;

                        bool trabajoTodaviaEnCola = resumen.Trabajos.Any(trabajo => string.Equals(trabajo.Nombre, nombreDocumento, StringComparison.Ordinal));
                        // If the job has left the queue, it counts as printed or handed off, so
                        // nothing is reported.
                        if (!trabajoTodaviaEnCola)
                            return;

                        // Intermediate attempts only check whether the job has left. Cancelling or
                        // warning happens only on the sixth attempt, so a slow but working printer
                        // is left alone.
                        if (intento >= 6)
                        {
                            if (DebeCancelarTrabajoAtascado(resumen))
                            {
                                int cancelados = DescartarPorNombre(impresora, nombreDocumento);
                                // If nothing could be cancelled (the job may have just left, or
                                // the cancel failed), no message is shown. The user is only told
                                // that the job was discarded when it really was.
                                if (cancelados == 0)
                                    return;

                                // DebeCancelarTrabajoAtascado is true only when offline or paused,
                                // so the last branch, "reporta un error", is not reached from
                                // here.
                                string motivo = resumen.SinConexion
                                    ? "esta sin conexion"
                                    : resumen.EnPausa
                                        ? "esta en pausa"
                                        : "reporta un error";
                                avisar($"El comprobante no se imprimió: la impresora \"{resumen.Impresora}\" {motivo}. " +
                                       "Se descartó el trabajo para que Windows no lo imprima solo al reiniciar. Encendé la impresora y volvé a imprimirlo desde el sistema.");
                                return;
                            }

                            // On error the job stays in the queue. The check matches this
                            // document's name or a printer-wide error.
                            if (DebeAvisarTrabajoConError(resumen, nombreDocumento))
                            {
                                avisar($"El comprobante no se imprimió: la impresora \"{resumen.Impresora}\" reporta un error y el trabajo quedó en la cola. " +
                                       "Revisá que esté encendida, con papel y conectada; después volvé a imprimirlo desde el sistema.");
                            }
                            return;
                        }
                    }
                }
                catch (Exception)
                {
                    // Esto es solo un control extra. No tiene que molestar ni frenar la impresión.
                }
            });
        }

        private static string DescribirEstado(PrintSystemJobInfo job)
        {
            if (job.IsInError || job.JobStatus.HasFlag(PrintJobStatus.Error))
                return "Error";
            if (job.IsPrinting || job.JobStatus.HasFlag(PrintJobStatus.Printing))
                return "Imprimiendo";
            if (job.IsPaused || job.JobStatus.HasFlag(PrintJobStatus.Paused))
                return "En pausa";
            if (job.IsBlocked || job.JobStatus.HasFlag(PrintJobStatus.Blocked))
                return "Bloqueado";
            return "En cola";
        }

        /// <summary>
        /// Texto que se le muestra al usuario cuando hay trabajos viejos. Le explica qué pasó y
        /// le pregunta si se descartan.
        /// </summary>
        internal static string DescribirParaElUsuario(ResumenColaImpresion resumen, IReadOnlyList<TrabajoColaImpresion> viejos)
        {
            if (viejos.Count == 0)
                return string.Empty;

            // A job with no submit time carries DateTime.MinValue. It wins Min, so the message
            // says "sin fecha" even if other jobs do have dates.
            DateTime masViejo = viejos.Min(trabajo => trabajo.Enviado);
            string cuando = masViejo == DateTime.MinValue
                ? "sin fecha"
                : masViejo.ToString("dd/MM HH:mm");

            string motivo = resumen.SinConexion
                ? " Esta sin conexion y los guarda para despues."
                : string.Empty;

            return $"La impresora \"{resumen.Impresora}\" tiene {(viejos.Count == 1 ? "1 trabajo pendiente" : viejos.Count + " trabajos pendientes")} " +
                   $"de una sesion anterior (el mas viejo, del {cuando}).{motivo}\n\n" +
                   "Windows los reimprime solo cuando se reinicia la PC o la impresora, y si la transmision se corta a mitad puede salir una hoja con las primeras lineas ilegibles.\n\n" +
                   "¿Los descartamos? (Si la impresora esta sin conexion, conviene encenderla y descartarlos igual: se pueden reimprimir desde el sistema.)";
        }
    }
}
