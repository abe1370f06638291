using System.Text.RegularExpressions;

namespace IxriZo.Core.Security;

/// <summary>
/// Revisor de los nombres y las descripciones de permisos: detecta mayúsculas de énfasis, signos de
/// exclamación, palabras coloquiales, palabras sin acento y jerga fuera de paréntesis.
/// </summary>
public static class TextoPermiso {
    /// <summary>Largo máximo del texto de un permiso.</summary>
    public const int LargoMaximo = 120;

    /// <summary>Palabras coloquiales que no se admiten.</summary>
    public static readonly IReadOnlyList<string> Coloquiales = new[]
    {
        "tú", "tu", "tus", "puedes", "quieres", "me", "mi", "mis", "nos", "nuestro", "nuestra",
        "ok", "etc", "cosa", "cosas", "checar",
    };

    /// <summary>Palabras que dicen algo, pero sin su acento.</summary>
    public static readonly IReadOnlyList<string> SinAcento = new[]
    {
        "cotizacion", "facturacion", "devolucion", "credito", "codigo", "articulo", "articulos",
        "busqueda", "electronica", "configuracion", "informacion",
        "operacion", "autorizacion", "comision", "produccion", "nomina", "nominas", "lavanderia",
        "almacen", "catalogo", "catalogos", "numero", "minimo", "maximo", "categoria", "categorias",
        "modulo", "modulos", "recepcion", "ubicacion", "eliminacion", "cancelacion", "sesion",
        "contrasena", "bascula", "basculas", "poliza", "polizas",
    };

    /// <summary>Siglas y términos técnicos que solo se admiten entre paréntesis.</summary>
    public static readonly IReadOnlyList<string> JergaFueraDeParentesis = new[]
    {
        "MRP", "escandallo", "escandallos", "Anexo 24", "DIOT", "KDS", "REP", "PLU",
    };

    /// <summary>Siglas que sí van en mayúsculas: no son «mayúsculas de énfasis».</summary>
    private static readonly HashSet<string> SiglasPermitidas = new(StringComparer.Ordinal)
    {
        "CFDI", "IEPS", "IMSS",
    };

    /// <summary>Lista de problemas (vacía si el texto pasa).</summary>
    public static IReadOnlyList<string> Problemas(string? texto)
    {
        var problemas = new List<string>();
        var valor = texto ?? string.Empty;
        // Text that is null, empty or only spaces gets the single problem «vacío» and no other
        // checks run. That is also what makes valor[0] below safe to read.
        if (valor.Trim().Length == 0)
        {
            problemas.Add("vacío");
            return problemas;
        }

        // Compares against the trimmed copy, so a leading space also fails the capital-letter
        // check on the next line.
        if (valor != valor.Trim()) problemas.Add("espacios al inicio o al final");
        if (valor.Length > LargoMaximo) problemas.Add($"más de {LargoMaximo} caracteres");
        // Only the first character is looked at. A text starting with a digit or a quote mark is
        // flagged too.
        if (!char.IsUpper(valor[0])) problemas.Add("no empieza con mayúscula");
        if (valor.EndsWith(".", StringComparison.Ordinal)) problemas.Add("punto final");
        if (valor.Contains(':')) problemas.Add("dos puntos");
        if (valor.IndexOfAny(new[] { '¡', '!', '¿', '?' }) >= 0) problemas.Add("signos de exclamación o interrogación");

        // La jerga técnica sí se admite, pero entre paréntesis; el paréntesis va fuera del análisis.
        var sinParentesis = Regex.Replace(valor, @"\([^)]*\)", string.Empty);

        // Mayúsculas de énfasis: cuatro letras o más, fuera de siglas reconocidas.
        foreach (Match m in Regex.Matches(sinParentesis, @"\b[A-ZÁÉÍÓÚÑ]{4,}\b"))
            if (!SiglasPermitidas.Contains(m.Value))
                problemas.Add($"mayúsculas de énfasis «{m.Value}»");

        // Words come from the whole text, including inside parentheses, after lowercasing. The set
        // means a repeated word is reported once.
        var palabras = new HashSet<string>(
            Regex.Matches(valor.ToLowerInvariant(), @"[a-záéíóúñü]+").Select(m => m.Value),
            StringComparer.Ordinal);

        // Problems come out in the order of the lists, not in the order the words appear in the
        // text.
        foreach (var coloquial in Coloquiales)
            if (palabras.Contains(coloquial))
                problemas.Add($"coloquial «{coloquial}»");

        foreach (var sinAcento in SinAcento)
            if (palabras.Contains(sinAcento))
                problemas.Add($"sin acento «{sinAcento}»");

        // This matching is case-sensitive and runs on the text without parentheses, so «(KDS)»
        // passes and a lowercase «kds» is not flagged.
        foreach (var jerga in JergaFueraDeParentesis)
        {
            // Escaping keeps entries with spaces or symbols literal, and \b makes «Anexo 24» match
            // only as whole words.
            var patron = @"\b" + Regex.Escape(jerga) + @"\b";
            if (Regex.IsMatch(sinParentesis, patron))
                problemas.Add($"término técnico fuera de paréntesis «{jerga}»");
        }

        return problemas;
    }
}
