using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Error informado por WSFE (código y mensaje).
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class Err
    {
        [XmlElement(Order = 0)]
        public int Code { get; set; }

        [XmlElement(Order = 1)]
        public string Msg { get; set; }
    }
}
