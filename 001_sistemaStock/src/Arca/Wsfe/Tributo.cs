/*
 * One tax line inside FECAEDetRequest.Tributos, written by XmlSerializer in Order sequence.
 */
using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Tributo del comprobante en WSFE.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class Tributo
    {
        /// <summary>
        /// Id is a short, unlike the int ids of AlicIva, so values outside its range cannot be
        /// held.
        /// </summary>
        [XmlElement(Order = 0)]
        public short Id { get; set; }

        [XmlElement(Order = 1)]
        public string Desc { get; set; }

        [XmlElement(Order = 2)]
        public double BaseImp { get; set; }

        [XmlElement(Order = 3)]
        public double Alic { get; set; }

        [XmlElement(Order = 4)]
        public double Importe { get; set; }
    }
}
