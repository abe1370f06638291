using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Linq;
using IxriZo.Core.Contabilidad;

namespace IxriZo.Contabilidad;

/// <summary>
/// Los XML de la contabilidad electrónica (Anexo 24, versión 1.3): catálogo de cuentas, balanza de
/// comprobación, pólizas del periodo y los auxiliares de folios y de cuentas, con el nombre de archivo
/// que pide el SAT (RFC + año + mes + tipo). Sin XML, el archivo lleva el motivo.
/// </summary>
public static class AnexoVeinticuatroXml
{
    private const string Raiz = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/";
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    /// <summary>Clave del tipo de solicitud: AF, FC, DE o CO.</summary>
    public static string ClaveSolicitud(TipoSolicitudContabilidad tipo) => tipo switch
    {
        TipoSolicitudContabilidad.Fiscalizacion => "AF",
        TipoSolicitudContabilidad.Compulsa => "FC",
        TipoSolicitudContabilidad.Devolucion => "DE",
        _ => "CO",
    };

    /// <summary>Texto del tipo de solicitud para el combo: la clave y su nombre.</summary>
    public static string DescripcionSolicitud(TipoSolicitudContabilidad tipo) => ClaveSolicitud(tipo) + " — " + tipo switch
    {
        TipoSolicitudContabilidad.Fiscalizacion => "Acto de fiscalización (número de orden)",
        TipoSolicitudContabilidad.Compulsa => "Fiscalización compulsa (número de orden)",
        TipoSolicitudContabilidad.Devolucion => "Devolución (número de trámite)",
        _ => "Compensación (número de trámite)",
    };

    /// <summary>El .zip que se sube al portal: el mismo nombre con extensión .zip.</summary>
    public static string NombreZip(ArchivoContabilidad archivo) => Path.ChangeExtension(archivo.NombreArchivo, ".zip");

    /// <summary>El .zip con el XML dentro (UTF-8 sin BOM).</summary>
    public static byte[] Zip(ArchivoContabilidad archivo)
    {
        using var ms = new MemoryStream();
        // leaveOpen is true so the MemoryStream outlives the archive; the archive must be disposed
        // before reading the stream, because the zip directory is written only on dispose.
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        using (var s = zip.CreateEntry(archivo.NombreArchivo).Open())
        {
            // No BOM, the same encoding Utf8Writer declares.
            var bytes = new UTF8Encoding(false).GetBytes(archivo.Xml);
            s.Write(bytes, 0, bytes.Length);
        }
        // This runs after the using block has closed the archive; reading earlier would return an
        // incomplete zip.
        return ms.ToArray();
    }

    /// <summary>Catálogo de cuentas (CT): cada cuenta con su código agrupador, su nivel, su cuenta
    /// padre y su naturaleza.</summary>
    public static ArchivoContabilidad Catalogo(EnvioContabilidad envio, IEnumerable<CuentaBalanza> cuentas)
    {
        if (Falla(envio) is { } f) return Sin(f);
        var lista = cuentas.ToList();
        // Trimmed and case-insensitive, so a parent still matches when its code differs only in
        // spaces or case.
        var codigos = new HashSet<string>(lista.Select(c => c.Codigo.Trim()), StringComparer.OrdinalIgnoreCase);
        // This check comes before the empty check; an empty list passes it and falls through to
        // the "no accounts" message.
        var sinAgrupador = lista.Where(c => string.IsNullOrWhiteSpace(c.CodigoAgrupador)).Select(c => c.Codigo.Trim()).ToList();
        // At most 10 codes are listed: with 13 missing, 10 are named plus "(y 3 más)".
        if (sinAgrupador.Count > 0)
            return Sin("El SAT pide el código agrupador de cada cuenta y no lo tienen: " + string.Join(", ", sinAgrupador.Take(10))
                       + (sinAgrupador.Count > 10 ? $" (y {sinAgrupador.Count - 10} más)" : "") + ". Captúrelo en el catálogo de cuentas.");
        if (lista.Count == 0) return Sin("No hay cuentas en el catálogo.");
        XNamespace ns = Raiz + "CatalogoCuentas";
        var raiz = Encabezado(ns, "catalogocuentas", "Catalogo", "CatalogoCuentas", envio);
        foreach (var c in lista)
        {
            string codigo = c.Codigo.Trim();
            // The parent is the first ancestor, in the order AncestrosDe yields them, that is
            // itself a catalog code; with none, the null attribute is skipped by XElement and
            // SubCtaDe is omitted.
            var padre = CuentaJerarquia.AncestrosDe(codigo).FirstOrDefault(codigos.Contains);
            raiz.Add(new XElement(ns + "Ctas",
                new XAttribute("CodAgrup", c.CodigoAgrupador!.Trim()), new XAttribute("NumCta", codigo),
                new XAttribute("Desc", c.Nombre.Trim()),
                padre is null ? null : new XAttribute("SubCtaDe", padre),
                new XAttribute("Nivel", CuentaJerarquia.NivelDe(codigo)),
                new XAttribute("Natur", c.Naturaleza == NaturalezaCuenta.Acreedora ? "A" : "D")));
        }
        return Archivo(raiz, envio, "CT");
    }

