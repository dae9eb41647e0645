namespace sistemaStock.Models
{
	/// <summary> Por qué un producto está en la lista de reposición. </summary>
	public enum ReposicionMotivo
	{
		BajoElMinimo,
		SeAgotaPronto,
		Agotado
	}
}
