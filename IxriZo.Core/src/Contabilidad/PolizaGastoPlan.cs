using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Asienta los GASTOS DEL NEGOCIO (fletes, renta, papelería, mantenimiento…) como lo que
/// son: <b>gastos</b>, no inventario.
///
/// La categoría manda. Cada categoría puede tener su DESTINO CONTABLE: una cuenta del
/// rubro del catálogo (501.01 Fletes, 504.01 Papelería…).
/// Si la categoría no manda, manda la cuenta de Gastos del negocio,
/// <see cref="CuentasGasto.Gastos"/>.
///
/// Es INDEPENDIENTE del asiento del ingrediente de receta: un ingrediente recetable sigue
/// yendo a Inventarios, y un gasto general nunca entra a la producción.
///
/// Puro, sin base de datos: el servicio carga los datos y este decide, así las reglas se
/// prueban sin servidor.
/// </summary>
public static class PolizaGastoPlan
{
    /// <summary>
    /// El IVA de un gasto a crédito NO se acredita de inmediato: la LIVA lo deja
    /// acreditable cuando se paga (art. 5, fr. VII, de la Ley del IVA). Partidas así NO
    /// entran al reporte del IVA del mes en que se compraron — entran al del mes en que se
    /// pagan, cuando la póliza del pago las reclasifica.
    /// </summary>
    public const string ConceptoIvaPendiente = "IVA pendiente de acreditar";

    public const string ConceptoIvaAcreditable = "IVA acreditable";

    /// IVA que se le retiene al proveedor del gasto: queda por pagar hasta enterarlo.
    public const string ConceptoIvaRetenido = "IVA retenido por pagar";

    /// IVA retenido cuyo acreditamiento se difiere a la declaración siguiente
    /// (art. 5, fr. IV, de la Ley del IVA).
    public const string ConceptoIvaRetenidoPendiente = "IVA retenido — se acredita al enterarlo";

    /// Retenciones de ISR que se le hacen al proveedor del gasto. No son IVA: no se
    /// acreditan.
    public const string ConceptoIsrRetenidoHonorarios = "ISR retenido por servicios profesionales";

    public const string ConceptoIsrRetenidoArrendamiento = "ISR retenido por arrendamiento";

    /// <summary>ISR retenido por cualquier otro pago (RESICO y los renglones que no son honorarios ni renta).</summary>
    public const string ConceptoIsrRetenidoOtros = "ISR retenido por otros pagos";

    public const string ConceptoLocalRetenido = "Impuestos locales retenidos por pagar";

    /// Prefijo del concepto de una retención "por efectuar" en un gasto a crédito: la
    /// retención se efectúa al pagar. Se le antepone al concepto al asentar.
    public const string PrefijoPorEfectuar = "Por efectuar al pagar — ";

    /// <summary>
    /// El concepto de un retenido por efectuar: <see cref="PrefijoPorEfectuar"/> +
    /// el concepto de la retención.
    /// </summary>
    public static string ConceptoPorEfectuar(string conceptoDestino) => PrefijoPorEfectuar + conceptoDestino;