    /// <summary>Balanza de comprobación (BN normal, BC complementaria, con su fecha de modificación).</summary>
    public static ArchivoContabilidad BalanzaXml(EnvioContabilidad envio, Balanza balanza)
    {
        if (Falla(envio) is { } f) return Sin(f);
        // The balance's own reason is used when it has one.
        if (!balanza.Emite) return Sin(balanza.Motivo.Length > 0 ? balanza.Motivo : "La balanza del mes no tiene cuentas.");
        bool complementaria = envio.Tipo == TipoEnvioContabilidad.Complementaria;
        if (complementaria && string.IsNullOrWhiteSpace(envio.FechaModBal))
            return Sin("La balanza complementaria lleva la fecha de la última modificación de la contabilidad.");
        XNamespace ns = Raiz + "BalanzaComprobacion";
        var raiz = Encabezado(ns, "BCE", "Balanza", "BalanzaComprobacion", envio);
        raiz.Add(new XAttribute("TipoEnvio", complementaria ? "C" : "N"));
        // Written exactly as captured, with no reformatting.
        if (complementaria) raiz.Add(new XAttribute("FechaModBal", envio.FechaModBal!));
        foreach (var r in balanza.Renglones)
            raiz.Add(new XElement(ns + "Ctas", new XAttribute("NumCta", r.Cuenta.Trim()),
                new XAttribute("SaldoIni", Dinero(r.SaldoInicial)), new XAttribute("Debe", Dinero(r.Debe)),
                new XAttribute("Haber", Dinero(r.Haber)), new XAttribute("SaldoFin", Dinero(r.SaldoFinal))));
        return Archivo(raiz, envio, complementaria ? "BC" : "BN");
    }

