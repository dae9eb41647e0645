/*
 * SOAP response for FEDummy, read without a message wrapper.
 */
using System.ServiceModel;

namespace sistemaStock.Services.Wsfe
{
    [MessageContract(IsWrapped = false)]
    public class FEDummyResponse
    {
        /// <summary>
        /// The element named FEDummyResponse is read into Body.
        /// </summary>
        [MessageBodyMember(Name = "FEDummyResponse", Namespace = WsfeClient.ServiceNamespace, Order = 0)]
        public FEDummyResponseBody Body;
    }
}
