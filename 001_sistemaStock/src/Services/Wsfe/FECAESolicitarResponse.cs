/*
 * SOAP response for FECAESolicitar, read without a message wrapper.
 */
using System.ServiceModel;

namespace sistemaStock.Services.Wsfe
{
    [MessageContract(IsWrapped = false)]
    public class FECAESolicitarResponse
    {
        /// <summary>
        /// The element named FECAESolicitarResponse is read into Body.
        /// </summary>
        [MessageBodyMember(Name = "FECAESolicitarResponse", Namespace = WsfeClient.ServiceNamespace, Order = 0)]
        public FECAESolicitarResponseBody Body;
    }
}
