using System.Data;
using System.Diagnostics;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;
using IxriZo.Inventario;

namespace IxriZo.Sincronizacion
{
    /// <summary>
    /// Sube lo capturado en la BD local hacia la central, tabla por tabla, con Change Tracking.
    /// Las altas y los cambios llegan por MERGE en una transacción por tabla (<see cref="SyncDb.AplicarUpserts"/>).
    /// Las bajas se aplican al final, de las tablas hijas a las padres, por una tabla temporal.
    /// La marca de agua «subida» de cada tabla se guarda solo si todo lo suyo llegó.
    /// Tras las tablas se recalculan en la central las existencias, los saldos de clientes y los topes de
    /// promociones que tocó la subida.
    /// </summary>
    public static class SyncSubidaService
    {
        private const string Dir = "subida";
        private const string TablaClientes = "Clientes";
        private const string TablaLibroClientes = "MovimientosClientes";
        private const string TablaLibroTopes = "PromocionesConsumo";

        public sealed class ResultadoTabla
        {
            public string Tabla = string.Empty;
            public int Subidas;
            public int Borradas;

            /// <summary>
            /// Renglones que no se subieron sin que sea un error de la tabla: en el modo de solo altas, los cambios,
            /// las bajas, las altas fuera de la banda de la tienda y las que la central no aplicó.
            /// </summary>
            public int NoSubidas;

            /// <summary>Saldos ajustados en la central por diferencia.</summary>
            public int SaldosAjustados;

            /// <summary>
            /// Aviso del cálculo de saldos por diferencia de la tabla, si lo hubo.
            /// </summary>
            public string AvisoSaldo;
            public long DuracionMs;
            public string Error;
        }

        /// <summary>Pares artículo/almacén cuyo recálculo de existencias en la central falló: el siguiente
        /// intento los suma a los suyos.</summary>
        private static readonly List<(int IdArticulo, int IdAlmacen)> _paresExistenciasPendientes = new();
        private static readonly object _candadoPares = new();

