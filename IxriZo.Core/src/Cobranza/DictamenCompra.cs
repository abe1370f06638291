namespace IxriZo.Core.Cobranza;

using IxriZo.Core.Compras;

/// <summary>
/// Dictamen de una referencia tecleada como CRITERIO DE BÚSQUEDA: su calidad, el núcleo que sí
/// se busca, el fragmento literal más largo y el motivo para mostrar.
/// </summary>
public readonly struct DictamenBusqueda
{
    /// <summary>Calidad de la referencia como criterio de búsqueda.</summary>
    public CalidadBusqueda Calidad { get; }

    /// <summary>
    /// La cadena normalizada que se busca. Si termina en al menos tres dígitos, son esos
    /// dígitos. Vacía si no <see cref="Sirve"/>.
    /// </summary>
    public string Nucleo { get; }

    /// <summary>
    /// El tramo más largo de letras y dígitos de la captura, en mayúsculas. Vacío si es
    /// demasiado corto o si no <see cref="Sirve"/>.
    /// </summary>
    public string Fragmento { get; }

    /// <summary>Explicación para el operador.</summary>
    public string Motivo { get; }

    internal DictamenBusqueda(
        CalidadBusqueda calidad, string nucleo, string fragmento, string motivo)
    {
        Calidad = calidad;
        Nucleo = nucleo;
        Fragmento = fragmento;
        Motivo = motivo;
    }

    /// <summary>Sirve para buscar.</summary>
    public bool Sirve => Calidad == CalidadBusqueda.Buena;
}

/// <summary>
/// Buscador de REFERENCIAS de pago. Revisa lo tecleado y compara referencias. También arma la
/// condición SQL de búsqueda, que sólo admite identificadores y parámetros válidos.
/// </summary>
public static class BusquedaReferencia
{
    /// <summary>Caracteres útiles mínimos para buscar.</summary>
    public const int LargoMinimoNucleo = 3;

    /// <summary>
    /// Revisa la referencia tecleada. Descarta la vacía, los rellenos y la demasiado corta; si
    /// sirve, da su núcleo y su fragmento.
    /// </summary>
    public static DictamenBusqueda Revisar(string? termino)
    {
        var texto = (termino ?? string.Empty).Trim();
        if (texto.Length == 0)
            return new DictamenBusqueda(CalidadBusqueda.Vacia, string.Empty, string.Empty,
                "Teclee la referencia que trae el depósito, el cheque o la factura.");
        // Filler values are rejected before length, so a long filler still gets the filler
        // message.
        if (ReferenciaCompra.Calificar(texto) == CalidadReferencia.Relleno)
            return new DictamenBusqueda(CalidadBusqueda.Relleno, string.Empty, string.Empty,
                "«" + texto + "» no es una referencia: es un relleno. Buscarlo devolvería cientos de "
                + "renglones que no dicen nada. Teclee el número que trae el documento.");
        var nucleo = Nucleo(texto);
        if (nucleo.Length < LargoMinimoNucleo)
            return new DictamenBusqueda(CalidadBusqueda.Corta, string.Empty, string.Empty,
                $"«{texto}» es demasiado corto para buscar: coincidiría con casi todas las referencias. "
                + $"Se necesitan al menos {LargoMinimoNucleo} caracteres útiles (letras y dígitos).");
        return new DictamenBusqueda(CalidadBusqueda.Buena, nucleo, Fragmento(texto),
            "Se buscará «" + nucleo + "» dentro de las referencias guardadas.");
    }

    /// <summary>
    /// La referencia normalizada. Si termina en al menos <see cref="LargoMinimoNucleo"/>
    /// dígitos, sólo esos dígitos.
    /// </summary>
    public static string Nucleo(string? termino)
    {
        var normal = CompraDuplicada.NormalizarReferencia(termino);
        if (normal.Length == 0) return string.Empty;
        // Walk back over the trailing digits to find where the numeric suffix starts.
        var inicio = normal.Length;
        while (inicio > 0 && char.IsDigit(normal[inicio - 1])) inicio--;
        if (inicio == normal.Length) return normal;
        var digitos = normal.Substring(inicio);
        // Example: "FAC-00123" normalizes and yields "00123"; a suffix of only two digits keeps
        // the whole string.
        return digitos.Length < LargoMinimoNucleo ? normal : digitos;
    }

