namespace sistemaStock.Services;

/// <summary>Qué servidor MySQL hay instalado en esta PC.</summary>
public enum MySqlInstallState
{
    None,
    PriratoService,
    ForeignMysqlService,
    OtherMySqlOnly
}
