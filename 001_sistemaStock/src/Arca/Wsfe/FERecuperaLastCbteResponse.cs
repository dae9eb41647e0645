/*
 * Reply naming the last authorized voucher number for a point of sale and type, with its own
 * Errors and Events lists in that order.
 */
using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Último comprobante autorizado para un punto de venta y tipo.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FERecuperaLastCbteResponse
    {
        [XmlElement(Order = 0)]
        public int PtoVta { get; set; }

        [XmlElement(Order = 1)]
        public int CbteTipo { get; set; }

        /// <summary>
        /// CbteNro is a long and reads 0 when the element is absent.
        /// </summary>
        [XmlElement(Order = 2)]
        public long CbteNro { get; set; }

        [XmlArray(Order = 3)]
        [XmlArrayItem("Err", IsNullable = false)]
        public Err[] Errors { get; set; }

        [XmlArray(Order = 4)]
        [XmlArrayItem("Evt", IsNullable = false)]
        public Evt[] Events { get; set; }
    }
}
