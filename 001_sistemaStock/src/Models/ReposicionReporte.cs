using System;
using System.Collections.Generic;

namespace sistemaStock.Models
{
	/// <summary>
	/// Lista de reposición generada: el umbral general, el período de ventas, el horizonte "Pedir
	/// para" y los productos listados.
	/// </summary>
	public sealed record ReposicionReporte(
		int Umbral,
		int DiasVentas,
		int PedirParaDias,
		DateTime Desde,
		DateTime Hasta,
		IReadOnlyList<ReposicionItem> Items);
}
