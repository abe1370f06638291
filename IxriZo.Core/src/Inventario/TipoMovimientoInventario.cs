using System;
using System.Collections.Generic;
using System.Text;

namespace IxriZo.Core.Inventario;

/// <summary>
/// Cómo se lee <c>MOVIMIENTOS_INVENTARIO.tipo</c> por su primera letra
/// (<c>C</c>ompra, <c>D</c>evolución, <c>P</c>roducción, <c>E</c>ntrada,
/// <c>I</c> saldo inicial; <c>T</c> venta, <c>F</c> factura, <c>S</c>alida,
/// <c>M</c>erma, <c>W</c> desperdicio, <c>X</c> traspaso).
///
/// <para>Toda la clasificación lee de aquí: leer el tipo por inicial aislada
/// (<c>StartsWith("V")</c>) en cada pantalla termina dando signos distintos
/// al mismo movimiento.</para>
/// </summary>
public static class TipoMovimientoInventario
{
    /// <summary>Las letras que se clasifican como entrada. Fuente única.</summary>
    public const string Entradas = "CDPEI";

    /// <summary>Las letras que se clasifican como salida. Fuente única.</summary>
    public const string Salidas = "TFSMWX";

    /// <summary>
    /// Origen de <c>MOVIMIENTOS_INVENTARIO</c> que significa "este movimiento
    /// fue un TRASLADO entre almacenes, no una entrada/salida real".
    /// </summary>
    public const string OrigenTransferencia = "Transferencia";

    /// <summary>Signo de una letra de <c>tipo</c>: 1 entrada, -1 salida, <c>null</c> si no se conoce.</summary>
    public static int? Signo(char tipo)
    {
        // Upper-casing makes lowercase letters classify like uppercase ones; any letter outside
        // both sets, including V, gets null.
        var c = char.ToUpperInvariant(tipo);
        return Entradas.IndexOf(c) >= 0 ? 1
             : Salidas.IndexOf(c) >= 0 ? -1
             : null;
    }

    /// <summary>¿Es salida (<c>TFSMWX</c>)?</summary>
    public static bool EsSalida(char tipo) => Signo(tipo) == -1;

    /// <summary>¿Es entrada (<c>CDPEI</c>)?</summary>
    public static bool EsEntrada(char tipo) => Signo(tipo) == 1;

    /// <summary>¿La letra existe en la regla? Una que no, la decide el que pregunta explícito.</summary>
    public static bool EsConocido(char tipo) => Signo(tipo) is not null;

    /// <summary>
    /// El signo de la letra; si la letra no está en ninguno de los dos
    /// conjuntos, devuelve <paramref name="siDesconocido"/>.
    /// </summary>
    public static int SignoO(char tipo, int siDesconocido) => Signo(tipo) ?? siDesconocido;

    /// <summary>
    /// La MISMA regla, escrita como expresión SQL aditiva: la cantidad en
    /// positivo para las entradas, en negativo para las salidas y 0 para una
    /// letra desconocida.
    /// <para>El caller ya sabe cuál es su columna; aquí se vuelve texto.</para>
    /// </summary>
    public static string ExpresionDeltaSql(string columnaTipo, string columnaCantidad)
    {
        // Only blank names are rejected; column names are inserted verbatim into the SQL text, so
        // callers must pass real column identifiers.
        if (string.IsNullOrWhiteSpace(columnaTipo)) throw new ArgumentNullException(nameof(columnaTipo));
        if (string.IsNullOrWhiteSpace(columnaCantidad)) throw new ArgumentNullException(nameof(columnaCantidad));
        // ISNULL makes a NULL quantity contribute 0, and an unknown letter gives 0, so summing the
        // expression never yields NULL from those cases.
        return $"CASE WHEN UPPER(LEFT({columnaTipo},1)) IN ({EnComillas(Entradas)}) THEN ISNULL({columnaCantidad},0) " +
               $"WHEN UPPER(LEFT({columnaTipo},1)) IN ({EnComillas(Salidas)}) THEN -ISNULL({columnaCantidad},0) " +
               "ELSE 0 END";
    }

    /// <summary>
    /// Las letras que tienen nombre en pantalla.
    /// </summary>
    public static IEnumerable<char> CodigosConNombre => _nombres.Keys;

    /// <summary>
    /// El texto que se le muestra a una persona por una letra de tipo. Un
    /// origen de traspaso o de producción manda sobre la letra; una letra sin
    /// nombre se muestra tal cual.
    /// </summary>
    public static string Nombre(char tipo, string? origen = null)
    {
        // Origin is checked before the letter, so a traspaso or production origin overrides a
        // letter's own name; the in/out label follows only the letter's sign.
        if (OrigenTraspaso.EsTraspaso(origen))
            return OrigenTraspaso.Etiqueta(origen!, Signo(tipo) == 1);
        if (OrigenProduccion.EsProduccion(origen))
            return OrigenProduccion.Etiqueta(Signo(tipo) == 1);
        // V has a name here ("Venta") even though Signo gives it no sign.
        return _nombres.TryGetValue(char.ToUpperInvariant(tipo), out var n) ? n : tipo.ToString();
    }

