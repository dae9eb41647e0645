namespace sistemaStock.Services.Notifications;

/// <summary>Valores de partida del aviso de bajo stock, los mismos que el ajuste <c>UmbralBajoStock</c>.</summary>
public static class LowStockNotificationDefaults
{
	/// <summary>Umbral con que se arma la tarjeta antes de la primera lectura.</summary>
	public const int Threshold = 5;
}
