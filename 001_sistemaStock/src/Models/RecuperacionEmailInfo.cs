/*
 * Plain mutable holder for one recovery email, its verified flag, and the Otp hash, expiry string
 * and attempt count.
 */
namespace sistemaStock.Models;

public class RecuperacionEmailInfo
{
    public int Id { get; set; }
    public string Email { get; set; } = string.Empty;
    public bool Verificado { get; set; }
    public string? OtpHash { get; set; }
    public string? OtpExpiraUtc { get; set; }
    public int OtpIntentos { get; set; }
}
