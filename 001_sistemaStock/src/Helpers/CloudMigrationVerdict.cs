namespace sistemaStock.Helpers;

/// <summary>
/// Resultado de decidir si se puede migrar la sucursal a MySQL Cloud con los datos
/// que hay. Definido en <c>docs/ESCENARIOS-MYSQL-TO-CLOUD.md</c>.
/// </summary>
public enum CloudMigrationVerdict
{
    /// <summary>Se puede seguir: o el Cloud está vacío, o lo que hay es apto.</summary>
    Allowed = 0,

    /// <summary>El destino ya tiene datos y no son aptos: no se pisan.</summary>
    CloudHasData,

    /// <summary>No se pudo determinar el estado del destino: no se arriesga.</summary>
    CannotVerify,

    /// <summary>El origen no tiene usuarios.</summary>
    SourceHasNoUsers,

    /// <summary>La migración dejaría la sucursal sin usuarios: el sistema quedaría inutilizable.</summary>
    WouldEmptyBranch,
}
