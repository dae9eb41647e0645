using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Actividad del emisor informada en el comprobante.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class Actividad
    {
        [XmlElement(Order = 0)]
        public long Id { get; set; }
    }
}
