using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Xsl;

namespace IxriZo.Core.Contabilidad;

/// <summary>
/// Cadena original del SAT para los XML de Contabilidad Electrónica 1.3 — Anexo 24.
///
/// La hacen las HOJAS XSLT OFICIALES, embebidas en el ensamblado.
/// </summary>
public static class CadenaOriginalContabilidad
{
    /// <summary>Espacio de nombres de la raíz del XML → hoja oficial.</summary>
    private static readonly (string Espacio, string Hoja)[] Hojas =
    [
        ("http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/CatalogoCuentas",   "CatalogoCuentas_1_2.xslt"),
        ("http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/BalanzaComprobacion", "BalanzaComprobacion_1_2.xslt"),
        ("http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/PolizasPeriodo",    "PolizasPeriodo_1_2.xslt"),
        ("http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/AuxiliarCtas",      "AuxiliarCtas_1_2.xslt"),
        ("http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/AuxiliarFolios",    "AuxiliarFolios_1_2.xslt"),
    ];

    /// <summary>
    /// Keyed by sheet file name; the Lazy wrapper keeps GetOrAdd from compiling the same sheet
    /// twice when two threads race.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Lazy<XslCompiledTransform>> Compiladas = new();

    /// <summary>
    /// La cadena original del SAT de un XML de Anexo 24, o "" si no se puede calcular.
    /// <paramref name="motivo"/> dice por qué salió vacío.
    /// </summary>
    public static string Generar(string xml, out string motivo)
    {
        // On success motivo stays empty; an empty result with a non-empty motivo means failure.
        motivo = "";
        if (string.IsNullOrWhiteSpace(xml)) { motivo = "No hay XML del que sacar la cadena original."; return ""; }
        try
        {
            // The root namespace picks the sheet; the document is read twice, once here and once
            // by the transform.
            var ns = EspacioDeLaRaiz(xml);
            // On no match FirstOrDefault gives a default tuple whose Hoja is null, which is what
            // the next line checks.
            var hoja = Hojas.FirstOrDefault(h => h.Espacio == ns).Hoja;
            if (hoja is null) { motivo = $"La raíz del XML no es de un archivo del Anexo 24 1.3 (espacio de nombres «{ns}»)."; return ""; }

            // Se compila UNA vez por hoja y se reusa. XslCompiledTransform ya compilado es
            // thread-safe; el Lazy además colapsa las compilaciones concurrentes de la misma.
            var t = Compiladas.GetOrAdd(hoja, h => new Lazy<XslCompiledTransform>(
                () => Compilar(h), LazyThreadSafetyMode.ExecutionAndPublication)).Value;

            using var lector = XmlReader.Create(new StringReader(xml), new XmlReaderSettings
            {
                // Sin DTD, sin red.
                DtdProcessing = DtdProcessing.Prohibit,
                XmlResolver = null,
            });
            using var escritor = new StringWriter();
            // The XSLT output text is returned as is, with no trimming or re-encoding.
            t.Transform(lector, null, escritor);
            return escritor.ToString();
        }
        catch (Exception ex) when (ex is XmlException or XsltException or InvalidOperationException)
        {
            motivo = "No se pudo calcular la cadena original: " + ex.Message;
            return "";
        }
    }

    private static string EspacioDeLaRaiz(string xml)
    {
        using var lector = XmlReader.Create(new StringReader(xml),
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        // Returns the namespace of the first element, which is the root; a document with no
        // element gives "" and matches no sheet.
        while (lector.Read())
            if (lector.NodeType == XmlNodeType.Element)
                return lector.NamespaceURI;
        return "";
    }

    private static XslCompiledTransform Compilar(string hoja)
    {
        var t = new XslCompiledTransform();
        using var fuente = Recurso(hoja);
        using var lector = XmlReader.Create(fuente,
            new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null },
            // La base hace falta para que el resolutor vea el import como relativo.
            baseUri: "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/hoja/" + hoja);
        // EnableDocumentFunction OFF: la hoja no puede leer URIs arbitrarios.
        // EnableScript OFF: no ejecuta nada.
        t.Load(lector, new XsltSettings(false, false), new ResolutorEmbebido());
        return t;
    }

    /// <summary>
    /// The resource name is the assembly's default namespace plus the folder plus the file name; a
    /// missing resource throws InvalidOperationException, which Generar reports through motivo.
    /// </summary>
    private static Stream Recurso(string archivo) =>
        typeof(CadenaOriginalContabilidad).Assembly
            .GetManifestResourceStream("IxriZo.Core.EsquemasSat." + archivo)
        ?? throw new InvalidOperationException($"No viene embebida la hoja del SAT «{archivo}».");

    /// <summary>
    /// Resuelve el import de «utilerias.xslt» desde el propio ensamblado. Cualquier otra
    /// cosa — la red, el disco — se rechaza aunque la hoja lo pida.
    /// </summary>
    private sealed class ResolutorEmbebido : XmlResolver
    {
        public override object GetEntity(Uri absoluteUri, string role, Type ofObjectToReturn)
        {
            // Matches by the end of the path only, so any host or folder that resolves to
            // utilerias.xslt gets the embedded copy.
            if (absoluteUri.AbsolutePath.EndsWith("/utilerias.xslt", StringComparison.OrdinalIgnoreCase))
                return Recurso("utilerias.xslt");
            throw new XmlException($"La hoja del SAT pidió «{absoluteUri}», que no viene embebida.");
        }
    }
}
