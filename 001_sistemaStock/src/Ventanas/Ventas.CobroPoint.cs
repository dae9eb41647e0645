/*
 * Charges a sale through a Mercado Pago Point reader or the Mercado Pago QR window, working with a
 * shared checkout coordinator keyed by operation id. EjecutarCobroPointAsync looks up the durable
 * attempt, starts or resumes it, and mirrors each state it sees into the local database. It then
 * maps the phase to a PointCobroResultado: approved, negative with a user message, uncertain, or
 * waiting in the background. The waiting window appears only for the foreground wait. Mirroring
 * also logs the phase, once per change for each operation. The availability checks for Point and
 * QR share cache fields, filled by awaited status queries or by a single background refresh.
 */
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Windows.Xps.Packaging;

namespace sistemaStock.Ventanas
{
    public partial class Ventas : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Never throws: every exception becomes a non-continuing, uncertain result. Continuar is
        /// set to true only together with Aprobado, so only an approved phase lets the caller go
        /// on.
        /// </summary>
        private async Task<PointCobroResultado> EjecutarCobroPointAsync(PointCobroSolicitud solicitud)
        {
            try
            {
                var coordinador = PointIntegrationFactory.Coordinator;

                // A null state means the coordinator has no record for this operation id.
                var estado = await coordinador.GetStateAsync(solicitud.OperationId);

                // The local row already existed, so a charge may have been sent before. Starting a
                // new attempt without the coordinator's record could charge twice, so the call
                // stops and reports uncertain.
                if (estado == null && solicitud.FilaYaExistia)
                {
                    return new PointCobroResultado
                    {
                        Continuar = false,
                        Incierto = true,
                        Mensaje = "Hay un intento de cobro Point registrado en esta base pero falta su registro durable en el servicio; no se reenviará el cobro."
                    };
                }

                // True when this call started or resumed the attempt. A negative phase from such
                // an attempt is final. A negative phase found from an earlier attempt allows
                // exactly one new StartAsync below.
                bool intentoIniciadoEnEstaLlamada = false;

                if (estado == null)
                {
                    // The persisted draft hash is used when it is not blank, so a retry of a
                    // stored attempt keeps the hash recorded with it. The current DraftHash is
                    // used only when nothing was persisted.
                    estado = await coordinador.StartAsync(new PointCheckoutRequest
                    {
                        OperationId = solicitud.OperationId,
                        Amount = solicitud.Importe,
                        Currency = solicitud.Moneda,
                        TerminalId = solicitud.TerminalId,
                        DraftHash = !string.IsNullOrWhiteSpace(solicitud.DraftHashPersistido)
                            ? solicitud.DraftHashPersistido
                            : solicitud.DraftHash
                    });
                    intentoIniciadoEnEstaLlamada = true;
                }
                else if (string.Equals(
                    estado.Phase.ToString(), PointEstadoPreparado, StringComparison.OrdinalIgnoreCase))
                {
                    // Prepared is an existing attempt not confirmed as sent. ResumeAsync continues
                    // that same attempt instead of creating a second one.
                    estado = await coordinador.ResumeAsync(solicitud.OperationId);
                    intentoIniciadoEnEstaLlamada = true;
                }

                // Mirrors before any decision, so the local row reflects the state even when one
                // of the returns below follows.
                await EspejarPointEnDbAsync(solicitud.OperationId, estado);
                var fase = estado.Phase.ToString();

                // The coordinator's record belongs to another data context. Nothing is applied and
                // nothing is retried, and the result is uncertain so the caller does not charge
                // again.
                if (estado.ContextChanged)
                {
                    return new PointCobroResultado
                    {
                        Continuar = false,
                        Incierto = true,
                        Mensaje = "El cobro Point pertenece a otro contexto de datos (otra base o instalación) "
                            + "y no se aplicará en esta. No vuelvas a cobrar: resolvelo desde la instalación original."
                    };
                }

                // An approved phase returns at once, with no waiting window.
                if (EsPointEstadoAprobadoFamilia(fase))
                {
                    return new PointCobroResultado { Continuar = true, Aprobado = true };
                }

                if (EsPointEstadoNegativoTerminal(fase))
                {
                    if (intentoIniciadoEnEstaLlamada)
                    {
                        return new PointCobroResultado
                        {
                            Continuar = false,
                            Mensaje = DescribirPointNegativo(fase, estado)
                        };
                    }
                    // Reached only when the negative phase came from an earlier attempt. A fresh
                    // attempt starts with the same request data, is mirrored, and its phase is
                    // checked once. A phase that is neither approved nor negative falls through to
                    // the unknown and waiting logic below.
                    estado = await coordinador.StartAsync(new PointCheckoutRequest
                    {
                        OperationId = solicitud.OperationId,
                        Amount = solicitud.Importe,
                        Currency = solicitud.Moneda,
                        TerminalId = solicitud.TerminalId,
                        DraftHash = !string.IsNullOrWhiteSpace(solicitud.DraftHashPersistido)
                            ? solicitud.DraftHashPersistido
                            : solicitud.DraftHash
                    });
                    await EspejarPointEnDbAsync(solicitud.OperationId, estado);
                    fase = estado.Phase.ToString();

                    if (EsPointEstadoAprobadoFamilia(fase))
                    {
                        return new PointCobroResultado { Continuar = true, Aprobado = true };
                    }

                    if (EsPointEstadoNegativoTerminal(fase))
                    {
                        return new PointCobroResultado
                        {
                            Continuar = false,
                            Mensaje = DescribirPointNegativo(fase, estado)
                        };
                    }
                }

                // For an unknown phase, one reconciliation through ResumeAsync is tried. Only an
                // approved or negative reconciled phase is final. Anything else, including null
                // from a failed reconcile, ends as uncertain without opening the waiting window.
                if (string.Equals(fase, PointEstadoDesconocido, StringComparison.OrdinalIgnoreCase))
                {
                    var reconciliado = await IntentarReconciliarPointAsync(solicitud.OperationId);

                    if (reconciliado != null)
                    {
                        fase = reconciliado.Phase.ToString();

                        if (EsPointEstadoAprobadoFamilia(fase))
                        {
                            return new PointCobroResultado { Continuar = true, Aprobado = true };
                        }

                        if (EsPointEstadoNegativoTerminal(fase))
                        {
                            return new PointCobroResultado
                            {
                                Continuar = false,
                                Mensaje = DescribirPointNegativo(fase, reconciliado)
                            };
                        }
                    }

                    return new PointCobroResultado
                    {
                        Continuar = false,
                        Incierto = true,
                        Mensaje = "No se pudo confirmar el resultado del cobro con Mercado Pago Point."
                    };
                }

                // Prepared (not yet confirmed sent) and Unknown hand the wait to the background and do
                // not open the waiting window, so the same operation is never awaited twice in the
                // foreground.
                if (estado.Phase == PointCheckoutPhase.Prepared
                    || estado.Phase == PointCheckoutPhase.Unknown)
                {
                    return new PointCobroResultado { EsperandoEnSegundoPlano = true };
                }

                // The window is owned by the host window and shown non-modally with Show, so the
                // await below runs while the user can still press cancel.
                var ventanaEspera = new PointEsperaWindow
                {
                    Owner = Window.GetWindow(this)
                };
                // The amount is formatted with es-AR N2. For example, 1234.5 becomes "$ 1.234,50".
                var importeTexto = "$ " + solicitud.Importe
                    .ToString("N2", CultureInfo.GetCultureInfo("es-AR"));
                var terminalTexto = "Terminal: " + solicitud.TerminalId;
                ventanaEspera.Actualizar(
                    importeTexto,
                    "Enviando el importe al lector. Seguí las instrucciones del Point.",
                    terminalTexto);
                // Cancel only marks the window and fires the cancellation request without awaiting
                // it. The outcome is still taken from WaitForCompletionAsync below, whatever phase
                // it ends in.
                ventanaEspera.CancelarSolicitado += (_, _) =>
                {
                    ventanaEspera.MarcarCancelacionSolicitada();
                    _ = SolicitarCancelacionPointSeguraAsync(solicitud.OperationId);
                };
                ventanaEspera.Show();

                try
                {
                    ventanaEspera.Actualizar(
                        importeTexto, "Esperando el pago en el lector...", terminalTexto);
                    // The wait is bounded by PointEsperaMaxima. The returned state is mirrored at
                    // once, before its phase is examined.
                    estado = await coordinador.WaitForCompletionAsync(
                        solicitud.OperationId, PointEsperaMaxima);
                    await EspejarPointEnDbAsync(solicitud.OperationId, estado);
                    fase = estado.Phase.ToString();

                    // When the waited phase is not terminal, one reconciliation is tried. A null
                    // reconcile keeps the waited state and phase.
                    if (!EsPointEstadoTerminal(fase))
                    {
                        var reconciliado = await IntentarReconciliarPointAsync(
                            solicitud.OperationId);

                        if (reconciliado != null)
                        {
                            estado = reconciliado;
                            fase = estado.Phase.ToString();
                        }
                    }
                }
                finally
                {
                    // Runs whether the wait returns or throws, so the window closes before the
                    // outer catch builds its result.
                    ventanaEspera.CerrarAlFinalizar();
                }

                if (EsPointEstadoAprobadoFamilia(fase))
                {
                    return new PointCobroResultado { Continuar = true, Aprobado = true };
                }

                if (EsPointEstadoNegativoTerminal(fase))
                {
                    return new PointCobroResultado
                    {
                        Continuar = false,
                        Mensaje = DescribirPointNegativo(fase, estado)
                    };
                }

                // Any non-terminal phase left after waiting and reconciling is reported as
                // uncertain and not continued.
                return new PointCobroResultado
                {
                    Continuar = false,
                    Incierto = true,
                    Mensaje = "El cobro quedó pendiente de confirmación en el lector Point."
                };
            }
            catch (Exception ex)
            {
                // Logs the failure with the operation id in the extras. The user message carries
                // the base exception's message.
                AppLog.Error("Ventas", "PointCobro",
                    "No se pudo completar el envío del cobro a Mercado Pago Point.",
                    ex,
                    "FALLA",
                    extra: MpDiagnostics.BuildExtra(solicitud.Moneda, ex,
                        new Dictionary<string, string>
                        {
                            ["OperationId"] = solicitud.OperationId
                        }));
                return new PointCobroResultado
                {
                    Continuar = false,
                    Incierto = true,
                    Mensaje = "No se pudo comunicar con el servicio de Mercado Pago Point ("
                        + ex.GetBaseException().Message + ")."
                };
            }
        }

