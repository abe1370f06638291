using System.Globalization;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// La póliza que deja asentada la BAJA de un activo fijo: venta, desecho o pérdida.
///
/// La baja mueve tres cosas a la vez y la póliza exige que cuadren:
///
///  - Se CANCELA el activo por lo que le costó (el «monto original de la inversión»,
///    MOI): abono a la cuenta del activo.
///  - Se CANCELA su depreciación acumulada, hasta donde haya corrido: cargo a la
///    cuenta de depreciación acumulada.
///  - La diferencia entre lo cobrado y lo que quedaba en libros: si se VENDIÓ por
///    más, es UTILIDAD (abono); si se vendió por menos —y SIEMPRE que se desecha o
///    se pierde, que no cobra nada— es PÉRDIDA (cargo).
///
/// Si se vendió, además se ASIENTA EL COBRO de la venta: la forma de pago por lo que
/// entró y el IVA trasladado, que sale por <see cref="PolizaIngresosPlan.Construir"/>,
/// el mismo motor que usan las ventas.
/// </summary>
public static class PolizaBajaActivoPlan
{
    public const string ConceptoActivo = "Cancelación del activo (MOI)";

    public const string ConceptoDepreciacion = "Cancelación de su depreciación acumulada";
    public const string ConceptoUtilidad = "Utilidad en la venta del activo fijo";
    public const string ConceptoPerdida = "Pérdida en la venta o baja del activo fijo";

    // Cuenta provisional del renglón de Ventas mientras se arma el cobro: se comprueba
    // que su total sea el precio y después se descarta.
    private const string Marca = "§PRECIO§";

    /// Folio de la baja en el documento fuente de la póliza.
    public static string Folio(int idActivo) =>
        "BAJ-" + idActivo.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Destinos admisibles para cobrar la venta de un activo fijo: efectivo, cheque,
    /// transferencia, tarjeta o crédito. Los puntos NO: no se cobra un activo fijo con
    /// puntos de lealtad.
    /// </summary>
    public static bool DestinoAdmitido(DestinoCobro d) => d is
        DestinoCobro.Caja or DestinoCobro.Banco or DestinoCobro.Tarjeta or
        DestinoCobro.Clientes;

