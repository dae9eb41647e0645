/*
 * Exposes the contract's operations with plain arguments. Each method builds the matching request
 * wrapper from the auth data and parameters, then forwards it through the ClientBase channel. The
 * channel's task is returned without being awaited, so faults and cancellation reach the caller
 * unchanged. Binding and address come from whoever creates the client.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;
using Arca.Wsfe;

namespace sistemaStock.Services.Wsfe
{
    /// <summary>
    /// Cliente SOAP de WSFEv1. La dirección la da quien lo crea.
    /// </summary>
    public class WsfeClient : ClientBase<ServiceSoap>, IWsfeClient
    {
        /// <summary>
        /// Used as the contract namespace and as the prefix of every SOAP action, so changing it
        /// changes all four actions at once.
        /// </summary>
        internal const string ServiceNamespace = "http://ar.gov.afip.dif.FEV1/";

        public WsfeClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public Task<FECAESolicitarResponse> FECAESolicitarAsync(FEAuthRequest auth, FECAERequest feCAEReq)
            => Channel.FECAESolicitarAsync(new FECAESolicitarRequest { Auth = auth, FeCAEReq = feCAEReq });

        /// <summary>
        /// The point of sale and voucher type are copied as given into the request; no range check
        /// happens here.
        /// </summary>
        public Task<FECompUltimoAutorizadoResponse> FECompUltimoAutorizadoAsync(FEAuthRequest auth, int ptoVta, int cbteTipo)
            => Channel.FECompUltimoAutorizadoAsync(new FECompUltimoAutorizadoRequest { Auth = auth, PtoVta = ptoVta, CbteTipo = cbteTipo });

        public Task<FECompConsultarResponse> FECompConsultarAsync(FEAuthRequest auth, FECompConsultaReq feCompConsReq)
            => Channel.FECompConsultarAsync(new FECompConsultarRequest { Auth = auth, FeCompConsReq = feCompConsReq });

        public Task<FEDummyResponse> FEDummyAsync()
            => Channel.FEDummyAsync(new FEDummyRequest());
    }
}
