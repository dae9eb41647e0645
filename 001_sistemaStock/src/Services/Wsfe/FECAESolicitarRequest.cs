/*
 * SOAP request for the WSFE FECAESolicitar operation. It sends the authentication data and the
 * authorization request inside one wrapper element.
 */
using System.ServiceModel;
using Arca.Wsfe;

namespace sistemaStock.Services.Wsfe
{
    [MessageContract(WrapperName = "FECAESolicitar", WrapperNamespace = WsfeClient.ServiceNamespace, IsWrapped = true)]
    public class FECAESolicitarRequest
    {
        [MessageBodyMember(Namespace = WsfeClient.ServiceNamespace, Order = 0)]
        public FEAuthRequest Auth;

        /// <summary>
        /// Order 1 places the request after Auth inside the wrapper.
        /// </summary>
        [MessageBodyMember(Namespace = WsfeClient.ServiceNamespace, Order = 1)]
        public FECAERequest FeCAEReq;
    }
}