        /// <summary>
        /// Sube las tablas de la BD del punto de venta hacia la central.
        /// </summary>
        /// <param name="csLocal">Cadena de la BD del punto de venta.</param>
        /// <param name="csAzure">Cadena de la BD central.</param>
        /// <param name="progreso">Mensaje de avance (opcional).</param>
        /// <param name="soloTablas">Si se da, solo se suben las tablas que el filtro acepta.</param>
        /// <param name="soloAltas">
        /// Predicado por tabla: las tablas que acepta suben solo sus altas nuevas en vez de toda su actividad.
        /// Con null suben todas enteras.
        /// </param>
        /// <param name="tablasEnOrden">
        /// Lista de tablas ya ordenada; exige <paramref name="soloTablas"/>. Con ella se suben también las tablas
        /// de llave compuesta y los interbloqueos con otra escritura en la central se reintentan.
        /// Con null las tablas salen de <see cref="SyncTablas.DeLaSubida"/>.
        /// </param>
        /// <param name="columnasDiferidas">
        /// Columnas cuyo padre puede no estar aún en la central: suben en NULL y se completan al final.
        /// Con null no hay ninguna.
        /// </param>
        /// <param name="exigirColumnas">
        /// Si la central no tiene alguna columna de la tienda, la tabla no se sube y queda esperando en la tienda.
        /// </param>
        public static List<ResultadoTabla> Subir(
            string csLocal, string csAzure,
            Action<string>? progreso = null,
            Func<string, bool>? soloTablas = null,
            Func<string, bool>? soloAltas = null,
            IReadOnlyList<string>? tablasEnOrden = null,
            IReadOnlyList<SyncTablas.ColumnaDiferida>? columnasDiferidas = null,
            bool exigirColumnas = false)
        {
            // A list of tables in order bypasses SyncTablas.DeLaSubida, so soloTablas is the only
            // thing that keeps office catalogs out of the upload; the ordered path therefore
            // refuses to run without it.
            if (tablasEnOrden != null && soloTablas == null)
                throw new ArgumentException(
                    "Una lista de tablas del esquema solo se sube con el filtro de «siempre local»: sin él, subiría también los catálogos de la oficina.",
                    nameof(soloTablas));

            // Qué tablas
            IEnumerable<string> tablasDrenables = tablasEnOrden == null
                ? SyncTablas.DeLaSubida(soloTablas, soloAltas)
                : tablasEnOrden.Where(t => soloTablas!(t)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var resultados = new List<ResultadoTabla>();
            // Deletes are collected in upload order and applied later in reverse, so child rows
            // are removed before the parents they reference.
            var bajasPendientes = new List<(string Tabla, string Pk, List<object> Filas, ResultadoTabla R)>();
            // A watermark is only a candidate here. Any later failure for the table (deletes,
            // deferred columns, recalculation) removes it, so the next run reads the same changes
            // again.
            var marcasPendientes = new List<(string Tabla, long Version, int Filas, ResultadoTabla R)>();
            var paresInventario = new List<(int IdArticulo, int IdAlmacen)>();
            var diferidasPendientes = new List<DiferidaPendiente>();
            // Composite-key tables are only handled when an ordered list is given; with null,
            // SubirTabla reports them as not drained.
            var bajasCompuestas = tablasEnOrden != null ? new List<BajasCompuestas>() : null;
            // Customer balances are only recalculated when Clientes uploads in inserts-only mode.
            // In full mode this set stays null and nothing is collected.
            var clientesTocados = soloAltas != null && soloAltas(TablaClientes) ? new HashSet<long>() : null;
            var topesTocados = soloTablas != null && soloTablas(TablaLibroTopes) ? new HashSet<(char Serie, int Folio)>() : null;

            using var cnnLocal = new SqlConnection(csLocal);
            using var cnnAzure = new SqlConnection(csAzure);
            cnnLocal.Open();
            cnnAzure.Open();
            // Deadlock retries are only enabled for the ordered-list path, where another store may
            // be writing the same central tables at the same time.
            var repetirInterbloqueo = tablasEnOrden != null;

            // Repite la acción si la central la eligió como víctima de un interbloqueo.
            T ConReintento<T>(string que, Func<T> accion)
            {
                var intento = 1;
                while (true)
                {
                    try
                    {
                        return accion();
                    }
                    catch (SqlException ex) when (repetirInterbloqueo && SyncReintento.Repetir(ex.Number, intento))
                    {
                        AppLogger.Info($"[SyncSubida.{que}] interbloqueo con otra escritura en la central (otra tienda que sube); " +
                            $"se repite (intento {intento + 1} de 4).");
                        SoltarIdentityInsert(cnnAzure, que);
                        Thread.Sleep(SyncReintento.EsperaMs(intento));
                    }
                    intento++;
                }
            }

            foreach (var tabla in tablasDrenables)
            {
                var r = new ResultadoTabla { Tabla = tabla };
                var sw = Stopwatch.StartNew();
                try
                {
                    ConReintento(tabla, () =>
                    {
                        // The result is recreated on every attempt, so counts and errors from the
                        // rolled-back attempt don't add up. Lists filled before the failure point
                        // (deletes, watermarks, pairs) are still only appended after the commit
                        // inside SubirTabla.
                        r = new ResultadoTabla { Tabla = tabla };
                        SubirTabla(cnnLocal, cnnAzure, tabla, r, bajasPendientes, marcasPendientes, paresInventario, progreso,
                            soloAltas != null && soloAltas(tabla), clientesTocados, topesTocados, columnasDiferidas,
                            diferidasPendientes, bajasCompuestas, soloAltas, exigirColumnas);
                        return 0;
                    });
                }
                catch (Exception ex)
                {
                    // A non-SQL exception gives 0, which DescribirError passes on without looking
                    // up the key.
                    var numeroSql = (ex as SqlException)?.Number ?? 0;
                    r.Error = DescribirError(cnnAzure, numeroSql, ex.Message, tabla);
                    if (SyncErrorSubida.EsLlaveDuplicada(numeroSql))
                        AppLogger.Error($"[SyncSubida.{tabla}] {r.Error}");
                    else
                        AppLogger.Warn($"[SyncSubida.{tabla}] {ex.Message}");
                    // IDENTITY_INSERT is released here too, because the next table would fail if
                    // it stayed ON on the shared connection.
                    if (repetirInterbloqueo)
                        SoltarIdentityInsert(cnnAzure, tabla);
                }
                sw.Stop();
                r.DuracionMs = sw.ElapsedMilliseconds;
                resultados.Add(r);
            }

            // Deferred columns are filled before the deletes and after every table has uploaded,
            // so parents later in the order have already arrived.
            if (diferidasPendientes.Count > 0)
                CompletarDiferidas(cnnAzure, diferidasPendientes, marcasPendientes,
                    new HashSet<string>(tablasDrenables, StringComparer.OrdinalIgnoreCase));

            // Bajas: de las tablas hijas a las padres, en orden inverso al de la subida.
            if (bajasCompuestas != null)
            {
                // Composite-key deletes go first, from the last table uploaded back to the first,
                // and before the simple-key deletes.
                foreach (var b in Enumerable.Reverse(bajasCompuestas))
                {
                    try
                    {
                        b.R.Borradas += ConReintento(b.Tabla, () => BorrarCompuestas(cnnAzure, b));
                    }
                    catch (Exception ex)
                    {
                        b.R.Error = (b.R.Error == null ? "" : b.R.Error + " | ") + "bajas: " + ex.Message;
                        // If a delete fails, the table's watermark is dropped, so the deletes are
                        // retried on the next run together with its inserts and changes.
                        marcasPendientes.RemoveAll(m => m.Tabla == b.Tabla);
                        AppLogger.Warn($"[SyncSubida.{b.Tabla}] bajas: {ex.Message}");
                    }
                }
            }

            // Reverse order: child tables are deleted before their parents, so foreign keys don't
            // reject the DELETE.
            foreach (var (tabla, pk, pks, r) in Enumerable.Reverse(bajasPendientes))
            {
                try
                {
                    r.Borradas += ConReintento(tabla, () => BorrarLote(cnnAzure, tabla, pk, pks));
                }
                catch (Exception ex)
                {
                    r.Error = (r.Error == null ? "" : r.Error + " | ") + "bajas: " + ex.Message;
                    marcasPendientes.RemoveAll(m => m.Tabla == tabla);
                    AppLogger.Warn($"[SyncSubida.{tabla}] bajas: {ex.Message}");
                }
            }

            // Existencias en la central de los pares tocados, más los que quedaron pendientes de la vez anterior.
            lock (_candadoPares)
            {
                if (_paresExistenciasPendientes.Count > 0)
                {
                    paresInventario.AddRange(_paresExistenciasPendientes);
                    _paresExistenciasPendientes.Clear();
                }
            }
            // Pairs can repeat, for example the same article in several movements; they are only
            // made unique when saved as pending.
            if (paresInventario.Count > 0)
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    var recalculados = ConReintento("Existencias",
                        () => VerificacionArticulosService.AplicarRecalculoPares(cnnAzure, paresInventario));
                    sw.Stop();
                    SyncDb.RegistrarLog(csLocal, "Existencias", Dir, recalculados, sw.ElapsedMilliseconds, null);
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    SyncDb.RegistrarLog(csLocal, "Existencias", Dir, 0, sw.ElapsedMilliseconds, ex.Message);
                    AppLogger.Warn("[SyncSubida.Existencias] " + ex.Message);
                    // On failure the whole set is kept for the next run, and the inventory
                    // movements watermark is not saved, so the movements themselves are uploaded
                    // again.
                    lock (_candadoPares)
                    {
                        _paresExistenciasPendientes.Clear();
                        _paresExistenciasPendientes.AddRange(paresInventario.Distinct());
                    }
                    // The table name is written literally here and in SubirTabla; both must match.
                    marcasPendientes.RemoveAll(m => string.Equals(m.Tabla, "movimientos_inventario", StringComparison.OrdinalIgnoreCase));
                    var rInv = resultados.FirstOrDefault(x => string.Equals(x.Tabla, "movimientos_inventario", StringComparison.OrdinalIgnoreCase));
                    if (rInv != null)
                        rInv.Error = (rInv.Error == null ? "" : rInv.Error + " | ") + "existencias: " + ex.Message;
                }
            }

