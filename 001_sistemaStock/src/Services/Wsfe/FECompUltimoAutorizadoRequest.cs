/*
 * SOAP request for the WSFE FECompUltimoAutorizado operation. It sends the authentication data,
 * then PtoVta and CbteTipo, as child elements of one wrapper.
 */
using System.ServiceModel;
using Arca.Wsfe;

namespace sistemaStock.Services.Wsfe
{
    [MessageContract(WrapperName = "FECompUltimoAutorizado", WrapperNamespace = WsfeClient.ServiceNamespace, IsWrapped = true)]
    public class FECompUltimoAutorizadoRequest
    {
        [MessageBodyMember(Namespace = WsfeClient.ServiceNamespace, Order = 0)]
        public FEAuthRequest Auth;

        /// <summary>
        /// The Order values fix the element sequence: Auth first, then PtoVta, then CbteTipo.
        /// </summary>
        [MessageBodyMember(Namespace = WsfeClient.ServiceNamespace, Order = 1)]
        public int PtoVta;

        [MessageBodyMember(Namespace = WsfeClient.ServiceNamespace, Order = 2)]
        public int CbteTipo;
    }
}
