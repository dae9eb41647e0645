/*
 * SOAP response for FECompConsultar, read without a message wrapper.
 */
using System.ServiceModel;

namespace sistemaStock.Services.Wsfe
{
    [MessageContract(IsWrapped = false)]
    public class FECompConsultarResponse
    {
        /// <summary>
        /// The element named FECompConsultarResponse is read into Body.
        /// </summary>
        [MessageBodyMember(Name = "FECompConsultarResponse", Namespace = WsfeClient.ServiceNamespace, Order = 0)]
        public FECompConsultarResponseBody Body;
    }
}
