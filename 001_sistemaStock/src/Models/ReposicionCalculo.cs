namespace sistemaStock.Models
{
	/// <summary>
	/// Restocking result for one product. Listado is derived, so a product appears only when
	/// BajoElMinimo or SeAgotaPronto is true. When VentaDiaria is 0 the coverage is infinite and
	/// DiasCobertura is null, so SeAgotaPronto alone cannot list it. Example: stock 10, daily sales
	/// 3 gives 3.33, rounded up to 4 days.
	/// </summary>
	public sealed class ReposicionCalculo
	{
		/// <summary> Venta diaria usada en el cálculo (DVel). </summary>
		public decimal VentaDiaria { get; init; }

		/// <summary> Cobertura disponible: Stock/VentaDiaria (∞ si VentaDiaria=0). </summary>
		public ReposicionCobertura Cobertura { get; init; }

		/// <summary> Días de cobertura redondeados hacia arriba (null si ∞). </summary>
		public int? DiasCobertura { get; init; }

		/// <summary> Stock por debajo del mínimo. </summary>
		public bool BajoElMinimo { get; init; }

		/// <summary> Se agota en menos de DiasReposicion. </summary>
		public bool SeAgotaPronto { get; init; }

		/// <summary> Motivo principal; null si no aplica ningún motivo. </summary>
		public ReposicionMotivo? Motivo { get; init; }

		/// <summary> Cantidad sugerida a reponer (puede truncarse en VISTA). </summary>
		public decimal Sugerido { get; init; }

		/// <summary> Atajo: ¿este producto aparece en la lista? </summary>
		public bool Listado => BajoElMinimo || SeAgotaPronto;
	}
}