        /// <summary>
        /// Si Point nunca recibió la solicitud (el backend la rechazó con detalle
        /// <c>request_rejected:&lt;código&gt;</c> y sin orden asociada), explica la
        /// causa concreta. null si no es ese caso.
        /// </summary>
        internal static string DescribirRechazoDelServidor(PointCheckoutState estado)
        {
            const string Prefijo = "request_rejected:";
            var detalle = estado?.StatusDetail ?? string.Empty;

            // A null state, any non-blank OrderId, or a detail without the exact, case-sensitive
            // prefix returns null. The caller then falls back to its other messages.
            if (estado == null
                || !string.IsNullOrWhiteSpace(estado.OrderId)
                || !detalle.StartsWith(Prefijo, StringComparison.Ordinal))
            {
                return null;
            }

            // order_not_found is matched before the set lookup, so it gets its own message whether
            // or not it is in RefusalBeforeOrderCodes.
            if (detalle == "request_rejected:order_not_found")
            {
                return "Mercado Pago nunca recibió este cobro, así que no se cobró nada. No se creó el cobro ni se registró la venta.";
            }

            // El código que mandó el backend es coincidencia exacta contra un
            // conjunto fijo (PointCheckoutCoordinator.RefusalBeforeOrderCodes).
            var codigo = detalle[Prefijo.Length..];
            // A code outside the set returns null, so DescribirPointNegativo goes on to its
            // minimum-amount and generic checks.
            if (!PointCheckoutCoordinator.RefusalBeforeOrderCodes.Contains(codigo))
            {
                return null;
            }

            string detalleTecnico;
            switch (codigo)
            {
                case "test_amount_limit":
                    detalleTecnico =
                        "El importe supera el límite habilitado para cobrar en este entorno de prueba. " +
                        "Probá con un importe menor.";
                    break;
                case "invalid_amount":
                    detalleTecnico = "El importe no es válido para cobrar con Mercado Pago.";
                    break;
                case "unsupported_currency":
                    detalleTecnico =
                        "Mercado Pago sólo cobra en " + MpQrCheckoutRules.DescribeCurrency(
                            MpQrCheckoutRules.CurrencyFor(BusinessRegion.IsUruguay)) + ".";
                    break;
                case "account_currency_mismatch":
                    detalleTecnico =
                        "La cuenta de Mercado Pago vinculada es de otro país y no puede cobrar en la " +
                        "moneda de tu negocio. Vinculá una cuenta de Mercado Pago de tu país en " +
                        "Ajustes › Integraciones.";
                    break;
                case "invalid_pos_id":
                    detalleTecnico =
                        "La caja de Mercado Pago de esta PC no es válida. Revisala en Ajustes › Integraciones.";
                    break;
                case "qr_disabled":
                    detalleTecnico = "El cobro con QR de Mercado Pago no está habilitado en el servidor.";
                    break;
                case "membership_required":
                    detalleTecnico =
                        "Esta instalación no está autorizada para cobrar con Mercado Pago. " +
                        "Revisá la vinculación en Ajustes › Integraciones.";
                    break;
                case "not_linked":
                case "token_refresh_required":
                    detalleTecnico =
                        "La cuenta de Mercado Pago no está vinculada o su acceso venció. " +
                        "Volvé a vincularla en Ajustes › Integraciones.";
                    break;
                case "live_not_allowed":
                    detalleTecnico = "Este servidor no permite cobros con una cuenta real de Mercado Pago.";
                    break;
                case "account_kind_unknown":
                    detalleTecnico =
                        "No se pudo verificar la cuenta de Mercado Pago. Reintentá en unos segundos o " +
                        "volvé a vincularla en Ajustes › Integraciones.";
                    break;
                // Any code in the set that is not named above gets the terminal-assignment
                // message.
                default:
                    detalleTecnico =
                        "La terminal Point no está asignada a esta PC o no está en modo PDV. " +
                        "Revisala en Ajustes › Integraciones.";
                    break;
            }

            // Every message from the switch ends with the same closing sentence.
            return detalleTecnico + " No se creó el cobro ni se registró la venta.";
        }

