namespace sistemaStock.Helpers
{
    public static class ArcaCertificadoOferta
    {
        public const string Titulo = "¿Querés facturar con ARCA desde esta ventana?";
        public const string TituloDatosArca = "¿No tenés el certificado?";
        public const string Detalle = "Te tramitamos el certificado de ARCA por WhatsApp y en 1 a 2 horas ya podés facturar. Garantizado: te dejamos facturando, sí o sí. Si compraste la licencia de $119.000, ya está incluido; si no, cuesta $59.000.";
        public const string BotonWhatsApp = "Escribinos por WhatsApp";
        public const string TituloFaltaCertificado = "Falta el certificado de ARCA";
        public const string MensajeFaltaCertificado =
            "Para emitir facturas electrónicas, PRIRATO necesita el certificado de ARCA de tu negocio.\n\n" +
            "Te tramitamos el certificado de ARCA por WhatsApp y en 1 a 2 horas ya podés facturar. Garantizado: te dejamos facturando, sí o sí. Si compraste la licencia de $119.000, ya está incluido; si no, cuesta $59.000.\n\n" +
            "Si ya tenés el certificado, cargalo en Ajustes > Datos ARCA.";
        private const string NumeroWhatsApp = "5491100000000";
        private const string MensajeWhatsApp = "Hola, quiero facturar con ARCA desde PRIRATO. ¿Me ayudan con el certificado?";

        public static string UrlWhatsApp(long cuitEmisor)
        {
            var mensaje = MensajeWhatsApp;
            if (cuitEmisor > 0)
            {
                var cuit = cuitEmisor.ToString().PadLeft(11, '0');
                mensaje += $" Mi CUIT es {cuit[..2]}-{cuit.Substring(2, 8)}-{cuit[10]}.";
            }
            return $"https://wa.me/{NumeroWhatsApp}?text={Uri.EscapeDataString(mensaje)}";
        }
    }
}
