using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Dato opcional del comprobante en WSFE (identificador y valor).
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class Opcional
    {
        [XmlElement(Order = 0)]
        public string Id { get; set; }

        [XmlElement(Order = 1)]
        public string Valor { get; set; }
    }
}
