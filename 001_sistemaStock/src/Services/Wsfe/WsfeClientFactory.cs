/*
 * Builds a new WsfeClient for each binding and address, so callers depend only on
 * IWsfeClientFactory and never construct the client directly.
 */
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace sistemaStock.Services.Wsfe
{
    /// <summary>
    /// Crea clientes <see cref="WsfeClient"/> reales.
    /// </summary>
    public sealed class WsfeClientFactory : IWsfeClientFactory
    {
        public IWsfeClient Create(Binding binding, EndpointAddress address)
            => new WsfeClient(binding, address);
    }
}
