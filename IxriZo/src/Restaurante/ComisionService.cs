/*
 * Records waiter commissions as rows in a SQL Server table and reports them. On accrual, the
 * active rules and the net already recorded for the document feed ComisionCalculo, which prices
 * each line and yields the change to post. The change goes in as one row per line the first time,
 * or as a single consolidated row afterwards. Three reversal paths post adjusting rows for a
 * detail removed after billing, a whole document deleted, and goods returned on a paid sale. The
 * writing methods join a caller's transaction when given one; otherwise they open their own
 * connection and transaction and close both. This code only inserts rows, so a document's net is
 * always the sum of its active Importe values, and each writer reads that sum before writing.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Restaurante;
using IxriZo.Core.Ventas;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Comisiones para meseros (fase "mover dinero"). Un registro por linea cobrada, sin
    /// acumulado al mesero. Ambito: articulo, categoria, familia o precio.
    /// </summary>
    public sealed class ComisionService
    {
        /// <summary>La venta es la fuente de la tienda: la comision nunca trae la suya propia.</summary>
        public const string JoinTiendaComision =
            "LEFT JOIN dbo.Ventas vt ON cd.OrigenDocumento = N'Venta' AND vt.IdVenta = cd.IdDocumento";

        /// <summary>
        /// Every connection opened here comes from the shared factory; only connections created
        /// through this helper are disposed by this class.
        /// </summary>
        private static SqlConnection Abrir() => SqlConnectionFactory.OpenNew();

        // ---------------- reglas ----------------
        public List<ReglaComision> ObtenerReglas(SqlConnection cnn = null, SqlTransaction tx = null)
        {
            // A missing rules table yields this empty list rather than an error.
            var reglas = new List<ReglaComision>();
            // Only a connection opened here is disposed in the finally block; a connection passed
            // in by the caller stays open for its owner.
            bool propia = (cnn == null);
            SqlConnection c = cnn ?? Abrir();
            try
            {
                // Databases without the rules table have no rules, so calculation later sees an
                // empty list and callers get an empty result.
                if (!TablaExiste(c, tx, "ComisionReglas")) return reglas;

                // Aliasing NULL under the same name lets the reader below use r["NivelPrecio"] the
                // same way whether or not the column exists.
                string colPrecio = ColumnaExiste(c, tx, "ComisionReglas", "NivelPrecio")
                    ? "NivelPrecio"
                    : "CAST(NULL AS INT) AS NivelPrecio";   // tablas sin la columna: regla por nivel, no aplica
                // Only active rows are read, ordered by id so the rule list reaches the
                // calculation in a stable order.
                string sql = @"
                    SELECT IdReglaComision, Ambito, IdReferencia, BaseCalculo, Valor,
                           IdMesero, Desde, Hasta, Activo, " + colPrecio + @"
                    FROM   dbo.ComisionReglas
                    WHERE  Activo = 1
                    ORDER  BY IdReglaComision";
                // Nullable columns map DBNull to null; Ambito and BaseCalculo are read as bytes
                // and cast to their enums.
                using (var cmd = new SqlCommand(sql, c, tx))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        reglas.Add(new ReglaComision(
                            Convert.ToInt32(r["IdReglaComision"]),
                            (AmbitoComision)Convert.ToByte(r["Ambito"]),
                            Convert.ToInt32(r["IdReferencia"]),
                            (BaseComision)Convert.ToByte(r["BaseCalculo"]),
                            Convert.ToDecimal(r["Valor"]),
                            r["IdMesero"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["IdMesero"]),
                            r["Desde"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["Desde"]),
                            r["Hasta"] == DBNull.Value ? (DateTime?)null : Convert.ToDateTime(r["Hasta"]),
                            Convert.ToBoolean(r["Activo"]),
                            r["NivelPrecio"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["NivelPrecio"])));
            }
            catch (Exception ex) { AppLogger.Debug("[Comisiones] " + ex.Message); throw; }
            finally { if (propia) c.Dispose(); }
            // Errors are logged and rethrown, so callers never calculate with an empty or partial
            // list of rules.
            return reglas;
        }

        // ---------------- devengar ----------------
        /// <summary>
        /// Comisiona un cobro. Al mesero del kiosko y al de plataformas no se les paga
        /// comision.
        /// </summary>
        /// <returns>Comision generada/ajustada (negativa = devolucion).</returns>
        public decimal DevengarDocumento(int idMesero, int idDocumento, string origenDocumento,
                                         DateTime fecha, IReadOnlyList<(int IdDetalle, LineaComisionable Linea)> lineas,
                                         int? idUsuario = null, SqlTransaction tx = null)
        {
            // Returns before any connection or transaction is opened, so an empty sale costs no
            // database work.
            if (lineas == null || lineas.Count == 0) return 0m;

            // With a caller's transaction its connection is reused and nothing here commits, rolls
            // back or disposes; without one, a new connection and transaction are owned by this
            // call.
            bool propia = (tx == null);
            SqlConnection cnn = tx?.Connection ?? Abrir();
            SqlTransaction prop = tx ?? cnn.BeginTransaction();
            try
            {
                // Without the accrual table there is nothing to record; an owned transaction is
                // ended and 0 returned.
                if (!TablaExiste(cnn, prop, "ComisionesDevengadas")) { if (propia) prop.Rollback(); return 0m; }

                // Kiosk and platform waiters end the call with a commit and 0, before any rule is
                // read or any row written.
                if (MeserosService.EsMeseroDelKiosko(cnn, prop, idMesero))
                {
                    AppLogger.Debug($"[Comisiones] {origenDocumento} {idDocumento}: el mesero #{idMesero} es el del kiosko, no comisiona.");
                    if (propia) prop.Commit();
                    return 0m;
                }
                if (MeserosService.EsMeseroDePlataformas(cnn, prop, idMesero))
                {
                    AppLogger.Debug($"[Comisiones] {origenDocumento} {idDocumento}: el mesero #{idMesero} es el de plataformas, no comisiona.");
                    if (propia) prop.Commit();
                    return 0m;
                }

                // Rules and the accrued net are read inside the same transaction, so they see rows
                // the caller has written but not yet committed.
                var reglas = ObtenerReglas(cnn, prop);
                // devengado is the net of every active row for this document, earlier reversals
                // included, so repeated calls compare against what is actually on record.
                decimal devengado = ObtenerDevengadoDocumento(idDocumento, origenDocumento, cnn, prop);

                // ArmarLista keeps the input order; the loop below pairs detalle[i] with lineas[i]
                // by position and stops at the shorter of the two lists.
                var (total, detalle) = ComisionCalculo.CalcularDocumento(
                    ArmarLista(lineas), idMesero, fecha, reglas);

                // A zero change means the recorded net already matches the new calculation, so the
                // call commits without writing and returns 0.
                var (delta, motivo) = ComisionCalculo.Reversa(total, devengado);
                if (delta == 0)   { if (propia) prop.Commit(); return 0m; }

                // With nothing accrued yet, each priced line gets its own row carrying its
                // IdDetalle, article, charged amount, rule, scope and rule value; otherwise the
                // change is written as one row for the net.
                if (devengado == 0)
                {
                    // Una fila por linea, con su propio IdDetalle.
                    for (int i = 0; i < lineas.Count && i < detalle.Count; i++)
                    {
                        // detalle[i] is the calculation result for lineas[i].
                        var d = detalle[i];
                        // Lines that earned nothing are not recorded, so a document can have fewer
                        // rows than lines.
                        if (d.Importe == 0m) continue;
                        // The rule value is looked up in the same rule list used for the
                        // calculation, so the recorded rate matches the one applied.
                        Asentar(idMesero, fecha, idDocumento, origenDocumento,
                            lineas[i].IdDetalle, lineas[i].Linea.IdArticulo,
                            lineas[i].Linea.ImporteCobrado,
                            d.Importe, d.IdRegla, d.Ambito, ValorDeRegla(reglas, d.IdRegla),
                            esReversa: false, motivo: null, idUsuario: idUsuario, cnn: cnn, tx: prop);
                    }
                }
                else
                {
                    // Reversa consolidada: la clave incluye IdDetalle, y los articulos de la
                    // corrida ya no estan en la venta. Una unica fila por el neto.
                    Asentar(idMesero, fecha, idDocumento, origenDocumento,
                        null, null, 0m, delta,
                        null, null, null, esReversa: delta < 0, motivo: motivo,
                        idUsuario: idUsuario, cnn: cnn, tx: prop);
                }

                // An owned transaction is committed only after every row is written, so a failure
                // midway leaves no partial accrual.
                if (propia) prop.Commit();
                // The returned value is the change posted, not the document's new total.
                return delta;
            }
            catch
            {
                // Only an owned transaction is rolled back here; with a caller's transaction the
                // exception is left for the caller to roll back.
                if (propia)
                {
                    // A failing rollback is logged and swallowed so the original exception is the
                    // one rethrown.
                    try { prop.Rollback(); }
                    catch (Exception rex) { AppLogger.Debug("[Comisiones] " + rex.Message); }
                }
                // Rethrowing keeps the caller's view of the failure; no partial result is
                // returned.
                throw;
            }
            finally
            {
                // The transaction and connection are disposed only when this call created them.
                if (propia) { prop.Dispose(); cnn.Dispose(); }
            }
        }

        /// <summary>
        /// Destima un documento despues de que ya se genero su comision (caso del detalle
        /// que se factura y se borra). Con reversa consolidada: una sola fila apuntando al
        /// documento; los articulos ya no estan ahi para consultarlos.
        /// </summary>
        public decimal AjustarPorDevolucion(int idMesero, int idDocumento, string origenDocumento,
                                            DateTime fecha, IReadOnlyList<(int IdDetalle, LineaComisionable Linea)> lineasQueQuedan,
                                            string motivo, int? idUsuario = null, SqlTransaction tx = null)
        {
            // Same ownership rule as DevengarDocumento: a caller's transaction is joined and left
            // to the caller.
            bool propia = (tx == null);
            SqlConnection cnn = tx?.Connection ?? Abrir();
            SqlTransaction prop = tx ?? cnn.BeginTransaction();
            try
            {
                // A missing accrual table ends an owned transaction with a rollback and returns 0.
                if (!TablaExiste(cnn, prop, "ComisionesDevengadas")) { if (propia) prop.Rollback(); return 0m; }

                decimal devengado = ObtenerDevengadoDocumento(idDocumento, origenDocumento, cnn, prop);
                // A document with no accrued net has nothing to adjust, so no rules are read.
                if (devengado == 0m) { if (propia) prop.Commit(); return 0m; }   // no se comiso nada

                // A null or empty list of remaining lines leaves the target total at 0, so the
                // full accrued net becomes the amount to reverse.
                decimal total = 0m;
                if (lineasQueQuedan != null && lineasQueQuedan.Count > 0)
                {
                    // Rules are read only when there are lines left to price.
                    var reglas = ObtenerReglas(cnn, prop);
                    total = ComisionCalculo.CalcularDocumento(
                        ArmarLista(lineasQueQuedan), idMesero, fecha, reglas).Item1;
                }

                // The remaining lines' commission is compared with the recorded net to get the
                // adjustment.
                var (delta, movMotivo) = ComisionCalculo.Reversa(total, devengado);
                // When the remaining lines still earn exactly what was recorded, nothing is
                // written.
                if (delta == 0m) { if (propia) prop.Commit(); return 0m; }

                // The adjustment is one row without detail, article or rule, because the removed
                // lines can no longer be read from the document; the caller's reason wins over the
                // one from Reversa when it is not blank.
                Asentar(idMesero, fecha, idDocumento, origenDocumento,
                    null, null, 0m, delta,
                    null, null, null, esReversa: delta < 0,
                    motivo: string.IsNullOrWhiteSpace(motivo) ? movMotivo : motivo,
                    idUsuario: idUsuario, cnn: cnn, tx: prop);

                if (propia) prop.Commit();
                return delta;
            }
            catch
            {
                if (propia)
                {
                    try { prop.Rollback(); }
                    catch (Exception rex) { AppLogger.Debug("[Comisiones] " + rex.Message); }
                }
                throw;
            }
            finally
            {
                if (propia) { prop.Dispose(); cnn.Dispose(); }
            }
        }

        /// <summary>
        /// Borra un documento entero: la comision que se le habia generado se revierte por
        /// completo. Por cada mesero con movimiento en el documento.
        /// </summary>
        public decimal RevertirDocumento(int idDocumento, string origenDocumento, string motivo,
                                         int? idUsuario = null, SqlTransaction tx = null)
        {
            // Same transaction ownership as the other writers.
            bool propia = (tx == null);
            SqlConnection cnn = tx?.Connection ?? Abrir();
            SqlTransaction prop = tx ?? cnn.BeginTransaction();
            try
            {
                // Here a missing table ends an owned transaction with a commit before returning 0.
                if (!TablaExiste(cnn, prop, "ComisionesDevengadas")) { if (propia) prop.Commit(); return 0m; }

                // total adds the changes posted for all waiters and is the return value.
                decimal total = 0m;
                // Net accrued per waiter, read first and written afterwards, so the reader is
                // closed before any insert on the same connection.
                var meseros = new List<(int idMesero, decimal devengado)>();

                // HAVING drops waiters whose net is already zero, so a document that was fully
                // reversed before gets no further rows.
                using (var cmd = new SqlCommand(@"
                    SELECT IdMesero, SUM(Importe) AS Devengado
                    FROM   dbo.ComisionesDevengadas
                    WHERE  Activo = 1 AND IdDocumento = @d AND OrigenDocumento = @o
                    GROUP  BY IdMesero
                    HAVING SUM(Importe) <> 0", cnn, prop))
                {
                    // The document id and origin must both match, as in ObtenerDevengadoDocumento.
                    cmd.Parameters.AddWithValue("@d", idDocumento);
                    // A null origin is matched as an empty string, the same convention used when
                    // reading the accrued net.
                    cmd.Parameters.AddWithValue("@o", origenDocumento ?? string.Empty);
                    using (var r = cmd.ExecuteReader())
                        while (r.Read())
                            meseros.Add((Convert.ToInt32(r["IdMesero"]), Convert.ToDecimal(r["Devengado"])));
                }

                // Each waiter is brought to a target of zero from that waiter's own net.
                foreach (var (idMesero, devengado) in meseros)
                {
                    var (delta, movMotivo) = ComisionCalculo.Reversa(0m, devengado);
                    if (delta == 0m) continue;
                    // These rows are dated with the current system time, not the document date,
                    // and are always flagged as reversals.
                    Asentar(idMesero, HorarioSistema.Ahora(), idDocumento, origenDocumento,
                        null, null, 0m, delta,
                        null, null, null, esReversa: true,
                        motivo: string.IsNullOrWhiteSpace(motivo) ? movMotivo : motivo,
                        idUsuario: idUsuario, cnn: cnn, tx: prop);
                    // Each waiter's change is added, so the result is the combined change across
                    // all waiters on the document.
                    total += delta;
                }

                if (propia) prop.Commit();
                return total;
            }
            catch
            {
                if (propia)
                {
                    try { prop.Rollback(); }
                    catch (Exception rex) { AppLogger.Debug("[Comisiones] " + rex.Message); }
                }
                throw;
            }
            finally
            {
                if (propia) { prop.Dispose(); cnn.Dispose(); }
            }
        }

        /// <summary>
        /// Ajusta la comision de una venta ya cobrada cuando se le devuelve al cliente.
        /// La comision de lo devuelto se calcula con las mismas reglas y se revierte al
        /// mesero con mas comision devengada en la venta, sin pasar de lo devengado.
        /// </summary>
        /// <returns>Comision revertida.</returns>
        public decimal RevertirPorDevolucion(int idVenta,
                                             IReadOnlyList<(int IdArticulo, decimal Cantidad, decimal Importe, decimal? Precio)> lineasDevueltas,
                                             string motivo, int? idUsuario = null, SqlTransaction tx = null)
        {
            // An empty or null return list changes nothing and opens no connection.
            if (lineasDevueltas == null || lineasDevueltas.Count == 0) return 0m;

            // Same transaction ownership as the other writers.
            bool propia = (tx == null);
            SqlConnection cnn = tx?.Connection ?? Abrir();
            SqlTransaction prop = tx ?? cnn.BeginTransaction();
            try
            {
                // A missing accrual table commits an owned transaction and returns 0.
                if (!TablaExiste(cnn, prop, "ComisionesDevengadas")) { if (propia) prop.Commit(); return 0m; }

                // El mesero y cuanto se le habia atribuido en total.
                int idMesero = 0;
                // Stays 0 when no waiter has a positive net, which stops the method below.
                decimal devengadoTotal = 0m;
                // Used only when the waiter has no non-reversal row with a date; otherwise
                // replaced by the earliest accrual date.
                DateTime fechaVenta = HorarioSistema.Ahora();
                // Only the single waiter with the largest positive net on the sale is charged.
                // FechaVenta is the earliest non-reversal row date, so the return is priced with
                // the rules in force when the commission was earned.
                using (var cmd = new SqlCommand(@"
                    SELECT TOP 1 IdMesero, SUM(Importe) AS Neto,
                           MIN(CASE WHEN EsReversa = 0 THEN Fecha END) AS FechaVenta
                    FROM   dbo.ComisionesDevengadas
                    WHERE  Activo = 1 AND IdDocumento = @d AND OrigenDocumento = N'Venta'
                    GROUP  BY IdMesero
                    HAVING SUM(Importe) > 0
                    ORDER  BY SUM(Importe) DESC", cnn, prop))   // normalmente uno solo
                {
                    // Origin is fixed to N'Venta' in the query; only the sale id is a parameter.
                    cmd.Parameters.AddWithValue("@d", idVenta);
                    using (var r = cmd.ExecuteReader())
                        if (r.Read())
                        {
                            // With no row read, idMesero stays 0 and the guard below returns.
                            idMesero = Convert.ToInt32(r["IdMesero"]);
                            devengadoTotal = Convert.ToDecimal(r["Neto"]);
                            // A waiter whose rows are all reversals keeps the current time as the
                            // pricing date.
                            if (r["FechaVenta"] != DBNull.Value) fechaVenta = Convert.ToDateTime(r["FechaVenta"]);
                        }
                }

                // No waiter with a positive net on the sale means there is nothing left to
                // reverse.
                if (idMesero <= 0 || devengadoTotal <= 0m)
                {
                    // An owned transaction is committed even though nothing was written.
                    if (propia) prop.Commit();
                    return 0m;
                }

                // Categoria y familia de cada articulo: el motor filtra por ellas.
                var clasIds = ClasificarArticulos(lineasDevueltas, cnn, prop);
                // Rules are read after the category and family lookup; both reads use the same
                // transaction.
                var reglas = ObtenerReglas(cnn, prop);
                // One priced line per returned line, in the same order.
                var aRevertir = new List<LineaComisionable>(lineasDevueltas.Count);
                // The returned lines are priced by the same calculation as the sale, using the
                // sale's waiter and date.
                foreach (var l in lineasDevueltas)
                {
                    // Articles missing from the lookup, or whose lookup failed, get category and
                    // family 0, so only rules that do not filter on them can match.
                    var (cat, fam) = clasIds.TryGetValue(l.IdArticulo, out var cf) ? cf : (0, 0);
                    // Quantity, amount and price come from the returned line unchanged.
                    aRevertir.Add(new LineaComisionable(l.IdArticulo, cat, fam, l.Cantidad, l.Importe, l.Precio));
                }

                // Comision que corresponde a lo devuelto, calculada con las mismas reglas.
                decimal aDescontar = ComisionCalculo.CalcularDocumento(aRevertir, idMesero,
                                        fechaVenta, reglas).Item1;
                // A return that earns no commission under the rules of the sale date changes nothing.
                if (aDescontar <= 0m) { if (propia) prop.Commit(); return 0m; }

                // No se puede revertir mas de lo devengado que hay (puede haber reglas por
                // documento que no reparten proporcional).
                decimal revertir = Math.Min(aDescontar, devengadoTotal);

                // The target is the current net minus the amount to reverse. With a net of 40 and
                // a return worth 55, revertir is 40 and the target is 0; with a return worth 10,
                // the target is 30.
                var (delta, movMotivo) = ComisionCalculo.Reversa(devengadoTotal - revertir, devengadoTotal);
                // If the target equals the current net, nothing is written.
                if (delta == 0m) { if (propia) prop.Commit(); return 0m; }

                // The reversal row is dated now and tied to the sale with origin "Venta", with no
                // detail or article because the returned lines are not stored per row.
                Asentar(idMesero, HorarioSistema.Ahora(), idVenta, "Venta",
                    null, null, 0m, delta,
                    null, null, null, esReversa: true,
                    motivo: string.IsNullOrWhiteSpace(motivo) ? movMotivo : motivo,
                    idUsuario: idUsuario, cnn: cnn, tx: prop);

                // The returned value is the change posted, as given by Reversa.
                if (propia) prop.Commit();
                return delta;
            }
            catch
            {
                // Only an owned transaction is rolled back; a rollback failure is logged so the
                // original error is rethrown.
                if (propia)
                {
                    try { prop.Rollback(); }
                    catch (Exception rex) { AppLogger.Debug("[Comisiones] " + rex.Message); }
                }
                throw;
            }
            finally
            {
                // The connection and transaction are disposed only when this call created them.
                if (propia) { prop.Dispose(); cnn.Dispose(); }
            }
        }

        /// <summary>
        /// Maps article id to its category and family. Any lookup error is logged and the map built
        /// so far is returned, so pricing goes on with those articles treated as unclassified.
        /// </summary>
        private static Dictionary<int, (int Cat, int Fam)> ClasificarArticulos(
            IReadOnlyList<(int IdArticulo, decimal Cantidad, decimal Importe, decimal? Precio)> lineas,
            SqlConnection cnn, SqlTransaction tx)
        {
            // Articles not found in the table are simply absent from this map.
            var res = new Dictionary<int, (int, int)>();
            var ids = new HashSet<int>();
            // Ids of zero or below are skipped and repeated ids are collapsed, so the IN list has
            // each positive id once.
            foreach (var l in lineas) if (l.IdArticulo > 0) ids.Add(l.IdArticulo);
            // With no usable ids no query is sent.
            if (ids.Count == 0) return res;

            try
            {
                // Both column checks use the caller's transaction, so they run inside the same
                // unit of work.
                bool tieneCat = ColumnaExiste(cnn, tx, "Articulos", "IdCategoria");
                bool tieneFam = ColumnaExiste(cnn, tx, "Articulos", "IdFamilia");
                // Sin la columna no hay con que filtrar: esas lineas solo servirian a las
                // reglas generales, que es el comportamiento correcto si no existe el dato.
                string colCat = tieneCat ? "ISNULL(IdCategoria,0)" : "0";
                // A missing column or a NULL value gives 0 for that article's family, and the same
                // holds for the category above.
                string colFam = tieneFam ? "ISNULL(IdFamilia,0)" : "0";
                // The ids are integers from the HashSet, joined with commas into the IN list.
                string sql = $"SELECT IdArticulo, {colCat} AS Cat, {colFam} AS Fam FROM dbo.Articulos " +
                             $"WHERE IdArticulo IN ({string.Join(",", ids)})";
                // A later row for the same id overwrites the earlier one in the map.
                using (var cmd = new SqlCommand(sql, cnn, tx))
                using (var r = cmd.ExecuteReader())
                    while (r.Read())
                        res[Convert.ToInt32(r["IdArticulo"])] =
                            (Convert.ToInt32(r["Cat"]), Convert.ToInt32(r["Fam"]));
            }
            catch (Exception ex) { AppLogger.Debug("[Comisiones] " + ex.Message); }
            // May be empty or partial after an error; callers fall back to (0, 0) per article.
            return res;
        }

        /// <summary>
        /// COL_LENGTH returns NULL when either the table or the column is missing, which maps to
        /// false.
        /// </summary>
        private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction tx, string tabla, string col)
        {
            // Any error is logged and reported as a missing column, so callers take the fallback
            // query shape.
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn, tx))
                {
                    // The table name is looked up in the dbo schema, as every query in this class
                    // uses.
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", col);
                    // A null scalar is read as 0, meaning missing.
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch (Exception ex) { AppLogger.Debug("[Comisiones] " + ex.Message); return false; }
        }

        // ---------------- consulta ----------------
        /// <summary>
        /// Comisiones por mesero en un rango, neto (reversas restan) y con el articulo que
        /// la origino. La tienda sale de la venta.
        /// </summary>
        public System.Data.DataTable Consultar(DateTime desde, DateTime hasta,
                                               int? idMesero = null, int? idTienda = null)
        {
            // An empty table with no columns is returned when the accrual table does not exist.
            var dt = new System.Data.DataTable();
            using (var cnn = Abrir())
            {
                // No transaction is used; the report reads committed data through its own
                // connection.
                if (!TablaExiste(cnn, null, "ComisionesDevengadas")) return dt;

                // The store filter text is appended after the waiter condition inside SqlConsulta.
                string sql = SqlConsulta(FiltroTienda(idTienda));

                using (var cmd = new SqlCommand(sql, cnn))
                {
                    // Dates are truncated to whole days, and the query keeps rows before the day
                    // after hasta, so both ends count in full. For desde on the 3rd at 15:00 and
                    // hasta on the 5th at 09:00, rows from the 3rd at midnight up to before the
                    // 6th are returned.
                    cmd.Parameters.AddWithValue("@d", desde.Date);
                    cmd.Parameters.AddWithValue("@h", hasta.Date);
                    // A null waiter id is sent as NULL, which the query's "@m IS NULL" condition
                    // turns into all waiters.
                    cmd.Parameters.AddWithValue("@m", (object)idMesero ?? DBNull.Value);
                    // The store parameter is added only for a positive id; FiltroTienda receives
                    // the same id to build the matching condition.
                    if (idTienda.HasValue && idTienda.Value > 0) cmd.Parameters.AddWithValue("@idTienda", idTienda.Value);
                    // Fill reads into dt over the connection that is already open.
                    new SqlDataAdapter(cmd).Fill(dt);
                }
            }
            // Amounts are net, because reversal rows carry negative amounts and are listed
            // alongside the accruals.
            return dt;
        }

        /// <summary>Filtro por tienda para la consulta de comisiones: via Ventas.IdTienda, un destino.</summary>
        public static string FiltroTienda(int? idTienda) =>
            // Candado: un cajero/mesero de B no ve en el visor la comision de A.
            TiendaRestaurante.FiltroTiendaSql(idTienda, "vt.IdTienda", "@idTienda") +
            Consultas.ReporteFiltros.FiltroTiendaCandado("vt.IdTienda");

        /// <summary>Fuente del visor de comisiones por mesero, con filtro de tienda inyectable.</summary>
        public static string SqlConsulta(string filtroTienda) =>
            $@"
                SELECT  cd.Fecha,
                        ISNULL(ti.Nombre, N'')  AS Tienda,
                        ISNULL(me.Nombre, CAST(cd.IdMesero AS NVARCHAR(20))) AS Mesero,
                        cd.OrigenDocumento AS Origen,
                        cd.IdDocumento     AS Documento,
                        ISNULL(a.Nombre, '')  AS Articulo,
                        cd.ImporteBase     AS BaseCalculo,
                        cd.ValorAplicado   AS TarifaAplicada,
                        cd.Importe         AS Comision,
                        CASE WHEN cd.EsReversa = 1 THEN 'Reversa' ELSE '' END AS Tipo,
                        ISNULL(cd.Motivo, '') AS Motivo
                FROM    dbo.ComisionesDevengadas cd
                {JoinTiendaComision}
                LEFT    JOIN dbo.Tiendas   ti ON ti.IdTienda   = vt.IdTienda
                LEFT    JOIN dbo.Meseros   me ON me.IdMesero   = cd.IdMesero
                LEFT    JOIN dbo.Articulos a  ON a.IdArticulo  = cd.IdArticulo
                WHERE   cd.Activo = 1
                  AND   cd.Fecha >= @d AND cd.Fecha < DATEADD(DAY, 1, @h)
                  AND   (@m IS NULL OR cd.IdMesero = @m){filtroTienda}
                ORDER   BY cd.Fecha DESC, cd.IdComisionDevengada DESC";

        // ---------------- helpers ----------------
        private static List<LineaComisionable> ArmarLista(
            IReadOnlyList<(int IdDetalle, LineaComisionable Linea)> lineas)
        {
            // Keeps input order and drops IdDetalle, so results can be matched back to the input
            // by index.
            var res = new List<LineaComisionable>(lineas.Count);
            foreach (var l in lineas) res.Add(l.Linea);
            return res;
        }

        /// <summary>
        /// Returns the value of the first rule with that id, or null when there is no id or no
        /// matching rule.
        /// </summary>
        private static decimal? ValorDeRegla(IReadOnlyList<ReglaComision> reglas, int? idRegla)
        {
            // Consolidated rows have no rule, so they get a null value.
            if (!idRegla.HasValue) return null;
            // A linear scan is used.
            foreach (var r in reglas) if (r.IdRegla == idRegla.Value) return r.Valor;
            return null;
        }

        /// <summary>
        /// Returns the net of active rows for one document and origin, reversals included, or 0
        /// when there are none.
        /// </summary>
        private static decimal ObtenerDevengadoDocumento(int idDocumento, string origenDocumento,
                                                         SqlConnection cnn, SqlTransaction tx)
        {
            // ISNULL turns the SUM over no rows into 0.
            using (var cmd = new SqlCommand(@"
                SELECT ISNULL(SUM(Importe), 0)
                FROM   dbo.ComisionesDevengadas
                WHERE  Activo = 1 AND IdDocumento = @d AND OrigenDocumento = @o", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@d", idDocumento);
                // A null origin is matched as an empty string.
                cmd.Parameters.AddWithValue("@o", origenDocumento ?? string.Empty);
                object v = cmd.ExecuteScalar();
                // A null or DBNull scalar is also read as 0.
                return v == null || v == DBNull.Value ? 0m : Convert.ToDecimal(v);
            }
        }

        /// <summary>
        /// Inserts one accrual or reversal row on the given connection and transaction. Optional
        /// values become NULL, BaseAplicada is always NULL and Activo is always 1.
        /// </summary>
        private static void Asentar(int idMesero, DateTime fecha, int? idDocumento, string origen,
                                    int? idDetalle, int? idArticulo, decimal importeBase,
                                    decimal importe, int? idRegla, AmbitoComision? ambito,
                                    decimal? valorAplicado, bool esReversa, string motivo,
                                    int? idUsuario, SqlConnection cnn, SqlTransaction tx)
        {
            // Only inserts; the net per document comes from summing these rows.
            using (var cmd = new SqlCommand(@"
                INSERT INTO dbo.ComisionesDevengadas
                    (IdMesero, Fecha, IdDocumento, OrigenDocumento, IdDetalle, IdArticulo,
                     ImporteBase, Importe, IdReglaAplicada, AmbitoAplicado, BaseAplicada,
                     ValorAplicado, EsReversa, Motivo, IdUsuario, Activo)
                VALUES
                    (@mesero, @fecha, @doc, @origen, @det, @art,
                     @base, @imp, @regla, @ambito, NULL,
                     @valor, @rev, @motivo, @usr, 1)", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@mesero", idMesero);
                cmd.Parameters.AddWithValue("@fecha", fecha);
                // Nullable ids and text are sent as DBNull so the columns store NULL rather than a
                // default.
                cmd.Parameters.AddWithValue("@doc", (object)idDocumento ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@origen", (object)origen ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@det", (object)idDetalle ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@art", (object)idArticulo ?? DBNull.Value);
                // Consolidated rows pass 0 as the base amount and carry the net change in Importe.
                cmd.Parameters.AddWithValue("@base", importeBase);
                cmd.Parameters.AddWithValue("@imp", importe);
                cmd.Parameters.AddWithValue("@regla", (object)idRegla ?? DBNull.Value);
                // The scope is stored as a byte, the same width ObtenerReglas reads back for
                // Ambito.
                cmd.Parameters.AddWithValue("@ambito", ambito.HasValue ? (object)(byte)ambito.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@valor", (object)valorAplicado ?? DBNull.Value);
                // esReversa is passed by callers as true for negative consolidated changes and for
                // every document or return reversal.
                cmd.Parameters.AddWithValue("@rev", esReversa);
                cmd.Parameters.AddWithValue("@motivo", (object)motivo ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@usr", (object)idUsuario ?? DBNull.Value);
                // An insert failure throws to the calling method, which rolls back an owned
                // transaction.
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// OBJECT_ID with type 'U' matches only user tables in dbo. Any error is logged and
        /// reported as missing, which sends callers down their no-table path.
        /// </summary>
        private static bool TablaExiste(SqlConnection cnn, SqlTransaction tx, string tabla)
        {
            try
            {
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN OBJECT_ID(@o,'U') IS NULL THEN 0 ELSE 1 END", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@o", "dbo." + tabla);
                    // A null scalar is read as 0, meaning the table is missing.
                    return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
                }
            }
            catch (Exception ex) { AppLogger.Debug("[Comisiones] " + ex.Message); return false; }
        }
    }
}
