/*
 * Turns one purchase into a planned accrual journal entry: it checks the purchase and the
 * role-resolved accounts, sums the line details, and builds debit rows for inventory and tax
 * accounts against one credit to the supplier. Customs taxes, when present, add their own debits
 * balanced by a credit to Bancos. Every rejection goes through the local No helper, which returns
 * a plan with no rows and a reason, so a rejected plan shows as Emite false rather than an
 * exception. Amounts are rounded to two decimals at each summed step, so the final balance check
 * compares rounded figures. CalcularTodas plans each purchase independently with the same
 * accounts.
 */
namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Planea la póliza de ingreso por compra. Solo PLANEA: recibe las cuentas ya resueltas por
/// rol como parámetro.
/// </summary>
public static class PolizaCompraPlan
{
    /// <summary>
    /// Por encima de esta diferencia entre el detalle y el encabezado la compra no se asienta:
    /// cuadrarla metería en la contabilidad un importe que el propio documento desmiente.
    /// </summary>
    public const decimal TopeDescuadrePorCompra = 0.05m;

    /// <summary>
    /// These texts become row descriptions. The supplier prefix gets the supplier name appended,
    /// and the customs concepts get the formatted customs document reference appended.
    /// </summary>
    public const string ConceptoIvaPendiente = "IVA pendiente de acreditar";
    public const string ConceptoIvaAcreditable = "IVA acreditable";
    public const string ConceptoIepsAcreditable = "IEPS acreditable pagado";
    public const string ConceptoMercancia = "Mercancía comprada";
    public const string ConceptoProveedorPrefijo = "Proveedor — ";

    /// <summary>
    /// El IVA <b>de la importación</b>: el que se paga en la aduana. A diferencia del IVA de una
    /// compra nacional, se acredita porque ya se pagó.
    /// </summary>
    public const string ConceptoIvaImportacion = "IVA de importación pagado";

    /// <summary>
    /// Los impuestos de la importación se suman al COSTO del inventario. No son acreditables.
    /// </summary>
    public const string ConceptoImpuestosImportacion = "Impuestos de importación al costo";

    /// <summary>
    /// Description of the credit row against Bancos that balances the customs-paid debits.
    /// </summary>
    public const string ConceptoPagoPedimento = "Pago en la aduana";

