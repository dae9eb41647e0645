using System.Xml.Serialization;

namespace Wsaa
{
    /// <summary>
    /// Detalle de la falla SOAP que declara WSAA; el texto viaja en faultstring.
    /// </summary>
    [XmlType(Namespace = LoginCMSClient.ServiceNamespace)]
    public class LoginFault
    {
    }
}
