/*
 * Declares the service contract that the client's channel is built on. It has four asynchronous
 * SOAP operations, and each one takes a single request wrapper and returns a response wrapper.
 * Each SOAP action is the shared service namespace followed by the operation name. Messages go
 * through XmlSerializer with faults supported, and WsfeClient wraps these calls with plain
 * arguments.
 */
using System.ServiceModel;

namespace sistemaStock.Services.Wsfe
{
    /// <summary>
    /// Contrato de WSFEv1 (factura electrónica de ARCA), solo con las operaciones que usa el
    /// programa.
    /// </summary>
    [ServiceContract(Namespace = WsfeClient.ServiceNamespace, Name = "ServiceSoap")]
    public interface ServiceSoap
    {
        /// <summary>
        /// ReplyAction "*" accepts a reply carrying any action header, so the response is not
        /// matched against a specific reply action.
        /// </summary>
        [OperationContract(Action = WsfeClient.ServiceNamespace + "FECAESolicitar", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        Task<FECAESolicitarResponse> FECAESolicitarAsync(FECAESolicitarRequest request);

        [OperationContract(Action = WsfeClient.ServiceNamespace + "FECompUltimoAutorizado", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        Task<FECompUltimoAutorizadoResponse> FECompUltimoAutorizadoAsync(FECompUltimoAutorizadoRequest request);

        [OperationContract(Action = WsfeClient.ServiceNamespace + "FECompConsultar", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        Task<FECompConsultarResponse> FECompConsultarAsync(FECompConsultarRequest request);

        /// <summary>
        /// Takes an empty request wrapper, so it needs no authentication data.
        /// </summary>
        [OperationContract(Action = WsfeClient.ServiceNamespace + "FEDummy", ReplyAction = "*")]
        [XmlSerializerFormat(SupportFaults = true)]
        Task<FEDummyResponse> FEDummyAsync(FEDummyRequest request);
    }
}
