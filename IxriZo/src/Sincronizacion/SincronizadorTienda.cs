using IxriZo;
using IxriZo.Configuracion;
using IxriZo.Core.Sincronizacion;
using IxriZo.Helpers;
using IxriZo.Inventario;
using System;
using System.Data.Common;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Timer = System.Threading.Timer;

namespace IxriZo.Sincronizacion
{
    /// <summary>
    /// Arranque único del sync tienda↔Azure al inicio de la app.
    /// </summary>
    public static class SincronizadorTienda
    {
        private static Timer? _timer;
        private static int _corriendo;
        private static bool _provisionHecha;
        private static bool _marcaSinConexionCompleta;

        // Regreso automático a Azure: reglas del conmutador (3 intentos, ventanas por defecto).
        private static readonly ConmutadorReglas _reglasRegreso = new ConmutadorReglas(
            3,
            null,
            null,
            null);
        private static IxriZo.Core.Sincronizacion.PlanSync? _planEspejo;
        private static DateTime? _azureEstableDesdeUtc;
        private static bool _lecturaSinBloqueoLista;
        private static bool _lecturaSinBloqueoAvisada;

        /// <summary>
        /// Telemetría observable de la última ronda (para heartbeat/UI/tests).
        /// </summary>
        public static DateTime? UltimaRondaUtc { get; private set; }
        public static int UltimasSubidas { get; private set; }
        public static int UltimosErrores { get; private set; }

        /// <summary>Arranca el sync programado (idempotente). Solo si SYNC_TIENDA_ACTIVO=1.</summary>
        public static void Iniciar()
        {
            try
            {
                if (_timer != null) return;
                if (Cfg("SYNC_TIENDA_ACTIVO", "0") != "1") return;
                var azure = Cfg("SYNC_REMOTO_CS", "");
                if (string.IsNullOrWhiteSpace(azure))
                {
                    AppLogger.Warn("[SincronizadorTienda] SYNC_TIENDA_ACTIVO=1 pero falta SYNC_REMOTO_CS; sync apagado.");
                    return;
                }
                var intervalo = Math.Max(15, Entero(Cfg("SYNC_INTERVALO_SEG", "60"), 60));
                _timer = new Timer(_ => Correr(), null,
                    TimeSpan.FromSeconds(20), TimeSpan.FromSeconds(intervalo));
                AppLogger.Info($"[SincronizadorTienda] activo cada {intervalo}s (bajada catálogos + espejo transaccional).");
            }
            catch (Exception ex) { AppLogger.Debug($"[SincronizadorTienda] {ex.Message}"); }
        }

        private static void Correr()
        {
            // The flag makes overlapping timer ticks return at once, so only one round runs per
            // process; it is cleared in finally even when the round throws.
            if (Interlocked.CompareExchange(ref _corriendo, 1, 0) != 0) return;
            Task.Run(() =>
            {
                try { Ronda(); }
                catch (Exception ex) { AppLogger.Debug($"[SincronizadorTienda] {ex.Message}"); }
                finally { Interlocked.Exchange(ref _corriendo, 0); }
            });
        }

        private static void Ronda()
        {
            var local = ConexionRouter.CadenaLocalConfigurada() ?? AppConfig.GetConnectionString();
            var remotoCifrado = Cfg("SYNC_REMOTO_CS", "");
            var remoto = SecretProtector.Unprotect(remotoCifrado).Trim();
            if (string.IsNullOrWhiteSpace(remoto)) return; // sin destino configurado

            // Si la BD local y el remoto apuntan a la misma base, la ronda se aborta.
            if (ConexionRouter.MismaBaseDeDatos(local, remoto))
            {
                AppLogger.Warn("[SincronizadorTienda] la BD local y SYNC_REMOTO_CS son la MISMA base: sync abortado (revisar configuración).");
                return;
            }

            // SYNC_MODO=LOCAL_SIEMPRE: a esta tienda la barre el consolidador central;
            // la ronda no corre aquí (se avisa una sola vez).
            if (SyncModoTienda.Actual(local) == IxriZo.Core.Sincronizacion.ModoSync.LocalSiempre)
            {
                // Exchange returns the old value, so the warning is logged once per process while
                // every round in this mode still returns here.
                if (Interlocked.Exchange(ref _avisoLocalSiempre, 1) == 0)
                    AppLogger.Warn("[SincronizadorTienda] SYNC_MODO=LOCAL_SIEMPRE: a esta tienda la barre el consolidador central; la ronda del híbrido no corre aquí (apagar SYNC_TIENDA_ACTIVO en esta tienda).");
                return;
            }

            // UNA ronda a la vez: applock de sesión sobre una conexión dedicada,
            // que se suelta al final de la ronda.
            using (var cand = new SqlConnection(local))
            {
                cand.Open();
                using (var c = new SqlCommand(
                    "DECLARE @r INT; EXEC @r = sp_getapplock @Resource='IxriZo_SyncTienda', " +
                    "@LockMode='Exclusive', @LockOwner='Session', @LockTimeout=0; SELECT @r;", cand))
                {
                    // With LockTimeout=0 the call returns a negative code instead of waiting when
                    // another session holds the lock, so a round already running on another
                    // process makes this one return.
                    if (Convert.ToInt32(c.ExecuteScalar() ?? -1) < 0) return; // otra ronda en curso
                }
                // The lock is owned by the session of cand, so that connection stays open for the
                // whole round and the release has to run on it.
                try { RondaConLock(local, remoto); }
                finally
                {
                    try
                    {
                        using var cl = new SqlCommand(
                            "EXEC sp_releaseapplock @Resource='IxriZo_SyncTienda', @LockOwner='Session';", cand);
                        cl.ExecuteNonQuery();
                    }
                    catch { /* la conexión cerrada libera el lock de todas formas */ }
                }
            }
        }

