namespace sistemaStock.Models
{
	/// <summary> Agrupación del reporte de reposición exportado. </summary>
	public enum ReposicionAgrupacion
	{
		Ninguna,
		Proveedor,
		Marca,
		Categoria
	}
}
