/*
 * Holds the FECompUltimoAutorizado result, read as an element in the service namespace.
 */
using System.Xml.Serialization;
using Arca.Wsfe;

namespace sistemaStock.Services.Wsfe
{
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FECompUltimoAutorizadoResponseBody
    {
        [XmlElement(Order = 0)]
        public FERecuperaLastCbteResponse FECompUltimoAutorizadoResult { get; set; }
    }
}
