using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Período asociado de una nota (fechas yyyyMMdd).
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class Periodo
    {
        [XmlElement(Order = 0)]
        public string FchDesde { get; set; }

        [XmlElement(Order = 1)]
        public string FchHasta { get; set; }
    }
}
