using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Comprobante a consultar: tipo, número y punto de venta.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FECompConsultaReq
    {
        [XmlElement(Order = 0)]
        public int CbteTipo { get; set; }

        [XmlElement(Order = 1)]
        public long CbteNro { get; set; }

        [XmlElement(Order = 2)]
        public int PtoVta { get; set; }
    }
}