    /// <summary>
    /// ¿Se puede cobrar la venta de un activo fijo con esta forma de pago? Solo si se
    /// recibió, no es de habitación y su NATURALEZA lleva a un destino admisible.
    /// </summary>
    public static bool FormaAdmitida(CasillasFormaPago? casillas)
    {
        // A null payment method is never admitted.
        if (casillas is not { } c) return false;
        if (c.EsHabitacion) return false;
        return DestinoAdmitido(NaturalezaFormaPago.Destino(c, MetodoPuntos.Descuento));
    }

    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    private static string N(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Aviso si el bien todavía depreciaba el mes ANTERIOR al de la baja y esa
    /// depreciación no se ha corrido (<paramref name="corridos"/> trae año * 12 + mes
    /// de cada mes corrido). Sin ella su valor en libros saldría alto. Vacío si no
    /// falta nada.
    /// </summary>
    public static string FaltaDepreciar(ActivoFijo? a, TipoBien? t, DateTime fechaBaja,
        ISet<int> corridos)
    {
        if (a is null || t is null) return "";
        // The month checked is the one before the retirement, e.g. a retirement on 15 March checks
        // February, keyed as year * 12 + month.
        var enCorrida = new DateTime(fechaBaja.Year, fechaBaja.Month, 1).AddMonths(-1);
        if (corridos.Contains(enCorrida.Year * 12 + enCorrida.Month)) return "";
        // The asset is evaluated as if still in use, so its own retirement state does not stop the
        // calculation from saying it still depreciated that month.
        var m = DepreciacionCalculo.Contable(a with
        {
            Estado = EstadoActivo.EnUso,
            FechaBaja = null,
        }, t, enCorrida.Year, enCorrida.Month);
        if (!m.Deprecia) return "";
        return $"Falta correr la depreciación de {enCorrida.Month:00}/{enCorrida.Year}: " +
            "el bien todavía depreciaba ese mes y sin ella su valor en libros saldría alto. " +
            "Corra la depreciación de los meses pendientes (Contabilidad → Depreciación) " +
            "y vuelva a darlo de baja.";
    }

    /// <param name="b">El activo dado de baja y, si se vendió, su <c>Precio</c>,
    /// <c>Cobro</c>, <c>IdTienda</c> y <c>TasaIva</c>.</param>
    /// <param name="c">Las cuentas del activo y las de ingresos para el cobro.</param>
    /// <returns>Las partidas y, si no se pudo armar, por qué. La póliza es ATÓMICA:
    /// si algo falta, no se registra nada.</returns>
    public static (IReadOnlyList<PartidaIngreso> Partidas, string Problema) Construir(
        BajaActivoContable? b, CuentasBajaActivo? c)
    {
        var vacia = Array.Empty<PartidaIngreso>();
        if (b is null) return (vacia, "No se recibió el activo.");
        if (c is null) return (vacia, "No se recibió el catálogo de cuentas.");
        if (b.Estado == EstadoActivo.EnUso)
            return (vacia, "El bien sigue en uso: no hay baja que asentar.");

        var mOi = R(b.Moi);
        var acumulada = R(b.Acumulada);
        if (mOi <= 0)
            return (vacia, "El bien no tiene Monto Original de la Inversión: no hay valor que cancelar.");
        // The half-cent tolerance lets an accumulated figure that rounding pushed a hair past the
        // MOI through; anything negative or clearly larger stops the entry before any line is
        // built.
        if (acumulada < 0 || acumulada > mOi + 0.005m)
            return (vacia, $"La depreciación acumulada ({N(acumulada)}) no cabe en el MOI ({N(mOi)}): " +
                "revise el libro de depreciación del bien.");
        if (string.IsNullOrWhiteSpace(c.Activo))
            return (vacia, "El tipo de bien no tiene la cuenta del ACTIVO. Captúrela en Tipos de " +
                "bien de activo fijo.");
        if (acumulada > 0 && string.IsNullOrWhiteSpace(c.DepreciacionAcumulada))
            return (vacia, "El tipo de bien no tiene la cuenta de DEPRECIACIÓN ACUMULADA. Captúrela " +
                "en Tipos de bien de activo fijo.");

        // Lo que le quedaba en libros: lo que se pierde o se lleva la venta.
        var cubejo = R(mOi - acumulada);
        var partidasVenta = new List<PartidaIngreso>();
        decimal cobrado;

        if (b.Estado == EstadoActivo.Vendido)
        {
            var precio = R(b.Precio);
            if (precio <= 0)
                return (vacia, "Falta el precio de la venta (sin IVA). Si no se cobró nada, regístrelo como BAJA.");
            if (b.Cobro is not { } cobro0)
                return (vacia, "Falta la forma de pago con que se cobró la venta.");
            if (c.Ingresos is not { } pc)
                return (vacia, "No se recibieron las cuentas de ingresos (para el cobro y el IVA).");

            // La forma de pago tiene que DECLARAR qué es: sin naturaleza conocida no se
            // emite la póliza.
            var cobro1 = cobro0;
            if (cobro1.Destino == DestinoCobro.SinNaturaleza)
                return (vacia, $"La forma de pago «{cobro1.FormaPago}» no declara su naturaleza " +
                    "(efectivo, tarjeta, transferencia o crédito). Márquela en Catálogos → " +
                    "Formas de pago o elija otra.");
            // Un destino no admitido (los puntos de lealtad) se rechaza antes de tocar nada.
            if (!DestinoAdmitido(cobro1.Destino))
                return (vacia, $"La forma de pago «{cobro1.FormaPago}» no sirve para cobrar la venta de un " +
                    "activo fijo: elija efectivo, cheque, transferencia, tarjeta o crédito.");

            // Sales is pointed at a placeholder account so the price line the income engine
            // produces can be found, checked against the price and then dropped; the asset's own
            // lines replace it.
            var cc = c.Ingresos with
            {
                Ventas = Marca,
                // El descuento sobre ventas no aplica a una venta de activo fijo.
                DescuentosSobreVentas = null,
            };
            // A sale on credit books the receivable to the sundry-debtors account instead of the
            // regular customers account, so the buyer's debt stays apart from retail credit.
            if (cobro1.Destino == DestinoCobro.Clientes)
            {
                if (string.IsNullOrWhiteSpace(c.DeudoresDiversos))
                    return (vacia, "Falta la cuenta contable de deudores por venta de activo fijo (lo que " +
                        "el comprador queda a deber). Captúrela en el catálogo de cuentas.");
                cc = cc with { Clientes = c.DeudoresDiversos };
            }

            // The rate is rounded to four places before use, and VAT to cents, e.g. price 2,000.00
            // at 0.16 gives 320.00 VAT and a collection of 2,320.00.
            var tasa = Math.Round(b.TasaIva, 4);
            var iva = R(precio * tasa);
            var impuestos = tasa > 0
                ? new[] { new ImpuestoTrasladado(tasa, iva) }
                : Array.Empty<ImpuestoTrasladado>();

            var doc = new DocumentoIngreso(
                b.IdActivo,
                Folio(b.IdActivo),
                b.Fecha,
                false,
                false,
                precio,
                decimal.Zero,
                impuestos,
                Array.Empty<ImpuestoTrasladado>(),
                new[] { cobro1 with { Importe = R(precio + iva) } },
                b.IdTienda);

            // El mismo motor que asienta las ventas.
            var pol = PolizaIngresosPlan.Construir(new[] { doc }, cc, AlcanceIngresos.TodoElPeriodo);
            if (!pol.Emite)
                return (vacia, pol.Motivo.Length > 0 ? pol.Motivo : "No se pudo armar el cobro de la venta.");
            // Net credit on the placeholder account must equal the price exactly; any other figure
            // means the engine split or adjusted the sale, and the whole entry is refused.
            var totalIngresos = pol.Partidas.Where(x => x.Cuenta == Marca).Sum(x => x.Abono - x.Cargo);
            if (totalIngresos != precio)
                return (vacia, "El cobro de la venta no cuadra con su precio.");
            partidasVenta.AddRange(pol.Partidas.Where(x => x.Cuenta != Marca));

            // La diferencia entre el precio y lo que quedaba en libros es la utilidad o
            // la pérdida.
            cobrado = precio;
        }
        else cobrado = 0; // Desecho o pérdida: el bien no deja nada.

        // Gain or loss: price 2,000.00 against book 2,500.00 gives -500.00, a loss charged;
        // scrapping always gives minus the book value, and zero adds no line.
        var d = R(cobrado - cubejo);
        var partidas = partidasVenta;
        // With no accumulated depreciation this line is omitted, which is why the depreciation
        // account was only required when the amount is positive.
        if (acumulada > 0)
            partidas.Add(new PartidaIngreso(c.DepreciacionAcumulada!, ConceptoDepreciacion, acumulada, 0m));
        partidas.Add(new PartidaIngreso(c.Activo, ConceptoActivo, 0m, mOi));
        if (d > 0)
        {
            if (string.IsNullOrWhiteSpace(c.Utilidad))
                return (vacia, "Falta la cuenta contable de la utilidad en venta de activo fijo. " +
                    "Captúrela en el catálogo.");
            partidas.Add(new PartidaIngreso(c.Utilidad, ConceptoUtilidad, 0m, d));
        }
        else if (d < 0)
        {
            if (string.IsNullOrWhiteSpace(c.Perdida))
                return (vacia, "Falta la cuenta contable de la pérdida en venta o baja de activo fijo. " +
                    "Captúrela en el catálogo.");
            partidas.Add(new PartidaIngreso(c.Perdida, ConceptoPerdida, -d, 0m));
        }

        // Final guard: sums are rounded to cents and any difference rejects the whole entry, so
        // nothing partial is ever returned.
        var cargos = R(partidas.Sum(p => p.Cargo));
        var abonos = R(partidas.Sum(p => p.Abono));
        if (cargos != abonos)
            return (vacia, $"La póliza de la baja no cuadra por {N(cargos - abonos)}. No se registra.");

        return (partidas, "");
    }
}
