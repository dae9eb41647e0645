/*
 * Wraps the four WSFEv1 calls AfipService makes. Each call returns the response message, and the
 * result is read from its Body. The client is disposable and exposes Abort.
 */
using System.ServiceModel.Description;
using Arca.Wsfe;

namespace sistemaStock.Services.Wsfe
{
    /// <summary>
    /// Las operaciones de WSFEv1 que usa <see cref="AfipService"/>.
    /// </summary>
    public interface IWsfeClient : IDisposable
    {
        /// <summary>
        /// Exposes the client's ClientCredentials so they can be set before a call.
        /// </summary>
        ClientCredentials ClientCredentials { get; }

        Task<FECAESolicitarResponse> FECAESolicitarAsync(FEAuthRequest auth, FECAERequest feCAEReq);

        /// <summary>
        /// ptoVta and cbteTipo are sent unchanged as the PtoVta and CbteTipo elements of the
        /// request.
        /// </summary>
        Task<FECompUltimoAutorizadoResponse> FECompUltimoAutorizadoAsync(FEAuthRequest auth, int ptoVta, int cbteTipo);

        Task<FECompConsultarResponse> FECompConsultarAsync(FEAuthRequest auth, FECompConsultaReq feCompConsReq);

        Task<FEDummyResponse> FEDummyAsync();

        void Abort();
    }
}
