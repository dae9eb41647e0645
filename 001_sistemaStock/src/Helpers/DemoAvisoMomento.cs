namespace sistemaStock.Helpers;

/// <summary>Los momentos del pre-aviso de cierre, en orden descendente de urgencia.</summary>
internal enum DemoAvisoMomento
{
    /// <summary>Tres días antes del cierre.</summary>
    TresDias = 0,

    /// <summary>El último día.</summary>
    UnDia = 1,

    /// <summary>La última hora.</summary>
    UnaHora = 2,
}
