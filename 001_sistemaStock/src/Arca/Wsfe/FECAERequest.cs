using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Solicitud de CAE: cabecera y detalle de los comprobantes.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FECAERequest
    {
        [XmlElement(Order = 0)]
        public FECAECabRequest FeCabReq { get; set; }

        [XmlArray(Order = 1)]
        [XmlArrayItem("FECAEDetRequest", IsNullable = false)]
        public FECAEDetRequest[] FeDetReq { get; set; }
    }
}
