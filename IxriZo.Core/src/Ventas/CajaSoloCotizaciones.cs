namespace IxriZo.Core.Ventas;

/// <summary>
/// Lo que se decide sobre una operación en una caja: si se puede y por qué.
/// </summary>
public readonly record struct VeredictoCaja(bool SePuede, string Motivo);

/// <summary>
/// Caja de quedarse en cotizaciones: una terminal que solo
/// arma cotizaciones y NO cobra.
///
/// <para>
/// <b>Por qué existe</b>: una terminal sin cajero no debe manejar dinero de ventas. Hay que bloquear el cobro
/// en la regla, no solo quitar el botón.
/// </para>
///
/// <para>
/// <b>Qué se puede y qué no.</b> Una caja de cotizaciones:
/// <list type="bullet">
///   <item><b>No puede cobrar</b> — que no maneje dinero de ventas.</item>
///   <item><b>Sí puede cerrar turno</b> — una caja que no puede cerrar no puede cuadrar.</item>
///   <item><b>Sí puede meter y sacar dinero</b> — hay que poder retirar el fondo.</item>
/// </list>
/// Por eso la regla es <b>«el cobro no va, TODO lo demás sí»</b> y el bloqueo es de <b>operación</b>, no de caja.
/// <see cref="OperacionCaja.Devolucion"/> sí se queda: la mercancía ya volvió al almacén, sin importar en qué terminal
/// cayó el cliente.
/// </para>
/// </summary>
public static class CajaSoloCotizaciones
{
    /// <summary>
    /// ¿Se puede hacer <paramref name="operacion"/> en una caja configurada <paramref name="soloCotizaciones"/>?
    /// </summary>
    public static VeredictoCaja Puede(bool soloCotizaciones, OperacionCaja operacion)
    {
        // Una caja normal no tiene a quién decirle «no puedes»: es el caso de todas las demás.
        if (!soloCotizaciones)
        {
            // A normal register allows every operation without looking at which one it is.
            return new VeredictoCaja(true, "Esta caja opera normalmente.");
        }

        // Only Venta returns false. Any operation not listed, including ones added to
        // OperacionCaja later, falls to the default arm and is allowed. A new operation that moves
        // sales money therefore needs its own arm here.
        return operacion switch
        {
            OperacionCaja.Venta =>
                new VeredictoCaja(false,
                    "Esta caja está configurada para SOLO COTIZAR: no cobra. Guarde la cotización y cóbrela en la caja donde se recibe el dinero."),
            OperacionCaja.CorteZ =>
                new VeredictoCaja(true,
                    "Cerrar el turno se puede siempre: una caja que no puede cerrar no puede cuadrar."),
            OperacionCaja.MovimientoCaja =>
                new VeredictoCaja(true,
                    "Meter y sacar dinero se puede siempre: hay que poder retirar el fondo."),
            OperacionCaja.Devolucion =>
                new VeredictoCaja(true,
                    "La devolución se puede siempre: la mercancía ya volvió al almacén."),
            OperacionCaja.Suspender =>
                new VeredictoCaja(true,
                    "Suspender es guardar una cotización, que es justo lo que esta caja hace."),
            _ =>
                new VeredictoCaja(true,
                    "Cotizar y levantar pedidos es lo que esta caja hace."),
        };
    }

    /// <summary>El aviso que le cae a la vista cuando la caja es de cotizaciones; vacío en una caja normal.</summary>
    public static string Aviso(bool soloCotizaciones) => soloCotizaciones
        ? "CAJA DE COTIZACIONES — esta terminal no cobra. Lo que se capture aquí se guarda como cotización y se cobra en la caja."
        : string.Empty;
}
