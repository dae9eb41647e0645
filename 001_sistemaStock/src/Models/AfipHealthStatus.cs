using System;
using System.Collections.Generic;

namespace sistemaStock.Models
{
    /// <summary>
    /// Resultado de la consulta de disponibilidad de los servicios de AFIP.
    /// Se considera operativo únicamente cuando respondieron los tres.
    /// </summary>
    public sealed record AfipHealthStatus(
        bool AplicacionOk,
        bool BaseDatosOk,
        bool AutenticacionOk,
        DateTime ConsultaUtc)
    {
        /// <summary>True cuando los tres servicios respondieron correctamente.</summary>
        public bool Operativo => AplicacionOk && BaseDatosOk && AutenticacionOk;

        /// <summary>Nombres de los servicios que no respondieron, en el orden del chequeo.</summary>
        public IReadOnlyList<string> ServiciosConProblema
        {
            // Built anew on every read from the three flags, so it always agrees with Operativo:
            // empty exactly when Operativo is true.
            get
            {
                // Capacity 3 because at most one entry is added per service flag.
                var lista = new List<string>(3);
                if (!AplicacionOk) lista.Add("consulta de comprobantes");
                if (!BaseDatosOk) lista.Add("base de datos de comprobantes");
                if (!AutenticacionOk) lista.Add("autenticación");
                return lista;
            }
        }
    }
}
