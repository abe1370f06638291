using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Views.Card;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Core.Restaurante;
using IxriZo.Helpers;
using IxriZo.Security;
using static IxriZo.Helpers.Diseno;

namespace IxriZo.Restaurante
{
    public partial class FrmComanda : DevExpress.XtraEditors.XtraForm
    {
        protected override void OnFormClosing(System.Windows.Forms.FormClosingEventArgs e)
        {
            try
            {
                // Only sends on a close that is not already cancelled, is not marked to skip
                // sending, is not an OK result, and has a saved order. The last check passes the
                // option, the pending count and the permission to
                // OrdenadoAutomatico.EnviaPendientes, which decides.
                if (!e.Cancel && !_noEnviarAlSalir
                    && DialogResult != DialogResult.OK
                    && _idComanda > 0
                    && IxriZo.Core.Restaurante.OrdenadoAutomatico.EnviaPendientes(
                            OpcionesRestauranteConfig.Casilla("REST_ORDENA_AL_SALIR"),
                            ContarPendientesDeEnviar(),
                            IxriZo.Security.RoleGuard.HasPermission("FUNC_REST_ORDENAR")))
                {
                    // Sends without asking, because the window is already closing and there is no
                    // one left to answer a prompt.
                    EnviarSinPreguntar(false, "al cerrar la comanda");
                }
            }
            catch (Exception ex)
            {
                // A failed send must never block closing the window, so the error is only logged
                // and base.OnFormClosing still runs.
                IxriZo.Helpers.AppLogger.Debug("[FrmComanda] ordenar al salir: " + ex.Message, null);
            }
            // Runs in every case, including after a failed send, so the close goes ahead as the
            // caller asked.
            base.OnFormClosing(e);
        }

        // ================== QUITADOS (consulta) =================================================

        /// <summary>
        /// Botón de consulta de las partidas quitadas, en el grupo de la orden. Se mide con el
        /// texto más largo para que el conteo quepa.
        /// </summary>
        private void ConstruirBotonQuitados()
        {
            // Builds the button at most once, and only when the option to show removed items is
            // on.
            if (!_muestraQuitados || _btnQuitados != null) return;

            _btnQuitados = Boton("🗒  Quitados (0)", IxriZo.Helpers.Diseno.Paleta.Gris, OpVerQuitados);
            // Width is measured with a three-digit count, so the button does not resize as the
            // count grows from 0 to 999.
            AgregarABarra(_btnQuitados, GrupoBarra.Orden, MedirBoton("🗒  Quitados (999)"));
            RefrescarContadorQuitados();
        }

        private void RefrescarContadorQuitados()
        {
            // A new order with no id yet has nothing removed to count, so the text stays at its
            // initial "(0)".
            if (_btnQuitados == null || _idComanda <= 0) return;
            var n = PartidasQuitadasService.Contar(_idComanda);
            // A negative count from the service is shown as "(?)" instead of a number, so a failed
            // read never looks like zero.
            _btnQuitados.Text = n < 0 ? "🗒  Quitados (?)" : $"🗒  Quitados ({n})";
        }

        private void OpVerQuitados()
        {
            if (_idComanda <= 0) return;
            using (var f = new FrmPartidasQuitadas(_idComanda, lblMesa.Text))
                f.ShowDialog(this);
        }

        // ================== COBRO POR TIEMPO DE MESA =============================================

        /// <summary>
        /// Hora de referencia del cobro: la de este equipo corregida con el desfase del SERVIDOR,
        /// para que todos los equipos vean igual.
        /// </summary>
        private DateTime AhoraTiempo => DateTime.Now + _desfaseServidor;

