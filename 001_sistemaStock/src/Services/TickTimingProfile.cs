using System.Collections.Generic;
using System.Diagnostics;

namespace sistemaStock.Services
{
    /// <summary>
    /// Duración de cada etapa de un ciclo, en milisegundos, y el reloj de la etapa en curso.
    /// </summary>
    internal struct TickTimingProfile
    {
        public Dictionary<string, long> stageDurations;
        public Stopwatch stageStopwatch;
    }
}
