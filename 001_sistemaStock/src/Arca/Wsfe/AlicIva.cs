using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Alícuota de IVA del comprobante en WSFE.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class AlicIva
    {
        [XmlElement(Order = 0)]
        public int Id { get; set; }

        [XmlElement(Order = 1)]
        public double BaseImp { get; set; }

        [XmlElement(Order = 2)]
        public double Importe { get; set; }
    }
}
