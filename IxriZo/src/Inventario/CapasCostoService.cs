/*
 * Records cost layers in dbo.CapasCosto and prices outgoing quantities FIFO against them.
 * AgregarCapa inserts a layer inside the caller's transaction. CostoUnitarioConsumoPeps reads the
 * layers that still have stock, oldest first, and turns CapasCostoCalc's total into a unit cost;
 * it never writes CantidadRestante. Both methods first check that the table exists, using a flag
 * cached in a static field. Errors are logged and swallowed, so the caller sees either nothing
 * inserted or 0.
 */
using System;
using System.Collections.Generic;
using IxriZo.Configuracion;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;

namespace IxriZo.Inventario
{
	/// <summary>M-2.4: capas de costo — registro / consumo FIFO.</summary>
	public static class CapasCostoService
	{
		/// <summary>
		/// Null until the first check. Once set, it is never queried again for the life of the
		/// process, and this includes a false result.
		/// </summary>
		private static bool? _tablaExiste;

		/// <summary>Compra o alta de existencia con costo real: una capa nueva con su costo.</summary>
		public static void AgregarCapa(int idArticulo, int idAlmacen, decimal cantidad, decimal costoUnitario, SqlTransaction trx, string origen = "Compra")
		{
			// Zero or negative values, or a missing transaction, add no layer and raise no error.
			if (idArticulo <= 0 || idAlmacen <= 0 || cantidad <= 0m || costoUnitario <= 0m || trx?.Connection == null)
				return;
			try
			{
				if (!TablaExiste(trx.Connection, trx))
					return;
				// The same @cant fills CantidadInicial and CantidadRestante, so a new layer starts
				// fully available.
				using (var cmd = new SqlCommand(@"
INSERT INTO dbo.CapasCosto (IdArticulo, IdAlmacen, Fecha, CostoUnitario, CantidadInicial, CantidadRestante, Origen)
VALUES (@a, @alm, " + HorarioSistema.SqlAhora() + ", @costo, @cant, @cant, @origen)", trx.Connection, trx))
				{
					cmd.Parameters.AddWithValue("@a", idArticulo);
					cmd.Parameters.AddWithValue("@alm", idAlmacen);
					cmd.Parameters.AddWithValue("@costo", costoUnitario);
					cmd.Parameters.AddWithValue("@cant", cantidad);
					cmd.Parameters.AddWithValue("@origen", (object)origen ?? "Compra");
					cmd.ExecuteNonQuery();
				}
			}
			catch (Exception ex)
			{
				AppLogger.Debug("[CapasCostoService] AgregarCapa: " + ex.Message);
			}
		}

		/// <summary>
		/// Consume un EGRESO por orden FIFO y devuelve el costo unitario de ESE consumo
		/// (costo total / cantidad). Si no hay capas o algo falla, devuelve 0 → el
		/// llamador cae al promedio.
		/// </summary>
		public static decimal CostoUnitarioConsumoPeps(SqlConnection cnn, SqlTransaction trx, int idArticulo, int idAlmacen, decimal cantidad)
		{
			if (cantidad <= 0m)
				return 0m;
			try
			{
				if (!TablaExiste(cnn, trx))
					return 0m;
				var capas = new List<CapaCosto>();
				using (var cmd = new SqlCommand(@"
                    SELECT CostoUnitario, CantidadRestante
                    FROM dbo.CapasCosto
                    WHERE IdArticulo=@a AND IdAlmacen=@alm AND ISNULL(CantidadRestante,0) > 0
                    ORDER BY Fecha, IdCapa", cnn, trx))
				{
					cmd.Parameters.AddWithValue("@a", idArticulo);
					cmd.Parameters.AddWithValue("@alm", idAlmacen);
					using (var rd = cmd.ExecuteReader())
						while (rd.Read())
							capas.Add(new CapaCosto(Convert.ToDecimal(rd["CostoUnitario"]), Convert.ToDecimal(rd["CantidadRestante"])));
				}
				// With no layers there is nothing to price, so the method returns 0 and the caller
				// falls back to the average.
				if (capas.Count == 0)
					return 0m;
				decimal costo = CapasCostoCalc.CostoSalidaFifo(capas, cantidad);
				// Example: a total of 32 for 3 units gives 10.6667. A total of 0 stays 0, which
				// also avoids a meaningless division.
				return costo > 0m ? decimal.Round(costo / cantidad, 4, MidpointRounding.AwayFromZero) : 0m;
			}
			catch (Exception ex)
			{
				AppLogger.Debug("[CapasCostoService] CostoUnitarioConsumoPeps: " + ex.Message);
				return 0m;
			}
		}

		private static bool TablaExiste(SqlConnection cnn, SqlTransaction trx)
		{
			if (_tablaExiste.HasValue)
				return _tablaExiste.Value;
			try
			{
				using (var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID('dbo.CapasCosto','U') IS NULL THEN 0 ELSE 1 END", cnn, trx))
					_tablaExiste = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
			}
			catch
			{
				// A failed check caches false, so layers stay off until the process restarts.
				_tablaExiste = false;
			}
			return _tablaExiste.Value;
		}
	}
}
