/*
 * Builds a CFDI 4.0 payroll invoice (TipoDeComprobante "N") with a nomina12 complement and returns
 * it as an unindented UTF-8 XML string, working from a flat NominaFiscalData object and its
 * perception, deduction and incapacity lists. ConstruirXmlConXDocument first asks
 * TotalesPercepcionesNomina whether the perceptions can be stamped and throws if not. It then
 * derives the invoice totals, builds the Comprobante with a single fixed Concepto, and appends a
 * Complemento produced by ConstruirNodoNomina. Every amount goes through ToSatDecimal, and the
 * only state the builder keeps is the emisor configuration used for the Emisor node.
 */
using System.Globalization;
using System.Xml.Linq;
using IxriZo.Core.Nomina;

namespace IxriZo.Fiscal;

/// <summary>
/// One perception line. Its gravado and exento amounts are summed separately by
/// TotalesPercepcionesNomina.Calcular and are also written unchanged on their own Percepcion node.
/// </summary>
public sealed class NominaPercepcionFiscalData
{
    public string TipoPercepcion { get; set; } = "";
    public string Clave { get; set; } = "";
    public string Concepto { get; set; } = "";
    public decimal ImporteGravado { get; set; }
    public decimal ImporteExento { get; set; }
}

/// <summary>
/// One deduction line. A TipoDeduccion of "002", after trimming, counts toward
/// TotalImpuestosRetenidos; every other type counts toward TotalOtrasDeducciones.
/// </summary>
public sealed class NominaDeduccionFiscalData
{
    public string TipoDeduccion { get; set; } = "";
    public string Clave { get; set; } = "";
    public string Concepto { get; set; } = "";
    public decimal Importe { get; set; }
}

/// <summary>
/// When ImporteMonetario is null, the ImporteMonetario attribute is left off the Incapacidad node.
/// </summary>
public sealed class NominaIncapacidadFiscalData
{
    public int DiasIncapacidad { get; set; }
    public string TipoIncapacidad { get; set; } = "";
    public decimal? ImporteMonetario { get; set; }
}

/// <summary>
/// Input for one payroll receipt. Any default a caller leaves unchanged, such as TipoNomina "O" or
/// contract type "01", is written into the XML as is.
/// </summary>
public sealed class NominaFiscalData
{
    public string Serie { get; set; } = "";
    public string Folio { get; set; } = "";
    public DateTime Fecha { get; set; }
    public string LugarExpedicion { get; set; } = "";
    public string ReceptorRFC { get; set; } = "";
    public string ReceptorNombre { get; set; } = "";
    public string ReceptorRegimen { get; set; } = "";
    public string ReceptorCP { get; set; } = "";

    public string TipoNomina { get; set; } = "O";
    public DateTime FechaPago { get; set; }
    public DateTime FechaInicialPago { get; set; }
    public DateTime FechaFinalPago { get; set; }
    public int NumDiasPagados { get; set; }
    /// <summary>
    /// A null or blank value leaves out the whole nomina12:Emisor node.
    /// </summary>
    public string? EmisorRegistroPatronal { get; set; }

    public string EmpleadoCurp { get; set; } = "";
    public string EmpleadoTipoContrato { get; set; } = "01";
    public string EmpleadoTipoJornada { get; set; } = "01";
    public string EmpleadoTipoRegimen { get; set; } = "02";
    public string EmpleadoRiesgoPuesto { get; set; } = "1";
    public string EmpleadoPeriodicidadPago { get; set; } = "04";
    public DateTime EmpleadoFechaInicioRelLaboral { get; set; }
    /// <summary>
    /// Written after trimming, with no check on its format here.
    /// </summary>
    public string? EmpleadoAntiguedad { get; set; }
    public decimal EmpleadoSalarioBaseCotApor { get; set; }
    public decimal EmpleadoSalarioDiarioIntegrado { get; set; }
    public string? EmpleadoNumSeguridadSocial { get; set; }
    public string? EmpleadoPuesto { get; set; }
    /// <summary>
    /// Because the default is empty, ClaveEntFed is omitted unless the caller sets it.
    /// </summary>
    public string EmpleadoClaveEntFed { get; set; } = "";

