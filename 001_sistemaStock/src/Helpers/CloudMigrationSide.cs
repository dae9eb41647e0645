namespace sistemaStock.Helpers;

/// <summary>
/// Estado auditable de una tienda: usuarios, filas de negocio y filas de sucursales.
/// </summary>
public sealed record CloudMigrationSide(int? Users, int? BusinessRows, int? BranchRows);
