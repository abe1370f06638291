using System.Globalization;
using IxriZo.Core.Compras;

namespace IxriZo.Core.Contabilidad;

/// <summary>El asiento que toca a un CRÉDITO del proveedor contra la compra, pura.</summary>
/// <remarks>Un crédito del proveedor (devolución, cancelación de devolución, nota o rebaja) se
/// asienta por su total contra Proveedores, o contra Caja o Bancos cuando el proveedor regresó
/// el dinero; la contrapartida va a Inventarios (o a Descuentos sobre compras) y a las cuentas
/// de impuestos que la compra dejó.</remarks>
public static class PolizaCreditoProveedorPlan
{
    public const string ConceptoDevolucion = "Devolución de mercancía al proveedor";
    public const string ConceptoCancelacion = "Cancelación de devolución al proveedor";
    public const string ConceptoNota = "Nota de crédito del proveedor";
    public const string ConceptoRebaja = "Descuento o bonificación del proveedor";

    /// <summary>El concepto de las partidas de IVA e IEPS acreditables de lo que el proveedor
    /// acreditó.</summary>
    public const string ConceptoIvaAcreditable = "IVA acreditable de lo que el proveedor acreditó";
    public const string ConceptoIepsAcreditable = "IEPS acreditable de lo que el proveedor acreditó";

    /// <summary>El inicio del concepto de la partida de Caja o Bancos cuando el proveedor
    /// regresa el DINERO.</summary>
    public const string ConceptoReintegroPrefijo = "Reembolso en dinero del proveedor ";

    /// <summary>El orden del documento en la póliza.</summary>
    public const int OrdenCredito = 1;

    /// <summary>El concepto de las partidas cuando un crédito del proveedor CUBRE una compra que
    /// ya estaba pagada. Lleva al final el FOLIO de la devolución y el de la compra a la que se
    /// aplicó, para que se vea por qué hay IVA que acreditar.</summary>
    public const string ConceptoAplicacionPrefijo = "IVA acreditable de la compra pagada con el crédito de la devolución ";

