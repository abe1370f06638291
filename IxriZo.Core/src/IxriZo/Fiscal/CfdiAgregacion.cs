/*
 * Computes CFDI tax figures without shared state. One method reads a source invoice's XML, sums
 * each concept's tax lines by type, tax, factor and rate, and scales every sum by the share of the
 * total that was paid. The other folds sale rows into one generic "Venta" row per identical tax
 * signature, keeping IEPS-per-quota rows apart through the helper at the end.
 */
using System.Globalization;
using System.Xml.Linq;

namespace IxriZo.Fiscal;

/// <summary>
/// Utilidades puras para agregación / prorrateo fiscal de CFDI.
/// </summary>
public static class CfdiAgregacion
{
    /// <summary>
    /// Prorratea los impuestos (traslado/retención/IEPS) de una factura origen, según el
    /// porcentaje que representa el <paramref name="impPagado"/> sobre el
    /// <paramref name="totalFactura"/>. Agrupa por Tipo+Impuesto+TipoFactor+TasaOCuota,
    /// sumando Base / Importe.
    /// </summary>
    public static List<ImpuestoComplementoDR> ProrratearImpuestosFactura(
        string xmlFactura, decimal impPagado, decimal totalFactura)
    {
        var resultado = new List<ImpuestoComplementoDR>();
        // Blank XML, a non-positive total or a non-positive payment returns an empty list, so a
        // zero total never reaches the division below.
        if (string.IsNullOrWhiteSpace(xmlFactura) || totalFactura <= 0m || impPagado <= 0m)
        {
            return resultado;
        }

        // factor is the paid share: paying 580 of a 1160 total gives 0.5. It is not capped at 1.
        decimal factor = impPagado / totalFactura;
        if (factor <= 0m)
        {
            return resultado;
        }

        XDocument doc;
        // Malformed XML is treated like an invoice with no taxes: the caller gets an empty list,
        // not an exception.
        try
        {
            doc = XDocument.Parse(xmlFactura);
        }
        catch
        {
            return resultado;
        }

        // Missing or unparseable attributes count as 0. Invariant culture reads "." as the decimal
        // separator on any machine locale.
        static decimal ParseDecInv(string? s)
            => decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : 0m;

        var acumulado = new Dictionary<string, ImpuestoComplementoDR>();
        // Matching by LocalName ignores the CFDI namespace. Only each concept's direct Impuestos
        // child is read, so comprobante-level totals are not added on top of the concept lines.
        foreach (var concepto in doc.Descendants().Where(e => e.Name.LocalName == "Concepto"))
        {
            var impuestosNodo = concepto.Elements().FirstOrDefault(e => e.Name.LocalName == "Impuestos");
            if (impuestosNodo == null)
            {
                continue;
            }

            foreach (var grupo in impuestosNodo.Elements())
            {
                // Only Retenciones and Traslados groups are used; any other child maps to an empty
                // tipo and is skipped.
                string tipo = grupo.Name.LocalName == "Retenciones"
                    ? "Retencion"
                    : grupo.Name.LocalName == "Traslados" ? "Traslado" : string.Empty;
                if (tipo.Length == 0)
                {
                    continue;
                }

                foreach (var imp in grupo.Elements())
                {
                    string impuesto = (imp.Attribute("Impuesto")?.Value ?? string.Empty).Trim();
                    if (impuesto.Length == 0)
                    {
                        continue;
                    }

                    string tipoFactor = (imp.Attribute("TipoFactor")?.Value ?? "Tasa").Trim();
                    decimal tasaOCuota = ParseDecInv(imp.Attribute("TasaOCuota")?.Value);
                    decimal bas = ParseDecInv(imp.Attribute("Base")?.Value);
                    decimal importe = ParseDecInv(imp.Attribute("Importe")?.Value);

                    // decimal keeps the attribute's scale, so "0.160000" and "0.16" produce
                    // different keys and separate groups.
                    string clave = $"{tipo}|{impuesto}|{tipoFactor}|{tasaOCuota.ToString(CultureInfo.InvariantCulture)}";
                    if (!acumulado.TryGetValue(clave, out var actual))
                    {
                        actual = new ImpuestoComplementoDR
                        {
                            Tipo = tipo,
                            Impuesto = impuesto,
                            TipoFactor = tipoFactor,
                            TasaOCuota = tasaOCuota,
                        };
                        acumulado[clave] = actual;
                    }

                    // The first line seen for a key fixes its descriptive fields; Base and Importe
                    // from every concept sharing the key are added to it.
                    actual.Base += bas;
                    actual.Importe += importe;
                }
            }
        }

        foreach (var a in acumulado.Values)
        {
            bool esExento = string.Equals(a.TipoFactor, "Exento", StringComparison.OrdinalIgnoreCase);
            bool esCuota = string.Equals(a.TipoFactor, "Cuota", StringComparison.OrdinalIgnoreCase);

            // The base is rounded to cents first. For Tasa, the importe is recomputed as rounded
            // base × rate instead of scaling the summed importe: base 1000 at 0.16 with factor 0.5
            // gives base 500.00 and importe 80.00. Cuota scales the summed importe, and Exento
            // reports 0.
            decimal pBase = decimal.Round(a.Base * factor, 2, MidpointRounding.AwayFromZero);
            decimal pImporte = esExento
                ? 0m
                : esCuota
                    ? decimal.Round(a.Importe * factor, 2, MidpointRounding.AwayFromZero)
                    : decimal.Round(pBase * a.TasaOCuota, 2, MidpointRounding.AwayFromZero);

            // A non-exempt group is dropped when both prorated base and importe are zero or
            // negative. Exempt groups are kept even with a zero base.
            if (!esExento && pBase <= 0m && pImporte <= 0m)
            {
                continue;
            }

            resultado.Add(new ImpuestoComplementoDR
            {
                Tipo = a.Tipo,
                Impuesto = a.Impuesto,
                TipoFactor = a.TipoFactor,
                TasaOCuota = a.TasaOCuota,
                Base = pBase,
                Importe = pImporte,
            });
        }

        return resultado;
    }

