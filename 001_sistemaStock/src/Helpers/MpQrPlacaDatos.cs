namespace sistemaStock.Helpers;

/// <summary>Lo que lleva la placa impresa del QR: la imagen del QR, la sucursal y la caja.</summary>
public sealed record MpQrPlacaDatos(byte[] QrImagen, string Sucursal, string? Caja);
