using IxriZo.Configuracion;
using Microsoft.Data.SqlClient;
using System;

namespace IxriZo.Sincronizacion
{
    /// <summary>
    /// Decide si la caja trabaja contra Azure o contra la réplica local de la tienda y conmuta
    /// a Local cuando Azure deja de responder.
    /// </summary>
    public static class ConexionRouter
    {
        public const string ModoAzure = "Azure";
        public const string ModoLocal = "Local";

        // Interruptor: sin HIBRIDO_ACTIVO el sistema opera exactamente como hoy (Azure).
        private static bool? _activo;
        /// <summary>
        /// Filled lazily by the first caller of CadenaActiva or SondearAzure. EsCandidatoFailover
        /// compares the used string against this exact text, so a failure before it is filled is
        /// never a failover candidate.
        /// </summary>
        private static string? _csAzure;
        private static string? _csLocal;
        private static readonly object _lock = new object();

        /// <summary>Reglas del conmutador; su evaluación vive en el núcleo.</summary>
        private static readonly IxriZo.Core.Sincronizacion.ConmutadorReglas _reglas =
            new IxriZo.Core.Sincronizacion.ConmutadorReglas(3, null, null, null);

        // Último modo conocido y cuándo se leyó de la réplica.
        private static string _modo = "Azure";
        /// <summary>
        /// MinValue makes the first read of ModoActual always go to the replica. Resetting it
        /// forces the next read to do the same.
        /// </summary>
        private static DateTime _modoLeidoUtc = DateTime.MinValue;

        // _hayFallos es la puerta barata para que la ruta sana no tome el candado; _sondeando evita que
        // varios fallos disparen su propio juego de sondas.
        private static volatile bool _hayFallos;
        /// <summary>
        /// Only read or written under _lock. The flag stays unset even when _hayFallos is true, so
        /// a second failing call falls back to the rules alone and does not start more probes.
        /// </summary>
        private static bool _sondeando;

        /// <summary>Consulta que resuelve en @t la tienda de la caja @c según dbo.Cajas.</summary>
        internal const string SqlTiendaDeLaCaja = @"
DECLARE @t INT = NULL;
IF @c IS NOT NULL AND OBJECT_ID(N'dbo.Cajas','U') IS NOT NULL AND COL_LENGTH('dbo.Cajas','IdTienda') IS NOT NULL
    EXEC sp_executesql N'SELECT @tOut = IdTienda FROM dbo.Cajas WHERE IdCaja = @cIn AND IdTienda > 0',
                       N'@cIn INT, @tOut INT OUTPUT', @cIn = @c, @tOut = @t OUTPUT;
";

        /// <summary>
        /// Segundos de espera de las sondas de conexión (HIBRIDO_SONDA_SEG, de 1 a 60; 4 por defecto).
        /// </summary>
        private static int SondaSegundos
        {
            // Out-of-range or unparsable values, such as 0, 61 or "abc", keep the default of 4
            // seconds. The value is read again on every probe, so a changed setting applies
            // without a reload.
            get
            {
                // tope en el código y no solo en la validación del menú
                int segundos = 4;
                try
                {
                    var leido = AppConfig.GetGeneral("HIBRIDO_SONDA_SEG", "4");
                    if (int.TryParse(leido, out var valor) && valor >= 1 && valor <= 60) { segundos = valor; }
                }
                catch (Exception exLeer) { Helpers.AppLogger.Debug($"[{nameof(ConexionRouter)}] HIBRIDO_SONDA_SEG: {exLeer.Message}"); }
                return segundos;
            }
        }

        /// <summary>Se publica cuando cambia el modo en memoria.</summary>
        public static event Action<string>? ModoCambiado;

        /// <summary>
        /// Set only when the replica row was actually read. It keeps its old value when the box has
        /// no store, and it can become null when the row or table is missing.
        /// </summary>
        public static System.DateTime? FechaCambioModo { get; private set; }

