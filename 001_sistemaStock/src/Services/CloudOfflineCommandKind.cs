namespace sistemaStock.Services;

/// <summary>Tipo de operación que la continuidad offline encola para la Nube.</summary>
public enum CloudOfflineCommandKind
{
    None,
    SaleCreate,
    ProductUpsert,
    ClientUpsert,
    CajaSessionOpen,
    CajaSessionClose,
    CajaMovementCreate,
    AfipRequestEnqueue,
    PresupuestoCreate,
    RemitoCreate,
    RemitoVoid
}
