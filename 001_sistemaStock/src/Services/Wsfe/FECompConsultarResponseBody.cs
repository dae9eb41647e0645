/*
 * Holds the FECompConsultar result, read as an element in the service namespace.
 */
using System.Xml.Serialization;
using Arca.Wsfe;

namespace sistemaStock.Services.Wsfe
{
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FECompConsultarResponseBody
    {
        [XmlElement(Order = 0)]
        public FECompConsultaResponse FECompConsultarResult { get; set; }
    }
}