    /// <summary>Pólizas del periodo (PL): cada póliza con sus transacciones y los CFDI que ampara.</summary>
    public static ArchivoContabilidad Polizas(EnvioContabilidad envio, SolicitudContabilidad solicitud,
        IEnumerable<CuentaBalanza> cuentas, IEnumerable<PolizaAnexo> polizas)
    {
        if (Falla(envio, solicitud) is { } f) return Sin(f);
        var lista = polizas.ToList();
        if (lista.Count == 0) return Sin($"No hay pólizas en {envio.Mes:00}/{envio.Anio}.");
        var nombres = Nombres(cuentas);
        XNamespace ns = Raiz + "PolizasPeriodo";
        var raiz = ConSolicitud(Encabezado(ns, "PLZ", "Polizas", "PolizasPeriodo", envio), solicitud);
        foreach (var p in lista)
        {
            var pol = new XElement(ns + "Poliza", new XAttribute("NumUnIdenPol", Identificador(p)),
                new XAttribute("Fecha", Fecha(p.Fecha)), new XAttribute("Concepto", Texto(p.Concepto, 300)));
            // CFDI are attached only to the first transaction; a policy with no partidas writes
            // none of its CFDI.
            bool primera = true;
            foreach (var t in p.Partidas)
            {
                // An unknown account falls back to its own code as the description.
                var tr = new XElement(ns + "Transaccion", new XAttribute("NumCta", t.Cuenta.Trim()),
                    new XAttribute("DesCta", Texto(nombres.TryGetValue(t.Cuenta.Trim(), out var n) ? n : t.Cuenta, 100)),
                    new XAttribute("Concepto", Texto(t.Concepto.Length > 0 ? t.Concepto : p.Concepto, 200)),
                    new XAttribute("Debe", Dinero(t.Cargo)), new XAttribute("Haber", Dinero(t.Abono)));
                // Los CFDI de la póliza van en su primera transacción.
                if (primera)
                    foreach (var c in p.Comprobantes ?? Array.Empty<ComprobanteNacional>())
                        tr.Add(Comprobante(ns + "CompNal", c));
                primera = false;
                pol.Add(tr);
            }
            raiz.Add(pol);
        }
        return Archivo(raiz, envio, "PL");
    }

    /// <summary>Auxiliar de folios (XF): los CFDI de cada póliza del periodo.</summary>
    public static ArchivoContabilidad AuxiliarFolios(EnvioContabilidad envio, SolicitudContabilidad solicitud,
        IEnumerable<PolizaAnexo> polizas)
    {
        if (Falla(envio, solicitud) is { } f) return Sin(f);
        // Policies with null or empty Comprobantes are left out.
        var conCfdi = polizas.Where(p => p.Comprobantes is { Count: > 0 }).ToList();
        if (conCfdi.Count == 0) return Sin($"Ninguna póliza de {envio.Mes:00}/{envio.Anio} tiene CFDI: no hay auxiliar de folios que generar.");
        XNamespace ns = Raiz + "AuxiliarFolios";
        var raiz = ConSolicitud(Encabezado(ns, "RepAux", "RepAuxFol", "AuxiliarFolios", envio), solicitud);
        foreach (var p in conCfdi)
            raiz.Add(new XElement(ns + "DetAuxFol", new XAttribute("NumUnIdenPol", Identificador(p)),
                new XAttribute("Fecha", Fecha(p.Fecha)), p.Comprobantes!.Select(c => Comprobante(ns + "ComprNal", c))));
        return Archivo(raiz, envio, "XF");
    }

    /// <summary>Auxiliar de cuentas (XC): por cuenta con movimientos, su saldo inicial y final y el
    /// detalle de cada partida.</summary>
    public static ArchivoContabilidad AuxiliarCuentas(EnvioContabilidad envio, SolicitudContabilidad solicitud,
        IEnumerable<CuentaBalanza> cuentas, IEnumerable<PolizaAnexo> polizas)
    {
        if (Falla(envio, solicitud) is { } f) return Sin(f);
        var porCodigo = new Dictionary<string, CuentaBalanza>(StringComparer.OrdinalIgnoreCase);
        // With duplicate codes, the last account wins.
        foreach (var c in cuentas) porCodigo[c.Codigo.Trim()] = c;
        // Grouping ignores case and surrounding spaces, so differently cased codes merge; the key
        // is the first occurrence's trimmed text, and groups are sorted ordinally.
        var movimientos = polizas.SelectMany(p => p.Partidas.Select(t => (Poliza: p, Partida: t)))
            .GroupBy(x => x.Partida.Cuenta.Trim(), StringComparer.OrdinalIgnoreCase)
            .OrderBy(g => g.Key, StringComparer.Ordinal).ToList();
        if (movimientos.Count == 0) return Sin($"No hay movimientos en {envio.Mes:00}/{envio.Anio}.");
        XNamespace ns = Raiz + "AuxiliarCtas";
        var raiz = ConSolicitud(Encabezado(ns, "AuxiliarCtas", "AuxiliarCtas", "AuxiliarCtas", envio), solicitud);
        foreach (var g in movimientos)
        {
            porCodigo.TryGetValue(g.Key, out var cta);
            // A code with movements but no catalog entry starts from 0.
            decimal ini = cta?.SaldoInicial ?? 0m, debe = g.Sum(x => x.Partida.Cargo), haber = g.Sum(x => x.Partida.Abono);
            // Acreedora accounts grow with haber and all others, including codes missing from the
            // catalog, with debe: ini 100, debe 30, haber 50 gives 120 acreedora and 80 deudora.
            decimal fin = cta?.Naturaleza == NaturalezaCuenta.Acreedora ? ini + haber - debe : ini + debe - haber;
            raiz.Add(new XElement(ns + "Cuenta", new XAttribute("NumCta", g.Key),
                new XAttribute("DesCta", Texto(cta?.Nombre ?? g.Key, 100)),
                new XAttribute("SaldoIni", Dinero(ini)), new XAttribute("SaldoFin", Dinero(fin)),
                g.OrderBy(x => x.Poliza.Fecha).Select(x => new XElement(ns + "DetalleAux",
                    new XAttribute("Fecha", Fecha(x.Poliza.Fecha)), new XAttribute("NumUnIdenPol", Identificador(x.Poliza)),
                    new XAttribute("Concepto", Texto(x.Partida.Concepto.Length > 0 ? x.Partida.Concepto : x.Poliza.Concepto, 200)),
                    new XAttribute("Debe", Dinero(x.Partida.Cargo)), new XAttribute("Haber", Dinero(x.Partida.Abono))))));
        }
        return Archivo(raiz, envio, "XC");
    }

