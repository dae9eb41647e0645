/*
 * Plain data carriers exchanged with an HTTP API: an order envelope of status flags with an
 * optional order and reason, an unlink result, a link-start payload, a terminal selection, store
 * and register lists or single-item envelopes, and an acknowledgement pairing a sale id with a
 * draft hash. None of them holds logic.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace sistemaStock.Models;

/// <summary>
/// Espejo del sobre <c>PointOrderDto</c> del API.
/// </summary>
public sealed class PointOrderEnvelopeDto
{
    /// <summary>
    /// Nullable, so an envelope can report only its flags and Reason without an order.
    /// </summary>
    public PointOrderDto? Order { get; set; }
    public bool Replayed { get; set; }
    public bool Rejected { get; set; }
    public bool Uncertain { get; set; }
    public bool Refreshed { get; set; }
    public string? RefreshError { get; set; }
    public bool Accepted { get; set; }
    public string? Reason { get; set; }
    public bool Acked { get; set; }
}

public sealed class PointUnlinkDto
{
    public bool Unlinked { get; set; }
    public bool TokensRetained { get; set; }
    public int PendingCount { get; set; }
}

/// <summary>Payload de POST /api/mercadopago/point/link/start.</summary>
public sealed class PointLinkStartRequestDto
{
    /// <summary>
    /// Defaults to AR when the sender leaves Country unset.
    /// </summary>
    public string Country { get; set; } = "AR";
}

public sealed class PointTerminalSelectionDto
{
    public string TerminalId { get; set; } = string.Empty;
}

public sealed class MpQrStoreListDto
{
    public List<MpQrStoreDto> Stores { get; set; } = new();
}

public sealed class MpQrStoreEnvelopeDto
{
    public MpQrStoreDto? Store { get; set; }
}

public sealed class MpQrCajaListDto
{
    public List<MpQrCajaDto> Cajas { get; set; } = new();
}

public sealed class MpQrCajaEnvelopeDto
{
    public MpQrCajaDto? Caja { get; set; }
}

public sealed class PointOrderAckDto
{
    public string VentaId { get; set; } = string.Empty;
    public string DraftHash { get; set; } = string.Empty;
}
