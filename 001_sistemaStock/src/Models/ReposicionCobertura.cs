namespace sistemaStock.Models
{
	/// <summary> Cuánto alcanza el stock de un producto a su ritmo de venta. </summary>
	public enum ReposicionCobertura
	{
		/// <summary> Alcanza para DiasCobertura días. </summary>
		Dias,
		/// <summary> Sin stock (cero o negativo). </summary>
		Agotado,
		/// <summary> Con stock pero sin ventas en el período: cobertura infinita. </summary>
		SinVentas
	}
}
