namespace sistemaStock.Services
{
    public partial class GeminiService : IGeminiService
    {
    }
}
