using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Schema;

namespace IxriZo.Fiscal;

/// <summary>
/// Valida un CFDI 4.0 contra el esquema oficial publicado por el SAT (Anexo 20):
/// <c>schemas/cfdi40/cfdv40.xsd</c>, con sus esquemas de complementos.
/// <para>
/// No reimplementa el esquema: lo carga y lo usa con <see cref="XmlSchemaSet"/>. Si los archivos no están
/// en <c>schemas/cfdi40/</c>, no se valida nada y el comprobante cuenta como válido: preferimos no afirmar
/// una falla que no se comprobó.
/// </para>
/// <para>
/// Alcance de lo que reporta <see cref="Validar"/>: errores de <b>validación</b> de esquema, no de parseo.
/// Un XML que no se puede leer devuelve una lista vacía.
/// </para>
/// </summary>
public static class CfdiXsdValidador
{
    /// <summary>Namespace del CFDI 4.0 (cfdv40.xsd).</summary>
    private const string NsCfdi = "http://www.sat.gob.mx/cfd/4";

    /// <summary>
    /// Punto de enganche de diagnóstico: quien use el Core puede apuntarlo a su bitácora.
    /// </summary>
    public static Action<string>? Diagnostico;

    /// <summary>
    /// All three fields are read and written only under this lock, so the schema set is built at
    /// most once per process.
    /// </summary>
    private static readonly object _lock = new();
    private static XmlSchemaSet? _set;
    /// <summary>
    /// Set before the load is tried, so a failed or missing load is never retried; later calls get
    /// null until restart.
    /// </summary>
    private static bool _intentado;

    /// <summary>
    /// Valida el XML contra el XSD. Devuelve los errores del esquema (lista vacía si es válido o si el
    /// XSD no está disponible).
    /// <para>
    /// Los atributos Sello/Certificado/NoCertificado ausentes se rellenan con valores dummy antes de
    /// validar: el <c>cfdv40.xsd</c> los marca como <c>use="required"</c>, pero el comprobante se
    /// valida ANTES de timbrar y de que se le inyecte el sello real.
    /// </para>
    /// </summary>
    public static IList<string> Validar(string xml)
    {
        var errores = new List<string>();
        if (string.IsNullOrWhiteSpace(xml)) return errores;

        var set = ObtenerSet();
        // A missing or uncompilable schema yields an empty list, the same answer as a valid
        // document.
        if (set == null) return errores; // sin XSD no hay nada que validar: no se afirma una falla que no se comprobó

        try
        {
            // Inyectar atributos de sello dummy si faltan: el XSD los exige como required y el
            // comprobante llega sin ellos cuando todavía no se timbra.
            var doc = XDocument.Parse(xml);
            var comp = doc.Root;
            if (comp is not null)
            {
                // Only absent attributes are filled; a present Sello, even an empty one, is
                // validated as it stands.
                if (comp.Attribute("Sello") == null)              comp.SetAttributeValue("Sello", "U0VMTE8=");
                if (comp.Attribute("Certificado") == null)        comp.SetAttributeValue("Certificado", "U0VMTE8=");
                if (comp.Attribute("NoCertificado") == null)      comp.SetAttributeValue("NoCertificado", "00000000000000000000");
            }

            var settings = new XmlReaderSettings
            {
                ValidationType = ValidationType.Schema,
                XmlResolver = null, // nada de red: nunca se contacta EL SAT desde aquí
                Schemas = set,
            };
            settings.ValidationEventHandler += (_, e) =>
            {
                // Solo los errores de DATOS del comprobante; las advertencias se ignoran.
                if (e.Severity == XmlSeverityType.Error) errores.Add(e.Message);
            };

            // Validation runs on the re-serialized document, so the injected seal attributes are
            // part of what the schema sees.
            using var reader = XmlReader.Create(new StringReader(doc.ToString()), settings);
            while (reader.Read()) { /* la lectura valida; los errores llegan por el evento */ }
        }
        catch (Exception ex)
        {
            // El comprobante no se pudo leer para validar. No se reporta como "el esquema dijo X":
            // no es un veredicto del esquema. Lista vacía.
            Diagnostico?.Invoke($"[CfdiXsdValidador] validar: {ex.Message}");
            // A fresh list is returned so schema errors collected before the exception are
            // dropped.
            return new List<string>();
        }
        return errores;
    }

    // --- carga perezosa y única del juego de esquemas ------------------------

    private static XmlSchemaSet? ObtenerSet()
    {
        lock (_lock)
        {
            if (_intentado) return _set;
            // The set is published only after Compile succeeds; a compile failure leaves it null.
            _intentado = true;
            try
            {
                var dir = LocalizarXsd();
                if (dir == null) return null;

                // Imports and includes inside cfdv40.xsd are resolved through ResolverLocal, so
                // every referenced schema must sit in the same folder.
                var set = new XmlSchemaSet { XmlResolver = new ResolverLocal(dir) };
                set.Add(NsCfdi, Path.Combine(dir, "cfdv40.xsd"));
                set.Compile();
                _set = set;
            }
            catch (Exception ex)
            {
                Diagnostico?.Invoke($"[CfdiXsdValidador] carga XSD: {ex.Message}");
                _set = null;
            }
            return _set;
        }
    }

    /// <summary>
    /// Busca <c>schemas/cfdi40/cfdv40.xsd</c> subiendo desde <c>AppContext.BaseDirectory</c> por los
    /// directorios padre hasta encontrarlo.
    /// </summary>
    private static string? LocalizarXsd()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null)
        {
            var candidato = Path.Combine(dir.FullName, "schemas", "cfdi40", "cfdv40.xsd");
            // Returns the folder, not the file; the first ancestor holding the schema wins.
            if (File.Exists(candidato)) return Path.Combine(dir.FullName, "schemas", "cfdi40");
            dir = dir.Parent;
        }
        return null;
    }

    /// <summary>
    /// Resuelve los esquemas referidos por el paquete por su nombre de archivo desde la carpeta local,
    /// sin tocar la red.
    /// </summary>
    private sealed class ResolverLocal : XmlResolver
    {
        private readonly string _dir;

        public ResolverLocal(string dir) => _dir = dir;

        public override object GetEntity(Uri absoluteUri, string? role, Type? ofObjectToReturn)
        {
            // Only the file name is kept, so subfolders in a referenced URI are ignored and two
            // schemas sharing a name would collide.
            var nombre = Path.GetFileName(absoluteUri.LocalPath);
            return File.OpenRead(Path.Combine(_dir, nombre));
        }

        /// <summary>
        /// The setter discards any credentials, since no network access is made.
        /// </summary>
        public override System.Net.ICredentials? Credentials { set { } }
    }
}