    /// <summary>
    /// La naturaleza, que es lo que la regla de signo usa: un nombre NO se
    /// puede leer de vuelta para decidir un signo.
    /// </summary>
    public static string Naturaleza(char tipo, string? origen = null)
    {
        // Un origen de traspaso o la letra X son Traspaso, no Entrada ni Salida.
        if (OrigenTraspaso.EsTraspaso(origen) || char.ToUpperInvariant(tipo) == 'X')
            return "Traspaso";
        // Letters outside both sets return an empty string rather than null, matching ELSE N'' in
        // ExpresionNaturalezaSql.
        return Signo(tipo) switch { 1 => "Entrada", -1 => "Salida", _ => string.Empty };
    }

    /// <summary>
    /// El mismo rótulo, escrito como expresión SQL gemela a
    /// <see cref="ExpresionDeltaSql"/>.
    /// </summary>
    public static string ExpresionNombreSql(string columnaTipo, string? columnaOrigen)
    {
        if (string.IsNullOrWhiteSpace(columnaTipo)) throw new ArgumentNullException(nameof(columnaTipo));
        var sb = new StringBuilder("CASE ");
        if (!string.IsNullOrWhiteSpace(columnaOrigen))
        {
            // Origin is trimmed and NULL becomes empty so padded or missing origins compare the
            // same way as in the C# checks.
            var og = $"LTRIM(RTRIM(ISNULL({columnaOrigen},'')))";
            var entra = $"UPPER(LEFT({columnaTipo},1)) IN ({EnComillas(Entradas)})";
            // Each origin gets its entry branch before its generic branch; CASE takes the first
            // match, so swapping them would label every movement as outgoing.
            foreach (var o in new[] { OrigenTransferencia, "Resurtido" })
            {
                sb.Append($"WHEN {og} = N'{o}' AND {entra} THEN N'{OrigenTraspaso.Etiqueta(o, true)}' ");
                sb.Append($"WHEN {og} = N'{o}' THEN N'{OrigenTraspaso.Etiqueta(o, false)}' ");
            }
            // Orden de producción: rótulo de entrada o de salida.
            sb.Append($"WHEN {og} = N'OrdenProduccion' AND {entra} THEN N'Producción (entrada)' ");
            sb.Append($"WHEN {og} = N'OrdenProduccion' THEN N'Producción (salida)' ");
        }
        // The branches are generated from _nombres so the SQL labels stay in step with Nombre for
        // the same letters.
        foreach (var kv in _nombres)
            sb.Append($"WHEN UPPER(LEFT({columnaTipo},1)) = '{kv.Key}' THEN N'{kv.Value}' ");
        // A letter with no name returns the raw tipo value, mirroring Nombre's fallback.
        return sb.Append($"ELSE ISNULL({columnaTipo}, N'') END").ToString();
    }

    /// <summary>
    /// La naturaleza, gemela a <see cref="Naturaleza"/> y escrita como
    /// expresión SQL: el origen de traspaso y la letra <c>X</c> dan
    /// "Traspaso"; las demás, "Entrada", "Salida" o vacío.
    /// </summary>
    public static string ExpresionNaturalezaSql(string columnaTipo, string? columnaOrigen)
    {
        if (string.IsNullOrWhiteSpace(columnaTipo)) throw new ArgumentNullException(nameof(columnaTipo));
        var sb = new StringBuilder("CASE ");
        if (!string.IsNullOrWhiteSpace(columnaOrigen))
            sb.Append($"WHEN LTRIM(RTRIM(ISNULL({columnaOrigen},''))) IN (N'{OrigenTransferencia}', N'Resurtido') THEN N'Traspaso' ");
        sb.Append($"WHEN UPPER(LEFT({columnaTipo},1)) = 'X' THEN N'Traspaso' ");
        sb.Append($"WHEN UPPER(LEFT({columnaTipo},1)) IN ({EnComillas(Entradas)}) THEN N'Entrada' ");
        sb.Append($"WHEN UPPER(LEFT({columnaTipo},1)) IN ({EnComillas(Salidas)}) THEN N'Salida' ");
        // "Sin naturaleza" es un resultado, no un hueco: nunca un NULL.
        return sb.Append("ELSE N'' END").ToString();
    }

    /// <summary>
    /// Produces a quoted SQL list: "CDPEI" becomes 'C', 'D', 'P', 'E', 'I'. The letter sets hold
    /// only letters, so no escaping is applied.
    /// </summary>
    private static string EnComillas(string letras)
    {
        var sb = new StringBuilder();
        foreach (var c in letras)
        {
            if (sb.Length > 0) sb.Append(", ");
            sb.Append('\'').Append(c).Append('\'');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Keys are uppercase because lookups upper-case the letter first; adding a lowercase key would
    /// make it unreachable.
    /// </summary>
    private static readonly Dictionary<char, string> _nombres = new()
    {
        ['C'] = "Compra",
        ['D'] = "Devolución",
        ['P'] = "Producción",
        ['E'] = "Ajuste entrada",
        ['I'] = "Saldo inicial",
        ['V'] = "Venta",
        ['T'] = "Venta",
        ['F'] = "Factura",
        ['S'] = "Ajuste salida",
        ['M'] = "Merma",
        ['W'] = "Desperdicio",
        ['X'] = "Traspaso"
    };
}
