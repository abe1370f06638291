using System;
using System.Collections.Generic;
using System.Data;
using Microsoft.Data.SqlClient;

namespace IxriZo.Inventario
{
	/// <summary>
	/// Definición de una talla que el operador marca al GUARDAR un artículo.
	/// </summary>
	public sealed class TallaSeleccion
	{
		public int IdTalla { get; set; }
		public string CodigoBarras { get; set; }
		public decimal? PrecioOverride { get; set; }
	}

	/// <summary>Resolución de un código de barras de sistema hacia un registro de talla.</summary>
	public sealed class ResolucionTalla
	{
		public int IdArticuloTalla { get; set; }
		public int IdArticulo { get; set; }
		public int IdTalla { get; set; }
		public string Talla { get; set; } = "";
		public string Clave { get; set; } = "";
		public string Nombre { get; set; } = "";
	}

	/// <summary>
	/// Helpers sobre ArticulosTalla / Tallas.
	/// </summary>
	public static class ArticulosTallaService
	{
		/// <summary>True si el artículo tiene el switch ManejaTallas prendido.</summary>
		public static bool ArticuloManejaTallas(int idArticulo, SqlTransaction trx = null)
		{
			// With a transaction its connection is reused and not disposed here; without one a
			// connection is opened and closed by this call.
			SqlConnection cn = trx?.Connection ?? Helpers.SqlConnectionFactory.OpenNew(
				"ArticuloManejaTallas", @"C:\ixrizo-inst\IxriZo\Inventario\ArticulosTallaService.cs");
			try
			{
				// The column check keeps this working on databases without ManejaTallas, where it
				// answers 0 (sizes off).
				using (var cmd = trx == null
					? new SqlCommand(
						"IF COL_LENGTH('dbo.Articulos','ManejaTallas') IS NULL\n" +
						"    SELECT 0;\n" +
						"ELSE\n" +
						"    EXEC sp_executesql N'SELECT ISNULL(ManejaTallas,0) FROM Articulos WHERE IdArticulo=@a', N'@a INT', @a=@IdArticulo;", cn)
					: new SqlCommand(
						"IF COL_LENGTH('dbo.Articulos','ManejaTallas') IS NULL\n" +
						"    SELECT 0;\n" +
						"ELSE\n" +
						"    EXEC sp_executesql N'SELECT ISNULL(ManejaTallas,0) FROM Articulos WHERE IdArticulo=@a', N'@a INT', @a=@IdArticulo;", cn, trx))
				{
					cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
					// An article that doesn't exist returns no row, so ExecuteScalar gives null
					// and the result is false.
					return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
				}
			}
			finally
			{
				if (trx == null)
					cn.Dispose();
			}
		}

