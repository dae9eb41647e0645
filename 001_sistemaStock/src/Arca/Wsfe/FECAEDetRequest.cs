/*
 * Body of one voucher in FECAERequest.FeDetReq, and also the base class of FECompConsResponse,
 * which reads these same fields back. XmlSerializer writes the elements in Order sequence.
 * Value-type fields such as the amounts and ids are always written, zeros included, while null
 * strings, null arrays and a null PeriodoAsoc are left out of the XML.
 */
using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Detalle de un comprobante a autorizar (importes en la moneda del comprobante, fechas yyyyMMdd).
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FECAEDetRequest
    {
        [XmlElement(Order = 0)]
        public int Concepto { get; set; }

        [XmlElement(Order = 1)]
        public int DocTipo { get; set; }

        [XmlElement(Order = 2)]
        public long DocNro { get; set; }

        [XmlElement(Order = 3)]
        public long CbteDesde { get; set; }

        [XmlElement(Order = 4)]
        public long CbteHasta { get; set; }

        [XmlElement(Order = 5)]
        public string CbteFch { get; set; }

        /// <summary>
        /// The amounts are doubles, so XmlSerializer writes them with invariant formatting (a dot
        /// as decimal separator) whatever the culture of the PC.
        /// </summary>
        [XmlElement(Order = 6)]
        public double ImpTotal { get; set; }

        [XmlElement(Order = 7)]
        public double ImpTotConc { get; set; }

        [XmlElement(Order = 8)]
        public double ImpNeto { get; set; }

        [XmlElement(Order = 9)]
        public double ImpOpEx { get; set; }

        [XmlElement(Order = 10)]
        public double ImpTrib { get; set; }

        [XmlElement(Order = 11)]
        public double ImpIVA { get; set; }

        /// <summary>
        /// These date strings are simply omitted from the XML while they are null.
        /// </summary>
        [XmlElement(Order = 12)]
        public string FchServDesde { get; set; }

        [XmlElement(Order = 13)]
        public string FchServHasta { get; set; }

        [XmlElement(Order = 14)]
        public string FchVtoPago { get; set; }

        [XmlElement(Order = 15)]
        public string MonId { get; set; }

        [XmlElement(Order = 16)]
        public double MonCotiz { get; set; }

        [XmlElement(Order = 17)]
        public string CanMisMonExt { get; set; }

        /// <summary>
        /// CondicionIVAReceptorId is an int, so 0 is sent when it was never set.
        /// </summary>
        [XmlElement(Order = 18)]
        public int CondicionIVAReceptorId { get; set; }

        /// <summary>
        /// Each array becomes a wrapper element with one child per item; an empty array still
        /// writes the empty wrapper, which a null array does not.
        /// </summary>
        [XmlArray(Order = 19)]
        [XmlArrayItem("CbteAsoc", IsNullable = false)]
        public CbteAsoc[] CbtesAsoc { get; set; }

        [XmlArray(Order = 20)]
        [XmlArrayItem("Tributo", IsNullable = false)]
        public Tributo[] Tributos { get; set; }

        [XmlArray(Order = 21)]
        [XmlArrayItem("AlicIva", IsNullable = false)]
        public AlicIva[] Iva { get; set; }

        [XmlArray(Order = 22)]
        [XmlArrayItem("Opcional", IsNullable = false)]
        public Opcional[] Opcionales { get; set; }

        [XmlArray(Order = 23)]
        [XmlArrayItem("Comprador", IsNullable = false)]
        public Comprador[] Compradores { get; set; }

        [XmlElement(Order = 24)]
        public Periodo PeriodoAsoc { get; set; }

        [XmlArray(Order = 25)]
        [XmlArrayItem("Actividad", IsNullable = false)]
        public Actividad[] Actividades { get; set; }
    }
}