        private static int _avisoLocalSiempre;


        private static void RondaConLock(string csLocal, string csRemoto)
        {
            // Provisión (idempotente) hasta que salga: CT DB+tablas, identidad espaciada.
            if (!_provisionHecha)
            {
                try
                {
                    // A failed schema discovery does not stop provisioning: the plan stays null
                    // and the later steps receive a null table list.
                    try { _planEspejo = SyncDescubrimiento.PlanificarYRegistrar(csRemoto); }
                    catch (Exception exPlan) { _planEspejo = null; AppLogger.Warn("[SincronizadorTienda] descubrimiento del esquema falló; se sincroniza con la lista canónica: " + exPlan.Message); }
                    SyncProvision.AsegurarChangeTrackingOrigen(csRemoto,
                        _planEspejo?.Incluidas);
                    SyncProvision.AsegurarChangeTrackingOrigen(csLocal,
                        _planEspejo?.Incluidas);
                    // Provisioning is retried on every round until all steps succeed; the flag is
                    // set only after the last one, so a failure partway through runs every step
                    // again next time.
                    SyncProvision.AsegurarBandasIdentidadLocal(csLocal, AppConfig.IdTiendaDefault ?? 0);
                    _provisionHecha = true;
                }
                catch (Exception ex)
                {
                    AppLogger.Warn($"[SincronizadorTienda] provisión incompleta, ronda pospuesta: {ex.Message}");
                    return;
                }
            }

            IntentarLecturaSinBloqueoLocal(csLocal);

            if (!_marcaSinConexionCompleta)
            {
                // The flag is set from the call's result, so a false result or an exception leaves
                // it unset and the call runs again on the next round.
                try { _marcaSinConexionCompleta = SyncProvision.AsegurarMarcaSinConexionLocal(csLocal, csRemoto); }
                catch (Exception exM) { AppLogger.Warn("[SincronizadorTienda] marca de sin conexión: " + exM.Message); }
            }

            // The batch size is never below 500; the catalog step further limits it to 2000, so
            // with the default of 5000 catalogs use 2000 and the mirror uses 5000.
            int lote = Math.Max(500, Entero(Cfg("SYNC_LOTE", "5000"), 5000));

            // === 1) Tienda → Azure: subida de los cambios locales.
            var subidas = SyncSubidaService.Subir(csLocal, csRemoto);

            // === 1.b) Configuración guardada sin conexión: se drena hacia Azure.
            var drenConfig = SyncConfiguracionService.Drenar(csLocal, csRemoto);

            // === 2) Folios local → Azure.
            var logFolios = SyncFoliosService.MezclarSinLanzar(csLocal, csRemoto, "local → Azure");

            // === 3) Azure → local: bajada de catálogos
            var catalogos = SyncCatalogosService.SincronizarBajada(csRemoto, csLocal, Math.Min(lote, 2000));

            // === 4) Espejo transaccional Azure → local
            var espejo = SyncEspejoService.Espejar(csRemoto, csLocal, lote, null, _planEspejo?.Incluidas);

            // === 5) Folios Azure → local.
            var logFolios2 = SyncFoliosService.MezclarSinLanzar(csRemoto, csLocal, "Azure → local");

            // === 5.b) Configuración: se reaplican los pendientes bajados.
            SyncConfiguracionService.ReaplicarPendientes(csLocal);

            // === 6) Existencias locales: cualquier movimiento venido del espejo
            //      regenera el sumario desde la verdad (no se confía en un delta de fuera).
            try
            {
                // Inventory is recalculated only when the mirror reports a movimientos_inventario
                // entry that was a seed or that carries item pairs; a seed recalculates
                // everything, otherwise only those pairs.
                var movInv = espejo.FirstOrDefault(x => string.Equals(x.Tabla, "movimientos_inventario",
                    StringComparison.OrdinalIgnoreCase));
                if (movInv != null && (movInv.Seed || movInv.ParesInventario.Count > 0))
                {
                    using var cl = new SqlConnection(csLocal);
                    cl.Open();
                    int existFilas = movInv.Seed
                        ? VerificacionArticulosService.AplicarRecalculoTodo(cl)
                        : VerificacionArticulosService.AplicarRecalculoPares(cl, movInv.ParesInventario);
                    if (existFilas > 0) SyncDb.RegistrarLog(csLocal, "Existencias", "espejo", existFilas, 0, null);
                }
            }
            catch (Exception ex) { AppLogger.Warn($"[SincronizadorTienda] recálculo existencias local: {ex.Message}"); }

            // Re-clamp defensivo de bandas (por si el espejo trajo filas fuera de sitio).
            try { SyncProvision.ReclamparBandasIdentidadLocal(csLocal, AppConfig.IdTiendaDefault ?? 0); }
            catch (Exception ex) { AppLogger.Warn($"[SincronizadorTienda] re-clamp de bandas: {ex.Message}"); }

            // Telemetría de la ronda
            int filasSubidas = subidas.Sum(x => x.Subidas + x.Borradas);
            int filasBajadas = catalogos.Sum(x => x.Filas);
            int filasEspejo = espejo.Sum(x => x.Aplicadas + x.Borradas);
            // A non-null result from a folio merge counts as one error, so a round can report
            // errors with no rows failed.
            int errores = subidas.Count(x => x.Error != null)
                        + catalogos.Count(x => x.Error != null)
                        + espejo.Count(x => x.Error != null)
                        + (logFolios != null ? 1 : 0)
                        + (logFolios2 != null ? 1 : 0);
            UltimaRondaUtc = DateTime.UtcNow;
            UltimasSubidas = filasSubidas;
            UltimosErrores = errores;

            if (filasSubidas + filasBajadas + filasEspejo > 0 || errores > 0)
                AppLogger.Info($"[SincronizadorTienda] subida={filasSubidas} catálogos={filasBajadas} espejo={filasEspejo} errores={errores}");

            // Solo se anota cuando hubo filas de configuración subidas.
            if (drenConfig.Item1 > 0)
                AppLogger.Info($"[SincronizadorTienda] configuración guardada sin conexión subida a Azure: {drenConfig.Item1}");

            // The heartbeat is written to both databases, so each side can see this store's last
            // round even when the other is unreachable.
            EscribirHeartbeat(csLocal, filasSubidas, errores);
            EscribirHeartbeat(csRemoto, filasSubidas, errores);

            // Regreso automático a Azure: solo en modo híbrido Local. La ventana de
            // estabilidad se reinicia con cada ronda con errores; DRENADA = nada
            // subido, sin errores de subida y sin bloqueo de configuración.
            try
            {
                if (ConexionRouter.HibridoActivo
                    && ConexionRouter.ModoActual == "Local")
                {
                    if (errores != 0)
                    {
                        // Any error resets the stability window, so a return to Azure needs an
                        // uninterrupted run of error-free rounds starting from the next clean one.
                        _azureEstableDesdeUtc = null; // la ventana se reinicia con cada contacto dudoso
                    }
                    else
                    {
                        var ahora = DateTime.UtcNow;
                        // The window starts at the first clean round and keeps that start time
                        // until an error or a mode change clears it.
                        _azureEstableDesdeUtc ??= ahora;
                        bool drenada = filasSubidas == 0
                            && subidas.All(x => x.Error == null)
                            && !SyncConfiguracionService.BloqueaRegreso(csLocal, csRemoto);
                        if (_reglasRegreso.PuedeRegresarAAzure(ahora, _azureEstableDesdeUtc, drenada))
                        {
                            ConexionRouter.EscribirArbitro(
                                "Azure",
                                "Regreso automático: conexión estable y cola local drenada");
                            _reglasRegreso.RegistrarCambio(ahora);
                            ConexionRouter.NotificarModo("Azure");
                            // The window is cleared after switching, so a later return to Local
                            // has to build up stability again.
                            _azureEstableDesdeUtc = null;
                            AppLogger.Info("[SincronizadorTienda] ► MODO AZURE: la tienda regresó a la nube (cola drenada).");
                        }
                    }
                }
                else
                {
                    // Outside hybrid Local mode the window is not kept, so a switch into Local
                    // always starts it from zero.
                    _azureEstableDesdeUtc = null;
                }
            }
            catch (Exception ex) { AppLogger.Debug($"[SincronizadorTienda.Regreso] {ex.Message}"); }
        }

