/*
 * Splits Markdown-style help text into sections. A "# " line starts a chapter, and a "## " line
 * starts a titled section. The lines in between build up in a buffer until the local Cerrar turns
 * them into a SeccionAyuda, pulling the "Dónde está:", "Permiso:" and "Abrir:" values out of the
 * body. The multi-file overload joins each file's sections in input order.
 */
namespace IxriZo.Core.Ayuda;

public sealed class SeccionAyuda
{
    public string Archivo { get; set; } = "";
    public string Capitulo { get; set; } = "";
    public string Titulo { get; set; } = "";
    public string Cuerpo { get; set; } = "";
    public string DondeEsta { get; set; } = "";
    public string Permiso { get; set; } = "";
    public string Abrir { get; set; } = "";
}

public sealed class ResultadoAyuda
{
    public SeccionAyuda Seccion { get; set; } = new();
    public int Puntaje { get; set; }
    public List<string> Coincidencias { get; set; } = new();
    public bool EsDebil { get; set; }
}

public static class AyudaIndice
{
    public static List<SeccionAyuda> Parsear(string archivo, string contenido)
    {
        var secciones = new List<SeccionAyuda>();
        if (string.IsNullOrWhiteSpace(contenido)) return secciones;

        var lineas = contenido.Replace("\r\n", "\n").Split('\n');
        string capitulo = "";
        string tituloActual = "";
        var buffer = new List<string>();

        // Cerrar reads the current capitulo and tituloActual, so it must run before a heading
        // changes them. A buffer that is empty or only whitespace adds no section.
        void Cerrar()
        {
            if (buffer.Count == 0) return;
            var cuerpo = string.Join("\n", buffer).Trim();
            if (cuerpo.Length == 0) { buffer.Clear(); return; }
            secciones.Add(new SeccionAyuda
            {
                Archivo = archivo,
                Capitulo = capitulo,
                Titulo = tituloActual.Length > 0 ? tituloActual : capitulo,
                Cuerpo = cuerpo,
                DondeEsta = LeerEtiqueta(cuerpo, "Dónde está:"),
                Permiso = LeerEtiqueta(cuerpo, "Permiso:"),
                Abrir = LimpiarCodigo(LeerEtiqueta(cuerpo, "Abrir:")),
            });
            buffer.Clear();
        }

        foreach (var raw in lineas)
        {
            var l = raw.TrimEnd();
            // The "# " line is not buffered, so text between a chapter heading and its first "## "
            // becomes a section titled with the chapter name.
            if (l.StartsWith("# ", StringComparison.Ordinal))
            {
                Cerrar();
                capitulo = l.Substring(2).Trim();
                tituloActual = "";
                continue;
            }
            if (l.StartsWith("## ", StringComparison.Ordinal))
            {
                Cerrar();
                tituloActual = l.Substring(3).Trim();
                // The "## " line stays in the buffer, so the section title also opens Cuerpo.
                buffer.Add(l);
                continue;
            }
            buffer.Add(l);
        }
        Cerrar();
        return secciones;
    }

    public static List<SeccionAyuda> Parsear(IEnumerable<(string archivo, string contenido)> archivos)
    {
        var salida = new List<SeccionAyuda>();
        foreach (var (archivo, contenido) in archivos)
            salida.AddRange(Parsear(archivo, contenido));
        return salida;
    }

    /// <summary>
    /// Removes backticks and bold markers, e.g. "`Ventas`" becomes "Ventas".
    /// </summary>
    private static string LimpiarCodigo(string s) => (s ?? "").Replace("`", "").Replace("**", "").Trim();

    /// <summary>
    /// Takes the first line that starts with the label, ignoring case, after bold markers are
    /// removed. For example, "**Permiso:** Admin" gives "Admin". Returns "" when no line matches.
    /// </summary>
    private static string LeerEtiqueta(string cuerpo, string etiqueta)
    {
        foreach (var ln in cuerpo.Split('\n'))
        {
            var l = ln.Replace("**", "").Trim();
            if (l.StartsWith(etiqueta, StringComparison.OrdinalIgnoreCase))
                return l.Substring(etiqueta.Length).Trim();
        }
        return "";
    }
}
