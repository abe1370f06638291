/*
 * Builds the XML for a CFDI 4.0 transfer voucher from a plain data model, with no I/O. Falta
 * checks the issuer's fiscal data and the goods list and returns one Spanish message that lists
 * everything missing. Construir runs that check first and throws if anything is missing, then
 * writes the document. The issuer also appears as the receiver, and every amount is written as
 * zero.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using IxriZo.Fiscal;

namespace IxriZo.Core.Fiscal;

// Constructor del CFDI 4.0 de TRASLADO (Tipo T): S01, subtotal/total 0,
// Concepto con ValorUnitario/Importe "0" y sin impuestos, namespaces cfdi+xsi.
// Función pura (modelo→XML).
public static class CfdiTrasladoXml
{
    public const string NsCfdi = "http://www.sat.gob.mx/cfd/4";
    // Uso de CFDI para traslados.
    public const string UsoCfdiTraslado = "S01";

    /// <summary>
    /// Mercancía-concepto de un traslado.
    /// </summary>
    public sealed record Concepto(
        string ClaveProdServ,
        decimal Cantidad,
        string ClaveUnidad,
        string Descripcion);

    /// <summary>
    /// Datos del comprobante. El receptor SIEMPRE es el emisor en traslados;
    /// su DomicilioFiscalReceptor = código postal.
    /// </summary>
    public sealed record Datos(
        string EmisorRfc,
        string EmisorNombre,
        string EmisorRegimen,
        string LugarExpedicion,
        string Folio,
        DateTime Fecha,
        IReadOnlyList<Concepto> Conceptos,
        string? DomicilioFiscal = null)
    {
        /// <summary>Código postal fiscal: CP registrado o lugar de expedición.</summary>
        public string CodigoPostalFiscal =>
            string.IsNullOrWhiteSpace(DomicilioFiscal) ? (LugarExpedicion ?? "") : DomicilioFiscal!;
    }

    // Qué le falta a la configuración fiscal del emisor para generar el traslado.
    // null = completo. Función pura.
    public static string? Falta(Datos d)
    {
        // Each check adds to the list instead of returning early, so a single message names every
        // gap; for example, a blank RFC and no goods give "Para timbrar el traslado falta el RFC
        // del emisor (Configuración fiscal), al menos una mercancía."
        var f = new List<string>();
        if (string.IsNullOrWhiteSpace(d.EmisorRfc)) f.Add("el RFC del emisor (Configuración fiscal)");
        if (string.IsNullOrWhiteSpace(d.EmisorNombre)) f.Add("la razón social del emisor");
        if (string.IsNullOrWhiteSpace(d.EmisorRegimen)) f.Add("el régimen fiscal del emisor");
        var laLugar = (d.LugarExpedicion ?? "").Trim();
        // After trimming, the value must be exactly five digits: " 06600" passes, while "0660" and
        // "06600A" fail.
        if (laLugar.Length != 5 || !laLugar.All(char.IsDigit)) f.Add("el código postal del lugar de expedición");
        var elCpFiscal = d.CodigoPostalFiscal.Trim();
        // The fiscal postal code is checked only when it differs from the expedition one. When
        // DomicilioFiscal is blank it falls back to LugarExpedicion, so a bad expedition code is
        // not reported twice.
        if (elCpFiscal != laLugar && (elCpFiscal.Length != 5 || !elCpFiscal.All(char.IsDigit)))
            f.Add("el código postal del domicilio fiscal del emisor");
        if (d.Conceptos == null || d.Conceptos.Count == 0) f.Add("al menos una mercancía");
        return f.Count == 0 ? null : "Para timbrar el traslado falta " + string.Join(", ", f) + ".";
    }

    public static XDocument Construir(Datos d, string noCertificado, string certificadoBase64)
    {
        var faltante = Falta(d);
        // Because of this check, the later Trim calls on EmisorRfc, EmisorRegimen and
        // LugarExpedicion, and the Select over Conceptos, never see null.
        if (faltante != null) throw new InvalidOperationException(faltante);
        XNamespace cfdi = NsCfdi;
        XNamespace xsi = "http://www.w3.org/2001/XMLSchema-instance";
        // The same normalized RFC, name and regime go into both Emisor and Receptor.
        var rfc = d.EmisorRfc.Trim().ToUpperInvariant();
        var nombre = CfdiNombreFiscal.Sanear(d.EmisorNombre);
        var regimen = d.EmisorRegimen.Trim();
        var lugar = d.LugarExpedicion.Trim();

        var comprobante = new XElement(cfdi + "Comprobante",
            new XAttribute(XNamespace.Xmlns + "cfdi", cfdi),
            new XAttribute(XNamespace.Xmlns + "xsi", xsi),
            new XAttribute(xsi + "schemaLocation",
                "http://www.sat.gob.mx/cfd/4 http://www.sat.gob.mx/sitio_internet/cfd/4/cfdv40.xsd"),
            new XAttribute("Version", "4.0"),
            // Solo folio interno, sin serie.
            new XAttribute("Folio", (d.Folio ?? "").Trim()),
            new XAttribute("Fecha", d.Fecha.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture)),
            new XAttribute("NoCertificado", noCertificado ?? ""),
            new XAttribute("Certificado", certificadoBase64 ?? ""),
            new XAttribute("SubTotal", "0"),
            new XAttribute("Moneda", "XXX"),
            new XAttribute("Total", "0"),
            new XAttribute("TipoDeComprobante", "T"),
            new XAttribute("Exportacion", "01"),
            new XAttribute("LugarExpedicion", lugar),
            new XElement(cfdi + "Emisor",
                new XAttribute("Rfc", rfc),
                new XAttribute("Nombre", nombre),
                new XAttribute("RegimenFiscal", regimen)),
            // Receptor = el emisor en traslados.
            new XElement(cfdi + "Receptor",
                new XAttribute("Rfc", rfc),
                new XAttribute("Nombre", nombre),
                new XAttribute("DomicilioFiscalReceptor", d.CodigoPostalFiscal.Trim()),
                new XAttribute("RegimenFiscalReceptor", regimen),
                new XAttribute("UsoCFDI", UsoCfdiTraslado)),
            new XElement(cfdi + "Conceptos",
                d.Conceptos.Select(c => new XElement(cfdi + "Concepto",
                    new XAttribute("ClaveProdServ", (c.ClaveProdServ ?? "").Trim()),
                    new XAttribute("Cantidad", Math.Abs(c.Cantidad).ToString("0.######", CultureInfo.InvariantCulture)),
                    new XAttribute("ClaveUnidad", (c.ClaveUnidad ?? "").Trim()),
                    new XAttribute("Descripcion",
                        string.IsNullOrWhiteSpace(c.Descripcion) ? "Mercancía" : c.Descripcion.Trim()),
                    new XAttribute("ValorUnitario", "0"),
                    new XAttribute("Importe", "0"),
                    new XAttribute("ObjetoImp", "01")))));

        // The UTF-8 declaration is written when the document is saved, but XDocument.ToString
        // leaves it out.
        return new XDocument(new XDeclaration("1.0", "utf-8", null), comprobante);
    }
}
