namespace IxriZo.Core.Inventario;

/// <summary>
/// Las ofertas que salen de las promociones recomendadas para lotes por caducar: una por artículo,
/// descuento y caducidad, vigente de hoy a la caducidad y sólo en los almacenes donde están esos
/// lotes. Un lote sin almacén conocido no genera oferta.
/// </summary>
public static class OfertaCaducidadPlan
{
    /// <summary>Una oferta a dar de alta.</summary>
    public sealed record Oferta(int IdArticulo, string Nombre, decimal DescuentoPct, DateTime Inicio, DateTime Fin,
        IReadOnlyCollection<int> Almacenes);

    /// <summary>Las ofertas y los artículos con lotes de almacén desconocido.</summary>
    public sealed record Resultado(IReadOnlyList<Oferta> Ofertas, IReadOnlyList<string> SinAlmacen);

    public static Resultado Planear(IEnumerable<LoteParaOferta> lotes, DateTime hoy)
    {
        var lista = lotes.ToList();
        var sinAlmacen = lista.Where(l => !l.IdAlmacen.HasValue).Select(l => l.Nombre)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).ToList();
        var ofertas = lista.Where(l => l.IdAlmacen.HasValue && l.DescuentoPct > 0m)
            .GroupBy(l => (l.IdArticulo, l.DescuentoPct, Fin: (l.FechaCaducidad ?? hoy).Date))
            .Select(g => new Oferta(g.Key.IdArticulo, g.First().Nombre, g.Key.DescuentoPct, hoy.Date,
                g.Key.Fin < hoy.Date ? hoy.Date : g.Key.Fin,
                g.Select(l => l.IdAlmacen!.Value).Distinct().OrderBy(a => a).ToList()))
            .ToList();
        return new Resultado(ofertas, sinAlmacen);
    }
}