    /// <summary>Los asientos de un CRÉDITO del proveedor.</summary>
    /// <remarks><code>
    ///   Proveedores (o Caja / Bancos si regresó el dinero)  al debe  – el total del crédito
    ///   Inventarios (o Descuentos sobre compras)            al haber – la base (y el IEPS si no tiene cuenta propia)
    ///   IEPS acreditable                                    al haber – el IEPS
    ///   IVA pendiente de acreditar                          al haber – lo que la compra dejó pendiente
    ///   IVA acreditable                                     al haber – lo que la compra acreditó
    /// </code>
    /// Un total negativo invierte cargo y abono.</remarks>
    /// <param name="c">El crédito del proveedor con sus partes por compra.</param>
    /// <param name="cuentas">Las cuentas contables que intervienen.</param>
    public static PlanPolizaIngresos Construir(
        CreditoProveedorContable c,
        CuentasCreditoProveedor cuentas)
    {
        // The totals are recomputed from the rounded line amounts, and the plan's balance check
        // compares these two sums.
        PlanPolizaIngresos Plan(IReadOnlyList<PartidaIngreso> p, string m) => new(
            p, R(p.Sum(x => x.Cargo)), R(p.Sum(x => x.Abono)),
            Array.Empty<int>(), Array.Empty<DescarteIngreso>(), m);
        // Amounts are summed per account and concept. Several purchases crediting the same account
        // therefore collapse into one line.
        var mov = new Dictionary<(string Cuenta, string Concepto), decimal>();
        void Abona(string cuenta, string conc, decimal importe)
        {
            // Zero amounts never create a key, so accounts that are not involved do not appear in
            // the entry.
            if (importe == 0m) return;
            mov[(cuenta, conc)] = mov.GetValueOrDefault((cuenta, conc)) + importe;
        }

        PlanPolizaIngresos Falla(string motivo) => Plan(Array.Empty<PartidaIngreso>(), motivo);

        if (c == null) return Falla("No se recibió el crédito.");
        if (cuentas == null) return Falla("No se recibió el catálogo de cuentas.");
        // El número del documento tiene que caber en el libro de pólizas.
        if (c.Id <= 0 || c.Id > int.MaxValue)
            return Falla("El número del documento no cabe en el libro de pólizas; capture su póliza a mano.");

        // Las partes del crédito que cae sobre compras, y el ajuste que no tiene a quién cargarse.
        if (c.Partes.Count == 0 && !c.Remanente.HasValue)
            return Falla("El crédito no cae sobre ninguna compra ni tiene importe propio.");

        // Only the FormaPago channel means money actually came back. Every other channel books the
        // total against Proveedores.
        bool enEfectivo = c.Canal == CanalCreditoProveedor.FormaPago;

        // ¿A qué cuenta de dinero? SOLO la que ya existe; sin ella no se cae a Proveedores:
        // se advierte y se captura el asiento a mano.
        string cuentaReintegro = null;
        string partidaReintegro = null;
        if (enEfectivo)
        {
            ReintegroCreditoProveedor w = c.Reintegro;
            // El documento dice que sí entró dinero, pero sin decir por qué forma: nunca se
            // adivina caja o bancos.
            if (w == null)
                return Falla("La devolución dice que el proveedor regresó el dinero, pero no dice por qué FORMA DE PAGO entró: no se sabe si fue al cajón o al banco. Capture su póliza a mano.");
            // A null payment form is treated as empty, and blanks are trimmed. An empty form gives
            // generic wording and no suffix in the concept.
            string forma = (w.FormaPago ?? string.Empty).Trim();
            string elegida = forma.Length > 0 ? "«" + forma + "»" : "la forma con que se registró";
            switch (w.Destino)
            {
            // Una forma marcada como crédito o como aplicación de anticipo no entregó dinero.
            case DestinoPagoProveedor.NoEsDinero:
                return Falla("La devolución se registró con " + elegida + ", que está marcada como crédito del proveedor o como aplicación de un anticipo: no entró dinero, así que no hay ingreso que asentar. Revise esa forma en Catálogos → Formas de pago.");
            // La forma ya no está en el catálogo: no se sabe a qué cuenta entró.
            case DestinoPagoProveedor.SinForma:
                return Falla("La forma de pago por la que el proveedor regresó el dinero ya no está en el catálogo: no se sabe si entró al cajón o al banco, y no se manda a ninguna de las dos «mientras tanto». Capture su póliza a mano.");
            }
            // Caja is chosen only when the destination says so. Any other remaining destination
            // goes to Bancos, since NoEsDinero and SinForma have already returned.
            bool aCaja = w.Destino == DestinoPagoProveedor.Caja;
            cuentaReintegro = aCaja ? cuentas.Caja : cuentas.Bancos;
            if (string.IsNullOrWhiteSpace(cuentaReintegro))
                return Falla($"Falta la cuenta contable de {(aCaja ? "CAJA" : "BANCOS")}: el proveedor regresó el dinero con {elegida} y es ahí donde entró. Captúrela en el catálogo; no se asienta contra Proveedores " +
                             "ni contra otra cuenta mientras tanto.");
            partidaReintegro = ContabilizacionAutomatica.Concepto(
                ConceptoReintegroPrefijo, c.Proveedor,
                forma.Length > 0 ? " (" + forma + ")" : string.Empty);
        }
        else if (string.IsNullOrWhiteSpace(cuentas.Proveedores))
            return Falla("Falta la cuenta contable de PROVEEDORES. Captúrela en el catálogo.");

        // El concepto y la cuenta que se acredita: por CLASE.
        bool esDescuento = c.Clase is ClaseCreditoProveedor.Descuento or ClaseCreditoProveedor.Bonificacion or ClaseCreditoProveedor.Rebaja;
        string cuentaOtros = esDescuento ? cuentas.DescuentosCompras : cuentas.Inventarios;
        if (string.IsNullOrWhiteSpace(cuentaOtros))
            return Falla(esDescuento
                ? "Falta la cuenta contable de DESCUENTOS SOBRE COMPRAS (503.01). Captúrela en el catálogo."
                : "Falta la cuenta contable de INVENTARIOS. Captúrela en el catálogo.");

        // El IEPS se lleva APARTE solo si trae su cuenta; si no, se queda junto con la base.
        bool separarIeps = !string.IsNullOrWhiteSpace(cuentas.IepsAcreditable);

        string concepto = c.Clase switch
        {
            ClaseCreditoProveedor.Devolucion => ConceptoDevolucion,
            ClaseCreditoProveedor.CancelacionDevolucion => ConceptoCancelacion,
            ClaseCreditoProveedor.Rebaja => ConceptoRebaja,
            _ => ConceptoNota,
        };
        // Cada parte del crédito abona su base, su IEPS y su IVA pendiente; el IVA acreditable
        // se junta y se abona al final.
        decimal iva = 0m;
        // The remainder enters the loop as a part with id 0 and no pending VAT. All of its IVA
        // counts as creditable, so it lands in the single IVA acreditable line.
        foreach (var p in c.Partes.Concat(c.Remanente is { } rb
            // El REMANENTE que no cae sobre ninguna compra se asienta con su propio desglose,
            // y su IVA como acreditable.
            ? new[] { new ParteCreditoCompra(0, "", rb, new EfectoIvaCompra(0L, 0m, 0m, rb.Iva), null) }
            : Array.Empty<ParteCreditoCompra>()))
        {
            // When IEPS has no account of its own, it is credited together with the base to
            // Inventarios or Descuentos.
            Abona(cuentaOtros, concepto, p.Desglose.Base + (separarIeps ? 0m : p.Desglose.Ieps));
            // IEPS acreditado en SU propia cuenta.
            if (separarIeps) Abona(cuentas.IepsAcreditable, ConceptoIepsAcreditable, p.Desglose.Ieps);
            // El IVA pendiente regresa a la cuenta de pendiente que la compra usó (o la general).
            if (p.Efecto.DelPendiente != 0m)
            {
                // The pending-VAT account that the purchase itself used takes priority over the
                // general one. This makes the credit reverse the same account the purchase
                // charged.
                var cuentaFiscal = string.IsNullOrWhiteSpace(p.CuentaPendiente)
                    ? cuentas.IvaPendiente : p.CuentaPendiente;
                // Returning here drops everything accumulated so far, so no partial entry is ever
                // produced.
                if (string.IsNullOrWhiteSpace(cuentaFiscal))
                    return Falla("Falta la cuenta contable de IVA PENDIENTE DE ACREDITAR (la compra lo dejó ahí). Captúrela en el catálogo.");
                Abona(cuentaFiscal, "IVA pendiente de acreditar", p.Efecto.DelPendiente);
            }
            iva += p.Efecto.DelAcreditable;
        }
        // El IVA ACREDITABLE que se acreditó va completo a su cuenta.
        if (iva != 0m)
        {
            if (string.IsNullOrWhiteSpace(cuentas.IvaAcreditable))
                return Falla("Falta la cuenta contable de IVA ACREDITABLE. Captúrela en el catálogo.");
            Abona(cuentas.IvaAcreditable, ConceptoIvaAcreditable, iva);
        }

        // The total is checked only after the loop, so a zero credit with a missing account
        // reports the missing account first.
        var total = R(c.Importe);
        if (total == 0m) return Falla("El crédito es por cero: no hay nada que asentar.");

        var partidasPlan = new List<PartidaIngreso>();
        string cuentaDinero = cuentaReintegro ?? cuentas.Proveedores;
        string partidaDinero = partidaReintegro ?? ContabilizacionAutomatica.Concepto("Proveedor — ", c.Proveedor);
        // The money or supplier line always comes first. A negative total moves it to the credit
        // side and turns the other lines' signs around.
        partidasPlan.Add(total > 0m
            ? new PartidaIngreso(cuentaDinero, partidaDinero, total, 0m)
            : new PartidaIngreso(cuentaDinero, partidaDinero, 0m, -total));
        // Las partidas acumuladas, ordenadas por cuenta.
        foreach (var kv in mov.Where(kv => R(kv.Value) != 0m).OrderBy(kv => kv.Key.Cuenta, StringComparer.Ordinal))
        {
            var monto = R(kv.Value);
            // A net negative amount on an account, such as from a cancelled return, goes to the
            // debit side.
            partidasPlan.Add(monto > 0m
                ? new PartidaIngreso(kv.Key.Cuenta, kv.Key.Concepto, 0m, monto)
                : new PartidaIngreso(kv.Key.Cuenta, kv.Key.Concepto, -monto, 0m));
        }

        // Un asiento que no cuadra se frena antes de escribir.
        var plan = Plan(partidasPlan, "");
        // If the parts' breakdowns do not add up to the document amount, the entry does not
        // balance and is refused with both totals shown.
        if (!plan.Cuadra)
            return Falla($"El asiento no cuadra ({plan.TotalCargos:N2} contra {plan.TotalAbonos:N2}): revise el desglose del documento.");
        return plan;
    }

