namespace sistemaStock.Services.Notifications;

/// <summary>
/// Reglas de audiencia de las secciones de notificaciones: cada sección se muestra según el rol
/// del usuario y las llaves de permiso que recibe.
/// </summary>
public static class NotificationAudience
{
	/// <summary>Rol requerido por las secciones restringidas a administradores.</summary>
	public const string RolAdministrador = "Administrador";

	/// <summary>ARCA sólo si el módulo fiscal está habilitado y se conceden
	/// <c>Informes</c> + <c>InformesHistorial</c>.</summary>
	public static bool ArcaAvailable(bool fiscalEnabled, bool hasInformes, bool hasInformesHistorial) =>
		fiscalEnabled && hasInformes && hasInformesHistorial;

	/// <summary>Cierres sólo si el usuario es Administrador Y además ve los informes de caja
	/// (<c>Informes</c> + <c>InformesCaja</c>).</summary>
	public static bool CierresAvailable(string role, bool hasInformes, bool hasInformesCaja) =>
		string.Equals(role, RolAdministrador, StringComparison.OrdinalIgnoreCase) && hasInformes && hasInformesCaja;

	/// <summary>Código de barras compartido sólo para un Administrador con la llave de stock.</summary>
	public static bool SharedBarcodeAvailable(string role, bool hasStock) =>
		string.Equals(role, RolAdministrador, StringComparison.OrdinalIgnoreCase) && hasStock;

	/// <summary>«Productos por agotarse» depende únicamente de la llave de bajo stock.</summary>
	public static bool LowStockAvailable(bool hasBajoStock) => hasBajoStock;
}
