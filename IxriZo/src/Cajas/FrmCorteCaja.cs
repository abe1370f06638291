/*
 * Shows a cash-register cut screen with two tabs: an informational X cut that reads the open
 * shift's totals, and a Z cut that compares counted cash with expected cash and closes the
 * register. On load it decides which register is being cut and stores that in _idCajaCorte; the
 * reads, exports and the final close all pass that same id. The Z tab is filled in a fixed order
 * (opening fund, header summary, payment breakdown, withdrawals and increments) into fields that
 * the expected-cash calculation reuses. Any failed read stores a reason in _datosNoConfiables,
 * which blanks the arqueo and blocks the close. Closing runs permission, lock, count, card and
 * Lanvevik checks, then commits through CajaService.GenerarCorteZ and treats errors before and
 * after that commit differently.
 */
using IxriZo.Helpers;
using DevExpress.XtraEditors;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using DevExpress.Data;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Impresion;
using WVentas = IxriZo.Ventas.TemaTouch;

namespace IxriZo.Cajas
{
    // Corte de caja: corte X (informativo) y corte Z (cierre definitivo de la caja).
    // El diseño usa filas y columnas que se anclan solas.
    public class FrmCorteCaja : DevExpress.XtraEditors.XtraForm
    {
        /// <summary>
        /// Cash sales of the cut, set by CargarDesgloseZ from ObtenerTotalesCaja. It is one of the
        /// terms of the expected cash, and MarcarCifrasComoNoLeidas resets it to 0.
        /// </summary>
        private decimal _ventasEfectivo;
        /// <summary>
        /// Withdrawals of the cut, set by CargarMovimientosZ. They are subtracted in full from the
        /// expected cash, including the purchase part that _egresosEfectivo also holds.
        /// </summary>
        private decimal _retiros;
        /// <summary>
        /// Cash increments of the cut, set by CargarMovimientosZ and added to the expected cash.
        /// </summary>
        private decimal _incrementos;
        // Egresos de COMPRA sobre proveedor contado-efectivo que salieron de ESTE corte
        // (ya van dentro de los retiros, como línea «De compras»).
        private decimal _egresosEfectivo;
        /// <summary>
        /// Recovered collections, set by CargarDesgloseZ. CalcularEfectivoEsperadoZ adds them to
        /// the expected cash together with cash sales.
        /// </summary>
        private decimal _cobranzaRescatada;
        // Si las cifras del corte no se pudieron leer, aquí queda el motivo y la caja no
        // se deja cerrar. No cerrar la caja en ceros silenciosos.
        private string? _datosNoConfiables;
        // Por defecto opera la caja ACTUAL sobre la tienda; si se especifica, el corte va
        // sobre esa otra caja, aunque la tienda tenga muchas cajas abiertas a la vez.
        private int? _idCajaCorte;
        /// <summary>
        /// Label of the register picked from the list when several were open. It stays empty when
        /// the register comes from the terminal or is the only one open, and then the window title
        /// gets no extra segment.
        /// </summary>
        private string _etiquetaCajaCorte = "";

        public FrmCorteCaja()
        {
            // InitializeComponent must run first, because ConfigurarUi sets fonts and colors on
            // controls that exist only after it. Data loading waits for the Load event.
            InitializeComponent();
            ConfigurarUi();
        }

        // ---------------------------------------------------------------------
        // Fuentes y colores: el corte se lee de lejos, así que el detalle crítico
        // sale resaltado.
        // ---------------------------------------------------------------------
        private void ConfigurarUi()
        {
            // Three bold sizes: 13 for the tab titles, 9 for ordinary values, and 11 for the grand
            // total and cash-in-register figures that must stand out.
            Font fTitulo = WVentas.Fuente(13f, true);
            Font fBase = WVentas.Fuente(9f, true);
            Font fDestacada = WVentas.Fuente(11f, true);

            lblXTitulo.Appearance.Font = fTitulo;
            lblZTitulo.Appearance.Font = fTitulo;
            lblXAviso.Appearance.ForeColor = WVentas.TextoTenue;
            lblZAviso.Appearance.Font = fBase;
            // The Z notice uses the danger color because that tab closes the register.
            lblZAviso.Appearance.ForeColor = WVentas.Peligro;

            foreach (var l in new[]
            {
                txtXFechaHora, txtXNumVentas, txtXTotalVentas, txtXTotalDescuentos,
                txtXTotalEfectivo, txtXTotalTarjeta, txtXTotalTransferencia, txtXTotalOtros,
                txtXFondoInicial, txtXRetiros, txtXIncrementos
            })
            {
                l.Appearance.Font = fBase;
            }
            foreach (var l in new[] { lblXGranTotal, txtXGranTotal, lblXEfectivoEnCaja, txtXEfectivoEnCaja })
            {
                l.Appearance.Font = fDestacada;
            }
            // Each payment-method total takes the solid color of its method, so cash, card,
            // transfer and other can be told apart at a glance.
            txtXTotalEfectivo.Appearance.ForeColor = WVentas.PagoEfectivo.Solido;
            txtXTotalTarjeta.Appearance.ForeColor = WVentas.PagoTarjeta.Solido;
            txtXTotalTransferencia.Appearance.ForeColor = WVentas.PagoTransferencia.Solido;
            txtXTotalOtros.Appearance.ForeColor = WVentas.PagoOtros.Solido;

            // El arqueo de la derecha era la parte peor leída.
            foreach (var l in new[] { lblZEfectivoEsperado, lblZEfectivoReal, lblZDiferencia })
            {
                l.Appearance.Font = fBase;
            }
            foreach (var t in new[] { txtZEfectivoEsperado, txtZEfectivoReal, txtZDiferencia })
            {
                // The arqueo text boxes take their font through Properties.Appearance. The labels
                // above take it on Appearance directly.
                t.Properties.Appearance.Font = fBase;
            }

            // The close button gets the accent background, white text and a hand cursor so it
            // stands apart from Cancel.
            btnRealizarCorteZ.Appearance.BackColor = WVentas.Acento;
            btnRealizarCorteZ.Appearance.ForeColor = Color.White;
            btnRealizarCorteZ.Appearance.Font = WVentas.Fuente(btnRealizarCorteZ.Font.Size, true);
            btnRealizarCorteZ.Cursor = Cursors.Hand;
        }

        // Acotar al área de trabajo disponible, para que la ventana no se salga de la pantalla.
        private void AcotarAlAreaDeTrabajo()
        {
            try
            {
                // Uses the screen of the owner window when there is one, and this form's own
                // screen otherwise, so the size is bounded by the monitor where the dialog
                // appears.
                var area = Screen.FromControl(Owner ?? this).WorkingArea;
                int ancho = Math.Min(Width, area.Width);
                int alto = Math.Min(Height, area.Height);
                // When the form already fits, StartPosition and Location are left untouched and
                // the designer's CenterParent still applies.
                if (ancho == Width && alto == Height)
                {
                    return;
                }

                // Positioning becomes manual because the size changed. Example: a 1100×580 form on
                // a 1024×768 working area becomes 1024×580 and is placed at area.Left + 0 and
                // area.Top + (768 − 580) / 2 = area.Top + 94. Math.Max keeps either offset from
                // going negative.
                StartPosition = FormStartPosition.Manual;
                Size = new Size(ancho, alto);
                Location = new Point(
                    area.Left + Math.Max(0, (area.Width - Width) / 2),
                    area.Top + Math.Max(0, (area.Height - Height) / 2));
            }
            catch (Exception ex)
            {
                // A failure only costs the resizing: it is logged at debug level and loading
                // continues.
                AppLogger.Debug("[FrmCorteCaja] acotar a la pantalla: " + ex.Message);
            }
        }

        // Los botones por persona y por mesero son OPCIONALES: salen solo si el módulo
        // relacionado está activo. El corte es la pantalla donde un cajero se da cuenta
        // de que le falta dinero, así que no puede tener ruido encima.
        private void MostrarBotonesOpcionales()
        {
            try
            {
                // Each button's check runs in its own try, so a failure on one leaves the other
                // button's visibility unaffected. A button whose check throws keeps the hidden
                // state set in the designer.
                btnPorPersona.Visible = IxriZo.Pedidos.DesgloseRepartidorService.Habilitado();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmCorteCaja] botón por repartidor: " + ex.Message);
            }

            try
            {
                btnPorMesero.Visible = CorteRestauranteSql.ModuloActivo();
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[FrmCorteCaja] botón por mesero: " + ex.Message);
            }
        }

