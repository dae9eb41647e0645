/*
 * Serialized form of one associated voucher, sent in FECAEDetRequest.CbtesAsoc; XmlSerializer
 * writes its elements in Order sequence.
 */
using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Comprobante asociado de WSFE, tal como viaja (fechas yyyyMMdd).
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class CbteAsoc
    {
        [XmlElement(Order = 0)]
        public int Tipo { get; set; }

        [XmlElement(Order = 1)]
        public int PtoVta { get; set; }

        [XmlElement(Order = 2)]
        public long Nro { get; set; }

        /// <summary>
        /// Cuit is a string here, unlike the long in FEAuthRequest, and is left out when null.
        /// </summary>
        [XmlElement(Order = 3)]
        public string Cuit { get; set; }

        [XmlElement(Order = 4)]
        public string CbteFch { get; set; }
    }
}
