namespace sistemaStock.Helpers;

/// <summary>
/// Clasifica un <see cref="AfipEmisionException"/> para construir mensajes al usuario sin
/// comparar cadenas o códigos crudos salvo dentro de <c>AfipPreflightGuard</c> y el constructor
/// del diagnóstico. Sin esto, cada lugar repetía listas de substrings distintas para decidir
/// si un error era de fecha, de certificado o de receptor.
/// </summary>
public enum AfipErrorFamilia
{
    /// <summary>Sin información suficiente para clasificar.</summary>
    Ninguno = 0,

    /// <summary>Reloj del equipo desfasado: requiere ajuste de fecha/hora.</summary>
    Fecha = 1,

    /// <summary>Endpoint inalcanzable, timeout, falla de red o socket.</summary>
    Conexion = 2,

    /// <summary>Error de autorización o certificado mal cargado en el WSAA.</summary>
    Certificado = 3,

    /// <summary>AFIP rechazó la condición ante IVA del RECEPTOR (11510, 10140, 10242, 10243, 10244).</summary>
    CondicionIva = 4,

    /// <summary>AFIP rechazó el punto de venta del comercio.</summary>
    PuntoVenta = 5,

    /// <summary>Error del receptor que no es de condición IVA ni de identificación numérica
    /// (código 10230: falta o datos inválidos de Campo 17 o Campo 19 en Receptor).</summary>
    Receptor = 6,

    /// <summary>AFIP rechazó al receptor por número de documento inexistente en su padrón
    /// (código 10015 en Campo 19).</summary>
    NumeroInexistente = 7,

    /// <summary>Resto de rechazos sin mapeo especial.</summary>
    Otro = 8,
}
