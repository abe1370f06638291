using System.Collections.Generic;

namespace IxriZo.Core.Compras;

/// <summary>
/// Reparte el neto de los renglones de libro de un proveedor en <b>sus propias</b>
/// columnas: un abono por cada compra a la que están ligados y, el resto (pagos y
/// sobrantes sin compra), consolidado en una sola columna.
/// <para>
/// Solo se devuelven las columnas cuyo neto sea positivo, en el orden en que
/// aparecen sus renglones.
/// </para>
/// Funciones puras: recibe los renglones y devuelve cómo repartirlos. Sin base de
/// datos ni estado que configurar.
/// </summary>
public static class AbonosEnLibroProveedor
{
    /// <summary>Un renglón de libro ya restado de su retención.</summary>
    /// <param name="IdCompra">Compra a la que está ligado el renglón; <c>null</c> para los pagos y sobrantes sin compra.</param>
    /// <param name="Monto">Neto del renglón.</param>
    /// <param name="Concepto">Texto que describe el movimiento contable.</param>
    /// <param name="IdTienda">Tienda donde se registró.</param>
    public readonly record struct Renglon(
        int? IdCompra,
        decimal Monto,
        string? Concepto,
        int? IdTienda);

    /// <summary>Cómo repartir los renglones entre columnas de abono.</summary>
    /// <param name="PorCompra">Compra (<c>null</c> = la columna global) y neto de cada columna, en el orden en que aparecen sus renglones.</param>
    /// <param name="TiendaRegistro">La tienda del primer renglón que no es saldo a favor y que trae tienda.</param>
    public sealed record Resultado(
        IReadOnlyList<(int? IdCompra, decimal Abono)> PorCompra,
        int? TiendaRegistro)
    {
        /// <summary>Neto de todas las columnas devueltas.</summary>
        public decimal Total
        {
            get
            {
                decimal total = 0m;
                foreach (var (_, monto) in PorCompra) total += monto;
                return total;
            }
        }
    }

    public static Resultado Agrupar(IEnumerable<Renglon> renglones)
    {
        var clavesCompra = new List<int?>();
        var detalle = new Dictionary<int, decimal>();
        decimal global = 0m;
        int? tiendaRegistro = null;

        // A null sequence is read as empty and gives no columns and no store.
        foreach (var (idCompra, monto, concepto, idTienda) in renglones ?? System.Array.Empty<Renglon>())
        {
            // La tienda se toma del primer renglón que no sea saldo a favor,
            // antes de decidir en qué columna cae.
            if (concepto != "SaldoFavorEnviado"
                && concepto != "SaldoFavorRecibido"
                && tiendaRegistro is null)
            {
                // A row with no store leaves this null, so a later row can still set it. Credit
                // transfers never set it, even when they come first.
                tiendaRegistro = idTienda;
            }

            // El saldo a favor enviado se resta de la columna global.
            if (concepto == "SaldoFavorEnviado")
            {
                // A transfer row only moves the combined column and never opens it, whatever its
                // purchase. If no unlinked row exists, the subtraction is never reported.
                global -= monto;
                continue;
            }

            if (idCompra is int compra)
            {
                if (!detalle.ContainsKey(compra))
                {
                    detalle[compra] = 0m;
                    clavesCompra.Add(compra);
                }

                detalle[compra] += monto;
            }
            else
            {
                // The combined column takes its place in the order from the first unlinked row and
                // is listed only once.
                if (!clavesCompra.Contains(null))
                {
                    clavesCompra.Add(null);
                }

                global += monto;
            }
        }

        var porCompra = new List<(int? IdCompra, decimal Monto)>();

        foreach (var compra in clavesCompra)
        {
            // The combined net includes every transfer, even ones read after the column was
            // opened.
            var monto = compra is int idCompra ? detalle[idCompra] : global;

            // Columns with a zero or negative net are dropped, so Total covers only what is
            // returned. Example: rows of 100 and -100 on purchase 5 give no column for it.
            if (monto > 0m)
            {
                porCompra.Add((compra, monto));
            }
        }

        return new Resultado(porCompra, tiendaRegistro);
    }
}
