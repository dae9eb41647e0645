using System.Printing;

namespace sistemaStock.Services
{
    /// <summary>De dónde se lee el área imprimible de una impresora (en mm).</summary>
    internal interface IPrinterCapabilitiesSource
    {
        /// <summary>Área imprimible bajo el ticket dado, o null si la impresora no la informa.</summary>
        ImageableAreaMm? GetImageableArea(PrintTicket? ticket);
    }
}
