using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    public static partial class ComisionLiquidacionService
    {
        /// <summary>
        /// Lo que se le pagaría al vendedor en el rango y la tienda, renglón por renglón, con la
        /// política de la configuración. <paramref name="fail"/> cuando no se pudo leer (p. ej. una
        /// base sin las columnas de la liquidación).
        /// </summary>
        public static IReadOnlyList<LiquidacionVendedor> Planear(DateTime desde, DateTime hasta, int idVendedor, int? idTienda, out bool fail)
        {
            fail = false;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew("ComisionLiquidacion.Planear");
                return new[] { ComisionLiquidacion.Liquidar(idVendedor, Renglones(cnn, null, desde, hasta, idVendedor, idTienda), Politica()) };
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[ComisionLiquidacion] planear: " + ex.Message);
                fail = true;
                return Array.Empty<LiquidacionVendedor>();
            }
        }

        /// <summary>
        /// Paga lo que toca: vuelve a planear, deja la liquidación con su importe y suma lo pagado a
        /// cada comisión devengada, todo en una transacción. Devuelve (aplicada, IdLiquidacion,
        /// importe pagado, renglones pagados).
        /// </summary>
        public static (bool, int, decimal, int) Aplicar(int idVendedor, DateTime desde, DateTime hasta, int? idTienda, int? idCaja, int? idUsuario)
        {
            using var cnn = SqlConnectionFactory.OpenNew("ComisionLiquidacion.Aplicar");
            using var tx = cnn.BeginTransaction();
            var plan = ComisionLiquidacion.Liquidar(idVendedor, Renglones(cnn, tx, desde, hasta, idVendedor, idTienda), Politica());
            var pagos = plan.Renglones.Where(r => r.APagar > 0m).ToList();
            if (pagos.Count == 0) throw new InvalidOperationException("No hay nada que liquidar en ese rango.");

            int id;
            using (var cmd = new SqlCommand(@"INSERT INTO dbo.ComisionLiquidaciones (IdMesero, Desde, Hasta, Importe, Renglones, IdUsuario, IdTienda, IdCaja)
OUTPUT INSERTED.IdLiquidacion VALUES (@m, @d, @h, @i, @n, @u, @t, @c)", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@m", idVendedor);
                cmd.Parameters.AddWithValue("@d", desde.Date);
                cmd.Parameters.AddWithValue("@h", hasta.Date);
                cmd.Parameters.AddWithValue("@i", plan.APagar);
                cmd.Parameters.AddWithValue("@n", pagos.Count);
                cmd.Parameters.AddWithValue("@u", (object?)idUsuario ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@t", (object?)idTienda ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@c", (object?)idCaja ?? DBNull.Value);
                id = Convert.ToInt32(cmd.ExecuteScalar());
            }
            foreach (var p in pagos)
            {
                using var cmd = new SqlCommand(
                    "UPDATE dbo.ComisionesDevengadas SET ImporteLiquidado = ISNULL(ImporteLiquidado, 0) + @p WHERE IdComisionDevengada = @id", cnn, tx);
                cmd.Parameters.AddWithValue("@p", p.APagar);
                cmd.Parameters.AddWithValue("@id", p.IdDevengada);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
            return (true, id, plan.APagar, pagos.Count);
        }

        /// <summary>
        /// Las comisiones devengadas vigentes del vendedor en el rango, con lo ya liquidado y, si vienen
        /// de una venta, su total y lo cobrado (el total menos el saldo pendiente).
        /// </summary>
        private static List<RenglonComision> Renglones(SqlConnection cnn, SqlTransaction? tx, DateTime desde, DateTime hasta, int idVendedor, int? idTienda)
        {
            var lista = new List<RenglonComision>();
            using var cmd = new SqlCommand($@"
SELECT cd.IdComisionDevengada, cd.Importe, ISNULL(cd.ImporteLiquidado, 0) AS Liquidado,
       ISNULL(vt.Total, 0) AS TotalDoc, ISNULL(vt.Total, 0) - ISNULL(vt.SaldoPendiente, 0) AS Cobrado
FROM dbo.ComisionesDevengadas cd
{ComisionService.JoinTiendaComision}
WHERE cd.Activo = 1 AND cd.IdMesero = @m AND cd.Fecha >= @d AND cd.Fecha < DATEADD(DAY, 1, @h){ComisionService.FiltroTienda(idTienda)}
ORDER BY cd.IdComisionDevengada", cnn, tx);
            cmd.Parameters.AddWithValue("@m", idVendedor);
            cmd.Parameters.AddWithValue("@d", desde.Date);
            cmd.Parameters.AddWithValue("@h", hasta.Date);
            if (idTienda.HasValue && idTienda.Value > 0) cmd.Parameters.AddWithValue("@idTienda", idTienda.Value);
            using var rd = cmd.ExecuteReader();
            while (rd.Read())
                lista.Add(new RenglonComision(Convert.ToInt64(rd["IdComisionDevengada"]), idVendedor, Convert.ToDecimal(rd["Importe"]),
                    Convert.ToDecimal(rd["Liquidado"]), Convert.ToDecimal(rd["TotalDoc"]), Convert.ToDecimal(rd["Cobrado"])));
            return lista;
        }
    }
}
