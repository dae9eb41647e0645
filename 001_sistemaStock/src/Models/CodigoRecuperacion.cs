namespace sistemaStock.Models
{
    /// <summary>Código de recuperación de un usuario (tabla CodigosRecuperacion); solo se guarda su hash.</summary>
    public class CodigoRecuperacion
    {
        public int Id { get; set; }
        public int UserId { get; set; }
        public string CodeHash { get; set; } = string.Empty;
        public bool IsUsed { get; set; }
    }
}