    /// <summary>
    /// Asiento DEVENGADO de la compra: reconoce el inventario y la deuda con el proveedor en el
    /// momento en que entró la mercancía. El pago es OTRA transacción y lo asienta su propia
    /// póliza; contabilizarlo aquí lo contaría dos veces.
    /// </summary>
    public static PlanPolizaCompra Calcular(CompraParaAsentar? c, CuentasCompra cuentas)
    {
        // One empty array is shared by every rejected plan. No falls back to id 0, an empty folio
        // and the default date when c is null, and zeroes every total.
        PartidaIngreso[] vacio = Array.Empty<PartidaIngreso>();
        PlanPolizaCompra No(string motivo) => new(
            c?.IdCompra ?? 0, c?.Folio ?? "", c?.Fecha ?? default, vacio,
            0, 0, 0, 0, motivo);

        // The accounts are checked before the purchase's own state, so a catalog without
        // Inventarios or Proveedores rejects even a cancelled or empty purchase with the account
        // message.
        if (c is null)
            return No("No se indicó qué compra asentar.");
        if (cuentas is null || string.IsNullOrWhiteSpace(cuentas.Inventarios))
            return No(
                "Falta capturar la cuenta de INVENTARIOS en el catálogo. Sin ella la mercancía " +
                "comprada no tiene dónde entrar.");
        if (string.IsNullOrWhiteSpace(cuentas.Proveedores))
            return No(
                "Falta capturar la cuenta de PROVEEDORES en el catálogo. Sin ella la compra no " +
                "tiene contra qué asentarse.");

        if (c.Cancelada)
            return No(
                "Compra CANCELADA: la mercancía ya salió del almacén y la deuda se deshizo. Si ya " +
                "se había contabilizado, su póliza se deshace con un CONTRA-ASIENTO, no borrándola.");
        // A null line list is rejected the same way as an empty one.
        if (c.Lineas is null || c.Lineas.Count == 0)
            return No(
                "La compra no tiene partidas: no se puede saber qué entró ni con qué impuesto. El " +
                "encabezado solo trae IVA e IEPS SUMADOS, y separarlos a ojo sería inventar la cifra " +
                "con la que se acredita el IVA.");

        // Each column is summed over the lines and then rounded. For example, subtotals of 100.004
        // and 50.003 sum to 150.007 and become 150.01.
        decimal subtotal   = R2(c.Lineas.Sum(l => l.Subtotal));
        decimal iva        = R2(c.Lineas.Sum(l => l.Iva));
        decimal ieps       = R2(c.Lineas.Sum(l => l.Ieps));
        decimal totalDetalle = R2(subtotal + iva + ieps);
        // The header total enters unrounded, but the difference is rounded. A detail of 1160.00
        // against a header of 1160.04 gives -0.04, which passes. A difference of exactly 0.05 also
        // passes because the test below is strictly greater, while 0.06 is rejected.
        decimal descuadre  = R2(totalDetalle - c.TotalEncabezado);

        if (Math.Abs(descuadre) > TopeDescuadrePorCompra)
            return No(
                $"El detalle suma {totalDetalle:N2} y el encabezado dice {c.TotalEncabezado:N2} " +
                $"(diferencia {descuadre:N2}). Casi siempre es una compra anterior a la V631, donde " +
                "el descuento del proveedor se restó solo del TOTAL y las partidas quedaron a precio " +
                "de lista. No se asienta: forzarla a cuadrar congelaría en el libro un importe que el " +
                "propio documento desmiente. Lo ya guardado NO se repara —reescribir el costo con el " +
                "que ya se vendió cambiaría la utilidad de periodos cerrados—; captúrela a mano si " +
                "tiene que entrar.");

        // A role counts as present only when its account string is non-blank.
        bool conPendiente = !string.IsNullOrWhiteSpace(cuentas.IvaPendienteAcreditar);
        bool conAcreditable = !string.IsNullOrWhiteSpace(cuentas.IvaAcreditable);

        // Todo IVA de compra debe pasar por una de las cuentas de IVA; si el catálogo no declara
        // ninguna, el asiento no se arma.
        if (iva > 0 && !conPendiente && !conAcreditable)
            return No(
                $"La compra trae {iva:N2} de IVA y el catálogo no declara NINGUNA cuenta " +
                "donde ponerlo. No se manda al inventario «mientras tanto»: inflaría el almacén y " +
                "haría desaparecer la cifra con la que se acredita el IVA en la declaración, las dos " +
                "cosas en silencio. Capture una cuenta con el rol IVA_PENDIENTE_ACREDITAR —donde el " +
                "IVA espera hasta que la compra se pague— o, si no se lleva ese control, una con el " +
                "rol IVA_ACREDITABLE.");

        // corriente starts as the subtotal and ends as the inventory debit once any IEPS without
        // its own account is added to it.
        decimal corriente   = subtotal;
        decimal acreditable = 0;
        decimal pendiente   = 0;
        decimal iepsAcred   = 0;
        decimal ieps2       = 0;

        // When both IVA accounts exist, all IVA goes to pending. The acreditable account is used
        // only when the pending one is absent.
        if (conPendiente) pendiente = iva; else acreditable = iva;
        // IEPS without its own account is added to inventory cost and also kept in ieps2, which
        // becomes IepsAlCosto and triggers the IEPS note.
        if (ieps > 0)
        {
            if (string.IsNullOrWhiteSpace(cuentas.IepsAcreditable)) { corriente += ieps; ieps2 = ieps; }
            else                                                   iepsAcred = ieps;
        }

        corriente = R2(corriente);

        // Zero-amount rows are skipped. The supplier credit is totalDetalle, which equals the
        // debits above, so this part balances by construction. Example: subtotal 1000, IVA 160 and
        // IEPS 80 with no IEPS account give inventory 1080, pending IVA 160 and a supplier credit
        // of 1240.
        List<PartidaIngreso> partidas = new();
        if (corriente != 0)
            partidas.Add(new PartidaIngreso(cuentas.Inventarios, ConceptoMercancia, corriente, 0));
        if (pendiente != 0)
            partidas.Add(new PartidaIngreso(cuentas.IvaPendienteAcreditar!, ConceptoIvaPendiente, pendiente, 0));
        if (acreditable != 0)
            partidas.Add(new PartidaIngreso(cuentas.IvaAcreditable!, ConceptoIvaAcreditable, acreditable, 0));
        if (iepsAcred != 0)
            partidas.Add(new PartidaIngreso(cuentas.IepsAcreditable!, ConceptoIepsAcreditable, iepsAcred, 0));
        if (totalDetalle != 0)
            partidas.Add(new PartidaIngreso(cuentas.Proveedores, ConceptoProveedorPrefijo + c.Proveedor, 0, totalDetalle));

        // Negative customs amounts are clamped to zero, so they never produce rows.
        decimal ivaImportA = R2(Math.Max(0, c.IvaImportacion));
        decimal impoCostoA = R2(Math.Max(0, c.ImpuestosImportacion));
        string nota = "";

        // The customs block adds debits and an equal Bancos credit, leaving the supplier credit
        // untouched.
        if (ivaImportA > 0 || impoCostoA > 0)
        {
            string pedimento = IxriZo.Core.Compras.PedimentoImportacion.EnConcepto(c.Pedimento);

            // Bancos is required before any customs row is added.
            if (string.IsNullOrWhiteSpace(cuentas.Bancos))
                return No(
                    $"La compra trae su pedimento{pedimento} con {ivaImportA + impoCostoA:N2} pagados en la aduana y el catálogo no " +
                    "tiene la cuenta de BANCOS, que es contra la que se asienta ese pago. Captúrela con el rol BANCOS.");

            // Cada concepto a su PROPIA cuenta; el IVA de importación solo cae en la general de
            // IVA acreditable cuando el catálogo no tiene la de importación.
            string? ivaImpCuenta = !string.IsNullOrWhiteSpace(cuentas.IvaImportacion)
                ? cuentas.IvaImportacion
                : (conAcreditable ? cuentas.IvaAcreditable : null);

            // Rejecting here discards the rows already built, because No always returns the empty
            // array.
            if (ivaImportA > 0 && ivaImpCuenta is null)
                return No(
                    $"La compra trae {ivaImportA:N2} de IVA de importación{pedimento} y el catálogo no tiene dónde " +
                    "acreditarlo. Capture una cuenta con el rol IVA_ACREDITABLE_IMPORTACION (código " +
                    "agrupador 118.02) —«Sembrar catálogo base» la agrega— o una con IVA_ACREDITABLE.");

            if (ivaImportA > 0)
                partidas.Add(new PartidaIngreso(ivaImpCuenta!, ConceptoIvaImportacion + pedimento, ivaImportA, 0));
            // Customs taxes are debited to inventory as their own row, adding to cost apart from
            // the merchandise row.
            if (impoCostoA > 0)
                partidas.Add(new PartidaIngreso(cuentas.Inventarios, ConceptoImpuestosImportacion + pedimento, impoCostoA, 0));

            // Example: customs IVA 160.00 and customs taxes 45.50 give debits of 160.00 and 45.50
            // and a Bancos credit of 205.50.
            decimal lote = R2(ivaImportA + impoCostoA);
            partidas.Add(new PartidaIngreso(cuentas.Bancos, ConceptoPagoPedimento + pedimento, 0, lote));
            nota = $" Lo pagado en la aduana{pedimento} ({lote:N2}) se asentó contra BANCOS: el IVA de " +
                   $"importación ({ivaImportA:N2}) se acredita porque ya se pagó y los impuestos " +
                   $"({impoCostoA:N2}) entraron al costo del inventario. Si lo pagó el agente " +
                   "aduanal, reclasifique.";
            // This warning is added only when the customs IVA fell back to the general IVA
            // acreditable account.
            if (ivaImportA > 0 && string.IsNullOrWhiteSpace(cuentas.IvaImportacion))
                nota += " ATENCIÓN: el IVA de importación se acreditó en la cuenta general de IVA " +
                        "acreditable porque el catálogo no tiene la de importación (rol " +
                        "IVA_ACREDITABLE_IMPORTACION, 118.02); la contabilidad electrónica los separa.";
        }

        // Final balance check. It uses the same half-cent tolerance as Cuadra, so an emitted plan
        // always reports Cuadra true.
        decimal totalCargos = R2(partidas.Sum(x => x.Cargo));
        decimal totalAbonos = R2(partidas.Sum(x => x.Abono));
        if (Math.Abs(totalCargos - totalAbonos) >= 0.005m)
            return No(
                $"El asiento NO cuadra: cargos {totalCargos:N2} contra abonos {totalAbonos:N2}. " +
                "No se emite.");

        // Only one IVA note applies, because pendiente and acreditable are never both nonzero. A
        // purchase without IVA gets no IVA note.
        string notaIva =
            pendiente != 0 ? $" El IVA de {pendiente:N2} quedó PENDIENTE de acreditar: en México se acredita cuando " +
                   "se paga, no cuando se factura, y la póliza del pago lo reclasifica en proporción a lo pagado." :
            acreditable != 0  ? $" ATENCIÓN: el IVA de {acreditable:N2} se acreditó de inmediato, porque el catálogo no declara " +
                   "cuenta de IVA pendiente. En una compra a CRÉDITO eso adelanta el acreditamiento: el IVA se acredita cuando se PAGA. Capture una cuenta con el rol IVA_PENDIENTE_ACREDITAR." : "";
        string notaIeps =
            ieps2 > 0 ? $" El IEPS de {ieps2:N2} entró al COSTO del inventario y no como impuesto " +
                   "acreditable: lo acreditan el fabricante y el importador, no el comercio. Si este " +
                   "negocio sí lo acredita, capture una cuenta con el rol IEPS_ACREDITABLE." : "";

        // ieps2 is reported as IepsAlCosto and pendiente as IvaPendiente. The reason text joins
        // the row count and total with the IVA, IEPS and customs notes, in that order.
        return new PlanPolizaCompra(c.IdCompra, c.Folio, c.Fecha, partidas,
            totalCargos, totalAbonos, ieps2, pendiente,
            $"{partidas.Count} renglón(es) por {totalCargos:N2}. El asiento es DEVENGADO: crea la deuda " +
            "completa con el proveedor, y el PAGO lo asienta su propia póliza — abonarlo aquí lo " +
            "contaría dos veces." + notaIva + notaIeps + nota);
    }

    /// <summary>
    /// Planea las pólizas de varias compras, en orden de fecha y después de id de compra.
    /// </summary>
    public static IReadOnlyList<PlanPolizaCompra> CalcularTodas(
        IReadOnlyList<CompraParaAsentar> compras, CuentasCompra cuentas)
    {
        // A null list yields an empty result instead of throwing.
        if (compras is null)
            return Array.Empty<PlanPolizaCompra>();
        // The sort is by date and then by id, so purchases on the same date keep a fixed order.
        return compras.OrderBy(x => x.Fecha).ThenBy(x => x.IdCompra)
                      .Select(x => Calcular(x, cuentas))
                      .ToList();
    }

    /// <summary>
    /// Midpoints round away from zero, so 2.345 becomes 2.35 and -2.345 becomes -2.35, where the
    /// default mode would give 2.34.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