        /// <summary>
        /// Any failure here is only logged. The window still opens, just without the time clock.
        /// </summary>
        private void ConstruirCobroTiempo()
        {
            try
            {
                // El título de la mesa se guarda ANTES de cualquier salida: el reloj lo muestra y se
                // apaga con él, y si lo fija después queda un espacio en blanco en su lugar.
                _textoMesaBase = lblMesa.Text;

                // Solo se omite si el módulo no está activo o la mesa no cobra por tiempo.
                if (!TiempoMesaService.ModuloActivo()) return;
                // Only an order tied to a table can be charged by time, so a counter order with
                // _idMesa <= 0 skips the clock.
                if (_idMesa <= 0) return;

                _tiempoSvc = new TiempoMesaService();
                _tarifaMesa = _tiempoSvc.ObtenerTarifaDeMesa(_idMesa);
                // The service is created before the rate is known. If the rate is missing or does
                // not charge time, _btnTiempo stays null, and every clock method checks for that.
                if (_tarifaMesa == null || !_tarifaMesa.CobraTiempo) return;

                // El desfase se calcula UNA vez, al abrir la cuenta, para que la pantalla no le
                // pregunte la hora al servidor cada segundo; el importe al cerrar lo calcula el servidor.
                _desfaseServidor = _tiempoSvc.AhoraServidor() - DateTime.Now;

                // Una sola forma de saber que el reloj corre: el botón, en su sitio.
                _btnTiempo = new SimpleButton { Text = "▶  Iniciar tiempo" };
                // UseBackColor must be on, or the green and red set later in PintarReloj would not
                // show.
                _btnTiempo.Appearance.Options.UseBackColor = true;
                _btnTiempo.Appearance.Options.UseForeColor = true;
                _btnTiempo.Appearance.ForeColor = Color.White;
                _btnTiempo.Appearance.Font = IxriZo.Helpers.Diseno.Tipo.Realce;
                _btnTiempo.Appearance.Options.UseFont = true;
                _btnTiempo.Click += (_, __) => AlternarReloj();
                // Measured with the longest text the button can show, so the running time does not
                // resize it. Past 99 hours the text outgrows this width.
                AgregarABarra(_btnTiempo, GrupoBarra.Mesa, MedirBoton("⏹  Detener  ·  00:00:00"));

                // Ticks once per second, matching the seconds shown on the clock, on the UI
                // thread.
                _timerTiempo = new System.Windows.Forms.Timer { Interval = 1000 };
                _timerTiempo.Tick += (_, __) => PintarReloj();
                _timerTiempo.Start();
                // The open period is read before asking to start the clock, so a clock already
                // running is never offered a second time.
                RefrescarEstadoTiempo();
                OfrecerArrancarAlAbrir();
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[FrmComanda] cobro por tiempo: " + ex.Message, null);
            }
        }

