/*
 * Converts CFDI XML text into a plain object model and builds the display strings for a printed
 * version of it. Leer finds the Comprobante element, reads its attributes through Texto and
 * Numero, then walks Emisor, Receptor, InformacionGlobal, CfdiRelacionados, Conceptos and
 * Impuestos, and searches the whole document for TimbreFiscalDigital. Elements are matched by
 * local name, case-insensitively, so namespace prefixes and URIs play no part. Missing attributes
 * become empty strings or null decimals, and any exception raised while reading makes Leer return
 * null. CfdiImpreso derives the stamped status and per-tax sums from the read data, and
 * CfdiImpresoTextos turns model values into labels drawn from fixed catalogs.
 */
using System.Globalization;
using System.Xml.Linq;

namespace IxriZo.Fiscal;

/// <summary>
/// Lectura del XML de un CFDI 4.0 a un modelo independiente de plataforma
/// para su representación impresa.
/// </summary>
public static class CfdiRepresentacionImpresa
{
    /// <summary>Prefijo del UUID de un CFDI pendiente de timbrar: nunca se
    /// considera timbrado.</summary>
    public const string PrefijoUuidPendiente = "PEND-";

    /// <summary>Extrae el comprobante a un modelo independiente de plataforma.
    /// Devuelve null si el XML no se puede interpretar.</summary>
    public static CfdiImpreso? Leer(string xml)
    {
        // Empty or whitespace input returns null before any parsing, so XDocument.Parse never sees
        // blank text.
        if (string.IsNullOrWhiteSpace(xml))
        {
            return null;
        }

        // Malformed XML makes XDocument.Parse throw; the catch below turns that, and any other
        // failure while reading, into the documented null result.
        try
        {
            var doc = XDocument.Parse(xml);
            // The root is checked first; otherwise the first Comprobante in document order is
            // used, so a comprobante wrapped inside another element is still found.
            var comp = EsNodo(doc.Root, "Comprobante")
                ? doc.Root
                : doc.Descendants().FirstOrDefault(e => EsNodo(e, "Comprobante"));
            if (comp is null)
            {
                return null;
            }

            // SubTotal and Total fall back to 0 when the attribute is missing or not numeric, so a
            // caller cannot tell an absent amount from a real zero.
            var cfdi = new CfdiImpreso
            {
                Version = Texto(comp, "Version"),
                Serie = Texto(comp, "Serie"),
                Folio = Texto(comp, "Folio"),
                Fecha = Texto(comp, "Fecha"),
                FormaPago = Texto(comp, "FormaPago"),
                MetodoPago = Texto(comp, "MetodoPago"),
                Moneda = Texto(comp, "Moneda"),
                TipoCambio = Texto(comp, "TipoCambio"),
                TipoDeComprobante = Texto(comp, "TipoDeComprobante"),
                Exportacion = Texto(comp, "Exportacion"),
                LugarExpedicion = Texto(comp, "LugarExpedicion"),
                NoCertificado = Texto(comp, "NoCertificado"),
                Sello = Texto(comp, "Sello"),
                CondicionesDePago = Texto(comp, "CondicionesDePago"),
                SubTotal = Numero(comp, "SubTotal") ?? 0m,
                Total = Numero(comp, "Total") ?? 0m
            };

            // Descuento is kept nullable first so presence is recorded separately:
            // Descuento="0.00" gives TieneDescuento true and Descuento 0, while no attribute gives
            // false and 0.
            var descuentoComp = Numero(comp, "Descuento");
            cfdi.TieneDescuento = descuentoComp.HasValue;
            cfdi.Descuento = descuentoComp ?? 0m;

            // Emisor and Receptor always exist on the model; when their node is absent they keep
            // empty strings.
            var emisor = Hijo(comp, "Emisor");
            if (emisor is not null)
            {
                cfdi.Emisor.Rfc = Texto(emisor, "Rfc");
                cfdi.Emisor.Nombre = Texto(emisor, "Nombre");
                cfdi.Emisor.RegimenFiscal = Texto(emisor, "RegimenFiscal");
            }

            var receptor = Hijo(comp, "Receptor");
            if (receptor is not null)
            {
                cfdi.Receptor.Rfc = Texto(receptor, "Rfc");
                cfdi.Receptor.Nombre = Texto(receptor, "Nombre");
                cfdi.Receptor.DomicilioFiscalReceptor = Texto(receptor, "DomicilioFiscalReceptor");
                cfdi.Receptor.RegimenFiscalReceptor = Texto(receptor, "RegimenFiscalReceptor");
                cfdi.Receptor.UsoCFDI = Texto(receptor, "UsoCFDI");
                cfdi.Receptor.ResidenciaFiscal = Texto(receptor, "ResidenciaFiscal");
                cfdi.Receptor.NumRegIdTrib = Texto(receptor, "NumRegIdTrib");
            }

            var infoGlobal = Hijo(comp, "InformacionGlobal");
            if (infoGlobal is not null)
            {
                // InformacionGlobal stays null unless the node exists.
                cfdi.InformacionGlobal = new CfdiImpresoGlobal
                {
                    Periodicidad = Texto(infoGlobal, "Periodicidad"),
                    Meses = Texto(infoGlobal, "Meses"),
                    Anio = Texto(infoGlobal, "Año")
                };
                // The attribute spelled with ñ is read first; if it is missing or empty, the ASCII
                // spelling Anio is tried. Attribute names are matched exactly, unlike element
                // names.
                if (string.IsNullOrEmpty(cfdi.InformacionGlobal.Anio))
                {
                    cfdi.InformacionGlobal.Anio = Texto(infoGlobal, "Anio");
                }
            }

            // Each CfdiRelacionados element becomes one relation; entries whose UUID is empty are
            // dropped, and a relation left with no UUID is not added.
            foreach (var rel in Hijos(comp, "CfdiRelacionados"))
            {
                var relImpreso = new CfdiImpresoRelacion { TipoRelacion = Texto(rel, "TipoRelacion") };
                foreach (var cr in Hijos(rel, "CfdiRelacionado"))
                {
                    var uuid = Texto(cr, "UUID");
                    if (uuid.Length > 0)
                    {
                        relImpreso.Uuids.Add(uuid);
                    }
                }

                if (relImpreso.Uuids.Count > 0)
                {
                    cfdi.Relacionados.Add(relImpreso);
                }
            }

            // Hijo returns null when there is no Conceptos node, and Hijos turns null into an
            // empty sequence, so the concept list simply stays empty.
            var conceptos = Hijo(comp, "Conceptos");
            foreach (var c in Hijos(conceptos, "Concepto"))
            {
                cfdi.Conceptos.Add(LeerConcepto(c));
            }

            // Only the Impuestos child of Comprobante is read here; per-concept taxes are read in
            // LeerConcepto.
            var imps = Hijo(comp, "Impuestos");
            if (imps is not null)
            {
                // Set as soon as the node exists, even if it carries no totals or children, so the
                // model tells an absent node from an empty one.
                cfdi.TieneNodoImpuestos = true;
                // These totals stay null when the attribute is absent, unlike SubTotal and Total.
                cfdi.TotalImpuestosTrasladados = Numero(imps, "TotalImpuestosTrasladados");
                cfdi.TotalImpuestosRetenidos = Numero(imps, "TotalImpuestosRetenidos");
                foreach (var t in Hijos(Hijo(imps, "Traslados"), "Traslado"))
                {
                    cfdi.Traslados.Add(LeerImpuesto(t));
                }

                foreach (var r in Hijos(Hijo(imps, "Retenciones"), "Retencion"))
                {
                    cfdi.Retenciones.Add(LeerImpuesto(r));
                }
            }

            // The whole document is searched, not only a Complemento node, and the first match
            // wins. With no match Timbre stays null and EstaTimbrado is false.
            var timbre = doc.Descendants().FirstOrDefault(e => EsNodo(e, "TimbreFiscalDigital"));
            if (timbre is not null)
            {
                cfdi.Timbre = new CfdiImpresoTimbre
                {
                    Version = Texto(timbre, "Version"),
                    Uuid = Texto(timbre, "UUID"),
                    FechaTimbrado = Texto(timbre, "FechaTimbrado"),
                    RfcProvCertif = Texto(timbre, "RfcProvCertif"),
                    SelloSAT = Texto(timbre, "SelloSAT"),
                    SelloCFD = Texto(timbre, "SelloCFD"),
                    NoCertificadoSAT = Texto(timbre, "NoCertificadoSAT")
                };
            }

            return cfdi;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads one Concepto element; amounts default to 0 like the comprobante amounts, and Descuento
    /// keeps the same presence flag.
    /// </summary>
    private static CfdiImpresoConcepto LeerConcepto(XElement c)
    {
        var concepto = new CfdiImpresoConcepto
        {
            ClaveProdServ = Texto(c, "ClaveProdServ"),
            NoIdentificacion = Texto(c, "NoIdentificacion"),
            Cantidad = Numero(c, "Cantidad") ?? 0m,
            ClaveUnidad = Texto(c, "ClaveUnidad"),
            Unidad = Texto(c, "Unidad"),
            Descripcion = Texto(c, "Descripcion"),
            ValorUnitario = Numero(c, "ValorUnitario") ?? 0m,
            Importe = Numero(c, "Importe") ?? 0m,
            ObjetoImp = Texto(c, "ObjetoImp")
        };
        var descuento = Numero(c, "Descuento");
        concepto.TieneDescuento = descuento.HasValue;
        concepto.Descuento = descuento ?? 0m;

        // imps may be null; Hijo(null) returns null and Hijos(null) an empty sequence, so the
        // chained calls below never dereference a missing node.
        var imps = Hijo(c, "Impuestos");
        foreach (var t in Hijos(Hijo(imps, "Traslados"), "Traslado"))
        {
            concepto.Traslados.Add(LeerImpuesto(t));
        }

        foreach (var r in Hijos(Hijo(imps, "Retenciones"), "Retencion"))
        {
            concepto.Retenciones.Add(LeerImpuesto(r));
        }

        return concepto;
    }

    /// <summary>
    /// TasaOCuota is read twice: the trimmed text for display through FormatTasaOCuota, and the
    /// parsed value for arithmetic. "0.160000" gives text "0.160000" and value 0.160000.
    /// </summary>
    private static CfdiImpresoImpuesto LeerImpuesto(XElement e) => new()
    {
        Impuesto = Texto(e, "Impuesto"),
        TipoFactor = Texto(e, "TipoFactor"),
        TasaOCuota = Texto(e, "TasaOCuota"),
        TasaOCuotaValor = Numero(e, "TasaOCuota"),
        Base = Numero(e, "Base"),
        Importe = Numero(e, "Importe")
    };

    /// <summary>
    /// Only the local name is compared, ignoring case, so "cfdi:Comprobante" and "comprobante" both
    /// match "Comprobante".
    /// </summary>
    private static bool EsNodo(XElement? e, string localName) =>
        e is not null && string.Equals(e.Name.LocalName, localName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns the first matching direct child only; later duplicates are ignored.
    /// </summary>
    private static XElement? Hijo(XElement? padre, string localName) =>
        padre is null ? null : padre.Elements().FirstOrDefault(e => EsNodo(e, localName));

    /// <summary>
    /// Returns every matching direct child in document order; the Where is evaluated lazily when
    /// enumerated.
    /// </summary>
    private static IEnumerable<XElement> Hijos(XElement? padre, string localName) =>
        padre is null
            ? Enumerable.Empty<XElement>()
            : padre.Elements().Where(e => EsNodo(e, localName));

    /// <summary>
    /// The attribute is looked up by exact name with no namespace; its value is trimmed, and an
    /// absent attribute gives an empty string.
    /// </summary>
    private static string Texto(XElement e, string atributo) =>
        e.Attribute(atributo)?.Value?.Trim() ?? string.Empty;

    /// <summary>
    /// Parses with invariant culture and NumberStyles.Any, so "1,234.50" reads as 1234.50 and "(5)"
    /// as -5. Blank or unparsable values give null instead of throwing.
    /// </summary>
    private static decimal? Numero(XElement e, string atributo)
    {
        var valor = e.Attribute(atributo)?.Value;
        return string.IsNullOrWhiteSpace(valor)
            ? null
            : decimal.TryParse(valor, NumberStyles.Any, CultureInfo.InvariantCulture, out var d) ? d : null;
    }
}

/// <summary>Datos del CFDI 4.0 necesarios para la representación impresa
/// (extraídos de cualquier XML CFDI 4.0). Independiente de plataforma.</summary>
public sealed class CfdiImpreso
{
    public string Version { get; set; } = string.Empty;

    public string Serie { get; set; } = string.Empty;

    public string Folio { get; set; } = string.Empty;

    public string Fecha { get; set; } = string.Empty;

    public string FormaPago { get; set; } = string.Empty;

    public string MetodoPago { get; set; } = string.Empty;

    public string Moneda { get; set; } = string.Empty;

    public string TipoCambio { get; set; } = string.Empty;

    public string TipoDeComprobante { get; set; } = string.Empty;

    public string Exportacion { get; set; } = string.Empty;

    public string LugarExpedicion { get; set; } = string.Empty;

    public string NoCertificado { get; set; } = string.Empty;

    public string Sello { get; set; } = string.Empty;

    public string CondicionesDePago { get; set; } = string.Empty;

    public CfdiImpresoEmisor Emisor { get; } = new();

    public CfdiImpresoReceptor Receptor { get; } = new();

    public decimal SubTotal { get; set; }

    public decimal Descuento { get; set; }

    public bool TieneDescuento { get; set; }

    public decimal Total { get; set; }

    public List<CfdiImpresoRelacion> Relacionados { get; } = new();

    public List<CfdiImpresoConcepto> Conceptos { get; } = new();

    /// <summary>
    /// Null unless the XML has an InformacionGlobal node.
    /// </summary>
    public CfdiImpresoGlobal? InformacionGlobal { get; set; }

    public bool TieneNodoImpuestos { get; set; }

    public List<CfdiImpresoImpuesto> Traslados { get; } = new();

    public List<CfdiImpresoImpuesto> Retenciones { get; } = new();

    /// <summary>
    /// Null when the Impuestos node or the attribute is missing.
    /// </summary>
    public decimal? TotalImpuestosTrasladados { get; set; }

    public decimal? TotalImpuestosRetenidos { get; set; }

    public CfdiImpresoTimbre? Timbre { get; set; }

    /// <summary>CFDI timbrado: tiene timbre con UUID y el UUID no es el de un
    /// comprobante pendiente.</summary>
    public bool EstaTimbrado =>
        Timbre is not null
        && !string.IsNullOrWhiteSpace(Timbre.Uuid)
        && !Timbre.Uuid.StartsWith(CfdiRepresentacionImpresa.PrefijoUuidPendiente, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sums comprobante-level traslados only, not the per-concept ones.
    /// </summary>
    public decimal ImporteTrasladado(string clave) => SumarPorClave(Traslados, clave);

    public decimal ImporteRetenido(string clave) => SumarPorClave(Retenciones, clave);

    /// <summary>
    /// Matches the Impuesto code "002", the same code LineaFiscal prints as IVA.
    /// </summary>
    public decimal IvaTrasladado => ImporteTrasladado("002");

    /// <summary>
    /// Matches "003", printed as IEPS by LineaFiscal.
    /// </summary>
    public decimal IepsTrasladado => ImporteTrasladado("003");

    public decimal IvaRetenido => ImporteRetenido("002");

    public decimal IsrRetenido => ImporteRetenido("001");

    /// <summary>
    /// Adds the Importe of every entry whose code equals clave ignoring case; a null Importe adds 0
    /// and an empty list gives 0. Two "002" entries of 16.00 and 8.00 give 24.00.
    /// </summary>
    private static decimal SumarPorClave(List<CfdiImpresoImpuesto> lista, string clave)
    {
        decimal total = 0;
        foreach (var impuesto in lista)
        {
            if (string.Equals(impuesto.Impuesto, clave, StringComparison.OrdinalIgnoreCase))
            {
                total += impuesto.Importe ?? 0m;
            }
        }

        return total;
    }
}

/// <summary>
/// Filled by Leer from the Emisor attributes; each value is an empty string when absent.
/// </summary>
public sealed class CfdiImpresoEmisor
{
    public string Rfc { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    public string RegimenFiscal { get; set; } = string.Empty;
}

/// <summary>Receptor del CFDI con domicilio fiscal, régimen y uso del CFDI.</summary>
public sealed class CfdiImpresoReceptor
{
    public string Rfc { get; set; } = string.Empty;

    public string Nombre { get; set; } = string.Empty;

    public string DomicilioFiscalReceptor { get; set; } = string.Empty;

    public string RegimenFiscalReceptor { get; set; } = string.Empty;

    public string UsoCFDI { get; set; } = string.Empty;

    public string ResidenciaFiscal { get; set; } = string.Empty;

    public string NumRegIdTrib { get; set; } = string.Empty;
}

/// <summary>
/// Leer only adds relations holding at least one UUID; TextoRelacionados still checks, since
/// instances can be built by other code.
/// </summary>
public sealed class CfdiImpresoRelacion
{
    public string TipoRelacion { get; set; } = string.Empty;

    public List<string> Uuids { get; } = new List<string>();
}

/// <summary>
/// Anio may come from either spelling of the year attribute.
/// </summary>
public sealed class CfdiImpresoGlobal
{
    public string Periodicidad { get; set; } = string.Empty;

    public string Meses { get; set; } = string.Empty;

    public string Anio { get; set; } = string.Empty;
}

public sealed class CfdiImpresoConcepto
{
    public string ClaveProdServ { get; set; } = string.Empty;

    public string NoIdentificacion { get; set; } = string.Empty;

    public decimal Cantidad { get; set; }

    public string ClaveUnidad { get; set; } = string.Empty;

    public string Unidad { get; set; } = string.Empty;

    public string Descripcion { get; set; } = string.Empty;

    public decimal ValorUnitario { get; set; }

    public decimal Importe { get; set; }

    public decimal Descuento { get; set; }

    public bool TieneDescuento { get; set; }

    public string ObjetoImp { get; set; } = string.Empty;

    public List<CfdiImpresoImpuesto> Traslados { get; } = new();

    public List<CfdiImpresoImpuesto> Retenciones { get; } = new();
}

/// <summary>Impuesto trasladado o retenido con su base, tasa o cuota e importe.</summary>
public sealed class CfdiImpresoImpuesto
{
    public string Impuesto { get; set; } = string.Empty;

    public string TipoFactor { get; set; } = string.Empty;

    public string TasaOCuota { get; set; } = string.Empty;

    /// <summary>
    /// Null when the TasaOCuota text is blank or not numeric.
    /// </summary>
    public decimal? TasaOCuotaValor { get; set; }

    public decimal? Base { get; set; }

    public decimal? Importe { get; set; }
}

/// <summary>
/// Every value is an empty string when the stamp attribute is missing.
/// </summary>
public sealed class CfdiImpresoTimbre
{
    public string Version { get; set; } = string.Empty;

    public string Uuid { get; set; } = string.Empty;

    public string FechaTimbrado { get; set; } = string.Empty;

    public string RfcProvCertif { get; set; } = string.Empty;

    public string SelloSAT { get; set; } = string.Empty;

    public string SelloCFD { get; set; } = string.Empty;

    public string NoCertificadoSAT { get; set; } = string.Empty;
}

/// <summary>Textos del CFDI impreso: descripciones de catálogos SAT y leyendas.
/// Independiente de plataforma.</summary>
public static class CfdiImpresoTextos
{
    /// <summary>Línea fiscal del concepto: unidad, objeto de impuesto y, por cada
    /// traslado, "IVA 16%: base x imp y" (factor Cuota como "$y/u").</summary>
    public static string LineaFiscal(CfdiImpresoConcepto? concepto)
    {
        // A null concept yields an empty line.
        if (concepto is null)
        {
            return string.Empty;
        }

        // Collects the segments of the line; they are joined with a dotted separator at the end.
        var tramos = new List<string>();
        // Sin Unidad se usa la descripción de la ClaveUnidad.
        var unidad = string.IsNullOrWhiteSpace(concepto.Unidad)
            ? DescripcionClaveUnidad(concepto.ClaveUnidad)
            : concepto.Unidad.Trim();
        // The unit segment is left out when Unidad is blank and the ClaveUnidad has no catalog
        // description.
        if (!string.IsNullOrEmpty(unidad))
        {
            tramos.Add("Unidad: " + unidad);
        }

        // Sin ObjetoImp en el modelo se omite el tramo entero.
        if (!string.IsNullOrEmpty(concepto.ObjetoImp))
        {
            var descObj = DescripcionObjetoImp(concepto.ObjetoImp);
            // "02" gives "Obj. imp: 02 Sí objeto de impuesto"; a code missing from the catalog,
            // such as "05", prints only the code.
            tramos.Add("Obj. imp: " + concepto.ObjetoImp + (string.IsNullOrEmpty(descObj) ? string.Empty : " " + descObj));
        }

        // Only traslados are printed; the concept's retenciones are not part of this line.
        foreach (var impuesto in concepto.Traslados)
        {
            // Codes other than "002" and "003" print as "Imp " plus the code, for example "Imp
            // 001".
            var impNombre = impuesto.Impuesto == "002" ? "IVA" : impuesto.Impuesto == "003" ? "IEPS" : "Imp " + impuesto.Impuesto;
            // N2 uses the current culture, so separators depend on the thread culture; a missing
            // Base or Importe prints as 0.00. Tasa 0.160000, Base 100, Importe 16 gives "IVA 16%:
            // base 100.00 imp 16.00" where the decimal mark is a period.
            tramos.Add($"{impNombre} {FormatTasaOCuota(impuesto.TasaOCuota, impuesto.TipoFactor)}: base {impuesto.Base ?? 0m:N2} imp {impuesto.Importe ?? 0m:N2}");
        }

        // With no segments the result is an empty string.
        return string.Join("   ·   ", tramos);
    }

    /// <summary>Tasa o Cuota del Anexo 20 para el impreso: "0.160000"
    /// como "16%". Para factor Cuota devuelve "$y/u".</summary>
    public static string FormatTasaOCuota(string tasaOCuota, string tipoFactor)
    {
        // A blank rate, as when a tax has no TasaOCuota attribute, gives an empty string.
        if (string.IsNullOrWhiteSpace(tasaOCuota))
        {
            return string.Empty;
        }

        // Text that is not numeric is returned unchanged.
        if (!decimal.TryParse(tasaOCuota, System.Globalization.NumberStyles.Any, CultureInfo.InvariantCulture, out var valor))
        {
            return tasaOCuota;
        }

        // Any TipoFactor other than Cuota, including an empty one, prints a percentage: "0.160000"
        // becomes 16 and "16%", and "0.265" becomes "26.5%". Cuota "1.25" becomes "$1.25/u".
        return string.Equals(tipoFactor, "Cuota", StringComparison.OrdinalIgnoreCase)
            ? "$" + valor.ToString("0.######", CultureInfo.InvariantCulture) + "/u"
            : (valor * 100m).ToString("0.##", CultureInfo.InvariantCulture) + "%";
    }

    /// <summary>Catálogo c_TipoRelacion (Anexo 20).</summary>
    public static string DescripcionTipoRelacion(string clave) => (clave ?? string.Empty).Trim() switch
    {
        "01" => "Nota de crédito de los documentos relacionados",
        "02" => "Nota de débito de los documentos relacionados",
        "03" => "Devolución de mercancía sobre facturas o traslados previos",
        "04" => "Sustitución de los CFDI previos",
        "05" => "Traslados de mercancías facturados previamente",
        "06" => "Factura generada por los traslados previos",
        "07" => "CFDI por aplicación de anticipo",
        _ => string.Empty
    };

    /// <summary>Catálogo c_Exportacion (Anexo 20) — texto fijo SAT, no recortar.</summary>
    public static string DescripcionExportacion(string clave) => (clave ?? string.Empty).Trim() switch
    {
        "01" => "No aplica",
        "02" => "Definitiva con clave A1",
        "03" => "Temporal",
        "04" => "Definitiva con clave distinta a A1 o cuando no existe enajenación",
        _ => string.Empty
    };

    /// <summary>Etiqueta "03 - Efectivo" / "04 - Tarjeta de crédito".</summary>
    public static string ClaveYDescripcion(string? clave, string? descripcion)
    {
        // Only the key is trimmed; an empty key gives an empty label whatever the description is.
        var c = (clave ?? string.Empty).Trim();
        if (c.Length == 0)
        {
            return string.Empty;
        }

        // A blank description leaves just the key: ("04", "") gives "04", and ("03", "Efectivo")
        // gives "03 - Efectivo".
        return string.IsNullOrWhiteSpace(descripcion) ? c : c + " - " + descripcion;
    }

    /// <summary>Bloque "CFDI relacionados": por cada relación una línea
    /// "Tipo de relación: 04 - Sustitución de los CFDI previos" y luego una
    /// línea "UUID: valor" por cada UUID. Las relaciones sin UUID se omiten;
    /// sin relaciones devuelve "".</summary>
    public static string TextoRelacionados(IEnumerable<CfdiImpresoRelacion>? relaciones)
    {
        // A null sequence gives an empty block.
        if (relaciones is null)
        {
            return string.Empty;
        }

        var partes = new List<string>();
        foreach (var rel in relaciones)
        {
            // Null entries and relations without UUIDs are skipped, so they add no heading line.
            if (rel is null || rel.Uuids.Count == 0)
            {
                continue;
            }

            // An unknown relation key prints only the key, because its catalog description is
            // empty.
            partes.Add("Tipo de relación: " + ClaveYDescripcion(rel.TipoRelacion, DescripcionTipoRelacion(rel.TipoRelacion)));
            foreach (var uuid in rel.Uuids)
            {
                // UUIDs are trimmed and upper-cased for printing.
                partes.Add("UUID: " + uuid.Trim().ToUpperInvariant());
            }
        }

        // Lines are joined with "\n", with no trailing newline.
        return string.Join("\n", partes);
    }

    /// <summary>"1 USD = x.xxxxxx MXN"; vacío cuando la moneda es MXN o XXX
    /// o no hay tipo de cambio.</summary>
    public static string TextoTipoCambio(string moneda, string tipoCambio)
    {
        // The currency is trimmed and upper-cased, so "usd" prints as "USD".
        var mon = (moneda ?? string.Empty).Trim().ToUpperInvariant();
        var tc = (tipoCambio ?? string.Empty).Trim();
        // No line for MXN, XXX, a blank currency or a blank rate.
        if (mon.Length == 0 || mon == "MXN" || mon == "XXX" || tc.Length == 0)
        {
            return string.Empty;
        }

        // A parsable rate is shown with six decimals: ("USD", "17.5") gives "1 USD = 17.500000
        // MXN". An unparsable rate is printed as given.
        return decimal.TryParse(tc, NumberStyles.Any, CultureInfo.InvariantCulture, out var d)
            ? $"1 {mon} = {d.ToString("0.000000", CultureInfo.InvariantCulture)} MXN"
            : $"1 {mon} = {tc} MXN";
    }

    /// <summary>Receptor extranjero: "Residencia fiscal: x · Registro
    /// tributario: y"; vacío cuando no hay estos campos.</summary>
    public static string TextoReceptorExtranjero(string residenciaFiscal, string numRegIdTrib)
    {
        // Each value is trimmed and only non-blank values are added; with both blank the result is
        // an empty string.
        var partes = new List<string>();
        if ((residenciaFiscal ?? string.Empty).Trim().Length > 0)
        {
            partes.Add("Residencia fiscal: " + (residenciaFiscal ?? string.Empty).Trim());
        }

        if ((numRegIdTrib ?? string.Empty).Trim().Length > 0)
        {
            partes.Add("Registro tributario: " + (numRegIdTrib ?? string.Empty).Trim());
        }

        return string.Join("  ·  ", partes);
    }

    /// <summary>Descripción del código de ObjetoImp (Anexo 20) para el impreso.</summary>
    public static string DescripcionObjetoImp(string codigo) => (codigo ?? string.Empty).Trim() switch
    {
        "01" => "No objeto de impuesto",
        "02" => "Sí objeto de impuesto",
        "03" => "Sí objeto de impuesto y no obligado al desglose",
        "04" => "Sí objeto de impuesto y no causa impuesto",
        _ => string.Empty
    };

    /// <summary>Descripción de las claves de unidad (c_ClaveUnidad) más comunes.</summary>
    public static string DescripcionClaveUnidad(string clave) => (clave ?? string.Empty).Trim().ToUpperInvariant() switch
    {
        "H87" => "Pieza",
        "EA" => "Elemento",
        "KGM" => "Kilogramo",
        "GRM" => "Gramo",
        "LTR" => "Litro",
        "MLT" => "Mililitro",
        "MTR" => "Metro",
        "CMT" => "Centímetro",
        "MTK" => "Metro cuadrado",
        "MTQ" => "Metro cúbico",
        "XBX" => "Caja",
        "XPK" => "Paquete",
        "XUN" => "Unidad",
        "E48" => "Unidad de servicio",
        "ACT" => "Actividad",
        "HUR" => "Hora",
        "DAY" => "Día",
        "MON" => "Mes",
        "ANN" => "Año",
        "PR" => "Par",
        "SET" => "Juego",
        "C62" => "Uno",
        "KT" => "Kit",
        "XLT" => "Lote",
        "TNE" => "Tonelada",
        _ => string.Empty
    };
}
