namespace sistemaStock.Helpers
{
    /// <summary>Código ARCA de la condición frente al IVA del receptor.</summary>
    public enum CondicionIVAReceptor
    {
        ConsumidorFinal = 5
    }
}