        /// <summary>
        /// Al abrir una cuenta nueva en una mesa que cobra por tiempo, pregunta UNA vez si se
        /// arranca el reloj.
        /// </summary>
        private void OfrecerArrancarAlAbrir()
        {
            if (_tiempoSvc == null) return;
            // Only a brand-new order offers to start the clock. A resumed order is left as it was
            // found.
            if (!_esNuevaComanda) return;   // una cuenta que se retoma no se toca sola
            // An open period means the clock is already running, so there is nothing to offer.
            if (_periodoAbierto != null) return;

            var r = DevExpress.XtraEditors.XtraMessageBox.Show(
                $"Esta mesa se cobra por tiempo ({_tarifaMesa.Nombre}: {_tarifaMesa.Tarifa.TarifaFraccion:C2} cada " +
                $"{_tarifaMesa.Tarifa.MinutosFraccion} min).\n\n¿Arrancar el reloj ahora?",
                "Iniciar tiempo de mesa", System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question);

            // Any answer other than Yes leaves the clock stopped. The offer is made only at build
            // time, so it is not repeated.
            if (r != System.Windows.Forms.DialogResult.Yes) return; // "No, lo arranco después" — y no vuelve a preguntar

            try
            {
                // With no current user, 0 is passed as the actor.
                _tiempoSvc.IniciarTiempo(_idComanda, _idMesa, IdUsuarioActor ?? 0);
                RefrescarEstadoTiempo();
            }
            catch (Exception ex)
            {
                // The prompt already closed, so a failed start is only shown. The button still
                // lets the waiter start it by hand.
                DevExpress.XtraEditors.XtraMessageBox.Show(ex.Message, "Iniciar tiempo",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }

        private void RefrescarEstadoTiempo()
        {
            if (_tiempoSvc == null) return;
            // Re-read from the service on each refresh, so a clock started or stopped on another
            // terminal shows here too.
            _periodoAbierto = _tiempoSvc.ObtenerAbiertoDeComanda(_idComanda);
            PintarReloj();
        }

        private void PintarReloj()
        {
            // Null when time charging is off for this table, so the timer ticks safely do nothing.
            if (_btnTiempo == null) return;

            if (_periodoAbierto == null)
            {
                _btnTiempo.Text = "▶  Iniciar tiempo";
                _btnTiempo.Appearance.BackColor = IxriZo.Helpers.Diseno.Paleta.Verde;
                // Restores the plain table title, so an earlier clock and amount do not stay in
                // the bar.
                lblMesa.Text = _textoMesaBase;
                return;
            }

            // Shown only as a preview on this machine. The amount actually charged comes from
            // DetenerTiempo.
            var cobro = TiempoMesaService.Previsualizar(_periodoAbierto, AhoraTiempo);
            // Clamped at zero so a start time slightly ahead of the corrected clock never shows a
            // negative time. For example, a start 3 s in the future shows 00:00:00.
            var crono = TiempoMesaCalculo.FormatoCronometro(
                (int)Math.Max(0d, (AhoraTiempo - _periodoAbierto.FechaInicio).TotalSeconds));

            // El botón dice qué hace y lleva el cronómetro.
            _btnTiempo.Text = "⏹  Detener  ·  " + crono;
            _btnTiempo.Appearance.BackColor = IxriZo.Helpers.Diseno.Paleta.Rojo;

            // El cobro y el estado van DONDE YA ESTÁ EL OJO: la barra de arriba.
            // El título fijo guarda el nombre de la mesa; el reloj sale a su lado.
            string aviso = cobro.AplicoTope ? "  ⚠ TOPE" : (cobro.AplicoMinimo ? "  (mínimo)" : "");
            // For example: "Mesa 4   ·   ⏱ 01:05:30   ·   $120.00  ⚠ TOPE". The cap warning wins
            // over the minimum one.
            lblMesa.Text = $"{_textoMesaBase}   ·   ⏱ {crono}   ·   {cobro.Importe:C2}{aviso}";
        }

        /// <summary>Un solo botón: ▶ arranca el reloj y ⏹ lo detiene.</summary>
        private void AlternarReloj()
        {
            // Both must exist. Without a rate the clock was never built, so the click does
            // nothing.
            if (_tiempoSvc == null || _tarifaMesa == null) return;
            try
            {
                if (_periodoAbierto == null)
                {
                    _tiempoSvc.IniciarTiempo(_idComanda, _idMesa, IdUsuarioActor ?? 0);
                    // Re-reads the open period the start just created, so the button switches to
                    // Stop.
                    RefrescarEstadoTiempo();

                    // The start went through but the read back failed. The warning keeps the
                    // waiter from starting a second period.
                    if (_periodoAbierto == null)
                    {
                        // El reloj SE ARRANCÓ: no se puede dejar creer al mesero lo contrario.
                        DevExpress.XtraEditors.XtraMessageBox.Show(
                            "El reloj se inició, pero no se pudo volver a leer para mostrarlo. " +
                            "Cierre y vuelva a abrir la cuenta; NO lo inicie otra vez.",
                            "Iniciar tiempo", System.Windows.Forms.MessageBoxButtons.OK,
                            System.Windows.Forms.MessageBoxIcon.Warning);
                    }
                    // Starting needs no confirmation. Only stopping asks, because stopping adds a
                    // charge.
                    return;
                }

                var cobro = TiempoMesaService.Previsualizar(_periodoAbierto, AhoraTiempo);
                var confirmar = DevExpress.XtraEditors.XtraMessageBox.Show(
                    $"Se detendrá el reloj de la mesa.\n\n" +
                    $"Tiempo: {TiempoMesaCalculo.FormatoDuracion(cobro.MinutosTranscurridos)}\n" +
                    $"Importe a cargar a la cuenta: {cobro.Importe:C2}\n\n" +
                    "El importe exacto lo calcula el servidor al detenerlo. ¿Continuar?",
                    "Detener tiempo", System.Windows.Forms.MessageBoxButtons.YesNo,
                    System.Windows.Forms.MessageBoxIcon.Question);
                if (confirmar != System.Windows.Forms.DialogResult.Yes) return;

                // The server's result, not the preview, decides whether anything was charged and
                // how much.
                var final = _tiempoSvc.DetenerTiempo(_periodoAbierto.IdComandaTiempo, IdUsuarioActor ?? 0);
                // A reason is shown only when nothing was charged and the service gave one. A
                // silent no-charge shows nothing.
                if (!final.HayCobro && !string.IsNullOrEmpty(final.MotivoSinCobro))
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(final.MotivoSinCobro,
                        "No se cobró el tiempo", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                }
                else if (final.AplicoTope)
                {
                    DevExpress.XtraEditors.XtraMessageBox.Show(
                        $"El reloj llevaba {TiempoMesaCalculo.FormatoDuracion(final.MinutosTranscurridos)}, " +
                        $"más que el tope del tipo de mesa. Se cobró el tope: {final.Importe:C2}.\n\n" +
                        "Revise si la mesa se quedó corriendo desde antes.",
                        "Tope de tiempo aplicado", System.Windows.Forms.MessageBoxButtons.OK,
                        System.Windows.Forms.MessageBoxIcon.Warning);
                }

                // Reloads the grid so the new time line shows, then refreshes the clock, which
                // should now be stopped.
                CargarDetalleComanda();
                RefrescarEstadoTiempo();
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(ex.Message, "Cobro por tiempo",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                // Refreshes after an error too, because the stop may have gone through on the
                // server before the failure.
                RefrescarEstadoTiempo();
            }
        }

        /// <summary>
        /// Antes de cobrar se detiene el reloj y su importe se agrega como un renglón más.
        /// Devuelve false si la persona decide no cobrar todavía.
        /// </summary>
        /// <returns>true si el reloj quedó detenido (o nunca hubo uno).</returns>
        private bool DetenerRelojAntesDeCobrar()
        {
            if (_tiempoSvc == null) return true;
            // Re-read first, so a clock stopped from another terminal does not ask again here.
            RefrescarEstadoTiempo();
            if (_periodoAbierto == null) return true;

            var cobro = TiempoMesaService.Previsualizar(_periodoAbierto, AhoraTiempo);
            var r = DevExpress.XtraEditors.XtraMessageBox.Show(
                $"La mesa tiene el reloj CORRIENDO.\n\n" +
                $"Tiempo: {TiempoMesaCalculo.FormatoDuracion(cobro.MinutosTranscurridos)}\n" +
                $"Se cargará a la cuenta: {cobro.Importe:C2}\n\n" +
                "Se detendrá el reloj y el tiempo entrará como un renglón más. ¿Continuar con el cobro?",
                "Cobrar con tiempo", System.Windows.Forms.MessageBoxButtons.YesNo,
                System.Windows.Forms.MessageBoxIcon.Question);

            // Refusing to stop cancels the whole checkout. The clock keeps running.
            if (r != System.Windows.Forms.DialogResult.Yes) return false;

            try
            {
                _tiempoSvc.DetenerTiempo(_periodoAbierto.IdComandaTiempo, IdUsuarioActor ?? 0);
                // Reloaded before checkout goes on, so the total includes the time line.
                CargarDetalleComanda(); // el tiempo ya aparece como renglón en la grilla
                RefrescarEstadoTiempo();
                return true;
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "No se pudo cerrar el tiempo de la mesa, así que el cobro se detuvo:\n\n" + ex.Message,
                    "Cobro por tiempo", System.Windows.Forms.MessageBoxButtons.OK,
                    System.Windows.Forms.MessageBoxIcon.Warning);
                // If the stop fails, checkout is halted, so the bill is never closed without its
                // time.
                return false;
            }
        }

        /// <summary>
        /// PREGUNTAR ANTES DE DETENER: imprimir la cuenta puede detener el reloj, pero es
        /// legítimo imprimirla con la mesa aún en juego (la usa el mesero para enseñar la cuenta).
        /// Devuelve false si se cancela.
        /// </summary>
        private bool OfrecerDetenerRelojAntesDeImprimir()
        {
            if (_tiempoSvc == null) return true;
            RefrescarEstadoTiempo();
            if (_periodoAbierto == null) return true;

            var cobro = TiempoMesaService.Previsualizar(_periodoAbierto, AhoraTiempo);
            var r = DevExpress.XtraEditors.XtraMessageBox.Show(
                $"La mesa tiene el reloj CORRIENDO ({TiempoMesaCalculo.FormatoDuracion(cobro.MinutosTranscurridos)}, {cobro.Importe:C2}).\n\n" +
                "SÍ  → se detiene el reloj y el tiempo sale en la cuenta.\n" +
                "NO  → se imprime SIN el tiempo (siguen jugando).",
                "Imprimir cuenta con tiempo", System.Windows.Forms.MessageBoxButtons.YesNoCancel,
                System.Windows.Forms.MessageBoxIcon.Question);
            // Cancel stops the print. No leaves the clock running and prints without the time.
            if (r == System.Windows.Forms.DialogResult.Cancel) return false;
            if (r == System.Windows.Forms.DialogResult.No) return true; // imprimir sin detener

            try
            {
                _tiempoSvc.DetenerTiempo(_periodoAbierto.IdComandaTiempo, IdUsuarioActor ?? 0);
                CargarDetalleComanda();
                RefrescarEstadoTiempo();
            }
            catch (Exception ex)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(ex.Message, "Cobro por tiempo",
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                // A failed stop halts the print, so a bill that was meant to include the time
                // never prints without it.
                return false;
            }
            return true;
        }

        private void DetenerCronometroTiempo()
        {
            // Stopped and disposed, then nulled, so a repeat call does nothing.
            _timerTiempo?.Stop();
            _timerTiempo?.Dispose();
            _timerTiempo = null;
        }

        // ================== TIEMPOS DE PREPARACIÓN ==============================================
        //
        // El botón y la columna SOLO aparecen con la casilla REST_TIEMPOS_ORDENADO; apagada, la
        // columna se oculta y no se agregan los botones.

        /// <summary>Catálogo de tiempos, leído una sola vez por ventana.</summary>
        private IxriZo.Core.Restaurante.CatalogoTiempos CatTiempos =>
            _catTiempos ?? (_catTiempos = TiemposOrdenadoService.Catalogo());

        /// <summary>
        /// Lee las casillas de tiempos, muestra u oculta la columna Tiempo y agrega los botones.
        /// </summary>
        private void ConstruirBotonesTiempo()
        {
            // The options are read even when off, so the add flow sees them as false, not as stale
            // values.
            _tiemposActivos        = OpcionesRestauranteConfig.Casilla("REST_TIEMPOS_ORDENADO");
            _tiempoAsignaUltimo    = OpcionesRestauranteConfig.Casilla("REST_TIEMPO_ASIGNA_ULTIMO");
            _tiempoPreguntar       = OpcionesRestauranteConfig.Casilla("REST_TIEMPO_PREGUNTAR");
            _tiempoCancelarAgrega  = OpcionesRestauranteConfig.Casilla("REST_TIEMPO_CANCELAR_AGREGA");

            var col = gridViewComanda.Columns["Tiempo"];
            // Hidden and shown with the option, so an old column does not show when courses are
            // off.
            if (col != null) col.Visible = _tiemposActivos;

            // With courses off, no buttons are made and _btnMandarTiempo stays null.
            // RefrescarBotonMandarTiempo relies on that.
            if (!_tiemposActivos) return;

            _btnTiempoPartida  = Boton("⏱  Tiempo", IxriZo.Helpers.Diseno.Paleta.Azul, OpCambiarTiempoPartida);
            AgregarABarra(_btnTiempoPartida, GrupoBarra.Orden, 0);

            _btnMandarTiempo = Boton("▶  Mandar tiempo", IxriZo.Helpers.Diseno.Paleta.Verde, OpMandarSiguienteTiempo);
            // El ancho se mide con el texto MÁS LARGO posible, no con el actual, para que el botón
            // no cambie de tamaño al cambiar de tiempo.
            AgregarABarra(_btnMandarTiempo, GrupoBarra.Orden, MedirBoton(RotuloMasLargo()));

            RefrescarBotonMandarTiempo();
        }

        private string RotuloMasLargo()
        {
            string max = "▶  Mandar tiempo";
            // Checks the label for each course in the catalog and keeps the longest. The default
            // text is the floor.
            foreach (var t in CatTiempos.Todos)
            {
                var r = TiemposOrdenado.RotuloMandar(CatTiempos, t.Id);
                if (r != null && r.Length > max.Length) max = r;
            }
            return max;
        }

        /// <summary>Texto del botón y si hay algo pendiente. Se relee tras agregar, cobrar o mandar.</summary>
        private void RefrescarBotonMandarTiempo()
        {
            if (!_tiemposActivos || _btnMandarTiempo == null) return;

            // The course already called is read from the service, not kept here, so a call made on
            // another terminal counts too.
            _tiempoLlamado = _idComanda > 0 ? _service.ObtenerTiempoLlamado(_idComanda) : null;

            var proximo = TiemposOrdenado.Siguiente(CatTiempos, TiemposPendientes(), _tiempoLlamado);
            _btnMandarTiempo.Text = TiemposOrdenado.RotuloMandar(CatTiempos, proximo) ?? "▶  Mandar tiempo";
            // Disabled when no course remains to call.
            _btnMandarTiempo.Enabled = proximo.HasValue;
        }

        /// <summary>
        /// Tiempos de los detalles AÚN sin enviar a cocina (status activo). Los que no tienen
        /// tiempo cuentan como NULL.
        /// </summary>
        private List<int?> TiemposPendientes()
        {
            var lista = new List<int?>();
            foreach (DataRow r in _dtDetalle.Rows)
            {
                // Skips rows with no status and rows already sent. Only active rows are still
                // pending.
                if (r["Status"] == DBNull.Value || Convert.ToInt32(r["Status"]) != (int)eStatusDetalle.Activo)
                    continue;
                // Rows with no course are added as null, not dropped, so the next-course logic can
                // still see them.
                lista.Add(r["Tiempo"] == DBNull.Value ? (int?)null : Convert.ToInt32(r["Tiempo"]));
            }
            return lista;
        }

        /// <summary>
        /// Tiempo con el que arranca el selector al capturar: se decide con el tiempo que ya tiene
        /// el artículo, el del último platillo capturado (la línea más alta con tiempo) y el ajuste
        /// de asignar el último.
        /// </summary>
        private int TiempoSugerido(int idArticulo)
        {
            int? ultimoManual = null;
            // Starts at TagRegresarFamilias as the floor. Only lines numbered above it count as
            // captured dishes.
            int cualManual = TagRegresarFamilias;
            foreach (DataRow r in _dtDetalle.Rows)
            {
                // Rows with no course or no line number do not count.
                if (r["Tiempo"] == DBNull.Value || r["Linea"] == DBNull.Value) continue;
                int linea = Convert.ToInt32(r["Linea"]);
                // Keeps the course of the highest line number, which is taken as the last dish
                // captured.
                if (linea > cualManual) { cualManual = linea; ultimoManual = Convert.ToInt32(r["Tiempo"]); }
            }
            return TiemposOrdenado.AlCapturar(CatTiempos, _service.ObtenerTiempoArticulo(idArticulo),
                                              ultimoManual, _tiempoAsignaUltimo);
        }

        /// <summary>
        /// Tiempo con el que se CAPTURA un platillo. seguir=false si el mesero canceló el selector
        /// y el ajuste indica no agregar el platillo.
        /// </summary>
        private int? TiempoParaCaptura(int idArticulo, string nombreArticulo, out bool seguir)
        {
            seguir = true;
            if (!_tiemposActivos) return null;

            int sugerido = TiempoSugerido(idArticulo);
            // Without asking, the suggested course is used as is.
            if (!_tiempoPreguntar) return sugerido;

            var elegido = FrmElegirTiempo.Elegir(this, "¿En qué tiempo sale «" + nombreArticulo + "»?", CatTiempos, sugerido);
            if (elegido.HasValue) return elegido.Value;

            // Cancelling the picker either falls back to a course or returns null. The option
            // decides, and null means the dish is not added.
            var despues = TiemposOrdenado.TrasCancelarSelector(_tiempoCancelarAgrega, sugerido);
            if (despues == null) seguir = false;
            return despues;
        }

        /// <summary>
        /// Cambia el tiempo del platillo enfocado, si todavía NO se envió a cocina. Recarga la
        /// grilla y deja enfocada la misma fila.
        /// </summary>
        private void OpCambiarTiempoPartida()
        {
            int rfh = gridViewComanda.FocusedRowHandle;
            // A negative handle means no data row is focused, for example on a group row or an
            // empty grid.
            if (rfh < 0)
            {
                XtraMessageBox.Show("Toque primero el platillo al que se le cambiará el tiempo.",
                    "Tiempo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            object st = gridViewComanda.GetRowCellValue(rfh, "Status");
            // Only active, unsent rows can change course. A missing status counts as already sent.
            if (st == null || st == DBNull.Value ||
                Convert.ToInt32(st) != (int)eStatusDetalle.Activo)
            {
                XtraMessageBox.Show("Ese platillo ya se envió a cocina: su tiempo ya no se puede cambiar.",
                    "Tiempo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int idDetalle = Convert.ToInt32(gridViewComanda.GetRowCellValue(rfh, "IdDetalleComanda"));
            object tiempoActual = gridViewComanda.GetRowCellValue(rfh, "Tiempo");
            var cat = CatTiempos;
            // Normalizar turns the raw value, including null, into a valid catalog id, so the
            // picker always starts on a real course.
            int actual = cat.Normalizar(tiempoActual == null || tiempoActual == DBNull.Value
                ? (int?)null : Convert.ToInt32(tiempoActual));
            var artNombre = Convert.ToString(gridViewComanda.GetRowCellValue(rfh, "Articulo")) ?? string.Empty;

            string titulo = artNombre.Trim().Length > 0 ? "¿En qué tiempo sale «" + artNombre.Trim() + "»?"
                : "¿En qué tiempo sale?";
            int? elegido = FrmElegirTiempo.Elegir(this, titulo, CatTiempos, actual);
            // A cancel, or choosing the same course, does nothing and saves a needless write.
            if (elegido == null || elegido.Value == actual) return;

            try
            {
                // A false result means another terminal sent the row first. The grid is still
                // reloaded to show that state.
                if (!_service.CambiarTiempoPartida(idDetalle, elegido.Value))
                    XtraMessageBox.Show("No se pudo cambiar: el platillo se acaba de enviar desde otra terminal.",
                        "Tiempo", MessageBoxButtons.OK, MessageBoxIcon.Information);
                CargarDetalleComanda(); // refresca la grilla
                // Sigue enfocada la misma fila para cambiarla otra vez de inmediato.
                gridViewComanda.FocusedRowHandle = Math.Min(rfh, gridViewComanda.RowCount - 1);
            }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Tiempo", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        }

        private void OpMandarSiguienteTiempo()
        {
            // Allows an override from a supervisor when the user lacks the send permission.
            if (!RoleGuard.RequirePermissionOSupervisor(this, "FUNC_REST_ORDENAR", "Mandar el siguiente tiempo a cocina")) return;
            try
            {
                var res = _service.EnviarConExistencia(_idComanda, AlmacenDeLaComanda,
                    AlcanceEnvioCocina.SiguienteTiempo);
                var enviados = res.Enviados;

                // Nothing was called and nothing was sent. Stock is the only reason worth naming.
                if (res.TiempoLlamado == null && enviados.Count == 0)
                {
                    CargarDetalleComanda();
                    if (res.Retenidos.Count > 0)
                        XtraMessageBox.Show(res.AvisoRetenidos("con el siguiente tiempo"),
                            "Sin inventario suficiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    else
                        XtraMessageBox.Show("No hay platillos retenidos de otro tiempo.",
                            "Tiempos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Prints only the items just sent. When none were sent, an empty list is used.
                var resultados = enviados.Count > 0
                    ? new ComandaPrintService().ImprimirComanda(_idComanda, soloRecienEnviadas: true, todasLasLineas: false, idsDetalle: enviados)
                    : new System.Collections.Generic.List<string>();

                CargarDetalleComanda();
                var nombreTiempo = TiemposOrdenado.Nombre(CatTiempos, res.TiempoLlamado);
                XtraMessageBox.Show(
                    $"Se mandó «{nombreTiempo}»: {enviados.Count} partida(s) a cocina.\n\n" + string.Join("\n", resultados),
                    "Tiempos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Items held back for lack of stock are reported after the send, so the waiter
                // knows they did not go out.
                if (res.Retenidos.Count > 0)
                    XtraMessageBox.Show(res.AvisoRetenidos("con «" + nombreTiempo + "»"),
                        "Sin inventario suficiente", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex) { XtraMessageBox.Show(ex.Message, "Tiempos", MessageBoxButtons.OK, MessageBoxIcon.Error); }
        }

        /// <summary>
        /// Columna Tiempo: número → nombre del catálogo, NULL → "". Sin esto la columna saldría como
        /// "0/1/2" y sería inútil para la cocina.
        /// </summary>
        private void GridComanda_TextoTiempo(object sender,
            DevExpress.XtraGrid.Views.Base.CustomColumnDisplayTextEventArgs e)
        {
            // This handler sees every column, so all but Tiempo are left alone.
            if (e.Column == null || e.Column.FieldName != "Tiempo") return;
            e.DisplayText = e.Value == null || e.Value == DBNull.Value
                ? ""
                : TiemposOrdenado.Nombre(CatTiempos, Convert.ToInt32(e.Value));
        }

        /// <summary>
        /// Explica por qué no hay nada que enviar: lo pendiente es de un tiempo que todavía no se
        /// llama. null si los tiempos están apagados o no hay tiempo siguiente.
        /// </summary>
        private string MotivoNadaQueEnviar()
        {
            if (!_tiemposActivos) return null;
            var proximo = TiemposOrdenado.Siguiente(CatTiempos, TiemposPendientes(), _tiempoLlamado);
            // With no next course the reason lies elsewhere, so null lets the caller show its own
            // message.
            if (proximo == null) return null;
            var nombre = TiemposOrdenado.Nombre(CatTiempos, proximo);
            return $"Lo pendiente es de «{nombre}», que todavía no se llama. Cuando la mesa esté lista, use «Mandar {nombre}».";
        }

        // ================== DIBUJO Y APOYOS =====================================================

        private static readonly Color[] _paletaCategoria =
        {
            IxriZo.Helpers.Diseno.Paleta.Azul,
            IxriZo.Helpers.Diseno.Paleta.Verde,
            IxriZo.Helpers.Diseno.Paleta.Morado,
            IxriZo.Helpers.Diseno.Paleta.Naranja,
            IxriZo.Helpers.Diseno.Paleta.Teal,
            IxriZo.Helpers.Diseno.Paleta.Rojo,
            IxriZo.Helpers.Diseno.Paleta.Gris,
            IxriZo.Helpers.Diseno.Paleta.Ambar,
        };

        /// <summary>
        /// Shared across calls and never disposed. It wraps text and trims at a whole word.
        /// </summary>
        private static readonly StringFormat SfCentro = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisWord,
        };

        /// <summary>
        /// Single line, trimmed at a character, for labels that must not wrap.
        /// </summary>
        private static readonly StringFormat SfCentroUnaLinea = new StringFormat
        {
            Alignment = StringAlignment.Center,
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
        };

        // Copia repetida del primer commit (CajonBarra ya está en otra pieza de FrmComanda), fuera de la compilación.
#if COPIA_REPETIDA
        /// <summary>Un grupo de la barra: su caja, su título y los botones que contiene.</summary>
        private sealed class CajonBarra
        {
            public System.Windows.Forms.Panel Caja;
            public LabelControl Titulo;
            public readonly List<System.Windows.Forms.Control> Botones = new List<System.Windows.Forms.Control>();
        }

#endif
        /// <summary>Avisa de actividad del usuario (teclado o ratón) sin consumir el mensaje.</summary>
        private sealed class FiltroActividad : System.Windows.Forms.IMessageFilter
        {
            private const int WM_KEYDOWN = 0x0100;
            private const int WM_MOUSEMOVE = 0x0200;
            private const int WM_LBUTTONDOWN = 0x0201;
            private const int WM_RBUTTONDOWN = 0x0204;

            private readonly Action _tocar;

            public FiltroActividad(Action tocar)
            {
                _tocar = tocar;
            }

            /// <summary>
            /// Returning false always lets the message go on to its target. The filter only
            /// watches.
            /// </summary>
            public bool PreFilterMessage(ref System.Windows.Forms.Message m)
            {
                // Only key presses, mouse moves and left or right clicks count as activity.
                if (m.Msg is WM_KEYDOWN or WM_MOUSEMOVE or WM_LBUTTONDOWN or WM_RBUTTONDOWN)
                    _tocar();
                return false;
            }
        }

        private readonly partial record struct CantidadDelCodigo(decimal Cantidad, decimal Monto, decimal Factor);
    }
}
