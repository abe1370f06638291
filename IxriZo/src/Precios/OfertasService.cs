/*
 * Reads, validates and stores product offers: automatic sale discounts given as a percentage, a
 * fixed amount or a price level, kept in the Ofertas table and its child tables for articles,
 * groupings, scope and price levels. At sale time ObtenerOfertaAplicada asks ObtenerCandidatas for
 * the offers that match the article, store, warehouse, level, date and hour, lets HidratarNiveles
 * resolve the level prices, and hands the remaining offers to OfertaDescuento.Elegir. The optional
 * offer columns and some optional tables are probed once per process and cached in static fields,
 * so the same SQL builders serve databases with or without them. GuardarCompleta,
 * CrearOfertaCaducidad and Eliminar each do all their writes, the audit entry included, in one
 * transaction that is rolled back on any error.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Articulos;
using IxriZo.Core.Ventas;
using IxriZo.Core.Franquicias;
using IxriZo.Helpers;
using IxriZo.Configuracion;
using IxriZo.Articulos;
using IxriZo.Consultas;
using IxriZo.Inventario;

namespace IxriZo.Precios
{
    /// <summary>
    /// Administración y consulta de las ofertas de producto (descuento automático en venta).
    /// Una oferta vale por rango de fechas o por cantidad vendida limitada, opcionalmente solo en un horario del día.
    /// </summary>
    public static class OfertasService
    {
        #region Esquema — columnas cuya existencia se detecta por separado

        /// <summary>
        /// Per-process schema flags. Null means "not asked yet"; once set they are reused by every
        /// later query until OlvidarEsquema clears the ones it resets.
        /// </summary>
        private static bool? _tieneMonto;
        private static bool? _tieneHora;

        /// <summary>
        /// Answers true only when both HoraInicio and HoraFin exist, because the hour filter and
        /// the save code use the two columns together. Any error while probing is cached as false,
        /// so later calls skip the hour columns instead of failing.
        /// </summary>
        private static bool TieneColumnasHora(SqlConnection cnn, SqlTransaction tx = null)
        {
            // Cached answer: the probe query runs at most once per process for as long as the flag
            // stays set.
            if (_tieneHora.HasValue) return _tieneHora.Value;
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Ofertas','HoraInicio') IS NOT NULL " +
                    " AND COL_LENGTH('dbo.Ofertas','HoraFin') IS NOT NULL THEN 1 ELSE 0 END", cnn, tx);
                // COL_LENGTH is NULL for a missing column, so the CASE yields 1 only when both
                // columns are present; a null scalar is treated as 0.
                _tieneHora = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { _tieneHora = false; }
            return _tieneHora.Value;
        }
        private static bool? _tieneNivel;

        /// <summary>
        /// Same probe pattern as TieneColumnasHora, for TipoDescuento and MontoDescuento. When it
        /// answers false, every offer is read as a percentage offer and saving an amount offer
        /// throws.
        /// </summary>
        private static bool TieneColumnasMonto(SqlConnection cnn, SqlTransaction tx = null)
        {
            if (_tieneMonto.HasValue) return _tieneMonto.Value;
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Ofertas','TipoDescuento') IS NOT NULL " +
                    " AND COL_LENGTH('dbo.Ofertas','MontoDescuento') IS NOT NULL THEN 1 ELSE 0 END", cnn, tx);
                _tieneMonto = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { _tieneMonto = false; }
            return _tieneMonto.Value;
        }

        /// <summary>
        /// Same probe pattern for NivelPrecioDestino and RespetaPrecioMejor. When false, level
        /// offers are never returned as candidates and saving one throws.
        /// </summary>
        private static bool TieneColumnasNivel(SqlConnection cnn, SqlTransaction tx = null)
        {
            if (_tieneNivel.HasValue) return _tieneNivel.Value;
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.Ofertas','NivelPrecioDestino') IS NOT NULL " +
                    " AND COL_LENGTH('dbo.Ofertas','RespetaPrecioMejor') IS NOT NULL THEN 1 ELSE 0 END", cnn, tx);
                _tieneNivel = Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { _tieneNivel = false; }
            return _tieneNivel.Value;
        }

        /// <summary>Olvida lo que se averiguó sobre el esquema en este proceso: las columnas de monto y de nivel de Ofertas, las columnas de agrupación y si existe la tabla de agrupaciones.</summary>
        internal static void OlvidarEsquema()
        {
            // Clearing the flags to null forces the next query to probe the schema again, for
            // example after the tables have been altered while the process runs.
            _tieneMonto = null;
            _tieneNivel = null;
            _colsAgrupacion = null;
            // The table cache is locked here as in TablaExisteCacheada. Removing the key makes the
            // next lookup query OBJECT_ID again.
            lock (_tablaCache)
            {
                _tablaCache.Remove("OfertasAgrupacion");
            }
        }

        /// <summary>Resuelve el precio por nivel de las candidatas en un solo pase. Las que no pueden evaluarse se SACAN de la lista para que no se apliquen.</summary>
        internal static void HidratarNiveles(List<OfertaCandidata> candidatas, Func<int, decimal> precioDeNivel)
        {
            // Walks the list from the end so that RemoveAt(i) only shifts items already visited.
            // With three items, removing index 2 and then index 0 leaves index 1 untouched.
            for (int i = candidatas.Count - 1; i >= 0; i--)
            {
                var c = candidatas[i];
                if (c.Tipo != TipoDescuentoOferta.Nivel) continue;
                // A level offer with no level resolver or no target level (zero or less) cannot be
                // priced, so it is removed rather than left with an unresolved base price.
                if (precioDeNivel == null || c.NivelDestino <= 0)
                {
                    AppLogger.Debug($"[OfertasService] oferta de nivel «{c.Nombre}» no evaluada: " +
                        (precioDeNivel == null ? "quien consultó no resuelve precios por nivel." : "no tiene nivel destino capturado."));
                    candidatas.RemoveAt(i);
                    continue;
                }
                decimal baseNivel;
                // A throwing resolver drops only that one offer; the remaining candidates are
                // still evaluated.
                try { baseNivel = precioDeNivel(c.NivelDestino); }
                catch (Exception ex)
                {
                    AppLogger.Debug($"[OfertasService] precio del nivel {c.NivelDestino}: {ex.Message}");
                    candidatas.RemoveAt(i);
                    continue;
                }
                // Stores the resolved base price on the candidate by building a copy with
                // PrecioNivelBase set and putting it back at the same index.
                candidatas[i] = c with { PrecioNivelBase = baseNivel };
            }
        }

        /// <summary>Resuelve la oferta y aplica las guardas. Sin <paramref name="precioDeNivel"/> las ofertas de nivel no participan.</summary>
        public static OfertaAplicada ObtenerOfertaAplicada(int idArticulo, decimal precioBaseUnitario, FiscalOferta fiscal,
                                                          int idTienda = 0, int idAlmacen = 0, int nivelPrecio = 0,
                                                          Func<int, decimal> precioDeNivel = null)
            => ObtenerOfertaAplicada(idArticulo, precioBaseUnitario, fiscal, idTienda, idAlmacen, nivelPrecio, precioDeNivel, out _);

        /// <summary>
        /// Resuelve la oferta y aplica las guardas, distinguiendo «no aplica» de «la consulta falló».
        /// </summary>
        public static OfertaAplicada ObtenerOfertaAplicada(int idArticulo, decimal precioBaseUnitario, FiscalOferta fiscal,
                                                          int idTienda, int idAlmacen, int nivelPrecio,
                                                          Func<int, decimal> precioDeNivel, out bool falloConsulta)
        {
            // falloConsulta is passed through from ObtenerCandidatas, so a caller can tell an
            // empty result caused by a failed query from an article that simply has no offer.
            var candidatas = ObtenerCandidatas(idArticulo, idTienda, idAlmacen, nivelPrecio, out falloConsulta);
            HidratarNiveles(candidatas, precioDeNivel);
            // Null means no offer applies: either none matched in SQL or every level offer was
            // dropped during hydration.
            if (candidatas.Count == 0) return null;
            OfertaAplicada aplicada = OfertaDescuento.Elegir(candidatas, precioBaseUnitario, fiscal, out var descartes);
            // Only diagnostics: when Elegir rejects every candidate, its reasons are logged; when
            // the chosen offer reports Topado, its Motivo is logged. The returned value is the
            // same either way.
            if (aplicada == null && descartes.Count > 0)
                AppLogger.Debug($"[OfertasService] artículo {idArticulo} sin oferta aplicada: {string.Join(" ", descartes)}");
            else if (aplicada != null && aplicada.Topado)
                AppLogger.Debug($"[OfertasService] artículo {idArticulo}, oferta «{aplicada.Nombre}»: {aplicada.Motivo}");
            return aplicada;
        }

        /// <summary>Ofertas activas y vigentes que aplican al artículo en el momento actual.</summary>
        public static List<OfertaCandidata> ObtenerCandidatas(int idArticulo, int idTienda = 0, int idAlmacen = 0, int nivelPrecio = 0)
            => ObtenerCandidatas(idArticulo, idTienda, idAlmacen, nivelPrecio, out _);

        /// <summary>
        /// Variante que reporta la falla de consulta por separado: una lista vacía con <paramref name="falloConsulta"/>
        /// en true no significa que el artículo no tenga oferta.
        /// </summary>
        public static List<OfertaCandidata> ObtenerCandidatas(int idArticulo, int idTienda, int idAlmacen, int nivelPrecio, out bool falloConsulta)
        {
            // Starts as false and turns true only in the catch block. Rows read before a failure
            // stay in the returned list.
            falloConsulta = false;
            var lista = new List<OfertaCandidata>();
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                bool tieneMonto = TieneColumnasMonto(cnn);
                bool tieneNivel = TieneColumnasNivel(cnn);
                // Each expression has a fallback for missing columns. Without the amount columns
                // every row reads as type 'P' with amount 0; without the level columns, target
                // level 0 and RespetaPrecioMejor true. The same text is reused in SELECT and WHERE
                // so both agree.
                string tipoExpr = tieneMonto ? "ISNULL(o.TipoDescuento,'P')" : "'P'";
                string montoExpr = tieneMonto ? "ISNULL(o.MontoDescuento,0)" : "CAST(0 AS DECIMAL(18,4))";
                string nivelExpr = tieneNivel ? "ISNULL(o.NivelPrecioDestino,0)" : "CAST(0 AS INT)";
                string respetaExpr = tieneNivel ? "ISNULL(o.RespetaPrecioMejor,1)" : "CAST(1 AS BIT)";
                // With the hour columns, VigenciaHoraOferta.CondicionSql compares them with the
                // current server time cast to TIME; without them no hour filter is added.
                bool tieneHora = TieneColumnasHora(cnn);
                string horaIni = tieneHora ? "o.HoraInicio" : "CAST(NULL AS TIME)";
                string horaFin = tieneHora ? "o.HoraFin" : "CAST(NULL AS TIME)";
                string filtroHora = tieneHora ? " AND " + VigenciaHoraOferta.CondicionSql(horaIni, horaFin, "CAST(" + HorarioSistema.SqlAhora() + " AS TIME)") : string.Empty;

                // La condición por agrupación va solo cuando existe la tabla de agrupaciones.
                string orAgrupa = CondicionAgrupacionSql(cnn, "o", "@IdArticulo");
                // An offer is a candidate when it lists the article in OfertasDetalle or matches
                // it through a grouping, is active, has a usable discount for its type ('M' needs
                // an amount above 0, 'N' a target level above 0, anything else a percentage above
                // 0), and is in force: 'F' needs today's date within FechaInicio and FechaFin
                // inclusive, 'C' needs CantidadVendida still below CantidadLimite. The scope and
                // level clauses are appended only when their tables exist.
                string sql = $@"
SELECT o.IdOferta, o.Nombre,
       {tipoExpr}  AS TipoDescuento,
       o.PorcentajeDescuento,
       {montoExpr} AS MontoDescuento,
       {nivelExpr} AS NivelPrecioDestino,
       {respetaExpr} AS RespetaPrecioMejor
FROM   Ofertas o
WHERE  (EXISTS (SELECT 1 FROM OfertasDetalle od WHERE od.IdOferta = o.IdOferta AND od.IdArticulo = @IdArticulo){orAgrupa})
  AND  o.Activo = 1
  AND  (
       ({tipoExpr} = 'M' AND {montoExpr} > 0)
    OR ({tipoExpr} = 'N' AND {nivelExpr} > 0)
    OR ({tipoExpr} NOT IN ('M','N') AND o.PorcentajeDescuento > 0)
  )
  AND  (
       (o.TipoVigencia = 'F'
        AND o.FechaInicio IS NOT NULL AND o.FechaFin IS NOT NULL
        AND CAST({HorarioSistema.SqlAhora()} AS DATE) BETWEEN o.FechaInicio AND o.FechaFin)
    OR (o.TipoVigencia = 'C'
        AND o.CantidadLimite IS NOT NULL
        AND o.CantidadVendida < o.CantidadLimite)
  )
  {filtroHora}
  {ClausulaAlcance("OfertasAlcance", "IdOferta", "o", TablaExisteCacheada(cnn, "OfertasAlcance"))}
  {ClausulaNivel("OfertasNivel", "IdOferta", "o", TablaExisteCacheada(cnn, "OfertasNivel"))}
ORDER BY o.IdOferta";
                // Only values are bound as parameters; the interpolated parts of the text come
                // from fixed strings in this class, cached schema answers and the grouping helper.
                using var cmd = new SqlCommand(sql, cnn);
                cmd.Parameters.AddWithValue("@IdArticulo", idArticulo);
                cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                cmd.Parameters.AddWithValue("@IdAlmacen", idAlmacen);
                cmd.Parameters.AddWithValue("@Nivel", nivelPrecio);
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read())
                {
                    // The type letter is trimmed and upper-cased before mapping: "M" is an amount,
                    // "N" a level, any other value a percentage.
                    string tipoTxt = rdr["TipoDescuento"]?.ToString()?.Trim().ToUpperInvariant() ?? "P";
                    // A null RespetaPrecioMejor reads as true, matching the ISNULL default in the
                    // query. Level offers leave here without a resolved level price;
                    // HidratarNiveles fills PrecioNivelBase afterwards.
                    lista.Add(new OfertaCandidata(
                        Convert.ToInt32(rdr["IdOferta"]),
                        rdr["Nombre"]?.ToString() ?? string.Empty,
                        tipoTxt == "M" ? TipoDescuentoOferta.Monto
                        : (tipoTxt == "N" ? TipoDescuentoOferta.Nivel : TipoDescuentoOferta.Porcentaje),
                        rdr["PorcentajeDescuento"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["PorcentajeDescuento"]),
                        rdr["MontoDescuento"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["MontoDescuento"]),
                        rdr["NivelPrecioDestino"] == DBNull.Value ? 0 : Convert.ToInt32(rdr["NivelPrecioDestino"]),
                        rdr["RespetaPrecioMejor"] == DBNull.Value || Convert.ToBoolean(rdr["RespetaPrecioMejor"]),
                        0m));
                }
            }
            catch (Exception ex) { falloConsulta = true; AppLogger.Debug("[OfertasService.Candidatas] " + ex.Message); }
            // On failure the caller gets whatever was read plus falloConsulta set to true; no
            // exception is thrown out of this method.
            return lista;
        }

        #endregion

        #region otros

        /// <summary>Clave que muestra el detalle para una regla de agrupación: «★ » y el nombre del ámbito en mayúsculas.</summary>
        public static string ClaveDeRegla(AgrupacionBusqueda ambito) => $"★ {OfertaAgrupacion.Nombre(ambito).ToUpperInvariant()}";


        /// <summary>Nombre que muestra el detalle para una regla de agrupación: aplica a todos los artículos del grupo.</summary>
        public static string NombreDeRegla(string nombre) => nombre + " — todos sus artículos, incluidos los que se den de alta después";

        #endregion

        #region Agrupación

        /// <summary>Columnas de agrupación en <c>Articulos</c>, cacheadas por proceso.</summary>
        private static volatile Dictionary<AgrupacionBusqueda, string> _colsAgrupacion;

        public const string ColAmbito = "Ambito";
        public const string ColIdAmbito = "IdAmbito";

        private static IReadOnlyDictionary<AgrupacionBusqueda, string> ColumnasAgrupacion(SqlConnection cnn)
        {
            // Reads the volatile field once into a local so the null check and the returned value
            // refer to the same dictionary.
            var negocio = _colsAgrupacion;
            if (negocio != null) return negocio;
            var nuevo = new Dictionary<AgrupacionBusqueda, string>();
            // One column lookup per scope listed in OfertaAgrupacion.Ambitos. Two threads arriving
            // together may both build the map; the last assignment wins and both results come from
            // the same lookups.
            foreach (var ambito in OfertaAgrupacion.Ambitos)
                nuevo[ambito] = AgrupacionCatalogoRepo.ColumnaEnArticulos(cnn, ambito);
            _colsAgrupacion = nuevo;
            return nuevo;
        }

        /// <summary>Término «o por alguna agrupación» de la consulta de ofertas aplicables; vacío si la base no tiene la tabla.</summary>
        private static string CondicionAgrupacionSql(SqlConnection cnn, string aliasOferta, string exprIdArticulo)
        {
            // The cached table check keeps this from querying OBJECT_ID on every candidate search.
            if (!TablaExisteCacheada(cnn, "OfertasAgrupacion")) return string.Empty;
            var cond = OfertaAgrupacion.CondicionSql(aliasOferta, exprIdArticulo, ColumnasAgrupacion(cnn), true);
            // The leading " OR " is there because the result is pasted right after the
            // OfertasDetalle EXISTS inside one pair of parentheses; an empty string leaves that
            // test alone.
            return cond.Aplica ? " OR " + cond.Sql : string.Empty;
        }

        /// <summary>Si la base tiene la tabla de agrupaciones; ante un error responde que no.</summary>
        public static bool HayTablaAgrupacion()
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // Not cached: each call opens its own connection and asks the server again.
                return TablaExisteOf(cnn, "OfertasAgrupacion");
            }
            catch { return false; }
        }

        /// <summary>
        /// Wraps GuardarAgrupacionesEnTx in its own transaction: on any error it attempts a
        /// rollback and rethrows, so either the whole rule set is replaced or nothing changes.
        /// </summary>
        public static void GuardarAgrupaciones(int idOferta,
            IEnumerable<(AgrupacionBusqueda Ambito, int IdValor)> reglas)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var tx = cnn.BeginTransaction();
            try { GuardarAgrupacionesEnTx(cnn, tx, idOferta, reglas); tx.Commit(); }
            catch { try { tx.Rollback(); } catch { /* la conexión pudo morir: el catch original prevalece */ } throw; }
        }

        private static void GuardarAgrupacionesEnTx(SqlConnection cnn, SqlTransaction tx, int idOferta,
            IEnumerable<(AgrupacionBusqueda Ambito, int IdValor)> reglas)
        {
            // A rule is kept only if it has a positive id and its scope has non-empty text for the
            // Ambito column; Distinct drops repeated (scope, id) pairs so each one is inserted
            // once. A null list counts as empty.
            var vigentes = (reglas ?? Enumerable.Empty<(AgrupacionBusqueda, int)>()).Where(r => r.IdValor > 0 && OfertaAgrupacion.Ambito(r.Ambito).Length > 0).Distinct().ToList();
            if (!TablaExisteOf(cnn, "OfertasAgrupacion", tx))
            {
                // Sin la tabla solo es error si hay reglas que guardar.
                if (vigentes.Count == 0) return;
                throw new InvalidOperationException("Esta base no tiene la tabla de agrupaciones de oferta (migración 1.9.320.24): la familia, subfamilia o categoría completa no se puede guardar hasta aplicarla (Administración → Verificar tablas).");
            }
            // Replace-all: every stored rule for the offer is deleted and the filtered list is
            // inserted again, so an empty list clears the offer's groupings.
            using (var del = new SqlCommand("DELETE FROM dbo.OfertasAgrupacion WHERE IdOferta = @Id", cnn, tx))
            { del.Parameters.AddWithValue("@Id", idOferta); del.ExecuteNonQuery(); }
            foreach (var r in vigentes)
            {
                using var ins = new SqlCommand("INSERT INTO dbo.OfertasAgrupacion (IdOferta, Ambito, IdAmbito) VALUES (@Id, @A, @V)", cnn, tx);
                ins.Parameters.AddWithValue("@Id", idOferta);
                ins.Parameters.AddWithValue("@A", OfertaAgrupacion.Ambito(r.Ambito));
                ins.Parameters.AddWithValue("@V", r.IdValor);
                ins.ExecuteNonQuery();
            }
        }

        /// <summary>Las reglas de agrupación guardadas, en el mismo orden con que se capturaron.</summary>
        public static List<(AgrupacionBusqueda Ambito, int IdValor)> ObtenerAgrupaciones(int idOferta)
        {
            try { using var cnn = SqlConnectionFactory.OpenNew(); return ObtenerAgrupaciones(cnn, idOferta); }
            catch (Exception ex) { AppLogger.Debug("[OfertasService.Agrupacion] " + ex.Message); return new List<(AgrupacionBusqueda, int)>(); }
        }

        private static List<(AgrupacionBusqueda Ambito, int IdValor)> ObtenerAgrupaciones(SqlConnection cnn, int idOferta)
        {
            var lista = new List<(AgrupacionBusqueda Ambito, int IdValor)>();
            // An offer id of zero or less, or a database without the table, returns an empty list
            // without querying.
            if (idOferta <= 0 || !TablaExisteOf(cnn, "OfertasAgrupacion")) return lista;
            // Ordering by the row identity returns the rules in the order they were inserted,
            // which GuardarAgrupacionesEnTx makes the order of the captured list.
            using var cmd = new SqlCommand("SELECT Ambito, IdAmbito FROM dbo.OfertasAgrupacion WHERE IdOferta = @Id ORDER BY IdOfertaAgrupacion", cnn);
            cmd.Parameters.AddWithValue("@Id", idOferta);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                var ambito = OfertaAgrupacion.AmbitoDeTexto(rdr[ColAmbito]?.ToString());
                // Rows whose Ambito text maps to Ninguna or whose IdAmbito is null are skipped
                // instead of failing the read.
                if (ambito == AgrupacionBusqueda.Ninguna || rdr[ColIdAmbito] == DBNull.Value) continue;
                lista.Add((ambito, Convert.ToInt32(rdr[ColIdAmbito])));
            }
            return lista;
        }

        /// <summary>Los artículos que caen bajo las reglas dadas, distinguiendo «ninguno» de «falló la consulta».</summary>
        public static List<int> ArticulosPorAgrupacion(IEnumerable<(AgrupacionBusqueda Ambito, int IdValor)> reglas, out bool falloConsulta)
        {
            falloConsulta = false;
            var ids = new List<int>();
            // Only positive ids and distinct (scope, id) pairs take part; with none left the
            // method returns an empty list and falloConsulta stays false.
            var validas = (reglas ?? Enumerable.Empty<(AgrupacionBusqueda, int)>())
                .Where(r => r.IdValor > 0).Distinct().ToList();
            if (validas.Count == 0) return ids;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                var negocio = ColumnasAgrupacion(cnn);
                var sql = new List<string>();
                // Builds one IN test per scope and joins them with OR. Two rules of one scope with
                // ids 3 and 5 and one of another scope with id 2, mapped to columns X and Y, give
                // "a.[X] IN (3,5) OR a.[Y] IN (2)".
                foreach (var grupo in validas.GroupBy(r => r.Ambito))
                {
                    string col = negocio.TryGetValue(grupo.Key, out var v) ? v ?? "" : "";
                    // Column names are written into the SQL text, so only names made of letters,
                    // digits and underscores are accepted; a scope with no column or any other
                    // character is skipped.
                    if (col.Length == 0 || col.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_')) continue;
                    // The ids are integers, so they are written straight into the IN list without
                    // parameters.
                    sql.Add($"a.[{col}] IN ({string.Join(",", grupo.Select(g => g.IdValor))})");
                }
                if (sql.Count == 0) return ids;
                // If every scope was skipped the method has already returned an empty list, so
                // this query always has at least one condition.
                using var cmd = new SqlCommand("SELECT a.IdArticulo FROM dbo.Articulos a WHERE " + string.Join(" OR ", sql), cnn);
                using var rdr = cmd.ExecuteReader();
                while (rdr.Read()) if (rdr[0] != DBNull.Value) ids.Add(Convert.ToInt32(rdr[0]));
            }
            catch (Exception ex) { falloConsulta = true; AppLogger.Debug("[OfertasService.ArticulosPorAgrupacion] " + ex.Message); }
            return ids;
        }

        /// <summary>
        /// Agrega al detalle las reglas de agrupación como filas al inicio, marcadas en <see cref="ColAmbito"/> y <see cref="ColIdAmbito"/>. El nombre se busca en el catálogo del ámbito.
        /// </summary>
        private static void AgregarAgrupacionesAlDetalle(SqlConnection cnn, int idOferta, DataTable dt)
        {
            // Makes sure the detail table has the two grouping columns, with empty text and zero
            // as defaults, and replaces nulls in the existing article rows so callers can read
            // both columns without DBNull checks.
            if (!dt.Columns.Contains(ColAmbito)) dt.Columns.Add(ColAmbito, typeof(string)).DefaultValue = string.Empty;
            if (!dt.Columns.Contains(ColIdAmbito)) dt.Columns.Add(ColIdAmbito, typeof(int)).DefaultValue = 0;
            foreach (DataRow dr in dt.Rows)
            {
                if (dr[ColAmbito] == DBNull.Value) dr[ColAmbito] = string.Empty;
                if (dr[ColIdAmbito] == DBNull.Value) dr[ColIdAmbito] = 0;
            }
            // Read on the same connection as the article detail. With no rules the table keeps
            // only its article rows plus the new columns.
            var reglas = ObtenerAgrupaciones(cnn, idOferta);
            if (reglas.Count == 0) return;
            var nombresPorAmbito = new Dictionary<AgrupacionBusqueda, Dictionary<int, string>>();
            // Each rule row is inserted at position 0, so the list is walked backwards to keep
            // capture order. Rules A, B, C are inserted as C, then B, then A, leaving A, B, C at
            // the top above the articles.
            for (int i = reglas.Count - 1; i >= 0; i--)
            {
                var (ambito, id) = reglas[i];
                // The catalog of each scope is listed once and reused for every rule of that
                // scope. If listing fails the empty map is still cached, so later rules of that
                // scope fall back without retrying.
                if (!nombresPorAmbito.TryGetValue(ambito, out var nombres))
                {
                    nombres = new Dictionary<int, string>();
                    try
                    {
                        foreach (DataRow dr in AgrupacionCatalogoRepo.Listar(ambito).Rows) nombres[Convert.ToInt32(dr["Id"])] = dr["Nombre"]?.ToString() ?? string.Empty;
                    }
                    catch (Exception ex) { AppLogger.Debug("[OfertasService.Agrupacion] nombres: " + ex.Message); }
                    nombresPorAmbito[ambito] = nombres;
                }
                // A rule whose id is not in the catalog, or whose name is empty, is shown as "#"
                // plus its id, for example "#12".
                string nombre = nombres.TryGetValue(id, out var n) && n.Length > 0 ? n : $"#{id}";
                var r = dt.NewRow();
                r["IdDetalle"] = 0; r["IdArticulo"] = 0;
                r["Clave"] = ClaveDeRegla(ambito); r["NombreArticulo"] = NombreDeRegla(nombre);
                r["PrecioVenta"] = DBNull.Value;
                r[ColAmbito] = OfertaAgrupacion.Ambito(ambito); r[ColIdAmbito] = id;
                // IdDetalle and IdArticulo are 0 and PrecioVenta is DBNull, which separates these
                // grouping rows from article rows; the rule itself is carried in Ambito and
                // IdAmbito.
                dt.Rows.InsertAt(r, 0);
            }
        }

        #endregion

        #region Alcance a tiendas / almacenes

        /// <summary>Condición de alcance: sin filas vale en toda la cadena; con filas, solo en las tiendas/almacenes indicados.</summary>
        internal static string ClausulaAlcance(string tablaAlcance, string colFk, string aliasPadre, bool tablaExiste)
        {
            // With no scope table the clause is empty and every offer applies in every store and
            // warehouse.
            if (!tablaExiste) return string.Empty;
            // No rows: applies everywhere. Otherwise stores and warehouses are checked separately:
            // if any row names a store, one row must name @IdTienda, and if any row names a
            // warehouse, one row must name @IdAlmacen. With rows (store 4, no warehouse) and (no
            // store, warehouse 7), store 4 with warehouse 7 matches, while store 4 with warehouse
            // 8 does not.
            return $@"
  AND (
       NOT EXISTS (SELECT 1 FROM {tablaAlcance} al WHERE al.{colFk} = {aliasPadre}.{colFk})
    OR (
        (NOT EXISTS (SELECT 1 FROM {tablaAlcance} al WHERE al.{colFk}={aliasPadre}.{colFk} AND al.IdTienda IS NOT NULL)
         OR EXISTS    (SELECT 1 FROM {tablaAlcance} al WHERE al.{colFk}={aliasPadre}.{colFk} AND al.IdTienda=@IdTienda))
        AND
        (NOT EXISTS (SELECT 1 FROM {tablaAlcance} al WHERE al.{colFk}={aliasPadre}.{colFk} AND al.IdAlmacen IS NOT NULL)
         OR EXISTS    (SELECT 1 FROM {tablaAlcance} al WHERE al.{colFk}={aliasPadre}.{colFk} AND al.IdAlmacen=@IdAlmacen))
       )
  )";
        }

        /// <summary>Condición de nivel de precio: sin filas vale en todos los niveles; con filas, solo en el nivel indicado.</summary>
        internal static string ClausulaNivel(string tablaNivel, string colFk, string aliasPadre, bool tablaExiste)
        {
            // Same shape as ClausulaAlcance for price levels: no rows means every level; with
            // rows, one must equal @Nivel. An empty string when the table is missing adds no
            // condition.
            if (!tablaExiste) return string.Empty;
            return $@"
  AND (
       NOT EXISTS (SELECT 1 FROM {tablaNivel} nv WHERE nv.{colFk} = {aliasPadre}.{colFk})
    OR EXISTS      (SELECT 1 FROM {tablaNivel} nv WHERE nv.{colFk} = {aliasPadre}.{colFk} AND nv.NivelPrecio = @Nivel)
  )";
        }

        /// <summary>
        /// Process-wide cache of table existence keyed by name without regard to case. The database
        /// query runs outside the lock, so two callers can both query; each writes the same answer.
        /// </summary>
        internal static bool TablaExisteCacheada(SqlConnection cnn, string tabla)
        {
            lock (_tablaCache)
            {
                if (_tablaCache.TryGetValue(tabla, out bool existe)) return existe;
            }
            bool resultado = TablaExisteOf(cnn, tabla);
            lock (_tablaCache)
            {
                _tablaCache[tabla] = resultado;
            }
            return resultado;
        }

        /// <summary>Niveles de precio a los que se limita la oferta. Vacío = todos.</summary>
        public static List<int> ObtenerNiveles(int idOferta) => ObtenerNivelesGenerico("OfertasNivel", "IdOferta", idOferta);

        /// <summary>
        /// The table and column names go through QN before being written into the SQL. It opens its
        /// own connection and returns an empty list, meaning no level restriction, when the table
        /// does not exist.
        /// </summary>
        internal static List<int> ObtenerNivelesGenerico(string tabla, string colFk, int idPadre)
        {
            var niveles = new List<int>();
            using var cnn = SqlConnectionFactory.OpenNew();
            if (!TablaExisteOf(cnn, tabla)) return niveles;
            using var cmd = new SqlCommand($"SELECT NivelPrecio FROM {QN(tabla)} WHERE {QN(colFk)}=@Id ORDER BY NivelPrecio", cnn);
            cmd.Parameters.AddWithValue("@Id", idPadre);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
                if (rdr["NivelPrecio"] != DBNull.Value) niveles.Add(Convert.ToInt32(rdr["NivelPrecio"]));
            return niveles;
        }

        /// <summary>Tiendas y almacenes que la acotan. Vacías = en toda la cadena.</summary>
        public static (List<int> Tiendas, List<int> Almacenes) ObtenerAlcance(int idOferta)
            => AlcancePromocionesRepo.Leer(TablaAlcance.Ofertas, idOferta);


        /// <summary>
        /// Wraps an identifier in square brackets and doubles any closing bracket, so a name such
        /// as a]b becomes [a]]b]. Null becomes an empty bracketed name.
        /// </summary>
        private static string QN(string ident) => "[" + (ident ?? string.Empty).Replace("]", "]]") + "]";

        /// <summary>
        /// OBJECT_ID with type 'U' only finds user tables, and the name is always looked up under
        /// the dbo schema. The optional transaction lets callers probe inside an open transaction.
        /// </summary>
        private static bool TablaExisteOf(SqlConnection cnn, string tabla, SqlTransaction tx = null)
        {
            using var cmd = new SqlCommand("SELECT CASE WHEN OBJECT_ID(@t,'U') IS NULL THEN 0 ELSE 1 END", cnn, tx);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }

        #endregion

        #region Consulta y captura de ofertas

        /// <summary>
        /// The Obsolete attribute is marked as an error, so any call to this method or to
        /// IncrementarCantidadVendida fails to compile; the sold quantity is taken by
        /// PromocionesConsumoService.ConsumirEnTx within the sale.
        /// </summary>
        [Obsolete("El tope se consume DENTRO de la venta: PromocionesConsumoService.ConsumirEnTx (V602).", true)]
        public static bool HayOfertasPorCantidadActivas()
        {
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                using var cmd = new SqlCommand("SELECT CASE WHEN EXISTS (SELECT 1 FROM Ofertas WHERE Activo = 1 AND TipoVigencia = 'C' AND CantidadLimite IS NOT NULL AND CantidadVendida < CantidadLimite) THEN 1 ELSE 0 END", cnn);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return true; }
        }

        [Obsolete("El tope se consume DENTRO de la venta: PromocionesConsumoService.ConsumirEnTx (V602).", true)]
        public static void IncrementarCantidadVendida(int idOferta, decimal cantidad)
        {
            // Zero or negative ids and quantities do nothing.
            if (idOferta <= 0 || cantidad <= 0m) return;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // Adds the quantity but never past CantidadLimite, and only touches active
                // quantity offers that still have room: sold 8 of 10 plus 5 leaves 10, not 13.
                using var cmd = new SqlCommand(@"
UPDATE dbo.Ofertas
SET    CantidadVendida = CASE WHEN CantidadVendida + @Cant > CantidadLimite
                              THEN CantidadLimite
                              ELSE CantidadVendida + @Cant END
WHERE  IdOferta = @IdOferta
  AND  Activo = 1
  AND  TipoVigencia = 'C'
  AND  CantidadLimite IS NOT NULL
  AND  CantidadVendida < CantidadLimite", cnn);
                cmd.Parameters.AddWithValue("@IdOferta", idOferta);
                // Fractional quantities are rounded up before adding, so 2.3 pieces count as 3.
                cmd.Parameters.AddWithValue("@Cant", (int)Math.Ceiling(cantidad));
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { AppLogger.Debug("[OfertasService] " + ex.Message); }
        }

        /// <summary>
        /// Lists every offer, active ones first and then by name. The type, amount and level
        /// columns are always present in the result, with fallbacks when the schema lacks them; the
        /// hour columns appear only when they exist.
        /// </summary>
        public static DataTable ObtenerOfertas()
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            bool tieneMonto = TieneColumnasMonto(cnn);
            bool tieneNivel = TieneColumnasNivel(cnn);
            string tipoExpr = tieneMonto ? "ISNULL(TipoDescuento,'P')" : "'P'";
            string montoExpr = tieneMonto ? "ISNULL(MontoDescuento,0)" : "CAST(0 AS DECIMAL(18,4))";
            string nivelExpr = tieneNivel ? "ISNULL(NivelPrecioDestino,0)" : "CAST(0 AS INT)";
            string colsHora = TieneColumnasHora(cnn) ? ", HoraInicio, HoraFin" : "";
            string sql = $@"
SELECT IdOferta, Nombre, PorcentajeDescuento,
       {tipoExpr}  AS TipoDescuento,
       {montoExpr} AS MontoDescuento,
       {nivelExpr}  AS NivelPrecioDestino,
       TipoVigencia,
       FechaInicio, FechaFin, CantidadLimite, CantidadVendida, Activo{colsHora}
FROM   Ofertas
ORDER  BY Activo DESC, Nombre";
            var dt = new DataTable();
            using var cmd = new SqlCommand(sql, cnn);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Convenience overload that discards the failure flag, so an empty result may also mean
        /// the query failed.
        /// </summary>
        public static List<ConflictoCosto> RevisarCostoContraPrecios(IEnumerable<int> idsArticulos, IEnumerable<int> nivelesOferta,
            bool esMonto, bool esNivel, decimal valor, decimal margenMinimoPct)
            => RevisarCostoContraPrecios(idsArticulos, nivelesOferta, esMonto, esNivel, valor, margenMinimoPct, out _);

        /// <summary>Artículos y niveles en los que el precio con la oferta queda por debajo del margen mínimo sobre el costo.</summary>
        public static List<ConflictoCosto> RevisarCostoContraPrecios(IEnumerable<int> idsArticulos, IEnumerable<int> nivelesOferta,
            bool esMonto, bool esNivel, decimal valor, decimal margenMinimoPct, out bool falloConsulta)
        {
            falloConsulta = false;
            var conflictos = new List<ConflictoCosto>();
            // Only positive, distinct article ids are checked. No articles, a discount value of
            // zero or less, or a minimum margin of zero or less returns no conflicts without
            // touching the database.
            var ids = (idsArticulos ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            if (ids.Count == 0 || valor <= 0m || margenMinimoPct <= 0m) return conflictos;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                // Article column names are detected at run time; if none of the candidates exists,
                // the first name is used anyway.
                string colClave = DetectarColumna(cnn, "Articulos", "Clave", "Codigo", "SKU");
                string colNombre = DetectarColumna(cnn, "Articulos", "Descripcion", "Nombre");
                string colPrecio = DetectarColumna(cnn, "Articulos", "PrecioBase", "PrecioVenta", "Precio");
                string costoExpr = CostoActualSql.Expresion(cnn, "a", null);
                // Tax data per article. If the lookup fails the map stays empty and every article
                // is treated as having zero rates, which makes base and net prices equal.
                var fiscalPorArticulo = new Dictionary<int, (decimal, decimal, decimal, bool)>();
                try { fiscalPorArticulo = PrecioNetoSqlHelper.ObtenerFiscalArticulosDetalle(cnn, null, false, null); }
                catch (Exception ex) { AppLogger.Debug("[OfertasService.Costo] fiscal: " + ex.Message); }
                var niveles = (nivelesOferta ?? Enumerable.Empty<int>()).Where(n => n > 0).Distinct().ToList();
                // An offer limited to no levels applies to all of them, so every level present in
                // Precios is checked, or level 1 alone if none can be read.
                if (niveles.Count == 0) niveles = NivelesDePrecioExistentes(cnn);
                // For a level offer, valor carries the target level, so it is cast to int (2.0
                // becomes 2) and the target base prices are read once for all articles, not once
                // per level.
                var basesNivel = esNivel ? LeerBasePorNivel(cnn, ids, (int)valor, colPrecio, fiscalPorArticulo) : null;
                string lista = string.Join(",", ids);
                foreach (int nivel in niveles)
                {
                    var frag = PrecioNetoSqlHelper.ConstruirPorNivel(cnn, nivel, "a", "IdArticulo", colPrecio);
                    using var cmd = new SqlCommand($@"
SELECT a.IdArticulo, a.{colClave} AS Clave, a.{colNombre} AS Nombre,
       {frag.Expr} AS PrecioNeto, {costoExpr} AS Costo
FROM   Articulos a{frag.OuterApply}{frag.JoinEsquema}
WHERE  a.IdArticulo IN ({lista})", cnn);
                    frag.AgregarParametros(cmd);
                    using var rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        int id = Convert.ToInt32(rdr["IdArticulo"]);
                        decimal neto = rdr["PrecioNeto"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["PrecioNeto"]);
                        decimal costo = rdr["Costo"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["Costo"]);
                        // Articles with no positive net price at this level are skipped; there is
                        // no price to compare with cost.
                        if (neto <= 0m) continue;
                        var fis = fiscalPorArticulo.TryGetValue(id, out var f) ? f : (0m, 0m, 0m, false);
                        var fiscal = new FiscalOferta(fis.Item1, fis.Item2, fis.Item3, fis.Item4);
                        // The discount rules work on the price before tax, so the net price is
                        // converted back to a base price using the article's tax data.
                        decimal baseActual = CalculosPrecio.BaseDesdeNeto(neto, fis.Item1, fis.Item2, fis.Item3);
                        decimal baseFinal;
                        if (esNivel)
                        {
                            // A level offer uses the target level's base price as the final price;
                            // articles with no positive price at that level are skipped.
                            if (basesNivel == null || !basesNivel.TryGetValue(id, out baseFinal)) continue;
                        }
                        else if (esMonto)
                            baseFinal = baseActual - OfertaDescuento.DescuentoBaseUnitario(valor, fiscal);
                        else
                            baseFinal = baseActual * (1m - Math.Min(100m, valor) / 100m);
                        // The final price is clamped at zero. For a percentage, the rate is capped
                        // at 100: base 200 at 15 gives 170, while 150 counts as 100 and gives 0.
                        if (baseFinal < 0m) baseFinal = 0m;
                        string nombre = rdr["Nombre"]?.ToString()?.Trim() ?? string.Empty;
                        // The margin check uses the configured profit method; only results that
                        // raise an alert become conflicts.
                        var margen = MargenMinimoRegla.Evaluar(baseFinal, costo, margenMinimoPct, nombre, true, MetodoUtilidadConfig.Metodo);
                        if (margen.Alerta)
                            conflictos.Add(new ConflictoCosto(id, rdr["Clave"]?.ToString()?.Trim() ?? string.Empty, nombre, nivel,
                                baseActual, baseFinal, costo, fiscal, margen));
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, on the connection, a level query or a read, ends the whole review;
                // conflicts found before it stay in the list and a warning is logged.
                falloConsulta = true;
                AppLogger.Warn("[OfertasService.Costo] la revisión del piso de utilidad no se pudo hacer: " + ex.Message);
            }
            return conflictos;
        }

        /// <summary>
        /// Returns the base price per article at one level, converted from the net price with each
        /// article's tax data; a level of zero or less returns an empty map.
        /// </summary>
        private static Dictionary<int, decimal> LeerBasePorNivel(SqlConnection cnn, List<int> ids, int nivel, string colPrecio,
            Dictionary<int, (decimal, decimal, decimal, bool)> fiscal)
        {
            var bases = new Dictionary<int, decimal>();
            if (nivel <= 0) return bases;
            var frag = PrecioNetoSqlHelper.ConstruirPorNivel(cnn, nivel, "a", "IdArticulo", colPrecio);
            using var cmd = new SqlCommand($@"
SELECT a.IdArticulo, {frag.Expr} AS PrecioNeto
FROM   Articulos a{frag.OuterApply}{frag.JoinEsquema}
WHERE  a.IdArticulo IN ({string.Join(",", ids)})", cnn);
            frag.AgregarParametros(cmd);
            using var rdr = cmd.ExecuteReader();
            while (rdr.Read())
            {
                int id = Convert.ToInt32(rdr["IdArticulo"]);
                decimal neto = rdr["PrecioNeto"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["PrecioNeto"]);
                // Zero or missing net prices leave the article out of the map, which callers read
                // as "no target price".
                if (neto <= 0m) continue;
                var fis = fiscal.TryGetValue(id, out var f) ? f : (0m, 0m, 0m, false);
                bases[id] = CalculosPrecio.BaseDesdeNeto(neto, fis.Item1, fis.Item2, fis.Item3);
            }
            return bases;
        }

        /// <summary>Artículos y niveles en los que el monto de la oferta no cabe en el precio.</summary>
        public static List<ConflictoMonto> RevisarMontoContraPrecios(IEnumerable<int> idsArticulos, IEnumerable<int> nivelesOferta, decimal montoNeto)
        {
            var conflictos = new List<ConflictoMonto>();
            // Only positive, distinct ids; an amount of zero or less returns no conflicts. Unlike
            // the cost review this method has no failure flag: errors are logged and whatever was
            // found is returned.
            var ids = (idsArticulos ?? Enumerable.Empty<int>()).Where(i => i > 0).Distinct().ToList();
            if (ids.Count == 0 || montoNeto <= 0m) return conflictos;
            try
            {
                using var cnn = SqlConnectionFactory.OpenNew();
                string colClave = DetectarColumna(cnn, "Articulos", "Clave", "Codigo", "SKU");
                string colNombre = DetectarColumna(cnn, "Articulos", "Descripcion", "Nombre");
                string colPrecio = DetectarColumna(cnn, "Articulos", "PrecioBase", "PrecioVenta", "Precio");
                var fiscalPorArticulo = new Dictionary<int, (decimal, decimal, decimal, bool)>();
                try { fiscalPorArticulo = PrecioNetoSqlHelper.ObtenerFiscalArticulosDetalle(cnn, null, false, null); }
                catch (Exception ex) { AppLogger.Debug("[OfertasService.Validar] fiscal: " + ex.Message); }
                var niveles = (nivelesOferta ?? Enumerable.Empty<int>()).Where(n => n > 0).Distinct().ToList();
                // Same level fallback as the cost review: no explicit levels means every level in
                // Precios, or just level 1.
                if (niveles.Count == 0) niveles = NivelesDePrecioExistentes(cnn);
                string lista = string.Join(",", ids);
                foreach (int nivel in niveles)
                {
                    var frag = PrecioNetoSqlHelper.ConstruirPorNivel(cnn, nivel, "a", "IdArticulo", colPrecio);
                    using var cmd = new SqlCommand($@"
SELECT a.IdArticulo, a.{colClave} AS Clave, a.{colNombre} AS Nombre, {frag.Expr} AS PrecioNeto
FROM   Articulos a{frag.OuterApply}{frag.JoinEsquema}
WHERE  a.IdArticulo IN ({lista})", cnn);
                    frag.AgregarParametros(cmd);
                    using var rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                    {
                        int id = Convert.ToInt32(rdr["IdArticulo"]);
                        decimal neto = rdr["PrecioNeto"] == DBNull.Value ? 0m : Convert.ToDecimal(rdr["PrecioNeto"]);
                        // Missing tax data is replaced by zero rates and false, so the amount is
                        // compared with the net price as it is.
                        var fiscal = fiscalPorArticulo.TryGetValue(id, out var f)
                            ? new FiscalOferta(f.Item1, f.Item2, f.Item3, f.Item4)
                            : new FiscalOferta(0m, 0m, 0m, false);
                        // The most that can be taken off this net price is worked out first; the
                        // offer's amount is then compared with it, and any result other than Ok
                        // records a conflict for that article and level.
                        decimal tope = OfertaDescuento.MontoMaximoDescontable(neto, fiscal);
                        var veredicto = OfertaDescuento.ValidarMonto(montoNeto, tope);
                        if (veredicto != ValidacionMonto.Ok)
                            conflictos.Add(new ConflictoMonto(id, rdr["Clave"]?.ToString()?.Trim() ?? string.Empty,
                                rdr["Nombre"]?.ToString()?.Trim() ?? string.Empty, nivel, neto, tope, veredicto));
                    }
                }
            }
            catch (Exception ex) { AppLogger.Debug("[OfertasService.Validar] " + ex.Message); }
            return conflictos;
        }

        /// <summary>
        /// Lists the distinct price levels in Precios. Three column spellings are tried in order,
        /// null levels count as 1, and an empty result or any error still yields [1], so callers
        /// always get at least one level.
        /// </summary>
        private static List<int> NivelesDePrecioExistentes(SqlConnection cnn)
        {
            var niveles = new List<int>();
            try
            {
                string col = ColExiste(cnn, "Precios", "NivelPrecio") ? "NivelPrecio"
                           : ColExiste(cnn, "Precios", "nivel_precio") ? "nivel_precio"
                           : ColExiste(cnn, "Precios", "nivel") ? "nivel" : "";
                if (!string.IsNullOrEmpty(col))
                {
                    // The column name comes from the three fixed names above, so it is bracketed
                    // directly into the SQL.
                    using var cmd = new SqlCommand("SELECT DISTINCT ISNULL([" + col + "],1) FROM dbo.Precios ORDER BY 1", cnn);
                    using var rdr = cmd.ExecuteReader();
                    while (rdr.Read())
                        if (rdr[0] != DBNull.Value) niveles.Add(Convert.ToInt32(rdr[0]));
                }
            }
            catch (Exception ex) { AppLogger.Debug("[OfertasService.Niveles] " + ex.Message); }
            if (niveles.Count == 0) niveles.Add(1);
            return niveles;
        }

        /// <summary>
        /// Returns false on any error, which the caller treats the same as a missing column.
        /// </summary>
        private static bool ColExiste(SqlConnection cnn, string tabla, string columna)
        {
            try
            {
                using var cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch { return false; }
        }

        /// <summary>
        /// Article rows come ordered by the detected key column; AgregarAgrupacionesAlDetalle then
        /// puts the grouping rules above them, so rules always come first.
        /// </summary>
        public static DataTable ObtenerDetalle(int idOferta)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            string colClave = DetectarColumna(cnn, "Articulos", "Clave", "Codigo", "SKU");
            string colNombre = DetectarColumna(cnn, "Articulos", "Descripcion", "Nombre");
            string colPrecio = DetectarColumna(cnn, "Articulos", "PrecioBase", "PrecioVenta", "Precio");
            // An article that no longer exists in Articulos drops out because of the inner join. A
            // null price shows as 0.
            string sql = $@"
SELECT od.IdDetalle, od.IdArticulo,
       a.{colClave}    AS Clave,
       a.{colNombre} AS NombreArticulo,
       ISNULL(a.{colPrecio}, 0) AS PrecioVenta
FROM   OfertasDetalle od
INNER JOIN Articulos a ON a.IdArticulo = od.IdArticulo
WHERE  od.IdOferta = @IdOferta
ORDER  BY a.{colClave}";
            var dt = new DataTable();
            using var cmd = new SqlCommand(sql, cnn);
            cmd.Parameters.AddWithValue("@IdOferta", idOferta);
            using var da = new SqlDataAdapter(cmd);
            da.Fill(dt);
            AgregarAgrupacionesAlDetalle(cnn, idOferta, dt);
            return dt;
        }

        /// <summary>
        /// Returns the first candidate column that COL_LENGTH finds in the table. If none is found,
        /// or the probe throws, the first candidate is returned anyway, so callers always get a
        /// name.
        /// </summary>
        private static string DetectarColumna(SqlConnection cnn, string tabla, params string[] candidatas)
        {
            try
            {
                foreach (string c in candidatas)
                {
                    using var cmd = new SqlCommand("SELECT COL_LENGTH(@t, @c)", cnn);
                    cmd.Parameters.AddWithValue("@t", tabla);
                    cmd.Parameters.AddWithValue("@c", c);
                    object r = cmd.ExecuteScalar();
                    if (r != null && r != DBNull.Value) return c;
                }
            }
            catch (Exception ex) { AppLogger.Debug("[OfertasService] " + ex.Message); }
            return candidatas[0];
        }

        /// <summary>
        /// Saves only the offer's header row on a new connection with no transaction; the detail,
        /// groupings, scope and levels are not touched.
        /// </summary>
        public static int Guardar(int? idOferta, string nombre, decimal pct, char tipoVigencia, DateTime? fechaInicio, DateTime? fechaFin,
            int? cantidadLimite, bool activo, char tipoDescuento = 'P', decimal montoDescuento = 0m, int? nivelPrecioDestino = null,
            bool respetaPrecioMejor = true, TimeSpan? horaInicio = null, TimeSpan? horaFin = null)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            return GuardarEnTx(cnn, null, idOferta, nombre, pct, tipoVigencia, fechaInicio, fechaFin, cantidadLimite, activo,
                tipoDescuento, montoDescuento, nivelPrecioDestino, respetaPrecioMejor, horaInicio, horaFin);
        }

        /// <summary>
        /// A positive idOferta updates that row; null or zero or less inserts a new one and returns
        /// its identity. Optional columns are written only when the schema has them.
        /// </summary>
        private static int GuardarEnTx(SqlConnection cnn, SqlTransaction tx, int? idOferta, string nombre, decimal pct, char tipoVigencia,
            DateTime? fechaInicio, DateTime? fechaFin, int? cantidadLimite, bool activo, char tipoDescuento = 'P', decimal montoDescuento = 0m,
            int? nivelPrecioDestino = null, bool respetaPrecioMejor = true, TimeSpan? horaInicio = null, TimeSpan? horaFin = null)
        {
            bool tieneMonto = TieneColumnasMonto(cnn, tx);
            bool tieneNivel = TieneColumnasNivel(cnn, tx);
            bool tieneHora = TieneColumnasHora(cnn, tx);
            char tipo = char.ToUpperInvariant(tipoDescuento);
            bool esMonto = tipo == 'M';
            bool esNivel = tipo == 'N';
            // Saving an amount or level offer into a database without its columns throws rather
            // than silently storing it as a percentage offer.
            if (esMonto && !tieneMonto)
                throw new InvalidOperationException("Esta base de datos todavía no tiene el descuento por monto. Cierre y vuelva a abrir el sistema para que se aplique la actualización del esquema.");
            if (esNivel && !tieneNivel)
                throw new InvalidOperationException("Esta base de datos todavía no tiene la oferta por nivel de precio. Cierre y vuelva a abrir el sistema para que se aplique la actualización del esquema.");

            // Only the field of the chosen type keeps its value: a percentage is stored as 0 for
            // amount and level offers, an amount as 0 for the others, and the target level as NULL
            // unless the offer is a level offer with a positive level.
            decimal pctEfectivo = esMonto || esNivel ? 0m : pct;
            decimal montoEfectivo = esMonto ? montoDescuento : 0m;
            object nivelDest = esNivel && nivelPrecioDestino.HasValue && nivelPrecioDestino.Value > 0 ? nivelPrecioDestino.Value : DBNull.Value;

            string setsExtra = tieneMonto ? ", TipoDescuento=@TipoDto, MontoDescuento=@Monto" : "";
            string colsExtra = tieneMonto ? ", TipoDescuento, MontoDescuento" : "";
            string valsExtra = tieneMonto ? ", @TipoDto, @Monto" : "";
            if (tieneNivel)
            {
                setsExtra += ", NivelPrecioDestino=@NivelDest, RespetaPrecioMejor=@Respeta";
                colsExtra += ", NivelPrecioDestino, RespetaPrecioMejor";
                valsExtra += ", @NivelDest, @Respeta";
            }
            object horaIni = DBNull.Value;
            object horaFinVal = DBNull.Value;
            if (tieneHora)
            {
                setsExtra += ", HoraInicio=@HoraIni, HoraFin=@HoraFin";
                colsExtra += ", HoraInicio, HoraFin";
                valsExtra += ", @HoraIni, @HoraFin";
                // Hours are stored only as a pair; if either is missing both are written as NULL.
                if (horaInicio.HasValue && horaFin.HasValue)
                {
                    horaIni = horaInicio.Value;
                    horaFinVal = horaFin.Value;
                }
            }

            int id = 0;
            // Comparing a null int? with 0 is false in C#, so a null id takes the insert branch.
            if (idOferta > 0)
            {
                using var cmd = new SqlCommand(@"
UPDATE Ofertas
SET    Nombre=@Nombre, PorcentajeDescuento=@Pct, TipoVigencia=@Tipo,
       FechaInicio=@Inicio, FechaFin=@Fin, CantidadLimite=@Limite, Activo=@Activo" + setsExtra + @"
WHERE  IdOferta=@Id", cnn, tx);
                AgregarParams(cmd, nombre, pctEfectivo, tipoVigencia, fechaInicio, fechaFin, cantidadLimite, activo);
                if (tieneMonto) AgregarParamsMonto(cmd, tipo, montoEfectivo);
                if (tieneNivel)
                {
                    cmd.Parameters.AddWithValue("@NivelDest", nivelDest);
                    cmd.Parameters.AddWithValue("@Respeta", respetaPrecioMejor);
                }
                if (tieneHora)
                {
                    cmd.Parameters.AddWithValue("@HoraIni", horaIni);
                    cmd.Parameters.AddWithValue("@HoraFin", horaFinVal);
                }
                cmd.Parameters.AddWithValue("@Id", idOferta.Value);
                cmd.ExecuteNonQuery();
                id = idOferta.Value;
            }
            else
            {
                using var cmd = new SqlCommand($@"
INSERT INTO Ofertas (Nombre, PorcentajeDescuento, TipoVigencia,
                     FechaInicio, FechaFin, CantidadLimite, Activo{colsExtra})
VALUES (@Nombre, @Pct, @Tipo, @Inicio, @Fin, @Limite, @Activo{valsExtra});
SELECT SCOPE_IDENTITY();", cnn, tx);
                AgregarParams(cmd, nombre, pctEfectivo, tipoVigencia, fechaInicio, fechaFin, cantidadLimite, activo);
                if (tieneMonto) AgregarParamsMonto(cmd, tipo, montoEfectivo);
                if (tieneNivel)
                {
                    cmd.Parameters.AddWithValue("@NivelDest", nivelDest);
                    cmd.Parameters.AddWithValue("@Respeta", respetaPrecioMejor);
                }
                if (tieneHora)
                {
                    cmd.Parameters.AddWithValue("@HoraIni", horaIni);
                    cmd.Parameters.AddWithValue("@HoraFin", horaFinVal);
                }
                // SCOPE_IDENTITY returns the identity created by this INSERT in this scope; it
                // comes back as a decimal and is converted to int.
                id = Convert.ToInt32(cmd.ExecuteScalar());
            }
            return id;
        }

        /// <summary>Guarda la oferta con su detalle, agrupaciones, alcance y niveles en una sola transacción, y lo deja en bitácora.</summary>
        public static int GuardarCompleta(OfertaCaptura c, UsuarioPromociones usuario)
        {
            // The order below matters: the permission check runs before any write, the header is
            // saved first so its id exists for the child rows, and the audit entry is written in
            // the same transaction so it is only kept if everything else is.
            if (c == null) throw new ArgumentNullException(nameof(c));
            using var cnn = SqlConnectionFactory.OpenNew();
            using var tx = cnn.BeginTransaction();
            try
            {
                // A null id or one of zero or less means a new offer; this only chooses the audit
                // wording.
                bool esAlta = !(c.IdOferta > 0);
                AlcancePromocionesRepo.ExigirPuedeGuardar(cnn, tx, TablaAlcance.Ofertas, c.IdOferta, usuario, TextoPromocion.Oferta, c.Tiendas, c.Almacenes);
                int id = GuardarEnTx(cnn, tx, c.IdOferta, c.Nombre, c.Porcentaje, c.TipoVigencia, c.FechaInicio, c.FechaFin, c.CantidadLimite,
                    c.Activo, c.TipoDescuento, c.MontoDescuento, c.NivelPrecioDestino, c.RespetaPrecioMejor, c.HoraInicio, c.HoraFin);
                // The article count returned here is the number of distinct positive ids
                // requested, and that is the number written to the audit text.
                int articulos = GuardarDetalleEnTx(cnn, tx, id, c.Articulos);
                GuardarAgrupacionesEnTx(cnn, tx, id, c.Agrupaciones);
                AlcancePromocionesRepo.Escribir(cnn, tx, TablaAlcance.Ofertas, id, c.Tiendas, c.Almacenes);
                AlcancePromocionesRepo.EscribirNiveles(cnn, tx, "OfertasNivel", "IdOferta", id, c.Niveles);
                // The audit text records the discount, the article and grouping counts, the scope
                // description and whether the offer is active.
                AuditLogService.LogEnTrx(cnn, tx, "Precios", esAlta ? "Alta de oferta" : "Cambio de oferta",
                    $"«{c.Nombre}»: {DescribirDescuento(c.TipoDescuento, c.Porcentaje, c.MontoDescuento, c.NivelPrecioDestino)}; " +
                    $"{articulos} artículo(s) y {c.Agrupaciones?.Count ?? 0} agrupación(es); " +
                    $"{AlcancePromocionesRepo.Describir(c.Tiendas, c.Almacenes)}; {(c.Activo ? "activa" : "inactiva")}.",
                    "Ofertas", id.ToString(CultureInfo.InvariantCulture), "Info", "FrmOfertas");
                tx.Commit();
                return id;
            }
            catch { try { tx.Rollback(); } catch { /* la conexión pudo morir: el catch original prevalece */ } throw; }
        }

        /// <summary>
        /// Builds the audit text for the discount with invariant culture: 'M' with 12.5 gives
        /// "$12.50 por pieza", 'N' with level 3 gives "al precio del nivel 3", and anything else
        /// with 15.50 gives "15.5 %".
        /// </summary>
        internal static string DescribirDescuento(char tipo, decimal pct, decimal monto, int? nivel)
        {
            var inv = CultureInfo.InvariantCulture;
            return tipo switch
            {
                'M' => "$" + monto.ToString("0.00", inv) + " por pieza",
                'N' => "al precio del nivel " + nivel.GetValueOrDefault().ToString(inv),
                _ => pct.ToString("0.##", inv) + " %"
            };
        }

        /// <summary>Crea una oferta por porcentaje para un artículo, limitada a los almacenes dados y vigente entre las fechas.</summary>
        public static int CrearOfertaCaducidad(string nombre, decimal pct, DateTime inicio, DateTime fin, int idArticulo,
            IReadOnlyCollection<int> almacenes, string detalleBitacora, UsuarioPromociones usuario)
        {
            // An offer with no warehouse rows would apply throughout the chain, so an empty or
            // null list is rejected before any database work.
            if (almacenes == null || almacenes.Count == 0)
                throw new ArgumentException("La oferta de caducidad necesita al menos un almacén: sin alcance aplicaría en toda la cadena.", nameof(almacenes));
            using var cnn = SqlConnectionFactory.OpenNew();
            // Checked before the transaction opens: without the scope table the warehouse limit
            // could not be stored, so nothing is created.
            if (!TablaExisteOf(cnn, "OfertasAlcance"))
                throw new InvalidOperationException("Esta base de datos todavía no puede limitar una oferta a ciertos almacenes, así que la oferta aplicaría en toda la cadena: no se creó. Cierre y vuelva a abrir el sistema para que se aplique la actualización del esquema.");
            using var tx = cnn.BeginTransaction();
            try
            {
                AlcancePromocionesRepo.ExigirPuedeGuardar(cnn, tx, TablaAlcance.Ofertas, null, usuario, TextoPromocion.Oferta, null, almacenes);
                // Always a date-bound ('F'), active, percentage offer with no quantity limit, no
                // level restriction and no hours.
                int id = GuardarEnTx(cnn, tx, null, nombre, pct, 'F', inicio, fin, null, true, 'P', 0m, null, true, null, null);
                using (var det = new SqlCommand("INSERT INTO OfertasDetalle (IdOferta, IdArticulo) VALUES (@Of, @Art)", cnn, tx))
                {
                    det.Parameters.Add("@Of", SqlDbType.Int).Value = id;
                    det.Parameters.Add("@Art", SqlDbType.Int).Value = idArticulo;
                    det.ExecuteNonQuery();
                }
                // One scope row per distinct warehouse, each naming only the warehouse, so under
                // ClausulaAlcance the offer matches any store but only those warehouses.
                foreach (int idAlmacen in almacenes.Distinct())
                {
                    using var alc = new SqlCommand("INSERT INTO OfertasAlcance (IdOferta, IdAlmacen) VALUES (@Of, @Alm)", cnn, tx);
                    alc.Parameters.Add("@Of", SqlDbType.Int).Value = id;
                    alc.Parameters.Add("@Alm", SqlDbType.Int).Value = idAlmacen;
                    alc.ExecuteNonQuery();
                }
                AuditLogService.LogEnTrx(cnn, tx, "Precios", "Alta de oferta de caducidad", detalleBitacora, "Ofertas",
                    id.ToString(CultureInfo.InvariantCulture), "Info", "FrmTableroCaducidad");
                tx.Commit();
                return id;
            }
            catch { try { tx.Rollback(); } catch { /* la conexión pudo morir: el catch original prevalece */ } throw; }
        }

        /// <summary>
        /// Any type letter other than 'N' or 'M' is stored as 'P'. The amount is sent as
        /// DECIMAL(18,4).
        /// </summary>
        private static void AgregarParamsMonto(SqlCommand cmd, char tipo, decimal monto)
        {
            cmd.Parameters.Add("@TipoDto", SqlDbType.Char, 1).Value = tipo switch
            {
                'N' => "N",
                'M' => "M",
                _ => "P"
            };
            cmd.Parameters.Add("@Monto", SqlDbType.Decimal).Value = monto;
            cmd.Parameters["@Monto"].Precision = 18;
            cmd.Parameters["@Monto"].Scale = 4;
        }

        /// <summary>
        /// Replaces the article list of an offer in its own transaction, rolling back and
        /// rethrowing on any error.
        /// </summary>
        public static void GuardarDetalle(int idOferta, IEnumerable<int> idsArticulos)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var tx = cnn.BeginTransaction();
            try { GuardarDetalleEnTx(cnn, tx, idOferta, idsArticulos); tx.Commit(); }
            catch { try { tx.Rollback(); } catch { /* la conexión pudo morir: el catch original prevalece */ } throw; }
        }

        /// <summary>Deja el detalle de la oferta con exactamente los artículos dados (borra los que sobran, inserta los que faltan) y devuelve cuántos quedan.</summary>
        private static int GuardarDetalleEnTx(SqlConnection cnn, SqlTransaction tx, int idOferta, IEnumerable<int> idsArticulos)
        {
            // Ids of zero or less are dropped and repeats collapse in the set. A null list means
            // no articles, so every current detail row is deleted.
            var deseados = new HashSet<int>((idsArticulos ?? Enumerable.Empty<int>()).Where(i => i > 0));
            var actuales = new HashSet<int>();
            using (var sel = new SqlCommand("SELECT IdArticulo FROM OfertasDetalle WHERE IdOferta=@Id", cnn, tx))
            {
                sel.Parameters.AddWithValue("@Id", idOferta);
                using var rdr = sel.ExecuteReader();
                while (rdr.Read()) actuales.Add(Convert.ToInt32(rdr["IdArticulo"]));
            }
            // Only the difference is written. With current {1,2,3} and wanted {2,3,4}, article 1
            // is deleted, 4 is inserted, and 3 is returned.
            var aBorrar = actuales.Where(i => !deseados.Contains(i)).ToList();
            var aInsertar = deseados.Where(i => !actuales.Contains(i)).ToList();
            // Work is split into batches of 500 ids to keep each statement's IN list or VALUES
            // list bounded; 1200 ids run as 500, 500 and 200.
            foreach (var lote in EnLotes(aBorrar, 500))
            {
                using var del = new SqlCommand("DELETE FROM OfertasDetalle WHERE IdOferta=@Id AND IdArticulo IN (" + string.Join(",", lote) + ")", cnn, tx);
                del.Parameters.AddWithValue("@Id", idOferta);
                del.ExecuteNonQuery();
            }
            foreach (var lote in EnLotes(aInsertar, 500))
            {
                var sb = new StringBuilder("INSERT INTO OfertasDetalle (IdOferta, IdArticulo) VALUES ");
                for (int k = 0; k < lote.Count; k++)
                {
                    if (k > 0) sb.Append(',');
                    // The ids are integers and are written into the VALUES list directly; only the
                    // offer id is a parameter.
                    sb.Append("(@Of,").Append(lote[k]).Append(')');
                }
                using var ins = new SqlCommand(sb.ToString(), cnn, tx);
                ins.Parameters.Add("@Of", SqlDbType.Int).Value = idOferta;
                ins.ExecuteNonQuery();
            }
            return deseados.Count;
        }

        /// <summary>
        /// Yields consecutive ranges of at most tam items; the last batch holds the remainder, and
        /// an empty source yields nothing.
        /// </summary>
        private static IEnumerable<List<int>> EnLotes(List<int> origen, int tam)
        {
            for (int i = 0; i < origen.Count; i += tam)
                yield return origen.GetRange(i, Math.Min(tam, origen.Count - i));
        }

        /// <summary>Borra la oferta con su detalle, alcance, niveles y agrupaciones, y lo deja en bitácora.</summary>
        public static void Eliminar(int idOferta, UsuarioPromociones usuario)
        {
            using var cnn = SqlConnectionFactory.OpenNew();
            using var tx = cnn.BeginTransaction();
            try
            {
                // Permission is checked inside the transaction before anything is read or deleted.
                AlcancePromocionesRepo.ExigirPuedeCambiar(cnn, tx, TablaAlcance.Ofertas, idOferta, usuario, TextoPromocion.Oferta);
                string nombre;
                // The name and the scope are read before the delete, because the audit text needs
                // them after their rows are gone.
                using (var cmd = new SqlCommand("SELECT Nombre FROM Ofertas WHERE IdOferta=@Id", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@Id", idOferta);
                    nombre = Convert.ToString(cmd.ExecuteScalar()) ?? string.Empty;
                }
                var (tiendas, almacenes) = AlcancePromocionesRepo.Leer(cnn, tx, TablaAlcance.Ofertas, idOferta, false);
                // Child tables are emptied before the Ofertas row itself, and any table that does
                // not exist in this database is skipped.
                foreach (string tabla in new[] { "OfertasDetalle", "OfertasAlcance", "OfertasNivel", "OfertasAgrupacion", "Ofertas" })
                {
                    if (!TablaExisteOf(cnn, tabla, tx)) continue;
                    using var del = new SqlCommand("DELETE FROM " + QN(tabla) + " WHERE IdOferta=@Id", cnn, tx);
                    del.Parameters.AddWithValue("@Id", idOferta);
                    del.ExecuteNonQuery();
                }
                AuditLogService.LogEnTrx(cnn, tx, "Precios", "Baja de oferta",
                    $"«{nombre}»; {AlcancePromocionesRepo.Describir(tiendas, almacenes)}.",
                    "Ofertas", idOferta.ToString(CultureInfo.InvariantCulture), "Info", "FrmOfertas");
                tx.Commit();
            }
            catch { try { tx.Rollback(); } catch { /* la conexión pudo morir: el catch original prevalece */ } throw; }
        }

        /// <summary>
        /// Null dates and a null quantity limit are sent as DBNull; the vigencia type is sent as a
        /// one-character string.
        /// </summary>
        private static void AgregarParams(SqlCommand cmd, string nombre, decimal pct, char tipo, DateTime? inicio, DateTime? fin, int? limite, bool activo)
        {
            cmd.Parameters.AddWithValue("@Nombre", nombre);
            cmd.Parameters.AddWithValue("@Pct", pct);
            cmd.Parameters.AddWithValue("@Tipo", tipo.ToString());
            cmd.Parameters.AddWithValue("@Inicio", (object)inicio ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Fin", (object)fin ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Limite", (object)limite ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@Activo", activo);
        }

        #endregion

        /// <summary>
        /// Existence answers by table name, compared without regard to case. The dictionary is also
        /// the lock object used wherever it is read or written.
        /// </summary>
        private static readonly Dictionary<string, bool> _tablaCache = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One article and level where the offer's amount fails ValidarMonto, with the net price
        /// and the highest amount that could be taken off it.
        /// </summary>
        public sealed record ConflictoMonto(int IdArticulo, string Clave, string Nombre, int Nivel, decimal PrecioNeto,
            decimal TopeDescontable, ValidacionMonto Veredicto);

        /// <summary>
        /// One article and level where the discounted base price falls below the minimum margin
        /// over cost, with the base prices before and after the offer and the margin result.
        /// </summary>
        public sealed record ConflictoCosto(int IdArticulo, string Clave, string Nombre, int Nivel, decimal BaseActual,
            decimal BaseFinal, decimal Costo, FiscalOferta Fiscal, ResultadoMargen Margen);

        /// <summary>
        /// Everything GuardarCompleta saves in one call: the header fields plus the article,
        /// grouping, store, warehouse and level lists.
        /// </summary>
        public sealed record OfertaCaptura(int? IdOferta, string Nombre, decimal Porcentaje, char TipoVigencia,
            DateTime? FechaInicio, DateTime? FechaFin, int? CantidadLimite, bool Activo, char TipoDescuento,
            decimal MontoDescuento, int? NivelPrecioDestino, bool RespetaPrecioMejor, TimeSpan? HoraInicio, TimeSpan? HoraFin,
            IReadOnlyCollection<int> Articulos, IReadOnlyCollection<(AgrupacionBusqueda Ambito, int IdValor)> Agrupaciones,
            IReadOnlyCollection<int> Tiendas, IReadOnlyCollection<int> Almacenes, IReadOnlyCollection<int> Niveles);
    }
}