    // ------------------------------------------------------------------ piezas

    /// <summary>Lo que impide cualquier archivo: RFC y periodo; con solicitud, su número.</summary>
    private static string? Falla(EnvioContabilidad envio, SolicitudContabilidad? solicitud = null)
    {
        string rfc = (envio.Rfc ?? "").Trim();
        // A null RFC becomes empty and is rejected here; Encabezado and Archivo call Rfc.Trim()
        // without a null check and depend on this.
        if (rfc.Length is < 12 or > 13) return "El RFC del contribuyente no es válido: capture el RFC de la razón social (12 o 13 caracteres).";
        // 13 is accepted as the year-end closing period.
        if (envio.Mes is < 1 or > 13) return "El mes debe ser de 1 a 12 (13 = cierre del ejercicio).";
        if (solicitud is null) return null;
        bool conOrden = solicitud.Tipo is TipoSolicitudContabilidad.Fiscalizacion or TipoSolicitudContabilidad.Compulsa;
        // Only the number required by the type is checked; if both are set, ConSolicitud writes
        // both.
        if (conOrden && solicitud.NumOrden is null) return "Para un acto de fiscalización o una compulsa el SAT pide el número de orden.";
        if (!conOrden && solicitud.NumTramite is null) return "Para una devolución o una compensación el SAT pide el número de trámite.";
        return null;
    }

    /// <summary>
    /// An empty Xml and NombreArchivo mean no file; the reason travels in the third value.
    /// </summary>
    private static ArchivoContabilidad Sin(string motivo) => new("", "", motivo);

