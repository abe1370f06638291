/*
 * Builds T-SQL text for the current sale price of an article as a COALESCE over several price
 * sources, for callers to embed in larger queries. Expresion is the core: it probes which tables
 * and columns exist, adds one subquery per available source in priority order, and ends with a
 * fallback. ConListaForzada puts a forced price list in front of that result, and Fragmentos wraps
 * it as an OUTER APPLY. Probe answers and identity key names are cached in two process-wide
 * concurrent dictionaries keyed by server and database. Cached answers are never refreshed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Precios
{
	public static class PrecioVigenteSql
	{
		/// <summary>
		/// Table and column existence answers from Sondear. Only completed probes are stored; a
		/// probe that throws leaves no entry.
		/// </summary>
		private static readonly ConcurrentDictionary<string, bool> _existe = new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Identity key column per table. An empty string means the probe ran and found no usable
		/// key. Failed probes are not stored, so the next call tries again.
		/// </summary>
		private static readonly ConcurrentDictionary<string, string> _llaves = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>
		/// Uses the register and store from Program as the register and store IDs.
		/// </summary>
		public static string DeEstaCaja(SqlConnection cnn, string aliasArticulo = "a", SqlTransaction trx = null, bool conRespaldo = true)
		{
			return Expresion(cnn, aliasArticulo, Program.IdCaja, (int?)Program.IdTienda, trx, conRespaldo);
		}

		/// <summary>
		/// Returns the join text and the column to select. An alias that is not a simple identifier
		/// falls back to "prVig", so alias "x y" yields ".. AS Precio) prVig" and "prVig.Precio".
		/// </summary>
		public static (string Join, string Expr) Fragmentos(SqlConnection cnn, string aliasArticulo, int? idCaja, int? idTienda, SqlTransaction trx = null, bool conRespaldo = true, string alias = "prVig")
		{
			string aliasSeguro = (Identificador(alias) ? alias : "prVig");
			string expresion = Expresion(cnn, aliasArticulo, idCaja, idTienda, trx, conRespaldo);
			return ("\nOUTER APPLY (SELECT CAST(" + expresion + " AS DECIMAL(18,4)) AS Precio) " + aliasSeguro, aliasSeguro + ".Precio");
		}

		public static string DesempatePrecios(SqlConnection cnn, SqlTransaction trx, string alias)
		{
			return Desempate(LlavePrecios(cnn, trx), alias);
		}

		public static string DesempateVolumen(SqlConnection cnn, SqlTransaction trx, string alias)
		{
			return Desempate(LlaveIdentidad(cnn, trx, "PreciosVolumen"), alias);
		}

		/// <summary>
		/// Appends a final ORDER BY key so the row with the highest identity wins ties. For
		/// example, col "Id" and alias "p" give ", p.[Id] DESC". With no key or a bad alias it
		/// returns an empty string, leaving the order unchanged.
		/// </summary>
		private static string Desempate(string col, string alias)
		{
			if (col != null && Identificador(alias))
			{
				return $", {alias}.[{col}] DESC";
			}
			return string.Empty;
		}

		public static string LlavePrecios(SqlConnection cnn, SqlTransaction trx = null)
		{
			return LlaveIdentidad(cnn, trx, "Precios");
		}

		/// <summary>
		/// Finds a primary key made of exactly one identity column. Any other table name returns
		/// null without touching the database.
		/// </summary>
		private static string LlaveIdentidad(SqlConnection cnn, SqlTransaction trx, string tabla)
		{
			if (tabla != "Precios" && tabla != "PreciosVolumen")
			{
				return null;
			}
			string key = cnn.DataSource + "|" + cnn.Database + "|" + tabla;
			if (!_llaves.TryGetValue(key, out var value))
			{
				value = string.Empty;
				try
				{
					using SqlCommand sqlCommand = new SqlCommand("\r\nSELECT TOP 1 c.name\r\nFROM sys.indexes i\r\nJOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id\r\nJOIN sys.columns c        ON c.object_id = ic.object_id AND c.column_id = ic.column_id\r\nWHERE i.object_id = OBJECT_ID(@t) AND i.is_primary_key = 1 AND c.is_identity = 1\r\n  AND (SELECT COUNT(*) FROM sys.index_columns x WHERE x.object_id = i.object_id AND x.index_id = i.index_id) = 1", cnn, trx);
					sqlCommand.Parameters.AddWithValue("@t", "dbo." + tabla);
					// A null or DBNull scalar converts to an empty string. The result must pass
					// Identificador before Desempate wraps it in brackets.
					value = Convert.ToString(sqlCommand.ExecuteScalar(), CultureInfo.InvariantCulture) ?? string.Empty;
					if (!Identificador(value))
					{
						value = string.Empty;
					}
					_llaves[key] = value;
				}
				catch (Exception ex)
				{
					AppLogger.Debug("[PrecioVigenteSql] llave de " + tabla + ": " + ex.Message);
					// Returns before caching, so a transient error is retried on the next call.
					return null;
				}
			}
			// Empty maps to null, which makes Desempate add nothing.
			return (value.Length == 0) ? null : value;
		}

		public static string ConListaForzada(SqlConnection cnn, string aliasArticulo, int? idListaForzada, int? idCaja, int? idTienda, SqlTransaction trx = null, bool conRespaldo = true)
		{
			// The base expression is built first, so every early exit and every error still
			// returns a complete price.
			string result = Expresion(cnn, aliasArticulo, idCaja, idTienda, trx, conRespaldo);
			if (!idListaForzada.HasValue || idListaForzada.Value <= 0)
			{
				return result;
			}
			string aliasArt = (Identificador(aliasArticulo) ? aliasArticulo : "a");
			try
			{
				if (!Tabla(cnn, trx, "Precios"))
				{
					return result;
				}
				// A missing NivelPrecio column ranks every row as level 1. Unlike Expresion, each
				// ORDER BY part here is added only if its column exists.
				string ordenNivel = (Columna(cnn, trx, "Precios", "NivelPrecio") ? "ISNULL(p.NivelPrecio,1)" : "1");
				string ordenCantidad = (Columna(cnn, trx, "Precios", "CantidadMinima") ? ", ISNULL(p.CantidadMinima,1) DESC" : "");
				string ordenFecha = (Columna(cnn, trx, "Precios", "FechaUltimaModificacion") ? ", p.FechaUltimaModificacion DESC" : "");
				// A zero or negative forced price becomes NULL, so COALESCE falls through to the
				// normal expression.
				string precioForzado = $"(SELECT CASE WHEN f.Precio > 0 THEN f.Precio END FROM (\r\n    SELECT TOP 1 p.Precio FROM dbo.Precios p\r\n    WHERE p.ListaPrecioId = {idListaForzada.Value.ToString(CultureInfo.InvariantCulture)} AND p.ArticuloId = {aliasArt}.IdArticulo AND ISNULL(p.Activo, 1) = 1{FiltroCantidad(cnn, trx, "p")}\r\n    ORDER BY {ordenNivel} ASC{ordenCantidad}{ordenFecha}{DesempatePrecios(cnn, trx, "p")}) f)";
				return $"COALESCE({precioForzado}, {result})";
			}
			catch (Exception ex)
			{
				AppLogger.Debug("[PrecioVigenteSql.ConListaForzada] " + ex.Message);
				return result;
			}
		}

		/// <summary>
		/// Sources are tried in order: volume price, register list, store list, then the
		/// PreciosArticulo lists, and finally the fallback. The fallback is ISNULL(PrecioVenta,0)
		/// or NULL. Any probe error returns only the fallback.
		/// </summary>
		public static string Expresion(SqlConnection cnn, string aliasArticulo, int? idCaja, int? idTienda, SqlTransaction trx = null, bool conRespaldo = true)
		{
			string aliasArt = (Identificador(aliasArticulo) ? aliasArticulo : "a");
			string respaldo = (conRespaldo ? ("ISNULL(" + aliasArt + ".PrecioVenta, 0)") : "NULL");
			try
			{
				if (!Tabla(cnn, trx, "Precios"))
				{
					return respaldo;
				}
				List<string> fuentes = new List<string>();
				if (Tabla(cnn, trx, "PreciosVolumen"))
				{
					// Quantity is fixed at 1. A row matches when CantidadMinima ≤ 1 and
					// CantidadMaxima is null or ≥ 1, and the highest minimum wins.
					fuentes.Add($"(SELECT CASE WHEN v.Precio > 0 THEN v.Precio END FROM (\r\n    SELECT TOP 1 pv.Precio FROM dbo.PreciosVolumen pv\r\n    WHERE pv.IdArticulo = {aliasArt}.IdArticulo AND pv.Activo = 1\r\n      AND 1 >= pv.CantidadMinima AND (1 <= ISNULL(pv.CantidadMaxima, 1))\r\n    ORDER BY pv.CantidadMinima DESC{DesempateVolumen(cnn, trx, "pv")}) v)");
				}
				bool hayFecha = Columna(cnn, trx, "Precios", "FechaUltimaModificacion");
				string filtroCantidad = FiltroCantidad(cnn, trx, "p");
				// FechaUltimaModificacion is added without checking it exists, which is why the
				// register and store branches below require hayFecha.
				string orden = ((!Columna(cnn, trx, "Precios", "NivelPrecio")) ? string.Empty : "ISNULL(p.NivelPrecio,1) ASC, ") + ((!Columna(cnn, trx, "Precios", "CantidadMinima")) ? string.Empty : "ISNULL(p.CantidadMinima,1) DESC, ") + "p.FechaUltimaModificacion DESC" + DesempatePrecios(cnn, trx, "p");
				// Register lists are used only with a positive register ID.
				if (hayFecha && idCaja.HasValue && idCaja.Value > 0 && Tabla(cnn, trx, "AsignacionListaCaja"))
				{
					fuentes.Add($"(SELECT CASE WHEN c.Precio > 0 THEN c.Precio END FROM (\r\n    SELECT TOP 1 p.Precio\r\n    FROM dbo.AsignacionListaCaja alc\r\n    INNER JOIN dbo.Precios p ON p.ListaPrecioId = alc.IdListaPrecio\r\n    WHERE alc.IdCaja = {idCaja.Value.ToString(CultureInfo.InvariantCulture)} AND alc.Activo = 1\r\n      AND p.ArticuloId = {aliasArt}.IdArticulo AND ISNULL(p.Activo,1) = 1{filtroCantidad}\r\n    ORDER BY {orden}) c)");
				}
				if (hayFecha && idTienda.HasValue && idTienda.Value > 0 && Tabla(cnn, trx, "AsignacionListaTienda"))
				{
					fuentes.Add($"(SELECT CASE WHEN t.Precio > 0 THEN t.Precio END FROM (\r\n    SELECT TOP 1 p.Precio\r\n    FROM dbo.AsignacionListaTienda alt\r\n    INNER JOIN dbo.Precios p ON p.ListaPrecioId = alt.IdListaPrecio\r\n    WHERE alt.IdTienda = {idTienda.Value.ToString(CultureInfo.InvariantCulture)} AND alt.Activo = 1\r\n      AND p.ArticuloId = {aliasArt}.IdArticulo AND ISNULL(p.Activo,1) = 1{filtroCantidad}\r\n    ORDER BY {orden}) t)");
				}
				// This branch needs all four tables, even when only the register or only the store
				// part is used.
				if (Tabla(cnn, trx, "PreciosArticulo") && Tabla(cnn, trx, "AsignacionListaCliente") && Tabla(cnn, trx, "AsignacionListaCaja") && Tabla(cnn, trx, "AsignacionListaTienda"))
				{
					List<string> listasArticulo = new List<string>();
					if (idCaja.HasValue && idCaja.Value > 0)
					{
						listasArticulo.Add($"(SELECT TOP 1 pa.Precio FROM dbo.AsignacionListaCaja alc2\r\n    INNER JOIN dbo.PreciosArticulo pa ON pa.IdListaPrecio = alc2.IdListaPrecio\r\n    WHERE alc2.IdCaja = {idCaja.Value.ToString(CultureInfo.InvariantCulture)} AND alc2.Activo = 1\r\n      AND pa.IdArticulo = {aliasArt}.IdArticulo)");
					}
					if (idTienda.HasValue && idTienda.Value > 0)
					{
						listasArticulo.Add($"(SELECT TOP 1 pa.Precio FROM dbo.AsignacionListaTienda alt2\r\n    INNER JOIN dbo.PreciosArticulo pa ON pa.IdListaPrecio = alt2.IdListaPrecio\r\n    WHERE alt2.IdTienda = {idTienda.Value.ToString(CultureInfo.InvariantCulture)} AND alt2.Activo = 1\r\n      AND pa.IdArticulo = {aliasArt}.IdArticulo)");
					}
					if (listasArticulo.Count > 0)
					{
						// With both IDs, the register list comes before the store list.
						string precioLista = ((listasArticulo.Count == 1) ? listasArticulo[0] : ("COALESCE(" + string.Join(", ", listasArticulo) + ")"));
						fuentes.Add("(SELECT CASE WHEN lg.Precio > 0 THEN lg.Precio END FROM (SELECT " + precioLista + " AS Precio) lg)");
					}
				}
				// With no sources, the fallback is returned alone instead of a COALESCE.
				if (fuentes.Count == 0)
				{
					return respaldo;
				}
				// For example, volume plus store gives COALESCE(volume, store,
				// ISNULL(a.PrecioVenta, 0)).
				return "COALESCE(" + string.Join(", ", fuentes) + ", " + respaldo + ")";
			}
			catch (Exception ex)
			{
				AppLogger.Debug("[PrecioVigenteSql] " + ex.Message);
				return respaldo;
			}
		}

		/// <summary>
		/// Adds a bound only for columns that exist, treating null bounds as 1. With both columns:
		/// " AND 1 &gt;= ISNULL(p.CantidadMinima, 1) AND 1 &lt;= ISNULL(p.CantidadMaxima, 1)". With
		/// neither: empty.
		/// </summary>
		private static string FiltroCantidad(SqlConnection cnn, SqlTransaction trx, string alias)
		{
			string filtro = string.Empty;
			if (Columna(cnn, trx, "Precios", "CantidadMinima"))
			{
				filtro = filtro + " AND 1 >= ISNULL(" + alias + ".CantidadMinima, 1)";
			}
			if (Columna(cnn, trx, "Precios", "CantidadMaxima"))
			{
				filtro = filtro + " AND 1 <= ISNULL(" + alias + ".CantidadMaxima, 1)";
			}
			return filtro;
		}

		private static bool Identificador(string s)
		{
			// Solo identificadores simples al estilo SQL: letra o guion bajo al
			// principio, luego alfanumérico o guion bajo. Evita que un caller pase
			// toda una expresión o sub-query por `alias` y se cuele porque
			// Expresion() interpola el string con $"...{alias}...".
			return !string.IsNullOrWhiteSpace(s) && Regex.IsMatch(s, "^[A-Za-z_][A-Za-z0-9_]*$");
		}

		private static bool Tabla(SqlConnection cnn, SqlTransaction trx, string tabla)
		{
			// Checks for a user table in dbo. The "T:" prefix keeps these cache keys apart from
			// column keys.
			return Sondear(cnn, trx, "T:" + tabla, "SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", ("@o", "dbo." + tabla));
		}

		private static bool Columna(SqlConnection cnn, SqlTransaction trx, string tabla, string col)
		{
			// COL_LENGTH is NULL when either the table or the column is missing.
			return Sondear(cnn, trx, "C:" + tabla + "." + col, "SELECT CASE WHEN COL_LENGTH(@o,@c) IS NULL THEN 0 ELSE 1 END", ("@o", "dbo." + tabla), ("@c", col));
		}

		private static bool Sondear(SqlConnection cnn, SqlTransaction trx, string clave, string sql, params (string n, string v)[] ps)
		{
			// Results are cached per server, database and key, so different databases reached
			// from one process keep separate answers.
			clave = cnn.DataSource + "|" + cnn.Database + "|" + clave;
			if (_existe.TryGetValue(clave, out var value))
			{
				return value;
			}
			using SqlCommand sqlCommand = new SqlCommand(sql, cnn, trx);
			(string, string)[] pares = ps;
			for (int i = 0; i < pares.Length; i++)
			{
				var (n, v) = pares[i];
				sqlCommand.Parameters.AddWithValue(n, v);
			}
			// Only a scalar of exactly 1 counts as present, and a null scalar counts as absent.
			// Exceptions are not caught here; they reach the callers' catch blocks.
			bool existe = Convert.ToInt32(sqlCommand.ExecuteScalar() ?? 0) == 1;
			_existe[clave] = existe;
			return existe;
		}
	}
}