        // ---------------------------------------------------------------------
        // Propinas por mesero. Es INFORMATIVO: la caja no se mueve por esto.
        // ---------------------------------------------------------------------
        private void btnPorMesero_Click(object sender, EventArgs e)
        {
            try
            {
                int tienda = CajaService.TiendaActual;
                // El corte abierto de la caja que se está cortando (o la actual del terminal).
                var corte = CorteRestauranteSql.DelCorteAbierto(tienda, _idCajaCorte ?? CajaService.CajaActual);
                // A null result means the open cut has no restaurant data yet. The user is told,
                // and no window opens.
                if (corte == null)
                {
                    XtraMessageBox.Show(this,
                        "Este corte no tiene cuentas de restaurante ni propinas todavía.", "Por mesero",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The tips window gets the open cut with an open-ended range (hasta null) and no
                // closing id, because the register has not been closed yet.
                using (var f = new IxriZo.Restaurante.FrmMeserosCorte(corte,
                           desde: corte.Desde, hasta: null, titulo: "corte abierto", idCierreCaja: null))
                {
                    f.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                // The error is recorded through ErroresUi and its message shown as a warning. The
                // cut screen stays open and usable.
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmCorteCaja.PorMesero", ex);
                DevExpress.XtraEditors.XtraMessageBox.Show(this, ex.Message, "Por mesero",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        // Tras cerrar la caja: si el corte traía propina y el módulo está activo, se
        // ofrece repartirla.
        private void OfrecerRepartoPropinas(int cierreId)
        {
            try
            {
                // Runs only after a successful close and receives the id returned by
                // RegistrarCierre. Every early return leaves the close as it is: module off, no
                // data for that closing, unreadable tips, a zero or negative total, or a split
                // that already exists.
                if (!CorteRestauranteSql.ModuloActivo())
                {
                    return;
                }
                var datos = CorteRestauranteSql.DelCierre(cierreId);
                if (datos == null)
                {
                    return;
                }
                // Propina ilegible: repartir encima de eso reparte cifras falsas a todo el
                // personal. Sin reparto y diciéndolo.
                if (!datos.PropinaLegible)
                {
                    XtraMessageBox.Show(this,
                        "El corte quedó registrado, pero las PROPINAS de este corte no se pudieron leer, " +
                        "así que el reparto no se ofrece ahora. Se puede hacer después desde " +
                        "Caja → Consulta de cierres → «Meseros y propinas».",
                        "Reparto de propinas", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                // A zero or negative total leaves nothing to split, and no message is shown.
                if (datos.TotalPropinas <= 0)
                {
                    return;
                }
                // Si ya hay reparto para este cierre, no se vuelve a ofrecer.
                if (RepartoPropinaService_ExisteReparto(cierreId))
                {
                    return;
                }

                // Confirmación APARTE del reparto: a veces se quiere repartir después.
                if (XtraMessageBox.Show(this,
                        $"Este corte trae {datos.TotalPropinas:C2} de propinas.\n\n" +
                        "¿Repartirlas ahora entre el personal? " +
                        "(También se puede hacer después desde Caja → Consulta de cierres → «Meseros y propinas».)",
                        "Reparto de propinas",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                {
                    return;
                }

                // The permission check runs only after the user answered yes. A refusal ends the
                // offer here without a further message from this method.
                if (!IxriZo.Security.RoleGuard.RequirePermissionOSupervisor(
                        this, "FUNC_REST_REPARTO_PROPINAS",
                        "Repartir la propina del corte"))
                {
                    return;
                }

                // The split window receives the closing id and the same tip total that the
                // question above displayed.
                using (var f = new IxriZo.Restaurante.FrmRepartoPropinas(cierreId, datos.TotalPropinas))
                {
                    f.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                // El corte ya quedó cerrado: se reporta con el mensaje real.
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmCorteCaja.OfrecerRepartoPropinas", ex);
                // This catch runs after the commit, so the message states that the cut is recorded
                // and points to where the split can be done later.
                DevExpress.XtraEditors.XtraMessageBox.Show(this,
                    "El corte quedó registrado, pero no se pudo abrir el reparto de propinas: " + ex.Message +
                    "\n\nSe puede hacer después desde Caja → Consulta de cierres → «Meseros y propinas».",
                    "Reparto de propinas",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Wraps ExisteRepartoParaCorte so that any exception counts as "no split yet". In that
        /// case the offer is shown again instead of ending the method.
        /// </summary>
        private static bool RepartoPropinaService_ExisteReparto(int cierreId)
        {
            try { return IxriZo.Restaurante.RepartoPropinaService.ExisteRepartoParaCorte(cierreId); }
            catch { return false; }
        }

        // ---------------------------------------------------------------------
        // Desglose por persona (repartidores): qué movió cada una
        // ---------------------------------------------------------------------
        private void btnPorPersona_Click(object sender, EventArgs e)
        {
            // Opens the per-person breakdown with no arguments. Unlike the waiter button, it
            // passes neither the register being cut nor a cut id.
            using (var f = new FrmDesgloseRepartidorCorte())
            {
                f.ShowDialog(this);
            }
        }

        // ---------------------------------------------------------------------
        // Carga: la caja, el corte X, el desglose por forma de pago y los totales.
        // ---------------------------------------------------------------------
        private void FrmCorteCaja_Load(object sender, EventArgs e)
        {
            // Runs before anything else so the window fits the screen even when loading stops
            // early.
            AcotarAlAreaDeTrabajo();

            // El corte resume VENTAS Y MOVIMIENTOS: con la base caída no hay resumen que
            // calcular.
            ConexionCentral.AsegurarConexion();

            // Abrirlo sin caja elegida empujaba a hacer un corte en ceros. O se elige caja
            // o se cierra esto.
            if (!CajaService.RequiereCajaAbierta(this))
            {
                // The close is posted with BeginInvoke so it runs after the Load handler returns,
                // rather than inside it.
                BeginInvoke(new Action(Close));
                return;
            }

            // Qué caja se corta: la amarrada al terminal, la única abierta o la que se elija.
            if (!ResolverCajaDelCorte())
            {
                // Same deferred close when no register could be chosen. ResolverCajaDelCorte has
                // already shown the reason.
                BeginInvoke(new Action(Close));
                return;
            }
            // Example: store "Centro", session register "Caja 1" and picked label "Caja 3" give
            // "Corte de Caja – Centro / Caja 1 / Caja 3". Empty parts are left out, and "Tienda"
            // is used when no current user is set.
            Text = "Corte de Caja – " + (Program.UsuarioActual?.NombreTienda ?? "Tienda")
                + (string.IsNullOrEmpty(Program.UsuarioActual?.NombreCaja)
                    ? ""
                    : " / " + Program.UsuarioActual!.NombreCaja)
                + (string.IsNullOrEmpty(_etiquetaCajaCorte) ? "" : " / " + _etiquetaCajaCorte);
            MostrarBotonesOpcionales();

            // The X tab loads first. Its errors are reported inside CargarCorteX and do not stop
            // the Z tab from loading.
            CargarCorteX();

            // --- Corte Z ---
            txtZFechaCorte.Text = FormatoFechaDocumento.FechaHora(IxriZo.Configuracion.HorarioSistema.AhoraDelServidorOLocal());

            // Se captura con el desglose, no a mano: así queda quién contó cada billete.
            txtZEfectivoReal.Properties.ReadOnly = true;
            // Real cash cannot be typed. A double click opens the denomination count, which sets
            // this EditValue and fills _denominacionesCierre.
            txtZEfectivoReal.ToolTip = "Doble clic para capturar desglose";
            txtZEfectivoReal.DoubleClick += (_, _) => CapturarDesgloseCierre();

            // Se recalcula siempre ligado a su fuente, para que la diferencia no quede vieja.
            txtZEfectivoReal.EditValueChanged += (s, ev) => CalcularDiferenciaZ();
            // These handlers are attached before the opening fund is assigned, so the expected
            // cash follows any later fund change. The explicit CalcularEfectivoEsperadoZ at the
            // end recomputes it once every figure is loaded.
            txtZFondoInicial.EditValueChanged += (s, ev) => CalcularEfectivoEsperadoZ();

            // Se hace AQUÍ, cuando ya se sabe qué caja se cierra (ResolverCajaDelCorte),
            // y ANTES de CargarResumenZ.
            try
            {
                // The fund is read for the same _idCajaCorte passed to every other query. That id
                // can be null when no register was open.
                txtZFondoInicial.EditValue = CajaService.ObtenerFondoInicialEfectivo(
                    CajaService.TiendaActual, _idCajaCorte);
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FrmCorteCaja] no se pudo leer el fondo inicial", ex);
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "No se pudo leer el fondo inicial de la caja, así que el corte no se puede calcular." +
                    "\n\nRevise la conexión y vuelva a abrir esta pantalla.",
                    "Corte de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Without an opening fund every expected-cash figure would be wrong, so the window
                // closes instead of showing a cut.
                BeginInvoke(new Action(Close));
                return;
            }

            // Order matters. CargarDesgloseZ clears _datosNoConfiables on success, and
            // CargarMovimientosZ can set it again on failure. Swapping the two would let a good
            // breakdown erase a failed movement read. Each of the three loads calls
            // ObtenerTotalesCaja on its own.
            CargarResumenZ();
            CargarDesgloseZ();
            CargarMovimientosZ();
            // Final recompute with fund, cash sales, recovered collections, withdrawals and
            // increments all in place. If any read failed, it blanks the figures instead.
            CalcularEfectivoEsperadoZ();
        }

        // Con UNA caja abierta se corta esa. Con VARIAS no se puede asumir cuál: cerrar la
        // de otro cajero es un desastre, se pregunta. Devuelve false si no hay caja que
        // cortar, o si hay varias y nadie eligió.
        //
        // La caja AMARRADA AL TERMINAL se usa directo, sin preguntar.
        private bool ResolverCajaDelCorte()
        {
            // 1) Caja amarrada a este terminal: se corta esa, sin volver a preguntar.
            if (CajaService.CajaActual is int cajaAmarrada && cajaAmarrada > 0)
            {
                // With a register tied to the terminal, the id cut is whatever
                // ResolverCajaCorteAbierto returns for it, not the raw session value. No label is
                // set in this case.
                _idCajaCorte = CajaService.ResolverCajaCorteAbierto(CajaService.TiendaActual, cajaAmarrada);
                return true;
            }

            // 2) No hay caja amarrada. Se leen las cajas abiertas; si no se pueden leer,
            //    no es seguro elegir y no se abre el corte.
            List<CajaService.CajaAbiertaInfo> abiertas;
            try
            {
                abiertas = CajaService.ObtenerCajasAbiertas(CajaService.TiendaActual);
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FrmCorteCaja] no se pudieron leer las cajas abiertas", ex);
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "No se pudo consultar qué cajas están abiertas, así que no es seguro elegir cuál cortar." +
                    "\n\nRevise la conexión y vuelva a abrir esta pantalla.",
                    "Corte de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Returning false after a failed read makes Load close the window.
                return false;
            }

            // Una sola abierta: esa. Ninguna: caja nula.
            if (abiertas.Count <= 1)
            {
                // Zero open registers leave _idCajaCorte null and still return true. One open
                // register uses its IdCaja, which can itself be null.
                _idCajaCorte = abiertas.Count == 1 ? abiertas[0].IdCaja : null;
                return true;
            }

            // Hay VARIAS abiertas y este terminal no tiene caja amarrada: no hay manera
            // honesta de elegir sin adivinar, así que se deja elegir.
            var elegida = ElegirCajaAbierta(abiertas);
            // A null row means the user cancelled or the chosen id no longer matched any row.
            if (elegida == null)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "Hay varias cajas abiertas en la tienda y este terminal no tiene caja asignada.\n\n" +
                    "Sin elegir una, el corte cerraría la caja de otro cajero: no se abrió el corte.",
                    "Corte de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // A row without IdCaja is refused. A null id means the default register (see the
            // _idCajaCorte note), not the one chosen here.
            if (elegida.IdCaja is not int idElegida)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "Ese corte no tiene caja registrada (apertura antigua), así que no se puede cortar\n" +
                    "desde aquí sin arriesgar cerrar la caja de otro cajero.\n\n" +
                    "Cierre primero las demás cajas, o haga el corte desde el terminal de esa caja.",
                    "Corte de caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // Both the id and the label are kept. Load appends the label to the window title.
            _idCajaCorte = elegida.IdCaja;
            _etiquetaCajaCorte = elegida.Caja;
            return true;
        }

        // Deja escoger la caja a cortar entre las que están abiertas. El valor que vuelve
        // es la FILA elegida: así se distingue «no quiso elegir» de «la caja no tiene número».
        private static CajaService.CajaAbiertaInfo? ElegirCajaAbierta(List<CajaService.CajaAbiertaInfo> abiertas)
        {
            // The lookup's value is IdCorteCaja, not IdCaja. Every open cut has its own cut id
            // while the register id can be null, so rows stay distinct and the caller can detect a
            // row with no register.
            var lookUp = new LookUpEdit();
            lookUp.Properties.DataSource = abiertas;
            lookUp.Properties.DisplayMember = nameof(CajaService.CajaAbiertaInfo.Descripcion);
            lookUp.Properties.ValueMember = nameof(CajaService.CajaAbiertaInfo.IdCorteCaja);
            lookUp.Properties.PopulateColumns();

            // Sólo se muestra la descripción.
            lookUp.Properties.Columns.Clear();
            lookUp.Properties.Columns.Add(new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Descripcion", "Caja abierta"));
            lookUp.EditValue = null;

            var args = new XtraInputBoxArgs
            {
                Caption = "¿Cuál caja va a cortar?",
                Prompt = "Este terminal no tiene caja asignada y hay VARIAS cajas abiertas.\n" +
                         "Elija la caja del corte (se cerrará ESA caja y su efectivo):",
                Editor = lookUp,
                DefaultResponse = null
            };

            // The input box returns the editor's value. Null or DBNull means nothing was chosen or
            // the dialog was cancelled.
            object resultado = XtraInputBox.Show(args);
            if (resultado == null || resultado == DBNull.Value)
            {
                return null;
            }

            // The chosen cut id is matched back to its row. If no row has it, null is returned,
            // the same as for a cancel.
            int idCorteElegido = Convert.ToInt32(resultado);
            foreach (var c in abiertas)
            {
                if (c.IdCorteCaja == idCorteElegido)
                {
                    return c;
                }
            }
            return null;
        }

        // ---------------------------------------------------------------------
        // Corte X
        // ---------------------------------------------------------------------
        private void CargarCorteX()
        {
            try
            {
                // Reads the X figures for the register being cut. Any exception jumps to the
                // catch, which shows the error and leaves the labels with their previous text.
                var datos = CajaService.GenerarCorteX(CajaService.TiendaActual, _idCajaCorte);

                // Corte ciego: los importes no se muestran.
                bool ciego = CorteCandados.CorteXOcultaImportes();

                // Formats an amount as "$" plus N2 (1234.5 becomes "$1,234.50" under a culture
                // that groups with commas). In blind mode it returns a dash string instead, so
                // every amount label hides its value the same way.
                string ImporteX(decimal v)
                {
                    if (!ciego)
                    {
                        return "$" + v.ToString("N2");
                    }
                    return "——";
                }

                // Date and sale count are shown even in blind mode; only amounts pass through
                // ImporteX.
                txtXFechaHora.Text = FormatoFechaDocumento.FechaHora(datos.FechaHora);
                txtXNumVentas.Text = datos.NumVentas.ToString();
                txtXTotalVentas.Text = ImporteX(datos.MontoTotalVentas);
                txtXTotalDescuentos.Text = ImporteX(datos.TotalDescuentos);

                // Binding the DataTable makes the grid create its columns from the table. That is
                // why the configuration below runs only when Columns.Count is above zero.
                gridControlCorteX.DataSource = datos.DesglosePorFormaPago;

                if (gridViewCorteX.Columns.Count > 0)
                {
                    ConfigurarColumna(gridViewCorteX, "FormaPago", "Forma de Pago", 140, "");
                    ConfigurarColumna(gridViewCorteX, "NumPagos", "# Pagos", 55, "");
                    ConfigurarColumna(gridViewCorteX, "SaldoInicial", "Fondo Inicial", 90, "N2");
                    ConfigurarColumna(gridViewCorteX, "Total", "Ventas", 90, "N2");
                    ConfigurarColumna(gridViewCorteX, "Cobranza", "Cobranza", 90, "N2");
                    ConfigurarColumna(gridViewCorteX, "Anticipos", "Anticipos", 90, "N2");
                    ConfigurarColumna(gridViewCorteX, "Monedero", "Recargas monedero", 100, "N2");
                    ConfigurarColumna(gridViewCorteX, "TraspasosRecibidos", "Traspasos recibidos", 105, "N2");
                    ConfigurarColumna(gridViewCorteX, "TraspasosEnviados", "Traspasos enviados", 105, "N2");
                    ConfigurarColumna(gridViewCorteX, "Retiros", "Retiros", 85, "N2");
                    ConfigurarColumna(gridViewCorteX, "RetirosCompras", "De compras", 90, "N2");
                    ConfigurarColumna(gridViewCorteX, "Incrementos", "Incrementos", 90, "N2");
                    ConfigurarColumna(gridViewCorteX, "Devuelto", "Devoluciones", 90, "N2");
                    ConfigurarColumna(gridViewCorteX, "TotalReal", "Total en Caja", 100, "N2");

                    // La columna Total se ve y se suma siempre, salvo en corte ciego.
                    var colTotal = gridViewCorteX.Columns["Total"];
                    // Outside blind mode, Total and TotalReal are visible and summed in the
                    // footer. In blind mode they are hidden and their summary type is None, so the
                    // footer reveals nothing.
                    if (colTotal != null)
                    {
                        colTotal.Visible = !ciego;
                        colTotal.SummaryItem.SummaryType = ciego ? SummaryItemType.None : SummaryItemType.Sum;
                        colTotal.SummaryItem.DisplayFormat = "Total: {0:N2}";
                    }

                    var colTotalReal = gridViewCorteX.Columns["TotalReal"];
                    if (colTotalReal != null)
                    {
                        colTotalReal.Visible = !ciego;
                        colTotalReal.SummaryItem.SummaryType = ciego ? SummaryItemType.None : SummaryItemType.Sum;
                        colTotalReal.SummaryItem.DisplayFormat = "Total en Caja: {0:N2}";
                    }

                    // En un corte ciego se ocultan también las demás columnas de importes.
                    foreach (var campo in new[] { "Retiros", "Incrementos", "Cobranza", "Devuelto" })
                    {
                        var colOculta = gridViewCorteX.Columns[campo];
                        if (colOculta != null)
                        {
                            colOculta.Visible = !ciego;
                        }
                    }

                    // Las columnas de saldo sólo aparecen cuando tienen algún importe.
                    foreach (var campo in new[] { "Anticipos", "Monedero", "TraspasosRecibidos", "TraspasosEnviados" })
                    {
                        var colOculta = gridViewCorteX.Columns[campo];
                        if (colOculta != null)
                        {
                            // A balance column appears only outside blind mode and when at least
                            // one row has a non-zero value. For example, a day with no transfers
                            // hides both transfer columns.
                            colOculta.Visible = !ciego && ColumnaConImporte(datos.DesglosePorFormaPago, campo);
                        }
                    }

                    // «De compras» es un desglose de Retiros, no un rubro más: aparece sólo
                    // cuando la caja le pagó a un proveedor de contado.
                    var colRetirosCompras = gridViewCorteX.Columns["RetirosCompras"];
                    if (colRetirosCompras != null)
                    {
                        // HayRetirosDeCompras, HayCredito and HayComisionBancaria come from
                        // CorteXFrm. Each one decides from the same DataTable whether its optional
                        // column appears.
                        colRetirosCompras.Visible = !ciego && CorteXFrm.HayRetirosDeCompras(datos.DesglosePorFormaPago);
                    }

                    // Sólo aparece cuando algo se cobró A CRÉDITO.
                    ConfigurarColumna(gridViewCorteX, "Credito", "A crédito", 90, "N2");
                    // Credito is configured here rather than in the list above. ConfigurarColumna
                    // does nothing when the table lacks the column, and the null check below
                    // covers the same case.
                    var colCredito = gridViewCorteX.Columns["Credito"];
                    if (colCredito != null)
                    {
                        colCredito.Visible = !ciego && CorteXFrm.HayCredito(datos.DesglosePorFormaPago);
                    }

                    // Comisión del banco por medio de pago y neto a depositar: estimados, no
                    // movimiento de efectivo; no mueven el efectivo esperado de la caja.
                    ConfigurarColumna(gridViewCorteX, "ComisionBancaria", "Comisión banco (est.)", 120, "N2");
                    ConfigurarColumna(gridViewCorteX, "NetoDepositar", "Neto a depositar (est.)", 130, "N2");
                    bool hayComision = CorteXFrm.HayComisionBancaria(datos.DesglosePorFormaPago);
                    foreach (var campoCom in new[] { "ComisionBancaria", "NetoDepositar" })
                    {
                        var colCom = gridViewCorteX.Columns[campoCom];
                        if (colCom != null)
                        {
                            colCom.Visible = !ciego && hayComision;
                        }
                    }

                    // AsegurarScroll runs last, after every column has its width and visibility.
                    IxriZo.Reportes.GridViewHelper.AsegurarScroll(gridViewCorteX);
                }

                txtXTotalEfectivo.Text = ImporteX(datos.VentasEfectivo);
                txtXTotalTarjeta.Text = ImporteX(datos.VentasTarjeta);
                txtXTotalTransferencia.Text = ImporteX(datos.VentasTransferencia);
                txtXTotalOtros.Text = ImporteX(datos.VentasOtros);
                txtXGranTotal.Text = ImporteX(datos.TotalVentas);
                // The opening fund is formatted directly, not through ImporteX, so it shows even
                // in blind mode.
                txtXFondoInicial.Text = "$" + datos.FondoInicial.ToString("N2");
                txtXRetiros.Text = ImporteX(datos.Retiros);
                txtXIncrementos.Text = ImporteX(datos.Incrementos);
                txtXEfectivoEnCaja.Text = ImporteX(datos.EfectivoEnCaja);

                var aviso = "Este corte es solo informativo. No cierra ni modifica el estado de la caja.";
                // The top-up summary is appended only when some top-ups were approved.
                // CorteRecargas.TextoCorteX receives the same "$" N2 formatter.
                if (datos.Recargas.Aprobadas > 0)
                {
                    aviso += "  |  " + IxriZo.Core.Recargas.CorteRecargas.TextoCorteX(
                        datos.Recargas,
                        v => "$" + v.ToString("N2"));
                }
                // The notice is rebuilt from its base text on each load, so a refresh does not
                // pile up top-up text.
                lblXAviso.Text = aviso;

                // Movimientos "Sin forma de pago": no se suman ni restan a ninguna forma,
                // así que el corte no los puede explicar. Se le dice al cajero y se le
                // ofrece asignarlos ANTES de cerrar.
                OfrecerAsignarFormas(datos.DesglosePorFormaPago);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmCorteCaja.CargarCorteX", ex);
                XtraMessageBox.Show($"Error al generar Corte X: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void btnRefrescarCorteX_Click(object sender, EventArgs e)
        {
            // Refresh reruns the whole X load, including the question about rows without a payment
            // form if any remain.
            CargarCorteX();
        }

        // ---------------------------------------------------------------------
        // Dashboard de caja en vivo. Se abre como ventana aparte.
        // ---------------------------------------------------------------------
        private void btnDashboard_Click(object sender, EventArgs e)
        {
            try
            {
                // The live dashboard is modal to this form and is disposed when it closes.
                using (var dash = new FrmDashboardCaja())
                {
                    dash.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmCorteCaja.btnDashboard_Click",
                    "No se pudo abrir el tablero de la caja.", ex);
            }
        }

        // ---------------------------------------------------------------------
        // Corte ciego: el Excel y el PDF llevan los mismos importes que la pantalla,
        // así que con el modo ciego encendido cada exportación se niega.
        // ---------------------------------------------------------------------
        private bool ExportacionBloqueadaPorCorteCiego()
        {
            // The blind setting is read at click time, so a configuration change applies without
            // reopening the window.
            if (!CorteCandados.CorteXOcultaImportes())
            {
                return false;
            }

            XtraMessageBox.Show(
                "Esta caja está configurada como corte ciego: no muestra los importes del corte X.\n\n" +
                "Exportar el corte los revelaría, así que la exportación está deshabilitada.",
                "Corte ciego", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return true;
        }

        // ---------------------------------------------------------------------
        // Exportación del corte a Excel / PDF
        // ---------------------------------------------------------------------
        private void btnExportarExcel_Click(object sender, EventArgs e)
        {
            if (ExportacionBloqueadaPorCorteCiego())
            {
                return;
            }

            try
            {
                // The export covers the same store and register as the screen. An empty path means
                // there is nothing to open, and no question is asked.
                var ruta = IxriZo.Cajas.CajaExportService.ExportarCorte(
                    CajaService.TiendaActual, _idCajaCorte, pdf: false);
                if (!string.IsNullOrEmpty(ruta) &&
                    XtraMessageBox.Show($"Corte exportado a:\n{ruta}\n\n¿Abrir ahora?",
                        "Exportar Excel", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    // UseShellExecute lets the system open the file with the program registered
                    // for its extension.
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true });
                }
            }
            catch (IxriZo.Cajas.CajaExportService.SinTurnoAbiertoException ex)
            {
                // No es un error: la caja no tiene turno abierto. Avisa, no usa ErroresUi.
                AppLogger.Info("[FrmCorteCaja] Exportar Excel sin turno abierto (caja " +
                               $"{_idCajaCorte?.ToString() ?? "-"}): {ex.Message}");
                // A register without an open shift is reported as information and logged at Info
                // level, with no error record.
                XtraMessageBox.Show(ex.Message, "Exportar Excel", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmCorteCaja.btnExportarExcel_Click", ex);
                XtraMessageBox.Show($"No se pudo exportar a Excel:\n{ex.Message}", "Exportar Excel",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Abre la ventana de respaldos de la base de datos.
        private void btnBackupBD_Click(object? sender, EventArgs e)
        {
            try
            {
                using (var f = new FrmBackupRestore())
                {
                    f.ShowDialog(this);
                }
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmCorteCaja.btnBackupBD_Click",
                    "No se pudo abrir la ventana de respaldos.", ex);
            }
        }

        private void btnExportarPdf_Click(object sender, EventArgs e)
        {
            if (ExportacionBloqueadaPorCorteCiego())
            {
                return;
            }

            try
            {
                // Same flow as the Excel export, with pdf set to true.
                var ruta = IxriZo.Cajas.CajaExportService.ExportarCorte(
                    CajaService.TiendaActual, _idCajaCorte, pdf: true);
                if (!string.IsNullOrEmpty(ruta) &&
                    XtraMessageBox.Show($"Corte exportado a:\n{ruta}\n\n¿Abrir ahora?",
                        "Exportar PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
                {
                    System.Diagnostics.Process.Start(
                        new System.Diagnostics.ProcessStartInfo(ruta) { UseShellExecute = true });
                }
            }
            catch (IxriZo.Cajas.CajaExportService.SinTurnoAbiertoException ex)
            {
                AppLogger.Info("[FrmCorteCaja] Exportar PDF sin turno abierto (caja " +
                               $"{_idCajaCorte?.ToString() ?? "-"}): {ex.Message}");
                XtraMessageBox.Show(ex.Message, "Exportar PDF", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmCorteCaja.btnExportarPdf_Click", ex);
                XtraMessageBox.Show($"No se pudo exportar a PDF:\n{ex.Message}", "Exportar PDF",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------------------------------------------------------------
        // Corte Z
        // ---------------------------------------------------------------------
        private void CargarResumenZ()
        {
            try
            {
                // Only the three header figures come from this read. The breakdown and movement
                // loads read the totals again on their own.
                var datos = CajaService.ObtenerTotalesCaja(CajaService.TiendaActual, _idCajaCorte);

                var p = new
                {
                    NumVentas = datos.NumVentas,
                    MontoTotal = datos.MontoTotalVentas,
                    Descuentos = datos.TotalDescuentos
                };

                txtZNumVentas.Text = p.NumVentas.ToString();
                // Z header amounts are plain N2 with no "$", and there is no blind mode on this
                // tab.
                txtZMontoTotal.Text = p.MontoTotal.ToString("N2");
                txtZTotalDescuentos.Text = p.Descuentos.ToString("N2");
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmCorteCaja.CargarResumenZ", ex);
                XtraMessageBox.Show($"Error al cargar resumen: {ex.Message}", "Error",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // Pregunta por los movimientos sin forma de pago. Corre DESPUÉS de que la grilla
        // quedó cargada (ver CargarCorteX). En un fallo del diálogo no se avisa: el corte
        // sigue siendo usable.
        private void OfrecerAsignarFormas(DataTable? desglose)
        {
            try
            {
                // A null table, or one with no "SIN FORMA" row, ends quietly. The match ignores
                // case but not surrounding spaces.
                if (desglose == null) return;
                var sinForma = desglose.AsEnumerable()
                    .Any(r => string.Equals(r["FormaPago"]?.ToString(), "SIN FORMA",
                                             StringComparison.OrdinalIgnoreCase));
                if (!sinForma) return;

                var resp = XtraMessageBox.Show(
                    "Este corte tiene movimientos de caja SIN FORMA DE PAGO.\n\n" +
                    "Ese dinero no está sumando ni restando en ninguna forma, así que el corte " +
                    "no puede decir de qué cuenta salió y el arqueo va a marcar una diferencia que nadie va " +
                    "a poder explicar.\n\n" +
                    "¿Asignarles su forma ahora?",
                    "Movimientos sin forma de pago",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                // The question is shown to everyone. FUNC_CORTE_Z is checked only after the user
                // accepts, and a refusal just returns.
                if (resp != DialogResult.Yes) return;

                // Reasignar la forma de los movimientos del corte requiere el permiso de corte Z.
                if (!IxriZo.Security.RoleGuard.RequirePermission(
                        this, "FUNC_CORTE_Z",
                        "Asignar la forma de pago a movimientos de caja sin forma"))
                    return;

                // The assignment window works on the store and the register being cut.
                using (var f = new FrmAsignarFormaMovimientos(CajaService.TiendaActual, _idCajaCorte))
                {
                    f.ShowDialog(this);
                    // Only a change reloads the X tab. That reload calls this method again, so the
                    // question repeats while rows without a form remain. Only the X tab is
                    // reloaded here.
                    if (f.HuboCambios)
                        CargarCorteX();  // reflejar el desglose ya corregido
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at debug level only, so a broken dialog never stops the cut
                // from loading.
                AppLogger.Debug("[FrmCorteCaja] aviso sin forma: " + ex.Message);
            }
        }

        private void CargarDesgloseZ()
        {
            try
            {
                var datos = CajaService.ObtenerTotalesCaja(CajaService.TiendaActual, _idCajaCorte);

                gridControlCorteZ.DataSource = datos.DesglosePorFormaPago;

                if (gridViewCorteZ.Columns.Count > 0)
                {
                    ConfigurarColumna(gridViewCorteZ, "FormaPago", "Forma de Pago", 140, "");
                    ConfigurarColumna(gridViewCorteZ, "NumPagos", "# Pagos", 55, "");
                    ConfigurarColumna(gridViewCorteZ, "SaldoInicial", "Fondo Inicial", 90, "N2");
                    ConfigurarColumna(gridViewCorteZ, "Total", "Ventas", 90, "N2");
                    ConfigurarColumna(gridViewCorteZ, "Cobranza", "Cobranza", 90, "N2");
                    ConfigurarColumna(gridViewCorteZ, "Anticipos", "Anticipos", 90, "N2");
                    ConfigurarColumna(gridViewCorteZ, "Monedero", "Recargas monedero", 100, "N2");
                    ConfigurarColumna(gridViewCorteZ, "TraspasosRecibidos", "Traspasos recibidos", 105, "N2");
                    ConfigurarColumna(gridViewCorteZ, "TraspasosEnviados", "Traspasos enviados", 105, "N2");
                    // Sólo aparecen cuando tienen importe: ver ColumnaConImporte.
                    foreach (var campo in new[] { "Anticipos", "Monedero", "TraspasosRecibidos", "TraspasosEnviados" })
                    {
                        var colOculta = gridViewCorteZ.Columns[campo];
                        if (colOculta != null)
                        {
                            // Same rule as on the X tab, but without blind mode: a balance column
                            // shows only when some row has a non-zero value.
                            colOculta.Visible = ColumnaConImporte(datos.DesglosePorFormaPago, campo);
                        }
                    }

                    ConfigurarColumna(gridViewCorteZ, "Retiros", "Retiros", 85, "N2");
                    ConfigurarColumna(gridViewCorteZ, "RetirosCompras", "De compras", 90, "N2");
                    ConfigurarColumna(gridViewCorteZ, "Incrementos", "Incrementos", 90, "N2");
                    ConfigurarColumna(gridViewCorteZ, "Devuelto", "Devoluciones", 90, "N2");
                    ConfigurarColumna(gridViewCorteZ, "TotalReal", "Total en Caja", 100, "N2");

                    // Unlike the X tab, Total and TotalReal are always visible and summed here.
                    var colZTotal = gridViewCorteZ.Columns["Total"];
                    if (colZTotal != null)
                    {
                        colZTotal.SummaryItem.SummaryType = SummaryItemType.Sum;
                        colZTotal.SummaryItem.DisplayFormat = "Total: {0:N2}";
                    }

                    var colZTotalReal = gridViewCorteZ.Columns["TotalReal"];
                    if (colZTotalReal != null)
                    {
                        colZTotalReal.SummaryItem.SummaryType = SummaryItemType.Sum;
                        colZTotalReal.SummaryItem.DisplayFormat = "Total en Caja: {0:N2}";
                    }

                    var colRetirosCompras = gridViewCorteZ.Columns["RetirosCompras"];
                    if (colRetirosCompras != null)
                    {
                        // Se esconde cuando no hubo compras contado-efectivo: una tienda que
                        // no usa el desglose conserva el layout que ya conoce.
                        colRetirosCompras.Visible = CorteXFrm.HayRetirosDeCompras(datos.DesglosePorFormaPago);
                        colRetirosCompras.SummaryItem.SummaryType = SummaryItemType.Sum;
                        colRetirosCompras.SummaryItem.DisplayFormat = "Compras: {0:N2}";
                    }

                    // Igual que en el corte X: sólo aparece cuando hubo algo a crédito.
                    ConfigurarColumna(gridViewCorteZ, "Credito", "A crédito", 90, "N2");
                    var colZCredito = gridViewCorteZ.Columns["Credito"];
                    if (colZCredito != null)
                    {
                        colZCredito.Visible = CorteXFrm.HayCredito(datos.DesglosePorFormaPago);
                        colZCredito.SummaryItem.SummaryType = SummaryItemType.Sum;
                        colZCredito.SummaryItem.DisplayFormat = "A crédito: {0:N2}";
                    }

                    ConfigurarColumna(gridViewCorteZ, "ComisionBancaria", "Comisión banco (est.)", 120, "N2");
                    ConfigurarColumna(gridViewCorteZ, "NetoDepositar", "Neto a depositar (est.)", 130, "N2");
                    bool hayComision = CorteXFrm.HayComisionBancaria(datos.DesglosePorFormaPago);
                    var colZComision = gridViewCorteZ.Columns["ComisionBancaria"];
                    if (colZComision != null)
                    {
                        colZComision.Visible = hayComision;
                        colZComision.SummaryItem.SummaryType = SummaryItemType.Sum;
                        colZComision.SummaryItem.DisplayFormat = "Comisión: {0:N2}";
                    }
                    var colZNeto = gridViewCorteZ.Columns["NetoDepositar"];
                    if (colZNeto != null)
                    {
                        colZNeto.Visible = hayComision;
                        colZNeto.SummaryItem.SummaryType = SummaryItemType.Sum;
                        colZNeto.SummaryItem.DisplayFormat = "A depositar: {0:N2}";
                    }

                    IxriZo.Reportes.GridViewHelper.AsegurarScroll(gridViewCorteZ);
                }

                // Efectivo de ventas y cobranza rescatada que entran al arqueo de la derecha.
                _ventasEfectivo = datos.VentasEfectivo;
                _cobranzaRescatada = datos.CobranzaRescatada;
                txtZVentasEfectivo.Text = _ventasEfectivo.ToString("N2");
                // Clearing the flag marks the figures as readable. CargarMovimientosZ runs
                // afterwards and can set it again.
                _datosNoConfiables = null;
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmCorteCaja.CargarDesgloseZ", ex);
                // A CorteDatosIncompletosException is shown with its own message. Any other error
                // gets a prefix naming the breakdown.
                _datosNoConfiables = ex is CorteDatosIncompletosException
                    ? ex.Message
                    : "No se pudo cargar el desglose por forma de pago: " + ex.Message;
                // The figures are blanked before the message appears, so the arqueo never shows a
                // calculated-looking total behind the error.
                MarcarCifrasComoNoLeidas();
                XtraMessageBox.Show(_datosNoConfiables, "El corte no se puede calcular",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // La cifra que no se pudo leer se pinta como tal. En 0.00 el arqueo parecía cuadrar.
        private void MarcarCifrasComoNoLeidas()
        {
            // All five shared amounts go to zero and every derived box shows "—". Because
            // ToDecimal returns 0 for "—", later reads of those boxes see zero. The neutral color
            // keeps the difference from looking good or bad.
            _ventasEfectivo = 0;
            _retiros = 0;
            _incrementos = 0;
            _egresosEfectivo = 0;
            _cobranzaRescatada = 0;
            txtZVentasEfectivo.Text = "—";
            txtZRetiros.Text = "—";
            txtZIncrementos.Text = "—";
            txtZEfectivoEsperado.Text = "—";
            txtZDiferencia.Text = "—";
            PintarDiferencia(Helpers.ColorSemantico.Neutro);
        }

        // Importe ya CONTABILIZADO en el desglose para las formas de pago Lanvevik.
        private decimal RubroLanvevikDelDesglose()
        {
            // Reads the Z grid's own DataSource, so it has rows only after CargarDesgloseZ
            // succeeded; otherwise it returns 0.
            if (!(gridControlCorteZ.DataSource is DataTable dt) || dt.Rows.Count == 0)
            {
                return 0m;
            }

            // Names from FormasPagoFlags are matched case-insensitively against the trimmed
            // FormaPago of each row.
            var nombres = new HashSet<string>(
                FormasPagoFlags.NombresLanvevik(), StringComparer.OrdinalIgnoreCase);
            // If no payment forms are flagged as Lanvevik, the rubric is 0. Any amount applied in
            // Lanvevik would then show up as a difference in the reconciliation.
            if (nombres.Count == 0)
            {
                return 0m;
            }

            // Total del desglose: la fuente de verdad.
            // Fallback si el desglose no trae TotalReal.
            bool hayTotalReal = dt.Columns.Contains("TotalReal");
            bool hayDevuelto = dt.Columns.Contains("Devuelto");
            decimal total = 0m;
            foreach (DataRow row in dt.Rows)
            {
                string forma = row["FormaPago"]?.ToString()?.Trim() ?? string.Empty;
                if (!nombres.Contains(forma)) continue;

                // Example: a matching row with TotalReal 920.00 adds 920.00 whatever Total says. A
                // row with TotalReal DBNull, Total 1,000.00 and Devuelto 150.00 adds 850.00.
                if (hayTotalReal && row["TotalReal"] != DBNull.Value)
                {
                    total += Convert.ToDecimal(row["TotalReal"]);
                }
                else
                {
                    decimal bruto = row["Total"] == DBNull.Value ? 0m : Convert.ToDecimal(row["Total"]);
                    decimal devolucion = hayDevuelto && row["Devuelto"] != DBNull.Value
                        ? Convert.ToDecimal(row["Devuelto"]) : 0m;
                    total += bruto - devolucion; // neto de devoluciones
                }
            }
            // Rounded to cents because the caller compares it with a 0.01 tolerance.
            return Math.Round(total, 2);
        }

        private void CargarMovimientosZ()
        {
            try
            {
                var datos = CajaService.ObtenerTotalesCaja(CajaService.TiendaActual, _idCajaCorte);
                _retiros = datos.Retiros;
                _incrementos = datos.Incrementos;

                // Egresos de compra de ESTE corte: ya viajan dentro de los retiros, así que
                // se guardan aparte y sólo informan; CalcularEfectivoEsperadoZ sigue restando
                // todos los retiros.
                _egresosEfectivo = datos.EgresosComprasEfectivo;

                // Only withdrawals and increments are shown. The purchase part stays in the field
                // and is not subtracted a second time.
                txtZRetiros.Text = _retiros.ToString("N2");
                txtZIncrementos.Text = _incrementos.ToString("N2");
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmCorteCaja.CargarMovimientosZ", ex);
                // Same message rule as CargarDesgloseZ. This method never clears the flag, so one
                // failed read is enough to block the close.
                _datosNoConfiables = ex is CorteDatosIncompletosException
                    ? ex.Message
                    : "No se pudieron leer los retiros e incrementos del corte: " + ex.Message;
                MarcarCifrasComoNoLeidas();
                XtraMessageBox.Show(_datosNoConfiables, "El corte no se puede calcular",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        // ---------------------------------------------------------------------
        // Desglose de efectivo para cierre (FrmDesgloseEfectivo)
        // ---------------------------------------------------------------------
        private List<DenominacionEfectivo> _denominacionesCierre = new List<DenominacionEfectivo>();

        private void CapturarDesgloseCierre()
        {
            using (var f = new FrmDesgloseEfectivo("Desglose de efectivo - Cierre"))
            {
                // Cancelling the count keeps the previous denominations and the previous real
                // cash.
                if (f.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }
                // A non-empty list is what lets the close proceed when counting is required, and
                // RegistrarCierre stores it with the closing.
                _denominacionesCierre = f.Resultado.ToList();
                // Assigning EditValue can raise EditValueChanged. The explicit call below
                // refreshes the difference whether or not that event fired.
                txtZEfectivoReal.EditValue = f.Total;
                CalcularDiferenciaZ();
            }
        }

        // ---------------------------------------------------------------------
        // Cálculos
        // ---------------------------------------------------------------------
        private void CalcularEfectivoEsperadoZ()
        {
            // Sin las cifras no se calcula: dejar 0.00 marca "falta dinero" y el cajero
            // hace un corte en ceros.
            if (_datosNoConfiables != null)
            {
                // Blanks again instead of computing, so a fund change after a failed read cannot
                // bring numbers back.
                MarcarCifrasComoNoLeidas();
                return;
            }
            // Example: fund 500.00, cash sales 2,000.00, increments 100.00, recovered 50.00 and
            // withdrawals 300.00 give an expected 2,350.00. An empty fund reads as 0.
            decimal fondoInicial = ToDecimal(txtZFondoInicial.EditValue);

            // La cobranza rescatada al efectivo también entra en lo esperado.
            decimal esperado = fondoInicial + _ventasEfectivo + _incrementos
                + _cobranzaRescatada - _retiros;

            // The expected cash is kept only as N2 text. CalcularDiferenciaZ and the close parse
            // it back through ToDecimal.
            txtZEfectivoEsperado.Text = esperado.ToString("N2");
            CalcularDiferenciaZ();
        }

        private void CalcularDiferenciaZ()
        {
            // Example: expected text "2,350.00" and counted 2,300.00 give −50.00, painted Malo.
            // +20.00 is painted Alerta, and exactly 0 is painted Bueno.
            decimal esperado = ToDecimal(txtZEfectivoEsperado.Text);
            decimal real = ToDecimal(txtZEfectivoReal.EditValue);
            decimal diferencia = real - esperado;

            txtZDiferencia.Text = diferencia.ToString("N2");

            PintarDiferencia(diferencia < 0 ? Helpers.ColorSemantico.Malo
                : diferencia > 0 ? Helpers.ColorSemantico.Alerta
                : Helpers.ColorSemantico.Bueno);
        }

        private void PintarDiferencia(Color tono)
        {
            // The box is read-only, so the read-only appearance is painted too; otherwise the new
            // color would not show.
            txtZDiferencia.Properties.Appearance.ForeColor = tono;
            txtZDiferencia.Properties.AppearanceReadOnly.ForeColor = tono;
        }

        // Con el ajuste en false/0/no, el corte permite cerrar sin conteo registrando el
        // efectivo esperado.
        private static bool PideConteoParaCorte()
        {
            // A new ConfigService is created on each call, so the setting is read again at close
            // time.
            string bruto = (new Configuracion.ConfigService().Get("CAJA_PIDE_CONTEO_CORTE") ?? string.Empty).Trim();
            // Example: a missing or empty value gives true. "false", "FALSE", "0" and "no" give
            // false. "si" or "1" give true.
            if (bruto.Length == 0) return true; // default histórico
            return !(string.Equals(bruto, "FALSE", StringComparison.OrdinalIgnoreCase)
                  || bruto == "0"
                  || string.Equals(bruto, "NO", StringComparison.OrdinalIgnoreCase));
        }

        // ---------------------------------------------------------------------
        // Realizar Corte Z
        // ---------------------------------------------------------------------
        private void btnRealizarCorteZ_Click(object sender, EventArgs e)
        {
            // Each check below can stop the close, in this order: permission, unreadable figures,
            // blocking locks, required count, card reconciliation, Lanvevik reconciliation, and
            // the final confirmation.
            if (!IxriZo.Security.RoleGuard.RequirePermission(
                    this, "FUNC_CIERRE_CAJA", "realizar el corte Z (cierre de caja)"))
                return;
            if (_datosNoConfiables != null)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    _datosNoConfiables + "\n\nCierre esta ventana y vuelva a abrirla para leer de nuevo el corte.",
                    "No se puede cerrar la caja", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // ---- Candados del cierre. Si alguno bloquea, NO se deja cerrar la caja. ----
            string? avisoBloqueo = null;
            try
            {
                // MotivoBloqueo gets the expected cash as displayed. A non-null reason stops the
                // close, while avisoBloqueo carries a non-blocking notice that is appended to the
                // confirmation.
                string? motivo = CorteCandados.MotivoBloqueo(_idCajaCorte, CajaService.TiendaActual,
                    ToDecimal(txtZEfectivoEsperado.Text), out avisoBloqueo);
                if (motivo != null)
                {
                    XtraMessageBox.Show(
                        "No se puede cerrar la caja:" + Environment.NewLine + Environment.NewLine + motivo,
                        "Cierre bloqueado", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            catch (Exception ex)
            {
                // If the lock check throws, it is only logged; the close continues with
                // avisoBloqueo still null.
                AppLogger.Debug("[FrmCorteCaja] candados: " + ex.Message);
            }

            bool conteoP;
            try
            {
                conteoP = PideConteoParaCorte();
            }
            catch
            {
                // If the setting cannot be read, a count is required.
                conteoP = true;
            }

            // With counting required, an empty denomination list stops the close. The real-cash
            // box is read-only, so the count dialog is the only way to fill it.
            if (conteoP && _denominacionesCierre.Count == 0)
            {
                DevExpress.XtraEditors.XtraMessageBox.Show(
                    "Debe capturar el desglose de efectivo para cierre.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Conciliación de TARJETA contra la terminal: si hubo cobros en terminal que
            // nunca llegaron al POS, la caja cierra descuadrada. El total aprobado se cubre
            // con ambas fuentes (transacciones de terminal y conciliaciones del adquiriente).
            // Se acota a las operaciones desde la apertura del turno.
            try
            {
                // The window runs from the start of the shift, or from the server's date at
                // midnight when none is recorded, to one hour past the server's current time.
                DateTime desde = CajaService.ObtenerFechaHoraInicioOperacion(
                                     CajaService.TiendaActual, _idCajaCorte) ?? Configuracion.HorarioSistema.AhoraServidor().Date;
                DateTime hasta = Configuracion.HorarioSistema.AhoraServidor().AddHours(1);

                // Approved card money adds the terminal transactions and the NetPay
                // reconciliations. The orphan count adds terminal orphans and NetPay items still
                // unresolved.
                decimal aprobado = Bancario.TransaccionTerminalRepo.TotalAprobado(_idCajaCorte, desde, hasta)
                                 + Pagos.NetPay.NetPayConciliacionRepo.TotalAprobadoCaja(_idCajaCorte, desde, hasta);
                decimal enPos = Bancario.TransaccionTerminalRepo.TotalPosTarjeta(_idCajaCorte, desde, hasta);

                // Huérfanas: cobros de terminal sin venta en el POS.
                int huerfanas = Bancario.TransaccionTerminalRepo.ContarHuerfanas(_idCajaCorte, desde, hasta)
                              + Pagos.NetPay.NetPayConciliacionRepo.ContarSinResolver();

                // Example: approved 1,500.00 and POS 1,499.99 give 0.01, which is not above the
                // tolerance, so there is no question. 1,499.98 gives 0.02 and must be confirmed.
                // Any orphan also triggers the question.
                decimal diferencia = Math.Round(aprobado - enPos, 2);
                if (huerfanas > 0 || Math.Abs(diferencia) > 0.01m)
                {
                    DialogResult decision = XtraMessageBox.Show(
                        "Conciliación de TARJETA con la terminal (hoy):\n\n" +
                        $"Aprobado en terminal: ${aprobado:N2}\n" +
                        $"Capturado en el POS:  ${enPos:N2}\n" +
                        $"Diferencia:           ${diferencia:N2}\n" +
                        (huerfanas > 0 ? $"Cobros SIN venta (huérfanos): {huerfanas}\n" : "") +
                        "\nRevise «Operaciones de terminal» antes de cerrar.\n\n" +
                        "¿Cerrar el corte de todos modos?",
                        "Descuadre de tarjeta",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (decision != DialogResult.Yes)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FrmCorteCaja] la conciliación de terminal no se pudo realizar: " + ex.Message);
                // The folio returned by ErroresUi.Registrar is shown in the question so support
                // can match the failure.
                string folio = IxriZo.Diagnostico.ErroresUi.Registrar("FrmCorteCaja.ConciliacionTarjeta", ex);
                // La conciliación es INFORMATIVA: si la BD no responde, se pregunta en lugar
                // de bloquear el cierre.
                if (XtraMessageBox.Show(
                        "La conciliación de TARJETA contra la terminal NO se pudo realizar: no se pudo consultar " +
                        $"la base de datos (folio {folio}).\n\n" +
                        "¿Cerrar el corte sin esta conciliación?",
                        "Conciliación de tarjeta",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
            }

            // ---------------------------------------------------------------
            // Conciliación del saldo Lanvevik: los cargos aplicados en Lanvevik deben cuadrar al
            // peso con el rubro Lanvevik del corte. Si no, alguien tiene que explicarlo ANTES
            // de cerrar.
            // ---------------------------------------------------------------
            try
            {
                DateTime desdeK = CajaService.ObtenerFechaHoraInicioOperacion(
                                      CajaService.TiendaActual, _idCajaCorte) ?? Configuracion.HorarioSistema.AhoraServidor().Date;
                DateTime hastaK = Configuracion.HorarioSistema.AhoraServidor().AddHours(1);
                decimal aplicado = Lanvevik.TransaccionLanvevikRepo.TotalAplicado(_idCajaCorte, desdeK, hastaK);
                // The Lanvevik rubric comes from the Z grid already on screen, not from a new
                // query, so it matches what the cashier sees.
                decimal enCaja = RubroLanvevikDelDesglose();

                decimal diferencia = Math.Round(aplicado - enCaja, 2);
                int inciertos = Lanvevik.TransaccionLanvevikRepo.ContarInciertos(_idCajaCorte, desdeK, hastaK);

                // Si hay cargos cuyo resultado no se conoce, la conciliación no puede concluir
                // nada, y hay que decirlo.
                if (Math.Abs(diferencia) > 0.01m || inciertos > 0)
                {
                    // Uncertain charges trigger the question even when the amounts agree to the
                    // cent.
                    DialogResult decisionK = XtraMessageBox.Show(
                        "Conciliación del SALDO Lanvevik Ejad (este corte):\n\n" +
                        $"Cargos aplicados en Lanvevik: ${aplicado:N2}\n" +
                        $"Rubro del corte:           ${enCaja:N2}\n" +
                        $"Diferencia:                ${diferencia:N2}\n" +
                        (inciertos > 0 ? $"Cargos SIN CONFIRMAR: {inciertos} (no se sabe si se le cobró al socio)\n" : "") +
                        "\nRevise los cargos SIN CONFIRMAR en Catálogos → Formas de Pago → «Configurar Lanvevik Ejad» antes de cerrar.\n\n" +
                        "¿Cerrar el corte de todos modos?",
                        "Descuadre de saldo Lanvevik",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                    if (decisionK != DialogResult.Yes)
                    {
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Warn("[FrmCorteCaja] la conciliación Lanvevik no se pudo realizar: " + ex.Message);
                // This failure is logged as a warning and its raw message shown. Unlike the card
                // check, no ErroresUi record or folio is produced.
                if (XtraMessageBox.Show(
                        "La conciliación del SALDO Lanvevik Ejad NO se pudo realizar:\n\n" + ex.Message + "\n\n" +
                        "¿Cerrar el corte sin esta conciliación?",
                        "Conciliación Lanvevik",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                {
                    return;
                }
            }

            decimal efectivoEsperado = ToDecimal(txtZEfectivoEsperado.Text);
            decimal efectivoReal = ToDecimal(txtZEfectivoReal.EditValue);
            // A direct close happens only when counting is not required and no count was captured;
            // real cash is then set to the expected cash. If a count was captured anyway, the
            // counted amount is used.
            bool corteDirecto = !conteoP && _denominacionesCierre.Count == 0;
            if (corteDirecto)
            {
                efectivoReal = efectivoEsperado;
            }

            // En un corte directo la diferencia es exactamente 0.
            decimal diferenciaArqueo = efectivoReal - efectivoEsperado;

            string mensaje = corteDirecto
                ? $"¿Realizar el CORTE Z directo (sin conteo de efectivo)?\n\n" +
                  $"Efectivo esperado: ${efectivoEsperado:N2}"
                : $"¿Está seguro de realizar el CORTE Z?\n\n" +
                  $"Efectivo esperado: ${efectivoEsperado:N2}\n" +
                  $"Efectivo contado:  ${efectivoReal:N2}\n" +
                  $"Diferencia:        ${diferenciaArqueo:N2}";

            // Blank or whitespace notices are skipped.
            if (!string.IsNullOrWhiteSpace(avisoBloqueo))
            {
                // Aviso de los candados que no bloquea: se informa antes de confirmar.
                mensaje += "\n\n" + avisoBloqueo;
            }

            var result = XtraMessageBox.Show(mensaje, "Confirmar Corte Z",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning);

            if (result != DialogResult.Yes) return;

            // Receives the counted total, or the expected cash in a direct close.
            EjecutarCorteZ(efectivoReal);
        }

        private void EjecutarCorteZ(decimal efectivoReal)
        {
            // Se distingue el fallo ANTES del commit (la caja sigue abierta) del fallo
            // DESPUÉS (la caja ya quedó cerrada).
            bool corteAsegurado = false;
            // El folio existe ya con la transacción confirmada: sirve para soporte aunque el
            // registro del cierre o la del ticket hayan fallado encima.
            string folio = "";

            try
            {
                // When there is no current user, id 1 is sent as the closing user.
                int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
                int tiendaId = CajaService.TiendaActual;
                string observaciones = txtZObservaciones.Text.Trim();

                // Everything before this call returns counts as pre-commit. corteAsegurado turns
                // true right after it, and that flag chooses which catch below handles a failure.
                var resultado = CajaService.GenerarCorteZ(
                    tiendaId,
                    idUsuario,
                    efectivoReal,
                    observaciones,
                    _idCajaCorte);
                corteAsegurado = true;
                folio = resultado.Folio;

                // Si esta caja era la actual, se libera el amarre de la sesión.
                CajaService.MarcarCajaCerradaEnSesionSiEsLaActual(_idCajaCorte);

                // Stores the closing history with the captured denominations. If this throws, the
                // last catch reports a post-commit failure that includes the folio.
                int cierreId = Cajas.CierreCajaService.RegistrarCierre(resultado, _denominacionesCierre);
                try
                {
                    // Printing has its own catch, so a printer failure only warns; the success
                    // message and the tip offer still follow.
                    Cajas.CierreCajaService.ImprimirCierre(cierreId, mostrarPreview: false);
                }
                catch (Exception ex)
                {
                    IxriZo.Diagnostico.ErroresUi.Registrar("FrmCorteCaja.EjecutarCorteZ", ex);
                    XtraMessageBox.Show(
                        "El corte se registró, pero no fue posible imprimir el ticket: " + ex.Message,
                        "Impresión", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                // AvisoTraspasos va EN el mismo diálogo del corte, no en uno aparte.
                XtraMessageBox.Show(
                    $"CORTE Z realizado correctamente\n\n" +
                    $"Folio: {resultado.Folio}\n" +
                    $"Efectivo esperado: ${resultado.EfectivoEsperado:N2}\n" +
                    $"Efectivo contado:  ${resultado.EfectivoReal:N2}\n" +
                    $"Diferencia:        ${resultado.Diferencia:N2}" +
                    ConstruirRangoFolios(resultado) +
                    (string.IsNullOrWhiteSpace(resultado.AvisoTraspasos) ? "" : "\n\n" + resultado.AvisoTraspasos),
                    "Corte Z Exitoso",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Propinas del corte: reparto a meseros/empleados.
                OfrecerRepartoPropinas(cierreId);

                // OK tells the caller that the register was closed.
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (InvalidOperationException ex) when (!corteAsegurado)
            {
                // No se cerró nada: se le avisa y se queda.
                IxriZo.Diagnostico.ErroresUi.Registrar("FrmCorteCaja.EjecutarCorteZ", ex);
                // Before the commit, an InvalidOperationException is shown as a plain warning with
                // its own message. The form stays open and the register stays open.
                XtraMessageBox.Show(ex.Message, "Aviso",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex) when (!corteAsegurado)
            {
                // El fallo fue ANTES del commit: el corte no se aplicó, la caja sigue abierta
                // y reintentar es seguro. Se reporta con su causa real.
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmCorteCaja.EjecutarCorteZ",
                    "No se pudo generar el Corte Z. NO cierre la caja: revise el corte antes de reintentar.", ex,
                    contexto: $"caja={_idCajaCorte} etapa=pre-commit");
            }
            catch (Exception ex)
            {
                // El commit YA pasó y la caja YA se cerró: lo que falló fue guardar el
                // histórico del cierre o imprimir su ticket. No se debe volver a hacer el corte.
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "FrmCorteCaja.EjecutarCorteZ",
                    "El CORTE Z YA SE APLICÓ" + (string.IsNullOrWhiteSpace(folio) ? "" : " (folio " + folio + ")") +
                    " y la caja quedó CERRADA.\n\n" +
                    "Lo que falló fue guardar el histórico del cierre y/o imprimir su ticket.\n" +
                    "NO vuelva a hacer el corte. Anote el folio de incidente, repórtelo y verifique el cierre " +
                    "en Caja → Consulta de cierres.", ex,
                    contexto: $"caja={_idCajaCorte} folio={folio} etapa=post-commit");
                // After a post-commit failure the form still closes with OK, because the register
                // is already closed and another attempt would cut it again.
                DialogResult = DialogResult.OK;
                Close();
            }
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            Close();
        }

        // ---------------------------------------------------------------------
        // Helpers
        // ---------------------------------------------------------------------
        // True si la columna existe y alguna fila trae un importe distinto de cero.
        private static bool ColumnaConImporte(DataTable? dt, string columna)
        {
            // A null table or a missing column counts as having no amount.
            if (dt == null || !dt.Columns.Contains(columna))
            {
                return false;
            }
            // Example: Monedero values 0, DBNull and 0 return false; a single 12.50 returns true.
            foreach (DataRow fila in dt.Rows)
            {
                if (fila[columna] != DBNull.Value && Convert.ToDecimal(fila[columna]) != 0m)
                {
                    return true;
                }
            }
            return false;
        }

        private static void ConfigurarColumna(GridView view, string fieldName, string caption, int width, string format = "")
        {
            // Missing columns are skipped, so the same list of calls works for tables that lack
            // some fields.
            var col = view.Columns[fieldName];
            if (col == null)
            {
                return;
            }

            col.Caption = caption;
            col.Width = width;
            // An empty format leaves text columns such as FormaPago and counts such as NumPagos
            // unformatted.
            if (!string.IsNullOrEmpty(format))
            {
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = format;
            }
        }

        private static decimal ToDecimal(object? value)
        {
            if (value is null || value == DBNull.Value)
            {
                return 0m;
            }

            // Parsing uses the current culture. "2,350.00" reads as 2350.00 where the comma groups
            // thousands, and text that fails to parse, such as "—", becomes 0.
            return decimal.TryParse(value.ToString(), out var decimalValue) ? decimalValue : 0m;
        }

        // Folios del rango del corte, por tipo. Sólo se muestran los tipos que sí hubo.
        private static string ConstruirRangoFolios(CajaService.CorteZResultado r)
        {
            // Each folio type adds a line only when it has a start or an end, so a cut with no
            // invoices shows only sales and movements.
            string etiquetas = LineaFolios("Ventas", r.FolioVentaInicial, r.FolioVentaFinal)
                + LineaFolios("Facturas", r.FolioFacturaInicial, r.FolioFacturaFinal)
                + LineaFolios("Retiros/Increm.", r.FolioMovInicial, r.FolioMovFinal);

            // With no folios at all the section, heading included, is left out of the success
            // message.
            if (string.IsNullOrEmpty(etiquetas)) return "";
            return "\n\nFolios del corte (inicio → último):" + etiquetas;

            // El folio se maneja como TEXTO en todo el sistema.
            static string LineaFolios(string etiqueta, string? ini, string? fin)
            {
                // Example: start null and end "M7" give "Retiros/Increm.: — → M7"; when both are
                // blank the line is left out.
                if (string.IsNullOrWhiteSpace(ini) && string.IsNullOrWhiteSpace(fin)) return "";
                string a = string.IsNullOrWhiteSpace(ini) ? "—" : ini!;
                string b = string.IsNullOrWhiteSpace(fin) ? "—" : fin!;
                // The label is left-aligned in 16 characters so the arrows line up in the message
                // box.
                return $"\n  {etiqueta,-16}: {a}  →  {b}";
            }
        }

        // ---------------------------------------------------------------------
        // Diseñador
        // ---------------------------------------------------------------------
        private System.ComponentModel.IContainer? components = null;
        private DevExpress.XtraTab.XtraTabControl xtraTabControl1;
        private DevExpress.XtraTab.XtraTabPage tabCorteX;
        private DevExpress.XtraTab.XtraTabPage tabCorteZ;
        private System.Windows.Forms.TableLayoutPanel tlpXEncabezado;
        private DevExpress.XtraEditors.LabelControl lblXTitulo;
        private DevExpress.XtraEditors.LabelControl lblXAviso;
        private DevExpress.XtraEditors.GroupControl grpXResumen;
        private System.Windows.Forms.TableLayoutPanel tlpXResumen;
        private DevExpress.XtraEditors.LabelControl lblXFechaHora;
        private DevExpress.XtraEditors.LabelControl txtXFechaHora;
        private DevExpress.XtraEditors.LabelControl lblXNumVentas;
        private DevExpress.XtraEditors.LabelControl txtXNumVentas;
        private DevExpress.XtraEditors.LabelControl lblXTotalVentas;
        private DevExpress.XtraEditors.LabelControl txtXTotalVentas;
        private DevExpress.XtraEditors.LabelControl lblXTotalDescuentos;
        private DevExpress.XtraEditors.LabelControl txtXTotalDescuentos;
        private System.Windows.Forms.TableLayoutPanel tlpXCuerpo;
        private DevExpress.XtraEditors.GroupControl grpXDesglose;
        private DevExpress.XtraGrid.GridControl gridControlCorteX;
        /// <summary>
        /// No columns are defined here; they come from the DataTable bound in CargarCorteX.
        /// </summary>
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewCorteX;
        private DevExpress.XtraEditors.GroupControl grpXTotales;
        private System.Windows.Forms.TableLayoutPanel tlpXTotales;
        private DevExpress.XtraEditors.LabelControl lblXTotalEfectivo;
        private DevExpress.XtraEditors.LabelControl txtXTotalEfectivo;
        private DevExpress.XtraEditors.LabelControl lblXTotalTarjeta;
        private DevExpress.XtraEditors.LabelControl txtXTotalTarjeta;
        private DevExpress.XtraEditors.LabelControl lblXTotalTransferencia;
        private DevExpress.XtraEditors.LabelControl txtXTotalTransferencia;
        private DevExpress.XtraEditors.LabelControl lblXTotalOtros;
        private DevExpress.XtraEditors.LabelControl txtXTotalOtros;
        private DevExpress.XtraEditors.LabelControl lblXGranTotal;
        private DevExpress.XtraEditors.LabelControl txtXGranTotal;
        private DevExpress.XtraEditors.GroupControl grpXEfectivoCaja;
        private System.Windows.Forms.TableLayoutPanel tlpXEfectivoCaja;
        private DevExpress.XtraEditors.LabelControl lblXFondoInicial;
        private DevExpress.XtraEditors.LabelControl txtXFondoInicial;
        private DevExpress.XtraEditors.LabelControl lblXRetiros;
        private DevExpress.XtraEditors.LabelControl txtXRetiros;
        private DevExpress.XtraEditors.LabelControl lblXIncrementos;
        private DevExpress.XtraEditors.LabelControl txtXIncrementos;
        private DevExpress.XtraEditors.LabelControl lblXEfectivoEnCaja;
        private DevExpress.XtraEditors.LabelControl txtXEfectivoEnCaja;
        private System.Windows.Forms.FlowLayoutPanel flpXBotones;
        private DevExpress.XtraEditors.SimpleButton btnRefrescarCorteX;
        private DevExpress.XtraEditors.SimpleButton btnPorPersona;
        private DevExpress.XtraEditors.SimpleButton btnPorMesero;
        private DevExpress.XtraEditors.SimpleButton btnDashboard;
        private DevExpress.XtraEditors.SimpleButton btnExportarExcel;
        private DevExpress.XtraEditors.SimpleButton btnExportarPdf;
        private DevExpress.XtraEditors.SimpleButton btnBackupBD;
        private System.Windows.Forms.TableLayoutPanel tlpZEncabezado;
        private DevExpress.XtraEditors.LabelControl lblZTitulo;
        private DevExpress.XtraEditors.LabelControl lblZAviso;
        private System.Windows.Forms.TableLayoutPanel tlpZResumen;
        private DevExpress.XtraEditors.LabelControl lblZFecha;
        private DevExpress.XtraEditors.TextEdit txtZFechaCorte;
        private DevExpress.XtraEditors.LabelControl lblZVentas;
        private DevExpress.XtraEditors.TextEdit txtZNumVentas;
        private DevExpress.XtraEditors.LabelControl lblZMonto;
        private DevExpress.XtraEditors.TextEdit txtZMontoTotal;
        private DevExpress.XtraEditors.LabelControl lblZDescuentos;
        private DevExpress.XtraEditors.TextEdit txtZTotalDescuentos;
        private System.Windows.Forms.TableLayoutPanel tlpZCuerpo;
        private DevExpress.XtraEditors.GroupControl grpZDesglose;
        private DevExpress.XtraGrid.GridControl gridControlCorteZ;
        /// <summary>
        /// Like the X view, its columns come from the DataTable bound in CargarDesgloseZ.
        /// </summary>
        private DevExpress.XtraGrid.Views.Grid.GridView gridViewCorteZ;
        private DevExpress.XtraEditors.GroupControl grpZEfectivo;
        private System.Windows.Forms.TableLayoutPanel tlpZArqueo;
        private DevExpress.XtraEditors.LabelControl lblZFondoInicial;
        private DevExpress.XtraEditors.TextEdit txtZFondoInicial;
        private DevExpress.XtraEditors.LabelControl lblZVentasEfectivo;
        private DevExpress.XtraEditors.TextEdit txtZVentasEfectivo;
        private DevExpress.XtraEditors.LabelControl lblZRetiros;
        private DevExpress.XtraEditors.TextEdit txtZRetiros;
        private DevExpress.XtraEditors.LabelControl lblZIncrementos;
        private DevExpress.XtraEditors.TextEdit txtZIncrementos;
        private DevExpress.XtraEditors.LabelControl lblZEfectivoEsperado;
        private DevExpress.XtraEditors.TextEdit txtZEfectivoEsperado;
        private DevExpress.XtraEditors.LabelControl lblZEfectivoReal;
        private DevExpress.XtraEditors.TextEdit txtZEfectivoReal;
        private DevExpress.XtraEditors.LabelControl lblZDiferencia;
        private DevExpress.XtraEditors.TextEdit txtZDiferencia;
        private System.Windows.Forms.TableLayoutPanel tlpZObservaciones;
        private DevExpress.XtraEditors.LabelControl lblZObservaciones;
        private DevExpress.XtraEditors.MemoEdit txtZObservaciones;
        private System.Windows.Forms.FlowLayoutPanel flpZBotones;
        private DevExpress.XtraEditors.SimpleButton btnRealizarCorteZ;
        private DevExpress.XtraEditors.SimpleButton btnCancelar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                // Disposes only the container's components; the child controls go with the form
                // through base.Dispose.
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the X and Z tabs with docked table layouts. The form starts at 1100×580 with a
        /// 640×440 minimum, the person and waiter buttons start hidden, and Load is wired to
        /// FrmCorteCaja_Load.
        /// </summary>
        private void InitializeComponent()
        {
            xtraTabControl1 = new DevExpress.XtraTab.XtraTabControl();
            tabCorteX = new DevExpress.XtraTab.XtraTabPage();
            tlpXCuerpo = new System.Windows.Forms.TableLayoutPanel();
            grpXDesglose = new DevExpress.XtraEditors.GroupControl();
            gridControlCorteX = new DevExpress.XtraGrid.GridControl();
            gridViewCorteX = new DevExpress.XtraGrid.Views.Grid.GridView();
            grpXTotales = new DevExpress.XtraEditors.GroupControl();
            tlpXTotales = new System.Windows.Forms.TableLayoutPanel();
            lblXTotalEfectivo = new DevExpress.XtraEditors.LabelControl();
            txtXTotalEfectivo = new DevExpress.XtraEditors.LabelControl();
            lblXTotalTarjeta = new DevExpress.XtraEditors.LabelControl();
            txtXTotalTarjeta = new DevExpress.XtraEditors.LabelControl();
            lblXTotalTransferencia = new DevExpress.XtraEditors.LabelControl();
            txtXTotalTransferencia = new DevExpress.XtraEditors.LabelControl();
            lblXTotalOtros = new DevExpress.XtraEditors.LabelControl();
            txtXTotalOtros = new DevExpress.XtraEditors.LabelControl();
            lblXGranTotal = new DevExpress.XtraEditors.LabelControl();
            txtXGranTotal = new DevExpress.XtraEditors.LabelControl();
            grpXEfectivoCaja = new DevExpress.XtraEditors.GroupControl();
            tlpXEfectivoCaja = new System.Windows.Forms.TableLayoutPanel();
            lblXFondoInicial = new DevExpress.XtraEditors.LabelControl();
            txtXFondoInicial = new DevExpress.XtraEditors.LabelControl();
            lblXRetiros = new DevExpress.XtraEditors.LabelControl();
            txtXRetiros = new DevExpress.XtraEditors.LabelControl();
            lblXIncrementos = new DevExpress.XtraEditors.LabelControl();
            txtXIncrementos = new DevExpress.XtraEditors.LabelControl();
            lblXEfectivoEnCaja = new DevExpress.XtraEditors.LabelControl();
            txtXEfectivoEnCaja = new DevExpress.XtraEditors.LabelControl();
            flpXBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnRefrescarCorteX = new DevExpress.XtraEditors.SimpleButton();
            btnPorPersona = new DevExpress.XtraEditors.SimpleButton();
            btnPorMesero = new DevExpress.XtraEditors.SimpleButton();
            btnDashboard = new DevExpress.XtraEditors.SimpleButton();
            btnExportarExcel = new DevExpress.XtraEditors.SimpleButton();
            btnExportarPdf = new DevExpress.XtraEditors.SimpleButton();
            btnBackupBD = new DevExpress.XtraEditors.SimpleButton();
            grpXResumen = new DevExpress.XtraEditors.GroupControl();
            tlpXResumen = new System.Windows.Forms.TableLayoutPanel();
            lblXFechaHora = new DevExpress.XtraEditors.LabelControl();
            txtXFechaHora = new DevExpress.XtraEditors.LabelControl();
            lblXNumVentas = new DevExpress.XtraEditors.LabelControl();
            txtXNumVentas = new DevExpress.XtraEditors.LabelControl();
            lblXTotalVentas = new DevExpress.XtraEditors.LabelControl();
            txtXTotalVentas = new DevExpress.XtraEditors.LabelControl();
            lblXTotalDescuentos = new DevExpress.XtraEditors.LabelControl();
            txtXTotalDescuentos = new DevExpress.XtraEditors.LabelControl();
            tlpXEncabezado = new System.Windows.Forms.TableLayoutPanel();
            lblXTitulo = new DevExpress.XtraEditors.LabelControl();
            lblXAviso = new DevExpress.XtraEditors.LabelControl();
            tabCorteZ = new DevExpress.XtraTab.XtraTabPage();
            tlpZCuerpo = new System.Windows.Forms.TableLayoutPanel();
            grpZDesglose = new DevExpress.XtraEditors.GroupControl();
            gridControlCorteZ = new DevExpress.XtraGrid.GridControl();
            gridViewCorteZ = new DevExpress.XtraGrid.Views.Grid.GridView();
            grpZEfectivo = new DevExpress.XtraEditors.GroupControl();
            tlpZArqueo = new System.Windows.Forms.TableLayoutPanel();
            lblZFondoInicial = new DevExpress.XtraEditors.LabelControl();
            txtZFondoInicial = new DevExpress.XtraEditors.TextEdit();
            lblZVentasEfectivo = new DevExpress.XtraEditors.LabelControl();
            txtZVentasEfectivo = new DevExpress.XtraEditors.TextEdit();
            lblZRetiros = new DevExpress.XtraEditors.LabelControl();
            txtZRetiros = new DevExpress.XtraEditors.TextEdit();
            lblZIncrementos = new DevExpress.XtraEditors.LabelControl();
            txtZIncrementos = new DevExpress.XtraEditors.TextEdit();
            lblZEfectivoEsperado = new DevExpress.XtraEditors.LabelControl();
            txtZEfectivoEsperado = new DevExpress.XtraEditors.TextEdit();
            lblZEfectivoReal = new DevExpress.XtraEditors.LabelControl();
            txtZEfectivoReal = new DevExpress.XtraEditors.TextEdit();
            lblZDiferencia = new DevExpress.XtraEditors.LabelControl();
            txtZDiferencia = new DevExpress.XtraEditors.TextEdit();
            tlpZObservaciones = new System.Windows.Forms.TableLayoutPanel();
            lblZObservaciones = new DevExpress.XtraEditors.LabelControl();
            txtZObservaciones = new DevExpress.XtraEditors.MemoEdit();
            flpZBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            btnRealizarCorteZ = new DevExpress.XtraEditors.SimpleButton();
            tlpZResumen = new System.Windows.Forms.TableLayoutPanel();
            lblZFecha = new DevExpress.XtraEditors.LabelControl();
            txtZFechaCorte = new DevExpress.XtraEditors.TextEdit();
            lblZVentas = new DevExpress.XtraEditors.LabelControl();
            txtZNumVentas = new DevExpress.XtraEditors.TextEdit();
            lblZMonto = new DevExpress.XtraEditors.LabelControl();
            txtZMontoTotal = new DevExpress.XtraEditors.TextEdit();
            lblZDescuentos = new DevExpress.XtraEditors.LabelControl();
            txtZTotalDescuentos = new DevExpress.XtraEditors.TextEdit();
            tlpZEncabezado = new System.Windows.Forms.TableLayoutPanel();
            lblZTitulo = new DevExpress.XtraEditors.LabelControl();
            lblZAviso = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)xtraTabControl1).BeginInit();
            xtraTabControl1.SuspendLayout();
            tabCorteX.SuspendLayout();
            tlpXCuerpo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grpXDesglose).BeginInit();
            grpXDesglose.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControlCorteX).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewCorteX).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpXTotales).BeginInit();
            grpXTotales.SuspendLayout();
            tlpXTotales.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grpXEfectivoCaja).BeginInit();
            grpXEfectivoCaja.SuspendLayout();
            tlpXEfectivoCaja.SuspendLayout();
            flpXBotones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grpXResumen).BeginInit();
            grpXResumen.SuspendLayout();
            tlpXResumen.SuspendLayout();
            tlpXEncabezado.SuspendLayout();
            tabCorteZ.SuspendLayout();
            tlpZCuerpo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grpZDesglose).BeginInit();
            grpZDesglose.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)gridControlCorteZ).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridViewCorteZ).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grpZEfectivo).BeginInit();
            grpZEfectivo.SuspendLayout();
            tlpZArqueo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtZFondoInicial.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtZVentasEfectivo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtZRetiros.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtZIncrementos.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtZEfectivoEsperado.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtZEfectivoReal.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtZDiferencia.Properties).BeginInit();
            tlpZObservaciones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtZObservaciones.Properties).BeginInit();
            flpZBotones.SuspendLayout();
            tlpZResumen.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)txtZFechaCorte.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtZNumVentas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtZMontoTotal.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)txtZTotalDescuentos.Properties).BeginInit();
            tlpZEncabezado.SuspendLayout();
            SuspendLayout();
            // 
            // xtraTabControl1
            // 
            xtraTabControl1.Dock = DockStyle.Fill;
            xtraTabControl1.Location = new Point(0, 0);
            xtraTabControl1.Name = "xtraTabControl1";
            xtraTabControl1.SelectedTabPage = tabCorteX;
            xtraTabControl1.Size = new Size(1100, 580);
            xtraTabControl1.TabIndex = 0;
            xtraTabControl1.TabPages.AddRange(new DevExpress.XtraTab.XtraTabPage[] { tabCorteX, tabCorteZ });
            // 
            // tabCorteX
            // 
            tabCorteX.Controls.Add(tlpXCuerpo);
            tabCorteX.Controls.Add(flpXBotones);
            tabCorteX.Controls.Add(grpXResumen);
            tabCorteX.Controls.Add(tlpXEncabezado);
            tabCorteX.Name = "tabCorteX";
            tabCorteX.Padding = new Padding(8);
            tabCorteX.Size = new Size(1098, 555);
            tabCorteX.Text = "  Corte X (Informativo)  ";
            // 
            // tlpXCuerpo
            // 
            tlpXCuerpo.ColumnCount = 3;
            tlpXCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpXCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            tlpXCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 190f));
            tlpXCuerpo.Controls.Add(grpXDesglose, 0, 0);
            tlpXCuerpo.Controls.Add(grpXTotales, 1, 0);
            tlpXCuerpo.Controls.Add(grpXEfectivoCaja, 2, 0);
            tlpXCuerpo.Dock = DockStyle.Fill;
            tlpXCuerpo.Location = new Point(8, 126);
            tlpXCuerpo.Name = "tlpXCuerpo";
            tlpXCuerpo.Padding = new Padding(0, 6, 0, 6);
            tlpXCuerpo.RowCount = 1;
            tlpXCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpXCuerpo.Size = new Size(1082, 383);
            tlpXCuerpo.TabIndex = 2;
            // 
            // grpXDesglose
            // 
            grpXDesglose.Controls.Add(gridControlCorteX);
            grpXDesglose.Dock = DockStyle.Fill;
            grpXDesglose.Location = new Point(0, 6);
            grpXDesglose.Margin = new Padding(0, 0, 8, 0);
            grpXDesglose.Name = "grpXDesglose";
            grpXDesglose.Size = new Size(674, 371);
            grpXDesglose.TabIndex = 0;
            grpXDesglose.Text = "Desglose por Forma de Pago";
            // 
            // gridControlCorteX
            // 
            gridControlCorteX.Dock = DockStyle.Fill;
            gridControlCorteX.Location = new Point(2, 23);
            gridControlCorteX.MainView = gridViewCorteX;
            gridControlCorteX.Name = "gridControlCorteX";
            gridControlCorteX.Size = new Size(670, 346);
            gridControlCorteX.TabIndex = 0;
            gridControlCorteX.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewCorteX });
            // 
            // gridViewCorteX
            // 
            gridViewCorteX.GridControl = gridControlCorteX;
            gridViewCorteX.Name = "gridViewCorteX";
            gridViewCorteX.OptionsBehavior.Editable = false;
            gridViewCorteX.OptionsBehavior.ReadOnly = true;
            gridViewCorteX.OptionsView.ShowFooter = true;
            gridViewCorteX.OptionsView.ShowGroupPanel = false;
            // 
            // grpXTotales
            // 
            grpXTotales.Controls.Add(tlpXTotales);
            grpXTotales.Dock = DockStyle.Fill;
            grpXTotales.Location = new Point(682, 6);
            grpXTotales.Margin = new Padding(0, 0, 8, 0);
            grpXTotales.Name = "grpXTotales";
            grpXTotales.Size = new Size(192, 371);
            grpXTotales.TabIndex = 1;
            grpXTotales.Text = "Totales por Tipo";
            // 
            // tlpXTotales
            // 
            tlpXTotales.ColumnCount = 2;
            tlpXTotales.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpXTotales.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpXTotales.Controls.Add(lblXTotalEfectivo, 0, 0);
            tlpXTotales.Controls.Add(txtXTotalEfectivo, 1, 0);
            tlpXTotales.Controls.Add(lblXTotalTarjeta, 0, 1);
            tlpXTotales.Controls.Add(txtXTotalTarjeta, 1, 1);
            tlpXTotales.Controls.Add(lblXTotalTransferencia, 0, 2);
            tlpXTotales.Controls.Add(txtXTotalTransferencia, 1, 2);
            tlpXTotales.Controls.Add(lblXTotalOtros, 0, 3);
            tlpXTotales.Controls.Add(txtXTotalOtros, 1, 3);
            tlpXTotales.Controls.Add(lblXGranTotal, 0, 4);
            tlpXTotales.Controls.Add(txtXGranTotal, 1, 4);
            tlpXTotales.Dock = DockStyle.Fill;
            tlpXTotales.Location = new Point(2, 23);
            tlpXTotales.Name = "tlpXTotales";
            tlpXTotales.Padding = new Padding(6, 4, 6, 0);
            tlpXTotales.RowCount = 6;
            tlpXTotales.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            tlpXTotales.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            tlpXTotales.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            tlpXTotales.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            tlpXTotales.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            tlpXTotales.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpXTotales.Size = new Size(188, 346);
            tlpXTotales.TabIndex = 0;
            // 
            // lblXTotalEfectivo
            // 
            lblXTotalEfectivo.Anchor = AnchorStyles.Left;
            lblXTotalEfectivo.Name = "lblXTotalEfectivo";
            lblXTotalEfectivo.TabIndex = 0;
            lblXTotalEfectivo.Text = "Efectivo:";
            // 
            // txtXTotalEfectivo
            // 
            txtXTotalEfectivo.Appearance.Options.UseTextOptions = true;
            txtXTotalEfectivo.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtXTotalEfectivo.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXTotalEfectivo.AutoSizeMode = LabelAutoSizeMode.None;
            txtXTotalEfectivo.Dock = DockStyle.Fill;
            txtXTotalEfectivo.Name = "txtXTotalEfectivo";
            txtXTotalEfectivo.TabIndex = 1;
            txtXTotalEfectivo.Text = "$0.00";
            // 
            // lblXTotalTarjeta
            // 
            lblXTotalTarjeta.Anchor = AnchorStyles.Left;
            lblXTotalTarjeta.Name = "lblXTotalTarjeta";
            lblXTotalTarjeta.TabIndex = 2;
            lblXTotalTarjeta.Text = "Tarjeta:";
            // 
            // txtXTotalTarjeta
            // 
            txtXTotalTarjeta.Appearance.Options.UseTextOptions = true;
            txtXTotalTarjeta.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtXTotalTarjeta.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXTotalTarjeta.AutoSizeMode = LabelAutoSizeMode.None;
            txtXTotalTarjeta.Dock = DockStyle.Fill;
            txtXTotalTarjeta.Name = "txtXTotalTarjeta";
            txtXTotalTarjeta.TabIndex = 3;
            txtXTotalTarjeta.Text = "$0.00";
            // 
            // lblXTotalTransferencia
            // 
            lblXTotalTransferencia.Anchor = AnchorStyles.Left;
            lblXTotalTransferencia.Name = "lblXTotalTransferencia";
            lblXTotalTransferencia.TabIndex = 4;
            lblXTotalTransferencia.Text = "Transferencia:";
            // 
            // txtXTotalTransferencia
            // 
            txtXTotalTransferencia.Appearance.Options.UseTextOptions = true;
            txtXTotalTransferencia.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtXTotalTransferencia.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXTotalTransferencia.AutoSizeMode = LabelAutoSizeMode.None;
            txtXTotalTransferencia.Dock = DockStyle.Fill;
            txtXTotalTransferencia.Name = "txtXTotalTransferencia";
            txtXTotalTransferencia.TabIndex = 5;
            txtXTotalTransferencia.Text = "$0.00";
            // 
            // lblXTotalOtros
            // 
            lblXTotalOtros.Anchor = AnchorStyles.Left;
            lblXTotalOtros.Name = "lblXTotalOtros";
            lblXTotalOtros.TabIndex = 6;
            lblXTotalOtros.Text = "Otros:";
            // 
            // txtXTotalOtros
            // 
            txtXTotalOtros.Appearance.Options.UseTextOptions = true;
            txtXTotalOtros.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtXTotalOtros.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXTotalOtros.AutoSizeMode = LabelAutoSizeMode.None;
            txtXTotalOtros.Dock = DockStyle.Fill;
            txtXTotalOtros.Name = "txtXTotalOtros";
            txtXTotalOtros.TabIndex = 7;
            txtXTotalOtros.Text = "$0.00";
            // 
            // lblXGranTotal
            // 
            lblXGranTotal.Anchor = AnchorStyles.Left;
            lblXGranTotal.Name = "lblXGranTotal";
            lblXGranTotal.TabIndex = 8;
            lblXGranTotal.Text = "TOTAL:";
            // 
            // txtXGranTotal
            // 
            txtXGranTotal.Appearance.Options.UseTextOptions = true;
            txtXGranTotal.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtXGranTotal.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXGranTotal.AutoSizeMode = LabelAutoSizeMode.None;
            txtXGranTotal.Dock = DockStyle.Fill;
            txtXGranTotal.Name = "txtXGranTotal";
            txtXGranTotal.TabIndex = 9;
            txtXGranTotal.Text = "$0.00";
            // 
            // grpXEfectivoCaja
            // 
            grpXEfectivoCaja.Controls.Add(tlpXEfectivoCaja);
            grpXEfectivoCaja.Dock = DockStyle.Fill;
            grpXEfectivoCaja.Location = new Point(882, 6);
            grpXEfectivoCaja.Margin = new Padding(0);
            grpXEfectivoCaja.Name = "grpXEfectivoCaja";
            grpXEfectivoCaja.Size = new Size(200, 371);
            grpXEfectivoCaja.TabIndex = 2;
            grpXEfectivoCaja.Text = "Efectivo en Caja";
            // 
            // tlpXEfectivoCaja
            // 
            tlpXEfectivoCaja.ColumnCount = 2;
            tlpXEfectivoCaja.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpXEfectivoCaja.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpXEfectivoCaja.Controls.Add(lblXFondoInicial, 0, 0);
            tlpXEfectivoCaja.Controls.Add(txtXFondoInicial, 1, 0);
            tlpXEfectivoCaja.Controls.Add(lblXRetiros, 0, 1);
            tlpXEfectivoCaja.Controls.Add(txtXRetiros, 1, 1);
            tlpXEfectivoCaja.Controls.Add(lblXIncrementos, 0, 2);
            tlpXEfectivoCaja.Controls.Add(txtXIncrementos, 1, 2);
            tlpXEfectivoCaja.Controls.Add(lblXEfectivoEnCaja, 0, 3);
            tlpXEfectivoCaja.Controls.Add(txtXEfectivoEnCaja, 1, 3);
            tlpXEfectivoCaja.Dock = DockStyle.Fill;
            tlpXEfectivoCaja.Location = new Point(2, 23);
            tlpXEfectivoCaja.Name = "tlpXEfectivoCaja";
            tlpXEfectivoCaja.Padding = new Padding(6, 4, 6, 0);
            tlpXEfectivoCaja.RowCount = 5;
            tlpXEfectivoCaja.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            tlpXEfectivoCaja.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            tlpXEfectivoCaja.RowStyles.Add(new RowStyle(SizeType.Absolute, 24f));
            tlpXEfectivoCaja.RowStyles.Add(new RowStyle(SizeType.Absolute, 32f));
            tlpXEfectivoCaja.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpXEfectivoCaja.Size = new Size(196, 346);
            tlpXEfectivoCaja.TabIndex = 0;
            // 
            // lblXFondoInicial
            // 
            lblXFondoInicial.Anchor = AnchorStyles.Left;
            lblXFondoInicial.Name = "lblXFondoInicial";
            lblXFondoInicial.TabIndex = 0;
            lblXFondoInicial.Text = "Fondo:";
            // 
            // txtXFondoInicial
            // 
            txtXFondoInicial.Appearance.Options.UseTextOptions = true;
            txtXFondoInicial.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtXFondoInicial.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXFondoInicial.AutoSizeMode = LabelAutoSizeMode.None;
            txtXFondoInicial.Dock = DockStyle.Fill;
            txtXFondoInicial.Name = "txtXFondoInicial";
            txtXFondoInicial.TabIndex = 1;
            txtXFondoInicial.Text = "$0.00";
            // 
            // lblXRetiros
            // 
            lblXRetiros.Anchor = AnchorStyles.Left;
            lblXRetiros.Name = "lblXRetiros";
            lblXRetiros.TabIndex = 2;
            lblXRetiros.Text = "Retiros:";
            // 
            // txtXRetiros
            // 
            txtXRetiros.Appearance.Options.UseTextOptions = true;
            txtXRetiros.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtXRetiros.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXRetiros.AutoSizeMode = LabelAutoSizeMode.None;
            txtXRetiros.Dock = DockStyle.Fill;
            txtXRetiros.Name = "txtXRetiros";
            txtXRetiros.TabIndex = 3;
            txtXRetiros.Text = "$0.00";
            // 
            // lblXIncrementos
            // 
            lblXIncrementos.Anchor = AnchorStyles.Left;
            lblXIncrementos.Name = "lblXIncrementos";
            lblXIncrementos.TabIndex = 4;
            lblXIncrementos.Text = "Incrementos:";
            // 
            // txtXIncrementos
            // 
            txtXIncrementos.Appearance.Options.UseTextOptions = true;
            txtXIncrementos.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtXIncrementos.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXIncrementos.AutoSizeMode = LabelAutoSizeMode.None;
            txtXIncrementos.Dock = DockStyle.Fill;
            txtXIncrementos.Name = "txtXIncrementos";
            txtXIncrementos.TabIndex = 5;
            txtXIncrementos.Text = "$0.00";
            // 
            // lblXEfectivoEnCaja
            // 
            lblXEfectivoEnCaja.Anchor = AnchorStyles.Left;
            lblXEfectivoEnCaja.Name = "lblXEfectivoEnCaja";
            lblXEfectivoEnCaja.TabIndex = 6;
            lblXEfectivoEnCaja.Text = "EN CAJA:";
            // 
            // txtXEfectivoEnCaja
            // 
            txtXEfectivoEnCaja.Appearance.Options.UseTextOptions = true;
            txtXEfectivoEnCaja.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtXEfectivoEnCaja.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXEfectivoEnCaja.AutoSizeMode = LabelAutoSizeMode.None;
            txtXEfectivoEnCaja.Dock = DockStyle.Fill;
            txtXEfectivoEnCaja.Name = "txtXEfectivoEnCaja";
            txtXEfectivoEnCaja.TabIndex = 7;
            txtXEfectivoEnCaja.Text = "$0.00";
            // 
            // flpXBotones
            // 
            flpXBotones.AutoSize = true;
            flpXBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpXBotones.Controls.Add(btnRefrescarCorteX);
            flpXBotones.Controls.Add(btnPorPersona);
            flpXBotones.Controls.Add(btnPorMesero);
            flpXBotones.Controls.Add(btnDashboard);
            flpXBotones.Controls.Add(btnExportarExcel);
            flpXBotones.Controls.Add(btnExportarPdf);
            flpXBotones.Controls.Add(btnBackupBD);
            flpXBotones.Dock = DockStyle.Bottom;
            flpXBotones.Location = new Point(8, 509);
            flpXBotones.Name = "flpXBotones";
            flpXBotones.Padding = new Padding(0, 2, 0, 0);
            flpXBotones.Size = new Size(1082, 38);
            flpXBotones.TabIndex = 3;
            // 
            // btnRefrescarCorteX
            // 
            btnRefrescarCorteX.Name = "btnRefrescarCorteX";
            btnRefrescarCorteX.Size = new Size(100, 30);
            btnRefrescarCorteX.TabIndex = 0;
            btnRefrescarCorteX.Text = "Refrescar";
            btnRefrescarCorteX.Click += btnRefrescarCorteX_Click;
            // 
            // btnPorPersona
            // 
            btnPorPersona.Name = "btnPorPersona";
            btnPorPersona.Size = new Size(120, 30);
            btnPorPersona.TabIndex = 1;
            btnPorPersona.Text = "Por persona…";
            btnPorPersona.ToolTip = "Qué movió cada persona en este corte: el fondo que se llevó, lo que entregó al volver y lo cobrado de sus pedidos. Desde ahí se registra lo que entrega un repartidor, que SÍ entra a la caja como incremento.";
            btnPorPersona.Visible = false;
            btnPorPersona.Click += btnPorPersona_Click;
            // 
            // btnPorMesero
            // 
            btnPorMesero.Name = "btnPorMesero";
            btnPorMesero.Size = new Size(120, 30);
            btnPorMesero.TabIndex = 2;
            btnPorMesero.Text = "Por mesero…";
            btnPorMesero.ToolTip = "Qué cobró cada mesero en este corte y cuánta propina dejó cada cuenta. Informativo: no suma ni resta del corte. Doble clic abre la hoja del mesero.";
            btnPorMesero.Visible = false;
            btnPorMesero.Click += btnPorMesero_Click;
            // 
            // btnDashboard
            // 
            btnDashboard.Name = "btnDashboard";
            btnDashboard.Size = new Size(150, 30);
            btnDashboard.TabIndex = 3;
            btnDashboard.Text = "Dashboard tiempo real";
            btnDashboard.Click += btnDashboard_Click;
            // 
            // btnExportarExcel
            // 
            btnExportarExcel.Name = "btnExportarExcel";
            btnExportarExcel.Size = new Size(110, 30);
            btnExportarExcel.TabIndex = 4;
            btnExportarExcel.Text = "Exportar Excel";
            btnExportarExcel.Click += btnExportarExcel_Click;
            // 
            // btnExportarPdf
            // 
            btnExportarPdf.Name = "btnExportarPdf";
            btnExportarPdf.Size = new Size(110, 30);
            btnExportarPdf.TabIndex = 5;
            btnExportarPdf.Text = "Exportar PDF";
            btnExportarPdf.Click += btnExportarPdf_Click;
            // 
            // btnBackupBD
            // 
            btnBackupBD.Name = "btnBackupBD";
            btnBackupBD.Size = new Size(110, 30);
            btnBackupBD.TabIndex = 6;
            btnBackupBD.Text = "Backup BD";
            btnBackupBD.Click += btnBackupBD_Click;
            // 
            // grpXResumen
            // 
            grpXResumen.Controls.Add(tlpXResumen);
            grpXResumen.Dock = DockStyle.Top;
            grpXResumen.Location = new Point(8, 68);
            grpXResumen.Name = "grpXResumen";
            grpXResumen.Size = new Size(1082, 58);
            grpXResumen.TabIndex = 1;
            grpXResumen.Text = "Resumen General del Día";
            // 
            // tlpXResumen
            // 
            tlpXResumen.ColumnCount = 6;
            tlpXResumen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpXResumen.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            tlpXResumen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpXResumen.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            tlpXResumen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpXResumen.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            tlpXResumen.Controls.Add(lblXNumVentas, 0, 0);
            tlpXResumen.Controls.Add(txtXNumVentas, 1, 0);
            tlpXResumen.Controls.Add(lblXTotalVentas, 2, 0);
            tlpXResumen.Controls.Add(txtXTotalVentas, 3, 0);
            tlpXResumen.Controls.Add(lblXTotalDescuentos, 4, 0);
            tlpXResumen.Controls.Add(txtXTotalDescuentos, 5, 0);
            tlpXResumen.Dock = DockStyle.Fill;
            tlpXResumen.Location = new Point(2, 23);
            tlpXResumen.Name = "tlpXResumen";
            tlpXResumen.Padding = new Padding(6, 0, 6, 0);
            tlpXResumen.RowCount = 1;
            tlpXResumen.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpXResumen.Size = new Size(1078, 33);
            tlpXResumen.TabIndex = 0;
            // 
            // lblXNumVentas
            // 
            lblXNumVentas.Anchor = AnchorStyles.Left;
            lblXNumVentas.Name = "lblXNumVentas";
            lblXNumVentas.TabIndex = 2;
            lblXNumVentas.Text = "Núm. ventas:";
            // 
            // txtXNumVentas
            // 
            txtXNumVentas.Appearance.Options.UseTextOptions = true;
            txtXNumVentas.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtXNumVentas.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXNumVentas.AutoSizeMode = LabelAutoSizeMode.None;
            txtXNumVentas.Dock = DockStyle.Fill;
            txtXNumVentas.Margin = new Padding(3, 3, 12, 3);
            txtXNumVentas.Name = "txtXNumVentas";
            txtXNumVentas.TabIndex = 3;
            txtXNumVentas.Text = "0";
            // 
            // lblXTotalVentas
            // 
            lblXTotalVentas.Anchor = AnchorStyles.Left;
            lblXTotalVentas.Name = "lblXTotalVentas";
            lblXTotalVentas.TabIndex = 4;
            lblXTotalVentas.Text = "Total ventas:";
            // 
            // txtXTotalVentas
            // 
            txtXTotalVentas.Appearance.Options.UseTextOptions = true;
            txtXTotalVentas.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtXTotalVentas.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXTotalVentas.AutoSizeMode = LabelAutoSizeMode.None;
            txtXTotalVentas.Dock = DockStyle.Fill;
            txtXTotalVentas.Margin = new Padding(3, 3, 12, 3);
            txtXTotalVentas.Name = "txtXTotalVentas";
            txtXTotalVentas.TabIndex = 5;
            txtXTotalVentas.Text = "$0.00";
            // 
            // lblXTotalDescuentos
            // 
            lblXTotalDescuentos.Anchor = AnchorStyles.Left;
            lblXTotalDescuentos.Name = "lblXTotalDescuentos";
            lblXTotalDescuentos.TabIndex = 6;
            lblXTotalDescuentos.Text = "Descuentos:";
            // 
            // txtXTotalDescuentos
            // 
            txtXTotalDescuentos.Appearance.Options.UseTextOptions = true;
            txtXTotalDescuentos.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtXTotalDescuentos.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXTotalDescuentos.AutoSizeMode = LabelAutoSizeMode.None;
            txtXTotalDescuentos.Dock = DockStyle.Fill;
            txtXTotalDescuentos.Name = "txtXTotalDescuentos";
            txtXTotalDescuentos.TabIndex = 7;
            txtXTotalDescuentos.Text = "$0.00";
            // 
            // tlpXEncabezado
            // 
            tlpXEncabezado.ColumnCount = 3;
            tlpXEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpXEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpXEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
            tlpXEncabezado.Controls.Add(lblXTitulo, 0, 0);
            tlpXEncabezado.Controls.Add(lblXFechaHora, 1, 0);
            tlpXEncabezado.Controls.Add(txtXFechaHora, 2, 0);
            tlpXEncabezado.Controls.Add(lblXAviso, 0, 1);
            tlpXEncabezado.SetColumnSpan(lblXAviso, 3);
            tlpXEncabezado.Dock = DockStyle.Top;
            tlpXEncabezado.Location = new Point(8, 8);
            tlpXEncabezado.Name = "tlpXEncabezado";
            tlpXEncabezado.Padding = new Padding(0, 0, 0, 4);
            tlpXEncabezado.RowCount = 2;
            tlpXEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            tlpXEncabezado.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpXEncabezado.Size = new Size(1082, 60);
            tlpXEncabezado.TabIndex = 0;
            // 
            // lblXTitulo
            // 
            lblXTitulo.Appearance.Options.UseTextOptions = true;
            lblXTitulo.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblXTitulo.AutoSizeMode = LabelAutoSizeMode.None;
            lblXTitulo.Dock = DockStyle.Fill;
            lblXTitulo.Margin = new Padding(0);
            lblXTitulo.Name = "lblXTitulo";
            lblXTitulo.TabIndex = 0;
            lblXTitulo.Text = "Corte X (Informativo)";
            // 
            // lblXFechaHora
            // 
            lblXFechaHora.Anchor = AnchorStyles.Right;
            lblXFechaHora.Name = "lblXFechaHora";
            lblXFechaHora.TabIndex = 1;
            lblXFechaHora.Text = "Fecha y hora:";
            // 
            // txtXFechaHora
            // 
            txtXFechaHora.Appearance.Options.UseTextOptions = true;
            txtXFechaHora.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            txtXFechaHora.AutoSizeMode = LabelAutoSizeMode.None;
            txtXFechaHora.Dock = DockStyle.Fill;
            txtXFechaHora.Margin = new Padding(3, 0, 0, 0);
            txtXFechaHora.Name = "txtXFechaHora";
            txtXFechaHora.TabIndex = 2;
            // 
            // lblXAviso
            // 
            lblXAviso.Appearance.Options.UseTextOptions = true;
            lblXAviso.Appearance.TextOptions.VAlignment = VertAlignment.Top;
            lblXAviso.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblXAviso.AutoSizeMode = LabelAutoSizeMode.None;
            lblXAviso.Dock = DockStyle.Fill;
            lblXAviso.Margin = new Padding(0, 2, 0, 0);
            lblXAviso.Name = "lblXAviso";
            lblXAviso.TabIndex = 3;
            lblXAviso.Text = "Este corte es solo informativo. No cierra ni modifica el estado de la caja.";
            // 
            // tabCorteZ
            // 
            tabCorteZ.Controls.Add(tlpZCuerpo);
            tabCorteZ.Controls.Add(tlpZObservaciones);
            tabCorteZ.Controls.Add(flpZBotones);
            tabCorteZ.Controls.Add(tlpZResumen);
            tabCorteZ.Controls.Add(tlpZEncabezado);
            tabCorteZ.Name = "tabCorteZ";
            tabCorteZ.Padding = new Padding(8);
            tabCorteZ.Size = new Size(1098, 555);
            tabCorteZ.Text = "  Corte Z (Cierre Definitivo)  ";
            // 
            // tlpZCuerpo
            // 
            tlpZCuerpo.ColumnCount = 2;
            tlpZCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpZCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 300f));
            tlpZCuerpo.Controls.Add(grpZDesglose, 0, 0);
            tlpZCuerpo.Controls.Add(grpZEfectivo, 1, 0);
            tlpZCuerpo.Dock = DockStyle.Fill;
            tlpZCuerpo.Location = new Point(8, 92);
            tlpZCuerpo.Name = "tlpZCuerpo";
            tlpZCuerpo.Padding = new Padding(0, 6, 0, 6);
            tlpZCuerpo.RowCount = 1;
            tlpZCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpZCuerpo.Size = new Size(1082, 365);
            tlpZCuerpo.TabIndex = 2;
            // 
            // grpZDesglose
            // 
            grpZDesglose.Controls.Add(gridControlCorteZ);
            grpZDesglose.Dock = DockStyle.Fill;
            grpZDesglose.Location = new Point(0, 6);
            grpZDesglose.Margin = new Padding(0, 0, 8, 0);
            grpZDesglose.Name = "grpZDesglose";
            grpZDesglose.Size = new Size(774, 353);
            grpZDesglose.TabIndex = 0;
            grpZDesglose.Text = "Desglose por Forma de Pago";
            // 
            // gridControlCorteZ
            // 
            gridControlCorteZ.Dock = DockStyle.Fill;
            gridControlCorteZ.Location = new Point(2, 23);
            gridControlCorteZ.MainView = gridViewCorteZ;
            gridControlCorteZ.Name = "gridControlCorteZ";
            gridControlCorteZ.Size = new Size(770, 328);
            gridControlCorteZ.TabIndex = 0;
            gridControlCorteZ.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridViewCorteZ });
            // 
            // gridViewCorteZ
            // 
            gridViewCorteZ.GridControl = gridControlCorteZ;
            gridViewCorteZ.Name = "gridViewCorteZ";
            gridViewCorteZ.OptionsBehavior.Editable = false;
            gridViewCorteZ.OptionsBehavior.ReadOnly = true;
            gridViewCorteZ.OptionsView.ShowFooter = true;
            gridViewCorteZ.OptionsView.ShowGroupPanel = false;
            // 
            // grpZEfectivo
            // 
            grpZEfectivo.Controls.Add(tlpZArqueo);
            grpZEfectivo.Dock = DockStyle.Fill;
            grpZEfectivo.Location = new Point(782, 6);
            grpZEfectivo.Margin = new Padding(0);
            grpZEfectivo.Name = "grpZEfectivo";
            grpZEfectivo.Size = new Size(300, 353);
            grpZEfectivo.TabIndex = 1;
            grpZEfectivo.Text = "Arqueo de Efectivo";
            // 
            // tlpZArqueo
            // 
            tlpZArqueo.AutoScroll = true;
            tlpZArqueo.ColumnCount = 2;
            tlpZArqueo.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpZArqueo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpZArqueo.Controls.Add(lblZFondoInicial, 0, 0);
            tlpZArqueo.Controls.Add(txtZFondoInicial, 1, 0);
            tlpZArqueo.Controls.Add(lblZVentasEfectivo, 0, 1);
            tlpZArqueo.Controls.Add(txtZVentasEfectivo, 1, 1);
            tlpZArqueo.Controls.Add(lblZRetiros, 0, 2);
            tlpZArqueo.Controls.Add(txtZRetiros, 1, 2);
            tlpZArqueo.Controls.Add(lblZIncrementos, 0, 3);
            tlpZArqueo.Controls.Add(txtZIncrementos, 1, 3);
            tlpZArqueo.Controls.Add(lblZEfectivoEsperado, 0, 4);
            tlpZArqueo.Controls.Add(txtZEfectivoEsperado, 1, 4);
            tlpZArqueo.Controls.Add(lblZEfectivoReal, 0, 5);
            tlpZArqueo.Controls.Add(txtZEfectivoReal, 1, 5);
            tlpZArqueo.Controls.Add(lblZDiferencia, 0, 6);
            tlpZArqueo.Controls.Add(txtZDiferencia, 1, 6);
            tlpZArqueo.Dock = DockStyle.Fill;
            tlpZArqueo.Location = new Point(2, 23);
            tlpZArqueo.Name = "tlpZArqueo";
            tlpZArqueo.Padding = new Padding(6, 2, 6, 0);
            tlpZArqueo.RowCount = 8;
            tlpZArqueo.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            tlpZArqueo.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            tlpZArqueo.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            tlpZArqueo.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            tlpZArqueo.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            tlpZArqueo.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            tlpZArqueo.RowStyles.Add(new RowStyle(SizeType.Absolute, 25f));
            tlpZArqueo.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpZArqueo.Size = new Size(296, 328);
            tlpZArqueo.TabIndex = 0;
            // 
            // lblZFondoInicial
            // 
            lblZFondoInicial.Anchor = AnchorStyles.Left;
            lblZFondoInicial.Name = "lblZFondoInicial";
            lblZFondoInicial.TabIndex = 0;
            lblZFondoInicial.Text = "Fondo inicial:";
            // 
            // txtZFondoInicial
            // 
            txtZFondoInicial.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtZFondoInicial.EditValue = 0m;
            txtZFondoInicial.Name = "txtZFondoInicial";
            txtZFondoInicial.Properties.Appearance.Options.UseTextOptions = true;
            txtZFondoInicial.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtZFondoInicial.Properties.Mask.EditMask = "n2";
            txtZFondoInicial.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
            txtZFondoInicial.Properties.Mask.UseMaskAsDisplayFormat = true;
            txtZFondoInicial.Size = new Size(160, 20);
            txtZFondoInicial.TabIndex = 1;
            // 
            // lblZVentasEfectivo
            // 
            lblZVentasEfectivo.Anchor = AnchorStyles.Left;
            lblZVentasEfectivo.Name = "lblZVentasEfectivo";
            lblZVentasEfectivo.TabIndex = 2;
            lblZVentasEfectivo.Text = "Ventas efectivo:";
            // 
            // txtZVentasEfectivo
            // 
            txtZVentasEfectivo.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtZVentasEfectivo.Name = "txtZVentasEfectivo";
            txtZVentasEfectivo.Properties.Appearance.Options.UseTextOptions = true;
            txtZVentasEfectivo.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtZVentasEfectivo.Properties.ReadOnly = true;
            txtZVentasEfectivo.Size = new Size(160, 20);
            txtZVentasEfectivo.TabIndex = 3;
            // 
            // lblZRetiros
            // 
            lblZRetiros.Anchor = AnchorStyles.Left;
            lblZRetiros.Name = "lblZRetiros";
            lblZRetiros.TabIndex = 4;
            lblZRetiros.Text = "Retiros del día:";
            // 
            // txtZRetiros
            // 
            txtZRetiros.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtZRetiros.Name = "txtZRetiros";
            txtZRetiros.Properties.Appearance.Options.UseTextOptions = true;
            txtZRetiros.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtZRetiros.Properties.ReadOnly = true;
            txtZRetiros.Size = new Size(160, 20);
            txtZRetiros.TabIndex = 5;
            // 
            // lblZIncrementos
            // 
            lblZIncrementos.Anchor = AnchorStyles.Left;
            lblZIncrementos.Name = "lblZIncrementos";
            lblZIncrementos.TabIndex = 6;
            lblZIncrementos.Text = "Incrementos del día:";
            // 
            // txtZIncrementos
            // 
            txtZIncrementos.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtZIncrementos.Name = "txtZIncrementos";
            txtZIncrementos.Properties.Appearance.Options.UseTextOptions = true;
            txtZIncrementos.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtZIncrementos.Properties.ReadOnly = true;
            txtZIncrementos.Size = new Size(160, 20);
            txtZIncrementos.TabIndex = 7;
            // 
            // lblZEfectivoEsperado
            // 
            lblZEfectivoEsperado.Anchor = AnchorStyles.Left;
            lblZEfectivoEsperado.Name = "lblZEfectivoEsperado";
            lblZEfectivoEsperado.TabIndex = 8;
            lblZEfectivoEsperado.Text = "Efectivo esperado:";
            // 
            // txtZEfectivoEsperado
            // 
            txtZEfectivoEsperado.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtZEfectivoEsperado.Name = "txtZEfectivoEsperado";
            txtZEfectivoEsperado.Properties.Appearance.Options.UseTextOptions = true;
            txtZEfectivoEsperado.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtZEfectivoEsperado.Properties.ReadOnly = true;
            txtZEfectivoEsperado.Size = new Size(160, 20);
            txtZEfectivoEsperado.TabIndex = 9;
            // 
            // lblZEfectivoReal
            // 
            lblZEfectivoReal.Anchor = AnchorStyles.Left;
            lblZEfectivoReal.Name = "lblZEfectivoReal";
            lblZEfectivoReal.TabIndex = 10;
            lblZEfectivoReal.Text = "Efectivo real (conteo):";
            // 
            // txtZEfectivoReal
            // 
            txtZEfectivoReal.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtZEfectivoReal.EditValue = 0m;
            txtZEfectivoReal.Name = "txtZEfectivoReal";
            txtZEfectivoReal.Properties.Appearance.Options.UseTextOptions = true;
            txtZEfectivoReal.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtZEfectivoReal.Properties.Mask.EditMask = "n2";
            txtZEfectivoReal.Properties.Mask.MaskType = DevExpress.XtraEditors.Mask.MaskType.Numeric;
            txtZEfectivoReal.Properties.Mask.UseMaskAsDisplayFormat = true;
            txtZEfectivoReal.Size = new Size(160, 20);
            txtZEfectivoReal.TabIndex = 11;
            // 
            // lblZDiferencia
            // 
            lblZDiferencia.Anchor = AnchorStyles.Left;
            lblZDiferencia.Name = "lblZDiferencia";
            lblZDiferencia.TabIndex = 12;
            lblZDiferencia.Text = "Diferencia:";
            // 
            // txtZDiferencia
            // 
            txtZDiferencia.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtZDiferencia.Name = "txtZDiferencia";
            txtZDiferencia.Properties.Appearance.Options.UseTextOptions = true;
            txtZDiferencia.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtZDiferencia.Properties.ReadOnly = true;
            txtZDiferencia.Size = new Size(160, 20);
            txtZDiferencia.TabIndex = 13;
            // 
            // tlpZObservaciones
            // 
            tlpZObservaciones.ColumnCount = 2;
            tlpZObservaciones.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpZObservaciones.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpZObservaciones.Controls.Add(lblZObservaciones, 0, 0);
            tlpZObservaciones.Controls.Add(txtZObservaciones, 1, 0);
            tlpZObservaciones.Dock = DockStyle.Bottom;
            tlpZObservaciones.Location = new Point(8, 457);
            tlpZObservaciones.Name = "tlpZObservaciones";
            tlpZObservaciones.RowCount = 1;
            tlpZObservaciones.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpZObservaciones.Size = new Size(1082, 48);
            tlpZObservaciones.TabIndex = 3;
            // 
            // lblZObservaciones
            // 
            lblZObservaciones.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            lblZObservaciones.Margin = new Padding(0, 6, 6, 0);
            lblZObservaciones.Name = "lblZObservaciones";
            lblZObservaciones.TabIndex = 0;
            lblZObservaciones.Text = "Observaciones:";
            // 
            // txtZObservaciones
            // 
            txtZObservaciones.Dock = DockStyle.Fill;
            txtZObservaciones.Margin = new Padding(3, 3, 0, 3);
            txtZObservaciones.Name = "txtZObservaciones";
            txtZObservaciones.Properties.MaxLength = 500;
            txtZObservaciones.Size = new Size(984, 42);
            txtZObservaciones.TabIndex = 1;
            // 
            // flpZBotones
            // 
            flpZBotones.AutoSize = true;
            flpZBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpZBotones.Controls.Add(btnCancelar);
            flpZBotones.Controls.Add(btnRealizarCorteZ);
            flpZBotones.Dock = DockStyle.Bottom;
            flpZBotones.FlowDirection = FlowDirection.RightToLeft;
            flpZBotones.Location = new Point(8, 505);
            flpZBotones.Name = "flpZBotones";
            flpZBotones.Padding = new Padding(0, 2, 0, 0);
            flpZBotones.Size = new Size(1082, 42);
            flpZBotones.TabIndex = 4;
            // 
            // btnCancelar
            // 
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(100, 34);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            btnCancelar.Click += btnCancelar_Click;
            // 
            // btnRealizarCorteZ
            // 
            btnRealizarCorteZ.Name = "btnRealizarCorteZ";
            btnRealizarCorteZ.Size = new Size(150, 34);
            btnRealizarCorteZ.TabIndex = 0;
            btnRealizarCorteZ.Text = "Realizar Corte Z";
            btnRealizarCorteZ.Click += btnRealizarCorteZ_Click;
            // 
            // tlpZResumen
            // 
            tlpZResumen.ColumnCount = 6;
            tlpZResumen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpZResumen.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20f));
            tlpZResumen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpZResumen.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            tlpZResumen.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpZResumen.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 40f));
            tlpZResumen.Controls.Add(lblZVentas, 0, 0);
            tlpZResumen.Controls.Add(txtZNumVentas, 1, 0);
            tlpZResumen.Controls.Add(lblZMonto, 2, 0);
            tlpZResumen.Controls.Add(txtZMontoTotal, 3, 0);
            tlpZResumen.Controls.Add(lblZDescuentos, 4, 0);
            tlpZResumen.Controls.Add(txtZTotalDescuentos, 5, 0);
            tlpZResumen.Dock = DockStyle.Top;
            tlpZResumen.Location = new Point(8, 60);
            tlpZResumen.Name = "tlpZResumen";
            tlpZResumen.RowCount = 1;
            tlpZResumen.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpZResumen.Size = new Size(1082, 32);
            tlpZResumen.TabIndex = 1;
            // 
            // lblZVentas
            // 
            lblZVentas.Anchor = AnchorStyles.Left;
            lblZVentas.Name = "lblZVentas";
            lblZVentas.TabIndex = 0;
            lblZVentas.Text = "Núm. ventas:";
            // 
            // txtZNumVentas
            // 
            txtZNumVentas.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtZNumVentas.Margin = new Padding(3, 3, 12, 3);
            txtZNumVentas.Name = "txtZNumVentas";
            txtZNumVentas.Properties.Appearance.Options.UseTextOptions = true;
            txtZNumVentas.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtZNumVentas.Properties.ReadOnly = true;
            txtZNumVentas.Size = new Size(80, 20);
            txtZNumVentas.TabIndex = 1;
            // 
            // lblZMonto
            // 
            lblZMonto.Anchor = AnchorStyles.Left;
            lblZMonto.Name = "lblZMonto";
            lblZMonto.TabIndex = 2;
            lblZMonto.Text = "Total ventas:";
            // 
            // txtZMontoTotal
            // 
            txtZMontoTotal.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtZMontoTotal.Margin = new Padding(3, 3, 12, 3);
            txtZMontoTotal.Name = "txtZMontoTotal";
            txtZMontoTotal.Properties.Appearance.Options.UseTextOptions = true;
            txtZMontoTotal.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtZMontoTotal.Properties.ReadOnly = true;
            txtZMontoTotal.Size = new Size(130, 20);
            txtZMontoTotal.TabIndex = 3;
            // 
            // lblZDescuentos
            // 
            lblZDescuentos.Anchor = AnchorStyles.Left;
            lblZDescuentos.Name = "lblZDescuentos";
            lblZDescuentos.TabIndex = 4;
            lblZDescuentos.Text = "Total descuentos:";
            // 
            // txtZTotalDescuentos
            // 
            txtZTotalDescuentos.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtZTotalDescuentos.Margin = new Padding(3, 3, 0, 3);
            txtZTotalDescuentos.Name = "txtZTotalDescuentos";
            txtZTotalDescuentos.Properties.Appearance.Options.UseTextOptions = true;
            txtZTotalDescuentos.Properties.Appearance.TextOptions.HAlignment = HorzAlignment.Far;
            txtZTotalDescuentos.Properties.ReadOnly = true;
            txtZTotalDescuentos.Size = new Size(130, 20);
            txtZTotalDescuentos.TabIndex = 5;
            // 
            // tlpZEncabezado
            // 
            tlpZEncabezado.ColumnCount = 3;
            tlpZEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            tlpZEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            tlpZEncabezado.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160f));
            tlpZEncabezado.Controls.Add(lblZTitulo, 0, 0);
            tlpZEncabezado.Controls.Add(lblZFecha, 1, 0);
            tlpZEncabezado.Controls.Add(txtZFechaCorte, 2, 0);
            tlpZEncabezado.Controls.Add(lblZAviso, 0, 1);
            tlpZEncabezado.SetColumnSpan(lblZAviso, 3);
            tlpZEncabezado.Dock = DockStyle.Top;
            tlpZEncabezado.Location = new Point(8, 8);
            tlpZEncabezado.Name = "tlpZEncabezado";
            tlpZEncabezado.RowCount = 2;
            tlpZEncabezado.RowStyles.Add(new RowStyle(SizeType.Absolute, 28f));
            tlpZEncabezado.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            tlpZEncabezado.Size = new Size(1082, 52);
            tlpZEncabezado.TabIndex = 0;
            // 
            // lblZTitulo
            // 
            lblZTitulo.Appearance.Options.UseTextOptions = true;
            lblZTitulo.Appearance.TextOptions.VAlignment = VertAlignment.Center;
            lblZTitulo.AutoSizeMode = LabelAutoSizeMode.None;
            lblZTitulo.Dock = DockStyle.Fill;
            lblZTitulo.Margin = new Padding(0);
            lblZTitulo.Name = "lblZTitulo";
            lblZTitulo.TabIndex = 0;
            lblZTitulo.Text = "Corte Z (Cierre Definitivo)";
            // 
            // lblZFecha
            // 
            lblZFecha.Anchor = AnchorStyles.Right;
            lblZFecha.Name = "lblZFecha";
            lblZFecha.TabIndex = 1;
            lblZFecha.Text = "Fecha y hora:";
            // 
            // txtZFechaCorte
            // 
            txtZFechaCorte.Anchor = AnchorStyles.Left | AnchorStyles.Right;
            txtZFechaCorte.Margin = new Padding(3, 0, 0, 0);
            txtZFechaCorte.Name = "txtZFechaCorte";
            txtZFechaCorte.Properties.ReadOnly = true;
            txtZFechaCorte.Size = new Size(157, 20);
            txtZFechaCorte.TabIndex = 2;
            // 
            // lblZAviso
            // 
            lblZAviso.Appearance.Options.UseTextOptions = true;
            lblZAviso.Appearance.TextOptions.VAlignment = VertAlignment.Top;
            lblZAviso.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblZAviso.AutoSizeMode = LabelAutoSizeMode.None;
            lblZAviso.Dock = DockStyle.Fill;
            lblZAviso.Margin = new Padding(0, 2, 0, 0);
            lblZAviso.Name = "lblZAviso";
            lblZAviso.TabIndex = 3;
            lblZAviso.Text = "Este corte cierra la caja e impide nuevas ventas hasta habilitar nuevamente.";
            // 
            // FrmCorteCaja
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(1100, 580);
            Controls.Add(xtraTabControl1);
            MinimizeBox = false;
            MinimumSize = new Size(640, 440);
            Name = "FrmCorteCaja";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Corte de Caja";
            Load += FrmCorteCaja_Load;
            ((System.ComponentModel.ISupportInitialize)xtraTabControl1).EndInit();
            xtraTabControl1.ResumeLayout(false);
            tabCorteX.ResumeLayout(false);
            tabCorteX.PerformLayout();
            tlpXCuerpo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)grpXDesglose).EndInit();
            grpXDesglose.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControlCorteX).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewCorteX).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpXTotales).EndInit();
            grpXTotales.ResumeLayout(false);
            tlpXTotales.ResumeLayout(false);
            tlpXTotales.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)grpXEfectivoCaja).EndInit();
            grpXEfectivoCaja.ResumeLayout(false);
            tlpXEfectivoCaja.ResumeLayout(false);
            tlpXEfectivoCaja.PerformLayout();
            flpXBotones.ResumeLayout(false);
            flpXBotones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)grpXResumen).EndInit();
            grpXResumen.ResumeLayout(false);
            tlpXResumen.ResumeLayout(false);
            tlpXResumen.PerformLayout();
            tlpXEncabezado.ResumeLayout(false);
            tlpXEncabezado.PerformLayout();
            tabCorteZ.ResumeLayout(false);
            tabCorteZ.PerformLayout();
            tlpZCuerpo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)grpZDesglose).EndInit();
            grpZDesglose.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)gridControlCorteZ).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridViewCorteZ).EndInit();
            ((System.ComponentModel.ISupportInitialize)grpZEfectivo).EndInit();
            grpZEfectivo.ResumeLayout(false);
            tlpZArqueo.ResumeLayout(false);
            tlpZArqueo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtZFondoInicial.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtZVentasEfectivo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtZRetiros.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtZIncrementos.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtZEfectivoEsperado.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtZEfectivoReal.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtZDiferencia.Properties).EndInit();
            tlpZObservaciones.ResumeLayout(false);
            tlpZObservaciones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtZObservaciones.Properties).EndInit();
            flpZBotones.ResumeLayout(false);
            flpZBotones.PerformLayout();
            tlpZResumen.ResumeLayout(false);
            tlpZResumen.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)txtZFechaCorte.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtZNumVentas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtZMontoTotal.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)txtZTotalDescuentos.Properties).EndInit();
            tlpZEncabezado.ResumeLayout(false);
            tlpZEncabezado.PerformLayout();
            ResumeLayout(false);
        }
    }
}
