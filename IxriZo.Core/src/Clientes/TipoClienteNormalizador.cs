using System;
using System.Globalization;
using System.Collections.Generic;
using System.Text;

namespace IxriZo.Core.Clientes;

/// <summary>
/// Normalización pura del campo histórico <c>TipoCliente</c>.
///
/// El campo no identifica a un cliente ni interviene en el cobro: sirve para etiquetar
/// y filtrar la base. Por eso la limpieza solo corrige espacios, mayúsculas/minúsculas
/// y acentos. No toca abonos, precios, vales ni recompensas.
///
/// La expresión SQL aplica la misma regla, con una colación que no distingue acentos.
/// Así se evitan grupos distintos para el mismo tipo.
/// </summary>
public static class TipoClienteNormalizador
{
    public const string Columna           = "TipoCliente";
    public const int    LongitudMaxima    = 60;
    /// <summary>
    /// Case and accent insensitive, so the SQL grouping matches Normalizar, which uppercases and
    /// strips accents in C#.
    /// </summary>
    public const string Colacion          = "Latin1_General_CI_AI";
    public const string EtiquetaSinTipo   = "(Sin tipo)";

    /// <summary>
    /// Equality and hash both go through Normalizar, so "  café " and "CAFE" collide in a
    /// dictionary or set as they should.
    /// </summary>
    public static IEqualityComparer<string> Comparador { get; } = new ComparadorNormalizado();

    public static string Normalizar(string? valor)
    {
        var sinEspacios = CompactarEspacios(valor);
        if (sinEspacios.Length == 0) return string.Empty;

        // Accents are stripped before uppercasing; an empty result short-circuits so blank values
        // all normalize to the empty string.
        return QuitarAcentos(sinEspacios).ToUpperInvariant();
    }

    public static string ParaGuardar(string? valor)
    {
        // Mantiene el texto escrito, recortado a la longitud máxima de la columna.
        var limpio = CompactarEspacios(valor);
        // Truncation happens after spacing is compacted, so runs of blanks never use up the 60
        // characters.
        return limpio.Length <= LongitudMaxima ? limpio : limpio[..LongitudMaxima];
    }

    public static string ParaMostrar(string? valor)
    {
        var limpio = CompactarEspacios(valor);
        return limpio.Length == 0 ? EtiquetaSinTipo : limpio;
    }

    public static bool SonElMismo(string? a, string? b)
        => string.Equals(Normalizar(a), Normalizar(b), StringComparison.Ordinal);

    public static string SqlNormalizado(string expresionColumna)
    {
        // A blank expression falls back to the bare column name.
        var columna = string.IsNullOrWhiteSpace(expresionColumna) ? Columna : expresionColumna.Trim();
        return $"UPPER({SqlCompactado(columna)}) COLLATE {Colacion}";
    }

    public static string SqlParaMostrar(string expresionColumna)
    {
        var columna = string.IsNullOrWhiteSpace(expresionColumna) ? Columna : expresionColumna.Trim();
        // NULL, empty and all-whitespace values all collapse to empty and display as the "(Sin
        // tipo)" label, matching ParaMostrar.
        return $"ISNULL(NULLIF({SqlCompactado(columna)}, N''), N'{EtiquetaSinTipo}')";
    }

    public static string SqlTiposUsados(string tabla = "dbo.Clientes")
    {
        var fuente = string.IsNullOrWhiteSpace(tabla) ? "dbo.Clientes" : tabla.Trim();
        // Groups on the normalized form but shows MIN of the compacted text, so each group reports
        // one real spelling as written.
        var normalizado = SqlNormalizado(Columna);
        return
            $"SELECT MIN({SqlCompactado(Columna)}) AS {Columna} " +
            $"FROM {fuente} " +
            $"WHERE {normalizado} <> N'' " +
            $"GROUP BY {normalizado} " +
            "ORDER BY 1";
    }

    private static string CompactarEspacios(string? valor)
    {
        if (string.IsNullOrWhiteSpace(valor)) return string.Empty;

        var sb = new StringBuilder(valor.Length);
        var pendienteEspacio = false;

        foreach (var caracter in valor)
        {
            if (char.IsWhiteSpace(caracter))
            {
                // Leading whitespace sets no pending space because the builder is still empty, and
                // trailing whitespace never gets appended; only inner runs become one space.
                pendienteEspacio = sb.Length > 0;
                continue;
            }

            if (pendienteEspacio)
            {
                sb.Append(' ');
                pendienteEspacio = false;
            }

            sb.Append(caracter);
        }

        return sb.ToString();
    }

    private static string QuitarAcentos(string valor)
    {
        // FormD splits accented letters into base plus combining mark so the marks can be dropped;
        // FormC recomposes what remains.
        var normalizado = valor.Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(normalizado.Length);

        foreach (var caracter in normalizado)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(caracter) != UnicodeCategory.NonSpacingMark)
                sb.Append(caracter);
        }

        return sb.ToString().Normalize(NormalizationForm.FormC);
    }

    private static string SqlCompactado(string columna)
    {
        // Tabs and line breaks become spaces first so the compaction below treats them like the C#
        // char.IsWhiteSpace check does.
        var sinEscapes =
            $"REPLACE(REPLACE(REPLACE(ISNULL({columna}, N''), NCHAR(9), N' '), NCHAR(13), N' '), NCHAR(10), N' ')";

        // Cada espacio pasa a '<>', los pares '><' se eliminan y el '<>' que queda vuelve a
        // ser un espacio: cualquier racha de espacios queda en uno solo, en una sola pasada.
        var compactado =
            $"REPLACE(REPLACE(REPLACE({sinEscapes}, N' ', N'<>'), N'><', N''), N'<>', N' ')";

        return $"LTRIM(RTRIM({compactado}))";
    }

    private sealed class ComparadorNormalizado : IEqualityComparer<string>
    {
        public bool Equals(string? x, string? y)
            => SonElMismo(x, y);

        public int GetHashCode(string obj)
            => Normalizar(obj).GetHashCode(StringComparison.Ordinal);
    }
}
