using System;
using System.Collections.Generic;

namespace sistemaStock.Helpers
{
    // Herramienta de desarrollador: prueba los avisos de la licencia sin esperar los días reales.
    // Solo se activa con la variable de entorno PRIRATO_DEMO_PREVIEW=1 en la PC de desarrollo.
    // Como no hay variable de entorno, en la PC de un cliente esto no aparece nunca.
    internal static class DemoPruebaPolicy
    {
        internal const string Variable = "PRIRATO_DEMO_PREVIEW";
        internal const string BotonProbarDemo = "Probar demo";
        internal const string TituloModoPrueba = "Modo prueba";
        internal const string TextoModoPrueba = "Modo prueba: acá se pediría tu licencia.";
        internal const string TextoConfirmarEjemplos =
            "Esto carga productos de ejemplo de verdad en esta base. ¿Seguís?";

        // Los 7 días de prueba del instalador, para la bienvenida.
        internal const int DiasBienvenida = 7;

        private static readonly TimeSpan TresDias = TimeSpan.FromDays(3);
        private static readonly TimeSpan UnDia = TimeSpan.FromDays(1);
        private static readonly TimeSpan UnaHora = TimeSpan.FromHours(1);
        private static readonly TimeSpan CincoDias = TimeSpan.FromDays(5);
        private static readonly TimeSpan UltimoDiaMaximo = TimeSpan.FromHours(3);

        /// <summary>
        /// The order of this list is the order shown in the menu.
        /// </summary>
        internal static readonly IReadOnlyList<DemoPruebaItem> Menu = new[]
        {
            new DemoPruebaItem(DemoPruebaOpcion.VerBienvenida, "Ver la bienvenida"),
            new DemoPruebaItem(DemoPruebaOpcion.OfrecerEjemplos, "Ofrecer productos de ejemplo"),
            new DemoPruebaItem(DemoPruebaOpcion.BarraCincoDias, "Mostrar la barra: quedan 5 días"),
            new DemoPruebaItem(DemoPruebaOpcion.BarraUltimoDia, "Mostrar la barra: último día"),
            new DemoPruebaItem(DemoPruebaOpcion.AvisoTresDias, "Aviso: quedan 3 días"),
            new DemoPruebaItem(DemoPruebaOpcion.AvisoUnDia, "Aviso: queda 1 día"),
            new DemoPruebaItem(DemoPruebaOpcion.AvisoUnaHora, "Aviso: queda 1 hora"),
            new DemoPruebaItem(DemoPruebaOpcion.VerCierre, "Ver el cierre por vencimiento"),
            new DemoPruebaItem(DemoPruebaOpcion.VerPantallaFinal, "Ver la pantalla final"),
            new DemoPruebaItem(DemoPruebaOpcion.VerRecorrido, "Ver el recorrido de primeros pasos"),
            new DemoPruebaItem(DemoPruebaOpcion.ActualizacionesPorVencer, "Actualizaciones: aviso 15 días antes"),
            new DemoPruebaItem(DemoPruebaOpcion.ActualizacionesVencidas, "Actualizaciones: aviso de vencidas"),
            new DemoPruebaItem(DemoPruebaOpcion.ActualizacionesLinea, "Actualizaciones: línea de vencidas"),
            new DemoPruebaItem(DemoPruebaOpcion.Salir, "Salir del modo prueba"),
        };

        internal static bool EstaActivo(string? valor)
        {
            // A missing variable is treated as empty, and surrounding spaces are ignored.
            string v = (valor ?? string.Empty).Trim();
            // Only "1" or "true" in any letter case switch it on; any other value leaves it off.
            return v == "1" || string.Equals(v, "true", StringComparison.OrdinalIgnoreCase);
        }

        // El lector es reemplazable para probar sin tocar el proceso.
        internal static bool Leer(Func<string?>? lector = null)
        {
            try
            {
                // If no reader is given, it reads the real environment variable.
                return EstaActivo((lector ?? LeerVariable)());
            }
            catch (Exception)
            {
                // Any failure while reading, such as a throwing reader, counts as off, so preview
                // mode never switches on by accident.
                return false;
            }
        }

        private static string? LeerVariable()
        {
            return Environment.GetEnvironmentVariable(Variable);
        }

        internal static bool ActivaLaPrueba(DemoPruebaOpcion opcion)
        {
            // Every menu entry except Salir starts or keeps the preview running.
            return opcion != DemoPruebaOpcion.Salir;
        }

        internal static bool EsDeActualizaciones(DemoPruebaOpcion opcion)
        {
            return opcion == DemoPruebaOpcion.ActualizacionesPorVencer
                || opcion == DemoPruebaOpcion.ActualizacionesVencidas
                || opcion == DemoPruebaOpcion.ActualizacionesLinea;
        }