    public static PlanPolizaGasto Construir(GastoContable g, CuentasGasto cuentas)
    {
        if (g == null) return Vacio("No se recibió el gasto.");
        if (cuentas == null) return Vacio("No se recibió el catálogo de cuentas.");

        // All amounts are rounded to cents away from zero before any comparison. Example: 0.004
        // becomes 0 and is refused as a zero amount.
        var total = R(g.Total);
        if (total == 0)
            return Vacio("El gasto es de importe cero: no hay asiento que registrar.");
        if (total < 0)
            return Vacio("El gasto tiene importe negativo (" + M(total) + "). No se contabiliza.");

        // ¿A qué cuenta va el gasto? La de la categoría; si no tiene, la de Gastos.
        var cuentaGasto = !string.IsNullOrWhiteSpace(g.CuentaCategoria)
            ? g.CuentaCategoria.Trim()
            : (cuentas.Gastos ?? "");
        if (string.IsNullOrWhiteSpace(cuentaGasto))
            return Vacio("Falta la cuenta contable de Gastos. Captúrela en el catálogo, o asígnele una cuenta a la categoría del gasto.");

        // ¿De dónde sale? Caja, Bancos, o a crédito como cuenta por pagar a proveedores.
        var cuentaContrapartida = g.Contrapartida switch
        {
            ContrapartidaGasto.Caja => cuentas.Caja,
            ContrapartidaGasto.Bancos => cuentas.Bancos,
            ContrapartidaGasto.Proveedores => cuentas.Proveedores,
            _ => "",
        };
        if (string.IsNullOrWhiteSpace(cuentaContrapartida))
            return Vacio("Falta la cuenta contable de " + Nombre(g.Contrapartida) + ". Captúrela en el catálogo.");

        var partidas = new List<PartidaIngreso>();

        // ¿Va al IVA acreditable o al IVA pendiente de acreditar? Depende DE CÓMO SE PAGA.
        // A CONTADO sí se pagó el IVA: acreditable. A CRÉDITO el IVA se acredita cuando se
        // PAGA (art. 5, fr. VII, de la Ley del IVA): va a IVA pendiente de acreditar si el
        // catálogo la tiene.
        var iva = R(Math.Max(0m, g.Iva));
        var retenido = R(g.IvaRetenido);
        if (retenido < 0)
            return Vacio("El gasto trae una retención de IVA negativa (" + M(retenido) + "). No se contabiliza.");
        if (retenido > 0)
        {
            // Retained VAT cannot exceed the expense's VAT. That keeps iva − retenido ≥ 0 in every
            // split below.
            if (retenido > iva)
                return Vacio($"La retención de IVA ({M(retenido)}) es mayor que el IVA del gasto ({M(iva)}). No se contabiliza.");
            if (string.IsNullOrWhiteSpace(cuentas.IvaRetenido))
                return Vacio("Falta la cuenta de IVA retenido por pagar (rol IVA_RETENIDO, código agrupador 216.10). Agréguela con «Sembrar catálogo base» o asígnele el rol a la suya.");
        }

        // Retenciones de ISR (honorarios, arrendamiento, otros) e impuestos locales. Sin
        // tipo de operación reconocido, el ISR va a ISR_RETENIDO_OTROS (216.12).
        var isr = R(g.IsrRetenido);
        var ctaIsr = "";
        var conceptoIsr = "";
        if (isr < 0)
            return Vacio("El gasto trae una retención de ISR negativa (" + M(isr) + "). No se contabiliza.");
        if (isr > 0)
        {
            // Se separa por el tipo de operación de la DIOT (03 honorarios, 06 arrendamiento).
            var tipoIsr = (g.TipoOperacionDiot ?? "").Trim();
            // Codes are compared after trimming. Any value other than "03" or "06", including
            // empty or null, falls through to the "otros" account.
            if (tipoIsr == "03")
            {
                ctaIsr = cuentas.IsrRetenidoHonorarios ?? "";
                conceptoIsr = ConceptoIsrRetenidoHonorarios;
                if (string.IsNullOrWhiteSpace(ctaIsr))
                    return Vacio("Falta la cuenta de ISR retenido por servicios profesionales (rol ISR_RETENIDO_HONORARIOS, código agrupador 216.04). Agréguela con «Sembrar catálogo base» o asígnele el rol a la suya.");
            }
            else if (tipoIsr == "06")
            {
                ctaIsr = cuentas.IsrRetenidoArrendamiento ?? "";
                conceptoIsr = ConceptoIsrRetenidoArrendamiento;
                if (string.IsNullOrWhiteSpace(ctaIsr))
                    return Vacio("Falta la cuenta de ISR retenido por arrendamiento (rol ISR_RETENIDO_ARRENDAMIENTO, código agrupador 216.03). Agréguela con «Sembrar catálogo base» o asígnele el rol a la suya.");
            }
            else
            {
                ctaIsr = cuentas.IsrRetenidoOtros ?? "";
                conceptoIsr = ConceptoIsrRetenidoOtros;
                if (string.IsNullOrWhiteSpace(ctaIsr))
                    return Vacio("Falta la cuenta de ISR retenido por otros pagos (rol ISR_RETENIDO_OTROS, código agrupador 216.12): la del RESICO y de todo pago que no sea honorarios ni renta. Agréguela con «Sembrar catálogo base» o asígnele el rol a la suya.");
            }
        }

        var local = R(g.LocalRetenido);
        if (local < 0)
            return Vacio("El gasto trae una retención de impuestos locales negativa (" + M(local) + "). No se contabiliza.");
        if (local > 0 && string.IsNullOrWhiteSpace(cuentas.LocalRetenido))
            return Vacio("Falta la cuenta de impuestos locales retenidos por pagar (rol IMPUESTOS_LOCALES_RETENIDOS, código agrupador 216.12). Agréguela con «Sembrar catálogo base» o asígnele el rol a la suya.");

        // Only checked when ISR or local retentions exist. With VAT retention alone, retenido ≤
        // iva < total already leaves something to pay. Example: total 116, isr 10, local 0,
        // retenido 10.67 → 20.67 < 116, accepted.
        if (isr + local > 0 && isr + local + retenido >= total)
            return Vacio($"Las retenciones ({M(isr + local + retenido)}) no dejan nada que pagar del gasto ({M(total)}). No se contabiliza.");

        var hayRetenciones = isr + local + retenido > 0;
        var creditoPlan = g.Contrapartida == ContrapartidaGasto.Proveedores;

        // Las retenciones en el gasto: se ABONAN; a CONTADO van a la cuenta de retenido por
        // pagar, a CRÉDITO a "Retenciones por efectuar al pagar" con el concepto prefijado.
        // Una pieza para todos los caminos.
        void Retenciones(List<PartidaIngreso> ps)
        {
            void Una(string cuentaDestino, string concepto, decimal importe)
            {
                // Zero retentions add no line, so ctaIsr may stay empty when isr is 0 without
                // producing an entry to a blank account.
                if (importe <= 0) return;
                // On credit every retention goes to the single RetencionesPorEfectuar account with
                // the prefixed concept, and cuentaDestino is ignored. The block above that refuses
                // a missing account must stay before the first call to Retenciones, or Trim()
                // would hit a null.
                ps.Add(creditoPlan
                    ? new PartidaIngreso(cuentas.RetencionesPorEfectuar.Trim(), ConceptoPorEfectuar(concepto), 0m, importe)
                    : new PartidaIngreso(cuentaDestino, concepto, 0m, importe));
            }
            Una(cuentas.IvaRetenido ?? "", ConceptoIvaRetenido, retenido);
            Una(ctaIsr, conceptoIsr, isr);
            Una(cuentas.LocalRetenido ?? "", ConceptoLocalRetenido, local);
        }

        if (creditoPlan && hayRetenciones
            && string.IsNullOrWhiteSpace(cuentas.RetencionesPorEfectuar))
            return Vacio("El gasto es a crédito y trae retenciones: falta la cuenta de retenciones por efectuar al pagar (rol RETENCIONES_POR_EFECTUAR, código agrupador 201.01). Agréguela con «Sembrar catálogo base» o asígnele el rol a la suya.");

        // El IVA del gasto NO se acredita nunca, por el USO (art. 5-A, fr. I de la Ley del
        // IVA): su categoría es de uso exclusivo en actividades exentas o no objeto. Se
        // asienta a la cuenta de IVA no acreditable del catálogo en vez de la partida IVA
        // acreditable de abajo. Si el catálogo no la tiene, el IVA se queda dentro del gasto,
        // con una advertencia, para no dejar de asentar.
        if (g.IvaNoAcreditablePorUso && g.Deducible && iva > 0 && iva < total)
        {
            var cuentaNoAcred = string.IsNullOrWhiteSpace(cuentas.IvaNoAcreditable)
                ? "" : cuentas.IvaNoAcreditable.Trim();
            var adv =
                "El IVA del gasto no se acredita: su categoría es de uso exclusivo en actividades " +
                "exentas o no objeto." +
                (cuentaNoAcred.Length == 0
                    ? " Se asentó con el gasto porque el catálogo no tiene la cuenta de IVA no acreditable (rol IVA_NO_ACREDITABLE)."
                    : "");

            if (cuentaNoAcred.Length == 0)
            {
                // Sin cuenta de IVA no acreditable capturada: el IVA se queda dentro del gasto.
                partidas.Add(new PartidaIngreso(cuentaGasto, "Gasto — " + g.Concepto, total, 0m));
            }
            else
            {
                // Splits the total into net expense plus non-creditable VAT. Example: total
                // 116.00, iva 16.00 → expense 100.00 and VAT 16.00, with both as debits.
                partidas.Add(new PartidaIngreso(cuentaGasto, "Gasto — " + g.Concepto, R(total - iva), 0m));
                partidas.Add(new PartidaIngreso(cuentaNoAcred, "IVA no acreditable (uso exclusivo)", iva, 0m));
            }
            Retenciones(partidas);
            // The counter-account takes what remains after retentions. Example: 116.00 − (10.67 +
            // 10.00) = 95.33 credited. This branch returns early, so the general path below never
            // runs for it.
            if (total - (retenido + isr + local) > 0)
                partidas.Add(new PartidaIngreso(cuentaContrapartida, Nombre(g.Contrapartida), 0m, R(total - (retenido + isr + local))));

            var debeNoAcr = R(partidas.Sum(p => p.Cargo));
            var haberNoAcr = R(partidas.Sum(p => p.Abono));
            if (Math.Abs(debeNoAcr - haberNoAcr) >= 0.005m)
                return Vacio("El asiento del gasto no cuadra por " + M(debeNoAcr - haberNoAcr) + ". No se registra.");
            return new PlanPolizaGasto(partidas, debeNoAcr, haberNoAcr, adv);
        }

        // VAT is only split out when it is positive and below the total. If VAT equals or exceeds
        // the total, the entry lands in the else branch and the full amount goes to expense
        // without a warning.
        var ivaAcreditable = g.Deducible && iva > 0 && iva < total && !string.IsNullOrWhiteSpace(cuentas.IvaAcreditable);
        var advertencia = "";
        if (g.Deducible && iva > 0 && iva < total && string.IsNullOrWhiteSpace(cuentas.IvaAcreditable))
            advertencia = "El gasto es deducible y trae " + M(iva) + " de IVA, pero no hay cuenta de IVA acreditable capturada: se asienta COMPLETO a gastos. Captúrela para poder acreditarlo.";

        if (ivaAcreditable)
        {
            partidas.Add(new PartidaIngreso(cuentaGasto, "Gasto — " + g.Concepto, R(total - iva), 0m));
            // Despite its name, this flag is true when the expense is on credit AND a pending-VAT
            // account exists. It selects the branch that sends the whole VAT, split into
            // unretained and retained, to the pending account.
            var creditoSinCuenta = g.Contrapartida == ContrapartidaGasto.Proveedores
                                   && !string.IsNullOrWhiteSpace(cuentas.IvaPendienteAcreditar);
            if (retenido > 0 && creditoSinCuenta)
            {
                // Gasto a crédito con IVA retenido: pendiente = IVA − retenido; lo retenido
                // se acredita al enterarlo.
                if (iva - retenido > 0)
                    partidas.Add(new PartidaIngreso(cuentas.IvaPendienteAcreditar, ConceptoIvaPendiente, R(iva - retenido), 0m));
                // Added even when iva − retenido is zero, so the pending account always carries
                // the retained part as its own line and concept.
                partidas.Add(new PartidaIngreso(cuentas.IvaPendienteAcreditar, ConceptoIvaRetenidoPendiente, retenido, 0m));
                advertencia = $"El IVA de {M(iva)} quedó PENDIENTE de acreditar: el gasto es a crédito. La póliza del pago acredita lo " +
                    $"que se le paga al proveedor; los {M(retenido)} retenidos se acreditan en la declaración siguiente a la " +
                    "que los entera (art. 5, fr. IV, de la Ley del IVA).";
            }
            else if (retenido > 0)
            {
                // CONTADO (o crédito sin cuenta de pendiente): lo no retenido se acredita; el
                // retenido queda pendiente, o se acredita de inmediato a falta de otra cuenta.
                if (iva - retenido > 0)
                    partidas.Add(new PartidaIngreso(cuentas.IvaAcreditable, ConceptoIvaAcreditable, R(iva - retenido), 0m));
                // On cash payment the retained VAT still goes to the pending account when one
                // exists. It becomes creditable in the return following the one that remits it.
                if (!string.IsNullOrWhiteSpace(cuentas.IvaPendienteAcreditar))
                {
                    partidas.Add(new PartidaIngreso(cuentas.IvaPendienteAcreditar, ConceptoIvaRetenidoPendiente, retenido, 0m));
                    advertencia = $"El IVA retenido de {M(retenido)} quedó PENDIENTE de acreditar: se acredita en la " +
                        "declaración siguiente a la que lo entera (art. 5, fr. IV, de la Ley del IVA). La reclasificación " +
                        "a IVA acreditable se captura en ese mes (el reporte del IVA del mes enseña el gasto).";
                }
                else
                {
                    // Without a pending account the retained VAT is credited right away, so the
                    // debits still add up to iva. The warning records that this moves the credit
                    // forward.
                    partidas.Add(new PartidaIngreso(cuentas.IvaAcreditable, ConceptoIvaAcreditable, retenido, 0m));
                    advertencia = "ATENCIÓN: el IVA retenido de " + M(retenido) +
                        " se acreditó de inmediato, porque el catálogo no declara cuenta de IVA pendiente. Lo retenido " +
                        "se acredita en la declaración SIGUIENTE a la que lo entera. Capture una cuenta con el rol IVA_PENDIENTE_ACREDITAR.";
                }
            }
            else if (g.Contrapartida == ContrapartidaGasto.Proveedores
                     && !string.IsNullOrWhiteSpace(cuentas.IvaPendienteAcreditar))
            {
                // Pending VAT uses ConceptoIvaPendiente. The payment entry relies on that concept
                // to reclassify the VAT in the month it is paid.
                partidas.Add(new PartidaIngreso(cuentas.IvaPendienteAcreditar, ConceptoIvaPendiente, iva, 0m));
                advertencia = "El IVA de " + M(iva) + " quedó PENDIENTE de acreditar: el gasto es a crédito y el IVA " +
                    "se acredita cuando se paga. Páguelo en Cuentas por pagar como cualquier factura: la póliza del pago lo " +
                    "pasa a acreditable en el mes del pago.";
            }
            else
            {
                partidas.Add(new PartidaIngreso(cuentas.IvaAcreditable, ConceptoIvaAcreditable, iva, 0m));
                if (g.Contrapartida == ContrapartidaGasto.Proveedores)
                {
                    advertencia = "ATENCIÓN: el IVA de " + M(iva) +
                        " se acreditó de inmediato, porque el catálogo no declara cuenta de IVA pendiente. En un gasto a " +
                        "CRÉDITO eso adelanta el acreditamiento: el IVA se acredita cuando se PAGA. Capture una cuenta con el rol IVA_PENDIENTE_ACREDITAR.";
                }
            }
        }
        else
        {
            partidas.Add(new PartidaIngreso(cuentaGasto, "Gasto — " + g.Concepto, total, 0m));
        }
        // Retentions are credits and come after the debits. The counter-account line comes last,
        // so the entry's line order is always debits, retentions, then payment.
        Retenciones(partidas);
        if (total - (retenido + isr + local) > 0)
            partidas.Add(new PartidaIngreso(cuentaContrapartida, Nombre(g.Contrapartida), 0m, R(total - (retenido + isr + local))));

        // Guardián: el total y la suma de las partidas son decimal exactos — si no cuadran,
        // es un defecto y el plan queda vacío.
        var debe = R(partidas.Sum(p => p.Cargo));
        var haber = R(partidas.Sum(p => p.Abono));
        if (Math.Abs(debe - haber) >= 0.005m)
            return Vacio("El asiento del gasto no cuadra por " + M(debe - haber) + ". No se registra.");

        return new PlanPolizaGasto(partidas, debe, haber, advertencia);
    }

    private static string Nombre(ContrapartidaGasto c) => c switch
    {
        ContrapartidaGasto.Caja => "Pagado de caja",
        ContrapartidaGasto.Bancos => "Pagado por banco",
        ContrapartidaGasto.Proveedores => "Por pagar a proveedor",
        _ => "Contrapartida",
    };

    /// <summary>
    /// AwayFromZero rounds 2.345 up to 2.35, not down to 2.34 as banker's rounding would.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);
    /// <summary>
    /// Invariant culture always formats with a comma for thousands and a point for decimals, for
    /// example 1,234.50, whatever the server's culture.
    /// </summary>
    private static string M(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// An empty plan carries the refusal reason in the same field that holds the warning on
    /// success. Callers must check whether there are any entries before treating that text as a
    /// warning.
    /// </summary>
    private static PlanPolizaGasto Vacio(string motivo)
        => new(Array.Empty<PartidaIngreso>(), 0m, 0m, motivo);
}