    /// <summary>
    /// Agrupa renglones para una sola CFDI global (público en general / detalle por ticket).
    /// <para>
    /// Los renglones con IEPS por cuota (<c>IepsTipoFactor</c> = "Cuota" e <c>IepsCuota</c> &gt; 0)
    /// se mantienen en <b>renglones propios</b> y no se suman dentro de los grupos consolidados.
    /// </para>
    /// </summary>
    public static List<ConceptoFiscalData> ConsolidarConceptosGlobalPorTicket(
        List<ConceptoFiscalData> renglones)
    {
        // The key combines NoIdentificacion with every tax field. Rows that differ only in
        // quantity, price or description collapse together, and a null rate renders as "n", so
        // null and 0 stay in different groups.
        static string Firma(ConceptoFiscalData i) =>
            string.Join(
                "|",
                i.NoIdentificacion ?? string.Empty,
                (i.ObjetoImp ?? string.Empty).Trim(),
                i.TasaTrasladoIva?.ToString(CultureInfo.InvariantCulture) ?? "n",
                i.TasaTrasladoIeps?.ToString(CultureInfo.InvariantCulture) ?? "n",
                i.IepsTipoFactor ?? "Tasa",
                i.IepsCuota?.ToString(CultureInfo.InvariantCulture) ?? "n",
                i.TasaRetencionIsr?.ToString(CultureInfo.InvariantCulture) ?? "n",
                i.TasaRetencionIva?.ToString(CultureInfo.InvariantCulture) ?? "n",
                i.EsExento ? "ex" : string.Empty,
                i.PrecioIncluyeImpuesto ? "inc" : string.Empty,
                i.TasaIvaCobrada?.ToString(CultureInfo.InvariantCulture) ?? "n",
                i.CobradoSinImpuestos ? "sinimp" : string.Empty);

        var salida = new List<ConceptoFiscalData>();
        // IEPS-per-quota rows are added first, as the same instances and in input order.
        salida.AddRange(renglones.Where(EsRenglonIepsLitroAislado));

        foreach (var grp in renglones.Where(r => !EsRenglonIepsLitroAislado(r)).GroupBy(Firma))
        {
            var plantilla = grp.First();
            // Negative Importe values count as 0, but IVA is summed as-is. For example, Importe
            // 100, -20 and 50 give 150.
            decimal sumaImporte = grp.Sum(r => Math.Max(0m, r.Importe));
            // Each group becomes one row with quantity 1 and the sum as unit value. Member
            // discounts are reset to 0, and the tax fields come from the first row, which shares
            // them with every member through Firma.
            salida.Add(new ConceptoFiscalData
            {
                Cantidad = 1m,
                NoIdentificacion = plantilla.NoIdentificacion ?? string.Empty,
                Descripcion = "Venta",
                ValorUnitario = sumaImporte,
                Importe = sumaImporte,
                Descuento = 0m,
                IVA = grp.Sum(r => r.IVA),
                ClaveProdServ = "01010101",
                ClaveUnidad = "ACT",
                ObjetoImp = plantilla.ObjetoImp,
                TasaTrasladoIva = plantilla.TasaTrasladoIva,
                TasaTrasladoIeps = plantilla.TasaTrasladoIeps,
                IepsTipoFactor = plantilla.IepsTipoFactor,
                IepsCuota = plantilla.IepsCuota,
                TasaRetencionIsr = plantilla.TasaRetencionIsr,
                TasaRetencionIva = plantilla.TasaRetencionIva,
                EsExento = plantilla.EsExento,
                PrecioIncluyeImpuesto = plantilla.PrecioIncluyeImpuesto,
                TasaIvaCobrada = plantilla.TasaIvaCobrada,
                CobradoSinImpuestos = plantilla.CobradoSinImpuestos,
            });
        }

        return salida;
    }

    /// <summary>
    /// A null factor counts as Tasa. The factor is trimmed and compared in any casing, and the
    /// quota must be strictly above zero.
    /// </summary>
    internal static bool EsRenglonIepsLitroAislado(ConceptoFiscalData c)
    {
        return string.Equals(
                (c.IepsTipoFactor ?? "Tasa").Trim(),
                "Cuota",
                StringComparison.OrdinalIgnoreCase)
            && c.IepsCuota.HasValue
            && c.IepsCuota.Value > 0m;
    }
}
