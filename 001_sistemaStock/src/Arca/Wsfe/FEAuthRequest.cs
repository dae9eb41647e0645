using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Credenciales de cada llamada a WSFE: el token y la firma del ticket de WSAA y el CUIT emisor.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class FEAuthRequest
    {
        [XmlElement(Order = 0)]
        public string Token { get; set; }

        [XmlElement(Order = 1)]
        public string Sign { get; set; }

        [XmlElement(Order = 2)]
        public long Cuit { get; set; }
    }
}