    /// <summary>El plan del asiento de APLICAR un crédito del proveedor a una compra ya pagada:
    /// queda IVA acreditable, y se asienta así:</summary>
    /// <remarks><code>
    ///   «IVA acreditable de la compra pagada con el crédito de la devolución DVP-{id}»
    ///   IVA acreditable              al debe   – <paramref name="iva"/>
    ///   IVA pendiente de acreditar   al haber  – <paramref name="iva"/>
    /// </code></remarks>
    /// <param name="iva">El IVA de la compra que el crédito cubrió.</param>
    /// <param name="folioCompra"><c>OrdenCompra</c> — para el concepto.</param>
    /// <param name="folioDevolucion"><c>OrdenCompraCredito</c> — para el concepto.</param>
    /// <param name="cuentaPendiente">La cuenta contable de IVA PENDIENTE DE ACREDITAR de ESA
    /// compra; si no viene, la general. Es de donde sale la partida.</param>
    public static PlanPolizaIngresos ConstruirAplicacion(
        decimal iva, string folioCompra, string folioDevolucion,
        string cuentaPendiente, CuentasCreditoProveedor cuentas)
    {
        // Si el asiento no puede formarse, el plan sale vacío con su motivo para capturar la
        // póliza a mano.
        PlanPolizaIngresos Plan(IReadOnlyList<PartidaIngreso> p, string m) => new(
            p, R(p.Sum(x => x.Cargo)), R(p.Sum(x => x.Abono)),
            Array.Empty<int>(), Array.Empty<DescarteIngreso>(), m);
        var vacio = Array.Empty<PartidaIngreso>();
        PlanPolizaIngresos Falla(string m) => Plan(vacio, m);

        if (cuentas == null) return Falla("No se recibió el catálogo de cuentas.");
        // The VAT is rounded first, so an amount below half a cent is treated as nothing to book.
        var monto = R(iva);
        if (monto == 0m) return Falla("El crédito que cubrió esta compra no trae IVA que acreditar (o la compra ya no tenía IVA pendiente): no hay nada que asentar.");
        // The purchase's own pending account comes first. The general one is used only when the
        // purchase's account is blank.
        var pendiente = string.IsNullOrWhiteSpace(cuentaPendiente) ? cuentas.IvaPendiente : cuentaPendiente;
        if (string.IsNullOrWhiteSpace(pendiente))
            return Falla("Falta la cuenta contable de IVA PENDIENTE DE ACREDITAR (es de donde sale el IVA de la compra que el crédito pagó). Captúrela en el catálogo.");
        if (string.IsNullOrWhiteSpace(cuentas.IvaAcreditable))
            return Falla("Falta la cuenta contable de IVA ACREDITABLE. Captúrela en el catálogo.");

        // The concept ends with the return's folio and the purchase folio, so the reason for the
        // creditable VAT can be traced.
        var concepto = ContabilizacionAutomatica.Concepto(ConceptoAplicacionPrefijo, folioDevolucion, ", compra " + folioCompra);
        // Un IMPORTE NEGATIVO invierte el cargo y el abono.
        var partidas = monto > 0m
            ? new List<PartidaIngreso>
            {
                new(cuentas.IvaAcreditable, concepto, monto, 0m),
                new(pendiente, "IVA pendiente de acreditar", 0m, monto),
            }
            : new List<PartidaIngreso>
            {
                new(pendiente, "IVA pendiente de acreditar", -monto, 0m),
                new(cuentas.IvaAcreditable, concepto, 0m, -monto),
            };
        // Un asiento de dos partidas iguales no puede descuadrar; si pasara, es bug de código y
        // se detiene.
        var plan = Plan(partidas, "");
        if (!plan.Cuadra)
            return Falla($"El asiento no cuadra ({plan.TotalCargos:N2} contra {plan.TotalAbonos:N2}).");
        return plan;
    }

