using System.Globalization;

namespace IxriZo.Core.Compras;

/// <summary>
/// No dejar pasar al Debe de una compra más de lo que <b>sigue</b> debiendo.
/// </summary>
public static class TopePagoProveedor
{
    /// <summary>Tolerancia en pesos (medio centavo), para que un redondeo no bloquee el pago.</summary>
    public const decimal Tolerancia = 0.005m;

    /// <summary>
    /// Dictamen sobre un importe que se quiere aplicar al saldo de una compra.
    /// </summary>
    /// <param name="Procede">El importe se puede aplicar.</param>
    /// <param name="Saldo">Lo que todavía debe la compra.</param>
    /// <param name="Exceso">Importe por encima del saldo.</param>
    /// <param name="Motivo">Por qué no procede; vacío cuando procede.</param>
    public readonly record struct Veredicto(bool Procede, decimal Saldo, decimal Exceso, string Motivo);

    /// <summary>
    /// Dictamen sobre el importe que se aplica a una compra contra lo que todavía debe.
    /// </summary>
    /// <param name="saldoPendiente">Saldo vigente; <c>null</c> para tomar el total.</param>
    /// <param name="documento">Folio o factura de la compra, para el mensaje.</param>
    public static Veredicto Evaluar(decimal importe, decimal? saldoPendiente, decimal total,
                                    bool cancelada, string? documento)
    {
        // Only the document name for the message; blank gives a generic wording.
        var fact = string.IsNullOrWhiteSpace(documento) ? "la compra" : "la compra " + documento.Trim();
        // Null balance means nothing has been paid, so the total is owed; a negative balance
        // counts as 0.
        var saldo = Math.Max(0m, saldoPendiente ?? total);

        // Rejected before the cancellation check, so a zero amount on a cancelled purchase gets
        // this message.
        if (importe <= 0m)
            return new Veredicto(false, saldo, 0m,
                $"El importe a aplicar a {fact} tiene que ser mayor que cero.");

        // A cancelled purchase owes nothing: balance 0 and the whole amount counts as excess.
        if (cancelada)
            return new Veredicto(false, 0m, importe,
                $"No se puede pagar {fact}: está CANCELADA. Si el pago corresponde a otra factura, aplíquelo a ésa; " +
                "si no, regístrelo como pago a cuenta, sin factura.");

        // Up to half a cent over is allowed: balance 100.00 accepts 100.004 but not 100.01.
        if (importe <= saldo + Tolerancia)
            return new Veredicto(true, saldo, 0m, string.Empty);

        var exceso = importe - saldo;
        // A balance within the tolerance counts as already paid and gets the on-account wording.
        var motivo = saldo <= Tolerancia
            ? $"No se registró el pago: {fact} ya no debe nada. Puede que otra caja la haya pagado mientras " +
              $"usted capturaba. Si de todos modos se le entregaron {Pesos(importe)} al proveedor, regístrelo " +
              "como pago a cuenta, sin factura: queda como saldo a favor y se aplica después con «Asignar saldo a favor»."
            : $"No se registró el pago: {fact} debe {Pesos(saldo)} y el pago que se le aplica es de {Pesos(importe)} " +
              $"({Pesos(exceso)} de más). Puede que otra caja la haya pagado en parte mientras " +
              $"usted capturaba. Aplique como máximo {Pesos(saldo)}; lo que se quiera dar de más regístrelo " +
              "como pago a cuenta, sin factura.";
        return new Veredicto(false, saldo, exceso, motivo);
    }

