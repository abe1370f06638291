using System.Xml;
using System.Xml.Schema;

namespace IxriZo.Core.Contabilidad;

/// <summary>Los esquemas oficiales de la contabilidad electrónica (versión 1.3).
///
/// Viven EMBEBIDOS como recursos del ensamblado y se cargan sin resolver nada por la red.
///
/// No cubren lo que un XSD no valida, como la coherencia entre documentos (balanza ↔ catálogo ↔
/// pólizas).</summary>
public static class EsquemasContabilidadElectronica
{
    /// <summary>Base de las ubicaciones del esquema.</summary>
    public const string Base = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3";

    /// <summary>Espacio de nombres de cada xs:schema, y su archivo embebido.</summary>
    private static readonly (string Ns, string Archivo)[] Esquemas =
    {
        ("http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/CatalogosParaEsqContE",
         "CatalogosParaEsqContE.xsd"),
        ("http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/CatalogoCuentas", "CatalogoCuentas_1_3.xsd"),
        ("http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/BalanzaComprobacion",
         "BalanzaComprobacion_1_3.xsd"),
        ("http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/PolizasPeriodo", "PolizasPeriodo_1_3.xsd"),
        ("http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/AuxiliarCtas", "AuxiliarCtas_1_3.xsd"),
        ("http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/AuxiliarFolios", "AuxiliarFolios_1_3.xsd"),
    };

    /// <summary>Los espacios de nombres de cada archivo.</summary>
    public const string NsCatalogo = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/CatalogoCuentas";
    public const string NsBalanza = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/BalanzaComprobacion";
    public const string NsPolizas = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/PolizasPeriodo";
    public const string NsAuxiliarCuentas = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/AuxiliarCtas";
    public const string NsAuxiliarFolios = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/AuxiliarFolios";

    /// <summary>El espacio de los catálogos que no son de cuentas.</summary>
    public const string NsTipos = "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/CatalogosParaEsqContE";

    /// <summary>La ubicación de un esquema embebido: su espacio de nombres y la ruta de su archivo.</summary>
    public static string UbicacionEsquema(string ns)
    {
        var e = Esquemas.FirstOrDefault(x => x.Ns == ns);
        // An unknown namespace leaves the tuple at its default, with a null Archivo. For a known
        // namespace the result is "ns ns/file", the namespace-and-location pair format of
        // xsi:schemaLocation.
        return e.Archivo == null ? throw new ArgumentException($"No hay esquema del Anexo 24 para «{ns}».", nameof(ns))
            : $"{ns} {ns}/{e.Archivo}";
    }

    /// <summary>
    /// Codes are upper-cased before the ordinal lookup, so "usd" matches "USD"; null or blank is
    /// always false.
    /// </summary>
    public static bool MonedaEnCatalogo(string? moneda)
        => !string.IsNullOrWhiteSpace(moneda) && Monedas.Value.Contains(moneda!.Trim().ToUpperInvariant());

    private static XmlSchemaSet Cargar()
    {
        // A null resolver keeps xs:include/xs:import from fetching anything. All files must
        // already be in the set before Compile can resolve cross-references such as c_Moneda.
        var set = new XmlSchemaSet { XmlResolver = null };
        var asm = typeof(EsquemasContabilidadElectronica).Assembly;
        foreach (var (ns, archivo) in Esquemas)
        {
            // The resource name is the default namespace plus folder plus file name, and it must
            // match how the build embeds the XSDs.
            var recurso = "IxriZo.Core.EsquemasSat." + archivo;
            using var s = asm.GetManifestResourceStream(recurso)
                ?? throw new InvalidOperationException($"No viene embebido el esquema del SAT «{archivo}».");
            using var r = XmlReader.Create(s, new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            set.Add(ns, r);
        }
        // Compile throws if any schema is inconsistent, and the Lazy then rethrows on each access,
        // so a broken resource breaks every validation.
        set.Compile();
        return set;
    }

    /// <summary>Las monedas del catálogo c_Moneda de los esquemas.</summary>
    private static readonly Lazy<HashSet<string>> Monedas = new(() =>
    {
        var monedas = new HashSet<string>(StringComparer.Ordinal);
        var tipo = Conjunto.Value.GlobalTypes[new XmlQualifiedName("c_Moneda",
            "http://www.sat.gob.mx/esquemas/ContabilidadE/1_3/CatalogosParaEsqContE")] as XmlSchemaSimpleType;
        // If c_Moneda is missing or not an enumeration restriction, the set stays empty and every
        // currency is reported as not in the catalogue.
        if (tipo?.Content is XmlSchemaSimpleTypeRestriction r)
            foreach (var facet in r.Facets)
                if (facet is XmlSchemaEnumerationFacet { Value: { } v })
                    monedas.Add(v);
        return monedas;
    });

    /// <summary>
    /// This is thread-safe by default and compiles once per process on first use by Validar or
    /// MonedaEnCatalogo.
    /// </summary>
    private static readonly Lazy<XmlSchemaSet> Conjunto = new(Cargar);

    /// <summary>Errores de esquema del XML (lista vacía = válido). Rechaza DTD y reporta también las
    /// advertencias.</summary>
    public static IReadOnlyList<string> Validar(string xml)
    {
        var errores = new List<string>();
        if (string.IsNullOrWhiteSpace(xml)) { errores.Add("No hay XML que validar."); return errores; }

        var settings = new XmlReaderSettings
        {
            ValidationType = ValidationType.Schema,
            Schemas = Conjunto.Value,
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            ValidationFlags = XmlSchemaValidationFlags.ReportValidationWarnings,
        };
        // Errors and warnings share the list, so any warning also makes the XML count as invalid
        // to callers testing for an empty list.
        settings.ValidationEventHandler += (_, e) =>
            errores.Add($"renglón {e.Exception?.LineNumber}, posición {e.Exception?.LinePosition}: {e.Message}");

        // Malformed XML raises XmlException from either reader and ends validation there; errors
        // already collected are kept.
        try
        {
            // La raíz ANTES de validar: si no es de un archivo del Anexo 24, el error del esquema no
            // explicaría nada.
            using (var pre = XmlReader.Create(new StringReader(xml),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null }))
            {
                // The first element read is the root; comments, the declaration and whitespace
                // before it are skipped.
                while (pre.Read() && pre.NodeType != XmlNodeType.Element) { }
                if (pre.NodeType != XmlNodeType.Element) { errores.Add("El XML no tiene elemento raíz."); return errores; }
                // NsTipos is excluded because it only holds the catalogues and is never the root
                // of a file that is delivered.
                if (!Esquemas.Any(x => x.Ns == pre.NamespaceURI && x.Ns != NsTipos))
                    errores.Add($"La raíz «{pre.Name}» no es de un archivo del Anexo 24 1.3 (espacio de nombres «{pre.NamespaceURI}»).");
                else using (var r = XmlReader.Create(new StringReader(xml), settings))
                        while (r.Read()) { }
            }
        }
        catch (XmlException ex)
        {
            errores.Add($"El XML no se puede leer (renglón {ex.LineNumber}, posición {ex.LinePosition}): {ex.Message}");
        }
        return errores;
    }
}
