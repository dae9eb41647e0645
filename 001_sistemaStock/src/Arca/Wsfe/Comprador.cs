/*
 * One entry of FECAEDetRequest.Compradores; XmlSerializer writes DocTipo, DocNro and Porcentaje in
 * that order, and always writes all three because they are value types.
 */
using System.Xml.Serialization;
using sistemaStock.Services.Wsfe;

namespace Arca.Wsfe
{
    /// <summary>
    /// Comprador adicional del comprobante en WSFE.
    /// </summary>
    [XmlType(Namespace = WsfeClient.ServiceNamespace)]
    public class Comprador
    {
        [XmlElement(Order = 0)]
        public int DocTipo { get; set; }

        [XmlElement(Order = 1)]
        public long DocNro { get; set; }

        [XmlElement(Order = 2)]
        public double Porcentaje { get; set; }
    }
}