        /// <summary>
        /// Asegura la lectura sin bloqueo (READ_COMMITTED_SNAPSHOT) en la BD local.
        /// Reintenta en cada ronda hasta que quede lista; el aviso de fallo se emite una sola vez.
        /// </summary>
        private static void IntentarLecturaSinBloqueoLocal(string csLocal)
        {
            if (_lecturaSinBloqueoLista) return;
            try
            {
                // The pool for this connection string is cleared before opening, so the setting is
                // tried on a new physical connection rather than a pooled one.
                using (var d = new SqlConnection(csLocal))
                    SqlConnection.ClearPool(d);
                using var c = new SqlConnection(csLocal);
                c.Open();
                var (res, det) = LecturaSinBloqueo.Asegurar(c, recienCreada: false);
                switch (res)
                {
                    case LecturaSinBloqueo.Resultado.Encendida:
                        AppLogger.Info($"[SincronizadorTienda] réplica local: {det}");
                        _lecturaSinBloqueoLista = true;
                        break;
                    case LecturaSinBloqueo.Resultado.YaEncendida:
                    case LecturaSinBloqueo.Resultado.NoAplica:
                        // YaEncendida and NoAplica count as done as well, so the check stops
                        // running on later rounds.
                        _lecturaSinBloqueoLista = true; // nada que reintentar
                        break;
                    default:
                        // Any other result keeps the flag unset, so the check runs again each
                        // round, but the warning is logged only the first time.
                        if (!_lecturaSinBloqueoAvisada) AppLogger.Warn($"[SincronizadorTienda] réplica local: {det}");
                        _lecturaSinBloqueoAvisada = true; // anunciado solo una vez
                        break;
                }
            }
            catch (Exception ex)
            {
                if (!_lecturaSinBloqueoAvisada) AppLogger.Warn($"[SincronizadorTienda] réplica local, READ_COMMITTED_SNAPSHOT: {ex.Message}");
                _lecturaSinBloqueoAvisada = true;
            }
        }

