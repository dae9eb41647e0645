namespace sistemaStock.Models
{
	/// <summary>
	/// Columnas del reporte de reposición. El orden de declaración es el orden fijo del reporte.
	/// </summary>
	public enum ReposicionColumna
	{
		Codigo,
		Articulo,
		Marca,
		Atributo1,
		Atributo2,
		Categoria,
		Proveedor,
		CantidadActual,
		Minimo,
		Origen,
		Vendidas,
		AlcanzaPara,
		Sugerido,
		Motivo,
		CostoUnitario,
		CostoEstimado
	}
}
