using System.Data;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;
using Microsoft.Data.SqlClient;

namespace IxriZo.Restaurante;

/// <summary>
/// Totales y partidas de una venta que viene de una comanda, leidos una
/// sola vez desde la venta guardada: importe, IVA y, si hubo descuento,
/// el neto y el IEPS de cada partida sin descuento. Se reparten a los
/// emisores impresos y a las filas del detalle.
/// </summary>
internal sealed class TicketRestauranteTotales
{
    private TicketRestauranteTotales(IReadOnlyList<PartidaVentaRestaurante> partidas,
        decimal iva, decimal ieps, decimal total)
    {
        Partidas = partidas;
        Iva = iva;
        Ieps = ieps;
        Total = total;
    }

    public IReadOnlyList<PartidaVentaRestaurante> Partidas { get; }
    public decimal Iva { get; }
    public decimal Ieps { get; }
    public decimal Total { get; }

    /// <summary>
    /// Desglose de impuestos por tasa para el pie del ticket grafico.
    /// </summary>
    public (decimal Iva16, decimal Ieps8) PieGrafico() =>
        TotalesVentaRestaurante.PieGrafico(Partidas, Total);

    /// <summary>
    /// Renglones de la tabla de totales del ticket, con el desglose de
    /// impuestos cuando se pide.
    /// </summary>
    public IReadOnlyList<RenglonTotalCuenta> RenglonesTicket(bool desglosaImpuestos) =>
        TotalesVentaRestaurante.RenglonesTicket(Partidas, Total, desglosaImpuestos, Iva, Ieps);

    /// <summary>
    /// Copia del detalle con la columna <c>Descuento</c> llena con el
    /// descuento de cada partida segun la venta guardada.
    /// </summary>
    public DataTable ConDescuentoPorPartida(DataTable detalle)
    {
        // A null detail goes back as null instead of throwing.
        if (detalle == null) return detalle!;
        // Works on a copy, so the caller's table and its read-only columns stay untouched.
        var copia = detalle.Copy();
        if (!copia.Columns.Contains("Descuento"))
            copia.Columns.Add("Descuento", typeof(decimal));
        else if (copia.Columns["Descuento"].ReadOnly)
            copia.Columns["Descuento"].ReadOnly = false;

        // If a line number shows up more than once, only the first item for it is used.
        var porLinea = Partidas.GroupBy(p => p.Linea)
            .ToDictionary(g => g.Key, g => g.First());
        string? colLinea = copia.Columns.Contains("Linea") ? "Linea"
            : copia.Columns.Contains("det_linea") ? "det_linea" : null;
        // Matching by position is a fallback for when there is no line column and only when the
        // row count equals the item count.
        bool emparejarPorPosicion = colLinea == null && copia.Rows.Count == Partidas.Count;

        for (int i = 0; i < copia.Rows.Count; i++)
        {
            var dr = copia.Rows[i];
            PartidaVentaRestaurante? partida = null;
            // The line value is parsed from text, so int, decimal or string columns all work; a
            // row that cannot be matched gets a 0 discount.
            if (colLinea != null && dr[colLinea] != DBNull.Value
                && int.TryParse(Convert.ToString(dr[colLinea]), out int linea)
                && porLinea.TryGetValue(linea, out var porLineaPart))
            {
                partida = porLineaPart;
            }
            else if (emparejarPorPosicion)
            {
                partida = Partidas[i];
            }
            dr["Descuento"] = partida == null ? 0m : TotalesVentaRestaurante.DescuentoConImpuestos(partida.Value);
        }
        return copia;
    }

