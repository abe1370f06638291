/*
 * Turns a direct invoice into the plan for its accounting entry. Cobros decides which accounts
 * take the invoice total, and Documento wraps the invoice with those collections for
 * PolizaIngresosPlan. Construir chains both, adding a cost-of-sales plan when there are warehouse
 * outputs. Cobros and Construir report failures as Spanish messages, where an empty message means
 * success. The other helpers serve the payment side: reading the credit left in Clientes,
 * explaining why a payment whose invoice is not in the ledger cannot be posted, and pulling an
 * invoice id out of free text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace IxriZo.Core.Contabilidad;

public static partial class PolizaFacturaDirectaPlan
{
    /// <summary>
    /// Captures the digits after "(factura " when a comma or closing parenthesis follows. For
    /// example, "(factura 42)" or "(factura 42, ..." yields 42, and only the first match is used.
    /// </summary>
    private static readonly Regex FacturaEnTexto =
        new(@"\(factura (\d+)[,)]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Entry folio built from trimmed parts: serie " A" and folio "15 " give "FD-A15". Null parts
    /// count as empty, so two nulls give "FD-".
    /// </summary>
    public static string Folio(string? serie, string? folio) =>
        "FD-" + (serie ?? "").Trim() + (folio ?? "").Trim();

    public static string FolioCancelacion(string? folioPoliza) =>
        "C" + (folioPoliza ?? "").Trim();

    /// <summary>
    /// Largest difference Cobros accepts between what reached the drawer and the invoice total
    /// before refusing to post.
    /// </summary>
    public static decimal Tolerancia => PolizaIngresosPlan.TopeAjuste(1);

    /// <summary>
    /// Rounds to cents with halves away from zero: 2.345 gives 2.35 and -2.345 gives -2.35.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Money text for messages, in invariant culture with group separators: 1234.5 shows as
    /// 1,234.50.
    /// </summary>
    private static string N(decimal v) => v.ToString("N2", CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns the collections that carry the invoice total with an empty message, or an empty list
    /// with the reason no entry can be made. Callers test the message, not the list.
    /// </summary>
    public static (IReadOnlyList<Cobro>, string) Cobros(FacturaDirectaContable? f)
    {
        Cobro[] vacio = Array.Empty<Cobro>();
        if (f is null)
            return (vacio, "No se recibió la factura.");

        decimal total = R(f.Total);
        if (total <= 0m)
            return (vacio, $"La factura {f.Folio} no tiene importe: no hay nada que asentar.");

        // Zero-amount drawer rows are dropped before summing and are never returned as
        // collections.
        List<Cobro> enCaja = (f.EnCaja ?? Array.Empty<Cobro>()).Where(c => c.Importe != 0m).ToList();
        decimal cobrado = R(enCaja.Sum(c => c.Importe));

        // A credit (PPD) invoice must have no cash in the drawer; its whole total goes to Clientes
        // as one collection.
        if (f.Credito)
        {
            if (cobrado != 0m)
                return (vacio, $"La factura {f.Folio} es a crédito (PPD) y metió {N(cobrado)} al cajón: el dinero de una factura PPD " +
                               "llega con su complemento de pago. Revise el corte de ese día y capture la póliza a mano.");
            return (new[] { new Cobro(DestinoCobro.Clientes, total, "Crédito (PPD)", null, null) }, "");
        }

        if (cobrado != 0m)
        {
            // Drawer rows are kept as given when their sum is within Tolerancia of the total. For
            // example, a total of 116.00 with 115.99 collected passes only if Tolerancia is at
            // least 0.01, and the rows are not adjusted to match the total.
            if (Math.Abs(cobrado - total) > Tolerancia)
                return (vacio, $"Lo que la factura {f.Folio} metió al cajón ({N(cobrado)}) no es su total ({N(total)}): no se sabe por " +
                               "dónde entró la diferencia. Revise el corte de ese día y capture la póliza a mano.");
            return (enCaja, "");
        }

        // When no cash reached the drawer, the collection mapped from the SAT payment form, if
        // any, takes the full total.
        if (f.PorFormaSat is Cobro porForma)
            return (new[] { porForma with { Importe = total } }, "");

        string forma = (f.FormaSat ?? "").Trim();
        // Without a mapped form, the message tells form 99 apart from a blank or uncatalogued key.
        string motivo = forma != "99"
            ? $"La factura {f.Folio} es de contado (PUE) con la forma «{(forma.Length == 0 ? "sin forma" : forma)}» del SAT, que no " +
              "corresponde a ninguna forma del catálogo, y su dinero no entró al cajón: no se sabe a qué cuenta cargarlo. Asigne esa clave a su forma en Catálogos → Formas de pago, o capture la póliza a mano."
            : $"La factura {f.Folio} es de contado (PUE) con la forma 99 «Por definir» y su dinero no entró al cajón: no dice por dónde se cobró. Capture su póliza a mano.";
        return (vacio, motivo);
    }

    public static DocumentoIngreso Documento(FacturaDirectaContable f, IReadOnlyList<Cobro> cobros)
    {
        // The taxable base is SubTotal minus Descuento, rounded, and null tax lists become empty.
        return new DocumentoIngreso(
            f.IdFactura,
            f.Folio,
            f.Fecha,
            false,
            true,
            R(f.SubTotal - f.Descuento),
            R(f.Descuento),
            f.Iva ?? Array.Empty<ImpuestoTrasladado>(),
            f.Ieps ?? Array.Empty<ImpuestoTrasladado>(),
            cobros,
            f.IdTienda,
            null,
            null,
            0m,
            null,
            f.Clases);
    }

    /// <summary>
    /// Builds one cost line per output with non-zero quantity, in input order; a null sequence
    /// gives an empty list.
    /// </summary>
    public static IReadOnlyList<LineaCosto> LineasDeCosto(int idFactura, string folio, IEnumerable<SalidaFacturaDirecta>? salidas)
    {
        return (salidas ?? Enumerable.Empty<SalidaFacturaDirecta>())
            .Where(s => s.Cantidad != 0m)
            .Select(s => LineaDeCosto(idFactura, folio, s))
            .ToList();
    }

    /// <summary>
    /// Collections are resolved first, then the income entry, and cost is attempted only once
    /// income emits, so a cost problem never hides an income failure. Every failure returns empty
    /// entry lists.
    /// </summary>
    public static PlanPolizaDevolucion Construir(FacturaDirectaContable? f, CuentasIngresos? cuentas, CuentasCosto? cuentasCosto,
                                                 IEnumerable<SalidaFacturaDirecta>? salidas)
    {
        var avisos = new List<string>();

        PlanPolizaDevolucion Falla(string motivo) =>
            new(Array.Empty<PartidaIngreso>(), Array.Empty<PartidaIngreso>(), motivo, avisos);

        if (f is null)
            return Falla("No se recibió la factura.");
        if (cuentas is null)
            return Falla("No se recibió el catálogo de cuentas.");

        var (cobros, error) = Cobros(f);
        if (error.Length > 0)
            return Falla(error);

        PlanPolizaIngresos ingresos = PolizaIngresosPlan.Construir(new[] { Documento(f, cobros) }, cuentas, AlcanceIngresos.TodoElPeriodo);
        if (!ingresos.Emite)
            return Falla(ingresos.Motivo);

        IReadOnlyList<PartidaIngreso> costo = Array.Empty<PartidaIngreso>();
        IReadOnlyList<LineaCosto> lineas = LineasDeCosto(f.IdFactura, f.Folio, salidas);
        // Without output lines the plan has no cost entries and needs no cost accounts.
        if (lineas.Count > 0)
        {
            if (cuentasCosto is null)
                return Falla("Falta la cuenta contable de Costo de ventas o de Inventarios. Captúrela en el catálogo.");

            PlanPolizaCosto planCosto = PolizaCostoPlan.Construir(lineas, cuentasCosto);
            if (planCosto.Emite)
            {
                costo = planCosto.Partidas;
                // With partial cost, the entries cover only the outputs that have a frozen cost,
                // and the warning counts the rest.
                if (planCosto.LineasSinCosto > 0)
                    avisos.Add($"Factura directa {f.Folio}: {planCosto.LineasSinCosto} renglón(es) del almacén salieron sin costo congelado; se " +
                               "asienta el costo de los demás, así que su utilidad sale inflada por esa diferencia.");
            }
            else if (planCosto.LineasConCosto == 0 && lineas.All(l => !l.TieneCosto))
            {
                avisos.Add($"Factura directa {f.Folio}: lo que salió del almacén no trae costo congelado; se asienta su ingreso sin costo (no se asienta un costo de cero). Su costo se captura a mano si se conoce.");
            }
            else if (planCosto.Motivo.StartsWith("Falta", StringComparison.Ordinal))
            {
                return Falla(planCosto.Motivo);
            }
        }

        return new PlanPolizaDevolucion(ingresos.Partidas, costo, "", avisos);
    }

    /// <summary>
    /// Net Clientes balance in an entry: cargo minus abono over lines whose concept matches the
    /// Clientes destination, rounded. A credit invoice of 1,160 gives 1,160.
    /// </summary>
    public static decimal CreditoDe(IEnumerable<PartidaIngreso>? asiento)
    {
        string clientes = PolizaIngresosPlan.ConceptoDestino(DestinoCobro.Clientes);
        return R((asiento ?? Enumerable.Empty<PartidaIngreso>())
            .Where(p => p.Concepto == clientes)
            .Sum(p => p.Cargo - p.Abono));
    }

    /// <summary>
    /// Credit still open at a moment: only payments dated strictly before it are subtracted, and
    /// the result never drops below zero. For example, 1,000 with payments of 600 and 500 gives 0,
    /// and a payment at exactly momento is not counted.
    /// </summary>
    public static decimal CreditoVivo(decimal credito, IEnumerable<(DateTime, decimal)>? abonos, DateTime momento)
    {
        var lista = abonos ?? Enumerable.Empty<(DateTime, decimal)>();
        return Math.Max(0m, R(credito - lista.Where(a => a.Item1 < momento).Sum(a => a.Item2)));
    }

    /// <summary>
    /// Returns null when the invoice is already in the ledger; otherwise it returns the row outcome
    /// and its reason. Checks run in order, so an invoice posted in this same run is Omitido even
    /// if cancelled.
    /// </summary>
    public static (ResultadoRenglon, string)? CobroSinSuFactura(string folio, DateTime fechaFactura, bool cancelada, bool enElLibro,
                                                               bool seAsientaEnEstaCorrida, DateTime? inicioFacturas)
    {
        if (enElLibro)
            return null;
        if (seAsientaEnEstaCorrida)
            return (ResultadoRenglon.Omitido, $"Su factura directa {folio} se contabiliza en esta misma corrida: el cobro se asienta después de ella al aplicar.");
        if (cancelada)
            return (ResultadoRenglon.Fallido, $"La factura directa {folio} está cancelada y nunca entró al libro, pero su complemento de pago sigue vigente: revise el complemento y capture la póliza del cobro a mano.");
        // Dates are compared by day only, so an invoice dated on the start day itself counts as
        // one the automatic posting covers.
        if (inicioFacturas is DateTime inicio && fechaFactura.Date >= inicio.Date)
            return (ResultadoRenglon.Fallido, $"Su factura directa {folio} todavía no está contabilizada: el cobro abonaría a Clientes un crédito que el libro no tiene. Contabilice el día de la factura y vuelva a correr éste.");
        return (ResultadoRenglon.Fallido, $"El cobro es de la factura directa {folio}, que la contabilización automática no asienta (es anterior a la fecha de inicio de «Facturas directas», o ésta no se ha capturado): capture la póliza del cobro a mano, como la de su factura.");
    }

    /// <summary>
    /// Returns the invoice id from the observation text, or null when nothing matches, the digits
    /// overflow int, or the id is zero. NumberStyles.None accepts only plain digits.
    /// </summary>
    public static int? FacturaDelTexto(string? observaciones)
    {
        Match m = FacturaEnTexto.Match(observaciones ?? "");
        if (!m.Success
            || !int.TryParse(m.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int id)
            || id <= 0)
            return null;
        return id;
    }

    /// <summary>
    /// Groups outputs by article into sale rows with zero price and the General VAT class, summing
    /// quantities as absolute values.
    /// </summary>
    public static IReadOnlyList<RenglonVendido> RenglonesDeCosto(IEnumerable<SalidaFacturaDirecta>? salidas)
    {
        return (salidas ?? Enumerable.Empty<SalidaFacturaDirecta>())
            .Where(s => s.Cantidad != 0m)
            .GroupBy(s => s.IdArticulo)
            .Select(g =>
            {
                decimal cantidad = g.Sum(x => Math.Abs(x.Cantidad));
                // A weighted average cost is used only when every output of the article has a
                // frozen cost, otherwise null. For example, 2 units at 10 and 3 at 15 give 65 / 5
                // = 13.
                decimal? costoUnitario = g.All(TieneCostoCongelado) && cantidad != 0m
                    ? g.Sum(x => Math.Abs(x.Cantidad) * x.CostoUnitario.Value) / cantidad
                    : null;
                return new RenglonVendido(g.Key, cantidad, 0m,
                                          Array.Empty<ImpuestoTrasladado>(), Array.Empty<ImpuestoTrasladado>(),
                                          costoUnitario, ClaseIvaVenta.General);
            })
            .ToList();
    }

    /// <summary>La salida trae su costo unitario congelado; en cero es que todavía no se sabe.</summary>
    private static bool TieneCostoCongelado(SalidaFacturaDirecta s) => s.CostoUnitario is > 0m;

    /// <summary>Una salida de la factura directa como línea de la póliza de costo: cantidad por costo congelado.</summary>
    private static LineaCosto LineaDeCosto(int idFactura, string folio, SalidaFacturaDirecta s)
        => new(idFactura, folio, s.IdAlmacen,
               TieneCostoCongelado(s) ? R(Math.Abs(s.Cantidad) * s.CostoUnitario!.Value) : 0m,
               TieneCostoCongelado(s), 0m);
}
