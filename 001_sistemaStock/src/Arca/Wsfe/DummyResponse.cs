using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Estado de los servidores de WSFE ("OK" cuando funcionan).
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class DummyResponse
    {
        [XmlElement(Order = 0)]
        public string AppServer { get; set; }

        [XmlElement(Order = 1)]
        public string DbServer { get; set; }

        [XmlElement(Order = 2)]
        public string AuthServer { get; set; }
    }
}
