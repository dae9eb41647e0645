using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Evento informado por WSFE (avisos del servicio).
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class Evt
    {
        [XmlElement(Order = 0)]
        public int Code { get; set; }

        [XmlElement(Order = 1)]
        public string Msg { get; set; }
    }
}
