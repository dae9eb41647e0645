/*
 * Declares the async calls the app makes to its payment backend: account status and linking,
 * listing and selecting terminals, creating, reading and cancelling orders by a caller-supplied
 * operation id, acknowledging an order against a sale, listing pending orders, and setting up QR
 * stores and registers. Every call takes an optional CancellationToken.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using sistemaStock.Models;

namespace sistemaStock.Services
{
    /// <summary>
    /// API del backend de Mercado Pago Point y QR.
    /// </summary>
    public interface IPointBackendClient
    {
        Task<PointStatusDto> GetStatusAsync(CancellationToken ct = default);
        Task<PointLinkDto> StartLinkAsync(CancellationToken ct = default);
        Task<PointLinkDto> GetLinkStatusAsync(string linkId, CancellationToken ct = default);
        Task<IReadOnlyList<PointTerminalDto>> GetTerminalsAsync(CancellationToken ct = default);
        Task<PointTerminalDto> SelectTerminalAsync(string terminalId, CancellationToken ct = default);
        /// <summary>
        /// The caller chooses operationId. The same kind of id is what GetOrderAsync,
        /// CancelOrderAsync and AcknowledgeAsync take, and draftHash is passed again on
        /// acknowledgement.
        /// </summary>
        Task<PointOrderDto> CreateOrderAsync(string operationId, decimal amount, string currency, string terminalId, string draftHash, CancellationToken ct = default);
        Task<PointOrderDto> GetOrderAsync(string operationId, CancellationToken ct = default);
        Task<PointOrderDto> CancelOrderAsync(string operationId, CancellationToken ct = default);
        Task<bool> AcknowledgeAsync(string operationId, string ventaId, string draftHash, CancellationToken ct = default);
        Task<IReadOnlyList<PointOrderDto>> GetPendingAsync(CancellationToken ct = default);
        Task<bool> UnlinkAsync(CancellationToken ct = default);
        /// <summary>
        /// Like CreateOrderAsync, but it targets a QR point of sale through posExternalId instead
        /// of a terminal id.
        /// </summary>
        Task<PointOrderDto> CreateQrOrderAsync(string operationId, decimal amount, string currency, string posExternalId, string draftHash, CancellationToken ct = default);
        Task<IReadOnlyList<MpQrStoreDto>> GetQrStoresAsync(CancellationToken ct = default);
        Task<MpQrStoreDto> CreateQrStoreAsync(MpQrStoreRequestDto request, CancellationToken ct = default);
        Task<IReadOnlyList<MpQrCajaDto>> GetQrCajasAsync(CancellationToken ct = default);
        Task<MpQrCajaDto> EnsureQrCajaAsync(string storeId, string name, string deviceKey, CancellationToken ct = default);
    }
}