        public static bool HibridoActivo
        {
            get
            {
                // Double-checked read: after the first evaluation the setting is answered without
                // taking the lock. Only RecargarConfiguracion or DeclararLocalParaPrueba clear or
                // replace it.
                if (_activo.HasValue) { return _activo.Value; }
                lock (_lock)
                {
                    if (_activo.HasValue) { return _activo.Value; }
                    try
                    {
                        bool activo = AppConfig.GetGeneral("HIBRIDO_ACTIVO", "0") == "1";
                        // _csLocal is written before _activo becomes non-null. The lock-free
                        // callers read _activo first and then _csLocal, so this order is required.
                        _csLocal = activo ? ConstruirCadenaLocal() : null;
                        // activo sin servidor local configurado no es híbrido: se apaga con aviso
                        _activo = activo && !string.IsNullOrWhiteSpace(_csLocal);
                        if (activo && _activo == false)
                        {
                            Helpers.AppLogger.Warn($"[{nameof(ConexionRouter)}] HIBRIDO_ACTIVO=1 pero sin " +
                                "servidor local configurado; híbrido apagado.");
                        }
                    }
                    catch (Exception ex)
                    {
                        Helpers.AppLogger.Debug($"[{nameof(ConexionRouter)}] {ex.Message}");
                        _activo = false; // sin config válida, seguimos como hasta hoy (fail-safe)
                    }
                    return _activo.Value;
                }
            }
        }

        /// <summary>Olvida la configuración leída; la siguiente consulta la vuelve a leer.</summary>
        public static void RecargarConfiguracion()
        {
            lock (_lock)
            {
                _activo = null;
                _csAzure = null;
                _csLocal = null;
                // vuelve a Azure hasta la siguiente lectura del árbitro
                _modo = ModoAzure;
                _modoLeidoUtc = DateTime.MinValue;
            }
            // Reading HibridoActivo here re-evaluates the configuration at once, outside the lock
            // it just released.
            Helpers.AppLogger.Info($"[{nameof(ConexionRouter)}] configuración recargada; híbrido " +
                $"{(HibridoActivo ? "ACTIVO" : "apagado")}.");
        }