    /// <summary>
    /// El tramo más largo de letras y dígitos seguidos, en mayúsculas. Vacío si es más corto
    /// que <see cref="LargoMinimoNucleo"/>.
    /// </summary>
    public static string Fragmento(string? termino)
    {
        var texto = (termino ?? string.Empty).Trim();
        int mejorInicio = -1, mejorLargo = 0, inicio = -1;
        // Going one step past the end closes a run that ends at the last character.
        for (var i = 0; i <= texto.Length; i++)
        {
            if (i < texto.Length && char.IsLetterOrDigit(texto[i]))
            {
                if (inicio < 0) inicio = i;
            }
            else
            {
                // Strict greater-than keeps the first of two runs of equal length.
                if (inicio >= 0 && i - inicio > mejorLargo)
                {
                    mejorInicio = inicio;
                    mejorLargo = i - inicio;
                }
                inicio = -1;
            }
        }
        if (mejorLargo < LargoMinimoNucleo) return string.Empty;
        return texto.Substring(mejorInicio, mejorLargo).ToUpperInvariant();
    }

    /// <summary>
    /// La referencia guardada coincide con la buscada, ya normalizadas las dos. En el modo por
    /// omisión deben ser iguales; en los demás basta con que la guardada la contenga.
    /// </summary>
    public static bool Coincide(string? buscada, string? guardada, ModoBusquedaReferencia modo)
    {
        var b = CompraDuplicada.NormalizarReferencia(buscada);
        var g = CompraDuplicada.NormalizarReferencia(guardada);
        if (b.Length == 0 || g.Length == 0) return false;
        // Any mode other than the default matches by containment; only the default needs equality.
        if (modo != default) return g.Contains(b, StringComparison.Ordinal);
        return b == g;
    }

    /// <summary>
    /// Condición SQL que busca el núcleo en la columna sin separadores y, si se da, el fragmento
    /// en la columna tal cual. Los valores viajan sólo como parámetros. Si la columna o el
    /// parámetro no son válidos, se devuelve una condición que no trae nada.
    /// </summary>
    public static string CondicionSql(string? alias, string columna, string parametroNucleo,
        string? parametroFragmento = null)
    {
        // Identifiers and parameter names are concatenated into the SQL, so only validated names
        // go in; on failure the condition matches no rows.
        if (!EsIdentificador(columna) || !EsParametro(parametroNucleo)) return "1 = 0";
        // An invalid alias is silently dropped, not rejected, and the column stays unqualified.
        var prefijo = string.IsNullOrWhiteSpace(alias)
            ? string.Empty
            : EsIdentificador(alias) ? alias.Trim() + "." : string.Empty;
        var columnaSql = "UPPER(ISNULL(" + prefijo + columna.Trim() + ", ''))";
        var sinSeparadores = columnaSql;
        // Stripping these separators on the column side lets a saved "A-12/3" match the kernel
        // "A123"; the kernel value is expected to have them stripped in the same way.
        foreach (var separador in new[] { " ", "-", "_", ".", "/", "#", ",", ":" })
            sinSeparadores = $"REPLACE({sinSeparadores}, '{separador}', '')";
        var condicion = sinSeparadores + " LIKE '%' + " + parametroNucleo.Trim() + " + '%'";
        // An invalid fragment parameter is ignored and the kernel condition stays alone.
        if (parametroFragmento is not null && EsParametro(parametroFragmento))
            condicion = $"({condicion} OR {columnaSql} LIKE '%' + {parametroFragmento.Trim()} + '%')";
        return condicion;
    }

    private static bool EsIdentificador(string? s)
    {
        var t = (s ?? string.Empty).Trim();
        // 128 is the SQL Server limit on identifier length.
        if (t.Length == 0 || t.Length > 128) return false;
        if (!char.IsLetter(t[0]) && t[0] != '_') return false;
        foreach (var c in t)
            if (!char.IsLetterOrDigit(c) && c != '_') return false;
        return true;
    }

    private static bool EsParametro(string? s)
    {
        var t = (s ?? string.Empty).Trim();
        return t.Length >= 2 && t[0] == '@' && EsIdentificador(t.Substring(1));
    }

    /// <summary>La referencia guardada tal como se muestra.</summary>
    public static string ParaMostrar(string? guardada) => (guardada ?? string.Empty).Trim();

    /// <summary>
    /// Aviso para la búsqueda por contenido: cuántos resultados no son coincidencias exactas.
    /// </summary>
    public static string AvisoDeModo(ModoBusquedaReferencia modo, int exactas, int total)
    {
        if (modo != ModoBusquedaReferencia.Contiene) return string.Empty;
        // Nothing is shown when every result matches exactly, or when the counts are inconsistent.
        if (total <= exactas) return string.Empty;
        var parciales = total - exactas;
        if (parciales == 1)
            return "1 de los resultados solo CONTIENE lo que buscó: puede ser otra referencia.";
        return $"{parciales} de los resultados solo CONTIENEN lo que buscó: pueden ser otras referencias.";
    }
}
