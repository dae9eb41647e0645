/*
 * Result of a voucher query: inherits every FECAEDetRequest field and adds authorization data,
 * observations, point of sale and type. The Order values restart at 0 and rank only these added
 * members; XmlSerializer places the inherited members before them.
 */
using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Comprobante ya autorizado, tal como lo devuelve FECompConsultar.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FECompConsResponse : FECAEDetRequest
    {
        [XmlElement(Order = 0)]
        public string Resultado { get; set; }

        [XmlElement(Order = 1)]
        public string CodAutorizacion { get; set; }

        [XmlElement(Order = 2)]
        public string EmisionTipo { get; set; }

        [XmlElement(Order = 3)]
        public string FchVto { get; set; }

        [XmlElement(Order = 4)]
        public string FchProceso { get; set; }

        [XmlArray(Order = 5)]
        [XmlArrayItem("Obs", IsNullable = false)]
        public Obs[] Observaciones { get; set; }

        [XmlElement(Order = 6)]
        public int PtoVta { get; set; }

        [XmlElement(Order = 7)]
        public int CbteTipo { get; set; }
    }
}