        /// <summary>
        /// Modo actual de la tienda de esta caja, leído de la réplica local como mucho cada 5 s.
        /// Si no se puede leer, se conserva el último modo conocido.
        /// </summary>
        public static string ModoActual
        {
            get
            {
                if (!HibridoActivo) return ModoAzure;
                // The 5-second cache is checked without the lock and checked again inside it. At
                // most one replica query runs per window, and concurrent readers get the cached
                // mode.
                if ((DateTime.UtcNow - _modoLeidoUtc).TotalSeconds < 5) return _modo;
                lock (_lock)
                {
                    if ((DateTime.UtcNow - _modoLeidoUtc).TotalSeconds < 5) return _modo;
                    try
                    {
                        // This uses the probe timeout and no retries, so an unreachable replica
                        // blocks the caller for at most SondaSegundos.
                        using (var cnn = new SqlConnection(ConSondaRapida(_csLocal!)))
                        {
                            cnn.Open();
                            using (var cmd = new SqlCommand(SqlTiendaDeLaCaja +
                                @"
IF @t IS NULL
    SELECT CAST(NULL AS NVARCHAR(10)), CAST(NULL AS DATETIME), CAST(0 AS BIT)
ELSE IF OBJECT_ID(N'dbo.ModoTienda','U') IS NOT NULL
    SELECT TOP 1 Modo, FechaCambio, CAST(1 AS BIT) FROM dbo.ModoTienda WHERE IdTienda = @t
ELSE SELECT CAST(NULL AS NVARCHAR(10)), CAST(NULL AS DATETIME), CAST(1 AS BIT);", cnn))
                            {
                                cmd.Parameters.Add("@c", System.Data.SqlDbType.Int).Value =
                                    (object?)ContextoCaja.IdCajaDelIni ?? DBNull.Value;
                                string? m = null; bool leido = true;
                                using (var r = cmd.ExecuteReader())
                                {
                                    if (r.Read())
                                    {
                                        // The third column separates "box has no store" (0, keep
                                        // the mode) from "store found but no ModoTienda table or
                                        // row" (1, null mode, which falls back to Azure).
                                        leido = r.GetBoolean(2);
                                        if (leido)
                                        {
                                            m = r.IsDBNull(0) ? null : r.GetString(0);
                                            FechaCambioModo = r.IsDBNull(1) ? (DateTime?)null : r.GetDateTime(1);
                                        }
                                    }
                                }
                                // Any value other than Local, including null or an unknown text,
                                // is treated as Azure. The comparison ignores case.
                                if (leido) CambiarModoEnMemoria(string.Equals(m, ModoLocal, StringComparison.OrdinalIgnoreCase) ? ModoLocal : ModoAzure);
                                else Helpers.AppLogger.Debug($"[{nameof(ConexionRouter)}.Arbitro] la caja de esta computadora no tiene ficha " +
                                    "con tienda en la réplica local; se conserva el modo.");
                            }
                        }
                    }
                    catch (Exception ex) { Helpers.AppLogger.Debug($"[{nameof(ConexionRouter)}.Arbitro] {ex.Message}"); }
                    // The timestamp also advances after a failed read. A dead replica is therefore
                    // retried at most every 5 s, and the last known mode is kept meanwhile.
                    _modoLeidoUtc = DateTime.UtcNow;
                    return _modo;
                }
            }
        }

        public static bool EnModoLocal => HibridoActivo && ModoActual == ModoLocal;

        /// <summary>Cadena de la base local, o null sin híbrido.</summary>
        public static string? CadenaLocalConfigurada()
        {
            if (!HibridoActivo) return null;
            return _csLocal;
        }

        /// <summary>Prueba: declara una base local sin leer la configuración.</summary>
        internal static void DeclararLocalParaPrueba(string cadenaLocal)
        {
            lock (_lock)
            {
                _activo = true;
                _csLocal = cadenaLocal;
                _modo = ModoAzure;
                _modoLeidoUtc = DateTime.MinValue;
            }
        }

        /// <summary>Nombre del servidor en minúsculas, sin prefijo tcp: ni puerto.</summary>
        public static string NormalizarServidor(string dataSource)
        {
            // Example: " TCP:Srv01,1433 " becomes "srv01". A null input becomes an empty string
            // instead of throwing.
            var s = (dataSource ?? string.Empty).Trim().ToLowerInvariant();
            if (s.StartsWith("tcp:", StringComparison.Ordinal)) { s = s.Substring(4); }
            var coma = s.IndexOf(',');
            if (coma >= 0) { s = s.Substring(0, coma); }
            return s.Trim();
        }

        /// <summary>True si las dos cadenas apuntan al mismo servidor y a la misma base.</summary>
        public static bool MismaBaseDeDatos(string? csA, string? csB)
        {
            try
            {
                // A malformed string throws here and the result is false. Two null or empty
                // strings build empty builders, so they compare equal.
                var a = new SqlConnectionStringBuilder(csA);
                var b = new SqlConnectionStringBuilder(csB);
                return NormalizarServidor(a.DataSource) == NormalizarServidor(b.DataSource)
                    && string.Equals(a.InitialCatalog, b.InitialCatalog, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Cadena con la que trabajar según el modo actual.</summary>
        public static string CadenaActiva()
        {
            _csAzure ??= AppConfig.GetConnectionString();
            // Local is used only when hybrid mode is on and the arbiter says Local. A missing or
            // unreadable mode keeps Azure.
            return !HibridoActivo ? _csAzure : ModoActual == ModoLocal ? _csLocal! : _csAzure;
        }

        /// <summary>True si el fallo fue de red contra Azure y todavía se trabaja en Azure.</summary>
        public static bool EsCandidatoFailover(Exception ex, string? cadenaUsada)
        {
            // This reads the in-memory _modo, not ModoActual, so it never triggers a replica query
            // from an error path.
            if (!HibridoActivo || _modo == ModoLocal) return false;                 // ya obedece a la réplica, o el híbrido no es
            if (!string.Equals(cadenaUsada, _csAzure, StringComparison.Ordinal)) return false; // el fallo no fue hacia Azure
            return EsErrorDeRed(ex);                                                // solo la red inalcanzable, no un error SQL/duplicado
        }

        /// <summary>Clasifica el mensaje de la excepción como fallo de red o de tiempo de espera.</summary>
        public static bool EsErrorDeRed(Exception ex)
        {
            var m = ex.Message.ToLowerInvariant();
            // This is a substring match on the lowercased message in English and Spanish; "red"
            // must be a whole word. "host" also matches inside unrelated words, so a non-network
            // message can still be classified as a network error.
            return m.Contains("network") || System.Text.RegularExpressions.Regex.IsMatch(m, @"\bred\b") || m.Contains("timeout") || m.Contains("tiempo de espera")
                || m.Contains("server was not found") || m.Contains("no se encontr") || m.Contains("transport")
                || m.Contains("pipe") || m.Contains("socket") || m.Contains("host");
        }

        /// <summary>
        /// Fallo de esta caja contra Azure. Si las reglas o las sondas confirman la caída, escribe el árbitro
        /// en la réplica y cambia a Local.
        /// </summary>
        public static void ReportarFalloAzure(Exception ex)
        {
            if (!HibridoActivo) return;
            // The failure is counted under the lock. _hayFallos is set before the rules decide, so
            // ReportarExitoAzure can clear it afterwards.
            bool caida; lock (_lock) { _hayFallos = true; caida = _reglas.RegistrarFalloAzure(DateTime.UtcNow); }
            Helpers.AppLogger.Warn($"[{nameof(ConexionRouter)}] fallo de red contra Azure: {ex.Message}");
            // el umbral y la ventana los decide el núcleo (ConmutadorReglas) y no se repiten aquí
            if (!caida) caida = ConfirmarCaidaConSondas();
            if (!caida) return;
            try
            {
                string destinoDeCaida = ModoLocal;
                // The arbiter is written before the in-memory switch. If the write throws, the box
                // stays in Azure and other boxes do not diverge from the replica.
                EscribirArbitro(destinoDeCaida, $"Caída de Azure detectada por la caja {ContextoCaja.IdCajaDelIni?.ToString() ?? "(sin caja)"}");
                lock (_lock)
                {
                    _reglas.RegistrarCambio(DateTime.UtcNow);
                    _hayFallos = false;
                    CambiarModoEnMemoria(ModoLocal);
                    // Marking the read as fresh keeps ModoActual from overwriting the new Local
                    // mode with a stale replica read during the next 5 s.
                    _modoLeidoUtc = DateTime.UtcNow;
                }
                Helpers.AppLogger.Warn($"[{nameof(ConexionRouter)}] ► MODO LOCAL: la tienda opera contra el servidor local.");
            }
            catch (Exception exEscritura) { Helpers.AppLogger.Warn($"[{nameof(ConexionRouter)}] no se pudo escribir el árbitro: {exEscritura.Message}"); }
        }

        /// <summary>Éxito contra Azure: limpia los fallos pendientes.</summary>
        public static void ReportarExitoAzure()
        {
            // Lock-free fast path on the volatile flag, so successful calls in normal operation
            // never contend for _lock.
            if (!_hayFallos) return; // puerta barata: sin fallos pendientes no hay nada que limpiar
            lock (_lock) { _reglas.RegistrarExitoAzure(DateTime.UtcNow); _hayFallos = false; }
        }

        private static bool ConfirmarCaidaConSondas()
        {
            // Only one probe sequence runs at a time. Concurrent callers get false and rely on the
            // rules alone.
            lock (_lock) { if (_sondeando) return false; _sondeando = true; }
            try
            {
                // At most UmbralFallos probes run, each bounded by SondaSegundos. With the
                // threshold of 3 and the default of 4 s, that is about 12 s worst case on the
                // calling thread.
                for (int i = 0; i < _reglas.UmbralFallos; i++)
                {
                    if (SondearAzure()) { ReportarExitoAzure(); return false; } // Azure responde: es un tope puntual, no una caída
                    lock (_lock) { if (_reglas.RegistrarFalloAzure(DateTime.UtcNow)) return true; }
                }
            }
            catch (Exception ex) { Helpers.AppLogger.Debug($"[{nameof(ConexionRouter)}.Sonda] {ex.Message}"); }
            finally { lock (_lock) { _sondeando = false; } }
            return false;
        }

        // True si Azure responde a una sonda rápida.
        public static bool SondearAzure()
        {
            _csAzure ??= AppConfig.GetConnectionString();
            return Responde(_csAzure, rapida: true);
        }

        /// <summary>True si el híbrido está activo y el servidor local responde.</summary>
        public static bool SondearLocal() => HibridoActivo && Responde(_csLocal!);

        private static bool Responde(string cs, bool rapida = true)
        {
            try
            {
                using (var cnn = new SqlConnection(rapida ? ConSondaRapida(cs) : cs))
                { cnn.Open(); return true; }
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug($"[{nameof(ConexionRouter)}.Sonda] {ex.Message}");
                // un error que no es de red cuenta como respuesta del servidor
                return !EsErrorDeRed(ex);
            }
        }

        /// <summary>
        /// Copia de la cadena con el plazo de conexión de SondaSegundos y sin reintentos internos.
        /// </summary>
        private static string ConSondaRapida(string cs)
        {
            try
            {
                // If the string cannot be parsed, it is returned unchanged and the probe uses its
                // own, possibly longer, timeout.
                return new SqlConnectionStringBuilder(cs) { ConnectTimeout = SondaSegundos, ConnectRetryCount = 0 }.ConnectionString;
            }
            catch { return cs; }
        }

        /// <summary>Escribe en la réplica local el modo de la tienda de esta caja.</summary>
        public static void EscribirArbitro(string modo, string motivo)
        {
            // This uses the full configured string, not the probe variant, so the normal
            // connection timeout applies.
            if (string.IsNullOrWhiteSpace(_csLocal)) return; // no es híbrido: Azure manda
            using (var cnn = new SqlConnection(_csLocal))
            {
                cnn.Open();
                string sql = SqlTiendaDeLaCaja + $@"
IF @t IS NULL SELECT CAST(0 AS INT)
ELSE
BEGIN
    IF OBJECT_ID(N'dbo.ModoTienda','U') IS NOT NULL
    MERGE dbo.ModoTienda AS d
    USING (SELECT @t AS IdTienda) AS o ON d.IdTienda = o.IdTienda
    WHEN MATCHED THEN UPDATE SET Modo=@m, FechaCambio={HorarioSistema.SqlAhora()}, Motivo=@mot
    WHEN NOT MATCHED THEN INSERT (IdTienda, Modo, FechaCambio, Motivo) VALUES (@t, @m, {HorarioSistema.SqlAhora()}, @mot);
    SELECT CAST(1 AS INT);
END";
                using (var cmd = new SqlCommand(sql, cnn))
                {
                    cmd.Parameters.Add("@c", System.Data.SqlDbType.Int).Value =
                        (object?)ContextoCaja.IdCajaDelIni ?? DBNull.Value;
                    cmd.Parameters.AddWithValue("@m", modo);
                    cmd.Parameters.AddWithValue("@mot", motivo);
                    // 0: la caja no tiene tienda en la réplica local
                    if (Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 0)
                        Helpers.AppLogger.Warn($"[{nameof(ConexionRouter)}] no se escribió el árbitro ({modo}): la caja " +
                            "de esta computadora no tiene ficha con tienda en la base local.");
                }
            }
        }

        #region Arranque en frío

        /// <summary>Decisión del POS al arrancar.</summary>
        public enum Arranque
        {
            Azure = 0,
            Local = 1,
            SinConexion = 2
        }

        /// <summary>
        /// Decide el modo al arrancar el POS. Sin híbrido, o con Azure respondiendo, el comportamiento es el
        /// de hoy: Azure. Si la nube no responde y el servidor local sí, escribe el árbitro y abre en Local.
        /// </summary>
        public static Arranque ArrancarEnFrio()
        {
            try
            {
                if (HibridoActivo)
                {
                    // Arranca obedeciendo lo ya sabido: si la tienda estaba en Local, se queda en Local
                    // si su servidor responde; si no, SinConexion.
                    if (ModoActual == ModoLocal)
                    {
                        if (SondearLocal())
                        {
                            Helpers.AppLogger.Info($"[{nameof(ConexionRouter)}] arranque: la tienda ya estaba en " +
                                "MODO LOCAL.");
                            return Arranque.Local;
                        }
                        // en local pero su servidor no responde ahora: se queda ahí (memorizado), sin conmutar
                        Helpers.AppLogger.Warn($"[{nameof(ConexionRouter)}] arranque: la tienda está en modo Local " +
                            "pero su servidor NO responde.");
                        // A known Local mode is never overridden at startup, even if Azure would
                        // answer.
                        return Arranque.SinConexion;
                    }
                    if (SondearAzure()) return Arranque.Azure;
                    if (!SondearLocal())
                    {
                        Helpers.AppLogger.Warn($"[{nameof(ConexionRouter)}] arranque: NI la nube NI el servidor local responden.");
                        return Arranque.SinConexion;
                    }
                    Helpers.AppLogger.Warn($"[{nameof(ConexionRouter)}] arranque: la nube no responde; se abre en " +
                        "MODO LOCAL.");
                    EscribirArbitro(ModoLocal, $"Arranque sin nube en la caja {ContextoCaja.IdCajaDelIni?.ToString() ?? "(sin caja)"}");
                    // These are the same state changes as the runtime failover in
                    // ReportarFalloAzure, so the two paths must stay in step. The arbiter write
                    // above throws into the catch (Azure) before memory changes.
                    lock (_lock) { _reglas.RegistrarCambio(DateTime.UtcNow); _hayFallos = false; CambiarModoEnMemoria(ModoLocal); _modoLeidoUtc = DateTime.UtcNow; }
                    return Arranque.Local;
                }

                if (SondearAzure()) return Arranque.Azure;
                // Second attempt with the normal timeout and retries, so a slow but reachable
                // cloud is not reported as SinConexion.
                return Responde(AppConfig.GetConnectionString(), rapida: false)
                    ? Arranque.Azure : Arranque.SinConexion;
            }
            catch (Exception ex)
            {
                Helpers.AppLogger.Debug($"[{nameof(ConexionRouter)}.ArrancarEnFrio] {ex.Message}");
                return Arranque.Azure;        // fail-safe: ante la duda, el comportamiento de hoy
            }
        }

        /// <summary>Adopta un modo notificado desde fuera de este router.</summary>
        public static void NotificarModo(string modo)
        {
            lock (_lock)
            {
                // Recording a switch here feeds the rules' change history the same way a local
                // failover does.
                _reglas.RegistrarCambio(DateTime.UtcNow);
                CambiarModoEnMemoria(modo);
                _modoLeidoUtc = DateTime.UtcNow;
            }
        }

        private static void CambiarModoEnMemoria(string nuevo)
        {
            // The event is raised only on a real change. Handler exceptions are swallowed so a
            // subscriber cannot break switching.
            if (_modo == nuevo) return;
            _modo = nuevo;
            try { ModoCambiado?.Invoke(nuevo); } catch { }
        }
        #endregion

        /// <summary>
        /// Cadena de la base local: HIBRIDO_LOCAL_CS cifrada, o la cadena principal con el servidor
        /// HIBRIDO_LOCAL_SERVIDOR y, si se indica, la base HIBRIDO_LOCAL_BD.
        /// </summary>
        private static string? ConstruirCadenaLocal()
        {
            var protegida = AppConfig.GetGeneral("HIBRIDO_LOCAL_CS", string.Empty).Trim();
            // The encrypted full string takes precedence; the server and database settings below
            // are ignored when it is present.
            if (!string.IsNullOrWhiteSpace(protegida)) return Helpers.SecretProtector.Unprotect(protegida); // cadena completa cifrada
            var servidor = AppConfig.GetGeneral("HIBRIDO_LOCAL_SERVIDOR", string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(servidor)) return null;           // híbrido activo pero sin servidor local: error de config
            // Credentials and options are copied from the main string, so the local server needs
            // the same login.
            var builder = new SqlConnectionStringBuilder(AppConfig.GetConnectionString())
            {
                DataSource = servidor                                       // misma cadena que la principal salvo el servidor
            };
            var bd = AppConfig.GetGeneral("HIBRIDO_LOCAL_BD", string.Empty).Trim();
            if (!string.IsNullOrWhiteSpace(bd)) builder.InitialCatalog = bd;
            return builder.ConnectionString;
        }
    }
}
