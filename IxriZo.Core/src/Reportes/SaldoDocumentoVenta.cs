namespace IxriZo.Core.Reportes;

/// <summary>
/// Cálculo del saldo de un documento de venta a partir de sus movimientos:
/// «Saldo inicial» = <c>total del documento</c> y cada renglón ajusta el saldo según su efecto.
/// Es una **función pura sobre datos ya cargados** — el SQL solo trae los movimientos y el
/// total, aquí se eligen y se suman.
/// </summary>
/// <remarks>
/// <para>
/// El recorrido de aquí se usa para el desglose por renglón del estado de cuenta.
/// </para>
/// <para>
/// Modelo del ERP: una factura de un documento de crédito trae dos renglones — la que se emitió como
/// crédito y la de ajuste. Ninguna de las dos mueve el saldo de la venta, como tampoco la nota de
/// crédito CFDI ni un renglón no identificado.
/// </para>
/// </remarks>
public static class SaldoDocumentoVenta
{
    /// <summary>
    /// Efecto de un renglón sobre el saldo del documento: el cargo sube la deuda; el abono la baja.
    /// Un solo lugar donde vive la lista de tipos: si se agrega uno, se corrige aquí.
    /// </summary>
    public static EfectoRenglon Efecto(MovimientoVenta m)
    {
        // El importe del movimiento se reparte entre Cargo, Abono, Regresado y crédito otorgado.
        var neto = m.Importe;
        // Cambio entregado, reembolso and vale always subtract from the abono whatever the sign of
        // the stored amount, so a positive or negative amount gives the same result. Crédito
        // otorgado only fills the fourth field and never moves the balance.
        return m.Tipo switch
        {
            // Cobros: la caja crece y la deuda se reduce en lo mismo.
            RenglonVenta.Cobro => new EfectoRenglon(0, neto, 0, 0),
            RenglonVenta.CambioEntregado => new EfectoRenglon(0, -Math.Abs(neto), 0, 0),
            RenglonVenta.CreditoOtorgado => new EfectoRenglon(0, 0, 0, neto),

            // Pagos aplicados desde "últimos movimientos": abonan.
            RenglonVenta.PagoMovimientoCliente => new EfectoRenglon(0, neto, 0, 0),
            // Complemento de pago SAT relacionado al documento: abono.
            RenglonVenta.ComplementoPago => new EfectoRenglon(0, neto, 0, 0),

            // Ajuste del libro: cargo o abono según su naturaleza.
            RenglonVenta.AjusteLibro => m.EsCargo ? new EfectoRenglon(neto, 0, 0, 0) : new EfectoRenglon(0, neto, 0, 0),

            // Mercancía devuelta: abona y cuenta como regresado.
            RenglonVenta.Devolucion => new EfectoRenglon(0, neto, neto, 0),

            // Devolución de dinero al cliente: revierte el abono.
            RenglonVenta.Reembolso => new EfectoRenglon(0, -Math.Abs(neto), 0, 0),
            // Vale/saldo a favor entregado al cliente por la devolución: revierte el abono.
            RenglonVenta.ValeDevolucion => new EfectoRenglon(0, -Math.Abs(neto), 0, 0),

            // Nota de crédito: abona y cuenta como regresado, la misma forma que la devolución.
            RenglonVenta.NotaCredito => new EfectoRenglon(0, neto, neto, 0),

            // La nota de crédito CFDI y la factura no mueven el saldo de su venta.
            RenglonVenta.NotaCreditoCfdi or RenglonVenta.Factura => default,

            // Tipo no mapeado: sin efecto sobre el saldo.
            _ => default,
        };
    }

    /// <summary>
    /// Posición de un tipo de renglón en el orden cronológico de la ficha. Un solo lugar donde vive el orden.
    /// </summary>
    public static int OrdenDeTipo(RenglonVenta t) => t switch
    {
        RenglonVenta.Cobro => 0,
        RenglonVenta.CambioEntregado => 1,
        RenglonVenta.CreditoOtorgado => 2,
        RenglonVenta.PagoMovimientoCliente => 3,   // Pago aplicado desde "últimos movimientos".
        RenglonVenta.ComplementoPago => 4,         // Complemento de pago SAT relacionado.
        RenglonVenta.AjusteLibro => 5,
        RenglonVenta.Devolucion => 6,              // Mercancía devuelta
        RenglonVenta.Reembolso => 7,
        RenglonVenta.ValeDevolucion => 8,
        RenglonVenta.NotaCredito => 9,
        RenglonVenta.NotaCreditoCfdi => 10,
        RenglonVenta.Factura => 11,
        _ => 99
    };

