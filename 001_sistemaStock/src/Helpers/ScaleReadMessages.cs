/*
 * Turns a failed scale read into Spanish text for the operator: Describe gives a full sentence
 * with guidance and Status a short label, both chosen by result.Failure. For NoData both split on
 * whether the configured mode is Continuous, asking the operator to wait for a steady weight in
 * that mode and pointing to the on-request setup otherwise. Failure values without their own case
 * get a generic text.
 */
using sistemaStock.Models;

namespace sistemaStock.Helpers
{
    /// <summary>
    /// Textos al operador para una lectura de balanza que no entregó peso.
    /// Se comparten entre la página de configuración y la venta manual.
    /// </summary>
    internal static class ScaleReadMessages
    {
        public static string Describe(ScaleReadResult result, ScaleConfig config)
        {
            switch (result.Failure)
            {
                case ScaleReadFailure.NotConfigured:
                    return "Activá tu balanza en Ajustes → Periféricos para utilizarla.";
                case ScaleReadFailure.PortUnavailable:
                    // Includes config.PortName so the operator sees which port could not be
                    // opened.
                    return $"No se pudo abrir el puerto {config.PortName}. Revisá que la balanza esté conectada y que ningún otro programa esté usando ese puerto.";
                case ScaleReadFailure.NoData:
                    return config.ModeEnum == ScaleMode.Continuous
                        ? "La balanza no envió el peso. Esperá a que el peso quede quieto y volvé a leer. Si sigue igual, revisá el cable y que la balanza esté configurada para transmitir el peso."
                        : "La balanza no respondió al pedido de peso. Revisá el cable y que la balanza esté configurada para transmitir el peso a pedido.";
                case ScaleReadFailure.Unreadable:
                    return "La balanza envió un dato que no se pudo interpretar. Revisá que el modelo elegido en Ajustes → Periféricos sea el de tu balanza.";
                // Reached for any Failure value not listed above.
                default:
                    return "No se pudo leer el peso.";
            }
        }

        /// <summary>
        /// Lowercase short form for the same cases as Describe, with the same Continuous split for
        /// NoData.
        /// </summary>
        public static string Status(ScaleReadResult result, ScaleConfig config)
        {
            switch (result.Failure)
            {
                case ScaleReadFailure.NotConfigured: return "no configurada";
                case ScaleReadFailure.PortUnavailable: return "puerto no disponible";
                case ScaleReadFailure.NoData: return config.ModeEnum == ScaleMode.Continuous
                    ? "esperando peso estable"
                    : "sin respuesta";
                case ScaleReadFailure.Unreadable: return "dato no reconocido";
                default: return "error de lectura";
            }
        }
    }
}
