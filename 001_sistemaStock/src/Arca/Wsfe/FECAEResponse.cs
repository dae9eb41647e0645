/*
 * Reply of the CAE request as deserialized by XmlSerializer: a header, the per-voucher details,
 * and separate Events and Errors lists. Any of the arrays can be null when the reply omits it.
 */
using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Respuesta de FECAESolicitar.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FECAEResponse
    {
        [XmlElement(Order = 0)]
        public FECAECabResponse FeCabResp { get; set; }

        [XmlArray(Order = 1)]
        [XmlArrayItem("FECAEDetResponse", IsNullable = false)]
        public FECAEDetResponse[] FeDetResp { get; set; }

        [XmlArray(Order = 2)]
        [XmlArrayItem("Evt", IsNullable = false)]
        public Evt[] Events { get; set; }

        [XmlArray(Order = 3)]
        [XmlArrayItem("Err", IsNullable = false)]
        public Err[] Errors { get; set; }
    }
}
