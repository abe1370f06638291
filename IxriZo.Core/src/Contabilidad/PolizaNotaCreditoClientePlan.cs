using IxriZo.Fiscal;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// La póliza que le toca a una nota de crédito sobre ventas: la reversa del ingreso por lo que
/// la nota abonó a la cuenta del cliente y el costo de la mercancía que regresó.</summary>
public static class PolizaNotaCreditoClientePlan
{
    /// <summary>Concepto de la póliza.</summary>
    public const string ConceptoNotasCredito = "Notas de crédito sobre ventas";

    /// <summary>Motivo con el que <see cref="Construir"/> no arma póliza: la nota no abonó a la
    /// cuenta del cliente ni regresó mercancía.</summary>
    public const string MotivoSinAbono = "La nota no abonó la cuenta del cliente ni regresó mercancía: es el comprobante fiscal de una devolución que ya asentó su propia póliza (o de algo que ya se había regresado). No lleva póliza.";

    /// <summary>
    /// Blanks are trimmed and null counts as empty: serie " A" and folio "12 " give "NC-A12".
    /// </summary>
    public static string Folio(string serie, string folio) => "NC-" + (serie ?? "").Trim() + (folio ?? "").Trim();

    /// <summary>
    /// Halves round away from zero: 0.125 becomes 0.13, and -0.125 becomes -0.13.
    /// </summary>
    private static decimal R(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Los impuestos trasladados del XML timbrado de una operación, por tasa. Falla cuando el
    /// XML no se pudo leer, trae retenciones, trae IEPS por cuota o un impuesto sin tasa: esa
    /// póliza se captura a mano.
    /// </summary>
    public static (IReadOnlyList<ImpuestoTrasladado> Iva, IReadOnlyList<ImpuestoTrasladado> Ieps, string Falla) ImpuestosDelComprobante(CfdiImpreso? cfdi, string documento = "la nota")
    {
        // documento must be non-empty; an empty string throws here.
        static string Doc(string d) => char.ToUpperInvariant(d[0]) + d[1..];

        ImpuestoTrasladado[] sin = [];
        if (cfdi is null) return (sin, sin, $"No se pudo leer el XML timbrado de {documento}.");
        if (cfdi.Retenciones.Any(t => (t.Importe ?? 0) != 0))
            return (sin, sin, Doc(documento) + " trae retenciones: su póliza se captura a mano.");
        // SortedDictionary returns each list in ascending rate order.
        SortedDictionary<decimal, decimal> iva = new(), ieps = new();
        foreach (var t in cfdi.Traslados)
        {
            // Exempt lines carry no tax amount, so they are skipped before any rate is read.
            if (string.Equals(t.TipoFactor, "Exento", StringComparison.OrdinalIgnoreCase)) continue;
            decimal importe = t.Importe ?? 0m;
            if (importe == 0m) continue;
            // This check comes after the zero-amount skip, so a cuota line with no amount does not
            // fail the whole XML.
            if (string.Equals(t.TipoFactor, "Cuota", StringComparison.OrdinalIgnoreCase))
                return (sin, sin, $"{Doc(documento)} trae IEPS por cuota: no hay cuenta por tasa para él; su póliza se captura a mano.");
            // The numeric rate wins. The text is parsed with the invariant culture, so "0.160000"
            // parses regardless of the server's locale.
            decimal? tasa = t.TasaOCuotaValor
                ?? (decimal.TryParse(t.TasaOCuota, System.Globalization.NumberStyles.Number,
                        System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : null);
            if (tasa is null) return (sin, sin, $"Un impuesto de {documento} no trae su tasa: su póliza se captura a mano.");
            // Rounding the rate to 4 decimals merges the same rate written with different
            // precision, such as 0.16 and 0.160000, into one key.
            decimal key = Math.Round(tasa.Value, 4);
            // Codes other than "002" and "003" are dropped without failing.
            var m = t.Impuesto == "002" ? iva : t.Impuesto == "003" ? ieps : null;
            if (m is null) continue;
            m.TryGetValue(key, out var acum);
            m[key] = acum + importe;
        }
        return (iva.Select(x => new ImpuestoTrasladado(x.Key, R(x.Value))).ToList(),
                ieps.Select(x => new ImpuestoTrasladado(x.Key, R(x.Value))).ToList(), "");
    }

    public static PlanPolizaDevolucion Construir(
        NotaCreditoClienteContable nota, CuentasIngresos cuentas, CuentasCosto cuentasCosto)
    {
        var avisos = new List<string>();
        // Failures still carry the warnings gathered so far.
        PlanPolizaDevolucion Falla(string falla) => new(Array.Empty<PartidaIngreso>(), Array.Empty<PartidaIngreso>(), falla, avisos);
        if (nota is null) return Falla("No se recibió la nota de crédito.");
        if (cuentas is null) return Falla("No se recibió el catálogo de cuentas.");
        // The sign of the total is ignored; only its magnitude is compared with the abono.
        decimal total = R(Math.Abs(nota.Total));
        // A negative abono counts as zero, so the note is then handled as a goods-only return.
        decimal abono = R(Math.Max(0m, nota.Abono));
        var mercancia = nota.Mercancia ?? [];
        if (abono == 0 && mercancia.Count == 0)
            return Falla(MotivoSinAbono);
        if (abono > 0 && total <= 0) return Falla($"La nota {nota.Folio} abonó {abono.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} y su total es cero.");
        // The one-cent tolerance lets rounding differences between total and abono pass. Only an
        // abono that exceeds the total by more than that is rejected.
        if (abono > total + 0.01m)
            return Falla($"La nota {nota.Folio} ampara {total.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} y su abono a la cuenta del " +
                "cliente es de " + abono.ToString("N2", System.Globalization.CultureInfo.InvariantCulture) + ": abonó más de lo que ampara. Revise el " +
                "estado de cuenta del cliente.");

        var ingresos = new List<PartidaIngreso>();
        // (1a) El ajuste del valor de la venta, con sus impuestos en proporción a lo que la nota abonó a la cuenta del cliente.
        if (abono > 0)
        {
            // Share of the note that went to the customer's account. For example, total 1160 and
            // abono 580 give factor 0.5, so IVA of 160 at rate 0.16 is reversed as 80.
            decimal factor = abono / total; // la parte de la nota que abonó a la cuenta
            var iva = (nota.Iva ?? []).GroupBy(t => t.Tasa).ToDictionary(g => g.Key, g => R(g.Sum(t => t.Importe) * factor));
            var ieps = (nota.Ieps ?? []).GroupBy(t => t.Tasa).ToDictionary(g => g.Key, g => R(g.Sum(t => t.Importe) * factor));
            // A partial abono still reverses only its own share. The warning records why the rest
            // is absent.
            if (abono < total)
                avisos.Add($"Nota de crédito {nota.Folio}: ampara {total.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} y abonó {abono.ToString("N2", System.Globalization.CultureInfo.InvariantCulture)} a la cuenta; lo demás ya lo había regresado una " +
                    "devolución del ticket, que tiene su propia póliza.");
            var (partidas, falla) = PolizaDevolucionVentaPlan.ReversaDeIngreso(
                nota.IdFactura, nota.Folio, nota.Fecha, nota.IdTienda, null, abono, iva, ieps,
                [new Cobro(DestinoCobro.Clientes, abono, "Abono a su cuenta", null, null)], nota.CreditoVivo, cuentas,
                ConceptoNotasCredito, ClasificacionIvaVenta.Escalar(nota.Clases, factor));
            if (falla.Length > 0) return Falla(falla);
            ingresos.AddRange(partidas);
        }
        // (1b) El costo de la mercancía que regresó con la nota, ticket por ticket.
        var poliza = new List<IEnumerable<PartidaIngreso>>();
        bool congelado = false;
        foreach (var tk in mercancia)
        {
            var (partidasTk, tkSinCosto, fallaTk) = PolizaDevolucionVentaPlan.CostoQueRegresa(
                new DevolucionVentaContable(nota.IdFactura, nota.Folio, tk.IdVenta, tk.FolioVenta,
                    nota.Fecha, nota.IdTienda, null,
                    tk.Piezas ?? [], tk.Venta ?? [], tk.Componentes ?? [], [], tk.IdAlmacen, 0m), cuentasCosto);
            // One ticket that fails aborts the whole plan, including the income reversal already
            // built.
            if (fallaTk.Length > 0) return Falla(fallaTk);
            // A ticket without a frozen cost does not abort the plan. It only raises a single
            // warning after the loop.
            congelado |= tkSinCosto;
            poliza.Add(partidasTk);
        }
        if (congelado)
            avisos.Add($"Nota de crédito {nota.Folio}: algún renglón de lo que regresó no tiene costo congelado; ese costo no regresa al inventario en la póliza.");
        var salidas = ContabilizacionAutomatica.Sumar(poliza).ToList();
        // Goods whose tickets yield no cost lines leave nothing to post.
        if (ingresos.Count == 0 && salidas.Count == 0)
            return Falla("La devolución no regresó dinero ni costo: no hay nada que asentar.");
        return new PlanPolizaDevolucion(ingresos, salidas, "", avisos);
    }
}
