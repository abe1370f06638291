/*
 * Keeps this computer's register (caja) context. It reads the register id from the INI file, looks
 * up that register's record in the database and caches the resolved result, with Actual as the
 * entry point. Concurrent callers share one resolution guarded by _sync and a generation counter,
 * so an Invalidar after any change discards results still in flight. A thread-static flag lets
 * reentrant calls fall back to an INI-only result instead of waiting on themselves. Writes to the
 * INI and the database are serialized by _escritura, logged to dbo.AuditLog in the same
 * transaction, and the in-memory INI values are restored when saving the file fails.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Threading;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Configuracion;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Configuracion
{
    internal static class ContextoCaja
    {
        /// <summary>
        /// INI section that holds the old IdTienda and IdAlmacen keys and may hold a shared
        /// register id; the register id itself is read from the section SeccionCaja picks, which
        /// may be another one.
        /// </summary>
        internal const string Seccion = "General";
        internal const string ClaveCaja = "IdCaja";
        internal const string ClaveTiendaVieja = "IdTienda";
        internal const string ClaveAlmacenVieja = "IdAlmacen";

        /// <summary>
        /// Action names written to dbo.AuditLog for a register change and for a mismatch between
        /// the old INI keys and the register record.
        /// </summary>
        internal const string AccionCambioCaja = "CambioCajaComputadora";
        internal const string AccionDiferenciaIni = "DiferenciaIniCaja";

        /// <summary>
        /// How long a non-usable result stays cached before Actual or Para resolve again; usable
        /// results never expire on time, only through Invalidar.
        /// </summary>
        internal const long VentanaSinBaseMs = 15000;

        /// <summary>
        /// _sync guards _actual, _vence, _generacion, _enCurso and _porCaja, and waiting threads
        /// park on it; _escritura serializes writes to the INI and the register record. Both are
        /// Monitor locks, so nested acquisition on one thread, as from GuardarCaja into
        /// ConciliarIniViejo, does not block.
        /// </summary>
        private static readonly object _sync = new object();
        private static readonly object _escritura = new object();

        /// <summary>
        /// _vence is a TickCount64 deadline; _generacion grows on each Invalidar so a resolution
        /// started earlier is not stored; _enCurso is true while one thread resolves for everyone.
        /// </summary>
        private static ResultadoContextoCaja _actual;
        private static long _vence;
        private static long _generacion;
        private static bool _enCurso;
        /// <summary>
        /// Each flag is set to 1 the first time its warning is logged, so each warning appears once
        /// per process.
        /// </summary>
        private static int _avisoLectura;
        private static int _avisoFicha;
        private static int _avisoAutocompletadoLocal;

        /// <summary>
        /// Per-register cache for Para, keyed by register id, using the same deadline rule as
        /// _actual; Invalidar clears it.
        /// </summary>
        private static readonly Dictionary<int, (ResultadoContextoCaja Res, long Vence)> _porCaja
            = new Dictionary<int, (ResultadoContextoCaja, long)>();

        /// <summary>
        /// True while this thread is inside a resolution; nested calls from the same thread then
        /// return the INI-only result instead of waiting on the _enCurso flag they themselves set.
        /// </summary>
        [ThreadStatic]
        private static bool _resolviendo;

        /// <summary>
        /// Replaceable source of the INI file, called again on each use.
        /// </summary>
        internal static Func<IniFile> FuenteIni = delegate { return AppConfig.Ini; };
        /// <summary>
        /// Written by MarcarReinicioPendiente and read without _sync, so every access goes through
        /// Volatile.
        /// </summary>
        private static ResultadoContextoCaja _reinicioPendiente;

        /// <summary>
        /// Never waits: while another thread resolves, it returns the last cached result or an
        /// INI-only one.
        /// </summary>
        public static ResultadoContextoCaja Actual()
        {
            return Actual(0);
        }

        /// <summary>
        /// Waits for an in-flight resolution for up to the given milliseconds, 30 s by default,
        /// before falling back as Actual does.
        /// </summary>
        internal static ResultadoContextoCaja ActualDefinitivo(int esperaMaximaMs = 30000)
        {
            return Actual(esperaMaximaMs);
        }

        private static ResultadoContextoCaja Actual(int esperaMs)
        {
            // Deadline for waiting; with esperaMs 0 it is now, so the first wait check returns at
            // once.
            long tope = Environment.TickCount64 + Math.Max(0, esperaMs);
            long generacion;
            lock (_sync)
            {
                while (true)
                {
                    // A cached result is returned while its deadline holds; a usable one has
                    // long.MaxValue and stays until Invalidar sets _vence to 0.
                    if (_actual != null && Environment.TickCount64 < _vence) return _actual;
                    if (_resolviendo) return ContextoCajaRegla.Resolver(LeerCajaIni(), false, null);
                    if (!_enCurso) break;
                    long espera = tope - Environment.TickCount64;
                    // Timed out while another thread resolves: return the stale result if there is
                    // one, otherwise parse the INI alone.
                    if (espera <= 0) return _actual ?? ContextoCajaRegla.Resolver(LeerCajaIni(), false, null);
                    // Clamped to the int range because Monitor.Wait takes int milliseconds;
                    // PulseAll at the end of a resolution wakes the loop to recheck.
                    Monitor.Wait(_sync, (int)Math.Min(espera, int.MaxValue));
                }
                // This thread now resolves and others wait or fall back; the generation is
                // captured to detect an Invalidar during the work.
                _enCurso = true;
                generacion = _generacion;
            }

            ResultadoContextoCaja fresco = null;
            // The INI-only result is computed first so that, if ResolverDesdeLaApp throws, the
            // catch still leaves a value to cache and return.
            fresco = ContextoCajaRegla.Resolver(LeerCajaIni(), false, null);

            _resolviendo = true;
            try
            {
                fresco = ResolverDesdeLaApp();
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[ContextoCaja] " + ex.Message);
            }
            finally
            {
                _resolviendo = false;
                lock (_sync)
                {
                    _enCurso = false;
                    // If an Invalidar changed the generation meanwhile, the result still goes to
                    // this caller but is not cached, so the next call resolves again.
                    if (generacion == _generacion)
                    {
                        _actual = fresco;
                        _vence = Vence(fresco);
                    }
                    // Wakes the waiting threads whether or not the result was stored.
                    Monitor.PulseAll(_sync);
                }
            }
            return fresco;
        }

        /// <summary>
        /// Forces the next Actual and Para to resolve again: _vence 0 expires the current result,
        /// and the generation bump stops in-flight resolutions from storing theirs.
        /// </summary>
        public static void Invalidar()
        {
            lock (_sync)
            {
                _vence = 0;
                _generacion++;
                _porCaja.Clear();
            }
        }

        /// <summary>
        /// Clears both caches, optionally copies the INI to the new register, then reloads
        /// HoraCajaInstantanea. Returns its warning text when the reload fails, otherwise null;
        /// failures of the first two steps are only logged.
        /// </summary>
        internal static string TrasCambiarCaja(bool copiarIni)
        {
            Invalidar();
            try { ConfigCache.InvalidateAll(); }
            catch (Exception ex) { AppLogger.Warn("[ContextoCaja] no se vació el caché de configuración", ex); }

            if (copiarIni)
            {
                try { MigracionIniService.MigrarSiFalta(); }
                catch (Exception ex) { AppLogger.Warn("[ContextoCaja] no se copió el conexion.ini a la caja nueva", ex); }
            }

            string aviso;
            if (!HoraCajaInstantanea.IntentarRecargar(out aviso)) return aviso;

            return null;
        }

        /// <summary>
        /// Returns true only when it redid TrasCambiarCaja because HoraCajaInstantanea was loaded
        /// for a different register than the one now resolved as usable; any exception yields
        /// false.
        /// </summary>
        internal static bool CompletarArranque(bool copiarIni)
        {
            try
            {
                ResultadoContextoCaja r = Actual();
                if (r.Estado != EstadoCaja.Usable || !r.IdCaja.HasValue) return false;

                int caja = r.IdCaja.Value;
                // Already loaded for this register, so there is nothing to redo.
                if (HoraCajaInstantanea.LeidaParaCaja == caja) return false;

                AppLogger.Warn("[ContextoCaja] la hora de esta caja se leyó al arrancar sin la caja " + caja
                    + " resuelta; se vuelve a leer con ella.");

                string aviso = TrasCambiarCaja(copiarIni);
                if (aviso != null) AppLogger.Warn("[ContextoCaja] " + aviso);
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[ContextoCaja] no se pudo completar el arranque con la caja resuelta: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stores the pending-restart result that ContextoCajaRegla builds for the new register;
        /// the volatile write makes it visible to other threads.
        /// </summary>
        internal static void MarcarReinicioPendiente(int? idCajaNueva, string causa)
        {
            Volatile.Write(ref _reinicioPendiente, ContextoCajaRegla.ReinicioPendiente(idCajaNueva));
            AppLogger.Warn("[ContextoCaja] reinicio pendiente: " + causa
                + ". Hasta reiniciar IxriZo no se registran operaciones con la caja de la sesión.");
        }

        internal static void OlvidarReinicioPendienteParaPrueba()
        {
            Volatile.Write(ref _reinicioPendiente, null);
        }

        internal static ResultadoContextoCaja ReinicioPendiente
        {
            get { return Volatile.Read(ref _reinicioPendiente); }
        }

        /// <summary>
        /// Each of these properties calls Actual, so while a resolution is in flight elsewhere they
        /// may reflect the INI-only result; the ids are null unless the state is Usable.
        /// </summary>
        public static bool Usable { get { return Actual().Estado == EstadoCaja.Usable; } }

        public static int? IdCaja { get { return UsableONull(Actual())?.IdCaja; } }

        public static int? IdTienda { get { return UsableONull(Actual())?.IdTienda; } }

        public static int? IdAlmacen { get { return UsableONull(Actual())?.IdAlmacen; } }

        /// <summary>
        /// Uses Program.ContextoEfectivo rather than Actual and throws CajaNoUsableException with
        /// the reason when the state is not Usable; the three required-id properties below read
        /// .Value from its result.
        /// </summary>
        internal static ResultadoContextoCaja EfectivoRequerido()
        {
            ResultadoContextoCaja r = Program.ContextoEfectivo();
            if (r.Estado != EstadoCaja.Usable) throw new CajaNoUsableException(r.Motivo);
            return r;
        }

        internal static int IdCajaRequerida { get { return EfectivoRequerido().IdCaja.Value; } }

        internal static int IdTiendaRequerida { get { return EfectivoRequerido().IdTienda.Value; } }

        internal static int IdAlmacenRequerido { get { return EfectivoRequerido().IdAlmacen.Value; } }

        /// <summary>
        /// Returns the effective context when it is usable; otherwise it logs, shows a warning and
        /// returns null, and callers stop the operation on null. An exception from ContextoEfectivo
        /// becomes the result Resolver gives for no INI value, with the exception message as
        /// Motivo.
        /// </summary>
        internal static ResultadoContextoCaja EfectivoOAvisar(System.Windows.Forms.IWin32Window owner,
            string textoParaCliente = null)
        {
            ResultadoContextoCaja r;
            try { r = Program.ContextoEfectivo(); }
            catch (Exception ex) { r = ContextoCajaRegla.Resolver(null, false, null) with { Motivo = ex.Message }; }

            if (r.Estado == EstadoCaja.Usable) return r;

            AppLogger.Warn("[ContextoCaja] operación detenida: caja " + r.Estado + ". " + r.Motivo);
            try
            {
                // A text for the customer replaces the reason; otherwise the title says whether
                // the effective register belongs to the cashier, and a failure to tell counts as
                // not.
                if (textoParaCliente != null) Avisador(owner, textoParaCliente, "Aviso");
                else Avisador(owner, r.Motivo, EsDelCajeroSeguro() ? "Caja del cajero" : "Caja de esta computadora");
            }
            catch (Exception ex) { AppLogger.Debug("[ContextoCaja.Avisar] " + ex.Message); }
            return null;
        }

        /// <summary>
        /// Replaceable warning display, by default an OK-only warning box; failures while showing
        /// it are logged at debug level by the caller.
        /// </summary>
        internal static Action<System.Windows.Forms.IWin32Window, string, string> Avisador =
            delegate(System.Windows.Forms.IWin32Window owner, string texto, string titulo)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(owner, texto, titulo,
                    System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
            };

        /// <summary>
        /// Register id as written in the INI, or null. NumberStyles.None admits only digits after
        /// Trim: "12" gives 12, "-3" and "1,000" fail to parse, and "0" fails the &gt; 0 test.
        /// </summary>
        internal static int? IdCajaDelIni
        {
            get
            {
                int caja;
                return int.TryParse((LeerCajaIni() ?? string.Empty).Trim(),
                               System.Globalization.NumberStyles.None,
                               System.Globalization.CultureInfo.InvariantCulture,
                               out caja)
                       && caja > 0 ? (int?)caja : null;
            }
        }

        /// <summary>
        /// Resolves any register id against its record, reusing Actual's result when it is the same
        /// register and _porCaja otherwise; ids that are not positive are never looked up.
        /// </summary>
        public static ResultadoContextoCaja Para(int idCaja)
        {
            if (idCaja <= 0) return ContextoCajaRegla.Resolver(null, false, null);

            ResultadoContextoCaja actual = Actual();
            // A current result in state AlmacenDeOtraTienda is not reused here, and the register
            // is resolved on its own.
            if (actual.IdCaja == idCaja && actual.Estado != EstadoCaja.AlmacenDeOtraTienda) return actual;

            string texto = idCaja.ToString(System.Globalization.CultureInfo.InvariantCulture);

            long generacion;
            lock (_sync)
            {
                (ResultadoContextoCaja res, long vence) cache;
                if (_porCaja.TryGetValue(idCaja, out cache) && Environment.TickCount64 < cache.vence)
                    return cache.res;
                // Same reentrancy rule as in Actual: inside a resolution on this thread, only
                // parse.
                if (_resolviendo) return ContextoCajaRegla.Resolver(texto, false, null);
                generacion = _generacion;
            }

            // This fallback is kept if the database cannot be tried or the lookup throws.
            ResultadoContextoCaja fresco = ContextoCajaRegla.Resolver(texto, false, null);
            _resolviendo = true;
            try
            {
                // Reads the record only when a connection is configured and ConfigCaja reports no
                // current outage; ConConexion turns connection and read failures into results.
                if (PuedeIntentarBase())
                    fresco = ConConexion(cnn => ResolverFicha(cnn, null, texto), texto);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[ContextoCaja] caja " + idCaja + ": " + ex.Message);
            }
            finally { _resolviendo = false; }

            lock (_sync)
            {
                // Cached only if no Invalidar happened meanwhile, with the deadline taken from
                // Vence.
                if (generacion == _generacion) _porCaja[idCaja] = (fresco, Vence(fresco));
            }
            return fresco;
        }

        /// <summary>
        /// Uses the default connection and the current user's id, which may be null.
        /// </summary>
        public static void GuardarCaja(int idCaja, string quien)
        {
            GuardarCaja(idCaja, quien, null, Program.UsuarioActual?.IdUsuario);
        }

        /// <summary>
        /// Validates and writes the register in one transaction under _escritura, then invalidates
        /// the caches. If GuardarCajaEn throws, Commit is skipped and disposing the transaction
        /// rolls back the audit row.
        /// </summary>
        public static void GuardarCaja(int idCaja, string quien, string cadenaConexion, int? idUsuario)
        {
            lock (_escritura)
            {
                using (SqlConnection cnn = string.IsNullOrWhiteSpace(cadenaConexion)
                           ? SqlConnectionFactory.OpenNew()
                           : AbrirCadena(cadenaConexion))
                using (SqlTransaction tx = cnn.BeginTransaction())
                {
                    GuardarCajaEn(FuenteIni(), cnn, tx, idCaja, quien, Environment.MachineName, idUsuario);
                    tx.Commit();
                }
            }
            Invalidar();
        }

        /// <summary>
        /// Opens a connection from an explicit string and disposes it when Open throws, so the
        /// caller only ever receives an open connection.
        /// </summary>
        private static SqlConnection AbrirCadena(string cadena)
        {
            SqlConnection cnn = new SqlConnection(cadena);
            try { cnn.Open(); return cnn; }
            catch { cnn.Dispose(); throw; }
        }

        /// <summary>
        /// Any exception while reading Program.CajaEfectivaEsDelCajero is taken as false.
        /// </summary>
        private static bool EsDelCajeroSeguro()
        {
            try { return Program.CajaEfectivaEsDelCajero; }
            catch { return false; }
        }

        /// <summary>
        /// A usable result never expires. Any other result expires 15000 ms from now: with
        /// TickCount64 at 1000, the deadline is 16000.
        /// </summary>
        private static long Vence(ResultadoContextoCaja r)
        {
            return r.Estado == EstadoCaja.Usable ? long.MaxValue : Environment.TickCount64 + VentanaSinBaseMs;
        }

        /// <summary>
        /// Returns null when the catalog has no such register; fallo reports a failed lookup, which
        /// callers keep apart from not found.
        /// </summary>
        internal static FichaCaja LeerFicha(SqlConnection cnn, SqlTransaction tx, int idCaja, out bool fallo)
        {
            Cajas.CajaDelCatalogo c = Cajas.CatalogoCajas.Buscar(cnn, tx, idCaja, out fallo);
            if (c == null) return null;
            return new FichaCaja(c.IdCaja, c.IdTienda, c.IdAlmacen, c.Activa, c.TiendaDelAlmacen,
                c.PermiteAlmacenOtraTienda);
        }

        /// <summary>
        /// Resolves the register named in the INI against its record, fills empty record fields
        /// from the old INI keys when it can, and reports how those keys compare with the result.
        /// With escribirFicha false the record is not changed and the old keys stay in the INI.
        /// </summary>
        internal static ResultadoContextoCaja ResolverEn(IniFile ini, SqlConnection cnn, SqlTransaction tx,
            string equipo, out DiferenciaIni diferencia, bool escribirFicha = true)
        {
            string cajaIni = ini.Read(SeccionCaja(ini), ClaveCaja, string.Empty);
            ResultadoContextoCaja r = ResolverFicha(cnn, tx, cajaIni);
            bool pendiente;
            r = AutocompletarDesdeIni(ini, cnn, tx, cajaIni, r, equipo, escribirFicha, out pendiente);
            // A simulated record was used, so the keys are only compared; reconciling would remove
            // the keys still needed to complete the record later.
            if (pendiente)
            {
                // The NUL default marks a missing key, which becomes null, apart from a key that
                // is present but empty.
                string t = ini.Read(Seccion, ClaveTiendaVieja, "\0");
                string a = ini.Read(Seccion, ClaveAlmacenVieja, "\0");
                diferencia = ContextoCajaRegla.CompararIniViejo(
                    t == "\0" ? null : t,
                    a == "\0" ? null : a,
                    r);
            }
            else
            {
                diferencia = ConciliarIniViejo(ini, cnn, tx, r, equipo);
            }
            return r;
        }

        /// <summary>
        /// Tries to fill IdTienda and IdAlmacen of a register record from the old INI keys;
        /// pendiente is set when it only simulated the result in memory. Failures are logged and
        /// the prior result returned, except under a caller's transaction, where they propagate.
        /// </summary>
        private static ResultadoContextoCaja AutocompletarDesdeIni(IniFile ini, SqlConnection cnn, SqlTransaction tx,
            string cajaIni, ResultadoContextoCaja r, string equipo, bool escribirFicha, out bool pendiente)
        {
            pendiente = false;
            // Continues only for a register id in state NoExiste or Inactiva; by precedence this
            // reads (neither NoExiste nor Inactiva) or no id.
            if (r.Estado != EstadoCaja.NoExiste && r.Estado != EstadoCaja.Inactiva || r.IdCaja == null) return r;
            int idCaja = r.IdCaja.Value;

            string t = ini.Read(Seccion, ClaveTiendaVieja, "\0");
            string a = ini.Read(Seccion, ClaveAlmacenVieja, "\0");
            string tiendaV = t == "\0" ? null : t;
            string almacenV = a == "\0" ? null : a;
            // Both old keys are blank or missing, so there is nothing to complete.
            if (string.IsNullOrWhiteSpace(tiendaV) && string.IsNullOrWhiteSpace(almacenV)) return r;

            try
            {
                // Column probe for dbo.Cajas: store checks return false when it lacks IdTienda,
                // and warehouse lookups return null without IdAlmacen or a detected warehouses
                // table.
                Cajas.CatalogoCajas.Columnas cols = Cajas.CatalogoCajas.Sondear(cnn, tx);
                FichaCaja cuando = LeerFicha(cnn, tx, idCaja, out bool fallo);
                // Record unreadable or absent: the result is left as it is.
                if (fallo || cuando == null) return r;

                var alm = Cajas.CatalogoCajas.SondearAlmacenes(cnn, tx);
                string tablaAlm = alm.tabla, colIdAlm = alm.colId, colTiendaAlm = alm.colTienda;
                bool TiendaExiste(int tid) { return cols.IdTienda && ContextoCaja.TiendaExiste(cnn, tx, tid); }
                AlmacenDeLaFicha AlmacenDe(int aid)
                {
                    if (!cols.IdAlmacen || tablaAlm == null || colIdAlm == null) return null;
                    return ContextoCaja.AlmacenDe(cnn, tx, tablaAlm, colIdAlm, colTiendaAlm, aid);
                }
                // ContextoCajaRegla decides which of the two values can be filled, using these
                // lookups and the CAJA_ALMACEN_OTRA_TIENDA setting for a given store and this
                // register.
                AutocompletadoFicha ac = ContextoCajaRegla.DecidirAutocompletado(
                    cuando, tiendaV, almacenV, TiendaExiste, AlmacenDe,
                    tid => ContextoCajaRegla.CasillaEncendida(ConfigService.ResolverEnBase(cnn, tx,
                        "CAJA_ALMACEN_OTRA_TIENDA", tid, idCaja)));
                if (!ac.Hay) return r;

                // Connected to the local replica: builds the record as it would look after
                // completion and resolves from that, without writing.
                if (!escribirFicha)
                {
                    pendiente = true;
                    // Filled values win over the record's, and the warehouse's store comes from
                    // the chosen warehouse when one is filled.
                    int? tEf = ac.Tienda ?? cuando.IdTienda;
                    int? aEf = ac.Almacen ?? cuando.IdAlmacen;
                    int? tAlmEf = ac.Almacen.HasValue && tablaAlm != null && colIdAlm != null
                        ? ContextoCaja.AlmacenDe(cnn, tx, tablaAlm, colIdAlm, colTiendaAlm, ac.Almacen.Value)?.IdTienda
                        : cuando.TiendaDelAlmacen;
                    // The cross-store permission holds when the warehouse belongs to a positive
                    // store other than the effective one and the setting is on for that store, or
                    // when the record already allowed it.
                    bool casillaEf = tAlmEf.HasValue && tAlmEf.Value > 0 && tAlmEf != tEf && tEf.HasValue
                        && ContextoCajaRegla.CasillaEncendida(ConfigService.ResolverEnBase(cnn, tx,
                            "CAJA_ALMACEN_OTRA_TIENDA", tEf.Value, idCaja));
                    FichaCaja simulada = cuando with
                    {
                        IdTienda = tEf,
                        IdAlmacen = aEf ?? cuando.IdAlmacen,
                        TiendaDelAlmacen = tAlmEf,
                        PermiteAlmacenOtraTienda = casillaEf || cuando.PermiteAlmacenOtraTienda,
                    };
                    // Logged once per process.
                    if (Interlocked.Exchange(ref _avisoAutocompletadoLocal, 1) == 0)
                        AppLogger.Warn("[ContextoCaja] la caja " + idCaja + " no tiene completa su ficha; sin conexión a la base principal opera con "
                            + "lo del conexion.ini (tienda " + Texto(tiendaV) + ", almacén " + Texto(almacenV)
                            + ") y se completará al volver la conexión.");
                    return ContextoCajaRegla.Resolver(cajaIni, true, simulada);
                }

                // Opens its own transaction only when the caller gave none; the commit, rollback
                // and dispose below apply only to that one.
                SqlTransaction t2 = tx ?? cnn.BeginTransaction();
                try
                {
                    // Test hook that runs inside the transaction before any update.
                    AntesDeCompletarParaPrueba?.Invoke(cnn, t2);

                    bool escrito = false;
                    bool seCompletoLaTienda = false;

                    if (ac.Tienda.HasValue)
                    {
                        int tid = ac.Tienda.Value;
                        // The store fill does not require a matching store; the store id is passed
                        // so it appears on the audit row.
                        bool completoTienda = Completar(cnn, t2, idCaja, ClaveTiendaVieja, tid,
                            false, tid, equipo);
                        escrito |= completoTienda;
                        seCompletoLaTienda = !completoTienda;
                    }

                    if (ac.Almacen.HasValue)
                    {
                        // The warehouse fill requires the record's store to equal the filled store
                        // or the existing one, or to be empty when neither is known.
                        int aid = ac.Almacen.Value;
                        if (!seCompletoLaTienda)
                            escrito |= Completar(cnn, t2, idCaja, ClaveAlmacenVieja, aid, true,
                                ac.Tienda ?? cuando.IdTienda, equipo);
                    }

                    if (tx == null) t2.Commit();
                    if (escrito)
                        AppLogger.Info("[ContextoCaja] la ficha de la caja " + idCaja
                            + " se completó con el conexion.ini de " + equipo + ".");
                }
                catch
                {
                    if (tx == null) { try { t2.Rollback(); } catch { } }
                    throw;
                }
                finally
                {
                    if (tx == null) t2.Dispose();
                }

                // Re-reads the record so the result reflects what the database holds after the
                // updates, whether or not any row changed.
                return ResolverFicha(cnn, tx, cajaIni);
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[ContextoCaja] no se pudo completar la ficha de la caja " + idCaja
                    + " con el conexion.ini: " + ex.Message);
                // Under a caller's transaction the error propagates so the caller can roll back;
                // on its own it returns the unchanged result.
                if (tx != null) throw;
                return r;
            }
        }

        /// <summary>
        /// True when the open connection points to the same database as the configured local
        /// replica; an empty replica string never matches.
        /// </summary>
        internal static bool EsLaReplica(string cadenaAbierta, string cadenaReplica)
        {
            return !string.IsNullOrWhiteSpace(cadenaReplica) && ConexionRouter.MismaBaseDeDatos(cadenaAbierta, cadenaReplica);
        }

        /// <summary>
        /// Test hook that stays null unless assigned.
        /// </summary>
        internal static Action<SqlConnection, SqlTransaction> AntesDeCompletarParaPrueba;

        /// <summary>
        /// Sets one column of dbo.Cajas only where it is null or not positive, and for the
        /// warehouse also checks the record's store. Returns true only when exactly one row
        /// changed, and then writes an automatic audit entry in the same transaction; the column
        /// name is bracketed into the SQL.
        /// </summary>
        private static bool Completar(SqlConnection cnn, SqlTransaction tx, int idCaja, string columna, int valor,
            bool exigirTienda, int? tiendaEsperada, string equipo)
        {
            string sql = "UPDATE dbo.Cajas SET [" + columna + "] = @v " +
                         "WHERE IdCaja = @id AND ([" + columna + "] IS NULL OR [" + columna + "] <= 0)" +
                         (exigirTienda ? (tiendaEsperada is int ? " AND IdTienda = @te" : " AND (IdTienda IS NULL OR IdTienda <= 0)") : string.Empty) + ";";
            using (SqlCommand cmd = new SqlCommand(sql, cnn, tx))
            {
                cmd.Parameters.Add("@v", SqlDbType.Int).Value = valor;
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idCaja;
                if (tiendaEsperada.HasValue) cmd.Parameters.Add("@te", SqlDbType.Int).Value = tiendaEsperada.Value;
                if (cmd.ExecuteNonQuery() != 1) return false;

                string detalle = "Computadora " + equipo + ", caja " + idCaja + ": la ficha no tenía " + columna
                    + "; se autocompletó desde el conexion.ini de esta computadora con "
                    + columna + "=" + valor.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".";
                InsertarBitacora(cnn, tx, "Equipo " + equipo, tiendaEsperada, idCaja,
                    AccionAutocompletadoIni, detalle, "Info", equipo, null, automatico: true);
                return true;
            }
        }

        internal const string AccionAutocompletadoIni = "AutocompletadoFichaCaja";

        /// <summary>
        /// Counts matching rows and answers 0 when dbo.Tiendas does not exist, so a missing table
        /// reads as no such store.
        /// </summary>
        private static bool TiendaExiste(SqlConnection cnn, SqlTransaction tx, int idTienda)
        {
            using (SqlCommand cmd = new SqlCommand(
                "SELECT CASE WHEN OBJECT_ID('dbo.Tiendas','U') IS NULL THEN 0 ELSE (SELECT COUNT(*) FROM dbo.Tiendas WHERE IdTienda = @t) END",
                cnn, tx))
            {
                cmd.Parameters.Add("@t", SqlDbType.Int).Value = idTienda;
                return Convert.ToInt32(cmd.ExecuteScalar()) > 0;
            }
        }

        /// <summary>
        /// Reads one warehouse's store from the probed table and columns. Returns null when no row
        /// matches, and a null store when the table has no store column or the value is NULL.
        /// </summary>
        private static AlmacenDeLaFicha AlmacenDe(SqlConnection cnn, SqlTransaction tx,
            string tabla, string colId, string colTienda, int idAlmacen)
        {
            string selTienda = colTienda != null ? "a.[" + colTienda + "]" : "CAST(NULL AS INT)";
            using (SqlCommand cmd = new SqlCommand(
                "SELECT " + selTienda + " FROM dbo.[" + tabla + "] a WHERE a.[" + colId + "] = @id", cnn, tx))
            {
                cmd.Parameters.Add("@id", SqlDbType.Int).Value = idAlmacen;
                using (SqlDataReader dr = cmd.ExecuteReader())
                {
                    if (!dr.Read()) return null;
                    return new AlmacenDeLaFicha(idAlmacen, dr.IsDBNull(0) ? (int?)null : Convert.ToInt32(dr.GetValue(0)),
                        null, null);
                }
            }
        }

        /// <summary>
        /// Checks the register against its record and throws with the reason when it is not usable.
        /// If the INI already names it, only the old keys are reconciled; otherwise it logs the
        /// change, writes the new id and removes the old keys, so a throw here leaves the rollback
        /// to the caller.
        /// </summary>
        internal static ResultadoContextoCaja GuardarCajaEn(IniFile ini, SqlConnection cnn, SqlTransaction tx,
            int idCaja, string quien, string equipo, int? idUsuario = null)
        {
            string idTxt = idCaja.ToString(System.Globalization.CultureInfo.InvariantCulture);
            ResultadoContextoCaja r = ResolverFicha(cnn, tx, idTxt);
            if (r.Estado != EstadoCaja.Usable)
                throw new InvalidOperationException(r.Motivo);

            string seccion = SeccionCaja(ini);
            // The NUL default keeps a missing key apart from an empty one, so the exact prior
            // state can be restored below.
            string leido = ini.Read(seccion, ClaveCaja, "\0");
            string anterior = leido == "\0" ? string.Empty : leido.Trim();
            // The comparison uses trimmed text: " 7 " in the INI equals id 7.
            if (anterior == idTxt)
            {
                try
                {
                    ConciliarIniViejo(ini, cnn, tx, r, equipo);
                }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        $"No fue posible retirar del archivo de configuración ({ini.FilePath}) la tienda y el almacén anteriores: {ex.Message} " +
                        "Verifique que la carpeta del programa admita escritura e intente de nuevo.", ex);
                }
                return r;
            }

            string t = ini.Read(Seccion, ClaveTiendaVieja, "\0");
            string a = ini.Read(Seccion, ClaveAlmacenVieja, "\0");

            string detalle = "Computadora " + equipo + ": caja " + (anterior.Length > 0 ? anterior : "(sin caja)")
                + " → " + idTxt + " (tienda " + r.IdTienda + ", almacén " + r.IdAlmacen + "). "
                + "Asignada por " + Texto(quien) + ".";
            if (t != "\0" || a != "\0")
                detalle += " Se retiraron del conexion.ini las claves viejas IdTienda=" + Texto(t == "\0" ? null : t)
                           + " e IdAlmacen=" + Texto(a == "\0" ? null : a) + ".";

            // The audit row is inserted before the INI change, so a failed save throws after the
            // insert and relies on the caller not committing.
            InsertarBitacora(cnn, tx, quien, r.IdTienda, idCaja, AccionCambioCaja, detalle,
                "Info", idTxt, idUsuario);

            ini.Write(seccion, ClaveCaja, idTxt);
            ini.Remove(Seccion, ClaveTiendaVieja);
            ini.Remove(Seccion, ClaveAlmacenVieja);
            try
            {
                ini.Save();
            }
            catch (Exception ex)
            {
                // Puts the in-memory INI back to what was read, removing the key if it had been
                // missing.
                if (leido == "\0") ini.Remove(seccion, ClaveCaja);
                else ini.Write(seccion, ClaveCaja, leido);
                if (t != "\0") ini.Write(Seccion, ClaveTiendaVieja, t);
                if (a != "\0") ini.Write(Seccion, ClaveAlmacenVieja, a);
                throw new InvalidOperationException(
                    $"No fue posible escribir la caja en el archivo de configuración ({ini.FilePath}): {ex.Message} " +
                    "Verifique que la carpeta del programa admita escritura e intente de nuevo.", ex);
            }
            return r;
        }

        /// <summary>
        /// Resolves with the database when possible; with no register in the INI or no usable
        /// database, it returns the INI-only result.
        /// </summary>
        private static ResultadoContextoCaja ResolverDesdeLaApp()
        {
            string cajaIni = LeerCajaIni();
            ResultadoContextoCaja r = ContextoCajaRegla.Resolver(cajaIni, false, null);
            if (r.Estado == EstadoCaja.SinCajaEnIni) return r;

            if (!PuedeIntentarBase()) return r;

            return ConConexion(cnn =>
            {
                IniFile ini = FuenteIni();
                // Writing to the record is disabled when the open connection is the local replica,
                // which makes ResolverEn simulate instead.
                bool escribirFicha = !ContextoCaja.EsLaReplica(cnn.ConnectionString, ConexionRouter.CadenaLocalConfigurada());
                return ContextoCaja.ResolverEn(ini, cnn, null, Environment.MachineName, out _, escribirFicha);
            }, cajaIni);
        }

        /// <summary>
        /// False when no connection is configured, when ConfigCaja reports a current outage, or on
        /// any exception.
        /// </summary>
        private static bool PuedeIntentarBase()
        {
            try
            {
                if (!AppConfig.HayConexionConfigurada(out _)) return false;
                return !ConfigCaja.CaidaVigente();
            }
            catch { return false; }
        }

        /// <summary>
        /// Opens a fresh connection, runs the lookup and disposes the connection. A failed open
        /// gives the INI-only result and a failing lookup gives FichaIlegible; each kind of failure
        /// is logged once per process.
        /// </summary>
        private static ResultadoContextoCaja ConConexion(Func<SqlConnection, ResultadoContextoCaja> leer,
            string cajaIni)
        {
            SqlConnection cnn;
            try { cnn = SqlConnectionFactory.OpenNew(); }
            catch (Exception ex)
            {
                if (Interlocked.Exchange(ref _avisoLectura, 1) == 0)
                    AppLogger.Warn("[ContextoCaja] no se pudo conectar a la base para leer la ficha de la caja "
                        + cajaIni + ": " + ex.Message);
                return ContextoCajaRegla.Resolver(cajaIni, false, null);
            }

            using (cnn)
            {
                try { return leer(cnn); }
                catch (Exception ex)
                {
                    if (Interlocked.Exchange(ref _avisoFicha, 1) == 0)
                        AppLogger.Warn("[ContextoCaja] la base respondió pero no se pudo leer la ficha de la caja "
                            + cajaIni, ex);
                    return ContextoCajaRegla.FichaIlegible(cajaIni);
                }
            }
        }

        /// <summary>
        /// Parses the INI value first; without a register id it returns that result without
        /// touching the database. A failed read gives FichaIlegible, and a missing record is passed
        /// on as null for ContextoCajaRegla to judge.
        /// </summary>
        private static ResultadoContextoCaja ResolverFicha(SqlConnection cnn, SqlTransaction tx, string cajaIni)
        {
            ResultadoContextoCaja r = ContextoCajaRegla.Resolver(cajaIni, true, null);
            if (r.Estado == EstadoCaja.SinCajaEnIni || r.IdCaja == null) return r;

            FichaCaja ficha = LeerFicha(cnn, tx, r.IdCaja.Value, out bool fallo);
            if (fallo) return ContextoCajaRegla.FichaIlegible(cajaIni);

            return ContextoCajaRegla.Resolver(cajaIni, true, ficha);
        }

        /// <summary>
        /// Always returns the comparison, but writes only when the result is usable and at least
        /// one old key exists, and then under _escritura.
        /// </summary>
        private static DiferenciaIni ConciliarIniViejo(IniFile ini, SqlConnection cnn, SqlTransaction tx,
            ResultadoContextoCaja r, string equipo)
        {
            string t = ini.Read(Seccion, ClaveTiendaVieja, "\0");
            string a = ini.Read(Seccion, ClaveAlmacenVieja, "\0");
            // Presence counts, not content: an old key that is present but empty still counts and
            // is removed.
            bool hayViejas = t != "\0" || a != "\0";
            string tiendaV = t == "\0" ? null : t;
            string almacenV = a == "\0" ? null : a;

            DiferenciaIni diferencia = ContextoCajaRegla.CompararIniViejo(tiendaV, almacenV, r);

            if (r.Estado != EstadoCaja.Usable || !hayViejas) return diferencia;

            lock (_escritura)
                return ConciliarIniViejoEnFila(ini, cnn, tx, r, equipo, diferencia, tiendaV, almacenV);
        }

        /// <summary>
        /// Logs a mismatch, removes both old keys and saves the INI in one transaction. On failure
        /// it rolls back its own transaction and logs, leaving the keys for the next start; under a
        /// caller's transaction the error propagates.
        /// </summary>
        private static DiferenciaIni ConciliarIniViejoEnFila(IniFile ini, SqlConnection cnn, SqlTransaction tx,
            ResultadoContextoCaja r, string equipo, DiferenciaIni diferencia, string tiendaV, string almacenV)
        {
            SqlTransaction t2 = tx ?? cnn.BeginTransaction();
            try
            {
                if (diferencia.Difiere)
                {
                    string detalle = "Computadora " + equipo + ", caja " + r.IdCaja + ": el conexion.ini traía "
                        + "IdTienda=" + Texto(tiendaV) + " e IdAlmacen=" + Texto(almacenV) + "; la ficha de la caja "
                        + "dice tienda " + r.IdTienda + " y almacén " + r.IdAlmacen + ". Gana la ficha; las claves "
                        + "viejas se retiraron del conexion.ini.";
                    InsertarBitacora(cnn, t2, null, r.IdTienda, r.IdCaja, AccionDiferenciaIni, detalle,
                        "Warning", equipo);
                }

                ini.Remove(Seccion, ClaveTiendaVieja);
                ini.Remove(Seccion, ClaveAlmacenVieja);
                try
                {
                    ini.Save();
                }
                catch
                {
                    // Restores the keys that were present, so the INI object keeps them for the
                    // next try.
                    if (tiendaV != null) ini.Write(Seccion, ClaveTiendaVieja, tiendaV);
                    if (almacenV != null) ini.Write(Seccion, ClaveAlmacenVieja, almacenV);
                    throw;
                }
                if (tx == null) t2.Commit();
            }
            catch (Exception ex)
            {
                if (tx == null) { try { t2.Rollback(); } catch { } }
                AppLogger.Warn("[ContextoCaja] no se retiraron IdTienda/IdAlmacen del conexion.ini (" + ex.Message
                               + "); se reintenta en el siguiente arranque.");
                if (tx != null) throw;
            }
            finally
            {
                if (tx == null) t2.Dispose();
            }

            return diferencia;
        }

        /// <summary>
        /// Inserts one row in dbo.AuditLog with category Config and origin ContextoCaja. Automatic
        /// entries carry no user id, others the given id or the current user's; a blank quien falls
        /// back to the current user's full name, then to the login name.
        /// </summary>
        private static void InsertarBitacora(SqlConnection cnn, SqlTransaction tx, string quien, int? idTienda,
            int? idCaja, string accion, string detalle, string severidad, string entidadId,
            int? idUsuarioQuien = null, bool automatico = false)
        {
            int? usuario = automatico ? null : (idUsuarioQuien ?? Program.UsuarioActual?.IdUsuario);

            string who = string.IsNullOrWhiteSpace(quien)
                ? (Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario)
                : quien;

            using (SqlCommand cmd = new SqlCommand(
                       "\r\nINSERT INTO dbo.AuditLog\r\n" +
                       "    (Fecha, IdUsuario, NombreUsuario, IdTienda, IdCaja, Categoria, Accion,\r\n" +
                       "     EntidadTipo, EntidadId, Severidad, Detalle, Origen)\r\n" +
                       "VALUES\r\n" +
                       "    (@Fecha, @IdUsuario, @Usuario, @IdTienda, @IdCaja, @Categoria, @Accion,\r\n" +
                       "     N'Caja', @EntidadId, @Severidad, @Detalle, N'ContextoCaja');", cnn, tx))
            {
                cmd.Parameters.Add("@Fecha", SqlDbType.DateTime).Value = HorarioSistema.Ahora();
                cmd.Parameters.Add("@IdUsuario", SqlDbType.Int).Value = (object)usuario ?? DBNull.Value;
                cmd.Parameters.Add("@Usuario", SqlDbType.NVarChar, 150).Value = (object)who ?? DBNull.Value;
                cmd.Parameters.Add("@IdTienda", SqlDbType.Int).Value = (object)idTienda ?? DBNull.Value;
                cmd.Parameters.Add("@IdCaja", SqlDbType.Int).Value = (object)idCaja ?? DBNull.Value;
                cmd.Parameters.Add("@Categoria", SqlDbType.NVarChar, 50).Value = "Config";
                cmd.Parameters.Add("@Accion", SqlDbType.NVarChar, 120).Value = accion;
                cmd.Parameters.Add("@EntidadId", SqlDbType.NVarChar, 60).Value = entidadId ?? string.Empty;
                cmd.Parameters.Add("@Severidad", SqlDbType.NVarChar, 20).Value = severidad;
                // A size of -1 maps @Detalle to nvarchar(max).
                cmd.Parameters.Add("@Detalle", SqlDbType.NVarChar, -1).Value = detalle;
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Any exception, including one from FuenteIni, gives null.
        /// </summary>
        private static string LeerCajaIni()
        {
            try
            {
                IniFile ini = FuenteIni();
                return ini.Read(SeccionCaja(ini), ClaveCaja, string.Empty);
            }
            catch { return null; }
        }

        /// <summary>
        /// The section that holds the register id depends on the company count and the active
        /// company in [Empresas], both defaulting to "0" when absent.
        /// </summary>
        internal static string SeccionCaja(IniFile ini)
        {
            return CajaPorEmpresa.Seccion(
                ini.Read("Empresas", "Count", "0"), ini.Read("Empresas", "Activa", "0"));
        }

        /// <summary>
        /// Moves the register id from [General] into the active company's section when
        /// CajaPorEmpresa.Adoptar says so. Returns true after a move even if the file could not be
        /// saved, in which case the move exists only in memory and is logged; caches are
        /// invalidated outside the write lock.
        /// </summary>
        internal static bool AdoptarCajaGeneralSiFalta(IniFile ini = null)
        {
            try
            {
                if (ini == null) ini = FuenteIni();
                lock (_escritura)
                {
                    string seccion = SeccionCaja(ini);
                    string enEmpresa = ini.Read(seccion, ClaveCaja, string.Empty);
                    string enGeneral = ini.Read(Seccion, ClaveCaja, string.Empty);
                    if (!CajaPorEmpresa.Adoptar(seccion, enEmpresa, enGeneral)) return false;

                    ini.Write(seccion, ClaveCaja, enGeneral.Trim());
                    ini.Remove(Seccion, ClaveCaja);
                    try { ini.Save(); }
                    catch (Exception ex)
                    {
                        AppLogger.Warn($"[ContextoCaja] la caja {enGeneral.Trim()} pasó de [General] a [{seccion}] solo en memoria: no se pudo guardar el conexion.ini ({ex.Message}); se reintenta al volver a abrir.");
                    }
                    AppLogger.Info($"[ContextoCaja] una caja por empresa: la caja {enGeneral.Trim()} de [General] la adoptó la empresa activa ([{seccion}]); las demás empresas pedirán la suya al entrar.");
                }
                Invalidar();
                return true;
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[ContextoCaja] no se pudo revisar la caja por empresa del conexion.ini", ex);
                return false;
            }
        }

        private static ResultadoContextoCaja UsableONull(ResultadoContextoCaja r)
        {
            return r.Estado == EstadoCaja.Usable ? r : null;
        }

        /// <summary>
        /// Null or blank text shows as "(vacío)" in log and audit text; other values are trimmed.
        /// </summary>
        private static string Texto(string s) { return string.IsNullOrWhiteSpace(s) ? "(vacío)" : s.Trim(); }
    }
}
