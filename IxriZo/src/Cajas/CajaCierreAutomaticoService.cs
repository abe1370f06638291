/*
 * Watches a configured daily cut-off time while the app runs and asks the cashier to do the Z cut
 * when it arrives. It never closes the register itself. A one-minute Windows Forms timer calls
 * Tick, which rereads the settings, takes the server time and resets the once-per-day warning flag
 * when the date changes. If the register is open, Tick shows a non-blocking hint shortly before
 * the cut-off. Once the cut-off has passed, or the open shift began on an earlier day, it posts a
 * Yes/No dialog to the owner form; `_proximaSolicitud` spaces those dialogs out. The same class
 * also finds a preliminary cut that is still waiting for its cash count and, inside one
 * transaction, records the counted amount on it.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Core.Cajas;
using IxriZo.Helpers;
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace IxriZo.Cajas
{
    /// <summary>
    /// Mientras el sistema está abierto, vigila la hora de corte global: avisa con anticipación y,
    /// pasada la hora, pide hacer el corte si la caja sigue abierta. No bloquea ventas ni cierra la
    /// caja por sí mismo: solo solicita el corte.
    /// </summary>
    public static class CajaCierreAutomaticoService
    {
        /// <summary>
        /// Setting keys are read again on every tick, so a change in configuration takes effect
        /// within a minute without a restart.
        /// </summary>
        private const string KEY_HABILITADO = "CAJA_OBLIGAR_CORTE_2359";
        private const string KEY_HORA = "CAJA_HORA_CORTE_FORZADO";
        private const string KEY_AVISO_MIN = "CAJA_AVISO_CORTE_MIN_ANTES";

        /// <summary>
        /// Minimum gap between two cut-off dialogs, whether the cashier answered Yes or No.
        /// </summary>
        private const int MINUTOS_ENTRE_SOLICITUDES = 15;

        private static Timer _timer;
        /// <summary>
        /// MinValue means the first eligible tick after startup asks right away.
        /// </summary>
        private static DateTime _proximaSolicitud = DateTime.MinValue;
        /// <summary>
        /// The warning flag belongs to the server date held in `_diaAviso`, which makes the hint
        /// show at most once per date.
        /// </summary>
        private static bool _avisoMostradoHoy;
        private static DateTime _diaAviso = DateTime.MinValue;
        private static Form _ownerForm;
        private static Action _abrirCorte;
        private static ConfigService _config;

        /// <summary>Arranca el vigilante con el formulario principal como owner y el delegado para abrir el corte.</summary>
        public static void Start(Form ownerForm, Action abrirCorte)
        {
            // Owner and delegate are replaced even when the timer already exists, so a second
            // Start updates them without creating a second timer.
            _ownerForm = ownerForm;
            _abrirCorte = abrirCorte;
            if (_timer != null)
                return;

            _config = new ConfigService();
            // Ticks every 60,000 ms, so the cut-off is noticed up to about a minute after it
            // passes.
            _timer = new Timer { Interval = 60 * 1000 };
            _timer.Tick += (_, __) => Tick();
            _timer.Start();
            AppLogger.Info("CajaCierreAutomaticoService iniciado (solicita el corte; nunca cierra solo)");
        }

        public static void Stop()
        {
            // Only the timer is released; the schedule, warning flag and config stay, and a later
            // Start creates a new timer and ConfigService.
            _timer?.Stop();
            _timer?.Dispose();
            _timer = null;
        }

        private static void Tick()
        {
            try
            {
                // Guards against a Tick arriving before Start has set up the config.
                if (_config == null) return;
                if (!EsVerdadero(_config.Get(KEY_HABILITADO))) return;

                // A missing or unparsable hour falls back to 23:59, and the warning lead time
                // falls back to 5 minutes.
                var hora = ParseHora(_config.Get(KEY_HORA), new TimeSpan(23, 59, 0));
                var aviso = ParseInt(_config.Get(KEY_AVISO_MIN), 5);
                // With 23:59 and 5 minutes the warning window starts at 23:54; a lead longer than
                // the hour, such as 00:10 minus 15, gives a negative span, so the window covers
                // everything from midnight to 00:10.
                var horaAviso = hora - TimeSpan.FromMinutes(aviso);

                // Without server time the whole tick is skipped rather than falling back to the
                // local clock.
                if (!HorarioSistema.TryAhoraServidor(out var ahora))
                    return;

                // The first tick on a new server date clears the flag, so the warning can show
                // again that day.
                if (_diaAviso.Date != ahora.Date)
                {
                    _avisoMostradoHoy = false;
                    _diaAviso = ahora.Date;
                }

                // A closed register, or a check that throws, ends the tick with neither a warning
                // nor a request.
                if (!SafeValidarCajaAbierta()) return;

                // The warning fires only inside [horaAviso, hora); with the defaults, a tick at
                // 23:56 shows it once and later ticks skip it.
                if (!_avisoMostradoHoy && ahora.TimeOfDay >= horaAviso && ahora.TimeOfDay < hora)
                {
                    _avisoMostradoHoy = true;
                    MostrarAvisoNoBloqueante(
                        $"La hora de corte llega en {aviso} minuto(s).\n" +
                        "Termine sus ventas y prepare el conteo de efectivo.");
                }

                // A request goes ahead when the cut-off has passed or the open shift started on an
                // earlier day, and only once `_proximaSolicitud` is reached. For example, a shift
                // opened yesterday triggers a request at 09:00. The database check runs only while
                // the cut-off has not yet passed.
                if ((!(ahora.TimeOfDay >= hora) && !AperturaEsDeOtroDia(ahora)) || ahora < _proximaSolicitud)
                    return;

                // During a critical operation the request is retried after 3 minutes instead of
                // the usual 15.
                if (OperacionEnCurso.HayOperacionCritica)
                {
                    _proximaSolicitud = ahora.AddMinutes(3);
                    AppLogger.Info("Solicitud de corte pospuesta: hay operación crítica en curso");
                    return;
                }

                // The next allowed time is set before the dialog is posted, so ticks that fire
                // while the dialog is open do not queue another one.
                _proximaSolicitud = ahora.AddMinutes(MINUTOS_ENTRE_SOLICITUDES);
                SolicitarCorte(hora);
            }
            catch (Exception ex)
            {
                // Best-effort: nunca cerrar solo. Si algo falla, se loguea y se reintenta en el
                // próximo Tick; el cierre manual siempre sigue disponible.
                AppLogger.Error("CajaCierreAutomaticoService.Tick", ex);
            }
        }

        private static void SolicitarCorte(TimeSpan horaObjetivo)
        {
            try
            {
                // The dialog is queued with BeginInvoke onto the owner's thread; a missing or
                // disposed owner makes this a no-op.
                if (_ownerForm == null || _ownerForm.IsDisposed) return;

                _ownerForm.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        // The warning about transfers between registers is worked out inside the
                        // UI callback, right before the dialog, so it reflects current totals.
                        var avisoTraspasos = AvisoTraspasos(CajaService.TiendaActual, CajaService.CajaActual);
                        var cuerpoTraspasos = avisoTraspasos == null ? "" : TraspasoCajaCierre.ConPunto(avisoTraspasos) + "\n\n";

                        if (avisoTraspasos != null)
                            AppLogger.Info("Solicitud de corte con aviso de traspasos entre cajas: " + avisoTraspasos);

                        // The audit entry is written before the dialog shows, so every request is
                        // logged whatever the cashier answers.
                        AuditLogService.Log(
                            categoria: "Caja",
                            accion: "SolicitudCorteZ",
                            detalle: $"Se solicitó el corte Z (hora configurada {horaObjetivo:hh\\:mm})" +
                                (avisoTraspasos == null ? "" : ". " + TraspasoCajaCierre.ConPunto(avisoTraspasos)),
                            entidadTipo: "CorteCaja",
                            entidadId: "",
                            severidad: "Info",
                            origen: "CajaCierreAutomaticoService");

                        var resp = XtraMessageBox.Show(_ownerForm,
                            $"La hora de corte ({horaObjetivo:hh\\:mm}) llegó y la caja sigue abierta.\n\n" +
                            cuerpoTraspasos +
                            "¿Hacer el corte Z ahora?\n\n" +
                            $"(Si ahora no, se volverá a solicitar en {MINUTOS_ENTRE_SOLICITUDES} minutos.)",
                            "Corte de caja",
                            MessageBoxButtons.YesNo,
                            MessageBoxIcon.Warning);

                        // Only a Yes runs the delegate that opens the cut screen; after a No,
                        // `_proximaSolicitud` already pushes the next request 15 minutes out.
                        if (resp == DialogResult.Yes)
                        {
                            _abrirCorte?.Invoke();
                        }
                        else
                        {
                            AppLogger.Info("Solicitud de corte pospuesta por el cajero");
                        }
                    }
                    catch (Exception ex)
                    {
                        AppLogger.Error("SolicitarCorte (diálogo)", ex);
                    }
                }));
            }
            catch (Exception ex)
            {
                AppLogger.Error("SolicitarCorte", ex);
            }
        }

        /// <summary>
        /// Aviso o bloqueo sobre traspasos de efectivo entre cajas de esta tienda; null si no hay nada
        /// que señalar. El efectivo esperado se obtiene de los totales de la caja.
        /// </summary>
        internal static string AvisoTraspasos(int idTienda, int? idCaja)
        {
            // Expected cash comes through a delegate, so Revisar reads the register totals only
            // when it needs them.
            var revision = TraspasoCajaCierre.Revisar(
                idTienda,
                idCaja,
                () => CajaService.ObtenerTotalesCaja(idTienda, idCaja).EfectivoEnCaja);
            // A blocking message takes precedence over a plain warning; null means there is
            // nothing to show.
            return revision.Bloqueo ?? revision.Aviso;
        }

        /// <summary>True cuando existe un turno abierto cuya apertura real (o, en el modelo legado, su fecha) ya no es hoy.</summary>
        private static bool AperturaEsDeOtroDia(DateTime ahora)
        {
            try
            {
                using (var cn = SqlConnectionFactory.OpenNew("AperturaEsDeOtroDia"))
                {
                    bool tieneFechaReal;
                    // COL_LENGTH returns NULL when the column is absent, which lets the query
                    // adapt to databases that do not have the newer columns yet.
                    using (var c = new SqlCommand("SELECT COL_LENGTH('dbo.CorteCaja','FechaAperturaReal')", cn))
                    {
                        var rActual = c.ExecuteScalar();
                        tieneFechaReal = rActual != null && rActual != DBNull.Value;
                    }

                    bool tieneCaja;
                    using (var c = new SqlCommand("SELECT COL_LENGTH('dbo.CorteCaja','IdCaja')", cn))
                    {
                        var v = c.ExecuteScalar();
                        tieneCaja = v != null && v != DBNull.Value;
                    }

                    // Prefers the real opening timestamp and falls back to the shift's Fecha when
                    // it is null or the column is absent.
                    var expr = tieneFechaReal ? "ISNULL(FechaAperturaReal, CAST(Fecha AS DATETIME))" : "CAST(Fecha AS DATETIME)";
                    // Filters by register only when the column exists and Program.IdCaja is
                    // positive; otherwise every open shift of the store counts and MIN takes the
                    // earliest.
                    var filtroCaja = tieneCaja && Program.IdCaja.HasValue && Program.IdCaja.Value > 0 ? " AND IdCaja = @IdCaja" : "";

                    using (var cmd = new SqlCommand(
                        $@"
SELECT MIN({expr}) FROM dbo.CorteCaja
WHERE Estatus = 'Abierta' AND IdTienda = @IdTienda{filtroCaja};", cn))
                    {
                        cmd.Parameters.AddWithValue("@IdTienda", CajaService.TiendaActual);
                        if (filtroCaja.Length > 0)
                            cmd.Parameters.AddWithValue("@IdCaja", Program.IdCaja.Value);

                        var r = cmd.ExecuteScalar();
                        if (r == null || r == DBNull.Value)
                            return false;

                        var apertura = Convert.ToDateTime(r);
                        // Only the dates are compared: a shift opened at 22:00 yesterday counts as
                        // another day at 00:30 today.
                        return apertura.Date < ahora.Date;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[CierreAutomatico.AperturaEsDeOtroDia] " + ex.Message);
                // Any failure gives false, so only the configured hour can trigger a request.
                return false;
            }
        }

        /// <summary>
        /// Busca un corte preliminar sin arqueo (<c>RequiereArqueo = 1</c>, <c>Estatus = 'Cerrada'</c>)
        /// de la caja indicada. Devuelve true si existe uno, con su <c>IdCorteCaja</c> y <c>Folio</c>.
        /// Si la columna <c>RequiereArqueo</c> aún no existe (migración pendiente), devuelve false en
        /// silencio: mientras no se aplique la migración, ningún corte es preliminar y el flujo legado
        /// (no tocar el corte ya cerrado) no cambia.
        /// </summary>
        public static bool ExisteCortePendienteArqueo(int idTienda, int? idCaja, out int idCorteCaja, out string folio)
        {
            // Out values are set first, so every false return leaves them at 0 and an empty
            // string.
            idCorteCaja = 0;
            folio = "";

            try
            {
                // When the column is absent no cut is considered preliminary, and the method
                // returns false without querying.
                if (!ColumnaCorteCajaTieneRequiereArqueo())
                    return false;

                using (var cn = SqlConnectionFactory.OpenNew("ExisteCortePendienteArqueo"))
                using (var cmd = new SqlCommand(@"
SELECT TOP 1 IdCorteCaja, Folio FROM dbo.CorteCaja
WHERE IdTienda = @IdTienda
  AND (@IdCaja IS NULL OR IdCaja = @IdCaja)
  AND RequiereArqueo = 1
  AND Estatus = 'Cerrada'
ORDER BY IdCorteCaja DESC;", cn))
                {
                    cmd.Parameters.AddWithValue("@IdTienda", idTienda);
                    // A null register becomes DBNull, and the `@IdCaja IS NULL` branch then
                    // matches every register of the store.
                    cmd.Parameters.AddWithValue("@IdCaja", (object)idCaja ?? DBNull.Value);
                    using (var r = cmd.ExecuteReader())
                    {
                        // Only the newest matching cut is returned, because of ORDER BY
                        // IdCorteCaja DESC.
                        if (r.Read())
                        {
                            idCorteCaja = r.GetInt32(0);
                            folio = r.IsDBNull(1) ? "" : r.GetString(1);
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and fall through to false, which callers treat the same as no
                // pending cut.
                AppLogger.Error("ExisteCortePendienteArqueo: no se pudo comprobar si hay un corte preliminar sin arqueo", ex);
            }

            return false;
        }

        /// <summary>
        /// Actualiza el corte preliminar ya cerrado con el monto arqueado: <c>EfectivoReal</c> y
        /// <c>Diferencia</c> llegan ya calculados. Marca <c>RequiereArqueo = 0</c> y, en la misma
        /// transacción, añade el detalle del arqueo a <c>Observaciones</c> conservando la nota original.
        /// Lanza la excepción si el UPDATE falla, tras deshacer la transacción.
        /// </summary>
        internal static void ConciliarArqueoPendiente(int idCorteCaja, decimal real, decimal diferencia, string notaArqueo)
        {
            // El texto del arqueo se conserva junto al original y se trunca al límite real del esquema.
            using (var cn = SqlConnectionFactory.OpenNew("ConciliarArqueoPendiente"))
            using (var tx = cn.BeginTransaction())
            {
                try
                {
                    string original;
                    // UPDLOCK with ROWLOCK keeps the row locked until commit, so no other writer
                    // can change Observaciones between this read and the UPDATE.
                    using (var sel = new SqlCommand(
                        "SELECT Observaciones FROM dbo.CorteCaja WITH (UPDLOCK, ROWLOCK) WHERE IdCorteCaja = @Id;", cn, tx))
                    {
                        sel.Parameters.AddWithValue("@Id", idCorteCaja);
                        var p = sel.ExecuteScalar();
                        original = (p == null || p == DBNull.Value) ? null : Convert.ToString(p, System.Globalization.CultureInfo.InvariantCulture);
                    }

                    // ConArqueo merges the original note with the count note and the amount, using
                    // the length limit read on the same connection and transaction.
                    string observaciones = IxriZo.Core.Cajas.ObservacionCorte.ConArqueo(
                        original, notaArqueo, real,
                        CajaService.LargoObservacionesCorte(cn, tx));

                    using (var cmd = new SqlCommand(@"
UPDATE dbo.CorteCaja
SET EfectivoReal     = @real,
    Diferencia       = @diff,
    Observaciones    = @obs,
    RequiereArqueo   = 0
WHERE IdCorteCaja = @Id;", cn, tx))
                    {
                        cmd.Parameters.AddWithValue("@Id", idCorteCaja);
                        cmd.Parameters.AddWithValue("@real", real);
                        cmd.Parameters.AddWithValue("@diff", diferencia);
                        // A size of -1 declares the parameter as nvarchar(max), so the text is not
                        // cut at the parameter level.
                        cmd.Parameters.Add("@obs", System.Data.SqlDbType.NVarChar, -1).Value = (object)observaciones;
                        cmd.ExecuteNonQuery();
                    }
                    tx.Commit();
                }
                catch
                {
                    // A failing rollback is ignored, so the original exception is the one
                    // rethrown.
                    try { tx.Rollback(); } catch { }
                    throw;
                }
            }
        }

        /// <summary>
        /// Any error counts as the column being absent.
        /// </summary>
        private static bool ColumnaCorteCajaTieneRequiereArqueo()
        {
            try
            {
                using (var cn = SqlConnectionFactory.OpenNew("ColumnaCorteCajaTieneRequiereArqueo"))
                using (var c = new SqlCommand("SELECT COL_LENGTH('dbo.CorteCaja','RequiereArqueo')", cn))
                {
                    var v = c.ExecuteScalar();
                    return v != null && v != DBNull.Value;
                }
            }
            catch
            {
                return false;
            }
        }

        private static void MostrarAvisoNoBloqueante(string mensaje)
        {
            try
            {
                if (_ownerForm == null || _ownerForm.IsDisposed) return;

                // The hint is drawn near the top-right corner, 350 px from the right edge and 50
                // px down from the top of the owner form.
                _ownerForm.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        var tt = new ToolTipController();
                        tt.ShowHint(mensaje, "Hora de corte próxima", _ownerForm.PointToScreen(new System.Drawing.Point(_ownerForm.Width - 350, 50)));
                    }
                    catch
                    {
                        // If the DevExpress hint fails, a standard MessageBox shows instead;
                        // unlike the hint, it waits for the user to close it.
                        MessageBox.Show(mensaje, "Hora de corte próxima", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                }));
            }
            catch (Exception ex)
            {
                AppLogger.Warn("Aviso no bloqueante falló: " + ex.Message);
            }
        }

        private static bool SafeValidarCajaAbierta()
        {
            try
            {
                // An exception counts as a closed register, so Tick stays silent.
                return CajaService.ValidarCajaAbierta();
            }
            catch
            {
                return false;
            }
        }

        private static TimeSpan ParseHora(string valor, TimeSpan defaultHora)
        {
            if (string.IsNullOrWhiteSpace(valor)) return defaultHora;
            // Exact formats are tried first, so "7:05" gives 07:05; anything else falls through to
            // the general parse, which accepts values such as "23:30:00".
            if (TimeSpan.TryParseExact(valor.Trim(), new[] { "h\\:mm", "hh\\:mm", "HH\\:mm" },
                System.Globalization.CultureInfo.InvariantCulture, out var t))
                return t;
            if (TimeSpan.TryParse(valor.Trim(), System.Globalization.CultureInfo.InvariantCulture, out t))
                return t;
            return defaultHora;
        }

        private static int ParseInt(string valor, int defaultValor)
        {
            // Non-numeric or negative values give the default; for example, "-3" gives 5.
            return int.TryParse(valor, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var i) && i >= 0
                ? i : defaultValor;
        }

        private static bool EsVerdadero(string v)
        {
            if (string.IsNullOrWhiteSpace(v)) return false;
            v = v.Trim().ToUpperInvariant();
            // Only these values, after trimming and uppercasing, enable the service; any other
            // text, such as "no", leaves it off.
            return v == "TRUE" || v == "1" || v == "SI" || v == "SÍ" || v == "YES";
        }
    }
}