    /// <summary>El folio del documento de devolución (<c>OrdenCompraCredito.Id</c>).</summary>
    public static string FolioDevolucion(long idMovimiento) =>
        "DVP-" + idMovimiento.ToString(CultureInfo.InvariantCulture);

    /// <summary>El folio del documento de CANCELACIÓN de una devolución.</summary>
    public static string FolioCancelacion(long idMovimiento) =>
        "CDVP-" + idMovimiento.ToString(CultureInfo.InvariantCulture);

    /// <summary>El folio del documento de REBAJA del proveedor.</summary>
    public static string FolioRebaja(long idMovimiento) =>
        "DSP-" + idMovimiento.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Every amount in this class goes through this rounding: two decimals, halves away from zero.
    /// So 10.125 becomes 10.13 and -10.125 becomes -10.13, and negative credits mirror positive
    /// ones.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>El desglose con el que se ABONA un crédito a la compra que cubre: el desglose
    /// guardado de la devolución SE RESPETA cuando su total coincide con el importe; si no, se
    /// REPARTE proporcionalmente por las líneas fiscales de la compra, y si tampoco se puede,
    /// todo el importe queda como base.</summary>
    /// <param name="monto">El importe completo del documento.</param>
    /// <param name="guardado">El desglose de la devolución, o <c>null</c> si no lo trae.</param>
    /// <param name="compra">Las líneas FISCALES de la compra a la que se aplica el documento.</param>
    public static DesgloseCredito DesgloseDevolucion(
        decimal monto, DesgloseCredito? guardado, IEnumerable<LineaFiscalCompra> compra)
    {
        // The stored breakdown is kept only when its total equals the rounded amount. A breakdown
        // of 99.99 against an amount of 100.00 is dropped and the split is rebuilt from the
        // purchase lines.
        if (guardado is { } d && d.Total == R(monto)) return d;
        if (DesgloseCreditoProveedor.Proporcional(monto, compra) is { } p) return p;
        // This is the last resort when neither the stored breakdown nor a proportional split is
        // available: the whole rounded amount is booked as base, with no VAT and no IEPS.
        return new DesgloseCredito(R(monto), 0m, 0m);
    }

