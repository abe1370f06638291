/*
 * Mirrors the central database onto a store table by table, with the central side always winning.
 * Espejar gives each table its own pair of connections and a ResultadoTabla, and writes a log
 * entry when something changed or failed. EspejarTabla checks the columns, the key and the
 * options, then chooses between a full seed and applying the Change Tracking changes since the
 * stored watermark. Tables with a multi-column key take a separate path. Seeds advance a cursor
 * over the key in batches, and an incremental round runs its upserts, deletes and new watermark in
 * one destination transaction.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Linq;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;

namespace IxriZo.Sincronizacion;

/// <summary>
/// Espejo central → tienda: la central manda, no se fusiona nada. Las filas que llegan
/// por Change Tracking se aplican tal cual; cuando la marca de agua no alcanza la versión
/// mínima válida del origen se hace un seed completo de la tabla.
/// </summary>
public static class SyncEspejoService
{
    /// <summary>
    /// Direction key passed with every watermark read or write and every log entry, so this
    /// mirror's marks stay apart from those of other directions.
    /// </summary>
    private const string Dir = "espejo";
    private const string TablaClientes = "Clientes";
    private const string TablaLibroClientes = "MovimientosClientes";
    private const string TablaLibroTopes = "PromocionesConsumo";
    /// <summary>
    /// Per-table outcome that the mirroring methods fill in. Counts add up across seed batches and
    /// incremental rounds, so a table that fails halfway still reports the rows committed before
    /// the failure.
    /// </summary>
    public sealed class ResultadoTabla
    {
        public string Tabla = string.Empty;
        public int Aplicadas, Borradas;
        /// <summary>
        /// Filled only on the incremental single-key path, and only when the table is
        /// movimientos_inventario; seeds add no pairs.
        /// </summary>
        public List<(int primeroI, int primeroF)> ParesInventario { get; } = new();
        /// <summary>
        /// IdCliente cuyo libro llegó por bajada.
        /// </summary>
        public HashSet<long> ClientesTocados { get; } = new();
        /// <summary>
        /// Topes cuyo libro llegó por bajada.
        /// </summary>
        public HashSet<(char Tipo, int IdTipo)> TopesTocados { get; } = new();
        /// <summary>
        /// True when the table was reseeded this round instead of receiving only tracked changes.
        /// </summary>
        public bool Seed;
        /// <summary>
        /// Wall time of the whole table, set even when an exception ended it.
        /// </summary>
        public long DuracionMs;
        /// <summary>
        /// Set by a validation step or by the message of a caught exception; any non-null value
        /// makes Espejar write a log entry.
        /// </summary>
        public string? Error;
        /// <summary>Renglones que no se aplicaron porque la banda de identidad era de esta tienda.</summary>
        public int Propias;
        /// <summary>Cuentas cuyo saldo se ajustó al aplicar.</summary>
        public int SaldosAjustados;
        /// <summary>Aviso de la preparación del ajuste de saldos.</summary>
        public string? AvisoSaldo;
    }

    /// <summary>Columnas que la central trae y la tienda no puede aplicar: bloquea la bajada y queja.</summary>
    private static bool ColumnasQueLaTiendaNoTiene(List<string> colsOrigen, List<string> colsDestino, IEnumerable<string> excluidas, ResultadoTabla r)
    {
        // The key columns, and on the single-key path the columns that do not descend, are passed
        // as exclusions, so a differently named destination key or a column held back on purpose
        // does not block the table.
        var faltan = SyncSqlBuilder.ColumnasSinDestino(colsOrigen, colsDestino, excluidas);
        if (faltan.Count == 0) return false;
        // With one missing column the message uses the singular form; with two or more it lists
        // them joined by commas.
        r.Error = $"la tienda no tiene {(faltan.Count == 1 ? "la columna" : "las columnas")} {string.Join(", ", faltan)} de la " +
                  "central: actualice la tienda (sus migraciones); la tabla no baja hasta entonces";
        return true;
    }

    /// <summary>Columnas de la tabla que la bajada no sobrescribe; <c>null</c> si no hay.</summary>
    private static IReadOnlyCollection<string>? NoActualizar(OpcionesBajada? bajada, string tabla)
        => bajada?.ColumnasQueNoSeActualizan?.Invoke(tabla) is { Count: > 0 } c ? c : null;

    /// <summary>
    /// Espejea una tienda como réplica de la central, tabla por tabla.
    /// </summary>
    /// <param name="lote">tamaño del batch de bajada</param>
    /// <param name="tablas">lo que baja en esta pasada. <c>null</c> = las transaccionales</param>
    public static List<ResultadoTabla> Espejar(string csOrigen, string csDestino, int lote = 5000,
        Action<string>? progreso = null, IReadOnlyList<string>? tablas = null, OpcionesBajada? bajada = null)
    {
        var resultados = new List<ResultadoTabla>();
        // A null list falls back to SyncTablas.Transaccionales; an empty list returns an empty
        // result without opening a connection.
        foreach (var tabla in tablas ?? SyncTablas.Transaccionales)
        {
            var r = new ResultadoTabla { Tabla = tabla };
            var sw = Stopwatch.StartNew();
            // The exception is caught per table so that one failing table does not stop the ones
            // after it in the list.
            try
            {
                EspejarTabla(csOrigen, csDestino, tabla, lote, r, progreso, bajada);
            }
            catch (Exception ex)
            {
                r.Error = ex.Message;
                AppLogger.Warn($"[SyncEspejo.{tabla}] {ex.Message}");
            }
            sw.Stop();
            r.DuracionMs = sw.ElapsedMilliseconds;

            // Tables with no changes and no error write no log entry, which keeps quiet rounds out
            // of the log.
            if (r.Aplicadas > 0 || r.Borradas > 0 || r.Error != null)
                SyncDb.RegistrarLog(csDestino, tabla, Dir, r.Aplicadas + r.Borradas, r.DuracionMs, r.Error);
            resultados.Add(r);
        }
        return resultados;
    }

    /// <summary>
    /// Checks run in a fixed order before any data moves: table presence, key, strict columns,
    /// applicable columns, Change Tracking and band range. Each failed check sets r.Error and
    /// returns with the destination untouched, apart from the optional engine mark.
    /// </summary>
    private static void EspejarTabla(string csOrigen, string csDestino, string tabla, int lote, ResultadoTabla r,
        Action<string>? progreso, OpcionesBajada? bajada = null)
    {
        // Both connections are disposed when the method returns, so nothing opened here outlives
        // the table.
        using var cnnOrigen = new SqlConnection(csOrigen);
        using var cnnDestino = new SqlConnection(csDestino);
        cnnOrigen.Open();
        cnnDestino.Open();

        // Se marca el motor en el destino antes de tocar cualquier tabla.
        if (bajada?.MarcarMotor == true)
            using (var cmdMotor = new SqlCommand(SyncCatalogoSql.SqlMarcarMotor, cnnDestino))
                cmdMotor.ExecuteNonQuery();

        // An empty column list is read as the table not existing on that side.
        var colsOrigen = SyncDb.Columnas(cnnOrigen, tabla);
        var colsDestino = SyncDb.Columnas(cnnDestino, tabla);
        // A table the central side lacks is skipped silently, with no error and no log entry.
        if (colsOrigen.Count == 0) return;
        // Una migración que quedó sin correr en la tienda: en la bajada estricta se
        // queja, y el espejo no baja hasta que la migración se aplique.
        if (colsDestino.Count == 0)
        {
            // Without ExigirColumnas the missing store table is skipped without any error.
            if (bajada?.ExigirColumnas == true)
                r.Error = "la tienda no tiene esta tabla de la central: actualice la tienda (sus migraciones); no baja hasta entonces";
            return;
        }

        // True only when the callback exists and returns true for this table.
        var soloLoAjeno = bajada?.SoloLoAjeno?.Invoke(tabla) == true;
        IReadOnlyList<SyncBajadaLlaves.LlaveForanea>? sinPadre = null;
        // TryGetValue leaves sinPadre null when the dictionary is null or has no entry for the
        // table.
        bajada?.AnularSinPadre?.TryGetValue(tabla, out sinPadre);
        // The key is read from the origin; the destination key is compared or looked up later.
        var llave = SyncDb.Pk(cnnOrigen, tabla);
        if (llave.Count == 0)
        {
            r.Error = "sin llave primaria: tabla omitida";
            return;
        }
        if (llave.Count > 1)
        {
            // Band filtering needs one integer key to compare with a range, which a multi-column
            // key cannot give.
            if (soloLoAjeno)
            {
                r.Error = "llave de varias columnas: no se puede distinguir lo propio de lo ajeno; tabla NO bajada";
                return;
            }
            // Nullifying links to parents that do not descend is only built for single-key tables,
            // so such a table is refused here instead of copied with dangling links.
            if (sinPadre is { Count: > 0 })
            {
                r.Error = $"llave de varias columnas con un vínculo a lo que no baja ({string.Join(", ", sinPadre.Select(l => l.Padre))}); tabla NO bajada";
                return;
            }
            // Only the strict mode checks columns here; otherwise columns missing in the store are
            // left to the composite column matching.
            if (bajada?.ExigirColumnas == true && ColumnasQueLaTiendaNoTiene(colsOrigen, colsDestino, llave, r))
                return;
            EspejarTablaCompuesta(cnnOrigen, cnnDestino, tabla, llave, colsOrigen, colsDestino, lote, r, progreso,
                NoActualizar(bajada, tabla));
            return;
        }
        var pk = llave[0];
        // La PK puede llamarse distinto en el destino.
        var pkDestino = SyncDb.PkSimple(cnnDestino, tabla) ?? pk;
        var noBajan = bajada?.ColumnasQueNoBajan?.Invoke(tabla);
        // The exclusion list is the key alone, or the key followed by the columns that do not
        // descend.
        if (bajada?.ExigirColumnas == true &&
            ColumnasQueLaTiendaNoTiene(colsOrigen, colsDestino, noBajan is null ? [pk] : [pk, .. noBajan], r))
            return;
        // The two lists are parallel, and position 0 holds the key in each, which is why the
        // change copy below maps index 0 to __Pk. An empty result means the key is missing on one
        // side.
        var (aplicables, aplicablesDestino) = SyncSqlBuilder.ColumnasAplicablesMapeadas(pk, pkDestino, colsOrigen, colsDestino, noBajan is { Count: > 0 } ? noBajan : null);
        if (aplicables.Count == 0) { r.Error = $"PK {pk}/{pkDestino} ausente en su lado"; return; }
        // Only single-column foreign keys whose column actually reaches the destination produce a
        // nullify statement, written against the staging table of this table.
        var dependientes = sinPadre is null ? null
            : sinPadre.Where(l => l.Columnas.Count == 1
                                  && aplicablesDestino.Contains(l.Columnas[0], StringComparer.OrdinalIgnoreCase))
                      .Select(l => SyncBajadaLlaves.SqlAnularSinPadre(SyncSqlBuilder.NombreTemporal(tabla), l)).ToList();
        // An empty list is turned into null so that SeedCompleto can still take its direct path,
        // which requires sqlAnular to be null.
        if (dependientes is { Count: 0 }) dependientes = null;
        var noActualizar = NoActualizar(bajada, tabla);

        // Without Change Tracking on the origin, neither the watermark nor the minimum valid
        // version means anything, so the table is not mirrored at all.
        if (!ChangeTrackingActivo(cnnOrigen, tabla))
        {
            r.Error = "Change Tracking no habilitado en el origen (SyncProvision pendiente)";
            return;
        }

        ValueTuple<long, long>? sinRango = null;
        if (soloLoAjeno)
        {
            // Only int and bigint keys can be compared with a band; any other type is refused
            // below.
            var tipoPk = SyncDb.TiposSql(cnnOrigen, tabla, [pk])[0];
            var esBigint = tipoPk == "bigint";
            if (bajada!.IdTiendaDestino <= 0 || (tipoPk != "int" && !esBigint))
            {
                r.Error = bajada.IdTiendaDestino <= 0
                    ? "sin la tienda que recibe no se sabe cuál es su banda de identidad; tabla NO bajada"
                    : $"la llave es {tipoPk}, no un entero: no se puede distinguir lo propio de lo ajeno; tabla NO bajada";
                return;
            }
            // The band width depends on the key type, so the same store id gives a different range
            // for an int key than for a bigint key.
            sinRango = (SyncBandas.Inicio(bajada.IdTiendaDestino, esBigint), SyncBandas.Fin(bajada.IdTiendaDestino, esBigint));
        }

        // Al aplicar cada lote se recolectan los clientes y los topes tocados.
        Action<DataTable>? alAplicar = bajada == null ? null : lote =>
        {
            RecolectarClientes(tabla, pkDestino, lote, r.ClientesTocados);
            // Topes are collected only from the promotions ledger; the client ids come from either
            // clients table through RecolectarClientes.
            if (string.Equals(tabla, TablaLibroTopes, StringComparison.OrdinalIgnoreCase))
                SyncRecalculoTopes.Recolectar(lote, r.TopesTocados);
        };

        // Ajuste de saldos: por diferencia si el libro tiene un saldo que no baja; si no,
        // se reconstruye el maestro.
        SyncSaldoPorDiferencia? saldos = null;
        SyncSaldoPorDiferencia.MaestroNuevo? maestroNuevo = null;
        // The two balance strategies exclude each other. The difference one is chosen only when
        // the table is a ledger whose master balance column is listed as not descending; in every
        // other case MaestroNuevo is prepared.
        if (bajada != null)
        {
            string? avisoSaldos = null;
            var libroConSaldo = SyncSaldosDiferencia.DelLibro(tabla);
            if (libroConSaldo is not null &&
                (bajada.ColumnasQueNoBajan?.Invoke(libroConSaldo.Maestro) ?? Array.Empty<string>())
                    .Contains(libroConSaldo.ColSaldo, StringComparer.OrdinalIgnoreCase))
                saldos = SyncSaldoPorDiferencia.Preparar(cnnDestino, tabla, pkDestino, out avisoSaldos);
            else
                maestroNuevo = SyncSaldoPorDiferencia.MaestroNuevo.Preparar(cnnDestino, tabla, pk, pkDestino, noBajan, out avisoSaldos);
            // A warning from preparation is kept in the result and logged, but it does not stop
            // the table.
            r.AvisoSaldo = avisoSaldos;
            if (avisoSaldos != null) AppLogger.Warn($"[SyncEspejo.{tabla}] {avisoSaldos}");
        }

        // The stored mark is converted to a Change Tracking version before it is compared with the
        // origin's versions.
        var marca = SyncMarcaAgua.AVersion(SyncDb.LeerMarca(cnnDestino, tabla, Dir));
        var versionMinValida = VersionMinimaValida(cnnOrigen, tabla);
        var versionActual = VersionActual(cnnOrigen);

        // Seeds when there is no mark yet or cleanup on the origin has passed the mark. For
        // example, a mark of 120 with a minimum valid version of 150 means changes may be lost, so
        // the whole table is copied again.
        if (marca == 0 || marca < versionMinValida)
        {
            progreso?.Invoke($"Seed de {tabla}…");
            r.Seed = true;
            // versionActual was read before the seed started, so rows changed during the seed fall
            // after the stored mark and come again next round as ordinary changes.
            r.Aplicadas += SeedCompleto(cnnOrigen, cnnDestino, tabla, pk, pkDestino, aplicables, aplicablesDestino, lote, sinRango, alAplicar, saldos, maestroNuevo, r, dependientes, noActualizar);
            // Seed batches store SyncMarcaAgua.Cero as their mark; the real version is written
            // only here, after the loop ends without an exception.
            SyncDb.GuardarMarca(cnnDestino, null, tabla, Dir, SyncMarcaAgua.DeVersion(versionActual), r.Aplicadas);
            return;
        }

        // No commits on the origin since the mark, so there is nothing to read and the mark is
        // left as it is.
        if (versionActual <= marca) return;
        progreso?.Invoke($"Espejando {tabla}…");

        var changes = new DataTable();
        // The result carries the key as __Pk and the operation as __Op, plus the non-key
        // applicable columns under their origin names.
        using var cmdChg = new SqlCommand(
            SyncSqlBuilder.ConstruirSelectCambiosCT(tabla, pk, aplicables), cnnOrigen);
        // The timeout is in seconds, and allows for a large backlog of changes.
        cmdChg.CommandTimeout = 300;
        cmdChg.Parameters.AddWithValue("@ver", marca);
        new SqlDataAdapter(cmdChg).Fill(changes);

        var aAplicar = new List<DataRow>();
        var idsAjenos = new List<object>();
        foreach (DataRow row in changes.Rows)
        {
            // Only rows whose key falls inside this store's band are skipped; when there is no
            // range, every row continues.
            var esAjena = sinRango is not null && EnRango(row["__Pk"], sinRango.Value);
            if (esAjena) { r.Propias++; continue; }   // renglón de la banda de esta tienda: no se aplica
            // A null __Op is read as an empty string, so the row is treated as an upsert.
            if ((row["__Op"]?.ToString() ?? "") == "D") idsAjenos.Add(row["__Pk"]);
            else aAplicar.Add(row);
        }

        // Un cambio que llega con todas las columnas aplicables en NULL ya no existe en
        // el origen: se trata como baja.
        foreach (var row in aAplicar.Where(x => aplicables.Count > 1 && x[aplicables[1]] == DBNull.Value && x.Table.Columns.Contains("__Op")).ToList())
            if (aplicables.Skip(1).All(c => row[c] == DBNull.Value))
            {
                idsAjenos.Add(row["__Pk"]);
                aAplicar.Remove(row);
            }
        if (aAplicar.Count > 0 || idsAjenos.Count > 0)
        {
            DataTable? upserts = null;
            if (aAplicar.Count > 0)
            {
                // The upsert table uses destination names with the types the change query
                // returned, copied by position from the parallel lists.
                upserts = new DataTable();
                for (int i = 0; i < aplicablesDestino.Count; i++)
                    upserts.Columns.Add(aplicablesDestino[i], changes.Columns[i == 0 ? "__Pk" : aplicables[i]].DataType);
                foreach (var row in aAplicar)
                {
                    var nueva = upserts.NewRow();
                    for (int i = 0; i < aplicablesDestino.Count; i++)
                        nueva[aplicablesDestino[i]] = row[i == 0 ? "__Pk" : aplicables[i]];
                    upserts.Rows.Add(nueva);
                }
            }
            // Passed to the upsert so that inserting explicit key values into an identity column
            // can be handled.
            var esIdentidad = SyncDb.PkEsIdentidad(cnnDestino, tabla, pkDestino);

            Dictionary<long, decimal>? bases = null;
            // Base values are read from the origin before the destination transaction opens, so no
            // origin query runs while destination locks are held.
            if (maestroNuevo is not null && upserts is not null)
            {
                bases = maestroNuevo.LeerBases(cnnOrigen, upserts, out var avisoOrigen);
                if (avisoOrigen != null)
                {
                    r.AvisoSaldo = avisoOrigen;
                    AppLogger.Warn($"[SyncEspejo.{tabla}] {avisoOrigen}");
                }
            }
            // Upserts, deletes and the new watermark share one transaction. A failure before the
            // commit leaves the old mark, and the same changes are read again next round.
            using var tran = cnnDestino.BeginTransaction();
            int corregidos;
            var borradas = 0;
            if (upserts != null)
            {
                // Antes must run before the upsert and Despues after it, so the balance adjustment
                // sees both the old and the new ledger rows.
                saldos?.Antes(cnnDestino, tran, upserts, pkDestino);
                // Apartar before and Poner after wrap the upsert, in the same order as the
                // difference strategy.
                if (bases != null) maestroNuevo!.Apartar(cnnDestino, tran, bases);
                SyncDb.AplicarUpserts(cnnDestino, tran, tabla, pkDestino, aplicablesDestino, esIdentidad, upserts, dependientes, noActualizar);
                corregidos = saldos?.Despues(cnnDestino, tran) ?? 0;
                if (bases != null) maestroNuevo!.Poner(cnnDestino, tran);
            }
            else corregidos = 0;

            if (idsAjenos.Count > 0)
            {
                // Deletes go through a staging table filled by bulk copy, followed by one
                // set-based delete, instead of one statement per key.
                using (var cc = new SqlCommand(
                    SyncSqlBuilder.ConstruirCreateTemporalBajas(tabla, pkDestino), cnnDestino, tran))
                    cc.ExecuteNonQuery();

                var dtIds = new DataTable();
                // The id column takes its type from the runtime type of the first id.
                dtIds.Columns.Add(pkDestino, idsAjenos[0].GetType());
                foreach (var id in idsAjenos) dtIds.Rows.Add(id);

                // KeepIdentity keeps the key values exactly as given, even when the staging column
                // is an identity.
                using (var bc = new SqlBulkCopy(cnnDestino, SqlBulkCopyOptions.KeepIdentity, tran)
                {
                    DestinationTableName = SyncSqlBuilder.NombreTemporalBajas(tabla)
                })
                    bc.WriteToServer(dtIds);

                using var cDel = new SqlCommand(
                    SyncSqlBuilder.ConstruirDeleteDesdeTemporal(tabla, pkDestino), cnnDestino, tran) { CommandTimeout = 120 };
                // The count comes from the server, so keys already missing in the store are not
                // counted as deleted.
                borradas = cDel.ExecuteNonQuery();
            }

            // The count stored with the mark is the number of rows sent, deletes included.
            SyncDb.GuardarMarca(cnnDestino, tran, tabla, Dir, SyncMarcaAgua.DeVersion(versionActual),
                aAplicar.Count + idsAjenos.Count);
            tran.Commit();

            // Aplicadas counts rows sent to the upsert, while Borradas counts rows the delete
            // actually removed.
            r.Aplicadas += aAplicar.Count;
            r.Borradas += borradas;
            r.SaldosAjustados += corregidos;

            // Pares de inventario de los movimientos que bajaron.
            if (upserts is not null && string.Equals(tabla, "movimientos_inventario", StringComparison.OrdinalIgnoreCase))
                SyncSubidaService.RecolectarParesInventario(upserts, r.ParesInventario);
            // The callback sees only upserted rows, not deletes, and it runs after the commit.
            if (upserts is not null)
                alAplicar?.Invoke(upserts);
        }
        else
            SyncDb.GuardarMarca(cnnDestino, null, tabla, Dir, SyncMarcaAgua.DeVersion(versionActual), 0);
    }

    /// <summary>
    /// Only int and long keys can match, and both ends are inclusive. With a range of 1000 to 1999,
    /// key 1999 is inside and 2000 is not; a key of any other type is outside, so its row is
    /// applied.
    /// </summary>
    private static bool EnRango(object pk, (long Inicio, long Fin) rango)
    {
        long v;
        if (pk is long l) v = l;
        else if (pk is int i) v = i;
        else return false;
        return v >= rango.Inicio && v <= rango.Fin;
    }

    /// <summary>
    /// Los IdCliente cuyo libro llegó: del libro de clientes por su columna IdCliente, de la
    /// tabla de clientes por su llave.
    /// </summary>
    private static void RecolectarClientes(string tabla, string pkDestino, DataTable lote, HashSet<long> ids)
    {
        // The ledger yields the ids in its IdCliente column and the clients table yields its own
        // key; any other table adds nothing.
        if (string.Equals(tabla, TablaLibroClientes, StringComparison.OrdinalIgnoreCase))
            SyncSubidaService.RecolectarIds(lote, "IdCliente", ids);
        else if (string.Equals(tabla, TablaClientes, StringComparison.OrdinalIgnoreCase))
            SyncSubidaService.RecolectarIds(lote, pkDestino, ids);
    }

    /// <summary>Llave de varias columnas: seed por cursor sobre la llave y espejado por Change Tracking.</summary>
    private static void EspejarTablaCompuesta(SqlConnection cnnOrigen, SqlConnection cnnDestino, string tabla,
        List<string> llave, List<string> colsOrigen, List<string> colsDestino, int lote, ResultadoTabla r, Action<string>? progreso,
        IReadOnlyCollection<string>? noActualizar = null)
    {
        // The destination key must have the same number of columns and the same names, in any
        // order and without regard to case, or the rows cannot be matched.
        var llaveDestino = SyncDb.Pk(cnnDestino, tabla);
        if (llaveDestino.Count != llave.Count || !llave.All(k => llaveDestino.Contains(k, StringComparer.OrdinalIgnoreCase)))
        {
            r.Error = $"la llave no coincide: origen ({string.Join(", ", llave)}) · destino ({string.Join(", ", llaveDestino)})";
            return;
        }
        // An empty list means some key column is missing on one of the two sides.
        var aplicables = SyncSqlBuilder.ColumnasAplicablesCompuesta(llave, colsOrigen, colsDestino);
        if (aplicables.Count == 0) { r.Error = "llave (" + string.Join(", ", llave) + ") ausente en algún lado"; return; }

        if (!ChangeTrackingActivo(cnnOrigen, tabla))
        {
            r.Error = "Change Tracking no habilitado en el origen (SyncProvision pendiente)";
            return;
        }
        var marca = SyncMarcaAgua.AVersion(SyncDb.LeerMarca(cnnDestino, tabla, Dir));
        var versionMinValida = VersionMinimaValida(cnnOrigen, tabla);
        var versionActual = VersionActual(cnnOrigen);
        // The identity column among the applicable ones, if there is one, is passed on so that
        // explicit values can be inserted into it.
        var conIdentidad = SyncDb.ColumnaIdentidadEntre(cnnDestino, tabla, aplicables);

        // Same seed rule as the single-key path, with versionActual read before the seed.
        if (marca == 0 || marca < versionMinValida)
        {
            progreso?.Invoke($"Seed de {tabla}…");
            r.Seed = true;
            var (ins, del) = SeedCompuesto(cnnOrigen, cnnDestino, tabla, llave, aplicables, conIdentidad, lote, noActualizar);
            r.Aplicadas += ins; r.Borradas += del;
            // Written outside a transaction, after SeedCompuesto returned without an exception.
            SyncDb.GuardarMarca(cnnDestino, null, tabla, Dir, SyncMarcaAgua.DeVersion(versionActual), ins + del);
            return;
        }
        if (versionActual <= marca) return;
        progreso?.Invoke($"Espejando {tabla}…");

        var changes = new DataTable();
        using var cmdChg = new SqlCommand(
            SyncSqlBuilder.ConstruirSelectCambiosCTCompuesta(tabla, llave, aplicables), cnnOrigen);
        cmdChg.CommandTimeout = 300;
        cmdChg.Parameters.AddWithValue("@ver", marca);
        new SqlDataAdapter(cmdChg).Fill(changes);

        var dtUpserts = new DataTable();
        // Both staging tables take their column types from the change result, so the values keep
        // their origin types.
        foreach (var c in aplicables) dtUpserts.Columns.Add(c, changes.Columns[c].DataType);
        var dtIds = new DataTable();
        foreach (var k in llave) dtIds.Columns.Add(k, changes.Columns[k].DataType);
        foreach (DataRow row in changes.Rows)
        {
            // A row counts as existing only when __Existe is 1. An update whose row is gone from
            // the origin is deleted, just like an explicit D.
            var existe = Convert.ToInt32(row["__Existe"]) == 1;                  // la fila que ya no existe en el origen se borra
            if (string.Equals(row["__Op"]?.ToString(), "D", StringComparison.Ordinal) || !existe)
                dtIds.Rows.Add(llave.Select(k => row[k]).ToArray());
            else
                dtUpserts.Rows.Add(aplicables.Select(c => row[c]).ToArray());
        }
        // Nothing to apply, yet the mark advances so the same versions are not read again.
        if (dtUpserts.Rows.Count == 0 && dtIds.Rows.Count == 0)
        {
            SyncDb.GuardarMarca(cnnDestino, null, tabla, Dir, SyncMarcaAgua.DeVersion(versionActual), 0);
            return;
        }

        var borradas = 0;
        // Upserts, deletes and the mark commit together, and a failure leaves the old mark in
        // place.
        using var tran = cnnDestino.BeginTransaction();
        if (dtUpserts.Rows.Count > 0)
            SyncDb.AplicarUpsertsCompuesta(cnnDestino, tran, tabla, llave, aplicables, conIdentidad, dtUpserts, noActualizar);

        if (dtIds.Rows.Count > 0)
        {
            using (var cc = new SqlCommand(SyncSqlBuilder.ConstruirCreateTemporalBajasCompuesta(tabla, llave), cnnDestino, tran))
                cc.ExecuteNonQuery();
            using (var bc = new SqlBulkCopy(cnnDestino, SqlBulkCopyOptions.KeepIdentity, tran)
            {
                DestinationTableName = SyncSqlBuilder.NombreTemporalBajas(tabla)
            })
            {
                // The key columns are mapped by name, so the column order of the staging table
                // does not matter.
                foreach (var k in llave) bc.ColumnMappings.Add(k, k);
                bc.WriteToServer(dtIds);
            }
            using var cDel = new SqlCommand(SyncSqlBuilder.ConstruirDeleteDesdeTemporalCompuesta(tabla, llave), cnnDestino, tran)
            { CommandTimeout = 120 };
            borradas = cDel.ExecuteNonQuery();
        }
        SyncDb.GuardarMarca(cnnDestino, tran, tabla, Dir, SyncMarcaAgua.DeVersion(versionActual),
            dtUpserts.Rows.Count + dtIds.Rows.Count);
        tran.Commit();

        // Aplicadas counts rows sent, while Borradas counts rows the server actually deleted.
        r.Aplicadas += dtUpserts.Rows.Count;
        r.Borradas += borradas;
    }

    /// <returns>
    /// Renglones copiados y renglones borrados del destino que ya no están en el origen.
    /// </returns>
    private static (int Copiadas, int Borradas) SeedCompuesto(SqlConnection cnnOrigen, SqlConnection cnnDestino, string tabla,
        List<string> llave, List<string> aplicables, string? conIdentidad, int lote, IReadOnlyCollection<string>? noActualizar = null)
    {
        // The key types are needed to build the cursor comparison over several columns.
        var tipos = SyncDb.TiposSql(cnnOrigen, tabla, llave);
        // En las tablas de las listas de sincronización no se borra nada fuera del seed.
        var sinBanda = SyncTablas.Transaccionales.Contains(tabla, StringComparer.OrdinalIgnoreCase)
            || SyncTablas.NombresCatalogos().Contains(tabla, StringComparer.OrdinalIgnoreCase);

        // Any leftover staging table from an earlier run is dropped first. It then lives on the
        // destination connection across all the batch transactions below.
        using (var cc = new SqlCommand(
            $"IF OBJECT_ID('tempdb..{SyncSqlBuilder.NombreTemporalSeed(tabla)}') IS NOT NULL DROP TABLE {SyncSqlBuilder.NombreTemporalSeed(tabla)};\n" +
            SyncSqlBuilder.ConstruirCreateTemporalSeed(tabla, llave), cnnDestino))
            cc.ExecuteNonQuery();

        int copiadas = 0, borradas = 0;
        // A null cursor makes the builder produce the first-batch query without a lower bound.
        object?[]? desde = null;
        while (true)
        {
            var lt = new DataTable();
            using (var cmd = new SqlCommand(
                SyncSqlBuilder.ConstruirSeedLoteCompuesta(tabla, llave, tipos, aplicables, lote, desde is null), cnnOrigen)
            { CommandTimeout = 300 })
            {
                if (desde is not null)
                    for (int i = 0; i < llave.Count; i++) cmd.Parameters.AddWithValue("@d" + i, desde[i]);
                new SqlDataAdapter(cmd).Fill(lt);
            }
            if (lt.Rows.Count == 0) break;

            // The cursor takes the key of the last row, which assumes the batch query returns rows
            // ordered by the key.
            var fin = lt.Rows[^1];
            desde = llave.Select(k => fin[k]).ToArray();

            // Each batch commits on its own: the upsert, the record of copied keys and a Cero
            // mark.
            using var tran = cnnDestino.BeginTransaction();
            // Se aplica a la tabla real y se anotan las llaves copiadas en la temporal.
            SyncDb.AplicarUpsertsCompuesta(cnnDestino, tran, tabla, llave, aplicables, conIdentidad, lt, noActualizar);

            using (var bc = new SqlBulkCopy(cnnDestino, SqlBulkCopyOptions.KeepIdentity, tran)
            {
                DestinationTableName = SyncSqlBuilder.NombreTemporalSeed(tabla),
                BulkCopyTimeout = 120
            })
            {
                foreach (var k in llave) bc.ColumnMappings.Add(k, k);
                bc.WriteToServer(lt);
            }
            SyncDb.GuardarMarca(cnnDestino, tran, tabla, Dir, SyncMarcaAgua.Cero, lt.Rows.Count);
            tran.Commit();
            copiadas += lt.Rows.Count;

            // A short batch ends the loop. With a batch size of 5000 and 12000 rows the loop reads
            // 5000, 5000 and 2000, while exactly 10000 rows need one more empty read.
            if (lt.Rows.Count < lote) break;
        }

        // Si el seed no copió todo el origen, no se borra nada de la réplica.
        using (var cmd = new SqlCommand("SELECT COUNT_BIG(*) FROM dbo.[" + tabla.Replace("]", "]]") + "];", cnnOrigen)
            { CommandTimeout = 120 })
        {
            var total = Convert.ToInt32(cmd.ExecuteScalar());
            if (total != copiadas)
                throw new InvalidOperationException(
                    $"el seed copió {copiadas} de {total} renglones; no se borra nada de la réplica y se repite en la próxima ronda");
        }

        // Se borra del destino lo que no llegó en el seed.
        if (!sinBanda)
        {
            using var tran = cnnDestino.BeginTransaction();
            using (var cmd = new SqlCommand(
                SyncSqlBuilder.ConstruirDeleteFueraDelSeed(tabla, llave), cnnDestino, tran)
            { CommandTimeout = 120 })
                borradas = cmd.ExecuteNonQuery();
            tran.Commit();
        }

        // Dropped only on a normal finish; it is created again at the start of the next seed.
        using (var cd = new SqlCommand("DROP TABLE " + SyncSqlBuilder.NombreTemporalSeed(tabla) + ";", cnnDestino))
            cd.ExecuteNonQuery();
        return (copiadas, borradas);
    }

    /// <returns>Renglones copiados a destino.</returns>
    private static int SeedCompleto(SqlConnection cnnOrigen, SqlConnection cnnDestino, string tabla,
        string pkOrigen, string pkDestino, List<string> aplicablesOrigen, List<string> aplicablesDestino, int lote,
        (long Inicio, long Fin)? sinRango = null, Action<DataTable>? alAplicar = null, SyncSaldoPorDiferencia? saldos = null,
        SyncSaldoPorDiferencia.MaestroNuevo? maestroNuevo = null, ResultadoTabla? r = null,
        IReadOnlyList<string>? sqlAnular = null, IReadOnlyCollection<string>? noActualizar = null)
    {
        // The cursor is the origin key of the last row copied, and it grows batch by batch until a
        // short batch.
        int copiadas = 0;
        object? desde = null;
        while (true)
        {
            var lt = new DataTable();
            // Con rango, el lote excluye en el origen los renglones de la banda de la tienda.
            using (var cmd = new SqlCommand(
                SyncSqlBuilder.ConstruirSeedLote(tabla, pkOrigen, aplicablesOrigen, lote, desde is null,
                                                 sinRango.HasValue), cnnOrigen)
            { CommandTimeout = 300 })
            {
                if (desde is not null) cmd.Parameters.AddWithValue("@desde", desde);
                if (sinRango is { } rango)
                {
                    // Both bounds are sent as bigint, whether the key is int or bigint.
                    cmd.Parameters.Add("@rangoDesde", SqlDbType.BigInt).Value = rango.Inicio;
                    cmd.Parameters.Add("@rangoHasta", SqlDbType.BigInt).Value = rango.Fin;
                }
                new SqlDataAdapter(cmd).Fill(lt);
            }
            if (lt.Rows.Count == 0) break;

            // The cursor is read before the column is renamed, because afterwards the origin key
            // name is gone from the batch.
            var ultimaPk = lt.Rows[^1][pkOrigen];
            if (!string.Equals(pkOrigen, pkDestino, StringComparison.OrdinalIgnoreCase))
                lt.Columns[pkOrigen].ColumnName = pkDestino;
            // Checked for each batch and passed on to the upsert, as on the incremental path.
            var esIdentidad = SyncDb.PkEsIdentidad(cnnDestino, tabla, pkDestino);

            // Sin ajuste de saldo, sin maestro nuevo y sin llaves que anular, el lote se
            // aplica directo.
            if (saldos == null && maestroNuevo == null && sqlAnular == null)
                SyncDb.AplicarLote(cnnDestino, tabla, pkDestino, aplicablesDestino, esIdentidad, lt,
                                   Dir, SyncMarcaAgua.Cero, noActualizar);
            else
            {
                Dictionary<long, decimal>? bases = null;
                if (maestroNuevo != null)
                {
                    // The bases are read from the origin for this batch before the destination
                    // transaction starts.
                    bases = maestroNuevo.LeerBases(cnnOrigen, lt, out var avisoOrigen);
                    if (avisoOrigen != null && r != null)
                    {
                        r.AvisoSaldo = avisoOrigen;
                        AppLogger.Warn($"[SyncEspejo.{tabla}] {avisoOrigen}");
                    }
                }
                // The transaction is disposed in finally, so a failure rolls back the batch, and
                // the exception still reaches the caller.
                var tran = cnnDestino.BeginTransaction();
                try
                {
                    // The order is the same as on the incremental path: Antes and Apartar before
                    // the upsert, then Despues and Poner after it.
                    saldos?.Antes(cnnDestino, tran, lt, pkDestino);
                    if (bases != null) maestroNuevo!.Apartar(cnnDestino, tran, bases);
                    SyncDb.AplicarUpserts(cnnDestino, tran, tabla, pkDestino, aplicablesDestino, esIdentidad, lt, sqlAnular, noActualizar);
                    var corregidos = saldos?.Despues(cnnDestino, tran) ?? 0;
                    if (bases != null) maestroNuevo!.Poner(cnnDestino, tran);
                    SyncDb.GuardarMarca(cnnDestino, tran, tabla, Dir, SyncMarcaAgua.Cero, lt.Rows.Count);
                    tran.Commit();
                    if (r != null) r.SaldosAjustados += corregidos;
                }
                finally { tran?.Dispose(); }
            }
            // Runs for every batch on both paths, once the batch has been written.
            alAplicar?.Invoke(lt);

            copiadas += lt.Rows.Count;
            desde = ultimaPk;
            if (lt.Rows.Count < lote) break;
        }
        return copiadas;
    }

    /// <summary>
    /// Looks the table up only in the dbo schema. The count is 1 when tracking is enabled on the
    /// table and 0 otherwise.
    /// </summary>
    private static bool ChangeTrackingActivo(SqlConnection cnn, string tabla)
    {
        using var cmd = new SqlCommand(
            "SELECT COUNT(1) FROM sys.change_tracking_tables WHERE object_id = OBJECT_ID(@t)", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
    }

    /// <summary>Versión desde la que Change Tracking del origen todavía cubre la tabla.</summary>
    private static long VersionMinimaValida(SqlConnection cnn, string tabla)
    {
        using var cmd = new SqlCommand(
            "SELECT ISNULL(CHANGE_TRACKING_MIN_VALID_VERSION(OBJECT_ID(@t)), 0)", cnn);
        cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// The version is database-wide rather than per table, and it is read from the origin so it can
    /// become the new mark.
    /// </summary>
    private static long VersionActual(SqlConnection cnn)
    {
        using var cmd = new SqlCommand("SELECT ISNULL(CHANGE_TRACKING_CURRENT_VERSION(), 0)", cnn);
        return Convert.ToInt64(cmd.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// Opciones de la bajada central → tienda.
    /// </summary>
    public sealed class OpcionesBajada
    {
        /// <summary>Banda de identidad de la tienda que recibe (<see cref="SyncBandas"/>); 0 desactiva.</summary>
        public int IdTiendaDestino { get; init; }
        /// <summary>Tablas de las que solo baja lo ajeno: los renglones de la banda de la tienda no se aplican.</summary>
        public Func<string, bool>? SoloLoAjeno { get; init; }
        /// <summary>
        /// Columnas de cada tabla que no bajan a la tienda.
        /// </summary>
        public Func<string, IReadOnlyCollection<string>>? ColumnasQueNoBajan { get; init; }
        /// <summary>
        /// Columnas de cada tabla que la bajada no sobrescribe en la tienda.
        /// </summary>
        public Func<string, IReadOnlyCollection<string>>? ColumnasQueNoSeActualizan { get; init; }
        /// <summary>Marca el motor en el destino antes de espejar cada tabla.</summary>
        public bool MarcarMotor { get; init; }
        /// <summary>
        /// Llaves que apuntan a filas que esta bajada no trae, por tabla: se anulan en la
        /// copia antes de escribir.
        /// </summary>
        public IReadOnlyDictionary<string, IReadOnlyList<SyncBajadaLlaves.LlaveForanea>>? AnularSinPadre { get; init; }
        /// <summary>Si la tienda no tiene una tabla o columna que baja, la tabla no baja y se registra el error.</summary>
        public bool ExigirColumnas { get; init; }
    }
}
