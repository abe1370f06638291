namespace IxriZo.Core.Etiquetas;

/// <summary>
/// Las etiquetas que se ofrecen al guardar una entrada al almacén: una por pieza entera de cada
/// artículo, hasta el tope; lo que no se puede etiquetar así queda fuera con su motivo.
/// </summary>
public static class EtiquetasDeEntrada
{
    /// <summary>Lo que queda fuera y por qué.</summary>
    public readonly record struct Descartado(string Nombre, string Motivo);

    /// <summary>Si se ofrece imprimir, con qué mensaje, qué se imprime y qué queda fuera.</summary>
    public sealed record Plan(bool HayQueOfrecer, string Motivo, IReadOnlyList<RenglonEtiquetas> Renglones,
        IReadOnlyList<Descartado> Descartados);

    /// <summary>Los movimientos en que entra mercancía al almacén: compra, devolución de cliente y ajuste de entrada.</summary>
    public static bool EsEntrada(string? tipo) =>
        string.Join(" ", (tipo ?? string.Empty).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant()
            is "compra" or "devolucion" or "devolución" or "ajuste entrada";

    /// <summary>
    /// Una etiqueta por pieza, juntando las partidas del mismo artículo. Las piezas con lote ya
    /// se ofrecieron por rollo cuando <paramref name="yaSeOfrecioPorLote"/>; una cantidad que no
    /// es de piezas enteras no se etiqueta; con <paramref name="tope"/> mayor que cero, un
    /// artículo que ya no cabe en él queda fuera.
    /// </summary>
    public static Plan Planear(string? tipo, IEnumerable<LineaEtiquetable> lineas, int tope, bool yaSeOfrecioPorLote)
    {
        var descartados = new List<Descartado>();
        var renglones = new List<RenglonEtiquetas>();
        if (!EsEntrada(tipo)) return new Plan(false, string.Empty, renglones, descartados);

        var validas = new List<LineaEtiquetable>();
        foreach (var l in lineas)
        {
            if (l.IdArticulo <= 0 || l.Cantidad <= 0m) continue;
            if (l.TieneLote && yaSeOfrecioPorLote)
                descartados.Add(new Descartado(l.Nombre, "lleva lote: sus etiquetas se ofrecieron por rollo"));
            else if (l.Cantidad != Math.Floor(l.Cantidad))
                descartados.Add(new Descartado(l.Nombre, $"entraron {l.Cantidad:0.####}, que no son piezas enteras"));
            else
                validas.Add(l);
        }

        var total = 0;
        foreach (var g in validas.GroupBy(l => l.IdArticulo))
        {
            var copias = (int)g.Sum(l => l.Cantidad);
            var primera = g.First();
            if (tope > 0 && total + copias > tope)
            {
                descartados.Add(new Descartado(primera.Nombre, $"sus {copias} etiquetas ya no caben en el tope de {tope}"));
                continue;
            }
            total += copias;
            renglones.Add(new RenglonEtiquetas(g.Key, primera.Clave, primera.Nombre, copias, g.Count(l => l.TieneTalla) > 1));
        }

        return renglones.Count == 0
            ? new Plan(false, string.Empty, renglones, descartados)
            : new Plan(true, $"Entraron {renglones.Count} artículo(s): {total} etiqueta(s), una por pieza.", renglones, descartados);
    }
}
