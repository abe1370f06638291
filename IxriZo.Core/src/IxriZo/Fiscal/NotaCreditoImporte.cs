using System.Globalization;
using System.Xml.Linq;

namespace IxriZo.Fiscal;

/// <summary>
/// La nota de crédito por <b>importe</b>: la rebaja se captura como un monto y se timbra con el mismo
/// tratamiento de IVA con el que se emitió la factura origen, leído de su XML timbrado.
/// </summary>
public static class NotaCreditoImporte
{
    /// <summary>El motivo cuando el XML de la origen no se localiza: el impuesto no se adivina.</summary>
    public const string MotivoSinXml = "No se encontró el XML timbrado de la factura origen, así que no se puede saber con qué impuestos se emitió. Capture la nota de crédito por partidas.";

    /// <summary>
    /// Impuestos con los que salió la factura origen, leídos de su <b>XML timbrado</b>:
    /// <list type="bullet">
    /// <item><description>Un <c>Concepto</c> con <c>ObjetoImp</c> distinto de <c>02</c> es no objeto
    /// de impuesto y no declara IVA.</description></item>
    /// <item><description>Un concepto EXENTO trae <c>TipoFactor="Exento"</c> <b>sin</b>
    /// <c>TasaOCuota</c>.</description></item>
    /// <item><description>Con IEPS, o con tratamientos de IVA distintos entre conceptos, no se puede
    /// hacer una nota por importe.</description></item>
    /// </list>
    /// Se revisan todos los conceptos, no solo el primero.
    /// </summary>
    public static Lectura LeerDelOrigen(string? xmlOrigen)
    {
        if (string.IsNullOrWhiteSpace(xmlOrigen))
        {
            return No(MotivoSinXml);
        }

        XDocument doc;
        try { doc = XDocument.Parse(xmlOrigen); }
        catch { return No(MotivoSinXml); }

        // Matched by local name, so Concepto elements are found whatever namespace prefix the XML
        // uses.
        var conceptos = doc.Descendants().Where(e => e.Name.LocalName == "Concepto").ToList();
        if (conceptos.Count == 0)
        {
            return No("La factura origen no trae conceptos en su XML. Capture la nota de crédito por partidas.");
        }

        var vistos = new List<(string ObjetoImp, decimal? Tasa, bool Exento)>();
        foreach (var c in conceptos)
        {
            // A missing or blank ObjetoImp is treated as 01, not object of tax.
            var obj = (c.Attribute("ObjetoImp")?.Value ?? "01").Trim();
            if (obj.Length == 0)
            {
                obj = "01";
            }

            var traslados = c.Elements().Where(e => e.Name.LocalName == "Impuestos")
                .SelectMany(i => i.Elements().Where(e => e.Name.LocalName == "Traslados"))
                .SelectMany(t => t.Elements())
                .ToList();

            // IEPS on any concept stops the whole reading, even when it sits on a concept that is
            // not 02.
            if (traslados.Any(t => (t.Attribute("Impuesto")?.Value ?? "").Trim() == "003"))
            {
                // Se mira en TODOS los conceptos, no en el primero.
                return No("La factura origen lleva IEPS. Una nota por importe no puede repartirlo sin partidas: capture la nota de crédito por partidas.");
            }

            if (obj != "02")
            {
                // 01/03/04: no objeto de impuesto, no se declara IVA.
                vistos.Add((obj, null, false));
                continue;
            }

            // Only the first IVA transfer of a concept is read; a missing TipoFactor is taken as
            // Tasa.
            var iva = traslados.FirstOrDefault(t => (t.Attribute("Impuesto")?.Value ?? "").Trim() == "002");
            if (iva is null)
            {
                return No("La factura origen tiene un concepto objeto de impuesto sin traslado de IVA. Capture la nota de crédito por partidas.");
            }

            var tipoFactor = (iva.Attribute("TipoFactor")?.Value ?? "Tasa").Trim();
            if (tipoFactor.Equals("Exento", StringComparison.OrdinalIgnoreCase))
            {
                vistos.Add((obj, null, true));
            }
            else if (decimal.TryParse(iva.Attribute("TasaOCuota")?.Value, NumberStyles.Number, CultureInfo.InvariantCulture, out var tasa) && tasa >= 0m)
            {
                // The rate is rounded to 6 places so equal rates written differently collapse in
                // Distinct, e.g. 0.16 and 0.160000.
                vistos.Add((obj, Math.Round(tasa, 6), false));
            }
            else
            {
                return No("No se pudo leer la tasa de IVA de la factura origen. Capture la nota de crédito por partidas.");
            }
        }

        // Tuple equality compares all three fields, so 01 and 03 concepts count as two treatments
        // and also block the note.
        var distintos = vistos.Distinct().ToList();
        if (distintos.Count > 1)
        {
            return No("La factura origen mezcla tratamientos de IVA (" + string.Join(", ", distintos.Select(Nombre)) + "). Una nota por importe lleva una sola tasa: capture la nota de crédito por partidas.");
        }

        // Safe to index: there was at least one concept and every path either added to vistos or
        // returned.
        var imp = distintos[0];
        return new Lectura(true, "Impuestos de la factura origen: " + Nombre(imp) + ".", imp.ObjetoImp, imp.Tasa, imp.Exento);
    }

