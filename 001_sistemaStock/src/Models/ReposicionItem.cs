using System;
using sistemaStock.Helpers;

namespace sistemaStock.Models
{
	/// <summary>
	/// Una fila de la lista de reposición: el producto, su stock y mínimo, lo vendido en el período y
	/// el cálculo de cobertura y sugerido.
	/// </summary>
	public sealed class ReposicionItem
	{
		public string StableKey { get; init; } = string.Empty;
		public string CodigoBarra { get; init; } = string.Empty;
		public string Articulo { get; init; } = string.Empty;
		public string Marca { get; init; } = string.Empty;
		public string? Atributo1Valor { get; init; }
		public string? Atributo2Valor { get; init; }
		public string Categoria { get; init; } = string.Empty;
		public string? Proveedor { get; init; }
		public decimal CantidadTotal { get; init; }

		/// <summary> Mínimo con el que se evaluó (null si el producto solo aparece por sus ventas). </summary>
		public decimal? UmbralAplicado { get; init; }
		public bool UsaStockMinimoPersonalizado { get; init; }
		public bool VentaPorPeso { get; init; }
		public DateTime? FechaRegistro { get; init; }

		/// <summary> Ventas netas del período (null si no hubo ventas). </summary>
		public decimal? VentasNetas { get; init; }
		public string? ImagenUrl { get; init; }
		public string? ImagenPath { get; init; }
		public decimal? CostoUnitario { get; init; }
		public ReposicionCalculo Calculo { get; init; } = new ReposicionCalculo();

		public ReposicionMotivo? Motivo => Calculo.Motivo;

		public decimal Sugerido => Calculo.Sugerido;

		/// <summary> Costo unitario × sugerido; null sin costo conocido. </summary>
		public decimal? CostoEstimado => CostoUnitario.HasValue ? CostoUnitario.Value * Sugerido : null;

		public string ProveedorDisplay => string.IsNullOrWhiteSpace(Proveedor) ? "Sin proveedor" : Proveedor.Trim();

		/// <summary> De dónde sale el mínimo: del producto, el umbral general o ninguno. </summary>
		public string OrigenDisplay => UmbralAplicado is null
			? "—"
			: UsaStockMinimoPersonalizado ? "Producto" : "General";

		public string AlcanzaParaDisplay => ReposicionCalculator.FormatearCobertura(Calculo.Cobertura, Calculo.DiasCobertura);

		public string MotivoDisplay => Motivo is null
			? string.Empty
			: ReposicionCalculator.FormatearMotivo(Motivo.Value, Calculo.DiasCobertura ?? 0);
	}
}
