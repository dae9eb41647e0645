/*
 * Holds the FECAESolicitar result read from the service namespace.
 */
using System.Xml.Serialization;
using Arca.Wsfe;

namespace sistemaStock.Services.Wsfe
{
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FECAESolicitarResponseBody
    {
        [XmlElement(Order = 0)]
        public FECAEResponse FECAESolicitarResult { get; set; }
    }
}
