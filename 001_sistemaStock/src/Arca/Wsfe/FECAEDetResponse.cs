/*
 * One voucher result inside FECAEResponse.FeDetResp, filled by XmlSerializer from the reply. It
 * echoes the document and number fields of the request; CAE and CAEFchVto are strings kept exactly
 * as received.
 */
using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Resultado de un comprobante: A (aprobado) con CAE y vencimiento, o R (rechazado) con observaciones.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FECAEDetResponse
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

        [XmlElement(Order = 6)]
        public string Resultado { get; set; }

        /// <summary>
        /// Observaciones stays null when the reply has no such element, so check it before
        /// iterating.
        /// </summary>
        [XmlArray(Order = 7)]
        [XmlArrayItem("Obs", IsNullable = false)]
        public Obs[] Observaciones { get; set; }

        [XmlElement(Order = 8)]
        public string CAE { get; set; }

        [XmlElement(Order = 9)]
        public string CAEFchVto { get; set; }
    }
}
