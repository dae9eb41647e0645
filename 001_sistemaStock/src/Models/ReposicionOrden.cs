namespace sistemaStock.Models
{
	/// <summary> Orden de la lista de reposición. </summary>
	public enum ReposicionOrden
	{
		MenorCantidad,
		MayorCantidad,
		Urgencia,
		AltaMasReciente,
		AltaMasAntigua,
		AlertasRecientes
	}
}
