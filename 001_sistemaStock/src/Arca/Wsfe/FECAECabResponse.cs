/*
 * Header returned inside FECAEResponse and filled by XmlSerializer in Order sequence; it echoes
 * the point of sale and voucher type of the request.
 */
using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Cabecera de la respuesta de CAE.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FECAECabResponse
    {
        [XmlElement(Order = 0)]
        public long Cuit { get; set; }

        [XmlElement(Order = 1)]
        public int PtoVta { get; set; }

        [XmlElement(Order = 2)]
        public int CbteTipo { get; set; }

        /// <summary>
        /// FchProceso is kept as the raw string received; nothing here parses it.
        /// </summary>
        [XmlElement(Order = 3)]
        public string FchProceso { get; set; }

        [XmlElement(Order = 4)]
        public int CantReg { get; set; }

        [XmlElement(Order = 5)]
        public string Resultado { get; set; }

        [XmlElement(Order = 6)]
        public string Reproceso { get; set; }
    }
}