        // Qué momento del aviso por correo simular; null si la opción no es esa.
        internal static ActualizacionesAvisoMomento? MomentoDeActualizaciones(DemoPruebaOpcion opcion)
        {
            switch (opcion)
            {
                case DemoPruebaOpcion.ActualizacionesPorVencer:
                    return ActualizacionesAvisoMomento.PorVencer;
                case DemoPruebaOpcion.ActualizacionesVencidas:
                    return ActualizacionesAvisoMomento.Vencidas;
                default:
                    return null;
            }
        }

        // El "hasta" de Actualizaciones que maqueta cada momento: en PorVencer todavía le queda
        // poco para vencer (cae dentro del aviso de los 15 días); en Vencidas ya venció (pasó
        // 1 día).
        internal static DateTimeOffset ActualizacionesHastaSimulada(DemoPruebaOpcion opcion, DateTimeOffset ahora)
        {
            if (opcion == DemoPruebaOpcion.ActualizacionesPorVencer)
            {
                // Exactly 15 days ahead, so it sits at the edge of the 15-day warning window.
                return ahora + TimeSpan.FromDays(15);
            }
            // Any option other than PorVencer, including ActualizacionesLinea, gets a date one day
            // in the past, so it is already expired.
            return ahora - UnDia;
        }

        // Qué momento del aviso simular; null si la opción no es ninguno de los tres avisos.
        internal static DemoAvisoMomento? MomentoDelAviso(DemoPruebaOpcion opcion)
        {
            switch (opcion)
            {
                case DemoPruebaOpcion.AvisoTresDias:
                    return DemoAvisoMomento.TresDias;
                case DemoPruebaOpcion.AvisoUnDia:
                    return DemoAvisoMomento.UnDia;
                case DemoPruebaOpcion.AvisoUnaHora:
                    return DemoAvisoMomento.UnaHora;
                default:
                    return null;
            }
        }

        internal static DateTimeOffset ExpiraSimulada(
            DemoPruebaOpcion opcion,
            DateTimeOffset ahora,
            TimeZoneInfo? zona = null)
        {
            switch (opcion)
            {
                case DemoPruebaOpcion.AvisoTresDias:
                    return ahora + TresDias;
                case DemoPruebaOpcion.AvisoUnDia:
                    return ahora + UnDia;
                case DemoPruebaOpcion.AvisoUnaHora:
                    return ahora + UnaHora;
                case DemoPruebaOpcion.BarraUltimoDia:
                    // The day's end is taken in the given zone, or the machine's local zone if
                    // none is given, so the "last day" bar matches the calendar day the user sees.
                    return ahora + EsperaUltimoDia(ahora, zona ?? TimeZoneInfo.Local);
                default:
                    // Every other option, including BarraCincoDias and options that are not about
                    // expiry, falls back to five days ahead.
                    return ahora + CincoDias;
            }
        }

        // La mitad del tiempo que le queda al día hasta su medianoche, sin pasar de tres horas;
        // así la prueba vence dentro del mismo día.
        private static TimeSpan EsperaUltimoDia(DateTimeOffset ahora, TimeZoneInfo zona)
        {
            DateTimeOffset hora = TimeZoneInfo.ConvertTime(ahora, zona);
            DateTime medianoche = hora.Date.AddDays(1);
            // Midnight takes the offset that applies at midnight itself, not the current one, so a
            // daylight-saving change later in the day still gives the right instant.
            TimeSpan hasta = new DateTimeOffset(medianoche, zona.GetUtcOffset(medianoche)) - ahora;
            // Half of what remains keeps the expiry strictly after now and before midnight, as
            // long as now is before midnight.
            TimeSpan mitad = TimeSpan.FromTicks(hasta.Ticks / 2);
            // Example: at 22:00 local, midnight is 2 h away, half is 1 h, so it expires at 23:00.
            // At 08:00, half of 16 h is 8 h, capped to 3 h, so it expires at 11:00.
            return mitad < UltimoDiaMaximo ? mitad : UltimoDiaMaximo;
        }

        // Lo que se maqueta como el alta de la prueba: los primeros 7 días.
        internal static DateTime HastaBienvenida(DateTimeOffset ahora, TimeZoneInfo? zona = null)
        {
            // The date is cut in the chosen zone before adding days. That way the end of the
            // welcome period falls on a local calendar date, not a UTC one.
            DateTimeOffset hora = TimeZoneInfo.ConvertTime(ahora, zona ?? TimeZoneInfo.Local);
            return hora.Date.AddDays(DiasBienvenida);
        }
    }
}
