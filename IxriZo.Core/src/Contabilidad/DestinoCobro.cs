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
    /// <summary>Nombres con que algunos llamadores nombran a los destinos de dinero.</summary>
    Efectivo = Caja,
    CajaEfectivo = Caja,
    Tarjeta = TpvPorCobrar,
    CajaTarjeta = TpvPorCobrar,
    Transferencia = Bancos,
    Banco = Bancos,
    Egreso = PuntosPorRedimir + 1,
    CargoTercero,
    Pagos,
    ProveedoresNacionales,
    ProveedoresExtranjeros
}