        private static void EscribirHeartbeat(string cadena, int filasSubidas, int errores)
        {
            try
            {
                int tienda = AppConfig.IdTiendaDefault ?? 0;
                // El "modo" que se publica es el de ESTE equipo; sin híbrido, Azure.
                string modo = ConexionRouter.HibridoActivo ? ConexionRouter.ModoActual : "Azure";
                DateTime? cambio = ConexionRouter.FechaCambioModo;
                using var cn = new SqlConnection(cadena);
                cn.Open();
                // The MERGE runs only when the SyncHeartbeat table exists, so a database without
                // it skips the write without raising an error.
                using var cmd = new SqlCommand($@"
IF OBJECT_ID(N'dbo.SyncHeartbeat', N'U') IS NOT NULL
MERGE dbo.SyncHeartbeat AS d
USING (SELECT @t AS IdTienda) AS s ON d.IdTienda = s.IdTienda
WHEN MATCHED THEN UPDATE SET
    Modo = @m, FechaCambioModo = @fc, UltimaRonda = {HorarioSistema.SqlAhora()},
    FilasSubidas = @fs, Errores = @e, ActualizadoUtc = GETUTCDATE()
WHEN NOT MATCHED THEN INSERT (IdTienda, Modo, FechaCambioModo, UltimaRonda, FilasSubidas, Errores, ActualizadoUtc)
    VALUES (@t, @m, @fc, {HorarioSistema.SqlAhora()}, @fs, @e, GETUTCDATE());", cn);
                cmd.Parameters.AddWithValue("@t", tienda);
                cmd.Parameters.AddWithValue("@m", modo);
                // A null mode-change date is sent as DBNull so the column is written as NULL.
                cmd.Parameters.AddWithValue("@fc", cambio ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@fs", filasSubidas);
                cmd.Parameters.AddWithValue("@e", errores);
                cmd.ExecuteNonQuery();
            }
            catch (Exception ex) { AppLogger.Debug($"[SincronizadorTienda.Heartbeat] {ex.Message}"); }
        }

        // Una clave movida vive en dbo.ConfigCaja; el resto, en dbo.Configuracion.
        private static string Cfg(string clave, string def)
        {
            try
            {
                string? v = IxriZo.Core.Configuracion.ClavesMovidas.Es(clave)
                    ? ConfigCaja.Get(clave, def)
                    : AppConfig.GetGeneral(clave, def);
                // A null from either source falls back to the default, and any exception while
                // reading returns the default too.
                return v ?? def;
            }
            catch { return def; }
        }
        /// <summary>
        /// Text that cannot be parsed, including empty or out-of-range values, yields the default.
        /// </summary>
        private static int Entero(string s, int def) => int.TryParse(s, out var i) ? i : def;
    }
}
