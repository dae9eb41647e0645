using System.ServiceModel;
using System.ServiceModel.Channels;

namespace Wsaa
{
    /// <summary>
    /// Cliente SOAP de WSAA. La dirección la da quien lo crea.
    /// </summary>
    public class LoginCMSClient : ClientBase<LoginCMS>
    {
        internal const string ServiceNamespace = "http://wsaa.view.sua.dvadac.desein.afip.gov";

        public LoginCMSClient(Binding binding, EndpointAddress remoteAddress)
            : base(binding, remoteAddress)
        {
        }

        public Task<loginCmsResponse> loginCmsAsync(string in0)
            => Channel.loginCmsAsync(new loginCmsRequest { in0 = in0 });
    }
}
