using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Cabecera de una solicitud de CAE: cantidad de registros, punto de venta y tipo.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FECAECabRequest
    {
        [XmlElement(Order = 0)]
        public int CantReg { get; set; }

        [XmlElement(Order = 1)]
        public int PtoVta { get; set; }

        [XmlElement(Order = 2)]
        public int CbteTipo { get; set; }
    }
}