    /// <summary>
    /// Both separation fields must be set. Only then does the stamping check treat separation data
    /// as complete and the SeparacionIndemnizacion node get written.
    /// </summary>
    public int? SeparacionNumAniosServicio { get; set; }
    public decimal? SeparacionUltimoSueldoMensOrd { get; set; }

    /// <summary>
    /// The lists start empty, and an empty list skips its XML node. A null list would throw at
    /// Select or Count.
    /// </summary>
    public List<NominaPercepcionFiscalData> Percepciones { get; set; } = new();
    public List<NominaDeduccionFiscalData> Deducciones { get; set; } = new();
    public List<NominaIncapacidadFiscalData> Incapacidades { get; set; } = new();
}

public sealed class CFDINominaXmlBuilder
{
    /// <summary>
    /// Read only for the Rfc, RazonSocial and RegimenFiscal of the cfdi:Emisor node.
    /// </summary>
    private readonly EmisorCfdi _config;
    public CFDINominaXmlBuilder(EmisorCfdi emisor) { _config = emisor; }

    /// <summary>
    /// Throws InvalidOperationException with the reason text when the perceptions are not
    /// stampable. noCert and certB64 are copied unchanged into NoCertificado and Certificado.
    /// </summary>
    public string ConstruirXmlConXDocument(NominaFiscalData d, string noCert, string certB64)
    {
        XNamespace cfdi = "http://www.sat.gob.mx/cfd/4";
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        XNamespace nomina12 = "http://www.sat.gob.mx/nomina12";

        // This runs before any XML exists, so an invalid combination of perception types fails
        // fast with the message returned by MotivoNoTimbrable.
        var motivo = TotalesPercepcionesNomina.MotivoNoTimbrable(
            d.Percepciones.Select(p => p.TipoPercepcion),
            d.SeparacionNumAniosServicio.HasValue && d.SeparacionUltimoSueldoMensOrd.HasValue);
        if (motivo is not null)
            throw new InvalidOperationException(motivo);

        var totales = TotalesPercepcionesNomina.Calcular(
            d.Percepciones.Select(p => (p.TipoPercepcion, p.ImporteGravado, p.ImporteExento)));

        var totalPercepciones = totales.TotalPercepciones;
        var totalDeducciones = d.Deducciones.Sum(x => x.Importe);
        // Perceptions become SubTotal and all deductions become Descuento. Example: perceptions
        // 10000 and deductions 1500 give SubTotal 10000.00, Descuento 1500.00 and Total 8500.00.
        var subTotal = totalPercepciones;
        var descuento = totalDeducciones;
        // When deductions exceed perceptions, total is negative. The Total attribute clamps it to
        // 0.00, while SubTotal and Descuento keep their own values.
        var total = subTotal - descuento;
        // A blank receptor postal code falls back to LugarExpedicion, and a blank receptor regime
        // falls back to "605".
        var domicilioReceptor = string.IsNullOrWhiteSpace(d.ReceptorCP) ? d.LugarExpedicion : d.ReceptorCP.Trim();
        var regimenReceptor = string.IsNullOrWhiteSpace(d.ReceptorRegimen) ? "605" : d.ReceptorRegimen.Trim();

        // The single concept repeats SubTotal as both ValorUnitario and Importe and carries the
        // full Descuento, so the concept agrees with the Comprobante totals.
        var conceptos = new XElement(
            cfdi + "Conceptos",
            new XElement(
                cfdi + "Concepto",
                new XAttribute("ClaveProdServ", "84111505"),
                new XAttribute("Cantidad", "1"),
                new XAttribute("ClaveUnidad", "E48"),
                new XAttribute("Descripcion", "Pago de nómina"),
                new XAttribute("ValorUnitario", ToSatDecimal(subTotal, 2)),
                new XAttribute("Importe", ToSatDecimal(subTotal, 2)),
                new XAttribute("Descuento", ToSatDecimal(descuento, 2)),
                new XAttribute("ObjetoImp", "01")));

        // Fecha is formatted with the invariant culture, with no fractional seconds and no offset.
        // Both names pass through CfdiNombreFiscal.Sanear, which drops invisible and control
        // characters and collapses whitespace and '|' into single spaces.
        var comprobante = new XElement(cfdi + "Comprobante",
            new XAttribute(XNamespace.Xmlns + "cfdi", cfdi),
            new XAttribute(XNamespace.Xmlns + "xsi", xsi),
            new XAttribute(XNamespace.Xmlns + "nomina12", nomina12),
            new XAttribute(
                xsi + "schemaLocation",
                "http://www.sat.gob.mx/cfd/4 http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd " +
                "http://www.sat.gob.mx/nomina12 http://www.sat.gob.mx/sitio_internet/cfd/nomina/nomina12.xsd"),
            new XAttribute("Version", "4.0"),
            new XAttribute("Serie", d.Serie),
            new XAttribute("Folio", d.Folio),
            new XAttribute("Fecha", d.Fecha.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
            new XAttribute("SubTotal", ToSatDecimal(subTotal, 2)),
            new XAttribute("Descuento", ToSatDecimal(descuento, 2)),
            new XAttribute("Total", ToSatDecimal(Math.Max(0m, total), 2)),
            new XAttribute("MetodoPago", "PUE"),
            new XAttribute("FormaPago", "99"),
            new XAttribute("LugarExpedicion", d.LugarExpedicion),
            new XAttribute("NoCertificado", noCert),
            new XAttribute("Certificado", certB64),
            new XAttribute("Moneda", "MXN"),
            new XAttribute("TipoDeComprobante", "N"),
            new XAttribute("Exportacion", CfdiPublicoGeneral.Exportacion),
            new XElement(cfdi + "Emisor",
                new XAttribute("Rfc", _config.RFC),
                new XAttribute("Nombre", CfdiNombreFiscal.Sanear(_config.RazonSocial)),
                new XAttribute("RegimenFiscal", _config.RegimenFiscal)),
            new XElement(cfdi + "Receptor",
                new XAttribute("Rfc", d.ReceptorRFC),
                new XAttribute("Nombre", CfdiNombreFiscal.Sanear(d.ReceptorNombre)),
                new XAttribute("DomicilioFiscalReceptor", domicilioReceptor),
                new XAttribute("RegimenFiscalReceptor", regimenReceptor),
                new XAttribute("UsoCFDI", "CN01")),
            conceptos);

        // Added after Conceptos, which places Complemento as the last child of Comprobante.
        comprobante.Add(new XElement(
            cfdi + "Complemento",
            ConstruirNodoNomina(nomina12, d, totalPercepciones, totalDeducciones)));

        // A plain StringWriter reports UTF-16, and Save writes the writer's encoding into the
        // declaration. Utf8StringWriter makes the declaration say utf-8.
        var doc = new XDocument(new XDeclaration("1.0", "utf-8", null), comprobante);
        using var sw = new Utf8StringWriter();
        // DisableFormatting emits no indentation or line breaks between elements.
        doc.Save(sw, SaveOptions.DisableFormatting);
        return sw.ToString();
    }

    /// <summary>
    /// Builds nomina12:Nomina using the totals the caller already computed. Perception subtotals
    /// are recomputed from the same list, so both sets of totals agree.
    /// </summary>
    private static XElement ConstruirNodoNomina(
        XNamespace nomina12, NominaFiscalData d, decimal totalPercepciones, decimal totalDeducciones)
    {
        // NumDiasPagados is an int, and XAttribute formats it through XmlConvert.
        var nomina = new XElement(nomina12 + "Nomina",
            new XAttribute("Version", "1.2"),
            new XAttribute("TipoNomina", d.TipoNomina),
            new XAttribute("FechaPago", d.FechaPago.ToString("yyyy-MM-dd")),
            new XAttribute("FechaInicialPago", d.FechaInicialPago.ToString("yyyy-MM-dd")),
            new XAttribute("FechaFinalPago", d.FechaFinalPago.ToString("yyyy-MM-dd")),
            new XAttribute("NumDiasPagados", d.NumDiasPagados),
            new XAttribute("TotalPercepciones", ToSatDecimal(totalPercepciones, 2)),
            new XAttribute("TotalDeducciones", ToSatDecimal(totalDeducciones, 2)));

        // The patron registration is trimmed before it is written.
        if (!string.IsNullOrWhiteSpace(d.EmisorRegistroPatronal))
        {
            nomina.Add(new XElement(
                nomina12 + "Emisor",
                new XAttribute("RegistroPatronal", d.EmisorRegistroPatronal.Trim())));
        }

        var receptor = new XElement(nomina12 + "Receptor",
            new XAttribute("Curp", d.EmpleadoCurp),
            new XAttribute("TipoContrato", d.EmpleadoTipoContrato),
            new XAttribute("TipoJornada", d.EmpleadoTipoJornada),
            new XAttribute("TipoRegimen", d.EmpleadoTipoRegimen),
            new XAttribute("RiesgoPuesto", d.EmpleadoRiesgoPuesto),
            new XAttribute("PeriodicidadPago", d.EmpleadoPeriodicidadPago),
            new XAttribute("FechaInicioRelLaboral", d.EmpleadoFechaInicioRelLaboral.ToString("yyyy-MM-dd")),
            new XAttribute("SalarioBaseCotApor", ToSatDecimal(d.EmpleadoSalarioBaseCotApor, 2)),
            new XAttribute("SalarioDiarioIntegrado", ToSatDecimal(d.EmpleadoSalarioDiarioIntegrado, 2)));

        // These four attributes are added only when non-blank, and trimmed. Curp and the other
        // attributes above are always written, even when empty.
        if (!string.IsNullOrWhiteSpace(d.EmpleadoNumSeguridadSocial))
            receptor.SetAttributeValue("NumSeguridadSocial", d.EmpleadoNumSeguridadSocial.Trim());
        if (!string.IsNullOrWhiteSpace(d.EmpleadoPuesto))
            receptor.SetAttributeValue("Puesto", d.EmpleadoPuesto.Trim());
        if (!string.IsNullOrWhiteSpace(d.EmpleadoAntiguedad))
            receptor.SetAttributeValue("Antigüedad", d.EmpleadoAntiguedad.Trim());
        if (!string.IsNullOrWhiteSpace(d.EmpleadoClaveEntFed))
            receptor.SetAttributeValue("ClaveEntFed", d.EmpleadoClaveEntFed.Trim());

        nomina.Add(receptor);

        // When there are no perceptions, the Percepciones node is omitted entirely.
        if (d.Percepciones.Count > 0)
        {
            var totales = TotalesPercepcionesNomina.Calcular(
                d.Percepciones.Select(p => (p.TipoPercepcion, p.ImporteGravado, p.ImporteExento)));

            var percepciones = new XElement(nomina12 + "Percepciones");
            // TotalSueldos, TotalSeparacionIndemnizacion and TotalJubilacionPensionRetiro appear
            // only when Calcular returns a value for them. TotalGravado and TotalExento are always
            // written.
            if (totales.TotalSueldos is { } ts)
                percepciones.Add(new XAttribute("TotalSueldos", ToSatDecimal(ts, 2)));
            if (totales.TotalSeparacionIndemnizacion is { } tsep)
                percepciones.Add(new XAttribute("TotalSeparacionIndemnizacion", ToSatDecimal(tsep, 2)));
            if (totales.TotalJubilacionPensionRetiro is { } tjub)
                percepciones.Add(new XAttribute("TotalJubilacionPensionRetiro", ToSatDecimal(tjub, 2)));
            percepciones.Add(new XAttribute("TotalGravado", ToSatDecimal(totales.TotalGravado, 2)));
            percepciones.Add(new XAttribute("TotalExento", ToSatDecimal(totales.TotalExento, 2)));

            // Percepcion nodes keep the order of the input list.
            foreach (var p in d.Percepciones)
            {
                percepciones.Add(new XElement(
                    nomina12 + "Percepcion",
                    new XAttribute("TipoPercepcion", p.TipoPercepcion),
                    new XAttribute("Clave", p.Clave),
                    new XAttribute("Concepto", p.Concepto),
                    new XAttribute("ImporteGravado", ToSatDecimal(p.ImporteGravado, 2)),
                    new XAttribute("ImporteExento", ToSatDecimal(p.ImporteExento, 2))));
            }

            // The node requires a separation total from Calcular plus both separation fields.
            // IsrSeparacion.Nodo supplies the accumulable and non-accumulable split.
            if (totales.TotalSeparacionIndemnizacion is { } tSep &&
                d.SeparacionNumAniosServicio is { } anios &&
                d.SeparacionUltimoSueldoMensOrd is { } ultimo)
            {
                var sep = IsrSeparacion.Nodo(tSep, anios, ultimo);
                percepciones.Add(new XElement(
                    nomina12 + "SeparacionIndemnizacion",
                    new XAttribute("TotalPagado", ToSatDecimal(sep.TotalPagado, 2)),
                    new XAttribute("NumAñosServicio", sep.NumAniosServicio),
                    new XAttribute("UltimoSueldoMensOrd", ToSatDecimal(sep.UltimoSueldoMensOrd, 2)),
                    new XAttribute("IngresoAcumulable", ToSatDecimal(sep.IngresoAcumulable, 2)),
                    new XAttribute("IngresoNoAcumulable", ToSatDecimal(sep.IngresoNoAcumulable, 2))));
            }

            nomina.Add(percepciones);
        }

        if (d.Deducciones.Count > 0)
        {
            // Example: an "002" deduction of 800 and an "001" deduction of 300 give
            // TotalImpuestosRetenidos 800.00 and TotalOtrasDeducciones 300.00. Either attribute is
            // omitted when its group is empty.
            var otras = d.Deducciones.Where(x => !EsIsr(x.TipoDeduccion)).ToList();
            var isr = d.Deducciones.Where(x => EsIsr(x.TipoDeduccion)).ToList();

            var deducciones = new XElement(nomina12 + "Deducciones");
            if (otras.Count > 0)
            {
                deducciones.Add(new XAttribute(
                    "TotalOtrasDeducciones",
                    ToSatDecimal(otras.Sum(x => x.Importe), 2)));
            }
            if (isr.Count > 0)
            {
                deducciones.Add(new XAttribute(
                    "TotalImpuestosRetenidos",
                    ToSatDecimal(isr.Sum(x => x.Importe), 2)));
            }

            // Deduccion nodes are written in the original list order, not grouped by ISR.
            foreach (var dr in d.Deducciones)
            {
                deducciones.Add(new XElement(
                    nomina12 + "Deduccion",
                    new XAttribute("TipoDeduccion", dr.TipoDeduccion),
                    new XAttribute("Clave", dr.Clave),
                    new XAttribute("Concepto", dr.Concepto),
                    new XAttribute("Importe", ToSatDecimal(dr.Importe, 2))));
            }
            nomina.Add(deducciones);
        }

        // Each Incapacidad node gets days and type, plus ImporteMonetario only when it has a
        // value.
        if (d.Incapacidades.Count > 0)
        {
            var incapacidades = new XElement(nomina12 + "Incapacidades");
            foreach (var i in d.Incapacidades)
            {
                var nodo = new XElement(
                    nomina12 + "Incapacidad",
                    new XAttribute("DiasIncapacidad", i.DiasIncapacidad),
                    new XAttribute("TipoIncapacidad", i.TipoIncapacidad));
                if (i.ImporteMonetario.HasValue)
                    nodo.SetAttributeValue("ImporteMonetario", ToSatDecimal(i.ImporteMonetario.Value, 2));
                incapacidades.Add(nodo);
            }
            nomina.Add(incapacidades);
        }

        return nomina;
    }

    /// <summary>
    /// Null is treated as empty and surrounding spaces are trimmed before an exact comparison, so "
    /// 002 " matches but "2" does not.
    /// </summary>
    private static bool EsIsr(string tipoDeduccion) =>
        (tipoDeduccion ?? "").Trim() == "002";

    /// <summary>
    /// Rounds half away from zero and then formats in fixed point with the invariant culture,
    /// giving a dot separator and no grouping. For example, 1234.565 becomes "1234.57" and -0.005
    /// becomes "-0.01".
    /// </summary>
    private static string ToSatDecimal(decimal value, int decimals) =>
        decimal.Round(value, decimals, MidpointRounding.AwayFromZero)
            .ToString($"F{decimals}", CultureInfo.InvariantCulture);

    /// <summary>
    /// Overrides only Encoding, so the XML declaration written through this writer reports UTF-8.
    /// </summary>
    private sealed class Utf8StringWriter : StringWriter
    {
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
    }
}
