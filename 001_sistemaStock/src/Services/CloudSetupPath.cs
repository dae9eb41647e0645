namespace sistemaStock.Services;

/// <summary>Camino del asistente de conexión a la Nube según los datos de la PC y de la cuenta.</summary>
public enum CloudSetupPath
{
    CannotVerify,
    StartEmpty,
    FirstPcUpload,
    JoinPc,
    JoinPcWithLocalData,
    CloudWithoutUsers,
    LocalWithoutUsers
}