            // Saldo actual de los clientes tocados.
            if (clientesTocados != null && clientesTocados.Count > 0)
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    // The third argument is passed as true.
                    var recalculados = ConReintento("Clientes.SaldoActual",
                        () => SyncRecalculoSaldos.RecalcularClientes(cnnAzure, clientesTocados, true));
                    sw.Stop();
                    if (recalculados > 0)
                        SyncDb.RegistrarLog(csLocal, "Clientes.SaldoActual", Dir, recalculados, sw.ElapsedMilliseconds, null);
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    SyncDb.RegistrarLog(csLocal, "Clientes.SaldoActual", Dir, 0, sw.ElapsedMilliseconds, ex.Message);
                    AppLogger.Warn("[SyncSubida.Clientes.SaldoActual] " + ex.Message);
                    // The watermark is dropped both for the ledger and for the master, because
                    // either one may have added customers to the set.
                    marcasPendientes.RemoveAll(m =>
                        string.Equals(m.Tabla, TablaLibroClientes, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(m.Tabla, TablaClientes, StringComparison.OrdinalIgnoreCase));
                    // The error goes on the ledger when it is present; otherwise on Clientes.
                    var rCli = resultados.FirstOrDefault(x => string.Equals(x.Tabla, TablaLibroClientes, StringComparison.OrdinalIgnoreCase))
                        ?? resultados.FirstOrDefault(x => string.Equals(x.Tabla, TablaClientes, StringComparison.OrdinalIgnoreCase));
                    if (rCli != null)
                        rCli.Error = (rCli.Error == null ? "" : rCli.Error + " | ") + "saldo de clientes: " + ex.Message;
                }
            }

            // Topes de las promociones tocadas.
            if (topesTocados != null && topesTocados.Count > 0)
            {
                var sw = Stopwatch.StartNew();
                try
                {
                    var topes = ConReintento("PromocionesConsumo.Topes",
                        () => SyncRecalculoTopes.RecalcularEnCentral(cnnAzure, topesTocados));
                    sw.Stop();
                    if (topes.Ajustados > 0 || topes.Aperturas > 0)
                        SyncDb.RegistrarLog(csLocal, "PromocionesConsumo.Topes", Dir, topes.Ajustados + topes.Aperturas, sw.ElapsedMilliseconds, null);
                }
                catch (Exception ex)
                {
                    sw.Stop();
                    SyncDb.RegistrarLog(csLocal, "PromocionesConsumo.Topes", Dir, 0, sw.ElapsedMilliseconds, ex.Message);
                    AppLogger.Warn("[SyncSubida.PromocionesConsumo.Topes] " + ex.Message);
                    marcasPendientes.RemoveAll(m => string.Equals(m.Tabla, TablaLibroTopes, StringComparison.OrdinalIgnoreCase));
                    var rTopes = resultados.FirstOrDefault(x => string.Equals(x.Tabla, TablaLibroTopes, StringComparison.OrdinalIgnoreCase));
                    if (rTopes != null)
                        rTopes.Error = (rTopes.Error == null ? "" : rTopes.Error + " | ") + "tope de campaña: " + ex.Message;
                }
            }

