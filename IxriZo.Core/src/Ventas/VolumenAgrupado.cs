using System.Globalization;
using System.Linq;

namespace IxriZo.Core.Ventas;

/// <summary>
/// Motor puro del volumen agrupado. No tiene IO, ni BD, ni estado. Recibe las reglas ya vigentes y la nota, y
/// devuelve la cantidad que cuenta cada renglón y el grupo que sirve su precio.
/// </summary>
public static class VolumenAgrupado
{
    public const string Familia = "Familia";
    public const string Subfamilia = "Subfamilia";
    public const string Categoria = "Categoria";
    public const string Tipo = "Tipo";
    public const string Articulo = "Articulo";

    public static readonly IReadOnlyList<string> Ambitos = new[] { Familia, Subfamilia, Categoria, Tipo, Articulo };

    // Todas las grafías de PIEZA se normalizan a PIEZA. Cualquier otro medio (pesos, CAJA…) conserva el suyo y
    // no suma con las piezas.
    private static readonly HashSet<string> Piezas = new(StringComparer.Ordinal)
    {
        "PIEZA", "PIEZAS", "PZA", "PZAS", "PZ", "PZS", "PIE", "H87",
        "UNIDAD", "UNIDADES", "UND", "UN", "U",
    };

    public static string NormalizarTexto(string? s) => (s ?? string.Empty).Trim().ToUpperInvariant();

    public static string NormalizarUnidad(string? s)
    {
        // El punto final se quita antes de buscar, de modo que "PZA." y "PZA" coinciden.
        var n = NormalizarTexto(s).TrimEnd('.');
        // Una unidad vacía o nula cuenta como PIEZA, así que suma con las piezas explícitas.
        return n.Length == 0 || Piezas.Contains(n) ? "PIEZA" : n;
    }

    /// <summary>
    /// Cualquier texto desconocido, vacío o nulo cae en MayorSuma, igual que el valor por omisión
    /// al guardar.
    /// </summary>
    public static TraslapeVolumen LeerTraslape(string valor) => NormalizarTexto(valor) switch
    {
        "MAYOR_SUMA" or "SUMA" => TraslapeVolumen.MayorSuma,
        "MENOR_ORDEN" or "ORDEN" => TraslapeVolumen.MenorOrden,
        "PROHIBIDO" or "PROHIBIR" => TraslapeVolumen.Prohibido,
        _ => TraslapeVolumen.MayorSuma,
    };

    public static string GuardarTraslape(TraslapeVolumen t) => t switch
    {
        TraslapeVolumen.MenorOrden => "MENOR_ORDEN",
        TraslapeVolumen.Prohibido => "PROHIBIDO",
        _ => "MAYOR_SUMA",
    };

    /// <summary>Dice si un miembro del grupo alcanza al artículo. Familia, Subfamilia y Categoria comparan su Id
    /// con la clasificación del artículo. Articulo compara con el artículo exacto. Tipo compara el texto
    /// normalizado.</summary>
    public static bool Alcanza(Miembro m, Clasificacion a)
    {
        var ambito = (m.Ambito ?? string.Empty).Trim();
        // Tipo se compara por texto y no usa IdAmbito. Un texto vacío nunca alcanza, aunque el
        // artículo tampoco tenga tipo.
        if (string.Equals(ambito, Tipo, StringComparison.OrdinalIgnoreCase))
        {
            var tipo = NormalizarTexto(m.Texto);
            return tipo.Length > 0 && tipo == NormalizarTexto(a.Tipo);
        }

        // Los demás ámbitos exigen un Id positivo. Un ámbito desconocido tampoco alcanza.
        if (m.IdAmbito is not int id || id <= 0)
        {
            return false;
        }

        if (string.Equals(ambito, Familia, StringComparison.OrdinalIgnoreCase)) return a.IdFamilia == id;
        if (string.Equals(ambito, Subfamilia, StringComparison.OrdinalIgnoreCase)) return a.IdSubfamilia == id;
        if (string.Equals(ambito, Categoria, StringComparison.OrdinalIgnoreCase)) return a.IdCategoria == id;
        if (string.Equals(ambito, Articulo, StringComparison.OrdinalIgnoreCase)) return a.IdArticulo == id;
        return false;
    }

    /// <summary>Grupos que alcanzan al artículo, sin repetidos y ordenados por Id.</summary>
    public static IReadOnlyList<int> GruposDe(Clasificacion a, IEnumerable<Miembro> miembros) => (miembros ?? Enumerable.Empty<Miembro>())
        .Where(m => Alcanza(m, a))
        .Select(m => m.IdGrupo)
        .Distinct()
        .OrderBy(x => x)
        .ToList();

