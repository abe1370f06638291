/*
 * Builds the accounting entry for a supplier payment. It decides whether the money left the cash
 * drawer or a bank, and moves pending VAT to creditable VAT in proportion to how much of each
 * purchase this payment covers. It also posts withholdings that take effect on payment and books
 * any exchange gain or loss. Calcular is the entry point: it calls IvaQueReclasifica,
 * IvaQueAcredita, RetencionQueEfectua and DestinoRetencion for each purchase the payment is
 * applied to, and DetalleBanco for the bank line's text. Whenever an account is missing, the data
 * is inconsistent or the entry would not balance, it returns an empty plan with an explanatory
 * message instead. All amounts are rounded to cents through R2.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Contabilidad;

public static class PolizaPagoProveedorPlan
{
    /// <summary>
    /// The checks have a fixed precedence: a missing form wins, then any credit or advance flag,
    /// and only then the cash flag. So a form marked both cash and credit yields NoEsDinero.
    /// </summary>
    public static DestinoPagoProveedor Destino(
        bool hayForma, bool esEfectivo, bool esCreditoProveedores, bool esCreditoClientes, bool esAplicacionAnticipo)
    {
        if (!hayForma) return DestinoPagoProveedor.SinForma;
        if (esCreditoProveedores || esCreditoClientes || esAplicacionAnticipo)
            return DestinoPagoProveedor.NoEsDinero;
        return esEfectivo ? DestinoPagoProveedor.Caja : DestinoPagoProveedor.Bancos;
    }

    /// <summary>
    /// Takes the difference between two cumulative, rounded shares, so partial payments add up
    /// exactly to IvaPendiente without cent drift. Example: TotalCompra 1160, IvaPendiente 160,
    /// AplicadoAntes 580, AplicadoEste 580 gives 160 − 80 = 80.
    /// </summary>
    public static decimal IvaQueReclasifica(AplicacionACompra a)
    {
        // Clamped to [0,1], so applying more than the purchase total never reclassifies more than
        // the pending VAT.
        decimal Prop(decimal x) => Math.Min(1m, Math.Max(0m, x / a.TotalCompra));
        if (a.IvaPendiente <= 0m || a.AplicadoEste <= 0m) return 0m;
        // A fixed amount replaces the proportional rule. It is reached only when there is pending
        // VAT and something was applied, and it is never negative.
        if (a.ReclasificaFijo is { } fijo) return Math.Max(0m, R2(fijo));
        // Guards the division inside Prop, which is only evaluated on the lines below.
        if (a.TotalCompra <= 0m) return 0m;
        var vieneAhora = R2(a.IvaPendiente * Prop(a.AplicadoAntes + a.AplicadoEste));
        var veniaAntes = R2(a.IvaPendiente * Prop(a.AplicadoAntes));
        return Math.Max(0m, vieneAhora - veniaAntes);
    }

    /// <summary>
    /// Uses the same cumulative-difference rule for one withholding, without a fixed override.
    /// Example: retention 100, total 1000, nothing before, 250 now gives 25 − 0 = 25.
    /// </summary>
    public static decimal RetencionQueEfectua(AplicacionACompra a, decimal retencion)
    {
        decimal Prop(decimal x) => Math.Min(1m, Math.Max(0m, x / a.TotalCompra));
        if (retencion <= 0m || a.AplicadoEste <= 0m || a.TotalCompra <= 0m) return 0m;
        var vieneAhora = R2(retencion * Prop(a.AplicadoAntes + a.AplicadoEste));
        var veniaAntes = R2(retencion * Prop(a.AplicadoAntes));
        return Math.Max(0m, vieneAhora - veniaAntes);
    }

    /// Cuenta de pasivo y clave del concepto donde se deposita cada retención
    /// según su propio concepto. Null si el concepto no es reconocido.
    public static (string Cuenta, string Clave)? DestinoRetencion(string conceptoDestino, CuentasPagoProveedor? c) =>
        conceptoDestino switch
        {
            "IVA retenido por pagar" => (c?.IvaRetenido, "IVA_RETENIDO"),
            "ISR retenido por servicios profesionales" => (c?.IsrRetenidoHonorarios, "ISR_RETENIDO_HONORARIOS"),
            "ISR retenido por arrendamiento" => (c?.IsrRetenidoArrendamiento, "ISR_RETENIDO_ARRENDAMIENTO"),
            "ISR retenido por otros pagos" => (c?.IsrRetenidoOtros, "ISR_RETENIDO_OTROS"),
            "Impuestos locales retenidos por pagar" => (c?.LocalRetenido, "IMPUESTOS_LOCALES_RETENIDOS"),
            _ => null,
        };

    /// <summary>
    /// Rescales the reclassified VAT by pesos actually paid over the historical amount applied.
    /// Example: 80 reclassified, 580 applied, 600 paid gives 82.76. The gap from the reclassified
    /// amount is netted out of the exchange difference in Calcular.
    /// </summary>
    public static decimal IvaQueAcredita(AplicacionACompra a)
    {
        var porReclasificar = IvaQueReclasifica(a);
        if (porReclasificar <= 0m || a.PagadoEste is not { } pagado
            || a.AplicadoEste <= 0m || pagado == a.AplicadoEste) return porReclasificar;
        return Math.Max(0m, R2(porReclasificar * pagado / a.AplicadoEste));
    }

    /// <summary>
    /// The early exits run in a fixed order: no payment, non-positive amount, non-money form or no
    /// form, unrecognised withholding, a debt reduction that does not leave a positive supplier
    /// debit, missing accounts, pending VAT with no account, unbalanced entry.
    /// </summary>
    public static PlanPolizaPago Calcular(PagoProveedorParaAsentar? pago, CuentasPagoProveedor? cuentas)
    {
        PartidaIngreso[] vacio = [];
        var faltan = new List<string>();
        if (pago is null)
            return new PlanPolizaPago(vacio, 0, 0, 0, faltan, "No se indicó qué pago asentar.", 0m);

        var importe = R2(pago.ImporteMxn);
        if (importe <= 0m)
            return new PlanPolizaPago(vacio, 0, 0, 0, faltan,
                $"El pago {pago.Folio} es por {importe:N2}: no hay dinero que asentar.", 0m);

        // Only the two non-postable destinations return here; Caja and Bancos fall through.
        switch (pago.Destino)
        {
            case DestinoPagoProveedor.NoEsDinero:
                return new PlanPolizaPago(vacio, 0, 0, 0, faltan,
                    $"El pago {pago.Folio} se registró con «{pago.FormaPago}», que está marcada como crédito "
                    + "o como aplicación de un anticipo: no salió dinero, así que no hay egreso que asentar. "
                    + "La deuda sigue con el proveedor hasta que se pague de verdad.", 0m);

            case DestinoPagoProveedor.SinForma:
                return new PlanPolizaPago(vacio, 0, 0, 0, faltan,
                    $"El pago {pago.Folio} no tiene forma de pago: no se sabe si salió del cajón o del banco. "
                    + "Asentarlo contra cualquiera de los dos movería una cuenta que nadie eligió. "
                    + "Capture esta póliza a mano.", 0m);
        }
        // Missing accounts are collected rather than returned one by one, so the message names all
        // of them at once.
        if (string.IsNullOrWhiteSpace(cuentas?.Proveedores)) faltan.Add("PROVEEDORES");
        // For a bank payment, the payment's own bank account takes priority over the catalog
        // default.
        var dineroPk = pago.Destino == DestinoPagoProveedor.Caja ? cuentas?.Caja
            : (!string.IsNullOrWhiteSpace(pago.CuentaBanco) ? pago.CuentaBanco : cuentas?.Bancos);
        var dinero = dineroPk;
        if (string.IsNullOrWhiteSpace(dinero)) faltan.Add(pago.Destino == DestinoPagoProveedor.Caja ? "CAJA" : "BANCOS");

        var iva = new List<(string Cuenta, decimal Reclasificar, decimal Acreditar, string Folio)>();
        var sinIvaPendienteLocalizable = new List<string>();
        // Sorting by IdCompra makes the folio lists and the order of entry lines the same on every
        // run.
        foreach (var a in (pago.Aplicaciones ?? []).OrderBy(x => x.IdCompra))
        {
            var porReclasificar = IvaQueReclasifica(a);
            if (porReclasificar <= 0m) continue;
            if (string.IsNullOrWhiteSpace(a.CuentaIvaPendiente))
                sinIvaPendienteLocalizable.Add(a.FolioCompra);
            else
                iva.Add((a.CuentaIvaPendiente, porReclasificar, IvaQueAcredita(a), a.FolioCompra));
        }
        // The creditable VAT account is demanded only when some VAT will actually move.
        if (iva.Count > 0 && string.IsNullOrWhiteSpace(cuentas?.IvaAcreditable)) faltan.Add("IVA_ACREDITABLE");

        var ret = new List<(string Pasivo, string ClavePasivo, string Concepto, decimal Importe, string Folio)>();
        var sinRetencionReconocible = new List<string>();
        foreach (var a in (pago.Aplicaciones ?? []).OrderBy(x => x.IdCompra))
        {
            foreach (var r in a.Retenciones ?? [])
            {
                var importeRet = RetencionQueEfectua(a, r.Importe);
                if (importeRet <= 0m) continue;
                var destino = DestinoRetencion(r.ConceptoDestino, cuentas);
                // Recorded for the error a few lines below, which takes precedence over the
                // missing-account message.
                if (destino is null) { sinRetencionReconocible.Add(a.FolioCompra); continue; }
                if (string.IsNullOrWhiteSpace(destino.Value.Cuenta))
                {
                    // The liability key is added once, even when several withholdings point to it.
                    if (!faltan.Contains(destino.Value.Clave)) faltan.Add(destino.Value.Clave);
                    continue;
                }
                ret.Add((r.CuentaTransitoria, destino.Value.Cuenta, r.ConceptoDestino, importeRet, a.FolioCompra));
            }
        }
        if (sinRetencionReconocible.Count > 0)
            return new PlanPolizaPago(vacio, 0, 0, 0, faltan,
                $"La póliza del gasto {string.Join(", ", sinRetencionReconocible.Distinct())} tiene una " +
                "retención por efectuar que no se reconoce. Revise esa póliza en la consulta de pólizas.", 0m);

        // Lo que se pagó menos lo que ya había bajado la deuda en pesos
        // históricos: si era con tipo de cambio, eso es utilidad o pérdida.
        var bajaPesos = R2(((pago.Aplicaciones ?? []).Where(a => a.PagadoEste is decimal p && a.AplicadoEste > 0m))
            .Sum(a => a.PagadoEste!.Value - a.AplicadoEste));
        // Example: amount 600, applied 580, paid 600 gives bajaPesos 20. With 82.76 creditable
        // against 80 reclassified, the exchange loss is 20 − 2.76 = 17.24. Debits are 580 + 82.76
        // + 17.24 and credits are 600 + 80, both 680.
        var reclasifica = R2(iva.Sum(x => x.Acreditar - x.Reclasificar));
        var difCambiaria = R2(bajaPesos - reclasifica);
        if (difCambiaria > 0m && string.IsNullOrWhiteSpace(cuentas?.PerdidaCambiaria)) faltan.Add("PERDIDA_CAMBIARIA");
        if (difCambiaria < 0m && string.IsNullOrWhiteSpace(cuentas?.UtilidadCambiaria)) faltan.Add("UTILIDAD_CAMBIARIA");

        // The supplier debit is importe − bajaPesos, so it must stay positive.
        if (importe - bajaPesos <= 0m)
            return new PlanPolizaPago(vacio, 0, 0, 0, faltan,
                $"El pago {pago.Folio} es por {importe:N2} y sus aplicaciones bajaron la deuda por {importe - bajaPesos:N2} en " +
                "pesos históricos: no cuadra. Revise los renglones de aplicación del pago.", 0m);

        if (faltan.Count > 0)
            return new PlanPolizaPago(vacio, 0, 0, 0, faltan,
                "Falta capturar en el catálogo la cuenta de " + string.Join(", ", faltan) + ". "
                + "Sin ella este pago no tiene contra qué asentarse; no se manda a otra cuenta «mientras tanto».", 0m);
        if (sinIvaPendienteLocalizable.Count > 0)
            return new PlanPolizaPago(vacio, 0, 0, 0, faltan,
                "La póliza de la compra " + string.Join(", ", sinIvaPendienteLocalizable)
                + " tiene IVA pendiente y no se encontró en qué cuenta quedó. Revise esa póliza en la consulta de pólizas.", 0m);

        // The supplier is debited at historical pesos and the money account is credited with the
        // full amount paid. The remaining lines bridge the gap.
        var partidas = new List<PartidaIngreso>
        {
            new(cuentas!.Proveedores!, "Pago " + pago.Folio + " a " + pago.Proveedor, R2(importe - bajaPesos), 0),
            new(dinero!,
               pago.Destino == DestinoPagoProveedor.Caja
                    ? "Salida de caja (" + pago.FormaPago + ")"
                    : "Salida de bancos (" + DetalleBanco(pago) + ")",
               0, importe),
        };

        decimal sumReclas = 0;
        // Groups by pending-VAT account in ordinal order. Each group debits creditable VAT with
        // the paid-rate amount and credits the pending account with the historical amount.
        foreach (var g in iva.GroupBy(x => x.Cuenta, StringComparer.Ordinal).OrderBy(g => g.Key, StringComparer.Ordinal))
        {
            var reclas = R2(g.Sum(x => x.Reclasificar));
            var acred = R2(g.Sum(x => x.Acreditar));
            if (reclas == 0 && acred == 0) continue;
            var folios = string.Join(", ", g.Select(x => x.Folio).Distinct());
            partidas.Add(new PartidaIngreso(cuentas!.IvaAcreditable!,
                acred == reclas
                    ? "IVA acreditable al pagar (" + folios + ")"
                    : "IVA acreditable al tipo de cambio del pago (" + folios + ")",
                acred, 0));
            partidas.Add(new PartidaIngreso(g.Key, "IVA pendiente que se acredita (" + folios + ")", 0, reclas));
            sumReclas += reclas;
        }

        decimal sumIvaRet = 0;
        // Each group debits the withholding's transitory account and credits the liability account
        // returned by DestinoRetencion.
        foreach (var g in ret.GroupBy(r => (r.Pasivo, r.ClavePasivo, r.Concepto))
            .OrderBy(g => g.Key.Concepto, StringComparer.Ordinal))
        {
            var total = R2(g.Sum(r => r.Importe));
            var folios = string.Join(", ", g.Select(r => r.Folio).Distinct());
            partidas.Add(new PartidaIngreso(g.Key.Pasivo, "Retención efectuada al pagar (" + folios + ")", total, 0));
            partidas.Add(new PartidaIngreso(g.Key.ClavePasivo, g.Key.Concepto + " (" + folios + ")", 0, total));
            sumIvaRet += total;
        }

        // A positive difference is debited as a loss and a negative one is credited as a gain,
        // using its absolute value.
        if (difCambiaria > 0) partidas.Add(new PartidaIngreso(cuentas!.PerdidaCambiaria!, "Pérdida cambiaria del pago " + pago.Folio, difCambiaria, 0));
        else if (difCambiaria < 0) partidas.Add(new PartidaIngreso(cuentas!.UtilidadCambiaria!, "Utilidad cambiaria del pago " + pago.Folio, 0, -difCambiaria));

        var cargos = R2(partidas.Sum(p => p.Cargo));
        var abonos = R2(partidas.Sum(p => p.Abono));
        // A half-cent tolerance absorbs rounding in the sums. Any larger gap stops the entry,
        // while the totals are still reported.
        if (Math.Abs(cargos - abonos) >= 0.005m)
            return new PlanPolizaPago(vacio, cargos, abonos, 0, faltan,
                $"El asiento NO cuadra: cargos {cargos:N2} contra abonos {abonos:N2}. No se emite.", 0m);

        var nota = sumReclas > 0
            ? $" Pasan {sumReclas:N2} de IVA pendiente a acreditable: se acredita lo que se paga."
            : " No reclasifica IVA: ninguna compra que paga dejó IVA pendiente en su póliza.";
        var notaRet = sumIvaRet > 0 ? $" Efectúa {sumIvaRet:N2} de retenciones: se enteran en el mes de este pago." : "";
        var notaCambiaria = difCambiaria > 0
            ? $" Pérdida cambiaria de {difCambiaria:N2}."
            : difCambiaria < 0
                ? $" Utilidad cambiaria de {-difCambiaria:N2}."
                : "";
        // CuentaDinero carries the account the money left from, for use by the caller.
        return new PlanPolizaPago(partidas, cargos, abonos, sumReclas, faltan,
            $"Pago {pago.Folio} por {importe:N2}, " + (pago.Destino == DestinoPagoProveedor.Caja ? "salió del cajón." : "salió del banco.") + nota + notaRet + notaCambiaria,
            difCambiaria)
        { CuentaDinero = dinero };
    }

    /// <summary>Deja registrado en el concepto qué forma y qué cuenta salieron.</summary>
    public static string DetalleBanco(PagoProveedorParaAsentar pago)
    {
        // The payment form always comes first. The account name is trimmed, and the cheque number
        // is formatted with the invariant culture so it has no group separators.
        var pedazos = new List<string> { pago.FormaPago };
        if (!string.IsNullOrWhiteSpace(pago.NombreCuentaBancaria)) pedazos.Add(pago.NombreCuentaBancaria.Trim());
        if (pago.NumeroCheque is { } n) pedazos.Add("cheque " + n.ToString(System.Globalization.CultureInfo.InvariantCulture));
        return string.Join(" · ", pedazos);
    }

    /// <summary>
    /// Rounds halves away from zero, so 2.345 becomes 2.35 where banker's rounding would give 2.34.
    /// </summary>
    private static decimal R2(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
}
