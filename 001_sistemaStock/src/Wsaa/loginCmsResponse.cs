using System.ServiceModel;

namespace Wsaa
{
    [MessageContract(WrapperName = "loginCmsResponse", WrapperNamespace = LoginCMSClient.ServiceNamespace, IsWrapped = true)]
    public class loginCmsResponse
    {
        /// <summary>El loginTicketResponse (XML) con token, sign y vencimiento.</summary>
        [MessageBodyMember(Namespace = LoginCMSClient.ServiceNamespace, Order = 0)]
        public string loginCmsReturn = string.Empty;
    }
}