    /// <summary>El reparto del importe de una NOTA por sus APLICACIONES A LAS COMPRAS. Con
    /// desglose capturado, sus impuestos se reparten en proporción al monto de cada aplicación y
    /// lo que no se aplicó queda como REMANENTE con el resto de los impuestos. Sin desglose, cada
    /// aplicación se reparte por las líneas de su compra; una nota sin desglose con importe sin
    /// aplicar no se puede repartir y devuelve su motivo.</summary>
    /// <param name="importe">El importe de la nota.</param>
    /// <param name="capturado">Su desglose para todo el importe, o <c>null</c> si no trae.</param>
    /// <param name="aplicaciones">Sus aplicaciones a las compras: id de la compra y monto
    /// aplicado.</param>
    /// <param name="lineasDe">Las líneas FISCALES de cada compra de las aplicaciones.</param>
    /// <param name="remanente">El trozo del importe que no se le asignó a ninguna compra,
    /// con su desglose, o <c>null</c> si las aplicaciones cubren todo el importe.</param>
    /// <param name="motivo">Por qué no se pudo repartir, o vacío.</param>
    public static IReadOnlyList<(int IdMovimiento, DesgloseCredito Desglose)> RepartirNota(
        decimal importe, DesgloseCredito? capturado,
        IEnumerable<(int Id, decimal Monto)> aplicaciones,
        Func<int, IEnumerable<LineaFiscalCompra>> lineasDe,
        out DesgloseCredito? remanente, out string motivo)
    {
        remanente = null;
        motivo = "";
        var total = R(importe);
        var apps = (aplicaciones ?? Enumerable.Empty<(int, decimal)>())
            .Where(a => R(a.Monto) > 0m).Select(a => (a.Id, Monto: R(a.Monto))).ToList();
        var aplicado = apps.Sum(a => a.Monto);
        // More applied than the note's total cannot be split. The method returns an empty list
        // with the reason and leaves the remainder null.
        if (aplicado > total)
        {
            motivo = "La nota tiene aplicado más que su importe: revise sus aplicaciones.";
            return Array.Empty<(int, DesgloseCredito)>();
        }
        var sinAplicar = R(total - aplicado);
        var reparto = new List<(int IdMovimiento, DesgloseCredito Desglose)>();
        if (capturado is { } g)
        {
            // Los impuestos del desglose CAPTURADO en proporción a cada aplicación; la última
            // se queda con el resto cuando no hay remanente.
            decimal ivaTomado = 0m, iepsTomado = 0m;
            for (var i = 0; i < apps.Count; i++)
            {
                var (id, monto) = apps[i];
                // Only when nothing is left unapplied does the last application absorb the
                // rounding leftovers. Otherwise the leftovers go to the remainder built below.
                var ultima = i == apps.Count - 1 && sinAplicar == 0m;
                // Here is an example with IVA 16.00 on a total of 116.00, applied as 58.00 and
                // 58.00. The first application takes R(16·58/116) = 8.00, and the last takes 16.00
                // − 8.00 = 8.00, so the pieces always add back to the captured tax.
                var iva = ultima ? R(g.Iva - ivaTomado) : R(g.Iva * monto / total);
                var ieps = ultima ? R(g.Ieps - iepsTomado) : R(g.Ieps * monto / total);
                ivaTomado += iva;
                iepsTomado += ieps;
                // The base is what is left of the application after its taxes. Each piece
                // therefore totals exactly its applied amount.
                reparto.Add((id, new DesgloseCredito(monto - iva - ieps, iva, ieps)));
            }
            // The remainder carries whatever tax the applications did not take. For example, with
            // 100.00 unapplied and 8.00 of IVA still untaken, the remainder is 92.00 base plus
            // 8.00 IVA.
            if (sinAplicar > 0m)
                remanente = new DesgloseCredito(
                    sinAplicar - R(g.Iva - ivaTomado) - R(g.Ieps - iepsTomado),
                    R(g.Iva - ivaTomado), R(g.Ieps - iepsTomado));
            return reparto;
        }
        // Without a captured breakdown, an unapplied amount has no purchase lines to be split by.
        // The note is refused rather than guessing its VAT.
        if (sinAplicar > 0m)
        {
            motivo = $"La nota no trae su desglose (es de antes) y tiene {sinAplicar.ToString("N2", CultureInfo.InvariantCulture)} sin aplicar a ninguna compra: " +
                     "no se sabe cuánto de eso es IVA. Aplíquela a sus compras o capture su póliza a mano.";
            return Array.Empty<(int, DesgloseCredito)>();
        }
        foreach (var (id, monto) in apps)
            reparto.Add((id, DesgloseCreditoProveedor.Proporcional(monto, lineasDe(id)) ?? new DesgloseCredito(monto, 0m, 0m)));
        return reparto;
    }
}
