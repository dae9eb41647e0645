using sistemaStock.Models;

namespace sistemaStock.Services
{
    /// <summary>
    /// Consulta del padrón de ARCA (constancia de inscripción) por CUIT/CUIL/DNI.
    /// </summary>
    public interface IConstanciaInscripcionService
    {
        /// <summary>
        /// Devuelve los datos fiscales de la persona, o null si no se encontró.
        /// </summary>
        Task<AfipConstanciaPersona?> BuscarPersonaAsync(string documento, CancellationToken ct = default);
    }
}