		/// <summary>
		/// Tallas ya capturadas en ArticulosTalla para el artículo dado
		/// (para editar existentes y eventualmente cargar al form del artículo).
		/// </summary>
		public static DataTable ObtenerTallasDeArticulo(int idArticulo)
		{
			using (var cn = Helpers.SqlConnectionFactory.OpenNew(
				"ObtenerTallasDeArticulo", @"C:\ixrizo-inst\IxriZo\Inventario\ArticulosTallaService.cs"))
			using (var cmd = new SqlCommand(@"
                SELECT at.IdArticuloTalla, at.IdTalla, t.Valor, t.Orden,
                       at.CodigoBarras, at.PrecioOverride, at.Activo
                FROM ArticulosTalla at
                INNER JOIN Tallas t ON t.IdTalla = at.IdTalla
                WHERE at.IdArticulo = @IdArticulo
                ORDER BY t.Orden, t.Valor", cn))
			{
				cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
				var dt = new DataTable();
				new SqlDataAdapter(cmd).Fill(dt);
				return dt;
			}
		}

		/// <summary>
		/// Persiste qué tallas maneja un artículo, a partir de la selección que el
		/// operador marcó.
		/// </summary>
		/// <remarks>
		/// La selección es la verdad COMPLETA de qué tallas usa el artículo: lo que
		/// no venga marcado se desactiva. Desactivar conserva el registro, su
		/// código de barras y el histórico. Quitar una talla con existencia se
		/// rehúsa: primero ajústese a cero.
		/// </remarks>
		public static void SincronizarTallas(int idArticulo, int idCurva, IEnumerable<TallaSeleccion> seleccion, SqlTransaction trx = null)
		{
			// When the same size comes twice, the later entry overwrites the earlier one.
			var marcadas = new Dictionary<int, TallaSeleccion>();
			foreach (TallaSeleccion sel in seleccion)
				marcadas[sel.IdTalla] = sel;

			bool propia = trx == null;
			SqlConnection cn = trx?.Connection ?? Helpers.SqlConnectionFactory.OpenNew(
				"SincronizarTallas", @"C:\ixrizo-inst\IxriZo\Inventario\ArticulosTallaService.cs");
			// The caller's transaction is joined as-is; commit, rollback and dispose happen only
			// when this method began it.
			SqlTransaction t = trx ?? cn.BeginTransaction();
			try
			{
				// The size curve is written first, inside the same transaction, so a later failure
				// rolls it back too.
				using (var cmdCurva = new SqlCommand(
					"UPDATE Articulos SET IdCurvaTalla = @Curva WHERE IdArticulo = @Art", cn, t))
				{
					cmdCurva.Parameters.AddWithValue("@Curva", idCurva);
					cmdCurva.Parameters.AddWithValue("@Art", idArticulo);
					cmdCurva.ExecuteNonQuery();
				}

				// Filas que el artículo ya conserva (activas o no). Indexadas por talla.
				var existentes = new Dictionary<int, int>();
				using (var cmd = new SqlCommand(
					"SELECT IdTalla, IdArticuloTalla FROM ArticulosTalla WHERE IdArticulo = @Art", cn, t))
				{
					cmd.Parameters.AddWithValue("@Art", idArticulo);
					using (var rd = cmd.ExecuteReader())
						while (rd.Read())
							existentes[Convert.ToInt32(rd["IdTalla"])] = Convert.ToInt32(rd["IdArticuloTalla"]);
				}

				foreach (var kv in marcadas)
				{
					TallaSeleccion sel = kv.Value;
					// A blank barcode is stored as NULL rather than as an empty string.
					string codigo = string.IsNullOrWhiteSpace(sel.CodigoBarras) ? null : sel.CodigoBarras.Trim();

					try
					{
						if (existentes.ContainsKey(sel.IdTalla))
						{
							// Reactiva: la fila ya existía (pudo estar desactivada).
							using (var cmd = new SqlCommand(
								"UPDATE ArticulosTalla SET CodigoBarras=@Cb, PrecioOverride=@Po, Activo=1 WHERE IdArticulo=@Art AND IdTalla=@Talla", cn, t))
							{
								cmd.Parameters.Add("@Cb", SqlDbType.VarChar, 20).Value = (object)codigo ?? DBNull.Value;
								cmd.Parameters.Add("@Po", SqlDbType.Decimal).Value = (object)sel.PrecioOverride ?? DBNull.Value;
								cmd.Parameters.AddWithValue("@Art", idArticulo);
								cmd.Parameters.AddWithValue("@Talla", sel.IdTalla);
								cmd.ExecuteNonQuery();
							}
						}
						else
						{
							using (var cmd = new SqlCommand(
								"INSERT INTO ArticulosTalla (IdArticulo, IdTalla, CodigoBarras, PrecioOverride, Activo) VALUES (@Art, @Talla, @Cb, @Po, 1)", cn, t))
							{
								cmd.Parameters.AddWithValue("@Art", idArticulo);
								cmd.Parameters.AddWithValue("@Talla", sel.IdTalla);
								cmd.Parameters.Add("@Cb", SqlDbType.VarChar, 20).Value = (object)codigo ?? DBNull.Value;
								cmd.Parameters.Add("@Po", SqlDbType.Decimal).Value = (object)sel.PrecioOverride ?? DBNull.Value;
								cmd.ExecuteNonQuery();
							}
						}
					}
					catch (SqlException ex) when (ex.Number == 2627 || ex.Number == 2601)
					{
						throw new InvalidOperationException(
							$"El código de barras '{codigo}' ya está asignado a otra talla/artículo.");
					}
				}

				// Quitar = desactivar, nunca borrar: el artículo puede tener existencia.
				foreach (KeyValuePair<int, int> existente in existentes)
				{
					int talla = existente.Key;
					int idArticuloTalla = existente.Value;

					if (marcadas.ContainsKey(talla))
						continue;

					// Stock is summed over every warehouse, so stock in any one of them blocks
					// removing the size.
					decimal existencia;
					using (var cmd = new SqlCommand(
						"SELECT ISNULL(SUM(Existencia),0) FROM Existencias WHERE IdArticuloTalla = @Iat", cn, t))
					{
						cmd.Parameters.AddWithValue("@Iat", idArticuloTalla);
						existencia = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
					}

					// Negative stock blocks removal just like positive stock; any nonzero value
					// throws and rolls back the entire sync.
					if (existencia != 0m)
					{
						// The readable size value is looked up only for the message, on the same
						// transaction.
						string valor = LeerValorTalla(cn, t, talla);
						throw new InvalidOperationException(
							$"No se puede quitar la talla '{valor}': tiene existencia ({existencia:N4}). " +
							"Ajuste su existencia a cero primero.");
					}

					using (var cmd = new SqlCommand(
						"UPDATE ArticulosTalla SET Activo = 0 WHERE IdArticuloTalla = @Iat", cn, t))
					{
						cmd.Parameters.AddWithValue("@Iat", idArticuloTalla);
						cmd.ExecuteNonQuery();
					}
				}

				if (propia)
					t.Commit();
			}
			catch
			{
				if (propia)
				{
					try { t.Rollback(); } catch (Exception rbEx) { Helpers.AppLogger.Debug("[ArticulosTallaService] " + rbEx.Message); }
				}
				throw;
			}
			finally
			{
				if (propia) { t.Dispose(); cn.Dispose(); }
			}
		}

		/// <summary>
		/// Resuelve un código de barras hacia el artículo + talla exactos que lo usan,
		/// o null si ningún registro activo de ArticulosTalla lo tiene.
		/// </summary>
		public static ResolucionTalla ResolverPorCodigoBarras(string codigoBarras)
		{
			// Blank input returns null without querying.
			if (string.IsNullOrWhiteSpace(codigoBarras))
				return null;

			using (var cn = Helpers.SqlConnectionFactory.OpenNew(
				"ResolverPorCodigoBarras", @"C:\ixrizo-inst\IxriZo\Inventario\ArticulosTallaService.cs"))
			using (var cmd = new SqlCommand(@"
                SELECT TOP 1 at.IdArticuloTalla, at.IdArticulo, at.IdTalla,
                       t.Valor AS Talla, a.Clave, a.Nombre
                FROM ArticulosTalla at
                INNER JOIN Tallas t    ON t.IdTalla    = at.IdTalla
                INNER JOIN Articulos a ON a.IdArticulo = at.IdArticulo
                WHERE at.Activo = 1 AND LTRIM(RTRIM(at.CodigoBarras)) = @Cb", cn))
			{
				cmd.Parameters.AddWithValue("@Cb", codigoBarras.Trim());
				using (var rd = cmd.ExecuteReader())
				{
					if (!rd.Read())
						return null;

					return new ResolucionTalla
					{
						IdArticuloTalla = Convert.ToInt32(rd["IdArticuloTalla"]),
						IdArticulo = Convert.ToInt32(rd["IdArticulo"]),
						IdTalla = Convert.ToInt32(rd["IdTalla"]),
						Talla = rd["Talla"]?.ToString() ?? "",
						Clave = rd["Clave"]?.ToString() ?? "",
						Nombre = rd["Nombre"]?.ToString() ?? "",
					};
				}
			}
		}

		/// <summary>
		/// True si el artículo NO tiene existencia distribuida en tallas — condición
		/// previa para desactivarle el manejo de tallas. Si trae existencia, el motivo la reporta.
		/// </summary>
		public static bool PuedeDesactivarTallas(int idArticulo, out string motivo)
		{
			using (var cn = Helpers.SqlConnectionFactory.OpenNew(
				"PuedeDesactivarTallas", @"C:\ixrizo-inst\IxriZo\Inventario\ArticulosTallaService.cs"))
			using (var cmd = new SqlCommand(@"
                SELECT ISNULL(SUM(e.Existencia),0)
                FROM Existencias e
                INNER JOIN ArticulosTalla at ON at.IdArticuloTalla = e.IdArticuloTalla
                WHERE at.IdArticulo = @Art", cn))
			{
				cmd.Parameters.AddWithValue("@Art", idArticulo);
				decimal ex = Convert.ToDecimal(cmd.ExecuteScalar() ?? 0m);
				// Only the net sum is checked: +2 in one size and -2 in another add to 0 and are
				// allowed.
				if (ex != 0m)
				{
					motivo = $"El artículo tiene {ex:N4} de existencia distribuida en tallas. " +
						"Ajuste a cero las existencias por talla antes de desactivar el manejo de tallas.";
					return false;
				}
				motivo = "";
				return true;
			}
		}

		/// <summary>
		/// Saca la existencia a nivel de artículo (IdArticuloTalla NULL) en cada
		/// almacén donde exista, cuando el artículo se activa por tallas. No se
		/// actualiza Existencias directamente: pasa por el motor de inventario con
		/// un ajuste por almacén.
		/// </summary>
		public static void PonerExistenciaArticuloEnCero(int idArticulo, string clave, string nombre, SqlTransaction trx = null)
		{
			bool propia = trx == null;
			SqlConnection cn = trx?.Connection ?? Helpers.SqlConnectionFactory.OpenNew(
				"PonerExistenciaArticuloEnCero", @"C:\ixrizo-inst\IxriZo\Inventario\ArticulosTallaService.cs");
			SqlTransaction t = trx ?? cn.BeginTransaction();
			try
			{
				// Filas con IdArticuloTalla IS NULL (la ruta del artículo entero, sin tallas).
				var existenciasFilas = new List<(int Alm, decimal Exist)>();
				using (var cmd = new SqlCommand(
					"SELECT IdAlmacen, Existencia FROM Existencias " +
					"WHERE IdArticulo=@a AND IdArticuloTalla IS NULL AND Existencia <> 0", cn, t))
				{
					cmd.Parameters.AddWithValue("@a", idArticulo);
					using (var rd = cmd.ExecuteReader())
						while (rd.Read())
							existenciasFilas.Add((Convert.ToInt32(rd["IdAlmacen"]), Convert.ToDecimal(rd["Existencia"])));
				}

				foreach (var fila in existenciasFilas)
				{
					int idAlm = fila.Alm;
					decimal exist = fila.Exist;
					var lineas = new List<InventarioService.LineaMovimiento>
					{
						new InventarioService.LineaMovimiento
						{
							IdArticulo = idArticulo,
							Clave = clave,
							Nombre = nombre,
							// Positiva → Ajuste Salida retira; negativa → Ajuste Entrada regresa a 0 sin ir a negativo.
							Cantidad = Math.Abs(exist)
						}
					};
					// Each warehouse gets its own movement within the shared transaction; a
					// failure in any one undoes them all when this method owns it.
					InventarioService.RegistrarMovimiento(
						exist > 0m ? "Ajuste Salida" : "Ajuste Entrada",
						idAlm, lineas,
						"Activación de tallas: existencia a nivel artículo puesta en cero", t, null, null, null, true, null, null, false);
				}

				if (propia)
					t.Commit();
			}
			catch
			{
				if (propia)
				{
					try { t.Rollback(); }
					catch (Exception ex) { Helpers.AppLogger.Debug("[ArticulosTallaService] " + ex.Message); }
				}
				throw;
			}
			finally
			{
				if (propia) { t.Dispose(); cn.Dispose(); }
			}
		}

		/// <summary>
		/// Existencia total del artículo en un almacén (suma a través de las tallas
		/// cuando el artículo maneja tallas; coincide con vw_ExistenciaArticulo).
		/// </summary>
		public static decimal ObtenerExistenciaTotal(int idArticulo, int idAlmacen)
		{
			using (var cn = Helpers.SqlConnectionFactory.OpenNew(
				"ObtenerExistenciaTotal", @"C:\ixrizo-inst\IxriZo\Inventario\ArticulosTallaService.cs"))
			using (var cmd = new SqlCommand(@"
                SELECT ISNULL(ExistenciaTotal, 0)
                FROM vw_ExistenciaArticulo
                WHERE IdArticulo = @Art AND IdAlmacen = @Alm", cn))
			{
				cmd.Parameters.AddWithValue("@Art", idArticulo);
				cmd.Parameters.AddWithValue("@Alm", idAlmacen);
				object v = cmd.ExecuteScalar();
				// A warehouse with no row in the view reads as 0 rather than an error.
				return (v == null || v == DBNull.Value) ? 0m : Convert.ToDecimal(v);
			}
		}

		/// <summary>
		/// Existencias por talla: todas las tallas activas del artículo, con o sin
		/// movimiento — una talla sin fila en Existencias se muestra con 0.
		/// </summary>
		public static DataTable ObtenerExistenciasPorTalla(int idArticulo, int? idAlmacen = null)
		{
			using (var cn = Helpers.SqlConnectionFactory.OpenNew(
				"ObtenerExistenciasPorTalla", @"C:\ixrizo-inst\IxriZo\Inventario\ArticulosTallaService.cs"))
			using (var cmd = new SqlCommand(@"
                SELECT t.Valor AS Talla, t.Orden, at.CodigoBarras,
                       e.IdAlmacen, ISNULL(e.Existencia, 0) AS Existencia
                FROM ArticulosTalla at
                INNER JOIN Tallas t ON t.IdTalla = at.IdTalla
                LEFT JOIN Existencias e ON e.IdArticuloTalla = at.IdArticuloTalla
                     AND (@Alm IS NULL OR e.IdAlmacen = @Alm)
                WHERE at.IdArticulo = @Art AND at.Activo = 1
                ORDER BY t.Orden, t.Valor", cn))
			{
				cmd.Parameters.AddWithValue("@Art", idArticulo);
				// A null warehouse passes DBNull so the filter matches all warehouses, giving one
				// row per size and warehouse.
				cmd.Parameters.Add("@Alm", SqlDbType.Int).Value = (object)idAlmacen ?? DBNull.Value;
				var dt = new DataTable();
				new SqlDataAdapter(cmd).Fill(dt);
				return dt;
			}
		}

		/// <summary>Valor legible de una talla para los mensajes al operador.</summary>
		private static string LeerValorTalla(SqlConnection cnn, SqlTransaction trx, int idTalla)
		{
			using (var cmd = new SqlCommand("SELECT Valor FROM Tallas WHERE IdTalla = @Id", cnn, trx))
			{
				cmd.Parameters.AddWithValue("@Id", idTalla);
				// If the size row is missing, its numeric id is shown instead.
				return cmd.ExecuteScalar()?.ToString() ?? idTalla.ToString();
			}
		}
	}
}
