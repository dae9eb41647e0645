using System.ServiceModel;
using System.ServiceModel.Channels;

namespace sistemaStock.Services.Wsfe
{
    /// <summary>
    /// Crea el cliente de WSFE para un binding y una dirección.
    /// </summary>
    public interface IWsfeClientFactory
    {
        IWsfeClient Create(Binding binding, EndpointAddress address);
    }
}