    /// <summary>
    /// Desglose del importe de la rebaja: base, IVA y total. Si el monto incluye IVA se descompone
    /// HACIA ATRÁS — se calcula la base y el IVA es la diferencia, así la suma cuadra al centavo.
    /// </summary>
    public static Desglose Desglosar(decimal monto, bool montoIncluyeIva, Lectura imp)
    {
        // The sign is dropped and the amount rounded to cents first; a negative or zero amount
        // gives a non-negative breakdown.
        var m = Math.Round(Math.Abs(monto), 2, MidpointRounding.AwayFromZero);
        var tasa = imp.LlevaTasa ? imp.TasaIva!.Value : 0m;

        // Exempt, non-object and unreadable readings all arrive here with rate 0, so base and
        // total both equal the amount.
        if (tasa <= 0m)
        {
            return new(m, 0m, m);
        }

        if (montoIncluyeIva)
        {
            // Example at 0.16: 116.00 / 1.16 = 100.00 base, IVA 16.00; with 100.01, base 86.22 and
            // IVA 13.79, still totalling 100.01.
            var atrasada = Math.Round(m / (1m + tasa), 2, MidpointRounding.AwayFromZero);
            return new(atrasada, m - atrasada, m);
        }

        // Example at 0.16: 100.00 gives IVA 16.00 and total 116.00; here the total is m plus
        // rounded IVA.
        var iva = Math.Round(m * tasa, 2, MidpointRounding.AwayFromZero);
        return new(m, iva, m + iva);
    }

    /// <summary>La línea que la pantalla le enseña al operador antes de capturar.</summary>
    public static string Resumen(decimal monto, bool montoIncluyeIva, Lectura imp)
    {
        if (!imp.Puede)
        {
            return imp.Motivo;
        }

        var d = Desglosar(monto, montoIncluyeIva, imp);
        var cul = CultureInfo.InvariantCulture;

        return $"Se timbrará: base ${d.Base.ToString("#,##0.00", cul)} · {Nombre((imp.ObjetoImp, imp.TasaIva, imp.Exento))} ${d.Iva.ToString("#,##0.00", cul)} · " +
               $"total ${d.Total.ToString("#,##0.00", cul)}";
    }

    private static string Nombre((string ObjetoImp, decimal? Tasa, bool Exento) f)
    {
        if (f.ObjetoImp != "02")
        {
            return "no objeto de impuesto (" + f.ObjetoImp + ")";
        }

        if (f.Exento)
        {
            return "IVA exento";
        }

        // Example: 0.16 gives "IVA 16 %", 0.08 gives "IVA 8 %".
        var x100 = Math.Round((f.Tasa ?? 0m) * 100m, 2);
        return "IVA " + x100.ToString("0.##", CultureInfo.InvariantCulture) + " %";
    }

    /// <summary>
    /// A failed reading carries ObjetoImp 01 and no rate, so LlevaTasa is false for it.
    /// </summary>
    private static Lectura No(string motivo) => new(false, motivo, "01", null, false);

    /// <summary>
    /// Lo que se leyó de la factura origen para reemitir su mismo tratamiento, o el motivo por el
    /// que no se puede.
    /// </summary>
    public sealed record Lectura(bool Puede, string Motivo, string ObjetoImp, decimal? TasaIva, bool Exento)
    {
        /// <summary>Si se traslada IVA a una tasa conocida.</summary>
        public bool LlevaTasa => Puede && ObjetoImp == "02" && !Exento && TasaIva.HasValue;
    }

    /// <summary>El monto de la rebaja desglosado: base, IVA y total.</summary>
    public sealed record Desglose(decimal Base, decimal Iva, decimal Total);
}
