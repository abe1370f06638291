using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using IxriZo.Configuracion;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Servicios
{
    public sealed class FolioService
    {
        // ═══════════════════════════════════════════════════════════════════════════
        // FOLIOS — DEFINITIVAMENTE SQL-ONLY
        // ---------------------------------------------------------------------------
        // La ÚNICA fuente de verdad es la tabla `Folios` de SQL (dbo.Folios), una
        // fila por (tipo_documento, numero_caja) con `ultimo_consecutivo`.
        //
        // GARANTÍAS de este contador:
        //  1. Transaccional: leemos y avanzamos el contador con UPDLOCK/HOLDLOCK
        //     (se mantiene el candado hasta el COMMIT).
        //  2. En las rutas *EnTx el contador avanza en la MISMA transacción que la
        //     venta: si la venta revierte, el contador también.
        //  3. Re-sync: si por algún motivo el contador se desfasara hacia abajo,
        //     `ResincronizarContadores` lo salta hasta el MAX(folio) real en
        //     Facturas para cada tipo. No se pierde número de factura.
        // El contador vive en la base activa que entrega ConexionRouter.
        // ═══════════════════════════════════════════════════════════════════════════

        private readonly string _connectionString;

        // Caché por "servidor|base" del nombre de la columna de número en dbo.Cajas.
        private static readonly ConcurrentDictionary<string, string> _columnaNumeroCaja =
            new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        // Tipos de documento VÁLIDOS. Rechaza tipos arbitrarios.
        private static readonly HashSet<string> TiposValidos = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "T","F","N","R","Q","C","D","P","E","S","M","W","X","K","G","B","L","I",
            "CF","CP","RE","OC","TF","TG","RG","XG","DB","SR","A","NG","TC","PR","DP","LC"
        };

        // Solo para no re-asegurar el esquema en cada folio. Keyed en la CADENA de
        // conexión: una base nueva se asegura una vez.
        private static readonly ConcurrentDictionary<string, byte> TablaAseguradaEn =
            new ConcurrentDictionary<string, byte>(StringComparer.Ordinal);

        // ─────────────────────────────────────────────────────────────────────────
        // HÍBRIDO — piso contra reuso del folio tras una contingencia.
        //
        // Si la nube cae, la caja emite sobre su copia local. Al volver la conexión
        // el contador de la nube puede estar por detrás de lo emitido localmente;
        // sin un piso, el siguiente folio podría repetir un número ya entregado.
        //
        // Reglas (por tipo y caja):
        //  • En contingencia se recuerda en memoria el mayor folio emitido.
        //  • Con línea, antes de emitir se consulta el contador local (una vez por
        //    caja y por cambio de modo, y siempre en los 2 min tras el cambio) y se
        //    usa el mayor de ambas referencias como piso.
        //  • La lectura local usa READCOMMITTEDLOCK y timeouts cortos; si no
        //    contesta, no se vuelve a intentar durante 60 s.
        //  • Tras cada folio, en segundo plano, el contador de la nube se refleja
        //    en la copia local (MAX, nunca baja).
        // Sin modo híbrido el piso es 0 y no altera el folio.
        // ─────────────────────────────────────────────────────────────────────────
        private static readonly ConcurrentDictionary<(string slot, int caja), int> _ultimoSinConexion =
            new ConcurrentDictionary<(string slot, int caja), int>();
        private static readonly ConcurrentDictionary<(string slot, int caja), DateTime> _consultaLocalPorCambio =
            new ConcurrentDictionary<(string slot, int caja), DateTime>();
        private static int _anotaLocalFallas;
        // Anotaciones en segundo plano (contador de la nube → copia local) lanzadas
        // y aún no terminadas.
        private static int _anotacionesPendientes;

        /// <summary>
        /// Espera hasta <paramref name="milisegundos"/> a que terminen las anotaciones
        /// pendientes en la copia local. Devuelve false si se agota el tiempo.
        /// </summary>
        internal static bool EsperarAnotaciones(int milisegundos)
        {
            // Polls every 20 ms; the timeout check comes before each sleep, so the total wait can
            // go over the limit by up to one sleep.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (System.Threading.Volatile.Read(ref _anotacionesPendientes) > 0)
            {
                if (sw.ElapsedMilliseconds > milisegundos) return false;
                System.Threading.Thread.Sleep(20);
            }
            return true;
        }
        private static long _localSinRespuestaHastaTicks; // Interlocked

        public FolioService() : this(ConexionRouter.CadenaActiva()) { }

        /// <summary>Útil para pruebas o casos excepcionales.</summary>
        public FolioService(string connectionString)
        {
            _connectionString = connectionString;
        }

        /// <summary>¿La conexión activa es la copia local (contingencia)?</summary>
        private static bool EnModoLocal => ConexionRouter.EnModoLocal;

        public string GenerarFolio(string tipoDocumento, int numeroCaja, int idTienda = 0)
        {
            int consecutivo = GenerarConsecutivoInterno(tipoDocumento, numeroCaja, out int numeroCajaReal);
            return FormatearFolio(NormalizarTipo(tipoDocumento), numeroCajaReal, consecutivo);
        }

        public int GenerarConsecutivo(string tipoDocumento, int numeroCaja = 0)
        {
            return GenerarConsecutivoInterno(tipoDocumento, numeroCaja, out _);
        }

        /// <summary>
        /// ¿La conexión activa es la NUBE (Azure) y hay copia local configurada? Solo
        /// entonces aplica el piso contra reuso al retomar la conexión.
        /// </summary>
        private static bool EnLineaConHibrido => ConexionRouter.HibridoActivo && !EnModoLocal;

        /// <summary>
        /// Recuerda el folio recién dado EN contingencia (por caja) para volverlo piso
        /// cuando la nube lo conozca. Se guarda el mayor visto en la sesión.
        /// </summary>
        private static void RecordarSiSinConexion(string tipoSlot, int numeroCaja, int consecutivo)
        {
            if (consecutivo <= 0) return;
            if (!ConexionRouter.HibridoActivo) return;          // no es caja con espejo
            if (!EnModoLocal) return;                           // sale de Azure: nada que recordar
            _ultimoSinConexion.AddOrUpdate((tipoSlot, numeroCaja), consecutivo, (_, previo) => Math.Max(previo, consecutivo));
        }

        /// <summary>
        /// Piso contra reuso: con línea consulta la copia local de la MISMA caja
        /// (una vez por caja/cambio de modo) y devuelve el mayor entre lo recordado
        /// y ese contador. 0 si no aplica (offline puro, sin configurar, no contesta).
        /// </summary>
        private static int PisoAlEmitirEnLinea(string tipoSlot, int numeroCaja)
        {
            // The floor only applies when the active connection is the cloud and a local copy is
            // configured; in contingency or without hybrid mode the SQL `IF @nuevo <= @piso` never
            // fires because the floor is 0.
            if (!EnLineaConHibrido) return 0;
            var clave = (tipoSlot, numeroCaja);

            // What this session remembered from its own offline emissions; a process restart loses
            // it, so the local counter read below is the durable half of the floor.
            int piso = _ultimoSinConexion.TryGetValue(clave, out int recordado) ? recordado : 0;

            // A null switch time maps to MinValue, which both turns off the two-minute window and
            // still works as a key for "already looked at under this mode".
            var cambio = ConexionRouter.FechaCambioModo ?? DateTime.MinValue;
            // For two minutes after a mode switch the local counter is read on every emission, not
            // just once, since folios issued locally just before the switch may still be settling.
            bool reinicioBase = cambio != DateTime.MinValue &&
                                Math.Abs((HorarioSistema.Ahora() - cambio).TotalMinutes) < 2;
            // "Looked at" is tied to the exact switch time, so every new switch forces one fresh
            // local read per (type, till) key.
            bool yaMirado = _consultaLocalPorCambio.TryGetValue(clave, out var visto) && visto == cambio;

            if (reinicioBase || !yaMirado)
            {
                // Barrera anti-martilleo: si la base local no contestó hace poco, no se
                // vuelve a consultar hasta que venza la pausa.
                if (DateTime.UtcNow.Ticks >= System.Threading.Interlocked.Read(ref _localSinRespuestaHastaTicks))
                {
                    int? deLocal = LeerContadorLocal(tipoSlot, numeroCaja);
                    if (deLocal.HasValue)
                    {
                        // Example: remembered 52, local counter 57 gives a floor of 57, so the
                        // next folio is at least 58.
                        piso = Math.Max(piso, deLocal.Value);
                        // Marked only after a successful read, so a failed read is retried once
                        // the pause ends.
                        _consultaLocalPorCambio[clave] = cambio;
                    }
                    else
                    {
                        // No contestó: NO se marca como mirada y se vuelve a intentar,
                        // pero hasta pasados 60 s.
                        System.Threading.Interlocked.Exchange(ref _localSinRespuestaHastaTicks,
                            DateTime.UtcNow.AddSeconds(60).Ticks);
                    }
                }
            }
            return piso;
        }

        /// <summary>Contador local del mismo (tipo, caja); null si la local no contesta.</summary>
        private static int? LeerContadorLocal(string tipoSlot, int numeroCaja)
        {
            var csLocal = ConexionRouter.CadenaLocalConfigurada();
            if (string.IsNullOrWhiteSpace(csLocal)) return null;
            try
            {
                // Short connect timeout, no retry and no pooling keep a dead local server from
                // stalling the sale for long; the floor is simply skipped on failure.
                var b = new SqlConnectionStringBuilder(csLocal) { ConnectTimeout = 2, ConnectRetryCount = 0, Pooling = false };
                using var cnn = new SqlConnection(b.ConnectionString);
                cnn.Open();
                // READCOMMITTEDLOCK + LOCK_TIMEOUT: si otra sesión tiene la fila bloqueada
                // no se espera indefinidamente; si no contesta, el piso local se omite.
                using var cmd = new SqlCommand(@"
SET LOCK_TIMEOUT 3000;
IF OBJECT_ID(N'dbo.Folios', N'U') IS NULL SELECT CAST(0 AS INT);
ELSE SELECT ISNULL((SELECT ultimo_consecutivo FROM dbo.Folios WITH (READCOMMITTEDLOCK)
                    WHERE tipo_documento = @tipo AND numero_caja = @caja), 0);", cnn)
                { CommandTimeout = 5 };
                cmd.Parameters.AddWithValue("@tipo", tipoSlot);
                cmd.Parameters.AddWithValue("@caja", numeroCaja);
                // A missing table or row both read as 0, meaning "no floor from the local copy".
                return Convert.ToInt32(cmd.ExecuteScalar());
            }
            catch (Exception ex)
            {
                // Si la local no contesta se emite sin el piso local; se registra uno de
                // cada 50 fallos.
                if (System.Threading.Interlocked.Increment(ref _anotaLocalFallas) % 50 == 1)
                    AppLogger.Warn($"[FolioService] la base local no contestó al pedir el piso de {tipoSlot}/{numeroCaja}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Sube el contador local de (tipo, caja) hasta <paramref name="consecutivo"/>
        /// (nunca lo baja) e inserta la fila si falta.
        /// </summary>
        private static void AnotarEnLocal(string csLocal, string tipoSlot, int numeroCaja, int consecutivo)
        {
            // Runs on a background task, so a slow local server never delays the sale itself.
            var b = new SqlConnectionStringBuilder(csLocal) { ConnectTimeout = 4, ConnectRetryCount = 0 };
            using var cnn = new SqlConnection(b.ConnectionString);
            cnn.Open();
            // The local copy may never have had the table; this creates it before the UPDATE
            // touches it.
            AsegurarTabla(cnn); // crea la tabla Folios si falta
            // The `ultimo_consecutivo < @n` guard makes this monotonic: a stale cloud value can
            // never lower the local counter. The row is inserted only when the update matched
            // nothing and the row truly does not exist.
            using var cmd = new SqlCommand(@"
UPDATE Folios SET ultimo_consecutivo = @n, fecha_actualizacion = @ahora
WHERE tipo_documento = @tipo AND numero_caja = @caja AND ultimo_consecutivo < @n;
IF @@ROWCOUNT = 0 AND NOT EXISTS (SELECT 1 FROM Folios WHERE tipo_documento = @tipo AND numero_caja = @caja)
    INSERT INTO Folios (tipo_documento, numero_caja, ultimo_consecutivo, fecha_actualizacion)
    VALUES (@tipo, @caja, @n, @ahora);", cnn) { CommandTimeout = 5 };
            cmd.Parameters.AddWithValue("@tipo", tipoSlot);
            cmd.Parameters.AddWithValue("@caja", numeroCaja);
            cmd.Parameters.AddWithValue("@n", consecutivo);
            cmd.Parameters.AddWithValue("@ahora", HorarioSistema.Ahora());
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// En segundo plano lee el contador de la nube para (tipo, caja) y lo refleja
        /// en la copia local (MAX, nunca baja). No bloquea la venta; los fallos se
        /// registran uno de cada 50.
        /// </summary>
        private static void AnotarAlConfirmar(string csAzure, string tipoSlot, int numeroCaja)
        {
            if (!EnLineaConHibrido || string.IsNullOrWhiteSpace(csAzure)) return;
            var csLocal = ConexionRouter.CadenaLocalConfigurada();
            // When both strings point at the same database there is nothing to mirror.
            if (string.IsNullOrWhiteSpace(csLocal) || ConexionRouter.MismaBaseDeDatos(csAzure, csLocal)) return;

            // Incremented before the task starts and decremented in finally, so EsperarAnotaciones
            // sees every launched annotation, including ones that fail.
            _ = System.Threading.Interlocked.Increment(ref _anotacionesPendientes);
            _ = Task.Run(() =>
            {
                try
                {
                    int deNube;
                    using (var cnn = new SqlConnection(csAzure))
                    {
                        cnn.Open();
                        using var cmd = new SqlCommand(@"
SELECT ISNULL((SELECT ultimo_consecutivo FROM dbo.Folios WITH (READCOMMITTEDLOCK)
               WHERE tipo_documento = @tipo AND numero_caja = @caja), 0);", cnn)
                        { CommandTimeout = 120 };
                        cmd.Parameters.AddWithValue("@tipo", tipoSlot);
                        cmd.Parameters.AddWithValue("@caja", numeroCaja);
                        deNube = Convert.ToInt32(cmd.ExecuteScalar());
                    }
                    // A cloud counter of 0 (row missing) is not copied down.
                    if (deNube > 0) AnotarEnLocal(csLocal, tipoSlot, numeroCaja, deNube);
                }
                catch (Exception ex)
                {
                    if (Interlocked.Increment(ref _anotaLocalFallas) % 50 == 1)
                        AppLogger.Warn($"[FolioService] no se pudo anotar el folio {tipoSlot}/{numeroCaja} en la base local: {ex.Message}");
                }
                finally { _ = System.Threading.Interlocked.Decrement(ref _anotacionesPendientes); }
            });
        }

        /// <summary>Tras tomar un folio: recordarlo (si fue en contingencia) y reflejar el contador en la local.</summary>
        private static void DespuesDeTomar(string csOrigen, string tipoSlot, int numeroCaja, int consecutivo)
        {
            // Order matters only loosely: remembering is a no-op with a line up, mirroring is a
            // no-op in contingency, so at most one of the two acts.
            RecordarSiSinConexion(tipoSlot, numeroCaja, consecutivo);
            AnotarAlConfirmar(csOrigen, tipoSlot, numeroCaja); // nube → local, MAX
        }

        /// <summary>
        /// Toma un folio para (tipoDocumento, caja) usando la conexión y la transacción
        /// de la venta, con UPDLOCK/HOLDLOCK, sin abrir una transacción propia: si la
        /// venta revierte, el contador también.
        /// </summary>
        public string GenerarFolioEnTx(SqlConnection cnn, SqlTransaction tx, string tipoDocumento, int numeroCaja)
        {
            string tipo = NormalizarTipo(tipoDocumento);
            string tipoSlot = tipo;
            // Translates an IdCaja into the till number; 0 or less stays 0.
            int numeroCajaReal = ResolverNumeroCajaDesdeIdCaja(numeroCaja);
            ValidarCaja(numeroCajaReal);

            // Asegura el esquema FUERA de la tx de la venta (una vez por cadena).
            AsegurarTablaFueraDeLaTransaccion();

            // Piso contra reuso: lo emitido sin conexión que Azure todavía no conoce.
            // Se calcula ANTES de tocar la tx (lee la base local, no la de esta venta).
            int piso = PisoAlEmitirEnLinea(tipoSlot, numeroCajaReal);

            // Asegura fila del contador dentro de la misma tx y obtiene el consecutivo.
            AsegurarSerieExiste(cnn, tx, tipoSlot, numeroCajaReal);

            int consecutivo;
            // Unlike the standalone path, this statement has no check against MAX(Folio) in
            // Facturas; only the counter and the floor decide the number.
            using (var cmd = new SqlCommand(@"
DECLARE @nuevo INT;
SELECT @nuevo = ultimo_consecutivo + 1
FROM Folios WITH (UPDLOCK, HOLDLOCK)
WHERE tipo_documento = @tipo AND numero_caja = @caja;

-- Lo emitido sin conexión que Azure todavía no sabe (híbrido; 0 sin él): ver PisoAlEmitirEnLinea.
IF @nuevo <= @piso SET @nuevo = @piso + 1;

UPDATE Folios
SET ultimo_consecutivo = @nuevo,
    fecha_actualizacion = " + HorarioSistema.SqlAhora() + @"
WHERE tipo_documento = @tipo AND numero_caja = @caja;

SELECT @nuevo;", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@tipo", tipo);
                cmd.Parameters.AddWithValue("@caja", numeroCajaReal);
                cmd.Parameters.AddWithValue("@piso", piso);
                consecutivo = Convert.ToInt32(cmd.ExecuteScalar());
            }

            // Runs before the caller commits its transaction; the background mirror reads the
            // cloud counter on a separate connection.
            DespuesDeTomar(_connectionString, tipoSlot, numeroCajaReal, consecutivo);
            return FormatearFolio(tipo, numeroCajaReal, consecutivo);
        }

        // ─────────────────────────────────────────────────────────────────────────
        // GENERACIÓN ATÓMICA — SQL único canónico
        // ─────────────────────────────────────────────────────────────────────────
        private int GenerarConsecutivoInterno(string tipoDocumento, int numeroCaja, out int numeroCajaReal)
        {
            // Validation happens before any connection is opened, so a bad type or till never
            // touches the database.
            string tipo = NormalizarTipo(tipoDocumento);
            numeroCajaReal = ResolverNumeroCajaDesdeIdCaja(numeroCaja);
            ValidarCaja(numeroCajaReal);

            using var cnn = new SqlConnection(_connectionString);
            cnn.Open();

            // Asegura la tabla una vez por cadena de conexión. TablaAseguradaEn se marca
            // SÓLO si AsegurarTabla terminó sin excepción.
            if (!TablaAseguradaEn.ContainsKey(_connectionString))
            {
                // If this throws, the key is not added and the next call tries again.
                AsegurarTabla(cnn);
                TablaAseguradaEn.TryAdd(_connectionString, 0);
            }

            // Piso contra reuso: lo emitido sin conexión que Azure todavía no conoce.
            int piso = PisoAlEmitirEnLinea(tipo, numeroCajaReal);

            // Serializable + UPDLOCK/HOLDLOCK: una sola sesión a la vez toma la fila
            // del contador. El aislamiento se restablece al devolver la conexión al pool.
            using (IxriZo.Helpers.SqlConnectionFactory.RestablecerAislamientoAlSalir(cnn))
            using (var tx = cnn.BeginTransaction(IsolationLevel.Serializable))
            {
                try
                {
                    AsegurarSerieExiste(cnn, tx, tipo, numeroCajaReal);

                    int consecutivo;
                    // UPDLOCK plus HOLDLOCK under Serializable keeps the row locked from the read
                    // to the COMMIT; two tills asking for the same (type, till) get consecutive
                    // numbers instead of the same one.
                    using (var cmd = new SqlCommand(@"
DECLARE @nuevo INT;
SELECT @nuevo = ultimo_consecutivo + 1
FROM Folios WITH (UPDLOCK, HOLDLOCK)
WHERE tipo_documento = @tipo AND numero_caja = @caja;

-- ── BLINDAJE ANTI-REUSO (facturas 'F' / notas de crédito 'N') ─────────────
-- El folio asignado NUNCA puede ser <= a un folio ya existente en Facturas.
-- Si el contador quedó por detrás del histórico (restauración de backup,
-- edición manual de la BD, importación), se auto-sana saltando por encima del
-- MAX real. Esto hace IMPOSIBLE reusar/duplicar un folio aunque el contador
-- esté desincronizado. Para los demás tipos se conserva el comportamiento.
IF @tipo IN ('F','N') AND OBJECT_ID('dbo.Facturas','U') IS NOT NULL
BEGIN
    DECLARE @maxFact INT = (
        SELECT ISNULL(MAX(Folio), 0)
        FROM dbo.Facturas
        WHERE Folio IS NOT NULL
          AND ( (@tipo = 'N' AND UPPER(LTRIM(ISNULL(Serie,''))) LIKE 'NC%')
             OR (@tipo = 'F' AND UPPER(LTRIM(ISNULL(Serie,''))) NOT LIKE 'NC%') ));
    IF @maxFact >= @nuevo SET @nuevo = @maxFact + 1;
END;

-- Lo emitido sin conexión que Azure todavía no sabe (híbrido; 0 sin él): ver PisoAlEmitirEnLinea.
IF @nuevo <= @piso SET @nuevo = @piso + 1;

UPDATE Folios
SET ultimo_consecutivo = @nuevo,
    fecha_actualizacion = " + HorarioSistema.SqlAhora() + @"
WHERE tipo_documento = @tipo AND numero_caja = @caja;

SELECT @nuevo;", cnn, tx))
                    {
                        cmd.Parameters.AddWithValue("@tipo", tipo);
                        cmd.Parameters.AddWithValue("@caja", numeroCajaReal);
                        cmd.Parameters.AddWithValue("@piso", piso);
                        consecutivo = Convert.ToInt32(cmd.ExecuteScalar());
                    }

                    // Commit comes before DespuesDeTomar so a rolled-back number is never
                    // remembered as issued.
                    tx.Commit();

                    // Recordar/anotar SOLO tras el COMMIT: un folio revertido no cuenta.
                    DespuesDeTomar(_connectionString, tipo, numeroCajaReal, consecutivo);
                    return consecutivo;
                }
                catch
                {
                    // A failing rollback is swallowed so the original exception is the one
                    // rethrown.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // FOLIO POR SERIE
        // ═══════════════════════════════════════════════════════════════════════════
        // Numeración INDEPENDIENTE por serie. Reutiliza la tabla Folios y el UPDLOCK/
        // HOLDLOCK: cada serie se mapea a un (tipo, "numero_caja") virtual, así la
        // fila la toma una sola sesión y el blindaje anti-reuso bajo MAX(Folio)
        // queda por serie.
        // ═══════════════════════════════════════════════════════════════════════════

        public int GenerarFolioFacturaSerie(string serie, bool esNotaCredito = false)
        {
            // Invoices and credit notes of the same series get separate counters: same slot,
            // different type.
            string tipoSlot = esNotaCredito ? "N" : "F";
            string serieNorm = NormalizarSerie(serie);
            // The slot stands in for numero_caja, so per-series rows share the Folios table with
            // per-till rows.
            int slot = EncodeSerieASlot(serieNorm);

            using var cnn = new SqlConnection(_connectionString);
            cnn.Open();
            // Called on every use here, not through the once-per-string cache.
            AsegurarTabla(cnn); // contador
            // Piso anti-reuso: lo emitido sin conexión en ESTA serie que Azure todavía
            // no conoce (offline puro → 0, no cambia nada). Antes del BEGIN: lee la base
            // local, no esta tx.
            int piso = PisoAlEmitirEnLinea(tipoSlot, slot);
            using var aislamiento = IxriZo.Helpers.SqlConnectionFactory.RestablecerAislamientoAlSalir(cnn);
            using var tx = cnn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                // Runs inside the Serializable transaction so the row insert and the locked read
                // cannot interleave with another session.
                AsegurarSerieExiste(cnn, tx, tipoSlot, slot);
                int r = SiguienteFolioFactura(cnn, tx, tipoSlot, slot, serieNorm, piso, _connectionString);
                tx.Commit();
                return r;
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Toma el siguiente folio de la serie SOBRE la transacción de la venta que ya
        /// corre: el UPDATE del folio queda dentro de la misma tx que inserta la
        /// factura; si el cobro revierte, el contador también.
        /// </summary>
        public int GenerarFolioFacturaSerieEnTx(SqlConnection cnn, SqlTransaction tx, string serie, bool esNotaCredito = false)
        {
            string tipoSlot = esNotaCredito ? "N" : "F";
            string serieNorm = NormalizarSerie(serie);
            int slot = EncodeSerieASlot(serieNorm);
            // Esquema asegurado fuera de la transacción del cobro.
            AsegurarTablaFueraDeLaTransaccion();
            int piso = PisoAlEmitirEnLinea(tipoSlot, slot);
            AsegurarSerieExiste(cnn, tx, tipoSlot, slot);
            // Like the till path, the floor is read before touching the caller's transaction, and
            // DespuesDeTomar runs before that transaction commits.
            return SiguienteFolioFactura(cnn, tx, tipoSlot, slot, serieNorm, piso,
                csOrigen: _connectionString);
        }

        /// <summary>
        /// SELECT+UPDATE del folio de factura por serie (con blindaje bajo MAX(Folio)) sobre
        /// cnn/tx YA EXISTENTES.
        /// </summary>
        private static int SiguienteFolioFactura(SqlConnection cnn, SqlTransaction tx, string tipo, int slot, string serieNorm, int piso, string csOrigen)
        {
            int nuevo;
            // The same locked read, MAX check and floor, but the MAX is scoped to exactly this
            // series (trimmed and upper-cased) rather than to the NC/non-NC split.
            using (var cmd = new SqlCommand(@"
DECLARE @nuevo INT;
SELECT @nuevo = ultimo_consecutivo + 1
FROM Folios WITH (UPDLOCK, HOLDLOCK)
WHERE tipo_documento = @tipo AND numero_caja = @slot;

-- Blindaje anti-reuso POR SERIE: el folio nunca puede ser <= al MAX(Folio) ya
-- emitido en esa misma Serie. Se auto-sana si el contador quedó detrás.
IF OBJECT_ID('dbo.Facturas','U') IS NOT NULL
BEGIN
    DECLARE @maxFact INT = (
        SELECT ISNULL(MAX(Folio),0) FROM dbo.Facturas
        WHERE Folio IS NOT NULL
          AND UPPER(LTRIM(RTRIM(ISNULL(Serie,'')))) = @serie);
    IF @maxFact >= @nuevo SET @nuevo = @maxFact + 1;
END;

-- Lo emitido sin conexión que Azure todavía no sabe (híbrido; 0 sin él): ver PisoAlEmitirEnLinea.
IF @nuevo <= @piso SET @nuevo = @piso + 1;

UPDATE Folios
SET ultimo_consecutivo = @nuevo, fecha_actualizacion = " + HorarioSistema.SqlAhora() + @"
WHERE tipo_documento = @tipo AND numero_caja = @slot;

SELECT @nuevo;", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@tipo", tipo);
                cmd.Parameters.AddWithValue("@slot", slot);
                cmd.Parameters.AddWithValue("@serie", serieNorm);
                cmd.Parameters.AddWithValue("@piso", piso);
                nuevo = Convert.ToInt32(cmd.ExecuteScalar());
            }
            DespuesDeTomar(csOrigen, tipo, slot, nuevo);
            return nuevo;
        }

        /// <summary>
        /// Resuelve la SERIE FISCAL de la tienda desde la tabla dbo.Tiendas (columna
        /// Serie), con respaldo en <see cref="SerieFiscalTienda.Resolver(int, string?)"/>.
        /// Tolerante a tabla/columna/fila ausentes.
        /// </summary>
        public static string ResolverSerieTienda(int idTienda)
        {
            try
            {
                using var cnn = new SqlConnection(ConexionRouter.CadenaActiva());
                cnn.Open();
                bool hayColumna;
                using (var chk = new SqlCommand(
                    "SELECT 1 FROM sys.columns WHERE object_id=OBJECT_ID('dbo.Tiendas','U') AND name='Serie'", cnn))
                    hayColumna = chk.ExecuteScalar() != null;
                // Without the column or with an id of 0 or less, the fallback resolver is used
                // with a null series.
                if (hayColumna && idTienda > 0)
                {
                    using var cmd = new SqlCommand(
                        "SELECT TOP 1 LTRIM(RTRIM(ISNULL(Serie,''))) FROM dbo.Tiendas WHERE IdTienda=@id", cnn);
                    cmd.Parameters.AddWithValue("@id", idTienda);
                    // A missing row gives null, which becomes an empty string and falls through to
                    // the fallback.
                    var s = cmd.ExecuteScalar()?.ToString() ?? string.Empty;
                    if (!string.IsNullOrWhiteSpace(s))
                        return SerieFiscalTienda.Resolver(idTienda, s);
                }
            }
            catch (Exception ex) { AppLogger.Debug("[FolioService.ResolverSerieTienda] " + ex.Message); }
            return SerieFiscalTienda.Resolver(idTienda, null);
        }

        /// <summary>Normaliza la serie para la numeración (mayúsculas; vacía → "A").</summary>
        private static string NormalizarSerie(string serie)
        {
            // Null, empty and whitespace all normalize to "A", so they share one counter.
            string s = (serie ?? string.Empty).Trim().ToUpperInvariant();
            return string.IsNullOrEmpty(s) ? "A" : s;
        }

        /// <summary>
        /// Codifica una serie en un "slot" entero estable (100000–1099999) para reutilizar
        /// la tabla Folios (que indexa por INT) SIN tocar su esquema.
        /// </summary>
        private static int EncodeSerieASlot(string serie)
        {
            // Normalizing again keeps the slot stable even if a caller passes an unnormalized
            // series.
            string s = NormalizarSerie(serie);
            // Rolling hash kept under one million on every step, so it never overflows an int.
            // Example: "A" (65) gives h = 65 and slot 100065; "AB" gives (65·37 + 66) = 2471, slot
            // 102471.
            int h = 0; foreach (var c in s) h = (h * 37 + c) % 1000000;
            // The offset keeps every slot at 100000 or above, far outside the 0–99 till range, so
            // series rows never collide with till rows.
            return 100000 + h;
        }

        /// <summary>
        /// SERIE EFECTIVA de un documento de la tienda: la serie legada seguida de la
        /// serie de la tienda. Si la tienda no tiene serie o es "A", se devuelve la
        /// serie legada tal cual.
        /// </summary>
        public static string ResolverSerieDocumentoTienda(int idTienda, string serieLegada)
        {
            string serieTienda = ResolverSerieTienda(idTienda);
            // A store series of "A" is treated the same as none, and the legacy series is returned
            // unchanged.
            if (string.IsNullOrWhiteSpace(serieTienda) || string.Equals(serieTienda, "A", StringComparison.OrdinalIgnoreCase))
                return serieLegada;
            // Example: legacy "NC" plus store series "B" gives "NCB", which still starts with "NC"
            // and is therefore counted as a credit note.
            return (serieLegada ?? string.Empty) + serieTienda;
        }

        /// <summary>
        /// Siguiente folio de PAGO (CFDI de tipo P) para una serie. Mismo UPDLOCK/HOLDLOCK
        /// que las facturas, pero con contador propio por serie (tipo 'R'). Piso anti-reuso
        /// contra los folios de pago ya emitidos en dbo.PagosCFDI.
        /// </summary>
        public int GenerarFolioPagoSerie(string serie)
        {
            string serieNorm = NormalizarSerie(serie);
            int slot = EncodeSerieASlot(serieNorm);
            using var cnn = new SqlConnection(_connectionString);
            cnn.Open();
            AsegurarTabla(cnn); // contador
            // Piso anti-reuso (pagos): antes del BEGIN, contra la base local.
            int piso = PisoAlEmitirEnLinea("R", slot);
            using var aislamiento = IxriZo.Helpers.SqlConnectionFactory.RestablecerAislamientoAlSalir(cnn);
            using var tx = cnn.BeginTransaction(IsolationLevel.Serializable);
            try
            {
                AsegurarSerieExiste(cnn, tx, "R", slot);
                int nuevo = SiguienteFolioPago(cnn, tx, slot, serieNorm, piso, _connectionString);
                tx.Commit();
                return nuevo;
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }

        /// <summary>
        /// Siguiente folio de PAGO (CFDI tipo P) para una serie SOBRE una transacción que ya
        /// corre. Mismo blindaje anti-reuso (MAX(Folio) en PagosCFDI por serie). Sin
        /// conexión propia.
        /// </summary>
        public int GenerarFolioPagoSerieEnTx(SqlConnection cnn, SqlTransaction tx, string serie)
        {
            string serieNorm = NormalizarSerie(serie);
            int slot = EncodeSerieASlot(serieNorm);
            // Esquema asegurado fuera de la transacción del cobro.
            AsegurarTablaFueraDeLaTransaccion();
            int piso = PisoAlEmitirEnLinea("R", slot);
            AsegurarSerieExiste(cnn, tx, "R", slot);
            return SiguienteFolioPago(cnn, tx, slot, serieNorm, piso, _connectionString);
        }

        /// <summary>SELECT+UPDATE del folio de pago por serie (contador 'R' del slot de la serie).</summary>
        private static int SiguienteFolioPago(SqlConnection cnn, SqlTransaction tx, int slot, string serieNorm, int piso, string csOrigen)
        {
            int nuevo;
            // Payment folios are stored as text in PagosCFDI; TRY_CONVERT turns non-numeric values
            // into NULL so they are ignored by MAX instead of failing the statement.
            using (var cmd = new SqlCommand(@"
DECLARE @nuevo INT;
SELECT @nuevo = ultimo_consecutivo + 1
FROM Folios WITH (UPDLOCK, HOLDLOCK)
WHERE tipo_documento = 'R' AND numero_caja = @slot;

IF OBJECT_ID('dbo.PagosCFDI','U') IS NOT NULL AND COL_LENGTH('dbo.PagosCFDI','Serie') IS NOT NULL
BEGIN
    DECLARE @maxP INT = (
        SELECT ISNULL(MAX(TRY_CONVERT(INT, Folio)),0) FROM dbo.PagosCFDI
        WHERE Folio IS NOT NULL
          AND UPPER(LTRIM(RTRIM(ISNULL(Serie,'')))) = @serie);
    IF @maxP >= @nuevo SET @nuevo = @maxP + 1;
END;

-- Lo emitido sin conexión que Azure todavía no sabe (híbrido; 0 sin él): ver PisoAlEmitirEnLinea.
IF @nuevo <= @piso SET @nuevo = @piso + 1;

UPDATE Folios
SET ultimo_consecutivo = @nuevo, fecha_actualizacion = " + HorarioSistema.SqlAhora() + @"
WHERE tipo_documento = 'R' AND numero_caja = @slot;

SELECT @nuevo;", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@slot", slot);
                cmd.Parameters.AddWithValue("@serie", serieNorm);
                cmd.Parameters.AddWithValue("@piso", piso);
                nuevo = Convert.ToInt32(cmd.ExecuteScalar());
            }
            DespuesDeTomar(csOrigen, "R", slot, nuevo);
            return nuevo;
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // RESINCRONIZACIÓN
        //
        // Reglas:
        //   • Para los tipos 'F' y 'N' el contador de Folios debe ser >= que el
        //     folio numérico más alto realmente emitido en Facturas.
        //   • Si el contador quedó atrás (p.ej. tras restaurar un respaldo), se
        //     avanza al máximo real. Nunca se reduce ningún valor.
        // ═══════════════════════════════════════════════════════════════════════════

        public static void ResincronizarContadores(string connectionString)
        {
            // Errors are logged at debug level and swallowed, so a failing resync never blocks
            // startup or the caller.
            try
            {
                using var cnn = new SqlConnection(connectionString);
                cnn.Open();

                // A single statement: every 'F' row and every 'N' row is raised to the historical
                // MAX of its group, whatever its numero_caja, including series slots.
                using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.Folios','U') IS NULL RETURN;

IF OBJECT_ID('dbo.Facturas','U') IS NOT NULL
BEGIN
    -- Facturas regulares (serie que NO empieza con NC; ver NotaCreditoSerie)
    UPDATE fo
    SET fo.ultimo_consecutivo = mx.MaxFolio
    FROM dbo.Folios fo
    CROSS APPLY (
        SELECT ISNULL(MAX(fa.Folio), 0) AS MaxFolio
        FROM dbo.Facturas fa
        WHERE UPPER(LTRIM(ISNULL(fa.Serie,''))) NOT LIKE 'NC%'
          AND fa.Folio IS NOT NULL
    ) mx
    WHERE fo.tipo_documento = 'F'
      AND mx.MaxFolio > fo.ultimo_consecutivo;

    -- Notas de crédito (NC de la tienda principal y NCB, NCC... de las demas)
    UPDATE fo
    SET fo.ultimo_consecutivo = mx.MaxFolio
    FROM dbo.Folios fo
    CROSS APPLY (
        SELECT ISNULL(MAX(fa.Folio), 0) AS MaxFolio
        FROM dbo.Facturas fa
        WHERE UPPER(LTRIM(ISNULL(fa.Serie,''))) LIKE 'NC%'
          AND fa.Folio IS NOT NULL
    ) mx
    WHERE fo.tipo_documento = 'N'
      AND mx.MaxFolio > fo.ultimo_consecutivo;
END;", cnn) { CommandTimeout = 60 };
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FolioService.Resync] " + ex.Message);
            }
        }

        // ─────────────────────────────────────────────────────────────────────────
        // DIAGNÓSTICO — comparativo: contador Folios vs MAX real en Facturas.
        // Retorna DataTable con columnas: Tipo, NumeroCaja, Contador, MaxReal, Estado.
        // ─────────────────────────────────────────────────────────────────────────
        public static System.Data.DataTable DiagnosticarContadores(string connectionString)
        {
            // On any error an empty table is returned, with no columns if the failure came before
            // Fill.
            var dt = new System.Data.DataTable();
            try
            {
                using var cnn = new SqlConnection(connectionString);
                cnn.Open();
                using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.Folios','U') IS NULL
    SELECT '' AS tipo, 0 AS contador, 0 AS max_real, 'Tabla Folios no existe' AS estado
    WHERE 1=0;
ELSE
BEGIN
    SELECT
        fo.tipo_documento   AS Tipo,
        fo.numero_caja      AS NumeroCaja,
        fo.ultimo_consecutivo AS Contador,
        ISNULL(CASE fo.tipo_documento
            WHEN 'F' THEN (SELECT MAX(Folio) FROM dbo.Facturas WHERE UPPER(LTRIM(ISNULL(Serie,''))) NOT LIKE 'NC%')
            WHEN 'N' THEN (SELECT MAX(Folio) FROM dbo.Facturas WHERE UPPER(LTRIM(ISNULL(Serie,''))) LIKE 'NC%')
            ELSE NULL
        END, 0) AS MaxReal,
        CASE
            WHEN fo.ultimo_consecutivo < ISNULL(CASE fo.tipo_documento
                WHEN 'F' THEN (SELECT MAX(Folio) FROM dbo.Facturas WHERE UPPER(LTRIM(ISNULL(Serie,''))) NOT LIKE 'NC%')
                WHEN 'N' THEN (SELECT MAX(Folio) FROM dbo.Facturas WHERE UPPER(LTRIM(ISNULL(Serie,''))) LIKE 'NC%')
                ELSE NULL END, 0)
            THEN 'DESINCRONIZADO – riesgo de duplicados'
            ELSE 'OK'
        END AS Estado
    FROM dbo.Folios fo
    WHERE fo.tipo_documento IN ('F','N')
    ORDER BY fo.tipo_documento;
END", cnn) { CommandTimeout = 30 };
                new SqlDataAdapter(cmd).Fill(dt);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FolioService.Diagnostico] " + ex.Message);
            }
            return dt;
        }

        // ─────────────────────────────────────────────────────────────────────────
        // DETECCIÓN DE DUPLICADOS — folios que ya aparecen 2+ veces en Facturas.
        // Retorna: Serie, Folio, Repeticiones, IdsFactura (CSV). Vacío si todo OK.
        // ─────────────────────────────────────────────────────────────────────────
        public static System.Data.DataTable ListarFoliosDuplicados(string connectionString)
        {
            // An empty result means either no duplicates or an error; the error is only logged at
            // debug level.
            var dt = new System.Data.DataTable();
            try
            {
                using var cnn = new SqlConnection(connectionString);
                cnn.Open();
                using var cmd = new SqlCommand(@"
IF OBJECT_ID('dbo.Facturas','U') IS NULL
    SELECT CAST('' AS NVARCHAR(10)) AS Serie, 0 AS Folio, 0 AS Repeticiones, '' AS IdsFactura WHERE 1=0;
ELSE
    SELECT
        f1.SerieN                                                 AS Serie,
        f1.Folio                                                  AS Folio,
        COUNT(*)                                                  AS Repeticiones,
        STUFF((
            SELECT ',' + CAST(f2.IdFactura AS NVARCHAR(20))
            FROM dbo.Facturas f2
            WHERE ISNULL(f2.Serie,'') = f1.SerieN
              AND f2.Folio = f1.Folio
            FOR XML PATH('')), 1, 1, '')                          AS IdsFactura
    FROM (SELECT ISNULL(Serie,'') AS SerieN, Folio FROM dbo.Facturas) f1
    WHERE f1.Folio IS NOT NULL
    GROUP BY f1.SerieN, f1.Folio
    HAVING COUNT(*) > 1
    ORDER BY Serie, Folio;", cnn) { CommandTimeout = 60 };
                new SqlDataAdapter(cmd).Fill(dt);
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FolioService.Duplicados] " + ex.Message);
            }
            return dt;
        }

        // ─────────────────────────────────────────────────────────────────────────
        // Lee el siguiente folio que se emitiría, SIN consumirlo.
        // Útil para mostrar al cajero "Próximo folio: T0100000004" en el header.
        // ─────────────────────────────────────────────────────────────────────────
        public string ObtenerFolioSiguiente(string tipoDocumento, int numeroCaja, int idTienda = 0)
        {
            // Read-only preview: it takes no UPDLOCK and applies neither the floor nor the
            // Facturas MAX, so the number actually issued can be higher.
            string tipo = NormalizarTipo(tipoDocumento);
            string tipoSlot = tipo;
            int numeroCajaReal = ResolverNumeroCajaDesdeIdCaja(numeroCaja);
            ValidarCaja(numeroCajaReal);

            using var cnn = new SqlConnection(_connectionString);
            cnn.Open();
            AsegurarTabla(cnn);

            using var tx = cnn.BeginTransaction(IsolationLevel.ReadCommitted);
            try
            {
                int siguiente;
                using (var cmd = new SqlCommand(@"
SELECT ISNULL(MAX(ultimo_consecutivo), 0) + 1
FROM Folios
WHERE tipo_documento = @tipo AND numero_caja = @caja;", cnn, tx))
                {
                    cmd.Parameters.AddWithValue("@tipo", tipoSlot);
                    cmd.Parameters.AddWithValue("@caja", numeroCajaReal);
                    siguiente = Convert.ToInt32(cmd.ExecuteScalar() ?? 1);
                }
                // Guards against a counter left at 0 or below.
                if (siguiente <= 0) siguiente = 1;
                tx.Commit();
                return FormatearFolio(tipo, numeroCajaReal, siguiente);
            }
            catch
            {
                try { tx.Rollback(); } catch { }
                throw;
            }
        }

        // ─────────────────────────────────────────────────────────────────────────
        private static string NormalizarTipo(string tipoDocumento)
        {
            if (string.IsNullOrWhiteSpace(tipoDocumento))
                throw new ArgumentException("El tipo de documento es obligatorio.", nameof(tipoDocumento));

            var normalizado = tipoDocumento.Trim().ToUpperInvariant();
            if (!TiposValidos.Contains(normalizado))
                throw new ArgumentException($"Tipo de documento no válido: {normalizado}", nameof(tipoDocumento));

            return normalizado;
        }

        private static void ValidarCaja(int numeroCaja)
        {
            // Range 0–99 matches the two-digit till field in FormatearFolio.
            if (numeroCaja < 0 || numeroCaja > 99)
                throw new ArgumentOutOfRangeException(nameof(numeroCaja), "El número de caja debe estar entre 0 y 99.");
        }

        private static string FormatearFolio(string tipo, int numeroCaja, int consecutivo)
        {
            // Formato: tipo + caja(2) + consecutivo(8).
            return $"{tipo}{Math.Max(0, numeroCaja):D2}{consecutivo:D8}";
        }

        private int ResolverNumeroCajaDesdeIdCaja(int idCaja)
        {
            // 0 or less means "no till" and maps directly to till 0, with no database lookup.
            if (idCaja <= 0)
                return 0;

            using var cnn = new SqlConnection(_connectionString);
            cnn.Open();

            string? columna = ObtenerColumnaNumeroCaja(cnn);
            // Without a NumeroCaja/Numero column, the IdCaja itself is used as the till number.
            if (string.IsNullOrWhiteSpace(columna))
                return idCaja;

            using var ccmd = new SqlCommand(
                $"SELECT TOP 1 ISNULL([{columna}], 0) FROM dbo.Cajas WHERE IdCaja = @IdCaja", cnn);
            ccmd.Parameters.AddWithValue("@IdCaja", idCaja);
            var val = ccmd.ExecuteScalar();
            // A missing row, NULL or a non-positive number also falls back to the IdCaja.
            if (val == null || val == DBNull.Value) return idCaja;
            int numero = Convert.ToInt32(val);
            return numero > 0 ? numero : idCaja;
        }

        private static string? ObtenerColumnaNumeroCaja(SqlConnection connection)
        {
            // Keyed by server and database, not by the full connection string, so different
            // credentials to the same database share the entry.
            var cacheKey = $"{connection.DataSource}|{connection.Database}";
            if (_columnaNumeroCaja.TryGetValue(cacheKey, out var cached))
                return cached;

                string? detected = ConsultarColumnaNumeroCaja(connection);

            // Only a found column is cached; a database without either column is queried again on
            // every call.
            if (!string.IsNullOrWhiteSpace(detected))
                _columnaNumeroCaja.TryAdd(cacheKey, detected!);

            return detected;
        }

        private static string? ConsultarColumnaNumeroCaja(SqlConnection connection)
        {
            using var cmd = new SqlCommand(@"
SELECT TOP 1 c.name
FROM sys.columns c
INNER JOIN sys.tables t ON t.object_id = c.object_id
INNER JOIN sys.schemas s ON s.schema_id = t.schema_id
WHERE s.name = 'dbo'
  AND t.name = 'Cajas'
  AND c.name IN ('NumeroCaja', 'Numero')
ORDER BY CASE WHEN c.name = 'NumeroCaja' THEN 0 ELSE 1 END", connection);
            return cmd.ExecuteScalar()?.ToString();
        }

        private void AsegurarTablaFueraDeLaTransaccion()
        {
            // Once per connection string per process; the marker is added only after AsegurarTabla
            // succeeds.
            if (TablaAseguradaEn.ContainsKey(_connectionString)) return;
            using var cnn = new SqlConnection(_connectionString);
            cnn.Open();
            // Solo se marca si AsegurarTabla terminó sin excepción.
            AsegurarTabla(cnn);
            TablaAseguradaEn.TryAdd(_connectionString, 0);
        }

        /// <summary>
        /// Crea dbo.Folios si no existe o, si existe sin DEFAULT en fecha_actualizacion,
        /// se lo agrega. Los errores 1781/2714 (creación concurrente) se ignoran.
        /// </summary>
        internal static void AsegurarTabla(SqlConnection connection, SqlTransaction? tx = null)
        {
            using (var cmd = new SqlCommand(@"
IF OBJECT_ID(N'[dbo].[Folios]', N'U') IS NULL
BEGIN
    CREATE TABLE [dbo].[Folios](
        [tipo_documento]     NVARCHAR(10) NOT NULL,
        [numero_caja]        INT          NOT NULL,
        [ultimo_consecutivo] INT          NOT NULL CONSTRAINT DF_Folios_ultimo_consecutivo DEFAULT(0),
        [fecha_actualizacion] DATETIME    NOT NULL CONSTRAINT DF_Folios_fecha_actualizacion DEFAULT(GETDATE()),
        CONSTRAINT [PK_Folios] PRIMARY KEY ([tipo_documento], [numero_caja])
    );
END
ELSE IF COL_LENGTH('dbo.Folios','fecha_actualizacion') IS NOT NULL
    AND NOT EXISTS (
        SELECT 1
        FROM sys.default_constraints dc
        INNER JOIN sys.columns c
            ON c.object_id = dc.parent_object_id AND c.column_id = dc.parent_column_id
        WHERE dc.parent_object_id = OBJECT_ID('dbo.Folios') AND c.name = 'fecha_actualizacion')
BEGIN
    -- Autosanado: la tabla existe pero fecha_actualizacion NO tiene DEFAULT (esquema legacy de
    -- algunos clientes). Sin default, un INSERT que omita la columna truena con
    -- 'Cannot insert the value NULL into column fecha_actualizacion'. Se agrega el DEFAULT para
    -- que cualquier ruta (incluida una versión vieja del ejecutable) quede blindada.
    ALTER TABLE dbo.Folios
        ADD CONSTRAINT DF_Folios_fecha_actualizacion DEFAULT(GETDATE()) FOR fecha_actualizacion;
END;", connection, tx))
            {
                // 2714 (object already exists) and 1781 (column already has a default) mean
                // another session won the race; the end state is the same.
                try { cmd.ExecuteNonQuery(); }
                catch (SqlException sex) when (sex.Number == 1781 || sex.Number == 2714)
                { /* otra sesión creó la tabla o el DEFAULT al mismo tiempo: resultado equivalente. */ }
            }
        }
        #region FOLIOS — comandos públicos de mantenimiento

        public void AsegurarContador(string tipoDocumento, int idCaja)
        {
            string tipo = NormalizarTipo(tipoDocumento);
            int numeroCaja = ResolverNumeroCajaDesdeIdCaja(idCaja);
            ValidarCaja(numeroCaja);
            AsegurarTablaFueraDeLaTransaccion();

            using var cnn = new SqlConnection(_connectionString);
            cnn.Open();

            // ── Atajo de solo lectura ────────────────────────────────────────
            // Si la fila ya existe no se abre transacción: evita bloqueos sobre la
            // tabla Folios cuando varias llamadas concurren.
            using (var chk = new SqlCommand(
                "SELECT CASE WHEN EXISTS (SELECT 1 FROM dbo.Folios WHERE tipo_documento = @tipo AND numero_caja = @caja) THEN 1 ELSE 0 END", cnn))
            {
                chk.Parameters.AddWithValue("@tipo", tipo);
                chk.Parameters.AddWithValue("@caja", numeroCaja);
                // The fast path avoids opening a transaction when the row is already there; the
                // locked insert below still covers the race where two calls both see it missing.
                if (Convert.ToInt32(chk.ExecuteScalar()) == 1) return;
            }

            using var tx = cnn.BeginTransaction();
            try
            {
                AsegurarSerieExiste(cnn, tx, tipo, numeroCaja);
                tx.Commit();
            }
            catch { try { tx.Rollback(); } catch { } throw; }
        }

        /// <summary>
        /// Devuelve los tipos de documento (normalizados, sin repetir) que aún no tienen
        /// fila en Folios para la caja, sobre la conexión/transacción dadas. Solo
        /// lectura; si la tabla Folios no existe devuelve todos.
        /// </summary>
        public IReadOnlyList<string> SeriesSinContador(
            SqlConnection cnn, SqlTransaction tx,
            IEnumerable<string> tiposDocumento, int idCaja)
        {
            // Types are validated and de-duplicated in order, so an invalid type throws before any
            // query.
            var tipos = new List<string>();
            foreach (var t in tiposDocumento)
            {
                var n = NormalizarTipo(t);
                if (!tipos.Contains(n)) tipos.Add(n);
            }
            // An empty input returns an empty list without resolving the till or touching the
            // database.
            if (tipos.Count == 0) return tipos;
            int numeroCaja = ResolverNumeroCajaDesdeIdCaja(idCaja);
            ValidarCaja(numeroCaja);

            using (var chk = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID(N'dbo.Folios', N'U') IS NULL THEN 0 ELSE 1 END",
                cnn, tx))
            {
                // Without the table nothing has a counter, so all requested types are returned.
                if (Convert.ToInt32(chk.ExecuteScalar()) == 0) return tipos;
            }

            var existen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var cmd = new SqlCommand("", cnn, tx))
            {
                cmd.Parameters.AddWithValue("@caja", numeroCaja);
                // One parameter per type keeps the IN list parameterized however many types are
                // passed.
                for (int i = 0; i < tipos.Count; i++)
                    cmd.Parameters.AddWithValue("@t" + i, tipos[i]);
                var nombres = new List<string>();
                for (int i = 0; i < tipos.Count; i++) nombres.Add("@t" + i);
                cmd.CommandText =
                    "SELECT tipo_documento FROM dbo.Folios WHERE numero_caja = @caja AND tipo_documento IN (" +
                    string.Join(", ", nombres) + ")";
                using var rd = cmd.ExecuteReader();
                while (rd.Read()) existen.Add(rd.GetString(0));
            }
            // The comparison ignores case, matching how types are normalized.
            return tipos.FindAll(t => !existen.Contains(t));
        }

        private static void AsegurarSerieExiste(SqlConnection connection, SqlTransaction? tx,
            string tipo, int numeroCaja)
        {
            // UPDLOCK plus HOLDLOCK on the existence check locks the key range even when the row
            // is absent, so two sessions cannot both pass the check and insert the same primary
            // key. A new row starts at 0, so its first folio is 1 unless a floor or MAX raises it.
            using var cmd = new SqlCommand(@"
IF NOT EXISTS (
    SELECT 1 FROM Folios WITH (UPDLOCK, HOLDLOCK)
    WHERE tipo_documento = @tipo AND numero_caja = @caja)
BEGIN
    INSERT INTO Folios (tipo_documento, numero_caja, ultimo_consecutivo, fecha_actualizacion)
    VALUES (@tipo, @caja, 0, " + HorarioSistema.SqlAhora() + @")
END", connection, tx);
            cmd.Parameters.AddWithValue("@tipo", tipo);
            cmd.Parameters.AddWithValue("@caja", numeroCaja);
            cmd.ExecuteNonQuery();
        }
        #endregion

        /// <summary>
        /// Aplica UNIQUE(Serie, Folio) en Facturas (la de la migración 1.7.9). Con folios repetidos no
        /// la aplica y lo dice en el mensaje; si ya estaba, no hace nada.
        /// </summary>
        public static (bool Ok, string Mensaje) AplicarRestriccionUnica(string connectionString)
        {
            using var cnn = new SqlConnection(connectionString);
            cnn.Open();
            using (var cmd = new SqlCommand(@"
SELECT COUNT(*) FROM sys.indexes
WHERE object_id = OBJECT_ID('dbo.Facturas','U') AND name = 'UQ_Facturas_SerieFolio'", cnn))
            {
                if (Convert.ToInt32(cmd.ExecuteScalar()) > 0)
                    return (true, "La restricción UNIQUE(Serie, Folio) ya estaba aplicada en Facturas.");
            }
            using (var cmd = new SqlCommand(@"
SELECT COUNT(*) FROM (
    SELECT 1 AS Uno FROM dbo.Facturas
    GROUP BY Serie, Folio
    HAVING COUNT(*) > 1) d", cnn))
            {
                int repetidos = Convert.ToInt32(cmd.ExecuteScalar());
                if (repetidos > 0)
                    return (false, $"Hay {repetidos} folio(s) repetido(s) en Facturas: depúrelos antes de aplicar la restricción.");
            }
            using (var cmd = new SqlCommand(
                "ALTER TABLE dbo.Facturas ADD CONSTRAINT UQ_Facturas_SerieFolio UNIQUE (Serie, Folio);", cnn))
            {
                cmd.ExecuteNonQuery();
            }
            return (true, "Restricción UNIQUE(Serie, Folio) aplicada en Facturas.");
        }
    }
}
