/*
 * Values merchandise returns against the lines of the sale they came from, reading both from SQL
 * Server without requiring optional columns to exist. Sondear probes the schema once into a
 * Columnas record, and the SQL builders use its flags to put either a real column or a typed NULL
 * or zero in each position, so the readers always see the same column layout. LeerRenglones and
 * LeerDevoluciones run that SQL for a caller-supplied sale-id subquery and group the rows by sale
 * id. ValuarHistorial, LeerTicket and ValorDeLaDevolucion combine those groups and pass them to
 * ValuacionDevolucion for the actual amounts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Devoluciones;

namespace IxriZo.Inventario
{
    /// <summary>
    /// Lee de la base los renglones de venta y las devoluciones del Kardex y los valúa
    /// con <see cref="ValuacionDevolucion"/>. Cada columna opcional se sondea antes de
    /// consultarla, de modo que la instrucción no exige columnas inexistentes.
    /// </summary>
    internal static class DevolucionValuacionService
    {
        /// <summary>
        /// SqlRenglones repeats this text as a literal in its EXISTS filter, so the two must stay
        /// equal for the filtered tickets to match the movements that SqlDevoluciones reads.
        /// </summary>
        internal const string OrigenDevolucion = "Devolucion";

        /// <summary>
        /// Each CASE yields 1 or 0, and their order maps by position onto the Columnas constructor
        /// arguments.
        /// </summary>
        internal static Columnas Sondear(SqlConnection cnn, SqlTransaction? trx = null)
        {
            using var cmd = new SqlCommand(@"
SELECT
  CASE WHEN OBJECT_ID('dbo.DetalleVentas','U') IS NOT NULL
        AND COL_LENGTH('dbo.DetalleVentas','IdVenta') IS NOT NULL AND COL_LENGTH('dbo.DetalleVentas','IdArticulo') IS NOT NULL
        AND COL_LENGTH('dbo.DetalleVentas','Cantidad') IS NOT NULL AND COL_LENGTH('dbo.DetalleVentas','PrecioUnitario') IS NOT NULL
       THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','Linea') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','IdArticuloTalla') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','Total') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','Subtotal') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','IVA') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','Descuento') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.DetalleVentas','EsRegalo') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN OBJECT_ID('dbo.movimientos_inventario','U') IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_inventario','id') IS NOT NULL AND COL_LENGTH('dbo.movimientos_inventario','fecha') IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_inventario','id_articulo') IS NOT NULL AND COL_LENGTH('dbo.movimientos_inventario','cantidad') IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_inventario','id_documento') IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_inventario','tipo_movimiento') IS NOT NULL
        AND COL_LENGTH('dbo.movimientos_inventario','origen_documento') IS NOT NULL
       THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.movimientos_inventario','id_articulo_talla') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.movimientos_inventario','precio_venta') IS NOT NULL THEN 1 ELSE 0 END,
  CASE WHEN COL_LENGTH('dbo.movimientos_inventario','folio') IS NOT NULL THEN 1 ELSE 0 END", cnn, trx);
            using var rd = cmd.ExecuteReader();
            // If a CASE is added or removed without updating Columnas, this throws instead of
            // silently shifting every flag by one position.
            if (rd.FieldCount != 12)
                throw new InvalidOperationException(
                    $"DevolucionValuacionService.Sondear: el sondeo devolvió {rd.FieldCount} columnas y se asignan 12.");

            var v = new bool[rd.FieldCount];
            // With no row, every flag stays false, and callers then treat both tables as absent.
            if (rd.Read())
            {
                for (int i = 0; i < v.Length; i++)
                    v[i] = Convert.ToInt32(rd.GetValue(i)) == 1;
            }
            // v[0] is true only when all four core DetalleVentas columns exist; v[8] requires all
            // seven core Kardex columns.
            return new Columnas(v[0], v[1], v[2], v[3], v[4], v[5], v[6], v[7], v[8], v[9], v[10], v[11]);
        }

        internal static string SqlRenglones(Columnas c, string ventasSql, bool soloConDevoluciones)
        {
            // Without a Linea column every row reports 0 and the ORDER BY falls back to IdVenta
            // alone, so the line order within one sale is left to the server.
            string linea = c.Linea ? "ISNULL(dv.Linea, 0)" : "CAST(0 AS INT)";
            string orden = c.Linea ? "dv.IdVenta, ISNULL(dv.Linea, 0)" : "dv.IdVenta";
            // Keeps only sales that have at least one 'D' movement with Devolucion origin;
            // LeerRenglones sets this only when the Kardex table was found, because the subquery
            // names that table.
            string filtro = soloConDevoluciones
                ? @"
   AND EXISTS (SELECT 1 FROM dbo.movimientos_inventario mi
                WHERE mi.id_documento = dv.IdVenta
                  AND mi.tipo_movimiento = 'D'
                  AND ISNULL(mi.origen_documento, '') = N'Devolucion')"
                : "";
            // Output positions 0 to 10 are the indexes that LeerRenglon reads, so any column added
            // here must be added there at the same position.
            return $@"
SELECT dv.IdVenta,
       {linea}                                                                              AS Linea,
       dv.IdArticulo,
       {(c.Talla ? "dv.IdArticuloTalla" : "CAST(NULL AS INT)")}                             AS IdArticuloTalla,
       CAST(ISNULL(dv.Cantidad, 0) AS DECIMAL(18,4))                                        AS Cantidad,
       {(c.Total ? "CAST(dv.Total AS DECIMAL(18,4))" : "CAST(NULL AS DECIMAL(18,4))")}      AS Total,
       {(c.Subtotal ? "CAST(dv.Subtotal AS DECIMAL(18,4))" : "CAST(NULL AS DECIMAL(18,4))")} AS Subtotal,
       {(c.Iva ? "CAST(dv.IVA AS DECIMAL(18,4))" : "CAST(NULL AS DECIMAL(18,4))")}          AS IVA,
       CAST(ISNULL(dv.PrecioUnitario, 0) AS DECIMAL(18,4))                                  AS PrecioUnitario,
       {(c.Descuento ? "CAST(dv.Descuento AS DECIMAL(18,4))" : "CAST(NULL AS DECIMAL(18,4))")} AS Descuento,
       {(c.Regalo ? "CAST(ISNULL(dv.EsRegalo, 0) AS BIT)" : "CAST(0 AS BIT)")}              AS EsRegalo
  FROM dbo.DetalleVentas dv
 WHERE dv.IdVenta IN ({ventasSql})
   AND dv.IdArticulo IS NOT NULL{filtro}
 ORDER BY {orden}";
        }

        /// <summary>
        /// Positions 0 to 7 match LeerMovimiento, and ordering by id_documento and id gives each
        /// sale's returns in ascending id, the order ValuarHistorial hands to the valuation.
        /// </summary>
        internal static string SqlDevoluciones(Columnas c, string ventasSql)
        {
            return $@"
SELECT mi.id_documento                                                                        AS IdVenta,
       CAST(mi.id AS BIGINT)                                                                  AS Id,
       mi.fecha                                                                               AS Fecha,
       {(c.KardexFolio ? "ISNULL(LTRIM(RTRIM(mi.folio)), N'')" : "N''")}                      AS Folio,
       mi.id_articulo                                                                         AS IdArticulo,
       {(c.KardexTalla ? "mi.id_articulo_talla" : "CAST(NULL AS INT)")}                        AS IdArticuloTalla,
       CAST(ISNULL(mi.cantidad, 0) AS DECIMAL(18,4))                                          AS Cantidad,
       {(c.KardexPrecio ? "CAST(mi.precio_venta AS DECIMAL(18,4))" : "CAST(NULL AS DECIMAL(18,4))")} AS PrecioVenta
  FROM dbo.movimientos_inventario mi
 WHERE mi.tipo_movimiento = 'D'
   AND ISNULL(mi.origen_documento, '') = N'{OrigenDevolucion}'
   AND mi.id_documento IN ({ventasSql})
   AND mi.id_articulo IS NOT NULL
 ORDER BY mi.id_documento, mi.id";
        }

        /// <summary>
        /// Cantidad and PrecioUnitario default to 0 on NULL, while Total, Subtotal, IVA and
        /// Descuento stay null, so the valuation can tell a missing amount from a zero one.
        /// </summary>
        internal static RenglonTicket LeerRenglon(IDataRecord r)
        {
            int linea = r.IsDBNull(1) ? 0 : Convert.ToInt32(r.GetValue(1));
            // No NULL check is needed because both queries filter IdArticulo IS NOT NULL.
            int idArticulo = Convert.ToInt32(r.GetValue(2));
            int? idTalla = r.IsDBNull(3) ? null : Convert.ToInt32(r.GetValue(3));
            decimal cantidad = r.IsDBNull(4) ? 0m : Convert.ToDecimal(r.GetValue(4));
            decimal? total = r.IsDBNull(5) ? null : Convert.ToDecimal(r.GetValue(5));
            decimal? subtotal = r.IsDBNull(6) ? null : Convert.ToDecimal(r.GetValue(6));
            decimal? iva = r.IsDBNull(7) ? null : Convert.ToDecimal(r.GetValue(7));
            decimal precioUnitario = r.IsDBNull(8) ? 0m : Convert.ToDecimal(r.GetValue(8));
            decimal? descuento = r.IsDBNull(9) ? null : Convert.ToDecimal(r.GetValue(9));
            bool esRegalo = !r.IsDBNull(10) && Convert.ToBoolean(r.GetValue(10));
            return new RenglonTicket(linea, idArticulo, idTalla, cantidad, total, subtotal, iva,
                                     precioUnitario, descuento, esRegalo);
        }

        internal static MovimientoDevolucion LeerMovimiento(IDataRecord r)
        {
            int idVenta = Convert.ToInt32(r.GetValue(0));
            long id = Convert.ToInt64(r.GetValue(1));
            DateTime? fecha = r.IsDBNull(2) ? null : Convert.ToDateTime(r.GetValue(2));
            // A NULL folio, or one missing from the schema, becomes an empty string, never null.
            string folio = r.IsDBNull(3) ? string.Empty : Convert.ToString(r.GetValue(3)) ?? string.Empty;
            int idArticulo = Convert.ToInt32(r.GetValue(4));
            int? idTalla = r.IsDBNull(5) ? null : Convert.ToInt32(r.GetValue(5));
            decimal cantidad = r.IsDBNull(6) ? 0m : Convert.ToDecimal(r.GetValue(6));
            decimal? precioVenta = r.IsDBNull(7) ? null : Convert.ToDecimal(r.GetValue(7));
            return new MovimientoDevolucion(idVenta, id, fecha, folio, idArticulo, idTalla, cantidad, precioVenta);
        }

        /// <summary>
        /// Returns an empty dictionary without querying when DetalleVentas lacks its core columns.
        /// </summary>
        internal static Dictionary<int, List<RenglonTicket>> LeerRenglones(SqlConnection cnn, SqlTransaction? trx,
            Columnas c, string ventasSql, Action<SqlCommand>? parametros, bool soloConDevoluciones, int timeout = 180)
        {
            var renglones = new Dictionary<int, List<RenglonTicket>>();
            if (!c.DetalleVentas)
                return renglones;

            // The returns-only filter is applied only if Kardex exists, even when the caller asks
            // for it.
            using var cmd = new SqlCommand(SqlRenglones(c, ventasSql, soloConDevoluciones && c.Kardex), cnn, trx)
            {
                CommandTimeout = timeout
            };
            // The same ventasSql text can go to several commands, and each one needs its own
            // parameters, so the binder is a callback run per command.
            parametros?.Invoke(cmd);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                int idVenta = Convert.ToInt32(rd.GetValue(0));
                // Rows arrive ordered by sale, so for rows of sale 15, 15 and 22 this builds two
                // lists with two entries and one entry.
                if (!renglones.TryGetValue(idVenta, out var lista))
                    renglones[idVenta] = lista = new List<RenglonTicket>();
                lista.Add(LeerRenglon(rd));
            }
            return renglones;
        }

        /// <summary>
        /// Groups return movements by sale id, keeping the query's ascending id order within each
        /// list.
        /// </summary>
        internal static Dictionary<int, List<MovimientoDevolucion>> LeerDevoluciones(SqlConnection cnn, SqlTransaction? trx,
            Columnas c, string ventasSql, Action<SqlCommand>? parametros, int timeout = 180)
        {
            var devoluciones = new Dictionary<int, List<MovimientoDevolucion>>();
            if (!c.Kardex)
                return devoluciones;

            using var cmd = new SqlCommand(SqlDevoluciones(c, ventasSql), cnn, trx)
            {
                CommandTimeout = timeout
            };
            parametros?.Invoke(cmd);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
            {
                var mov = LeerMovimiento(rd);
                if (!devoluciones.TryGetValue(mov.IdVenta, out var lista))
                    devoluciones[mov.IdVenta] = lista = new List<MovimientoDevolucion>();
                lista.Add(mov);
            }
            return devoluciones;
        }

        /// <summary>
        /// Returns are read first, and the DetalleVentas query is skipped when no sale has any
        /// return.
        /// </summary>
        internal static Dictionary<int, List<DevolucionValuada>> ValuarHistorial(SqlConnection cnn, SqlTransaction? trx,
            Columnas c, string ventasSql, Action<SqlCommand>? parametros, int timeout = 180)
        {
            var resultado = new Dictionary<int, List<DevolucionValuada>>();
            if (!c.Kardex)
                return resultado;

            var devoluciones = LeerDevoluciones(cnn, trx, c, ventasSql, parametros, timeout);
            if (devoluciones.Count == 0)
                return resultado;

            // Passing true limits the line query to sales that have returns, which are the only
            // ones looked up below.
            var renglones = LeerRenglones(cnn, trx, c, ventasSql, parametros, true, timeout);
            foreach (var kv in devoluciones)
            {
                // A sale with returns but no readable lines is valued against an empty line list.
                renglones.TryGetValue(kv.Key, out var delTicket);
                // The results are used by index in parallel with kv.Value: for movements with id 7
                // (2 pieces) and id 9 (1 piece), valores[0] belongs to id 7 and valores[1] to id
                // 9.
                var valores = ValuacionDevolucion.ValuarHistorial(
                    delTicket ?? new List<RenglonTicket>(),
                    kv.Value.Select(m => m.Piezas).ToList());
                var valuadas = new List<DevolucionValuada>(kv.Value.Count);
                for (int i = 0; i < kv.Value.Count; i++)
                    valuadas.Add(new DevolucionValuada(kv.Value[i], valores[i]));
                resultado[kv.Key] = valuadas;
            }
            return resultado;
        }

        /// <summary>
        /// An idVenta of 0 or less returns an empty ticket without touching the database; passing
        /// columnas reuses an earlier probe instead of probing again.
        /// </summary>
        internal static TicketDevolucion LeerTicket(SqlConnection cnn, SqlTransaction? trx, int idVenta,
            Columnas? columnas = null)
        {
            var ticket = new TicketDevolucion { IdVenta = idVenta };
            if (idVenta <= 0)
                return ticket;

            var c = columnas ?? Sondear(cnn, trx);
            if (!c.DetalleVentas)
                return ticket;

            void Parametros(SqlCommand cmd) =>
                cmd.Parameters.Add("@IdVentaValuacion", SqlDbType.Int).Value = idVenta;

            // Both reads bind the same sale id through one local callback and use a 60-second
            // timeout.
            if (LeerRenglones(cnn, trx, c, "SELECT @IdVentaValuacion", Parametros, false, 60)
                    .TryGetValue(idVenta, out var renglones))
                ticket.Renglones.AddRange(renglones);

            // Devuelto holds totals per article and size, not one entry per movement.
            if (c.Kardex && LeerDevoluciones(cnn, trx, c, "SELECT @IdVentaValuacion", Parametros, 60)
                    .TryGetValue(idVenta, out var movimientos))
                ticket.Devuelto.AddRange(Acumular(movimientos.Select(m => m.Piezas)));

            return ticket;
        }

        /// <summary>
        /// yaAsentada tells Valuar that these pieces are already recorded in Kardex and are
        /// therefore already counted in the ticket's Devuelto.
        /// </summary>
        internal static decimal ValorDeLaDevolucion(SqlConnection cnn, SqlTransaction? trx,
            int idVenta, IReadOnlyList<PiezasDevueltas>? piezas, bool yaAsentada)
        {
            if (idVenta <= 0 || piezas == null || piezas.Count == 0) return 0m;
            var t = LeerTicket(cnn, trx, idVenta);
            return ValuacionDevolucion.Total(Valuar(t, piezas, yaAsentada));
        }

        internal static IReadOnlyList<ValorPiezas> Valuar(TicketDevolucion t,
            IReadOnlyList<PiezasDevueltas> piezas, bool yaAsentada)
        {
            IEnumerable<PiezasDevueltas> previas = t.Devuelto;
            // Example: Devuelto has article 5 with no size at 3 pieces and this return has 2, so
            // previas keeps 1; with 4 pieces the result clamps to 0 and the Where drops the entry.
            if (yaAsentada)
            {
                // Las piezas de esta devolución ya están en el historial: se descuentan de él.
                var propias = Acumular(piezas)
                    .ToDictionary(p => (p.IdArticulo, p.IdTalla), p => p.Cantidad);
                previas = t.Devuelto
                    .Select(p => propias.TryGetValue((p.IdArticulo, p.IdTalla), out var quitar)
                        ? p with { Cantidad = Math.Max(0m, p.Cantidad - quitar) }
                        : p)
                    .Where(p => p.Cantidad > 0m)
                    .ToList();
            }
            return ValuacionDevolucion.Valuar(t.Renglones, previas, piezas);
        }

        /// <summary>
        /// Drops quantities of zero or less and sums duplicates per (article, size), where a null
        /// size is its own key: (5, null, 2) and (5, null, 1) become (5, null, 3).
        /// </summary>
        internal static List<PiezasDevueltas> Acumular(IEnumerable<PiezasDevueltas> piezas)
        {
            return piezas
                .Where(p => p.Cantidad > 0m)
                .GroupBy(p => (p.IdArticulo, p.IdTalla))
                .Select(g => new PiezasDevueltas(g.Key.IdArticulo, g.Key.IdTalla, g.Sum(p => p.Cantidad)))
                .ToList();
        }

        internal sealed record Columnas(bool DetalleVentas, bool Linea, bool Talla, bool Total, bool Subtotal,
            bool Iva, bool Descuento, bool Regalo, bool Kardex, bool KardexTalla, bool KardexPrecio, bool KardexFolio)
        {
            /// <summary>
            /// True only when both the sale lines and the Kardex movements can be read.
            /// </summary>
            public bool Disponible => DetalleVentas && Kardex;
        }

        internal sealed record MovimientoDevolucion(int IdVenta, long Id, DateTime? Fecha, string Folio,
            int IdArticulo, int? IdTalla, decimal Cantidad, decimal? PrecioVenta)
        {
            public PiezasDevueltas Piezas => new PiezasDevueltas(IdArticulo, IdTalla, Cantidad);
        }

        internal sealed record DevolucionValuada(MovimientoDevolucion Movimiento, ValorPiezas Valor)
        {
            /// <summary>
            /// Pieces that matched no ticket line are priced at the movement's recorded sale price
            /// and rounded: 2 unmatched pieces at 49.50 add 99.00; with no recorded price they add
            /// nothing.
            /// </summary>
            public decimal ImporteConRespaldo =>
                Valor.Importe
                + (Valor.CantidadSinRenglon > 0m && Movimiento.PrecioVenta is decimal precio
                    ? ValuacionDevolucion.Redondear(Valor.CantidadSinRenglon * precio)
                    : 0m);
        }

        /// <summary>
        /// Holds one sale's lines and its accumulated earlier returns, as filled by LeerTicket.
        /// </summary>
        internal sealed class TicketDevolucion
        {
            public int IdVenta { get; init; }
            public List<RenglonTicket> Renglones { get; init; } = new List<RenglonTicket>();
            public List<PiezasDevueltas> Devuelto { get; init; } = new List<PiezasDevueltas>();
        }
    }
}