        /// <summary>
        /// The checks run in order: server refusal, then a Rejected phase with neither OrderId nor
        /// PaymentId, then a message by phase. Phase names are compared exactly and
        /// case-sensitively. With a null estado, only the phase-based messages apply.
        /// </summary>
        internal static string DescribirPointNegativo(string fase, PointCheckoutState estado = null)
        {
            if (fase == "Rejected")
            {
                var porServidor = DescribirRechazoDelServidor(estado);

                if (porServidor != null)
                {
                    return porServidor;
                }
            }

            if (fase == "Rejected"
                && estado != null
                && string.IsNullOrWhiteSpace(estado.OrderId)
                && string.IsNullOrWhiteSpace(estado.PaymentId))
            {
                var detalle = estado.StatusDetail ?? string.Empty;
                // Accepts up to nine integer digits and at most two decimals. For example,
                // "request_rejected:minimum_amount_1500.5" captures "1500.5". It is parsed with
                // invariant culture and printed with "#,0.##" in es-AR as "$ 1.500,5".
                var minimo = System.Text.RegularExpressions.Regex.Match(
                    detalle,
                    @"^request_rejected:minimum_amount_(\d{1,9}(?:\.\d{1,2})?)$");

                if (minimo.Success && decimal.TryParse(
                    minimo.Groups[1].Value,
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out var importeMinimo))
                {
                    return "Mercado Pago exige un importe mínimo de "
                        + "$ " + importeMinimo.ToString("#,0.##", CultureInfo.GetCultureInfo("es-AR"))
                        + " para este cobro. La solicitud no llegó al lector y no se registró la venta.";
                }

                // minimum_amount_not_met fails the regex because the regex needs digits, so it is
                // matched here as its own case.
                if (detalle == "request_rejected:minimum_amount_not_met")
                {
                    return "Mercado Pago no aceptó el importe para las condiciones de cobro del lector. No se creó la orden ni se registró la venta. Revisá el importe y la configuración de cuotas.";
                }

                return "Mercado Pago no aceptó la solicitud de cobro. No se creó la orden ni se registró la venta. Esto no indica un rechazo de la tarjeta; revisá la configuración de Point antes de repetir.";
            }

            // Phases other than the three named ones get the generic message.
            string tecnico = fase switch
            {
                "Rejected" => "El pago con Mercado Pago Point fue rechazado. No se registró la venta: podés cambiar el medio de pago e intentar de nuevo.",
                "Canceled" => "El cobro con Mercado Pago Point fue cancelado. No se registró la venta: podés intentar de nuevo o cambiar el medio de pago.",
                "Expired" => "El cobro con Mercado Pago Point venció sin pago. No se registró la venta: podés intentar de nuevo.",
                _ => "El cobro con Mercado Pago Point no se realizó."
            };

            return tecnico;
        }

