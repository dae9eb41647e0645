/*
 * SOAP request for the WSFE FECompConsultar operation, with the authentication data and the query
 * inside one wrapper element.
 */
using System.ServiceModel;
using Arca.Wsfe;

namespace sistemaStock.Services.Wsfe
{
    [MessageContract(WrapperName = "FECompConsultar", WrapperNamespace = WsfeClient.ServiceNamespace, IsWrapped = true)]
    public class FECompConsultarRequest
    {
        [MessageBodyMember(Namespace = WsfeClient.ServiceNamespace, Order = 0)]
        public FEAuthRequest Auth;

        /// <summary>
        /// Order 1 serializes the query after Auth.
        /// </summary>
        [MessageBodyMember(Namespace = WsfeClient.ServiceNamespace, Order = 1)]
        public FECompConsultaReq FeCompConsReq;
    }
}
