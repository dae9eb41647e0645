using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using sistemaStock.Helpers;
using sistemaStock.Models;
using sistemaStock.Ventanas.Controles;

namespace sistemaStock.Ventanas
{
    public partial class ConfirmarVenta : Window, System.ComponentModel.INotifyPropertyChanged, IConfirmarVentaData
    {
        // Total a partir del cual un consumidor final debe identificarse.
        private const decimal UMBRAL_IDENTIFICACION_CF = 10000000m;

        /// <summary>
        /// This is an immutable snapshot of the email choices, and with-expressions produce a
        /// changed copy.
        /// </summary>
        private sealed record EmailSendState(
            bool Enviar,
            string EmailDestinatario,
            bool GuardarEnCliente,
            bool ClienteTeniaEmail,
            string EmailClienteOriginal);

        public enum A4CopyPreset
        {
            /// <summary>
            /// The values run from 1 to 3, so each one equals the number of copies.
            /// </summary>
            Original = 1,
            OriginalDuplicado = 2,
            OriginalDuplicadoTriplicado = 3
        }

        public sealed class TicketFormatoOption
        {
            public TicketFormatoOption(string display, int paperWidthMm)
            {
                Display = display;
                PaperWidthMm = paperWidthMm;
            }

            public string Display { get; }

            public int PaperWidthMm { get; }

            // Un ancho de papel mayor a 90 mm se trata como hoja A4.
            public bool EsA4 => PaperWidthMm > 90;

            public override string ToString() => Display;
        }

        // Abre WhatsApp para tramitar el certificado de ARCA.
        private void ArcaWhatsappLink_Click(object sender, RoutedEventArgs e)
        {
            OpenExternalUrl(Helpers.ArcaCertificadoOferta.UrlWhatsApp(Settings.Default.CuitEmisor));
        }

        // Ofrece tramitar por WhatsApp el certificado de ARCA cuando falta.
        private static void OfrecerCertificadoArca()
        {
            var r = CustomMessageBox.ShowOptions(
                "Para emitir facturas electrónicas, PRIRATO necesita el certificado de ARCA de tu negocio.\n\n" +
                "Te tramitamos el certificado de ARCA por WhatsApp y en 1 a 2 horas ya podés facturar. " +
                "Garantizado: te dejamos facturando, sí o sí. Si compraste la licencia de $119.000, ya está incluido; si no, cuesta $59.000.\n\n" +
                "Si ya tenés el certificado, cargalo en Ajustes > Datos ARCA.",
                "Falta el certificado de ARCA",
                120,
                new[] { "Escribinos por WhatsApp", "Ahora no" });
            // Index 0 is the first option, "Escribinos por WhatsApp". "Ahora no" or closing the
            // box does nothing.
            if (r == 0)
            {
                OpenExternalUrl(Helpers.ArcaCertificadoOferta.UrlWhatsApp(Settings.Default.CuitEmisor));
            }
        }

        // True si el bloque de campos del receptor es visible: sólo cuando hay que
        // identificarlo. Argentina: si no es consumidor final y, si es exento, sólo
        // con CUIT. Uruguay: si hay un tipo de documento válido elegido.
        public bool ShowCamposReceptor
        {
            get
            {
                if (!DebeSolicitarDatosCliente) return false;
                if (BusinessRegion.IsUruguay)
                {
                    // In Uruguay only the normalized document type matters. An empty or
                    // unrecognized type keeps the block hidden even when data is required.
                    var tu = DocumentosUruguay.NormalizarTipo(TipoDocReceptorSeleccionado);
                    return !string.IsNullOrEmpty(tu);
                }
                // In Argentina, Consumidor Final never shows the receiver block here, whatever
                // document is chosen.
                bool noEsConsumidorFinal =
                    CondicionIvaReceptorSeleccionada != "Consumidor Final";
                // An exempt receiver needs these fields only with CUIT. For example, Exento with
                // DNI hides the block, while Exento with CUIT shows it.
                bool exentoSoloConCuit =
                    CondicionIvaReceptorSeleccionada != "Exento" ||
                    TipoDocReceptorSeleccionado == "CUIT";
                return noEsConsumidorFinal && exentoSoloConCuit;
            }
        }

        // True si el panel de datos del cliente (DNI / Nombre / Apellido) es visible.
        // Sólo en Argentina, cuando hay que identificar al receptor, y si el cliente
        // está registrado o es consumidor final / exento; además el documento
        // elegido debe ser DNI (o "Cons. Final" con cliente registrado).
        public bool ShowPanelDatosCliente
        {
            get
            {
                if (BusinessRegion.IsUruguay)
                    return false;

                if (!DebeSolicitarDatosCliente) return false;
                bool consumidorFinalOExento =
                    CondicionIvaReceptorSeleccionada == "Consumidor Final" ||
                    CondicionIvaReceptorSeleccionada == "Exento";
                // A registered client passes this check under any VAT condition. An unregistered
                // one needs Consumidor Final or Exento.
                if (!(ClienteRegistradoSeleccionado || consumidorFinalOExento))
                    return false;
                // "Cons. Final" as a document shows the panel only for a registered client. An
                // unregistered one must pick DNI.
                return TipoDocReceptorSeleccionado == "DNI" ||
                       (ClienteRegistradoSeleccionado && TipoDocReceptorSeleccionado == "Cons. Final");
            }
        }
    }
}
