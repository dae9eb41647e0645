/*
 * SOAP request for FEDummy, sent as an empty wrapper element with no children.
 */
using System.ServiceModel;

namespace sistemaStock.Services.Wsfe
{
    [MessageContract(WrapperName = "FEDummy", WrapperNamespace = WsfeClient.ServiceNamespace, IsWrapped = true)]
    public class FEDummyRequest
    {
    }
}
