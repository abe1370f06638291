namespace IxriZo.Core.Contabilidad;

/// <summary>La cuenta a la que se carga un cobro, según la naturaleza de su forma de pago.</summary>
public enum DestinoCobro
{
    /// <summary>La forma de pago no declara su naturaleza: no se asienta.</summary>
    SinNaturaleza,
    Caja,
    Bancos,
    TpvPorCobrar,
    Clientes,
    PlataformaExterna,
    AnticiposClientes,
    MonederoClientes,
    PuntosDescuento,
    PuntosPorRedimir,
    Efectivo,
    Tarjeta,
    Transferencia,
    Banco,
    CajaEfectivo,
    CajaTarjeta,
    Egreso,
    CargoTercero,
    Pagos,
    ProveedoresNacionales,
    ProveedoresExtranjeros
}