    private static XElement Encabezado(XNamespace ns, string prefijo, string elemento, string esquema, EnvioContabilidad envio)
        => new(ns + elemento,
            new XAttribute(XNamespace.Xmlns + prefijo, ns.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
            new XAttribute(Xsi + "schemaLocation", $"{ns.NamespaceName} {ns.NamespaceName}/{esquema}_1_3.xsd"),
            new XAttribute("Version", "1.3"), new XAttribute("RFC", envio.Rfc.Trim().ToUpperInvariant()),
            new XAttribute("Mes", envio.Mes.ToString("00", CultureInfo.InvariantCulture)),
            new XAttribute("Anio", envio.Anio.ToString("0000", CultureInfo.InvariantCulture)));

    private static XElement ConSolicitud(XElement raiz, SolicitudContabilidad s)
    {
        raiz.Add(new XAttribute("TipoSolicitud", ClaveSolicitud(s.Tipo)));
        if (s.NumOrden is not null) raiz.Add(new XAttribute("NumOrden", s.NumOrden));
        if (s.NumTramite is not null) raiz.Add(new XAttribute("NumTramite", s.NumTramite));
        return raiz;
    }

    private static ArchivoContabilidad Archivo(XElement raiz, EnvioContabilidad envio, string tipo)
    {
        var doc = new XDocument(new XDeclaration("1.0", "UTF-8", null), raiz);
        using var sw = new Utf8Writer();
        // The declaration takes its encoding from the writer, so Utf8Writer makes it say UTF-8
        // instead of StringWriter's UTF-16.
        doc.Save(sw, SaveOptions.DisableFormatting);
        // RFC in upper case, 4-digit year, 2-digit month, then the type, for example RFC + year +
        // "03" + "PL.xml"; NombreZip swaps only the extension.
        string nombre = envio.Rfc.Trim().ToUpperInvariant() + envio.Anio.ToString("0000", CultureInfo.InvariantCulture)
                        + envio.Mes.ToString("00", CultureInfo.InvariantCulture) + tipo + ".xml";
        return new ArchivoContabilidad(sw.ToString(), nombre);
    }

    /// <summary>StringWriter que declara UTF-8 (el XML se escribe así a disco).</summary>
    private sealed class Utf8Writer : StringWriter
    {
        public Utf8Writer() : base(CultureInfo.InvariantCulture) { }
        /// <summary>
        /// Only the encoding reported to XDocument changes; the text stays a .NET string until Zip
        /// encodes it.
        /// </summary>
        public override Encoding Encoding => new UTF8Encoding(false);
    }

    private static Dictionary<string, string> Nombres(IEnumerable<CuentaBalanza> cuentas)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var c in cuentas) d[c.Codigo.Trim()] = c.Nombre.Trim();
        return d;
    }

    private static XElement Comprobante(XName nombre, ComprobanteNacional c)
    {
        var e = new XElement(nombre, new XAttribute("UUID_CFDI", c.Uuid.Trim().ToUpperInvariant()),
            new XAttribute("RFC", c.Rfc.Trim().ToUpperInvariant()), new XAttribute("MontoTotal", Dinero(c.MontoTotal)));
        // Moneda y tipo de cambio solo cuando no es en pesos.
        if (!string.IsNullOrWhiteSpace(c.Moneda) && !c.Moneda!.Trim().Equals("MXN", StringComparison.OrdinalIgnoreCase))
        {
            // MXN, blank or null currency adds neither attribute.
            e.Add(new XAttribute("Moneda", c.Moneda.Trim().ToUpperInvariant()));
            // Up to five decimals with trailing zeros dropped: 17.50000 is written "17.5"; with no
            // TipoCambio only Moneda is added.
            if (c.TipoCambio is decimal tc) e.Add(new XAttribute("TipCamb", tc.ToString("0.#####", CultureInfo.InvariantCulture)));
        }
        return e;
    }

    /// <summary>Identificador único de la póliza: tipo y número (I-15), o su Id si no tiene número.</summary>
    private static string Identificador(PolizaAnexo p)
        => p.Numero is int n && p.Tipo is TipoPoliza t
            ? t.ToString().Substring(0, 1) + "-" + n.ToString(CultureInfo.InvariantCulture) + (p.EnAjuste ? "-A" : "")
            : p.IdPoliza.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Midpoints round away from zero: 2.345 gives "2.35" and -2.345 gives "-2.35", always with a
    /// dot.
    /// </summary>
    private static string Dinero(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero).ToString("0.00", CultureInfo.InvariantCulture);

    private static string Fecha(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    private static string Texto(string? s, int largo)
    {
        var t = (s ?? "").Trim();
        // A blank value becomes "-" so the attribute is never empty.
        if (t.Length == 0) t = "-";
        // The text is cut to largo characters with no marker.
        return t.Length > largo ? t.Substring(0, largo) : t;
    }
}
