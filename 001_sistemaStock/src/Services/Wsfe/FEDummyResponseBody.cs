/*
 * Holds the FEDummy result, read as an element in the service namespace.
 */
using System.Xml.Serialization;
using Arca.Wsfe;

namespace sistemaStock.Services.Wsfe
{
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FEDummyResponseBody
    {
        [XmlElement(Order = 0)]
        public DummyResponse FEDummyResult { get; set; }
    }
}
