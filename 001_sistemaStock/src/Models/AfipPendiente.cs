/*
 * Holds one queued electronic-invoice request for a sale: the serialized request and its dedupe
 * key, its state, attempt count and last error, and the voucher number, CAE and CAE expiry once
 * answered.
 */
using System;

namespace sistemaStock.Models
{
    public class AfipPendiente
    {
        public long Id { get; set; }
        public long VentaId { get; set; }
        public string DedupeKey { get; set; } = string.Empty;
        public string RequestJson { get; set; } = string.Empty;
        public AfipPendienteEstado Estado { get; set; }
        public int Intentos { get; set; }
        public string? UltimoError { get; set; }
        public long? NumeroCbte { get; set; }
        public long? Cae { get; set; }
        public DateTime? VtoCae { get; set; }
        public DateTime FechaCreacion { get; set; }
        public DateTime? UltimoIntento { get; set; }
    }
}
