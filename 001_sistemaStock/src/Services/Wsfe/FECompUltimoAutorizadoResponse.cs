/*
 * SOAP response for FECompUltimoAutorizado, read without a message wrapper.
 */
using System.ServiceModel;

namespace sistemaStock.Services.Wsfe
{
    [MessageContract(IsWrapped = false)]
    public class FECompUltimoAutorizadoResponse
    {
        /// <summary>
        /// The element named FECompUltimoAutorizadoResponse is read into Body.
        /// </summary>
        [MessageBodyMember(Name = "FECompUltimoAutorizadoResponse", Namespace = WsfeClient.ServiceNamespace, Order = 0)]
        public FECompUltimoAutorizadoResponseBody Body;
    }
}
