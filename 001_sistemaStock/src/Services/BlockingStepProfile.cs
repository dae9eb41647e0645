using System.Diagnostics;

namespace sistemaStock.Services
{
    /// <summary>
    /// Reloj del paso bloqueante en curso; se reinicia en cada paso registrado.
    /// </summary>
    internal struct BlockingStepProfile
    {
        public Stopwatch stepStopwatch;
    }
}