    /// <summary>
    /// Calcula, para cada renglón, dos cosas. La primera es cuánto cuenta: la suma de su artículo, o la suma de
    /// su grupo elegido si es mayor. Esa suma de grupo junta los renglones de la misma unidad que comparten el
    /// grupo. La segunda es qué grupo sirve el precio. <paramref name="gruposDe"/> devuelve los grupos del
    /// artículo. Solo cuentan los grupos presentes en <paramref name="grupos"/>. Un artículo sin grupos
    /// vigentes no agrupa (<c>IdGrupo</c> null).
    /// </summary>
    public static IReadOnlyList<Resultado> Calcular(IEnumerable<Renglon> renglones, Func<int, IReadOnlyList<int>> gruposDe, IEnumerable<Grupo> grupos, TraslapeVolumen modo)
    {
        var rs = renglones?.ToList() ?? new List<Renglon>();
        // Grupos repetidos por IdGrupo conservan el Orden del primero que aparece. Un IdGrupo
        // ausente de esta tabla nunca se considera, aunque gruposDe lo devuelva.
        var orden = (grupos ?? Enumerable.Empty<Grupo>()).GroupBy(g => g.IdGrupo).ToDictionary(g => g.Key, g => g.First().Orden);
        var cacheGrupos = new Dictionary<int, IReadOnlyList<int>>();
        IReadOnlyList<int> GruposArticulo(int id)
        {
            if (!cacheGrupos.TryGetValue(id, out var g))
            {
                cacheGrupos[id] = g = (gruposDe?.Invoke(id) ?? Array.Empty<int>()).Distinct().Where(orden.ContainsKey).ToList();
            }

            return g;
        }

        var res = new List<Resultado>();
        foreach (var r in rs)
        {
            var unidad = NormalizarUnidad(r.Unidad);
            var cantidad = rs.Where(x => x.IdArticulo == r.IdArticulo && NormalizarUnidad(x.Unidad) == unidad).Sum(x => Max0(x.Cantidad));
            // Cada candidato suma los renglones de la misma unidad normalizada cuyo artículo
            // comparte el grupo, incluido el propio renglón. Por ejemplo, 3 PZA del artículo A y 4
            // PIEZAS del artículo B en el grupo 7 dan una suma de 7 para ambos. 2 CAJA de B quedan
            // fuera de esa suma.
            var candidatos = GruposArticulo(r.IdArticulo).Select(g => (grupo: g, suma: rs
                    .Where(x => NormalizarUnidad(x.Unidad) == unidad && GruposArticulo(x.IdArticulo).Contains(g))
                    .Sum(x => Max0(x.Cantidad))))
                .ToList();
            if (candidatos.Count == 0)
            {
                res.Add(new Resultado(r.Indice, cantidad, null));
                continue;
            }

            // En MenorOrden gana el Orden más bajo aunque su suma sea menor. En los demás modos,
            // Prohibido incluido, gana la mayor suma, con empate por Orden y luego por Id. Así el
            // resultado no depende del orden de entrada.
            var elegido = modo == TraslapeVolumen.MenorOrden
                ? candidatos.OrderBy(c => orden[c.grupo]).ThenBy(c => c.grupo).First()
                : candidatos.OrderByDescending(c => c.suma).ThenBy(c => orden[c.grupo]).ThenBy(c => c.grupo).First();
            // Nunca cuenta menos que su propio artículo. El grupo solo se informa si su suma
            // supera la del artículo. Con empate, o si el grupo no aporta, IdGrupo queda null y el
            // precio sale del artículo.
            var contar = Math.Max(cantidad, elegido.suma);
            res.Add(new Resultado(r.Indice, contar, elegido.suma > cantidad ? elegido.grupo : null));
        }

        return res;
    }

    private static decimal Max0(decimal d) => d < 0 ? 0 : d;

    /// <summary>Dos miembros son el mismo si apuntan al mismo objeto (Ambito y objeto), sin contar el grupo.</summary>
    public static bool MismoMiembro(Miembro x, Miembro y)
    {
        if (!string.Equals((x.Ambito ?? "").Trim(), (y.Ambito ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) return false;
        // Dos Tipo vacíos no se consideran el mismo miembro.
        if (string.Equals((x.Ambito ?? "").Trim(), Tipo, StringComparison.OrdinalIgnoreCase)) return NormalizarTexto(x.Texto).Length > 0 && NormalizarTexto(x.Texto) == NormalizarTexto(y.Texto);
        // Dos IdAmbito null no son el mismo miembro.
        return x.IdAmbito is int a && a == y.IdAmbito;
    }

    /// <summary>Etiqueta legible para mensajes: "Familia: VINOS", "Tipo: PASTEL AL METRO" o "Articulo: #123".</summary>
    public static string Describir(Miembro m, string? nombre)
    {
        var ambito = (m.Ambito ?? "").Trim();
        // Sin nombre se muestra "#" seguido del Id. Un Id nulo se muestra como #0.
        var obj = string.Equals(ambito, Tipo, StringComparison.OrdinalIgnoreCase) ? (m.Texto ?? "").Trim() : string.IsNullOrWhiteSpace(nombre) ? "#" + m.IdAmbito.GetValueOrDefault().ToString(CultureInfo.InvariantCulture) : nombre.Trim();
        return ambito + ": " + obj;
    }

    /// <summary>Una clasificación del artículo: a qué Familia, Subfamilia, Categoria y Tipo pertenece.</summary>
    public readonly record struct Clasificacion(int IdArticulo, int? IdFamilia, int? IdSubfamilia, int? IdCategoria, string Tipo);

    /// <summary>Un miembro de un grupo. Lleva su ámbito (Familia, Subfamilia, Categoria, Tipo o Articulo), el
    /// objeto al que apunta (Id para los ámbitos con Id, Texto para Tipo) y el grupo al que pertenece (IdGrupo).</summary>
    public readonly record struct Miembro(int IdGrupo, string Ambito, int? IdAmbito, string Texto);

    /// <summary>Un grupo de precios y su Orden de prioridad.</summary>
    public readonly record struct Grupo(int IdGrupo, int Orden);

    /// <summary>Un renglón de venta: su índice en la nota, el artículo, la cantidad y el medio.</summary>
    public readonly record struct Renglon(int Indice, int IdArticulo, decimal Cantidad, string Unidad);

    /// <summary>Lo que el motor decide por renglón: cuánta cantidad cuenta y qué grupo sirve el precio.</summary>
    public readonly record struct Resultado(int Indice, decimal CantidadParaEscalon, int? IdGrupo);
}