    /// <summary>
    /// Detalle ya guardado de la venta, con el neto y el IEPS sin descuento
    /// de cada partida resueltos por <see cref="ComandaService"/>.
    /// </summary>
    public static TicketRestauranteTotales? Leer(int idVenta)
    {
        if (idVenta <= 0) return null;
        try
        {
            using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
            cnn.Open();
            bool tieneIdComanda, tieneIEPS;
            // One round trip checks both optional columns; a missing IEPS column is read as 0
            // below.
            using (var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH('dbo.Ventas','IdComanda') IS NULL THEN 0 ELSE 1 END,        CASE WHEN COL_LENGTH('dbo.Ventas','IEPS') IS NULL THEN 0 ELSE 1 END", cnn))
            using (var r0 = cmd.ExecuteReader())
            {
                if (!r0.Read()) return null;
                tieneIdComanda = r0.GetInt32(0) == 1;
                tieneIEPS = r0.GetInt32(1) == 1;
            }
            // A database without Ventas.IdComanda has no order sales, so null means the caller
            // keeps its own totals.
            if (!tieneIdComanda) return null;
            int idComanda;
            decimal iva, ieps, total;
            using (var v = new SqlCommand(
                "SELECT ISNULL(IdComanda,0), ISNULL(IVA,0), "
                + (tieneIEPS ? "ISNULL(IEPS,0)" : "CAST(0 AS DECIMAL(18,2))") + ", ISNULL(Total,0) FROM dbo.Ventas WHERE IdVenta = @v", cnn))
            {
                v.Parameters.AddWithValue("@v", idVenta);
                using var r = v.ExecuteReader();
                if (!r.Read()) return null;
                idComanda = Convert.ToInt32(r.GetValue(0));
                iva = Convert.ToDecimal(r.GetValue(1));
                ieps = Convert.ToDecimal(r.GetValue(2));
                total = Convert.ToDecimal(r.GetValue(3));
            }
            if (idComanda <= 0) return null; // venta directa de caja: la tabla del total ya cuadra

            var filas = new List<(int Linea, int Arti, decimal Cant, decimal Precio,
                decimal Descuento, decimal Ivas, decimal TotalLinea)>();
            using (var cd = new SqlCommand(
                "SELECT Linea, IdArticulo, ISNULL(Cantidad,0), ISNULL(PrecioUnitario,0), ISNULL(Descuento,0), ISNULL(IVA,0), ISNULL(Total,0) FROM dbo.DetalleVentas WHERE IdVenta = @v ORDER BY Linea", cnn))
            {
                cd.Parameters.AddWithValue("@v", idVenta);
                using var rd = cd.ExecuteReader();
                while (rd.Read())
                    filas.Add((Convert.ToInt32(rd.GetValue(0)), Convert.ToInt32(rd.GetValue(1)),
                        Convert.ToDecimal(rd.GetValue(2)), Convert.ToDecimal(rd.GetValue(3)),
                        Convert.ToDecimal(rd.GetValue(4)), Convert.ToDecimal(rd.GetValue(5)),
                        Convert.ToDecimal(rd.GetValue(6))));
            }

            var comandaService = new ComandaService();
            // The platform check, the IEPS preload and the discount-free recalculation only run
            // when some line has a discount.
            bool hayDescuentoEnTabla = filas.Exists(f => f.Descuento != 0m);
            bool dePlataforma = hayDescuentoEnTabla
                && ComandaService.EsOrdenDePlataforma(cnn, null, idComanda);
            if (hayDescuentoEnTabla)
                comandaService.PrecargarIeps(filas.Select(f => f.Arti));
            var partidas = filas.Select(f =>
            {
                (decimal Neto, decimal Ieps)? inverso = f.Descuento == 0m ? null
                    : comandaService.PartidaSinDescuento(
                        f.Arti, f.Cant, f.Precio, f.Descuento, f.TotalLinea, dePlataforma);
                return new PartidaVentaRestaurante(
                    f.Linea,
                    f.TotalLinea,
                    f.Ivas,
                    inverso?.Neto,
                    inverso?.Ieps);
            }).ToList();
            // The stored IVA is taken to include IEPS; only the rest counts as 16% IVA. E.g. IVA
            // 20.00, IEPS 4.00 gives 16.00. A negative result is clamped to 0.
            decimal iva16 = iva - ieps;
            if (iva16 < 0m) iva16 = 0m;
            return new TicketRestauranteTotales(partidas, iva16, ieps, total);
        }
        catch (Exception ex)
        {
            // Any failure, even on opening the connection, logs a warning and returns null, and
            // the caller falls back to its own totals.
            AppLogger.Warn($"[TicketRestauranteTotales] venta {idVenta}: {ex.Message}");
            return null;
        }
    }
}
