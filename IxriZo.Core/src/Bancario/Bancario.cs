namespace IxriZo.Core.Bancario;

/// <summary>
/// Cómo se reversa un cobro con tarjeta.
/// </summary>
public enum AccionReverso
{
    /// <summary>No hay de qué agarrarse: ni fondos ni número de orden.</summary>
    NoSePuede,
    /// <summary>
    /// Refunds funds that have already been captured.
    /// </summary>
    Reembolsar,
    /// <summary>
    /// Cancels the order before there are funds to refund.
    /// </summary>
    Cancelar,

    /// <summary>No hay fondos que reversar.</summary>
    NadaQueReversar,

    /// <summary>El cobro ya fue reembolsado.</summary>
    YaReembolsada
}

// Segunda copia de ClaseResultadoNetPay: la completa está en NetPayResultado.cs; esta queda fuera de la compilación.
#if COPIA_REPETIDA
/// <summary>
/// Clase de resultado que devolvió la terminal NetPay.
/// </summary>
public enum ClaseResultadoNetPay
{

    /// <summary>Ilegible: no alcanzó para decidir.</summary>
    Ilegible,
    /// <summary>
    /// A test transaction from the terminal, not a sale.
    /// </summary>
    Prueba,
    Venta,
    Cancelacion,
    Reimpresion
}
#endif

/// <summary>
/// Cuál de los dos comprobantes de NetPay se reproduce.
/// </summary>
public enum CopiaComprobanteNetPay
{
    Cliente,
    Negocio
}

/// <summary>
/// En qué quedó un cobro abandonado sin saber qué pasó del lado del banco.
/// </summary>
public enum DesenlaceAbandono
{
    SinConfirmar,
    Cobrado,
    NoCobrado,

    /// <summary>El banco rechazó: no se reversa ni se reintenta.</summary>
    Rechazado
}

/// <summary>
/// Qué procede cuando un cobro se confirma tarde.
/// </summary>
public enum DesenlaceCobroTardio
{
    Cancelado,
    Reintentar,

    /// <summary>Confirmación pendiente de resolver.</summary>
    Pendiente
}

/// <summary>
/// Qué hay que hacer con una venta que contiene un cobro que no llegó a confirmarse.
/// </summary>
[Flags]
public enum AccionDevolucion
{
    /// <summary>
    /// These are flags that can combine; Ninguna must stay 0 and every new value needs its own bit.
    /// </summary>
    Ninguna = 0,
    ConfirmarAplicada = 1,
    Reintentar = 2,
    Efectivo = 4,
    Vale = 8,

    /// <summary>El cobro ya cayó: se suma al corte.</summary>
    AsentarCorte = 16,
    /// <summary>
    /// Drops the sale without settling anything.
    /// </summary>
    Descartar = 32
}

/// <summary>
/// En qué quedó la orden del lado del banco.
/// </summary>
public enum EstadoOrdenMp
{
    /// <summary>
    /// The bank's state could not be obtained.
    /// </summary>
    Desconocido,
    EnCurso,
    RevisarEnTerminal,
    Pagada,
    Cancelada,
    Fallida,
    Expirada,
    Reembolsada
}

/// <summary>
/// Si el acuse de despacho se envió.
/// </summary>
public enum AcuseDespacho
{
    Enviado,
    NoEnviado,
    /// <summary>
    /// It was sent, but no confirmation that it arrived was received.
    /// </summary>
    SinConfirmar
}