        /// <summary>
        /// Wraps ResumeAsync and mirrors a non-null result. On any exception it logs a warning and
        /// returns null, so callers treat a failed reconcile the same as no result.
        /// </summary>
        private async Task<PointCheckoutState> IntentarReconciliarPointAsync(string operationId)
        {
            try
            {
                var reconciliado = await PointIntegrationFactory.Coordinator.ResumeAsync(operationId);

                if (reconciliado != null)
                {
                    await EspejarPointEnDbAsync(operationId, reconciliado);
                }

                return reconciliado;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "PointReconciliar",
                    "No se pudo reconciliar el estado del cobro Point.",
                    "FALLA", extra: new Dictionary<string, string>
                    {
                        ["OperationId"] = operationId,
                        ["Error"] = ex.GetBaseException().Message
                    });
                return null;
            }
        }

        /// <summary>
        /// Static, so the last-phase map is shared by every Ventas instance. A repeat of the same
        /// phase for an operation is not logged again, even if other fields such as OrderId or
        /// StatusDetail changed.
        /// </summary>
        internal static void RegistrarEstadoCobroMp(string operationId, PointCheckoutState estado)
        {
            if (UltimaFaseRegistrada.TryGetValue(operationId, out var previa)
                && previa == estado.Phase)
            {
                return;
            }

            UltimaFaseRegistrada[operationId] = estado.Phase;

            var campos = new Dictionary<string, string>
            {
                ["OperationId"] = operationId,
                ["Medio"] = MpQrCheckoutRules.IsQrTarget(estado.TerminalId) ? "QR" : "Point",
                ["Fase"] = estado.Phase.ToString(),
                ["Importe"] = estado.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["Intento"] = estado.AttemptSequence.ToString(System.Globalization.CultureInfo.InvariantCulture),
                ["OrderId"] = string.IsNullOrWhiteSpace(estado.OrderId) ? "N/A" : estado.OrderId,
                ["Detalle"] = string.IsNullOrWhiteSpace(estado.StatusDetail) ? "N/A" : estado.StatusDetail,
                ["Error"] = string.IsNullOrWhiteSpace(estado.LastError) ? "N/A" : estado.LastError
            };

            // Rejected, Unknown or a context change log as a warning and every other phase as
            // info. The phase name is uppercased for the level field, for example Rejected becomes
            // "REJECTED".
            bool advertencia = estado.Phase == PointCheckoutPhase.Rejected
                || estado.Phase == PointCheckoutPhase.Unknown
                || estado.ContextChanged;

            if (advertencia)
            {
                AppLog.Advertencia("Ventas", "CobroMpEstado",
                    "El cobro con Mercado Pago terminó sin pago o con resultado incierto.",
                    estado.Phase.ToString().ToUpperInvariant(), extra: campos);
            }
            else
            {
                AppLog.Info("Ventas", "CobroMpEstado",
                    "Cambio de estado del cobro con Mercado Pago.",
                    estado.Phase.ToString().ToUpperInvariant(), extra: campos);
            }
        }

        private async Task EspejarPointEnDbAsync(
            string operationId, PointCheckoutState estado,
            IDatabaseHelper database = null)
        {
            // Logging happens before and outside the try, so the log is written even when the
            // database update below fails.
            RegistrarEstadoCobroMp(operationId, estado);

            try
            {
                // Uses the given helper when one is passed (as the QR window callback does),
                // otherwise _dbHelper.
                var db = database ?? _dbHelper;

                // Blank strings are stored as null, and an AttemptSequence of zero or less is
                // stored as null, so a column is never filled with an empty value.
                await db.UpdatePointCheckoutStateAsync(
                    operationId,
                    estado.Phase.ToString(),
                    orderId: string.IsNullOrWhiteSpace(estado.OrderId) ? null : estado.OrderId,
                    paymentId: string.IsNullOrWhiteSpace(estado.PaymentId) ? null : estado.PaymentId,
                    statusDetail: string.IsNullOrWhiteSpace(estado.StatusDetail) ? null : estado.StatusDetail,
                    attemptSequence: estado.AttemptSequence > 0 ? estado.AttemptSequence : null,
                    ackPending: estado.AckPending,
                    paymentNumber: estado.PaymentNumber,
                    authorizationCode: estado.AuthorizationCode);
            }
            catch (Exception ex)
            {
                // Database failures are only logged. The mirror is best effort and the charge flow
                // continues with the in-memory state.
                AppLog.Advertencia("Ventas", "PointEspejoDb",
                    "No se pudo reflejar el estado del cobro Point en la base local.",
                    "FALLA", extra: new Dictionary<string, string>
                    {
                        ["OperationId"] = operationId,
                        ["Error"] = ex.Message
                    });
            }
        }

        /// <summary>
        /// Called fire-and-forget from the cancel button. Any failure is only logged and the wait
        /// goes on.
        /// </summary>
        private static async Task SolicitarCancelacionPointSeguraAsync(string operationId)
        {
            try
            {
                await PointIntegrationFactory.Coordinator.RequestCancelAsync(operationId);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "PointCancelar",
                    "No se pudo solicitar la cancelación del cobro Point; se sigue esperando el resultado.",
                    "FALLA", extra: new Dictionary<string, string>
                    {
                        ["OperationId"] = operationId,
                        ["Error"] = ex.GetBaseException().Message
                    });
            }
        }

        /// <summary>
        /// Única validación del botón "Point" del cobro. Mira la tabla
        /// PointDataset y el último estado sincronizado con el servicio; si el
        /// caché venció, lo refresca en segundo plano sin esperar a la red.
        /// </summary>
        private async Task<bool> PointDisponibleParaCobroAsync()
        {
            // True when PointDataset has at least one row.
            var alguna = await PointAlgunaVezConfiguradoAsync();

            // A stale cache triggers a refresh that is not awaited. This call decides with the
            // values already cached, so the fresh status only affects later calls.
            if (alguna && DateTime.UtcNow - _pointCacheUtc > PointCacheVigencia)
            {
                RefrescarPointDisponibleEnSegundoPlano();
            }

            // The offer depends on the configured flag, the region and the cached account
            // currency. The currency is null when no status has been cached yet.
            if (!MpQrCheckoutRules.IsPointOffered(
                    alguna,
                    BusinessRegion.IsUruguay,
                    _pointEstadoCache?.AccountCurrency))
            {
                return false;
            }

            return alguna;
        }

        private async Task<bool> PointAlgunaVezConfiguradoAsync()
        {
            try
            {
                // Any query error returns false, so a database failure hides Point instead of
                // surfacing an error.
                var total = await _dbHelper.ExecuteScalarAsync<long?>(
                    "SELECT COUNT(1) FROM PointDataset");
                return (total ?? 0L) > 0L;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// No bloqueante: una sola consulta en vuelo como máximo, fuera del
        /// hilo de UI.
        /// </summary>
        private void RefrescarPointDisponibleEnSegundoPlano()
        {
            // The flag holds 0 or 1. Exchange returns the previous value, so a 1 means another
            // refresh is already running and this call returns without starting one.
            if (Interlocked.Exchange(ref _pointRefrescoEnCurso, 1) == 1)
            {
                return;
            }

            _ = Task.Run(async () =>
            {
                try
                {
                    var estado = await PointIntegrationFactory.BackendClient.GetStatusAsync();
                    // Available only with a non-null status, CanCharge, and a non-blank
                    // TerminalId. The terminal cache is cleared whenever it is not available.
                    // These writes happen on a thread-pool thread.
                    _pointDisponibleCache = estado != null
                        && estado.CanCharge
                        && !string.IsNullOrWhiteSpace(estado.TerminalId);
                    _pointTerminalCache = _pointDisponibleCache ? estado.TerminalId : null;
                    _pointCacheUtc = DateTime.UtcNow;
                    GuardarEstadoPointCache(estado);
                    // The settings panel is updated on the UI thread through the Dispatcher,
                    // because this code runs off it.
                    Dispatcher.BeginInvoke(new Action(ActualizarPanelConfiguracionVentas));
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia("Ventas", "PointDisponible",
                        "No se pudo actualizar la disponibilidad de Mercado Pago Point.",
                        "FALLA", extra: MpDiagnostics.BuildExtra(null, ex));
                }
                finally
                {
                    // Reset in finally, so a failed refresh still allows the next one.
                    Interlocked.Exchange(ref _pointRefrescoEnCurso, 0);
                }
            });
        }

        /// <summary>
        /// The awaited, foreground version of the refresh, with the same availability rule. On an
        /// exception it returns (false, null) and leaves every cache field unchanged.
        /// </summary>
        private async Task<(bool Disponible, string Terminal)> ResolverPointParaCobroAsync()
        {
            try
            {
                var estado = await PointIntegrationFactory.BackendClient.GetStatusAsync();

                bool disponible = estado != null && estado.CanCharge
                    && !string.IsNullOrWhiteSpace(estado.TerminalId);
                _pointDisponibleCache = disponible;
                _pointTerminalCache = disponible ? estado.TerminalId : null;
                _pointCacheUtc = DateTime.UtcNow;
                GuardarEstadoPointCache(estado);

                return (disponible, _pointTerminalCache);
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "PointEstado",
                    "No se pudo consultar el estado de Mercado Pago Point.", "FALLA",
                    extra: MpDiagnostics.BuildExtra(null, ex));
                return (false, null);
            }
        }

        private async Task<MpQrCheckoutOffer> QrOfertaParaCobroAsync()
        {
            bool listoParaCobrar;
            try
            {
                // An error reading the local QR config is logged and treated as not ready.
                listoParaCobrar = MpQrLocalConfig.Load().ListoParaCobrar;
            }
            catch (Exception ex)
            {
                AppLog.Advertencia("Ventas", "QrDisponible",
                    "No se pudo leer la configuración del QR de Mercado Pago de esta PC.",
                    "FALLA", extra: new Dictionary<string, string>
                    {
                        ["Error"] = ex.GetBaseException().Message
                    });
                listoParaCobrar = false;
            }

            // The status is fetched only when the local config is ready and the cache is empty or
            // older than PointCacheVigencia. The query is cut off after four seconds. A null
            // status leaves the caches as they were, and failures are only logged.
            if (listoParaCobrar && (_pointEstadoCache == null
                || DateTime.UtcNow - _pointCacheUtc > PointCacheVigencia))
            {
                try
                {
                    using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(4));
                    var estado = await PointIntegrationFactory.BackendClient.GetStatusAsync(cts.Token);

                    if (estado != null)
                    {
                        _pointDisponibleCache = estado.CanCharge
                            && !string.IsNullOrWhiteSpace(estado.TerminalId);
                        _pointTerminalCache = _pointDisponibleCache ? estado.TerminalId : null;
                        _pointCacheUtc = DateTime.UtcNow;
                        GuardarEstadoPointCache(estado);
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia("Ventas", "QrDisponible",
                        "No se pudo consultar si el QR de Mercado Pago está disponible.",
                        "FALLA", extra: MpDiagnostics.BuildExtra(null, ex));
                }
            }

            // Null when no status is cached, so DescribeOffer receives the QR state as unknown.
            bool? habilitado = _pointEstadoCache?.QrEnabled;

            return MpQrCheckoutRules.DescribeOffer(
                listoParaCobrar,
                habilitado,
                BusinessRegion.IsUruguay,
                _pointEstadoCache?.AccountCurrency);
        }

        /// <summary>
        /// The QR counterpart checks server refusals only for Rejected and has no minimum-amount
        /// parsing. Otherwise it uses the same exact phase names as the Point messages.
        /// </summary>
        internal static string DescribirQrNegativo(string fase, PointCheckoutState estado = null)
        {
            var porServidor = fase == "Rejected"
                ? DescribirRechazoDelServidor(estado)
                : null;

            if (porServidor != null)
            {
                return porServidor;
            }

            return fase switch
            {
                "Rejected" => "El pago con el QR de Mercado Pago fue rechazado. No se registró la venta: " +
                              "podés generar un QR nuevo o cambiar el medio de pago.",
                "Canceled" => "El cobro con el QR de Mercado Pago fue cancelado. No se registró la venta.",
                "Expired" => "El QR de Mercado Pago venció sin pago. No se registró la venta: " +
                             "podés generar un QR nuevo o cambiar el medio de pago.",
                _ => "El cobro con el QR de Mercado Pago no se realizó."
            };
        }

        private MpQrCobroWindowOptions CrearOpcionesVentanaQr(
            PointCheckoutCoordinator coordinator,
            IDatabaseHelper database,
            PointCheckoutRequest request,
            bool permitirSegundoPlano)
        {
            // The mirror callback is bound to request.OperationId and the given database, so each
            // state the QR window reports is stored and logged through EspejarPointEnDbAsync with
            // that helper.
            return MpQrCobroWindowOptions.ForCoordinator(
                coordinator,
                request,
                estado => EspejarPointEnDbAsync(
                    request.OperationId, estado, database),
                permitirSegundoPlano);
        }

        private MpQrCobroOutcome MostrarVentanaQr(
            MpQrCobroWindowOptions opciones,
            MpQrCobroSnapshot inicial)
        {
            var ventanaQr = new MpQrCobroWindow(opciones)
            {
                Owner = Window.GetWindow(this)
            };

            // The initial snapshot is applied before the modal ShowDialog. Outcome is read only
            // after the dialog closes.
            ventanaQr.ApplySnapshot(inicial);
            ventanaQr.ShowDialog();

            return ventanaQr.Outcome;
        }
    }
}
