using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Input;
using sistemaStock.Helpers;

namespace sistemaStock.Ventanas
{
    public partial class ContactanosWindow : Window
    {
        // Casilla a la que llegan los mensajes de contacto.
        private const string DestinoContacto = "contacto@soporte.example";

        // Espera máxima para el envío por la ruta de soporte; si vence, el mensaje cae a SMTP.
        private static readonly TimeSpan SupportSendTimeout = TimeSpan.FromSeconds(20);

        // Canal que confirmó la entrega del mensaje de contacto.
        internal enum ContactChannel
        {
            Api,
            Smtp,
            Support
        }

        // Rate-limit anti-flood: evitar que se envíen mensajes demasiado seguidos.
        private static DateTime? ultimoEnvio = null;

        public ContactanosWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Click en "Enviar" — valida campos, aplica rate-limit y llama a EnviarCorreoAsync.
        /// </summary>
        private async void BtnEnviar_Click(object sender, RoutedEventArgs e)
        {
            // The guard blocks a second click while a send is still running. A skipped click
            // returns without validating.
            using var accionUnica = ButtonActionGuard.Enter(sender, "Enviar contacto");
            if (accionUnica.Skipped) return;

            // Validación básica
            string asunto = txtAsunto.Text.Trim();
            string mensaje = txtMensaje.Text.Trim();
            if (string.IsNullOrWhiteSpace(asunto) || string.IsNullOrWhiteSpace(mensaje))
            {
                CustomMessageBox.Show("Por favor completa asunto y mensaje.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                AppLog.Advertencia("Ayuda", "Contactanos", "Falta asunto o mensaje.", "FALLA");
                return;
            }

            // Rate-limit: no más de 1 envío cada 5 minutos
            if (ultimoEnvio.HasValue && (DateTime.Now - ultimoEnvio.Value).TotalMinutes < 5)
            {
                CustomMessageBox.Show("Solo podés enviar un correo cada 5 minutos.", "Espera requerida", MessageBoxButton.OK, MessageBoxImage.Warning);
                AppLog.Advertencia("Ayuda", "Contactanos", "Envio bloqueado por limite de 5 minutos.", "FALLA");
                return;
            }

            // Chequeo rápido de conexión a Internet (evita exceptions TCP)
            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                CustomMessageBox.Show(
                    "No hay conexión a Internet.\nConectate antes de intentar enviar el correo.",
                    "Sin conexión",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                AppLog.Advertencia("Ayuda", "Contactanos", "Sin conexion para enviar correo.", "FALLA");
                return;
            }

            // Deshabilitamos el botón mientras se envía.
            btnEnviar.IsEnabled = false;
            btnEnviar.Content = "Enviando…";
            // The finally re-enables the button even when the send throws or the window was
            // already closed.
            try
            {
                AppLog.Info("Ayuda", "Contactanos", "Se inicia envio de correo de contacto.");
                await EnviarCorreoAsync(asunto, mensaje);
            }
            finally
            {
                // This restores the label on every path, success or error.
                btnEnviar.IsEnabled = true;
                btnEnviar.Content = "Enviar";
            }
        }

        /// <summary>
        /// Entrega el mensaje probando los canales en orden: API, soporte y por último SMTP.
        /// Devuelve el canal que confirmó el envío.
        /// </summary>
        internal static async System.Threading.Tasks.Task<ContactChannel> DeliverAsync(
            bool apiAvailable,
            System.Func<System.Threading.Tasks.Task<bool>> sendViaApi,
            System.Func<System.Threading.Tasks.Task> sendViaSmtp,
            System.Func<System.Threading.Tasks.Task<bool>> sendViaSupport = null)
        {
            // With no usable API key, the API delegate is never invoked.
            if (apiAvailable)
            {
                try
                {
                    if (await sendViaApi())
                    {
                        return ContactChannel.Api;
                    }

                    // A false result does not throw, so it is logged here and the code falls
                    // through to the next channel.
                    AppLog.Advertencia("Ayuda", "Contactanos",
                        "La API no confirmó el correo de contacto; se usa otro canal.",
                        "FALLBACK");
                }
                catch (Exception ex)
                {
                    // Only the exception type is logged, not the message.
                    AppLog.Advertencia("Ayuda", "Contactanos",
                        "Falló el envío de contacto por la API; se usa otro canal.",
                        "FALLBACK",
                        extra: new Dictionary<string, string>
                        {
                            ["ExceptionType"] = ex.GetType().Name
                        });
                }
            }

            // The support route comes second. It is tried even when the API is unavailable, as
            // long as a delegate was passed.
            if (sendViaSupport != null)
            {
                try
                {
                    if (await sendViaSupport())
                    {
                        return ContactChannel.Support;
                    }
                }
                catch (Exception ex)
                {
                    AppLog.Advertencia("Ayuda", "Contactanos",
                        "Falló el envío de contacto por la ruta de soporte; se usa SMTP.",
                        "FALLBACK",
                        extra: new Dictionary<string, string>
                        {
                            ["ExceptionType"] = ex.GetType().Name
                        });
                }
            }

            // SMTP is the last resort. Its exceptions are not caught here and reach the caller,
            // and Smtp is returned once it completes, whatever it did inside.
            await sendViaSmtp();
            return ContactChannel.Smtp;
        }

        internal static async System.Threading.Tasks.Task<bool> SendViaSupportAsync(
            string asunto,
            string formattedBody,
            System.Threading.CancellationToken token,
            SupportInstallInfo? info = null,
            System.Net.Http.HttpClient client = null,
            System.Uri? baseUri = null)
        {
            // Install data is resolved only when the caller does not supply it, which lets a
            // caller inject fixed values.
            var installInfo = info ?? await SupportInstallInfo.ResolveAsync();
            return await ApiEmailSender.TrySendSupportAsync(
                new SupportMessage(
                    Kind: "contact",
                    Subject: asunto,
                    Text: formattedBody,
                    ReplyTo: null,
                    InstallId: installInfo.InstallId,
                    AppVersion: installInfo.AppVersion),
                token,
                client,
                baseUri);
        }

        // Envuelve el cuerpo, escapado, en un bloque HTML preformateado para la API de correo.
        internal static string BuildApiHtmlBody(string formattedBody)
            => "<pre style=\"white-space:pre-wrap;font-family:Consolas,monospace\">" +
               WebUtility.HtmlEncode(formattedBody) + "</pre>";

        private async System.Threading.Tasks.Task EnviarCorreoAsync(string asunto, string mensaje)
        {
            var channel = await DeliverAsync(
                ApiEmailSender.HasUsableApiKey(),
                () => EnviarPorApiAsync(asunto, mensaje),
                () => EnviarPorSmtpAsync(asunto, mensaje),
                () => EnviarPorSoporteAsync(asunto, mensaje));

            // The SMTP path shows its own success or error box and handles closing. Returning
            // avoids a second success box and a second timestamp update.
            if (channel == ContactChannel.Smtp)
            {
                // SMTP ya mostró su propio cuadro de resultado.
                return;
            }

            // Un canal remoto aceptó el mensaje.
            CustomMessageBox.Show(
                "Correo enviado correctamente.",
                "Éxito",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            AppLog.Info("Ayuda", "Contactanos",
                "El servidor aceptó el correo de contacto; no confirma llegada al buzón.",
                "ACEPTADO");
            // The rate-limit timestamp is set only after a confirmed send, so failed attempts do
            // not start the five-minute wait. It is static, so it holds across every window
            // instance.
            ultimoEnvio = DateTime.Now;
            // The window closes only on success, so the typed text is kept when sending fails.
            Close();
        }

        // Envío por la ruta de soporte con un tiempo máximo de espera.
        // Devuelve true si el servidor confirma; false para que se intente SMTP.
        private static async System.Threading.Tasks.Task<bool> EnviarPorSoporteAsync(string asunto, string mensaje)
        {
            var formattedBody = ErrorReportHelper.BuildMailBody(
                "Asunto: " + asunto + "\n\n" + mensaje);
            // The 20-second limit covers only the support route. When it expires, the cancellation
            // surfaces as an exception or a false result, and DeliverAsync moves on to SMTP.
            using var deadline = new System.Threading.CancellationTokenSource(SupportSendTimeout);
            return await SendViaSupportAsync(asunto, formattedBody, deadline.Token);
        }

        private static async System.Threading.Tasks.Task<bool> EnviarPorApiAsync(string asunto, string mensaje)
        {
            var formattedBody = ErrorReportHelper.BuildMailBody(
                "Asunto: " + asunto + "\n\n" + mensaje);
            return await ApiEmailSender.SendAsync(
                string.Empty,
                "PRIRATO Contacto",
                DestinoContacto,
                asunto,
                BuildApiHtmlBody(formattedBody),
                imagenesInline: null,
                adjuntoPath: null);
        }

        /// <summary>
        /// Chequeo de conexión TCP rápido y asincrónico usado solo en el fallback SMTP.
        /// </summary>
        private static async System.Threading.Tasks.Task<bool> TieneConexionAsync(string host, int port, int timeoutMs = 3000)
        {
            try
            {
                // Usamos un CancellationTokenSource para poder cancelar ConnectAsync si tarda demasiado.
                using (var cts = new System.Threading.CancellationTokenSource(timeoutMs))
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(host, port, cts.Token);
                    // Reaching this line means ConnectAsync finished without throwing.
                    return client.Connected;
                }
            }
            catch (OperationCanceledException)
            {
                // Timeout o cancelado por CTS
                return false;
            }
            catch (SocketException)
            {
                // No se pudo conectar
                return false;
            }
            catch
            {
                // Cualquier otra excepción — devolvemos false para no romper el flujo UI
                return false;
            }
        }

        /// <summary>
        /// Envía el correo usando la configuración SMTP cargada.
        /// (Sólo fallback: usa `async/await` y no bloquea el hilo UI.)
        /// </summary>
        private async System.Threading.Tasks.Task EnviarPorSmtpAsync(string asunto, string mensaje)
        {
            try
            {
                // Leemos config mínima requerida de SMTP
                var config = SmtpConfig.Load();
                string smtpHost = config.Host;
                int smtpPort = config.Port;
                string smtpUser = config.User;
                string smtpPass = config.Pass;

                // Without user or password, SMTP is not tried and no exception is raised. The box
                // shown is a configuration error, and the timestamp is not updated.
                if (string.IsNullOrWhiteSpace(smtpUser) || string.IsNullOrWhiteSpace(smtpPass))
                {
                    CustomMessageBox.Show("Error de configuración. Contactese con el administrador", "Error de configuración", MessageBoxButton.OK, MessageBoxImage.Error);
                    AppLog.Advertencia("Ayuda", "Contactanos", "Configuracion SMTP incompleta.", "AVISO");
                    return;
                }

                // Chequeo de red (timeout corto)
                bool tieneConexion = await TieneConexionAsync(smtpHost, smtpPort, timeoutMs: 3000);
                // This probes the real SMTP host and port, not just the network interface. Either
                // a failed connect or a timeout after 3000 ms shows "no connection".
                if (!tieneConexion)
                {
                    CustomMessageBox.Show(
                        "No hay conexión a Internet.\nConectate antes de intentar enviar el correo.",
                        "Sin conexión",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                    AppLog.Advertencia("Ayuda", "Contactanos", "No se pudo conectar al servidor SMTP.", "FALLA");
                    return;
                }

                // Construcción del "from" y "to"
                string from = smtpUser;
                string to = DestinoContacto;

                using (var smtpClient = new SmtpClient(smtpHost, smtpPort))
                {
                    smtpClient.Credentials = new NetworkCredential(smtpUser, smtpPass);
                    // The client always uses SSL, so the configured port must accept a TLS
                    // connection.
                    smtpClient.EnableSsl = true;

                    // Preparar cuerpo y mensaje
                    string formattedBody = ErrorReportHelper.BuildMailBody("Asunto: " + asunto + "\n\n" + mensaje);
                    // The body goes out as plain text. Only the API path wraps it in HTML.
                    var mail = new MailMessage()
                    {
                        From = new MailAddress(from),
                        Subject = asunto,
                        Body = formattedBody,
                        IsBodyHtml = false
                    };
                    mail.To.Add(to);

                    // Enviar de forma asíncrona (no bloquea UI)
                    await smtpClient.SendMailAsync(mail);

                    CustomMessageBox.Show("Correo enviado correctamente.", "Éxito", MessageBoxButton.OK, MessageBoxImage.Information);
                    AppLog.Info("Ayuda", "Contactanos", "Correo enviado correctamente.", "OK");
                    // This is set only after SendMailAsync completes. Any exception skips it and
                    // ends in the catch, which shows ex.Message to the user.
                    ultimoEnvio = DateTime.Now;

                    // Cerramos la ventana sólo si todo fue OK
                    Close();
                }
            }
            catch (Exception ex)
            {
                CustomMessageBox.Show("Error al enviar el correo: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                AppLog.Error("Ayuda", "Contactanos", "Error al enviar correo.", ex, "FALLA");
            }
        }

        /// <summary>
        /// Abre WhatsApp para contactar a soporte.
        /// </summary>
        private void Whatsapp_Click(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // The default text is escaped so its spaces and "!" are valid in the query string.
                string textoPorDefecto = Uri.EscapeDataString("Hola! Los contacto por: ");
                string url = $"https://wa.me/5490000000000?text={textoPorDefecto}";
                var psi = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                };
                // UseShellExecute is required for the system to open a URL with the default
                // handler. Without it, Process.Start tries to run the string as a file.
                System.Diagnostics.Process.Start(psi);
            }
            catch (Exception ex)
            {
                CustomMessageBox.ShowInfo("No se pudo abrir Whatsapp: " + ex.Message, "Error");
                AppLog.Error("Ayuda", "Whatsapp", "No se pudo abrir Whatsapp.", ex, "FALLA");
            }
        }

        private void BtnCancelar_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
