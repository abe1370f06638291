using System.Text;

namespace IxriZo.Core.Impresion;

/// <summary>Un renglón del encabezado o del pie, sin saber aún qué fuente se le aplica.</summary>
/// <param name="Texto">El renglón ya envuelto al ancho de columnas.</param>
/// <param name="Negrita">Si va con el nombre del establecimiento.</param>
public sealed record LineaEncabezado(string Texto, bool Negrita = false);

/// <summary>
/// Los datos fiscales del establecimiento para un documento impreso. Valor puro: la lectura vive fuera
/// de Core y lo que llega acá ya trae el régimen resuelto a su descripción.
/// </summary>
public sealed record EmisorTicket(
    string RazonSocial = "",
    string NombreComercial = "",
    string Rfc = "",
    string RegimenClave = "",
    string RegimenDescripcion = "",
    string LugarExpedicion = "",
    string DomicilioExpedicion = "",
    string Direccion = "",
    string Telefono = "",
    string Correo = "",
    string Leyenda = "");

/// <summary>
/// Encabezado y pie de los documentos impresos: los datos fiscales del establecimiento arriba y la
/// leyenda, con la firma de la versión, abajo.
/// </summary>
public static class EncabezadoTicket
{
    /// <summary>Etiqueta del renglón del RFC.</summary>
    public const string EtiquetaRfc = "RFC: ";

    /// <summary>Etiqueta del renglón del régimen fiscal.</summary>
    public const string EtiquetaRegimen = "Régimen: ";

    /// <summary>Etiqueta del renglón del lugar de expedición.</summary>
    public const string EtiquetaExpedicion = "Expedido en: ";

    /// <summary>Etiqueta del teléfono.</summary>
    public const string EtiquetaTelefono = "Tel: ";

    /// <summary>Columnas de una térmica de 80 mm.</summary>
    public const int ColumnasPorOmision = 40;

    /// <summary>
    /// Los renglones del encabezado, envueltos al ancho de <paramref name="columnas"/>, sin los vacíos.
    /// </summary>
    public static IReadOnlyList<LineaEncabezado> Componer(EmisorTicket? emisor, int columnas)
    {
        // The list is always returned, even when empty, so callers never receive null.
        List<LineaEncabezado> renglones = new();
        if (emisor is null) return renglones;
        // A zero or negative width falls back to 40 columns rather than wrapping at every
        // character.
        if (columnas < 1) columnas = ColumnasPorOmision;

        // La marca va primero, sola y en negrita; la razón social debajo, solo si la marca no la dice ya.
        (string marca, string razon) = Titular(emisor);
        // Only the brand lines are bold; Titulo and Cuerpo split the header on that flag.
        Agregar(renglones, marca, columnas, negrita: true);
        Agregar(renglones, razon, columnas);

        Agregar(renglones, Etiquetar(EtiquetaRfc, emisor.Rfc), columnas);
        // The regime text is measured against the same width it will be wrapped to, so the short
        // form is chosen before wrapping.
        Agregar(renglones, TextoRegimen(emisor, columnas), columnas);
        Agregar(renglones, emisor.Direccion, columnas);
        Agregar(renglones, Etiquetar(EtiquetaTelefono, emisor.Telefono), columnas);
        Agregar(renglones, emisor.Correo, columnas);

        // El lugar de expedición va aparte, solo si la dirección no lo dice ya.
        string expedido = string.IsNullOrWhiteSpace(emisor.DomicilioExpedicion) ? emisor.LugarExpedicion : emisor.DomicilioExpedicion;
        // An empty place counts as already stated, so no "Expedido en" block is added for it.
        if (!YaLoDice(emisor.Direccion, expedido))
            AgregarBloque(renglones, Etiquetar(EtiquetaExpedicion, expedido), columnas);

        // The legend is its own block, so a blank line separates it from the fiscal data above
        // when there is any.
        AgregarBloque(renglones, emisor.Leyenda, columnas);
        return renglones;
    }

    /// <summary>El pie: la leyenda del establecimiento.</summary>
    public static IReadOnlyList<LineaEncabezado> Pie(string? leyenda, int columnas) => Pie(leyenda, columnas, null);

    /// <summary>
    /// El pie con la firma de la versión detrás de la leyenda, salvo que la leyenda ya la traiga.
    /// </summary>
    public static IReadOnlyList<LineaEncabezado> Pie(string? leyenda, int columnas, string? version)
        => Pie(leyenda, columnas, version, ascii: false);

    /// <summary>Igual que <see cref="Pie(string?, int, string?)"/>, con la firma en ASCII puro cuando
    /// <paramref name="ascii"/> es <c>true</c>, para las impresoras que no imprimen bien los caracteres
    /// fuera de ASCII.</summary>
    public static IReadOnlyList<LineaEncabezado> Pie(string? leyenda, int columnas, string? version, bool ascii)
    {
        List<LineaEncabezado> renglones = new();
        // Unlike the header, the footer starts with no lines, so a blank legend gives a signature
        // with no separator.
        if (columnas < 1) columnas = ColumnasPorOmision;

        Agregar(renglones, leyenda, columnas);
        // The signature is skipped when the legend already carries it, so it never prints twice.
        if (!string.IsNullOrWhiteSpace(version) && !FirmaProducto.YaLaTrae(leyenda))
            foreach (string linea in FirmaProducto.Lineas(version, columnas, ascii))
                renglones.Add(new LineaEncabezado(linea));
        return renglones;
    }

    /// <summary>Los renglones del encabezado como texto corrido.</summary>
    public static string ComponerTexto(EmisorTicket? emisor, int columnas) => Unir(Componer(emisor, columnas));

