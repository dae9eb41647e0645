namespace sistemaStock.Models
{
	/// <summary> Vista de la lista de reposición. </summary>
	public enum ReposicionFiltro
	{
		Todos,
		BajoElMinimo,
		SeAgotaPronto
	}
}
