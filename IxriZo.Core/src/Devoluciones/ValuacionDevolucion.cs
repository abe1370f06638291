namespace IxriZo.Core.Devoluciones;

/// <summary>
/// Valúa una devolución con lo que de verdad se cobró en el ticket: cada pieza toma el importe
/// por pieza del renglón de su artículo (y talla), en el orden de los renglones, después de
/// descontar lo que ya se había devuelto antes. Un regalo vale cero.
/// </summary>
public static class ValuacionDevolucion
{
    /// <summary>Centavos, redondeo comercial.</summary>
    public static decimal Redondear(decimal v) => Math.Round(v, 2, MidpointRounding.AwayFromZero);

    /// <summary>La suma de los importes.</summary>
    public static decimal Total(IEnumerable<ValorPiezas> valores) => Redondear(valores.Sum(v => v.Importe));

    /// <summary>
    /// Un valor por cada elemento de <paramref name="piezas"/>, en su orden; las devoluciones
    /// <paramref name="previas"/> ocupan primero los renglones.
    /// </summary>
    public static IReadOnlyList<ValorPiezas> Valuar(IReadOnlyList<RenglonTicket> renglones,
        IEnumerable<PiezasDevueltas> previas, IReadOnlyList<PiezasDevueltas> piezas)
    {
        var libres = Libres(renglones);
        foreach (var p in previas) Tomar(libres, p);
        return piezas.Select(p => Tomar(libres, p)).ToList();
    }

    /// <summary>
    /// Cada devolución del historial valuada después de las anteriores, en el orden dado; un
    /// valor por devolución.
    /// </summary>
    public static IReadOnlyList<ValorPiezas> ValuarHistorial(IReadOnlyList<RenglonTicket> renglones,
        IReadOnlyList<PiezasDevueltas> devoluciones)
    {
        var libres = Libres(renglones);
        return devoluciones.Select(p => Tomar(libres, p)).ToList();
    }

    /// <summary>Lo que queda por devolver de cada renglón y lo que vale cada pieza.</summary>
    private sealed class Libre
    {
        public RenglonTicket Renglon;
        public decimal Queda;
        public decimal PorPieza;
    }

    private static List<Libre> Libres(IReadOnlyList<RenglonTicket> renglones) =>
        renglones.Where(r => r.Cantidad > 0m).OrderBy(r => r.Linea)
            .Select(r => new Libre { Renglon = r, Queda = r.Cantidad, PorPieza = r.EsRegalo ? 0m : Importe(r) / r.Cantidad })
            .ToList();

    /// <summary>Lo cobrado en el renglón: el total; si no, subtotal más IVA; si no, precio por cantidad menos descuento.</summary>
    private static decimal Importe(RenglonTicket r) =>
        r.Total ?? (r.Subtotal is { } s ? s + (r.Iva ?? 0m) : r.PrecioUnitario * r.Cantidad - (r.Descuento ?? 0m));

    private static ValorPiezas Tomar(List<Libre> libres, PiezasDevueltas p)
    {
        var resta = Math.Max(0m, p.Cantidad);
        decimal importe = 0m, tomadas = 0m;
        foreach (var l in libres)
        {
            if (resta <= 0m) break;
            if (l.Queda <= 0m || l.Renglon.IdArticulo != p.IdArticulo) continue;
            if (p.IdTalla.HasValue && l.Renglon.IdTalla.HasValue && p.IdTalla != l.Renglon.IdTalla) continue;
            var q = Math.Min(resta, l.Queda);
            l.Queda -= q;
            resta -= q;
            tomadas += q;
            importe += q * l.PorPieza;
        }
        return new ValorPiezas(Redondear(importe), tomadas > 0m ? Redondear(importe / tomadas) : null, resta);
    }
}
