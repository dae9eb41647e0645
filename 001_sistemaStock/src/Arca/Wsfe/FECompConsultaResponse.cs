/*
 * Reply of the voucher query: ResultGet carries the voucher, while Errors and Events hold service
 * messages, here with Errors before Events, the reverse of FECAEResponse.
 */
using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Respuesta de FECompConsultar.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FECompConsultaResponse
    {
        [XmlElement(Order = 0)]
        public FECompConsResponse ResultGet { get; set; }

        [XmlArray(Order = 1)]
        [XmlArrayItem("Err", IsNullable = false)]
        public Err[] Errors { get; set; }

        [XmlArray(Order = 2)]
        [XmlArrayItem("Evt", IsNullable = false)]
        public Evt[] Events { get; set; }
    }
}