            // Marcas de agua: solo de las tablas que llegaron completas.
            foreach (var (tabla, version, filas, _) in marcasPendientes)
            {
                try
                {
                    SyncDb.GuardarMarca(cnnLocal, null, tabla, Dir, SyncMarcaAgua.DeVersion(version), filas);
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"[SyncSubida.{tabla}] marca: {ex.Message}");
                }
            }

            // Tables with no activity and no error leave no log entry; inserts-only rows that were
            // skipped don't count.
            foreach (var r in resultados.Where(x => x.Subidas > 0 || x.Borradas > 0 || x.Error != null))
                SyncDb.RegistrarLog(csLocal, r.Tabla, Dir, r.Subidas + r.Borradas, r.DuracionMs, r.Error);

            return resultados;
        }

        /// <summary>
        /// Describe el error de la subida de una tabla. Si el error nombra una llave, se revisa en la central
        /// si esa llave incluye una columna de folio, para que el diagnóstico lo diga.
        /// </summary>
        internal static string DescribirError(SqlConnection cnnAzure, int numeroSql, string mensaje, string tabla)
        {
            var seFiltroLaLlaveDelFolio = false;
            var llave = SyncErrorSubida.NombreDeLaLlave(numeroSql, mensaje);
            if (llave != null)
            {
                try
                {
                    // Only key columns count (is_included_column = 0), compared by name with LIKE
                    // '%Folio%'.
                    using var detalle = new SqlCommand(@"
SELECT CASE WHEN EXISTS (
    SELECT 1 FROM sys.indexes i
    JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.is_included_column = 0
    JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
    WHERE i.object_id = OBJECT_ID(@t) AND i.name = @n AND c.name LIKE N'%Folio%')
THEN 1 ELSE 0 END;", cnnAzure);
                    detalle.CommandTimeout = 15;
                    detalle.Parameters.AddWithValue("@t", "dbo." + tabla);
                    detalle.Parameters.AddWithValue("@n", llave);
                    seFiltroLaLlaveDelFolio = Convert.ToInt32(detalle.ExecuteScalar()) == 1;
                }
                catch (Exception ex)
                {
                    AppLogger.Debug($"[SyncSubida.{tabla}] ¿llave del folio?: {ex.Message}");
                }
            }
            return SyncErrorSubida.Describir(numeroSql, mensaje, tabla, seFiltroLaLlaveDelFolio);
        }

        // Sube una tabla local hacia la central: sus filas nuevas o modificadas se aplican allí con MERGE dentro de una
        // transacción; sus bajas y su marca de agua quedan anotadas para el final de la subida.
        private static void SubirTabla(SqlConnection cnnLocal, SqlConnection cnnAzure, string tabla,
            ResultadoTabla r,
            List<(string Tabla, string Pk, List<object> Filas, ResultadoTabla R)> bajasPendientes,
            List<(string Tabla, long Version, int Filas, ResultadoTabla R)> marcasPendientes,
            List<(int IdArticulo, int IdAlmacen)> paresInventario,
            Action<string>? progreso,
            bool soloAltas = false,
            HashSet<long>? clientesTocados = null,
            HashSet<(char Serie, int Folio)>? topesTocados = null,
            IReadOnlyList<SyncTablas.ColumnaDiferida>? columnasDiferidas = null,
            List<DiferidaPendiente>? diferidasPendientes = null,
            List<BajasCompuestas>? bajasCompuestas = null,
            Func<string, bool>? maestroSoloAltas = null,
            bool exigirColumnas = false)
        {
            var colsLocal = SyncDb.Columnas(cnnLocal, tabla);
            var colsAzure = SyncDb.Columnas(cnnAzure, tabla);
            // A table missing from the local database is skipped silently, with no error.
            if (colsLocal.Count == 0) return;
            if (colsAzure.Count == 0)
            {
                // Esquema desalineado: la tabla existe local pero no en la central.
                r.Error = "la tabla no existe en Azure: lo capturado localmente NO puede subir (esquema desalineado)";
                return;
            }

            var pk = SyncDb.PkSimple(cnnLocal, tabla);
            // A composite key only uploads when bajasCompuestas exists, which means the
            // ordered-list path.
            if (pk == null && bajasCompuestas != null)
            {
                var llaveCompuesta = SyncDb.Pk(cnnLocal, tabla);
                if (llaveCompuesta.Count > 1)
                {
                    if (soloAltas)
                    {
                        r.Error = "una tabla de llave compuesta no sabe subir solo sus altas: tabla NO drenada";
                        return;
                    }
                    SubirTablaCompuesta(cnnLocal, cnnAzure, tabla, llaveCompuesta, colsLocal, colsAzure,
                        r, bajasCompuestas, marcasPendientes, progreso, exigirColumnas);
                    return;
                }
            }
            if (pk == null) { r.Error = "sin PK simple (compuesta o ausente): tabla NO drenada"; return; }
            // If the central database has no simple key of its own, the local one is used, so that
            // columns can be mapped by name.
            var pkAzure = SyncDb.PkSimple(cnnAzure, tabla) ?? pk;
            if (!ChangeTrackingActivo(cnnLocal, tabla))
                { r.Error = "Change Tracking no habilitado en la BD local (SyncProvision pendiente): tabla NO drenada"; return; }

            // With exigirColumnas, the key is excluded from the comparison because it is mapped
            // separately from pk to pkAzure.
            if (exigirColumnas && ColumnasQueLaCentralNoTiene(colsLocal, colsAzure, new[] { pk }, r))
                return;
            var (colsSub, colsDest) = SyncSqlBuilder.ColumnasAplicablesMapeadas(pk, pkAzure, colsLocal, colsAzure);
            // The first column of colsSub/colsDest is the key; an empty list means one side
            // doesn't have it.
            if (colsSub.Count == 0) { r.Error = $"PK {pk}/{pkAzure} ausente en su lado"; return; }

            // Marca de agua: la versión actual se toma antes de leer el lote y es la que se guarda al final.
            var desde = SyncMarcaAgua.AVersion(SyncDb.LeerMarca(cnnLocal, tabla, Dir));
            // Por debajo de la versión mínima válida, Change Tracking ya no sirve para esta tabla.
            var minimo = VersionMinimaValida(cnnLocal, tabla);
            // The current version is read before the batch: changes made during the upload come
            // after it and are picked up in the next round, never lost. If a change arrives
            // between this read and the SELECT, it is read now and read again next time.
            var actual = VersionActual(cnnLocal);
            // Only meaningful with a watermark greater than 0. For example, watermark 120 with
            // minimum 150: the changes from 121 to 150 are no longer available, so an error is
            // reported instead of saving a version that would skip them.
            if (desde > 0 && desde < minimo)
                { r.Error = $"retención de CT vencida (marca {desde} < mínima {minimo}): requiere revisión"; return; }
            // Nothing new since the watermark: no batch and no new watermark.
            if (actual <= desde) return;

            progreso?.Invoke("Subiendo " + tabla + "…");

            var lote = new DataTable();
            using (var cmd = new SqlCommand(SyncSqlBuilder.ConstruirSelectCambiosCT(tabla, pk, colsSub, true), cnnLocal))
            {
                cmd.CommandTimeout = 300;
                cmd.Parameters.AddWithValue("@ver", desde);
                new SqlDataAdapter(cmd).Fill(lote);
            }

            var pkValsBaja = new List<object>();
            // Altas con id fuera de la banda de la tienda: en el modo de solo altas no suben.
            var pkValsAltaFuera = new List<object>();
            var filas = new List<DataRow>();
            foreach (DataRow row in lote.Rows)
            {
                var op = row["__Op"]?.ToString() ?? "";
                var existe = colsSub.Count == 1 || colsSub.Skip(1).Any(c => row[c] != DBNull.Value);
                if (soloAltas)
                {
                    // Inserts-only mode: updates, deletes and inserts that no longer exist count
                    // as not uploaded, but the watermark still moves past them, so they won't be
                    // offered again.
                    if (op == "I" && existe)
                    {
                        if (!EsDeBandaDeTienda(row["__Pk"]))
                        { r.NoSubidas++; pkValsAltaFuera.Add(row["__Pk"]); }
                        else
                            filas.Add(row);
                    }
                    else r.NoSubidas++;
                }
                else if (op == "D" || !existe) pkValsBaja.Add(row["__Pk"]);
                else filas.Add(row);
            }

            if (pkValsAltaFuera.Count > 0)
            {
                // This is only a warning; the table doesn't fail. An error while counting gives 0
                // and no warning.
                var fueraDestino = ContarAusentesEnDestino(cnnAzure, tabla, pkAzure, pkValsAltaFuera);
                if (fueraDestino > 0)
                    AppLogger.Warn($"[SyncSubida.{tabla}] {fueraDestino} alta(s) con id fuera de la banda de la tienda no subieron y la " +
                        "central no las tiene (tienda sin bandas de identidad, o con historial anterior a ellas): los documentos que las citen no van a encontrar a su maestro en la central.");
            }

            if (filas.Count > 0)
            {
                // Lote con los nombres de columna de la central y sin las columnas de control.
                var lotePlano = new DataTable();
                // Columns are copied by position: 0 is "__Pk" and i>0 is colsSub[i], renamed to
                // colsDest[i]. The two lists must stay aligned.
                for (int i = 0; i < colsDest.Count; i++) lotePlano.Columns.Add(colsDest[i], lote.Columns[i == 0 ? "__Pk" : colsSub[i]].DataType);
                foreach (DataRow row in filas)
                {
                    var fila = lotePlano.NewRow();
                    for (int i = 0; i < colsDest.Count; i++) fila[colsDest[i]] = row[i == 0 ? "__Pk" : colsSub[i]];
                    lotePlano.Rows.Add(fila);
                }

                var pkIdentidad = SyncDb.PkEsIdentidad(cnnAzure, tabla, pkAzure);
                // Deferring is done before the transaction and changes lotePlano, so the MERGE
                // uploads NULL in those columns.
                var diferidasLote = soloAltas || columnasDiferidas == null
                    ? new List<DiferidaPendiente>()
                    : DiferirColumnas(cnnAzure, tabla, lotePlano, columnasDiferidas);

                SyncSaldoPorDiferencia? diferencia = null;
                if (soloAltas)
                {
                    // In inserts-only mode the batch is prepared with the base balance; any notice
                    // goes into AvisoSaldo and the log.
                    r.AvisoSaldo = SyncSaldoPorDiferencia.PonerBaseEnLote(cnnLocal, tabla, pk, lotePlano, pkAzure);
                }
                else if (maestroSoloAltas != null)
                {
                    // Libro con saldo cuyo maestro sube solo sus altas: el saldo se ajusta en la central por diferencia.
                    var saldo = SyncSaldosDiferencia.DelLibro(tabla);
                    if (saldo != null && maestroSoloAltas(saldo.Maestro))
                    {
                        // Antes/Despues bracket the MERGE inside the same transaction, so the
                        // adjustment by difference sees the rows before and after.
                        diferencia = SyncSaldoPorDiferencia.Preparar(cnnAzure, tabla, pkAzure, out var anomalia);
                        r.AvisoSaldo = anomalia;
                    }
                }
                if (r.AvisoSaldo != null)
                    AppLogger.Warn($"[SyncSubida.{tabla}] {r.AvisoSaldo}");

                using var tx = cnnAzure.BeginTransaction();
                int saldosAjustados = 0;
                int aplicadas;
                if (soloAltas)
                    aplicadas = SyncDb.AplicarSoloAltas(cnnAzure, tx, tabla, pkAzure, colsDest, pkIdentidad, lotePlano);
                else
                {
                    diferencia?.Antes(cnnAzure, tx, lotePlano, pkAzure);
                    SyncDb.AplicarUpserts(cnnAzure, tx, tabla, pkAzure, colsDest, pkIdentidad, lotePlano);
                    saldosAjustados = diferencia?.Despues(cnnAzure, tx) ?? 0;
                    // In full mode every row in the batch counts as uploaded. In inserts-only mode
                    // AplicarSoloAltas decides, and the rest add to NoSubidas.
                    aplicadas = lotePlano.Rows.Count;
                }
                // After an explicit identity insert, the identity is adjusted inside the
                // transaction before commit.
                if (pkIdentidad) SyncProvision.ReclamparIdentidadNativa(cnnAzure, tx, tabla, pkAzure);
                tx.Commit();

                // Deferred rows and touched IDs are recorded only after the commit, so a
                // rolled-back and retried attempt doesn't leave duplicates.
                foreach (var d in diferidasLote) d.R = r;
                diferidasPendientes?.AddRange(diferidasLote);
                r.Subidas = aplicadas;
                r.SaldosAjustados += saldosAjustados;
                if (soloAltas)
                    r.NoSubidas += lotePlano.Rows.Count - aplicadas;

                // Pares artículo/almacén tocados, para recalcular existencias en la central al final de la subida.
                if (string.Equals(tabla, "movimientos_inventario", StringComparison.OrdinalIgnoreCase))
                    RecolectarParesInventario(lotePlano, paresInventario);

                // Clientes tocados, para recalcular su saldo en la central.
                if (clientesTocados != null)
                {
                    if (string.Equals(tabla, TablaLibroClientes, StringComparison.OrdinalIgnoreCase))
                        RecolectarIds(lotePlano, "IdCliente", clientesTocados);
                    else if (string.Equals(tabla, TablaClientes, StringComparison.OrdinalIgnoreCase))
                        RecolectarIds(lotePlano, pkAzure, clientesTocados);
                }

                // Promociones tocadas, para recalcular sus topes en la central.
                if (topesTocados != null && string.Equals(tabla, TablaLibroTopes, StringComparison.OrdinalIgnoreCase))
                    SyncRecalculoTopes.Recolectar(lotePlano, topesTocados);
            }

            // Bajas: se anotan y se aplican todas al final, de las tablas hijas a las padres.
            if (pkValsBaja.Count > 0)
                bajasPendientes.Add((tabla, pkAzure, pkValsBaja, r));
            // The watermark is proposed even with zero rows applied; the count includes deletes
            // that are not yet applied, because a failure later withdraws the watermark.
            marcasPendientes.Add((tabla, actual, filas.Count + pkValsBaja.Count, r));
        }

        /// <summary>
        /// Tabla de llave compuesta: sube altas y cambios por su llave entera (<see cref="SyncDb.AplicarUpsertsCompuesta"/>)
        /// y anota sus bajas para aplicarlas al final.
        /// </summary>
        private static void SubirTablaCompuesta(SqlConnection cnnLocal, SqlConnection cnnAzure, string tabla,
            List<string> llave, List<string> colsLocal, List<string> colsAzure,
            ResultadoTabla r,
            List<BajasCompuestas> bajasCompuestas,
            List<(string Tabla, long Version, int Filas, ResultadoTabla R)> marcasPendientes,
            Action<string>? progreso,
            bool exigirColumnas = false)
        {
            var llaveAzure = SyncDb.Pk(cnnAzure, tabla);
            // The central key must have the same columns, ignoring case and order; otherwise
            // neither changes nor deletes could be matched.
            if (llaveAzure.Count != llave.Count || !llave.All(k => llaveAzure.Contains(k, StringComparer.OrdinalIgnoreCase)))
            {
                r.Error = $"la llave no es la misma en la central: tienda ({string.Join(", ", llave)}) · " +
                    $"central ({string.Join(", ", llaveAzure)}): tabla NO drenada";
                return;
            }
            if (!ChangeTrackingActivo(cnnLocal, tabla))
                { r.Error = "Change Tracking no habilitado en la BD local (SyncProvision pendiente): tabla NO drenada"; return; }
            if (exigirColumnas && ColumnasQueLaCentralNoTiene(colsLocal, colsAzure, llave, r))
                return;
            var colsSub = SyncSqlBuilder.ColumnasAplicablesCompuesta(llave, colsLocal, colsAzure);
            if (colsSub.Count == 0)
            {
                r.Error = "llave (" + string.Join(", ", llave) + ") ausente en algún lado: tabla NO drenada";
                return;
            }

            var desde = SyncMarcaAgua.AVersion(SyncDb.LeerMarca(cnnLocal, tabla, Dir));
            var minimo = VersionMinimaValida(cnnLocal, tabla);
            var actual = VersionActual(cnnLocal);
            if (desde > 0 && desde < minimo)
            {
                r.Error = $"retención de CT vencida (marca {desde} < mínima {minimo}): requiere revisión";
                return;
            }
            if (actual <= desde) return;

            progreso?.Invoke("Subiendo " + tabla + "…");

            var lote = new DataTable();
            using (var cmd = new SqlCommand(SyncSqlBuilder.ConstruirSelectCambiosCTCompuesta(tabla, llave, colsSub, true), cnnLocal))
            {
                cmd.CommandTimeout = 300;
                cmd.Parameters.AddWithValue("@ver", desde);
                new SqlDataAdapter(cmd).Fill(lote);
            }

            // Plano para el MERGE (sin columnas de control)
            var loteAltasBajas = new DataTable();
            foreach (var col in colsSub) loteAltasBajas.Columns.Add(col, lote.Columns[col].DataType);
            var soloBajas = new DataTable();
            foreach (var col in llave) soloBajas.Columns.Add(col, lote.Columns[col].DataType);

            foreach (DataRow row in lote.Rows)
            {
                var op = row["__Op"]?.ToString() ?? "";
                // «__Existe» = la fila sigue existiendo en la tienda.
                var existe = Convert.ToInt32(row["__Existe"]) == 1;
                if (string.Equals(op, "D", StringComparison.Ordinal) || !existe)
                    soloBajas.Rows.Add(llave.Select(c => row[c]).ToArray());
                else
                    loteAltasBajas.Rows.Add(colsSub.Select(c => row[c]).ToArray());
            }

            if (loteAltasBajas.Rows.Count > 0)
            {
                // The identity column among the uploaded ones is passed so the MERGE can allow
                // inserting it.
                var columnaIdentidad = SyncDb.ColumnaIdentidadEntre(cnnAzure, tabla, colsSub);
                using var tx = cnnAzure.BeginTransaction();
                SyncDb.AplicarUpsertsCompuesta(cnnAzure, tx, tabla, llave, colsSub, columnaIdentidad, loteAltasBajas);
                tx.Commit();
                r.Subidas = loteAltasBajas.Rows.Count;
            }

            if (soloBajas.Rows.Count > 0)
            {
                bajasCompuestas.Add(new() { Tabla = tabla, Llave = llave, Filas = soloBajas, R = r });
            }

            marcasPendientes.Add((tabla, actual, loteAltasBajas.Rows.Count + soloBajas.Rows.Count, r));
        }

        /// <summary>
        /// ¿La tienda trae columnas que la central no tiene?
        /// </summary>
        /// <param name="colsAzure">Las columnas de la tabla en la central.</param>
        /// <param name="r">El resultado de la tabla: el motivo queda allí.</param>
        /// <returns>True si falta alguna y la tabla espera en la tienda (se salta). False si todo casa.</returns>
        private static bool ColumnasQueLaCentralNoTiene(List<string> colsLocal, List<string> colsAzure, IEnumerable<string> llave, ResultadoTabla r)
        {
            var faltan = SyncSqlBuilder.ColumnasSinDestino(colsLocal, colsAzure, llave);
            if (faltan.Count == 0)
                return false;
            r.Error = $"la central no tiene {(faltan.Count == 1 ? "la columna" : "las columnas")} " +
                $"{string.Join(", ", faltan)} de la tienda: actualice la central (sus migraciones) antes de barrer esta tienda; " +
                "lo de esta tabla espera en la tienda y no se pierde";
            return true;
        }

        /// <summary>
        /// Aplica las bajas de una tabla de llave compuesta por una tabla temporal con la llave entera.
        /// </summary>
        private static int BorrarCompuestas(SqlConnection cnnAzure, BajasCompuestas b)
        {
            // Create, copy, delete and DROP in one transaction: if anything fails, the rollback
            // also removes the temporary table.
            using var tx = cnnAzure.BeginTransaction();
            using (var create = new SqlCommand(SyncSqlBuilder.ConstruirCreateTemporalBajasCompuesta(b.Tabla, b.Llave), cnnAzure, tx))
                create.ExecuteNonQuery();
            // KeepIdentity preserves the given key values in the temporary table.
            using (var bulk = new SqlBulkCopy(cnnAzure, SqlBulkCopyOptions.KeepIdentity, tx)
            { DestinationTableName = SyncSqlBuilder.NombreTemporalBajas(b.Tabla) })
            {
                foreach (var c in b.Llave) bulk.ColumnMappings.Add(c, c);
                bulk.WriteToServer(b.Filas);
            }
            int borradas;
            using (var del = new SqlCommand(SyncSqlBuilder.ConstruirDeleteDesdeTemporalCompuesta(b.Tabla, b.Llave), cnnAzure, tx)
            { CommandTimeout = 120 })
                borradas = del.ExecuteNonQuery();
            using (var drop = new SqlCommand("DROP TABLE " + SyncSqlBuilder.NombreTemporalBajas(b.Tabla) + ";", cnnAzure, tx))
                drop.ExecuteNonQuery();
            tx.Commit();
            return borradas;
        }

        /// <summary>
        /// ¿La llave numérica (<c>long</c>, <c>int</c> o <c>short</c>) cae en la banda de ids de la tienda?
        /// Las llaves de otro tipo se aceptan.
        /// </summary>
        internal static bool EsDeBandaDeTienda(object pk) => pk switch
        {
            long v => SyncBandas.EsIdDeBandaLocal(v, true),
            int v => SyncBandas.EsIdDeBandaLocal(v, false),
            short v => SyncBandas.EsIdDeBandaLocal(v, false),
            _ => true,
        };

        /// <summary>
        /// Apaga IDENTITY_INSERT en la tabla, si tiene identidad, por si una orden que falló a mitad lo dejó en ON
        /// en esta sesión.
        /// </summary>
        private static void SoltarIdentityInsert(SqlConnection cnn, string tabla)
        {
            try
            {
                // The name is bracketed with ] doubled so it can be put into the SET directly,
                // which doesn't accept parameters.
                var sql = "dbo.[" + tabla.Replace("]", "]]") + "]";
                using var cmdSql = new SqlCommand(
                    "SELECT OBJECTPROPERTY(OBJECT_ID(@t, N'U'), 'TableHasIdentity');", cnn);

                cmdSql.Parameters.AddWithValue("@t", sql);

                // OBJECTPROPERTY returns int, or NULL when the table doesn't exist, and in that
                // case nothing is done.
                if (cmdSql.ExecuteScalar() is int tieneIdentidad && tieneIdentidad == 1)
                {
                    using var off = new SqlCommand("SET IDENTITY_INSERT " + sql + " OFF;", cnn);
                    off.ExecuteNonQuery();
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[SyncSubida.{tabla}] soltar IDENTITY_INSERT: {ex.Message}");
            }
        }

        /// <summary>
        /// Cuenta cuántas de las llaves numéricas dadas no existen en la tabla de destino. Ante un error devuelve 0.
        /// </summary>
        private static int ContarAusentesEnDestino(SqlConnection cnnDestino, string tabla, string pk, List<object> llaves)
        {
            try
            {
                var ids = new List<long>();
                foreach (var v in llaves)
                    if (v is long || v is int || v is short) ids.Add(Convert.ToInt64(v));
                // Only integer keys are counted; others are ignored.
                if (ids.Count == 0) return 0;
                var presentes = 0;
                // En bloques de 500 para no armar una consulta enorme
                for (var i = 0; i < ids.Count; i += 500)
                {
                    // The IDs are longs written in invariant culture, so they are inserted as
                    // literals with no text from outside.
                    var lote = string.Join(",", ids.Skip(i).Take(500).Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    using var cmd = new SqlCommand(
                        $"SELECT COUNT(*) FROM dbo.[{tabla.Replace("]", "]]")}] WHERE [{pk.Replace("]", "]]")}] IN ({lote});", cnnDestino);
                    cmd.CommandTimeout = 60;
                    presentes += Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                }
                // Max avoids a negative count if duplicate keys make the count of present rows
                // larger than the list.
                return Math.Max(ids.Count - presentes, 0);
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[SyncSubida.{tabla}] ¿altas fuera de banda ausentes en la central?: {ex.Message}");
                return 0;
            }
        }

        /// <summary>
        /// Filas que subieron con una columna en NULL porque su padre aún no estaba en la central; se completan
        /// al final de la subida.
        /// </summary>
        internal sealed class DiferidaPendiente
        {
            public required string Tabla;
            public required string Pk;
            public required string Columna;
            public required string Padre;
            public required string ColumnaPadre;
            public ResultadoTabla? R;
            public readonly List<(object Clave, object Valor)> Filas = new();
        }

        internal sealed class BajasCompuestas
        {
            public required string Tabla { get; init; }
            public required List<string> Llave { get; init; }
            public required DataTable Filas { get; init; }
            public required ResultadoTabla R { get; init; }
        }

        /// <summary>
        /// Deja en NULL las columnas diferidas de las filas del lote cuyo padre no está en la central todavía y
        /// las devuelve como <see cref="DiferidaPendiente"/>.
        /// </summary>
        private static List<DiferidaPendiente> DiferirColumnas(
            SqlConnection cnnAzure, string tabla, DataTable lote,
            IReadOnlyList<SyncTablas.ColumnaDiferida> diferidas)
        {
            var pendientes = new List<DiferidaPendiente>();
            // An empty batch produces no pending rows and doesn't query the central database.
            if (lote.Rows.Count == 0) return pendientes;

            // Column 0 of the flat batch is always the key (see SubirTabla).
            var pkColumna = lote.Columns[0];
            foreach (var d in diferidas)
            {
                if (!string.Equals(d.Tabla, tabla, StringComparison.OrdinalIgnoreCase)) continue;
                var columna = lote.Columns.Cast<DataColumn>()
                    .FirstOrDefault(c => string.Equals(c.ColumnName, d.Columna, StringComparison.OrdinalIgnoreCase));
                if (columna == null) continue;

                // A qué tabla y columna apunta su FK, sacado de la definición de la BD.
                string? padre = null, padrePk = null;
                // It takes the first FK defined on the column; a column without an FK is not
                // deferred.
                using (var cmd = new SqlCommand(@"
SELECT TOP 1 OBJECT_NAME(fkc.referenced_object_id), rc.name
FROM sys.foreign_key_columns fkc
JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id
JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id
WHERE fkc.parent_object_id = OBJECT_ID(@t) AND pc.name = @c;", cnnAzure))
                {
                    cmd.CommandTimeout = 30;
                    cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                    cmd.Parameters.AddWithValue("@c", columna.ColumnName);
                    using var r = cmd.ExecuteReader();
                    if (r.Read()) { padre = r.GetString(0); padrePk = r.GetString(1); }
                }
                if (padre == null || padrePk == null) continue;

                var valores = new HashSet<long>();
                foreach (DataRow r in lote.Rows)
                    if (r[columna] is long || r[columna] is int || r[columna] is short)
                        valores.Add(Convert.ToInt64(r[columna]));
                // Only integer values are checked; NULL or other types are left as they are.
                if (valores.Count == 0) continue;

                var existentes = new HashSet<long>();
                var lista = valores.ToList();
                for (var i = 0; i < lista.Count; i += 500)
                {
                    var inClause = string.Join(",", lista.Skip(i).Take(500)
                        .Select(x => x.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    using var cmd = new SqlCommand(
                        $"SELECT [{padrePk.Replace("]", "]]")}] FROM dbo.[{padre.Replace("]", "]]")}] " +
                        $"WHERE [{padrePk.Replace("]", "]]")}] IN ({inClause});", cnnAzure);
                    cmd.CommandTimeout = 60;
                    using var r = cmd.ExecuteReader();
                    while (r.Read()) existentes.Add(Convert.ToInt64(r.GetValue(0)));
                }

                var pend = new DiferidaPendiente { Tabla = tabla, Pk = pkColumna.ColumnName, Columna = columna.ColumnName, Padre = padre, ColumnaPadre = padrePk };
                foreach (DataRow r in lote.Rows)
                {
                    var v = r[columna];
                    if ((v is long || v is int || v is short)
                        && !existentes.Contains(Convert.ToInt64(v)))
                    {
                        pend.Filas.Add((r[pkColumna], v));
                        // The original value is saved before NULL is set; CompletarDiferidas
                        // writes it back if the parent arrives.
                        r[columna] = DBNull.Value;
                    }
                }
                if (pend.Filas.Count > 0) pendientes.Add(pend);
            }
            return pendientes;
        }

        /// <summary>
        /// Completa en la central las columnas diferidas cuyo padre ya llegó. Las filas que no se pudieron completar
        /// quedan como error de su tabla y la marca de agua de esa tabla no se guarda.
        /// </summary>
        private static void CompletarDiferidas(SqlConnection cnnAzure,
            List<DiferidaPendiente> pendientes,
            List<(string Tabla, long Version, int Filas, ResultadoTabla R)> marcasPendientes,
            HashSet<string> enLaRonda)
        {
            foreach (var p in pendientes)
                {
                    var pendientesRestantes = 0;
                    string? error = null;

                    try
                    {
                        var tablaEsc = p.Tabla.Replace("]", "]]");
                        var colEsc = p.Columna.Replace("]", "]]");
                        var pkEsc = p.Pk.Replace("]", "]]");
                        var padreEsc = p.Padre.Replace("]", "]]");
                        var padreColEsc = p.ColumnaPadre.Replace("]", "]]");
                        // One transaction per deferred column: an exception rolls back the whole
                        // block and counts all of its rows as pending.
                        using var tx = cnnAzure.BeginTransaction();
                        foreach (var (clave, valor) in p.Filas)
                        {
                            using var cmd = new SqlCommand(
                                $"UPDATE dbo.[{tablaEsc}] SET [{colEsc}] = @v " +
                                $"WHERE [{pkEsc}] = @pk " +
                                $"AND EXISTS (SELECT 1 FROM dbo.[{padreEsc}] WHERE [{padreColEsc}] = @v);",
                                cnnAzure, tx);
                            cmd.CommandTimeout = 60;
                            cmd.Parameters.AddWithValue("@v", valor);
                            cmd.Parameters.AddWithValue("@pk", clave);
                            // It also counts 0 if the row no longer exists in the central
                            // database.
                            if (cmd.ExecuteNonQuery() == 0) pendientesRestantes++;
                        }
                        tx.Commit();
                    }
                    catch (Exception ex)
                    {
                        pendientesRestantes = p.Filas.Count;
                        error = ex.Message;
                    }

                    if (pendientesRestantes == 0) continue;

                    var motivo = error != null
                        ? $"no se pudo completar ({error})"
                        : enLaRonda.Contains(p.Padre)
                            ? $"lo que citan no está en la central: la subida de {p.Padre} falló en esta ronda y se reintenta en la siguiente"
                            : $"lo que citan no está en la central: {p.Padre} no sube en este modo";
                    string aviso = $"{pendientesRestantes} renglón(es) subieron sin {p.Columna}: {motivo}";
                    if (p.R != null) p.R.Error = p.R.Error == null ? aviso : p.R.Error + " | " + aviso;
                    // Pending rows keep the table's watermark from being saved, so the batch
                    // uploads again and retries the deferral.
                    marcasPendientes.RemoveAll(m => string.Equals(m.Tabla, p.Tabla, StringComparison.OrdinalIgnoreCase));
                    AppLogger.Warn($"[SyncSubida.{p.Tabla}] {aviso}");
                }
        }

        internal static void RecolectarIds(DataTable lote, string columna, HashSet<long> ids)
        {
            var columnaEscogida = lote.Columns.Cast<DataColumn>()
                .FirstOrDefault(c => string.Equals(c.ColumnName, columna, StringComparison.OrdinalIgnoreCase));
            if (columnaEscogida == null)
                return;

            foreach (DataRow r in lote.Rows)
            {
                var v = r[columnaEscogida.ColumnName];
                if (v == DBNull.Value) continue;
                // Values that can't be converted to long are ignored.
                try { ids.Add(Convert.ToInt64(v)); }
                catch (Exception)
                {
                    // Llaves no numéricas: se ignoran.
                }
            }
        }

        internal static void RecolectarParesInventario(DataTable lote, List<(int IdArticulo, int IdAlmacen)> pares)
        {
            var tieneArticulo = lote.Columns.Contains("id_articulo");
            var tieneAlmacen = lote.Columns.Contains("id_almacen");
            var tieneAlmacenDestino = lote.Columns.Contains("id_almacen_destino");
            // Without an article or source warehouse there are no pairs; the destination warehouse
            // is optional.
            if (!tieneArticulo || !tieneAlmacen) return;

            foreach (DataRow r in lote.Rows)
            {
                if (r["id_articulo"] == DBNull.Value) continue;
                var idArt = Convert.ToInt32(r["id_articulo"]);

                if (r["id_almacen"] != DBNull.Value)
                    pares.Add((idArt, Convert.ToInt32(r["id_almacen"])));

                if (tieneAlmacenDestino && r["id_almacen_destino"] != DBNull.Value)
                    pares.Add((idArt, Convert.ToInt32(r["id_almacen_destino"])));
            }
        }

        private static bool ChangeTrackingActivo(SqlConnection cnn, string tabla)
        {
            using var cmd = new SqlCommand("SELECT COUNT(1) FROM sys.change_tracking_tables WHERE object_id = OBJECT_ID(@t)", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            // Only tables in the dbo schema are checked.
            return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
        }
        private static long VersionMinimaValida(SqlConnection cnn, string tabla)
        {
            // NULL, for example a table without CT, becomes 0, and then no watermark counts as
            // expired.
            using var cmd = new SqlCommand("SELECT ISNULL(CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(@t)), 0)", cnn);
            cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
            return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        }

        private static long VersionActual(SqlConnection cnn)
        {
            using var cmd = new SqlCommand("SELECT ISNULL(CHANGE_TRACKING_CURRENT_VERSION(), 0)", cnn);
            return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
        }

        /// <summary>
        /// Borra en la central, en un solo DELETE, las bajas anotadas de una tabla de llave simple,
        /// por una tabla temporal.
        /// </summary>
        private static int BorrarLote(SqlConnection cnnAzure, string tabla,
            string pk, List<object> pksEnLote)
        {
            using var tx = cnnAzure.BeginTransaction();
            using (var create = new SqlCommand(SyncSqlBuilder.ConstruirCreateTemporalBajas(tabla, pk), cnnAzure, tx))
                create.ExecuteNonQuery();
            var lote = new DataTable();
            // The column type is taken from the first key, so the list must not be empty and must
            // be all one type; it is only called with at least one key.
            lote.Columns.Add(pk, pksEnLote[0].GetType());
            foreach (var v in pksEnLote)
                lote.Rows.Add(new object[] { v });
            using (var bulk = new SqlBulkCopy(cnnAzure, SqlBulkCopyOptions.KeepIdentity, tx)
            { DestinationTableName = SyncSqlBuilder.NombreTemporalBajas(tabla) })
                bulk.WriteToServer(lote);

            int borradas;
            using (var del = new SqlCommand(SyncSqlBuilder.ConstruirDeleteDesdeTemporal(tabla, pk), cnnAzure, tx)
            { CommandTimeout = 120 })
                borradas = del.ExecuteNonQuery();
            // The temporary table is not dropped here; it lives as long as the session unless the
            // SQL that creates it says otherwise.
            tx.Commit();
            return borradas;
        }


    }
}
