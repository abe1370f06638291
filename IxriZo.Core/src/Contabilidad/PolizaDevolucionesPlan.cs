namespace IxriZo.Core.Contabilidad;

/// <summary>Los textos con que los libros marcan los movimientos que asientan las pólizas de devoluciones.</summary>
public static class PolizaDevolucionesPlan
{
    /// <summary>Concepto del abono a la cuenta del cliente por una devolución.</summary>
    public const string Devolucion = PolizaDevolucionVentaPlan.ConceptoAbonoDevolucion;
    /// <summary>Origen del reintegro de caja de una devolución sin ticket.</summary>
    public const string DevolucionSinTicket = PolizaDevolucionVentaPlan.OrigenCajaSinTicket;
    public const string OtrosCargos = PolizaTercerosPlan.OtrosCargos;
    public const string OtrosAbonos = PolizaTercerosPlan.OtrosAbonos;
}