    /// <summary>
    /// Orden cronológico de los movimientos. La fecha manda (los que no tienen fecha van al final); luego el
    /// tipo, la secuencia, el importe y si es cargo.
    /// </summary>
    public static IReadOnlyList<MovimientoVenta> Ordenar(IEnumerable<MovimientoVenta> movimientos)
        => OrdenarConIndice(movimientos).Select(p => p.Mov).ToList();

    // (movimiento, índice de llegada): el ordenamiento de LINQ es estable, así que dos movimientos
    // exactamente iguales conservan el orden en que llegaron de la consulta.
    private static List<(MovimientoVenta Mov, int Indice)> OrdenarConIndice(IEnumerable<MovimientoVenta> movimientos)
        => (movimientos ?? Enumerable.Empty<MovimientoVenta>())
            .Select((m, i) => (Mov: m, Indice: i))
            .OrderBy(p => p.Mov.Fecha == null)
            .ThenBy(p => p.Mov.Fecha ?? DateTime.MaxValue)
            .ThenBy(p => OrdenDeTipo(p.Mov.Tipo))
            .ThenBy(p => p.Mov.Secuencia)
            .ThenBy(p => p.Mov.Importe)
            .ThenBy(p => p.Mov.EsCargo)
            .ToList();

    /// <summary>
    /// Documento con su saldo x renglón en una sola pasada. Recorre los movimientos en orden cronológico y
    /// acumula, empezando en el <paramref name="total"/> (el «saldo inicial» del documento):
    /// cada renglón suma su cargo y resta su abono.
    /// </summary>
    public static DocumentoConSaldo Recorrer(decimal total, DateTime? fechaVenta,
                                             IEnumerable<MovimientoVenta> movimientos)
    {
        // Mismo orden que expone Ordenar.
        var ordenados = OrdenarConIndice(movimientos);
        // The balance starts at the document total, and cargos also starts there, so the opening
        // charge shows up in the totals. For example, a total of 1000 with a payment of 600 and a
        // return of 100 gives a final balance of 300, abonos of 700 and regresado of 100.
        var renglones = new List<RenglonConSaldo>(ordenados.Count);
        decimal saldo = total;
        decimal cargos = total;
        decimal abonos = 0, regresado = 0;

        // The index is the arrival position from the query, not the position after sorting. This
        // lets a row be traced back to its source order.
        foreach (var (m, indice) in ordenados)
        {
            var efecto = Efecto(m);
            // This is the running balance after this row. Rows with a default effect, such as a
            // factura or an unmapped type, repeat the previous balance.
            saldo += efecto.Cargo - efecto.Abono;
            cargos += efecto.Cargo;
            abonos += efecto.Abono;
            regresado += efecto.Regresado;
            renglones.Add(new RenglonConSaldo(m, efecto, saldo, indice));
        }

        // El crédito se calcula sobre los mismos movimientos ya ordenados.
        return new DocumentoConSaldo(total, renglones,
                   cargos, abonos, regresado,
                   CreditoOtorgado(total, fechaVenta, ordenados.Select(p => p.Mov)));
    }

    /// <summary>
    /// El crédito otorgado: el renglón explícito del libro si existe; si no, la diferencia entre el
    /// monto total y lo cobrado el mismo día de la venta.
    /// </summary>
    public static decimal CreditoOtorgado(decimal total, DateTime? fechaVenta,
                                          IEnumerable<MovimientoVenta> movimientos)
    {
        // Si hay crédito explícito manda ese; si no, total menos los cobros de la misma fecha,
        // que puede ser 0 o negativo cuando el pago del mismo día cubre el total.
        decimal explicito = 0, mismaFecha = 0;
        // Only payments with a date are counted, and only when the sale has a date too. The check
        // compares the calendar day and ignores the time of day.
        foreach (var m in movimientos ?? Enumerable.Empty<MovimientoVenta>())
        {
            if (m.Tipo == RenglonVenta.CreditoOtorgado)
                explicito += m.Importe;
            else if (m.Tipo == RenglonVenta.Cobro && m.Fecha.HasValue && fechaVenta.HasValue
                     && m.Fecha.Value.Date == fechaVenta.Value.Date)
                mismaFecha += m.Importe;
        }
        // An explicit credit wins only when its sum is positive. If credit rows cancel out to zero
        // or less, the value falls back to total minus the same-day payments.
        var credito = explicito > 0 ? explicito : total - mismaFecha;
        // Amounts of half a cent or less, including negatives, come out as 0. For example, a total
        // of 1000 with 400 paid the same day gives 600.00.
        return credito > 0.005m ? Math.Round(credito, 2, MidpointRounding.AwayFromZero) : 0;
    }

    /// <summary>
    /// Saldo pendiente del conjunto de documentos: la suma de sus saldos finales.
    /// </summary>
    public static decimal SaldoDeLasVentas(IEnumerable<DocumentoConSaldo> documentos)
        => documentos is null ? 0 : documentos.Sum(d => d.SaldoFinal);
}