    /// <summary>Los renglones en negrita del encabezado, en su orden.</summary>
    public static IReadOnlyList<LineaEncabezado> Titulo(EmisorTicket? emisor, int columnas)
    {
        List<LineaEncabezado> titulo = new();
        foreach (LineaEncabezado linea in Componer(emisor, columnas))
            if (linea.Negrita) titulo.Add(linea);
        return titulo;
    }

    /// <summary>Los renglones del encabezado sin los del título.</summary>
    public static IReadOnlyList<LineaEncabezado> Cuerpo(EmisorTicket? emisor, int columnas)
    {
        List<LineaEncabezado> cuerpo = new();
        foreach (LineaEncabezado linea in Componer(emisor, columnas))
            if (!linea.Negrita) cuerpo.Add(linea);
        return cuerpo;
    }

    /// <summary>Los renglones del título en texto corrido.</summary>
    public static string TituloTexto(EmisorTicket? emisor, int columnas) => Unir(Titulo(emisor, columnas));

    /// <summary>Los renglones del cuerpo en texto corrido.</summary>
    public static string CuerpoTexto(EmisorTicket? emisor, int columnas) => Unir(Cuerpo(emisor, columnas));

    /// <summary>El pie como texto corrido.</summary>
    public static string PieTexto(string? leyenda, int columnas) => Unir(Pie(leyenda, columnas));

    /// <summary>El pie como texto corrido, con la versión.</summary>
    public static string PieTexto(string? leyenda, int columnas, string? version) => Unir(Pie(leyenda, columnas, version));

    /// <summary>«Régimen: clave - descripción», o solo la clave si no cabe en las columnas.</summary>
    public static string TextoRegimen(EmisorTicket? emisor, int columnas)
    {
        // Without a regime key nothing is printed, even when a description is present.
        string clave = (emisor?.RegimenClave ?? string.Empty).Trim();
        if (clave.Length == 0) return string.Empty;

        string descripcion = (emisor?.RegimenDescripcion ?? string.Empty).Trim();
        if (descripcion.Length > 0)
        {
            string completo = EtiquetaRegimen + clave + " - " + descripcion;
            // E.g. "Régimen: 601 - General de Ley Personas Morales" is 47 characters, which
            // exceeds 40, so only "Régimen: 601" is printed.
            if (completo.Length <= columnas) return completo;
        }
        return EtiquetaRegimen + clave;
    }

    /// <summary>El titular del documento: la marca (el nombre comercial o, sin él, la razón social) y la
    /// razón social, vacía si la marca ya la dice.</summary>
    public static (string Marca, string Razon) Titular(EmisorTicket? emisor)
    {
        if (emisor is null) return (string.Empty, string.Empty);
        // The brand check uses IsNullOrWhiteSpace, so a name made only of spaces falls back to the
        // legal name.
        string marca = string.IsNullOrWhiteSpace(emisor.NombreComercial) ? emisor.RazonSocial ?? string.Empty : emisor.NombreComercial;
        // When the brand comes from the legal name it always contains it, so the legal name is not
        // printed twice.
        string razon = YaLoDice(marca, emisor.RazonSocial) ? string.Empty : emisor.RazonSocial ?? string.Empty;
        return (marca.Trim(), razon.Trim());
    }

    /// <summary>true si <paramref name="domicilio"/> ya contiene <paramref name="lugar"/>, comparando solo
    /// letras y dígitos sin reparar en mayúsculas; un lugar vacío se da por dicho.</summary>
    public static bool YaLoDice(string? domicilio, string? lugar)
    {
        string buscado = Normalizar(lugar);
        // An empty place counts as contained, so callers add nothing for it.
        if (buscado.Length == 0) return true;
        string dicho = Normalizar(domicilio);
        // Comparing only letters and digits lets "Av. Juárez 10, Centro" match "JUAREZ 10 CENTRO"
        // regardless of punctuation and spacing.
        return dicho.Length > 0 && dicho.Contains(buscado, StringComparison.Ordinal);
    }

    /// <summary>Un bloque aparte: si ya hay algo arriba, un renglón en blanco lo separa.</summary>
    private static void AgregarBloque(List<LineaEncabezado> destino, string? texto, int columnas)
    {
        if (string.IsNullOrWhiteSpace(texto)) return;
        // The separator is an empty line added directly, bypassing Agregar, which would drop it.
        if (destino.Count > 0) destino.Add(new LineaEncabezado(string.Empty));  // separador
        Agregar(destino, texto, columnas);
    }

    /// <summary>
    /// Envuelve <paramref name="texto"/> al ancho de columnas y agrega los renglones que no quedan vacíos.
    /// </summary>
    private static void Agregar(List<LineaEncabezado> destino, string? texto, int columnas,
        bool negrita = false)
    {
        if (string.IsNullOrWhiteSpace(texto)) return;
        // The text is trimmed before wrapping so that leading spaces do not produce an empty first
        // line.
        foreach (string envuelto in TicketTexto.Envolver(texto.Trim(), columnas))
            if (envuelto.Length > 0) destino.Add(new LineaEncabezado(envuelto, negrita));
    }

    private static string Etiquetar(string etiqueta, string? valor)
    {
        string v = (valor ?? string.Empty).Trim();
        return v.Length == 0 ? string.Empty : etiqueta + v;
    }

    private static string Unir(IReadOnlyList<LineaEncabezado> renglones)
    {
        List<string> textos = new(renglones.Count);
        foreach (LineaEncabezado linea in renglones) textos.Add(linea.Texto);
        // Environment.NewLine makes the joined text follow the host platform's line ending.
        return string.Join(Environment.NewLine, textos);
    }

    private static string Normalizar(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return string.Empty;
        StringBuilder sb = new(s.Length);
        foreach (char c in s)
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
        return sb.ToString();
    }
}