    /// <summary>El reparto sumado por compra, sin compras ni importes no positivos, ordenado por
    /// compra para que dos llamadas con el mismo reparto den lo mismo.</summary>
    public static IReadOnlyList<(int Compra, decimal Importe)> PorCompra(IEnumerable<(int Compra, decimal Importe)>? aplicaciones)
    {
        // Null means no allocations, not an error.
        if (aplicaciones == null) return Array.Empty<(int, decimal)>();
        // Non-positive purchase ids and amounts are dropped before summing, so a negative line
        // cannot offset a positive one.
        return aplicaciones
            .Where(a => a.Compra > 0 && a.Importe > 0)
            .GroupBy(a => a.Compra)
            .Select(g => (g.Key, g.Sum(x => x.Importe)))
            .OrderBy(a => a.Key)
            .ToList();
    }

    /// <summary>
    /// Mensaje de rechazo cuando lo que se reparte a mano entre las facturas es más que el
    /// pago; vacío si no hay exceso.
    /// </summary>
    public static string ExcedeElPago(decimal pagoEnPesos, decimal sumaAplicaciones)
    {
        // Same half-cent tolerance as in Evaluar.
        if (sumaAplicaciones <= pagoEnPesos + Tolerancia)
            return string.Empty;
        return "No se registró el pago: lo que se reparte entre las facturas (" + Pesos(sumaAplicaciones) + ") " +
               "es más que el pago (" + Pesos(pagoEnPesos) + "). Corrija el reparto.";
    }

    /// <summary>
    /// Separa un pago en los <b>abonos</b> que lo sustentan: primero lo repartido a cada
    /// compra, redondeado a centavos y sin pasarse del pago; lo que sobra queda como abono a
    /// cuenta, sin compra (<c>Compra</c> en <c>null</c>).
    /// </summary>
    /// <param name="porCompra">El reparto ya sumado por compra.</param>
    /// <exception cref="ArgumentException">El pago no es positivo o el reparto es más que el pago.</exception>
    public static IReadOnlyList<(int? Compra, decimal Importe)> AbonosDelPago(decimal pagoEnPesos,
        IReadOnlyList<(int Compra, decimal Importe)> porCompra)
    {
        // The payment is rounded to cents first; everything allocated must fit in this rounded
        // amount.
        var pago = Math.Round(pagoEnPesos, 2, MidpointRounding.AwayFromZero);
        if (pago <= 0) throw new ArgumentException("El pago tiene que ser mayor que cero.", nameof(pagoEnPesos));

        // Filtered again because the caller may pass a list that did not go through PorCompra.
        var reparto = (porCompra ?? Array.Empty<(int Compra, decimal Importe)>())
            .Where(a => a.Compra > 0 && a.Importe > 0)
            .ToList();
        var aApartar = reparto.Sum(a => a.Importe);

        // Checked on the unrounded sums, so allocating half a cent above the payment still passes.
        var exceso = ExcedeElPago(pagoEnPesos, aApartar);
        if (exceso.Length > 0) throw new ArgumentException(exceso, nameof(porCompra));

        // Lines rounded to cents; a line that rounds to 0 is dropped.
        var lineas = reparto
            .Select(a => (a.Compra, Importe: Math.Round(a.Importe, 2, MidpointRounding.AwayFromZero)))
            .Where(a => a.Importe > 0)
            .ToList();

        var abonos = new List<(int? Compra, decimal Importe)>(lineas.Count + 1);
        decimal acomodado = 0;
        foreach (var (compra, importe) in lineas)
        {
            // Lines fill the payment in list order; because of the tolerance the last line can be
            // cut short, and the following lines get nothing.
            var lugar = Math.Min(importe, pago - acomodado);
            if (lugar <= 0) break;
            abonos.Add((compra, lugar));
            acomodado += lugar;
        }

        // Whatever is left after the lines goes to a line with no purchase, so the lines always
        // add up to the rounded payment.
        var aCuenta = pago - acomodado;
        if (aCuenta > 0) abonos.Add((null, aCuenta));

        return abonos;
    }

    /// <param name="v">Saldo o exceso en pesos.</param>
    public static string Pesos(decimal v) => "$" + v.ToString("#,##0.00", CultureInfo.InvariantCulture);
}
