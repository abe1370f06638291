using System;
using System.Collections.Generic;
using System.Linq;

namespace IxriZo.Core.Compras;

public static class BonificacionCompra
{
    /// <summary>
    /// Los decimales del costo unitario. El costo repartido se redondea a esta
    /// precisión.
    /// </summary>
    public const int DecimalesCosto = 4;

    // -------------------------------------------------------------------
    // Prorrateo de la bonificación sobre el costo.
    //
    // Cuando un proveedor regala mercancía, la factura pone la cantidad real
    // recibida y solo una parte de las piezas cuesta dinero. Lo pagado se
    // reparte entre todas las piezas recibidas.
    //
    // Es prorrateo ponderado por cantidad.
    // -------------------------------------------------------------------

    /// <summary>
    /// Una presentación del mismo artículo. Si el artículo se captura en
    /// varios renglones la bonificación se reparte entre TODOS los renglones.
    /// </summary>
    public readonly record struct Linea(
        int Indice,
        int IdArticulo,
        decimal Cantidad,
        decimal CostoUnitario);

    /// <summary>
    /// El costo que guarda a partir de entonces. <see cref="Diluido"/>
    /// distingue el costo pagado del que reparte la bonificación.
    /// </summary>
    public readonly record struct CostoLinea(
        int Indice,
        int IdArticulo,
        decimal Cantidad,
        decimal CostoUnitario,
        bool Diluido);

    public readonly record struct Plan(
        IReadOnlyList<CostoLinea> Lineas,
        IReadOnlyList<string> Avisos)
    {
        public bool Hay => Lineas.Any(l => l.Diluido);
    }

    /// <summary>
    /// Reparte el costo pagado entre todas las piezas que llegaron,
    /// regalos incluidos.
    ///
    /// NO se bonifica en los siguientes casos:
    ///  · ningún renglón de la compra trae costo en cero (nada que diluir);
    ///  · el artículo llegó completo como bonificación;
    ///  · en el mismo artículo hay un renglón con costo negativo — el reparto
    ///    sería ambiguo; se quedan los costos capturados.
    /// </summary>
    public static Plan Repartir(IEnumerable<Linea> lineas, bool activa)
    {
        // A null sequence is treated as an empty purchase, so the result is an empty plan with no
        // notices.
        var entrada = lineas?.ToList() ?? new List<Linea>();
        var avisos = new List<string>();

        // Returns the captured costs untouched when the feature is off or when no line has a zero
        // cost with a positive quantity. A zero cost on a zero-quantity line does not count as a
        // bonus.
        if (!activa || !entrada.Any(l => l.CostoUnitario == 0 && l.Cantidad > 0))
        {
            return new Plan(entrada.Select(Sin).ToList(), avisos);
        }

        var salida = new Dictionary<int, CostoLinea>();
        foreach (var l in entrada)
        {
            // El costo vuelve a ser el capturado si no se reparte.
            salida[l.Indice] = Sin(l);
        }

        // Lines with IdArticulo of zero or below are never grouped. They keep their captured cost
        // from the previous loop.
        foreach (var grupo in entrada.Where(l => l.IdArticulo > 0).GroupBy(l => l.IdArticulo))
        {
            var filas = grupo.ToList();
            if (!filas.Any(l => l.CostoUnitario == 0 && l.Cantidad > 0))
            {
                continue;
            }

            // One negative cost anywhere in the article blocks the spread, even if that line has
            // zero quantity.
            if (filas.Any(l => l.CostoUnitario < 0))
            {
                avisos.Add(
                    $"Artículo {grupo.Key}: hay un renglón con costo negativo en la misma " +
                    "compra, así que no se reparte — el costo se queda como estaba.");
                continue;
            }

            // Only positive quantities count as pieces. Zero or negative lines are left out of
            // both the piece count and the paid total.
            var piezas = filas.Where(l => l.Cantidad > 0).Sum(l => l.Cantidad);
            var pagadas = filas.Where(l => l.Cantidad > 0 && l.CostoUnitario > 0)
                .Sum(l => l.Cantidad * l.CostoUnitario);

            if (piezas <= 0)
            {
                avisos.Add($"Artículo {grupo.Key}: no hay piezas que repartir.");
                continue;
            }

            // Todo llegó como bonificación: no hay costo PAGADO con el que
            // diluir, así que se conserva el costo capturado.
            if (pagadas <= 0)
            {
                avisos.Add(
                    $"Artículo {grupo.Key}: llegó completo como bonificación. No hay costo " +
                    "pagado con el que diluir, así que conserva el suyo — un costo en cero haría que " +
                    "su margen saliera al 100 % en todas las ventas.");
                continue;
            }

            // Example: 10 paid at 12.50 plus 2 free gives 125 / 12 = 10.416666…, stored as
            // 10.4167.
            var unitario = decimal.Round(
                pagadas / piezas,
                DecimalesCosto,
                MidpointRounding.AwayFromZero);

            // A very small paid total over many pieces can round to zero at four decimals. Saving
            // zero would mark the whole article as free.
            if (unitario <= 0)
            {
                avisos.Add(
                    $"Artículo {grupo.Key}: el costo repartido queda por debajo de lo que " +
                    "cabe en la columna, así que se conserva el capturado.");
                continue;
            }

            // Every row of the article gets the same unit cost, including rows with zero or
            // negative quantity, and all are flagged as diluted.
            foreach (var l in filas)
            {
                salida[l.Indice] = new CostoLinea(l.Indice, l.IdArticulo, l.Cantidad, unitario, true);
            }

            avisos.Add(
                $"Artículo {grupo.Key}: {piezas:0.####} piezas por {pagadas:0.00} pagados " +
                $"→ costo {unitario:0.0000} por pieza (la bonificación lo baja).");
        }

        // The output keeps the input order. It is looked up by Indice, so duplicate Indice values
        // leave every duplicate with the last value written.
        return new Plan(entrada.Select(l => salida[l.Indice]).ToList(), avisos);
    }

    private static CostoLinea Sin(Linea l) =>
        new(l.Indice, l.IdArticulo, l.Cantidad, l.CostoUnitario, false);
}
