/*
 * Posts the inventory side effects that hang off a main movement: it explodes a composite
 * article's recipe into exits of its components, mirrors an equivalent article's exit onto its
 * parent article, and reverses the movements of a document or of one credit note. Recipe planning
 * reads component links breadth-first from SQL and hands the gathered graph to
 * RecetaExplosion.Explotar. For each line, the posting methods read stock inside the transaction,
 * validate the exit, insert a movement row with the before and after stock, and then update stock.
 * Reversals read ledger rows, let ReversaInventarioPlan decide the lines, and post each one
 * through AsentarReversa, all on the caller's transaction or on one opened here.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Inventario;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    public static partial class InventarioService
    {
        /// <summary>
        /// Replaces the exit of a composite article with exits of its recipe components. It returns
        /// false when the plan did not explode or produced no consumptions, so the caller can tell
        /// that nothing was posted here; it returns true once the component lines have been
        /// processed.
        /// </summary>
        private static bool AplicarDescuentoCompuestoComponentes(
            char tipoMovimiento,
            int idArticulo,
            int idAlmacen,
            decimal cantidad,
            int? idDocumento,
            string origenDocumento,
            int idUsuario,
            string observaciones,
            SqlTransaction trx,
            string referencia = null,
            ConsumoOcurrido consumoOcurrido = null,
            string folio = null)
        {
            // La explosión se decide en el Core (RecetaExplosion). Aquí sólo se leen las bases
            // (ADO.NET) y se registra el movimiento de cada componente.
            PlanExplosion plan = ResolverExplosionReceta(idArticulo, cantidad, trx);
            // A plan that exploded but has no consumption lines is treated the same as no
            // explosion.
            if (!plan.Exploto || plan.Consumos.Count == 0)
                return false;

            // Planner warnings are only logged and never stop the posting.
            foreach (string av in plan.Avisos)
                AppLogger.Debug($"[RecetaExplosion] artículo {idArticulo}: {av}");

            foreach (ConsumoReceta consumo in plan.Consumos)
            {
                int idArticuloComponente = consumo.IdArticulo;
                // Skips lines with no valid article and lines that point back at the composite
                // itself, so a recipe that lists its own article never posts an exit against the
                // parent.
                if (idArticuloComponente <= 0 || idArticuloComponente == idArticulo)
                    continue;

                decimal cantidadComponente = consumo.Cantidad;
                if (cantidadComponente <= 0m)
                    continue;

                // Stock is read through the open transaction, so a component that appears in
                // several lines sees the stock already lowered by the earlier lines.
                decimal existenciaComponente = ObtenerExistenciaEnTrx(idArticuloComponente, idAlmacen, trx);
                // Components always leave stock here, whatever tipoMovimiento is. For example,
                // stock 10 and a consumption of 3 give a delta of -3 and a stock after of 7.
                decimal aplicarEnInventario = -cantidadComponente;
                decimal existenciaDespues = existenciaComponente + aplicarEnInventario;

                // Validation runs before anything is written, so a rejected exit leaves no
                // movement row and no stock change for this component inside the transaction.
                ValidarSalida(
                    tipoMovimiento,
                    idArticuloComponente,
                    null,
                    idAlmacen,
                    existenciaComponente,
                    cantidadComponente,
                    trx,
                    consumoOcurrido);
            
                // The note always names the composite article, so the component row can be traced
                // back to it even when the caller passed no observations.
                string obsComponente = string.IsNullOrWhiteSpace(observaciones)
                    ? $"Salida por artículo compuesto {idArticulo}."
                    : $"{observaciones} | Salida por artículo compuesto {idArticulo}.";

                // The -1 marks the auxiliary quantity as an exit; its results fill the auxiliary
                // columns of the movement row and the auxiliary delta of the stock update.
                var derivadoComp = AuxDerivado(idArticuloComponente, idAlmacen, cantidadComponente, -1, trx);
                // The movement is inserted before stock is updated, so the before and after values
                // it stores match the stock that was read above; idArticuloCompuesto links the row
                // to the parent.
                InsertarMovimientoInventario(
                    tipoMovimiento,
                    idArticuloComponente,
                    idAlmacen,
                    cantidadComponente,
                    existenciaComponente,
                    existenciaDespues,
                    idDocumento,
                    origenDocumento,
                    idUsuario,
                    obsComponente,
                    trx,
                    cantidadAuxiliar: derivadoComp.CantAux,
                    existenciaAuxAnterior: derivadoComp.ExistAuxAnt,
                    existenciaAuxNueva: derivadoComp.ExistAuxNueva,
                    folio: folio,
                    referencia: referencia,
                    idArticuloCompuesto: idArticulo);

                // Applies the same negative delta that was recorded as the after value, which
                // keeps the ledger and the stock table in step.
                ActualizarExistencias(
                    idArticuloComponente,
                    idAlmacen,
                    aplicarEnInventario,
                    trx,
                    deltaAuxiliar: derivadoComp.DeltaAux);
            }

            return true;
        }

        /// <summary>
        /// Reads the multilevel recipe switch from configuration. An empty or missing value, or any
        /// failure while reading it, leaves multilevel on; only "FALSE", "NO" (in any case) or "0"
        /// turn it off.
        /// </summary>
        private static bool RecetaMultinivelActiva()
        {
            try
            {
                // A null value becomes empty and surrounding spaces are trimmed, so " false " also
                // turns multilevel off.
                string v = (new IxriZo.Configuracion.ConfigService().Get(ClaveConfigRecetaMultinivel) ?? string.Empty).Trim();
                if (v.Length == 0) return true; // sin clave → default seguro (multinivel activo)
                return !v.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
                    && v != "0"
                    && !v.Equals("NO", StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[InventarioService] " + ex.Message);
                return true;
            }
        }

        /// <summary>
        /// Overload that uses the connection of the given transaction.
        /// </summary>
        private static bool ColumnaExiste(string tabla, string columna, SqlTransaction trx)
            => ColumnaExiste(trx.Connection, trx, tabla, columna);

        /// <summary>Misma sonda COL_LENGTH con <b>la conexión recibida</b>. Sólo se cachean las
        /// columnas que sí existen.</summary>
        private static bool ColumnaExiste(SqlConnection cnn, SqlTransaction trx, string tabla, string columna)
        {
            // Only columns found to exist are cached, so a missing column is probed again on every
            // call and is noticed as soon as it is added.
            if (_columnaSabida.ContainsKey(tabla + "." + columna)) return true;
            try
            {
                using var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t, @c) IS NULL THEN 0 ELSE 1 END;", cnn, trx);
                // The probe always looks in the dbo schema.
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                object r = cmd.ExecuteScalar();
                bool existe = r != null && r != DBNull.Value && Convert.ToInt32(r) == 1;
                if (existe) _columnaSabida[tabla + "." + columna] = true;
                return existe;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[InventarioService] " + ex.Message);
                // A failed probe counts as a missing column and is not cached, so the next call
                // tries again.
                return false;
            }
        }

        /// <summary>Planea la explosión de la receta del artículo con la conexión de la
        /// transacción recibida.</summary>
        private static PlanExplosion ResolverExplosionReceta(int idArticulo, decimal cantidad, SqlTransaction trx)
            => PlanearExplosionReceta(trx.Connection, trx, idArticulo, cantidad);

        /// <summary>Planea la explosión de un artículo: lee de SQL los componentes (por olas, en
        /// <c>ArticulosCompuestos</c>) y los productos terminados, y delega la decisión a
        /// <see cref="RecetaExplosion.Explotar"/> usando la conexión/transacción dadas.</summary>
        public static PlanExplosion PlanearExplosionReceta(SqlConnection cnn, SqlTransaction trx, int idArticulo, decimal cantidad)
        {
            // Final map from each parent article to its direct components, filled from the mutable
            // lists once the walk ends.
            var compPorPadre = new Dictionary<int, IReadOnlyList<ComponenteReceta>>();
            // Todos los artículos alcanzados (padres e hijos), con su indicador de receta y de
            // producto terminado.
            var terreno = new Dictionary<int, ArticuloReceta>();
            try
            {
                // Read once per plan; when it is off, the walk stops after the first wave, so only
                // the root's direct components are known.
                bool multinivel = RecetaMultinivelActiva();
                // When the column is missing, no article is marked as finished product and nothing
                // stops the walk.
                bool existeEsPt = ColumnaExiste(cnn, trx, "Articulos", "EsProductoTerminado");

                // visitados holds articles whose components have been queried; terrenoPorHacer
                // holds every article seen as a parent or a child; compPT holds those flagged as
                // finished product.
                var visitados = new HashSet<int>();
                var olaBfs = new List<int> { idArticulo };
                var terrenoPorHacer = new HashSet<int> { idArticulo };
                var compPT = new HashSet<int>();
                var compPorPadreMut = new Dictionary<int, List<ComponenteReceta>>();
                bool raizConsultada = false; // el artículo raíz entra una sola vez a la consulta de producto terminado
                // Breadth-first walk with one components query per wave. For example, if A needs B
                // and C and B needs C, wave 1 queries A and finds B and C, and wave 2 queries B
                // and C and finds C again, which is already visited and is not queued.
                while (olaBfs.Count > 0)
                {
                    var nuevosHijos = new List<int>();
                    foreach (int artParaComp in olaBfs)
                        if (artParaComp > 0 && visitados.Add(artParaComp)) nuevosHijos.Add(artParaComp);
                    if (nuevosHijos.Count == 0) break;

                    var hijosDeEstaOla = new List<int>();
                    // The ids come from integers, so the list is inlined as plain numbers in the
                    // IN clause.
                    var cids = string.Join(",", nuevosHijos);
                    using (var cmd = new SqlCommand(
                        "SELECT ac.IdArticuloCompuesto, ac.IdArticuloComponente, ISNULL(ac.Cantidad, 1) AS Cantidad\r\n" +
                        "                           FROM ArticulosCompuestos ac\r\n" +
                        $"                           WHERE ac.IdArticuloCompuesto IN ({cids});", cnn, trx))
                    using (var rd = cmd.ExecuteReader())
                        while (rd.Read())
                        {
                            int pid = rd["IdArticuloCompuesto"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdArticuloCompuesto"]);
                            int cid = rd["IdArticuloComponente"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdArticuloComponente"]);
                            // A missing quantity defaults to 1, both in SQL and here.
                            decimal qty = rd["Cantidad"] == DBNull.Value ? 1m : Convert.ToDecimal(rd["Cantidad"]);
                            // Links with a missing or non-positive parent or component are
                            // ignored.
                            if (pid <= 0 || cid <= 0) continue;
                            if (!compPorPadreMut.TryGetValue(pid, out var lst)) compPorPadreMut[pid] = lst = new List<ComponenteReceta>();
                            lst.Add(new ComponenteReceta(pid, cid, qty));
                            terrenoPorHacer.Add(pid);
                            // A child enters this wave's list when it is new to the graph, or when
                            // it was seen before but not yet visited; the Contains check keeps it
                            // from being listed twice in one wave.
                            if (terrenoPorHacer.Add(cid)) hijosDeEstaOla.Add(cid); // hijo nuevo del terreno
                            else if (!visitados.Contains(cid) && !hijosDeEstaOla.Contains(cid)) hijosDeEstaOla.Add(cid); // ya conocido pero aún sin visitar
                        }
                    var sigue = new List<int>(hijosDeEstaOla);
                    // The root is added to the finished-product query only on the first wave, so
                    // its flag is known even though it is never anyone's child.
                    if (!raizConsultada) { sigue.Add(idArticulo); raizConsultada = true; }
                    // Productos terminados de los artículos de esta ola (1 SELECT por ola).
                    if (existeEsPt && sigue.Count > 0)
                    {
                        var pts = string.Join(",", sigue);
                        using var cmdPt = new SqlCommand(
                            $"SELECT IdArticulo, ISNULL(EsProductoTerminado,0) AS PT FROM Articulos WHERE IdArticulo IN ({pts});", cnn, trx);
                        using var rdPt = cmdPt.ExecuteReader();
                        while (rdPt.Read())
                        {
                            int id = Convert.ToInt32(rdPt["IdArticulo"]);
                            // Ids with a null flag count as not finished.
                            if (rdPt["PT"] == DBNull.Value ? false : Convert.ToBoolean(rdPt["PT"])) compPT.Add(id);
                        }
                    }
                    if (!multinivel) break; // sin multinivel sólo se lee el primer nivel
                    olaBfs = new List<int>();
                    foreach (int h in hijosDeEstaOla)
                        if (!compPT.Contains(h) && !visitados.Contains(h)) olaBfs.Add(h);
                }
                foreach (var kv in compPorPadreMut)
                    compPorPadre[kv.Key] = kv.Value;
                // Every article reached gets an entry; it counts as having a recipe only when
                // component rows were read for it.
                foreach (int id in terrenoPorHacer)
                    terreno[id] = new ArticuloReceta(id, compPorPadre.ContainsKey(id), compPT.Contains(id), 1m, 1m);
            }
            catch (Exception ex) when (trx == null) // sin transacción: "sin explosión"; con transacción el error se propaga
            {
                AppLogger.Debug($"[InventarioService] {ex.Message}");
                return new PlanExplosion(Array.Empty<ConsumoReceta>(), false, new[] { ex.Message }, false, false, false);
            }

            // Read-only view of the component lists, handed to the planner together with the
            // graph.
            var compView = new Dictionary<int, IReadOnlyList<ComponenteReceta>>();
            foreach (var kv in compPorPadre) compView[kv.Key] = kv.Value;
            return RecetaExplosion.Explotar(idArticulo, cantidad, terreno, compView);
        }

        /// <summary>
        /// Aplica al artículo padre el movimiento de un ARTÍCULO EQUIVALENTE
        /// (cantidad = cantidad del equivalente × ArticulosEquivalentes.Factor).
        /// Si el tipo de movimiento no es de salida o no hay fila equivalente activa → no hace nada.
        /// </summary>
        private static void AplicarDescuentoEquivalentePadre(
            char tipoMovimiento,
            int idArticuloEquivalente,
            int idAlmacen,
            decimal cantidadEquivalente,
            int? idDocumento,
            string origenDocumento,
            int idUsuario,
            string observaciones,
            SqlTransaction trx,
            string referencia = null,
            ConsumoOcurrido consumoOcurrido = null,
            string folio = null)
        {
            // Acts only on movements whose sign is negative; for a sign of zero or positive the
            // method returns before touching the database.
            if (TipoMovimientoInventario.SignoO(tipoMovimiento, 0) >= 0)
                return;

            // Each pair holds a parent article and its conversion factor, read from the active
            // equivalence rows that point at this equivalent article.
            var vinculos = new List<(int IdPadre, decimal Factor)>();
            try
            {
                // A missing Activo flag counts as active and a missing factor counts as 1;
                // ordering by parent fixes the posting order when an equivalent belongs to several
                // parents.
                using var cmd = new SqlCommand(@"
SELECT
    ae.IdArticulo,
    ISNULL(ae.Factor, 1) AS Factor
FROM ArticulosEquivalentes ae
WHERE ae.IdArticuloEquivalente = @IdArticuloEquivalente
  AND ISNULL(ae.Activo, 1) = 1
ORDER BY ae.IdArticulo", trx.Connection, trx);
                cmd.Parameters.AddWithValue("@IdArticuloEquivalente", idArticuloEquivalente);

                using var rd = cmd.ExecuteReader();
                while (rd.Read())
                {
                    int idPadre = rd["IdArticulo"] == DBNull.Value ? 0 : Convert.ToInt32(rd["IdArticulo"]);
                    decimal factor = rd["Factor"] == DBNull.Value ? 1m : Convert.ToDecimal(rd["Factor"]);
                    if (idPadre > 0)
                        vinculos.Add((idPadre, factor));
                }
            }
            catch
            {
                // Any failure while reading the links, including a missing table or column, makes
                // the whole call do nothing.
                return; // tabla/columnas ausentes: no-op
            }

            if (vinculos.Count == 0)
                return;

            foreach (var (idPadre, factorRaw) in vinculos)
            {
                // A link from an article to itself is skipped, so the same stock is not lowered
                // twice.
                if (idPadre == idArticuloEquivalente)
                    continue;

                // A factor of zero or below is treated as 1.
                decimal factor = factorRaw <= 0m ? 1m : factorRaw;
                // Rounded to 4 decimals with midpoints going away from zero. For example, 3 ×
                // 0.33335 = 1.00005 becomes 1.0001.
                decimal cantidadPadre = Math.Round(cantidadEquivalente * factor, 4, MidpointRounding.AwayFromZero);
                // After rounding, a result of zero or below is skipped without any validation or
                // row.
                if (cantidadPadre <= 0m)
                    continue;

                // Same sequence as for recipe components: read stock in the transaction, validate,
                // insert the movement with before and after stock, then update stock with the
                // negative delta.
                decimal existencia = ObtenerExistenciaEnTrx(idPadre, idAlmacen, trx);
                decimal aplicarEnInventario = -cantidadPadre;
                decimal existenciaDespues = existencia + aplicarEnInventario;

                ValidarSalida(tipoMovimiento, idPadre, null, idAlmacen, existencia, cantidadPadre, trx, consumoOcurrido);

                string obs = string.IsNullOrWhiteSpace(observaciones)
                    ? $"Ajuste por equivalente. Artículo equivalente: {idArticuloEquivalente}."
                    : $"{observaciones} | Ajuste por equivalente. Artículo equivalente: {idArticuloEquivalente}.";

                var derivadoEq = AuxDerivado(idPadre, idAlmacen, cantidadPadre, -1, trx);
                // No idArticuloCompuesto is passed, so this row carries only the equivalent's id
                // in its note.
                InsertarMovimientoInventario(
                    tipoMovimiento,
                    idPadre,
                    idAlmacen,
                    cantidadPadre,
                    existencia,
                    existenciaDespues,
                    idDocumento,
                    origenDocumento,
                    idUsuario,
                    obs,
                    trx,
                    cantidadAuxiliar: derivadoEq.CantAux,
                    existenciaAuxAnterior: derivadoEq.ExistAuxAnt,
                    existenciaAuxNueva: derivadoEq.ExistAuxNueva,
                    folio: folio,
                    referencia: referencia);

                ActualizarExistencias(
                    idPadre,
                    idAlmacen,
                    aplicarEnInventario,
                    trx,
                    deltaAuxiliar: derivadoEq.DeltaAux);
            }
        }

        /// <summary>
        /// Revierte los movimientos de inventario de un documento: lee sus movimientos, planea la
        /// reversa en el Core (<see cref="ReversaInventarioPlan"/>) y asienta cada línea.
        /// </summary>
        public static int RegistrarReversionPorDocumento(
            int idDocumento,
            string origenDocumento,
            string observaciones = null,
            SqlTransaction trx = null)
        {
            // Both arguments are checked before any connection is opened, so bad input opens
            // nothing.
            if (idDocumento <= 0)
                throw new ArgumentException("El id_documento debe ser mayor a cero.", nameof(idDocumento));

            if (string.IsNullOrWhiteSpace(origenDocumento))
                throw new ArgumentException("El origen_documento es obligatorio.", nameof(origenDocumento));

            // Without a caller transaction, this method opens its own connection and transaction
            // and owns commit, rollback and disposal; with one, all three are left to the caller.
            bool usarTransaccionPropia = trx == null;
            SqlConnection cn = trx?.Connection ?? SqlConnectionFactory.OpenNew("RegistrarReversionPorDocumento", @"C:\ixrizo-inst\IxriZo\Inventario\InventarioService.cs");
            SqlTransaction t = trx ?? cn.BeginTransaction();

            try
            {
                int total = 0;
                // Falls back to user id 1 when no user is signed in.
                int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
                string obs = observaciones ?? "Entrada por cancelación de documento";

                // The plan is read and posted on the same transaction, so every line sees the
                // stock changes of the lines before it.
                foreach (ReversaLinea r in LeerPlanReversa(idDocumento, origenDocumento, t))
                {
                    AsentarReversa(r, idDocumento, origenDocumento, idUsuario, obs, t);
                    // The result counts the lines posted, not the units moved; a document with no
                    // matching movements returns 0.
                    total++;
                }

                if (usarTransaccionPropia)
                    t.Commit();

                return total;
            }
            catch
            {
                if (usarTransaccionPropia)
                {
                    // A failing rollback is only logged, so the original exception is the one
                    // rethrown.
                    try { t.Rollback(); } catch (Exception ex) { AppLogger.Debug($"[InventarioService] " + ex.Message); }
                }
                throw;
            }
            finally
            {
                // Disposal happens only for a transaction opened here; a caller's transaction and
                // connection stay open.
                if (usarTransaccionPropia)
                {
                    t.Dispose();
                    cn.Dispose();
                }
            }
        }

        /// <summary>
        /// Lee los movimientos del documento con los orígenes que el Core asocia a
        /// <paramref name="origenDocumento"/> y devuelve el plan de reversa.
        /// </summary>
        internal static IReadOnlyList<ReversaLinea> LeerPlanReversa(int idDocumento, string origenDocumento, SqlTransaction trx)
        {
            // The Core gives two lists of origins for this document type: those of its original
            // movements and those of its earlier reversals. Both are read so the planner sees the
            // movements together with what was already undone.
            var (origenesMovimiento, origenesReversa) = ReversaInventarioPlan.ConjuntoPara(origenDocumento);
            var origenes = new List<string>();
            foreach (string o in origenesMovimiento)
                if (!origenes.Contains(o)) origenes.Add(o);
            foreach (string o in origenesReversa)
                if (!origenes.Contains(o)) origenes.Add(o);

            // When the optional columns are missing, the query selects a typed NULL or 0 in their
            // place, so the reader always sees the same set of columns.
            bool auxCols = MovimientosTieneColumnasAux(trx);
            bool tallaCol = MovimientosTieneColumna(trx, "id_articulo_talla");
            var nombresParam = new List<string>();
            for (int i = 0; i < origenes.Count; i++)
                nombresParam.Add("@o" + i.ToString());

            string sql = $@"
                SELECT tipo_movimiento,
                       ISNULL(origen_documento, '')                       AS origen_documento,
                       id_articulo,
                       id_almacen,
                       {(tallaCol ? "id_articulo_talla" : "CAST(NULL AS INT)")} AS id_articulo_talla,
                       ISNULL(cantidad, 0)                                AS cantidad,
                       {(auxCols ? "ISNULL(cantidad_auxiliar, 0)" : "CAST(0 AS DECIMAL(18,4))")} AS cantidad_auxiliar
                FROM movimientos_inventario
                WHERE id_documento = @IdDocumento
                  AND ISNULL(origen_documento, '') IN ({string.Join(", ", nombresParam)})";

            var filas = new List<MovimientoLedger>();
            using (var leer = new SqlCommand(sql, trx.Connection, trx))
            {
                leer.Parameters.AddWithValue("@IdDocumento", idDocumento);
                for (int i = 0; i < origenes.Count; i++)
                    leer.Parameters.AddWithValue("@o" + i.ToString(), origenes[i]);
                using var rd = leer.ExecuteReader();
                while (rd.Read())
                {
                    string tipoTxt = rd["tipo_movimiento"]?.ToString() ?? string.Empty;
                    // Rows with no movement type are skipped; only the first character of the type
                    // is kept.
                    if (tipoTxt.Length == 0) continue;
                    filas.Add(new MovimientoLedger(
                        tipoTxt[0],
                        rd["origen_documento"]?.ToString() ?? string.Empty,
                        Convert.ToInt32(rd["id_articulo"]),
                        Convert.ToInt32(rd["id_almacen"]),
                        rd["cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["cantidad"]),
                        rd["id_articulo_talla"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["id_articulo_talla"]),
                        rd["cantidad_auxiliar"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["cantidad_auxiliar"])));
                }
            }
            // Which rows become reversal lines is decided by ReversaInventarioPlan.Planear.
            return ReversaInventarioPlan.Planear(filas, origenesMovimiento, origenesReversa);
        }

        /// <summary>
        /// Observación canónica de la salida por cancelación de UNA nota de crédito.
        /// </summary>
        internal static string ObservacionCancelacionNotaCredito(int idNotaCredito)
            => $"Salida por cancelación de nota de crédito #{idNotaCredito}";

        /// <summary>
        /// Planea y aplica la reversa de los movimientos de inventario de UNA nota de crédito,
        /// dentro de la transacción del llamador. Se leen los movimientos con origen
        /// 'NotaCredito' cuya observación es la de la nota (con o sin sufijo de motivo) o la de su
        /// cancelación; el plan lo decide <see cref="ReversaInventarioPlan"/>. Devuelve el número
        /// de líneas revertidas.
        /// </summary>
        internal static int RevertirNotaCreditoEnTx(int idNotaCredito, int idUsuario, SqlTransaction trx)
        {
            // Despite its name, this flag records whether the auxiliary columns exist.
            bool tabla = MovimientosTieneColumnasAux(trx);
            bool tallaCol = MovimientosTieneColumna(trx, "id_articulo_talla");
            string s = ObservacionCancelacionNotaCredito(idNotaCredito);
            // La observación de la nota se compara exacta o seguida de ":" y el motivo.
            string e = $"Entrada por nota de crédito #{idNotaCredito}";
            // UPDLOCK with HOLDLOCK keeps the matched rows and range locked until the transaction
            // ends, so two reversals of the same note are serialized and the second one sees the
            // rows of the first.
            string sql = $@"
                SELECT tipo_movimiento,
                       ISNULL(origen_documento, '') AS origen_documento,
                       id_articulo, id_almacen, ISNULL(id_documento, 0) AS id_documento,
                       {(tallaCol ? "id_articulo_talla" : "CAST(NULL AS INT)")} AS id_articulo_talla,
                       ISNULL(cantidad, 0) AS cantidad,
                       {(tabla ? "ISNULL(cantidad_auxiliar, 0)" : "CAST(0 AS DECIMAL(18,4))")} AS cantidad_auxiliar
                FROM movimientos_inventario WITH (UPDLOCK, HOLDLOCK)
                WHERE ISNULL(origen_documento, '') = @origen
                  AND (observaciones = @e OR observaciones LIKE @eMotivo OR observaciones = @s)";

            var filas = new List<MovimientoLedger>();
            // The document id is taken from the first row read; it stays 0 when no rows match.
            int idDoc = 0;
            using (var leer = new SqlCommand(sql, trx.Connection, trx))
            {
                leer.Parameters.AddWithValue("@origen", "NotaCredito");
                leer.Parameters.AddWithValue("@e", e);
                // Escapes the LIKE wildcards and adds ":%". For note 15 this matches "…#15:
                // damaged" but not "…#150", which fits neither the exact text nor the "#15:"
                // prefix.
                leer.Parameters.AddWithValue("@eMotivo", e.Replace("[", "[[]").Replace("%", "[%]").Replace("_", "[_]") + ":%");
                leer.Parameters.AddWithValue("@s", s);
                using var rd = leer.ExecuteReader();
                while (rd.Read())
                {
                    string tipoTxt = rd["tipo_movimiento"]?.ToString() ?? string.Empty;
                    if (tipoTxt.Length == 0) continue;
                    if (idDoc == 0) idDoc = Convert.ToInt32(rd["id_documento"]);
                    filas.Add(new MovimientoLedger(
                        tipoTxt[0],
                        rd["origen_documento"]?.ToString() ?? string.Empty,
                        Convert.ToInt32(rd["id_articulo"]),
                        Convert.ToInt32(rd["id_almacen"]),
                        rd["cantidad"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["cantidad"]),
                        rd["id_articulo_talla"] == DBNull.Value ? (int?)null : Convert.ToInt32(rd["id_articulo_talla"]),
                        rd["cantidad_auxiliar"] == DBNull.Value ? 0m : Convert.ToDecimal(rd["cantidad_auxiliar"])));
                }
            }
            // The note's original movements and its cancellations share the single "NotaCredito"
            // origin, so the same set is passed as both origins.
            IReadOnlyList<ReversaLinea> plan = ReversaInventarioPlan.Planear(
                filas, new[] { "NotaCredito" }, new[] { "NotaCredito" });

            foreach (ReversaLinea r in plan)
                AsentarReversa(r, idDoc, "NotaCredito", idUsuario, s, trx);
            // Returns the number of planned lines, each of which was posted.
            return plan.Count;
        }
    }
}
