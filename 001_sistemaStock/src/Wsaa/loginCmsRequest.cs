using System.ServiceModel;

namespace Wsaa
{
    [MessageContract(WrapperName = "loginCms", WrapperNamespace = LoginCMSClient.ServiceNamespace, IsWrapped = true)]
    public class loginCmsRequest
    {
        /// <summary>CMS firmado, en base64.</summary>
        [MessageBodyMember(Namespace = LoginCMSClient.ServiceNamespace, Order = 0)]
        public string in0 = string.Empty;
    }
}
