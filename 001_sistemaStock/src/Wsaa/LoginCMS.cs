using System.ServiceModel;

namespace Wsaa
{
    /// <summary>
    /// Contrato del servicio de autenticación de ARCA (WSAA): una sola operación, loginCms, que
    /// recibe el TRA firmado (CMS en base64) y devuelve el ticket de acceso en XML.
    /// </summary>
    [ServiceContract(Namespace = LoginCMSClient.ServiceNamespace, Name = "LoginCMS")]
    public interface LoginCMS
    {
        [OperationContract(Action = "", ReplyAction = "*")]
        [FaultContract(typeof(LoginFault), Action = "", Name = "fault")]
        [XmlSerializerFormat(SupportFaults = true)]
        Task<loginCmsResponse> loginCmsAsync(loginCmsRequest request);
    }
}
