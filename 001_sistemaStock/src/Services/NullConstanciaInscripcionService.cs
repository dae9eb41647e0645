/*
 * Provides a constancia lookup that never searches, so callers always receive no person.
 */
namespace sistemaStock.Services
{
    /// <summary>
    /// Implementación null-object que devuelve null siempre.
    /// </summary>
    public sealed class NullConstanciaInscripcionService : IConstanciaInscripcionService
    {
        /// <summary>
        /// Returns an already completed task holding null; documento and ct are never read, so
        /// cancelling has no effect.
        /// </summary>
        public System.Threading.Tasks.Task<sistemaStock.Models.AfipConstanciaPersona> BuscarPersonaAsync(string documento, System.Threading.CancellationToken ct = default)
            => System.Threading.Tasks.Task.FromResult<sistemaStock.Models.AfipConstanciaPersona>(null!);
    }
}
