/*
 * Shows today's card-terminal charges for this register and lets the cashier reprint a voucher,
 * reverse a same-day sale, query NetPay for a charge's outcome, or open the card refunds dialog.
 * Every action runs through Ejecutar, so any exception becomes an error dialog instead of escaping
 * the form. The load, refresh and post-action paths all go through CargarConAviso, which refills
 * the grid and recomputes the reconciliation label. Cargar fills the grid, and Seleccion reads the
 * focused row back from it. For that reason the hidden columns (OrderId, Proveedor,
 * OrdenProveedor, Cancelada, Codigo) stay in the data source.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Configuracion;
using IxriZo.Core.Bancario;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Pagos.NetPay;
using IxriZo.Ventas;

namespace IxriZo.Bancario
{
    /// <summary>
    /// Operaciones con la terminal para casos especiales: reimprimir el voucher
    /// de un cobro ya hecho y cancelar (reversar) una venta del mismo día.
    /// </summary>
    public sealed class FrmTerminalOperaciones : XtraForm
    {
        /// <summary>
        /// Used as the window caption and as the title of the selection and reference messages; the
        /// cancel flow titles its boxes "Cancelar" instead.
        /// </summary>
        private const string Titulo = "Operaciones de terminal";

        /// <summary>
        /// Released in Dispose only when it is non-null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnReimprimir;
        private SimpleButton btnCancelar;
        private SimpleButton btnEstatus;
        private SimpleButton btnDevoluciones;
        private SimpleButton btnActualizar;
        private SimpleButton btnCerrar;
        private LabelControl lblInstruccion;
        private GridControl grid;
        private GridView view;
        private LabelControl lblTotal;

        public FrmTerminalOperaciones()
        {
            // Must run first, because ConfigurarUi styles buttons that InitializeComponent
            // creates.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            TemaTouch.AccionPrincipal(btnReimprimir);
            TemaTouch.AccionPeligrosa(btnCancelar);
        }

        private void FrmTerminalOperaciones_Load(object sender, EventArgs e)
        {
            // Una falla al consultar se avisa sin dejar escapar la excepción.
            CargarConAviso();
        }

        private void btnReimprimir_Click(object sender, EventArgs e)
        {
            // Same action as the double-click on a row, with the same error source and message.
            Ejecutar(Reimprimir, "FrmTerminalOperaciones.Reimprimir", "No se pudo reimprimir el voucher.");
        }

        private void view_DoubleClick(object sender, EventArgs e)
        {
            // A double-click on a row reprints that row's voucher, exactly like the button.
            Ejecutar(Reimprimir, "FrmTerminalOperaciones.Reimprimir", "No se pudo reimprimir el voucher.");
        }

        private void btnCancelar_Click(object sender, EventArgs e)
        {
            Ejecutar(Cancelar, "FrmTerminalOperaciones.Cancelar", "No se pudo cancelar el cobro en la terminal.");
        }

        private void btnEstatus_Click(object sender, EventArgs e)
        {
            Ejecutar(ConsultarEstatus,
                "FrmTerminalOperaciones.ConsultarEstatus",
                "No se pudo consultar el estatus del cobro.");
        }

        private void btnDevoluciones_Click(object sender, EventArgs e)
        {
            // The reload runs after the refunds dialog closes, so its changes show in the grid and
            // in the pending-refund count. Being inside the lambda, a failure in either the dialog
            // or the reload is reported under the refunds message.
            Ejecutar(() =>
            {
                using (var frm = new IxriZo.Pagos.NetPay.FrmNetPayDevoluciones())
                {
                    frm.ShowDialog(this);
                    CargarConAviso();
                }
            }, "FrmTerminalOperaciones.Devoluciones", "No se pudieron abrir las devoluciones con tarjeta.");
        }

        private void btnActualizar_Click(object sender, EventArgs e)
        {
            CargarConAviso();
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Acciones contra la terminal (NetPay): pueden tardar o reventar por
        /// falla de red o de la BD; nunca dejan una excepcion cruda escapando.
        /// </summary>
        private void Ejecutar(Action accion, string origen, string queFallo)
        {
            // The action runs synchronously on the UI thread; origen and queFallo only label the
            // error dialog.
            try { accion(); }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(this, origen, queFallo, ex, null);
            }
        }

        private void CargarConAviso()
        {
            // Single entry point for reloading: Load, Actualizar, refunds, status query and cancel
            // all use it, so a failed query shows a dialog rather than crashing the form.
            Ejecutar(Cargar, "FrmTerminalOperaciones.Cargar",
                "No se pudieron cargar los cobros con terminal de hoy.");
        }

        /// <summary>Cobros con terminal de hoy (ventas) de esta caja.</summary>
        private void Cargar()
        {
            // Sin cifra de control hasta saber que se pudo consultar: un cero
            // que no fue consulta se leia como dinero que falta.
            lblTotal.Text = "No se pudo consultar la conciliación de hoy.";
            // The neutral color is set before any query, so if a later step throws, the label
            // keeps the failure text in neutral instead of a stale green or red total.
            lblTotal.Appearance.ForeColor = ColorSemantico.Neutro;
            lblTotal.Appearance.Options.UseForeColor = true;
            // The window runs from midnight today to midnight tomorrow, and the same bounds go to
            // every repository call below.
            var hoy = HorarioSistema.Ahora().Date;
            var dt = TransaccionTerminalRepo.ListarRecientes(Program.IdCaja, hoy, hoy.AddDays(1));

            // The Estado column is added only if the returned table lacks it; it holds the
            // translated label that replaces Codigo in the grid.
            if (!dt.Columns.Contains("Estado"))
            {
                dt.Columns.Add("Estado", typeof(string));
            }
            foreach (DataRow r in dt.Rows)
            {
                // Aprobado must exist as a column, while a missing Cancelada column counts as
                // false and a missing Codigo column as null. A DBNull Aprobado counts as not
                // approved.
                r["Estado"] = EstadoDe(
                    r["Aprobado"] != DBNull.Value && Convert.ToBoolean(r["Aprobado"]),
                    dt.Columns.Contains("Cancelada") && r["Cancelada"] != DBNull.Value && Convert.ToBoolean(r["Cancelada"]),
                    dt.Columns.Contains("Codigo") ? r["Codigo"]?.ToString() : null);
            }

            // The columns are hidden and formatted after binding because the view builds them from
            // the table. Ocultar and Col silently skip any column the table did not bring.
            grid.DataSource = dt;
            Ocultar("IdTransaccionTerminal");
            // OrderId (ref POS) es interno: no se muestra, pero sigue en el
            // origen para Reimprimir/Estatus/Cancelar.
            Ocultar("OrderId");
            Ocultar("Aprobado");
            Ocultar("Proveedor");
            Ocultar("OrdenProveedor");
            Ocultar("Cancelada");
            Ocultar("Codigo");     // se muestra el «Estado» traducido
            Col("Fecha", "Fecha/Hora", 130, "g");
            Col("Tipo", "Tipo", 90);
            Col("Monto", "Monto", 90, "C2");
            Col("Estado", "Estado", 90);                // Aprobado / Rechazado / Cancelado
            Col("Marca", "Marca", 90);
            Col("Ultimos4", "Últimos 4", 70);
            Col("Autorizacion", "Autorización", 100);
            Col("Mensaje", "Mensaje", 200);

            // The terminal's net total adds the approved terminal transactions and the approved
            // NetPay reconciliation amount for the same register and day.
            var total = TransaccionTerminalRepo.TotalAprobado(Program.IdCaja, hoy, hoy.AddDays(1))
                + NetPayConciliacionRepo.TotalAprobadoCaja(Program.IdCaja, hoy, hoy.AddDays(1));

            // La suma de tarjeta del POS debe cuadrar con lo que registra la terminal.
            var posTarjeta = TransaccionTerminalRepo.TotalPosTarjeta(
                Program.IdCaja, hoy, hoy.AddDays(1));
            // Orphans combine today's orphaned terminal charges for this register with
            // NetPayConciliacionRepo.ContarSinResolver, which is called with no register or date
            // arguments.
            var huerfanas = TransaccionTerminalRepo.ContarHuerfanas(
                    Program.IdCaja, hoy, hoy.AddDays(1))
                + NetPayConciliacionRepo.ContarSinResolver();
            // Example: a terminal total of 1,500.00 with a POS card total of 1,450.00 gives a
            // difference of 50.00, so cuadra is false and the label turns Malo. With both totals
            // at 1,500.00 and no orphans, cuadra is true.
            var diferencia = total - posTarjeta;
            var cuadra = diferencia == 0m && huerfanas == 0;
            var devPendientes = NetPayDevolucionService.ContarPorResolver();
            // The orphan and pending-refund warnings are appended only when their counts are above
            // zero.
            lblTotal.Text = $"Terminal (neto): {total:C2}   ·   POS tarjeta: {posTarjeta:C2}   ·   Diferencia: {diferencia:C2}"
                + (huerfanas > 0 ? $"   ·   ⚠ {huerfanas} cobro(s) huérfano(s)" : "")
                + (devPendientes > 0
                    ? $"   ·   ⚠ {devPendientes} devolución(es) con tarjeta por resolver"
                    : "");
            // Malo si la conciliacion no cuadra; si cuadra pero hay devoluciones
            // con tarjeta sin resolver, Alerta.
            lblTotal.Appearance.ForeColor = !cuadra
                ? ColorSemantico.Malo
                : devPendientes > 0
                    ? ColorSemantico.Alerta
                    : ColorSemantico.Bueno;
            // Example: it balances with 2 pending refunds, so the color is Alerta; it balances
            // with 0 pending refunds, so Bueno; it does not balance, so Malo whatever the refund
            // count.
            lblTotal.Appearance.Options.UseForeColor = true;
        }

        /// <summary>
        /// Etiqueta de estatus legible para el cajero.
        ///   - Aprobado, no cancelado -> "Aprobado"
        ///   - Aprobado, cancelado -> "Cancelado"
        ///   - No aprobado, sin confirmar según el código -> "Sin confirmar"
        ///   - No aprobado -> "Rechazado"
        /// </summary>
        internal static string EstadoDe(bool aprobado, bool cancelada, string codigo)
        {
            // Codigo is consulted only for unapproved rows, and cancelada only for approved ones.
            if (!aprobado)
            {
                return NetPayDespacho.EsSinConfirmar(codigo) ? "Sin confirmar" : "Rechazado";
            }

            return cancelada ? "Cancelado" : "Aprobado";
        }

        /// <summary>
        /// Returns id 0 and empty strings when no row is focused (a negative handle); callers use
        /// id 0 to mean "nothing selected". orderIdConsulta prefers OrdenProveedor and falls back
        /// to OrderId. esNetPay compares Proveedor with the enum name, ignoring case.
        /// </summary>
        private (int idTransaccionTerminal, string orderId, string tipo, bool aprobado, bool esNetPay, string orderIdConsulta, string ordenProveedor, bool cancelada) Seleccion()
        {
            var fh = view.FocusedRowHandle;
            if (fh < 0)
            {
                return (0, "", "", false, false, "", "", false);
            }

            var orderId = ColTexto("OrderId", fh);
            var ordenProv = ColTexto("OrdenProveedor", fh);
            return (
                Convert.ToInt32(view.GetRowCellValue(fh, "IdTransaccionTerminal")),
                orderId,
                ColTexto("Tipo", fh),
                ColBool("Aprobado", fh),
                string.Equals(ColTexto("Proveedor", fh), TerminalProveedor.NetPay.ToString(), StringComparison.OrdinalIgnoreCase),
                ordenProv.Length > 0 ? ordenProv : orderId,
                ordenProv,
                ColBool("Cancelada", fh));
        }

        private string ColTexto(string col, int fh)
        {
            // A missing column or a null cell gives "", never null, so callers can test with
            // Length or IsNullOrEmpty.
            if (view.Columns[col] == null) return "";
            return view.GetRowCellValue(fh, col)?.ToString() ?? "";
        }

        private bool ColBool(string col, int fh)
        {
            // A missing column, null or DBNull all read as false.
            if (view.Columns[col] == null) return false;
            var v = view.GetRowCellValue(fh, col);
            return v != null && v != DBNull.Value && Convert.ToBoolean(v);
        }

        /// <summary>Reimprime el voucher del cobro seleccionado.</summary>
        private void Reimprimir()
        {
            // OrderId is required even on the NetPay path, though NetPay reprints by
            // orderIdConsulta.
            var (idTransaccionTerminal, orderId, _, _, esNetPay, orderIdConsulta, _, _) = Seleccion();
            if (idTransaccionTerminal == 0)
            {
                XtraMessageBox.Show(this, "Seleccione una transacción.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (string.IsNullOrEmpty(orderId))
            {
                XtraMessageBox.Show(this, "La transacción no tiene la referencia de la terminal (orderId); no se puede reimprimir.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (esNetPay)
            {
                // On failure only the returned message is shown; on success nothing else is
                // displayed here.
                var (ok, mensaje) = NetPayOperacionesUi.Reimprimir(this, orderIdConsulta);
                if (!ok)
                {
                    XtraMessageBox.Show(this, mensaje, Titulo, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }
                return;
            }

            // Terminals other than NetPay reprint by the POS OrderId.
            CobroTerminal.Reimprimir(this, orderId);
        }

        /// <summary>
        /// «Consultar estatus»: le pregunta a NetPay en qué terminó el cobro
        /// seleccionado (aprobado / declinado / cancelado / reversado /
        /// pendiente por reversar) y vuelve a cargar la lista.
        /// </summary>
        private void ConsultarEstatus()
        {
            var (idTransaccionTerminal, _, _, _, esNetPay, orderIdConsulta, _, _) = Seleccion();

            if (idTransaccionTerminal == 0)
            {
                XtraMessageBox.Show(this, "Seleccione una transacción.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The query exists only for NetPay rows; other providers get an informational message.
            if (!esNetPay)
            {
                XtraMessageBox.Show(this,
                    "La consulta de estatus es de los cobros con NetPay. Para este cobro, revise la terminal o el portal de su proveedor.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (string.IsNullOrEmpty(orderIdConsulta))
            {
                XtraMessageBox.Show(this, "La transacción no tiene la referencia de la terminal; no se puede consultar.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // After the query the list reloads so any status change appears in Estado and in the
            // totals.
            NetPayOperacionesUi.ConsultarEstatus(this, orderIdConsulta, true);
            CargarConAviso();
        }

        /// <summary>
        /// Cancela (reversa) una venta aprobada del mismo día en la terminal.
        /// </summary>
        private void Cancelar()
        {
            var (idTransaccionTerminal, orderId, tipo, aprobado, esNetPay, orderIdConsulta, ordenProveedor, cancelada) = Seleccion();

            if (idTransaccionTerminal == 0)
            {
                XtraMessageBox.Show(this, "Seleccione una transacción.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Only VENTA rows qualify, in any case. Non-NetPay rows must also be approved, while
            // NetPay rows pass even when not approved: a VENTA marked "Sin confirmar" can still be
            // sent to NetPay for cancellation.
            if (!string.Equals(tipo, "VENTA", StringComparison.OrdinalIgnoreCase) || (!aprobado && !esNetPay))
            {
                XtraMessageBox.Show(this, "Solo se puede cancelar una VENTA aprobada.", "Cancelar",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (string.IsNullOrEmpty(orderId))
            {
                XtraMessageBox.Show(this, "La transacción no tiene la referencia de la terminal (orderId); no se puede cancelar.", "Cancelar",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // Checks both the grid flag and the repository, which looks the sale up by OrderId and
            // the provider order.
            if (cancelada || TransaccionTerminalRepo.YaCancelada(orderId, ordenProveedor))
            {
                XtraMessageBox.Show(this, "Esta venta ya se canceló en la terminal.", "Cancelar",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Anything other than Yes stops before contacting the terminal.
            if (XtraMessageBox.Show(this, "¿Cancelar (reversar) esta venta en la terminal?", "Cancelar",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            if (esNetPay)
            {
                var resultado = NetPayOperacionesUi.Cancelar(this, orderIdConsulta);
                // Three outcomes: confirmed (with an optional extra message), no response (the
                // cashier is told to use Consultar estatus), or rejected with NetPay's message.
                // Only a confirmation uses the information icon.
                XtraMessageBox.Show(this,
                    resultado.Confirmada
                        ? "Cancelación confirmada por la terminal." +
                          (string.IsNullOrWhiteSpace(resultado.Mensaje) ? "" : "\n" + resultado.Mensaje)
                        : resultado.Estado == EstadoCancelacionNetPay.SinRespuesta
                            ? "La cancelación quedó SIN CONFIRMAR:\n" + resultado.Mensaje +
                              "\n\nUse «Consultar estatus» para saber en qué quedó."
                            : "No se canceló el cobro:\n" + resultado.Mensaje,
                    "Cancelar",
                    MessageBoxButtons.OK,
                    resultado.Confirmada ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
                // The list reloads whatever the outcome, so Estado and the reconciliation reflect
                // the attempt.
                CargarConAviso();
                return;
            }

            // Non-NetPay terminals cancel by the POS OrderId, and the result is judged only by
            // Aprobado.
            var res = CobroTerminal.Cancelar(this, orderId);
            XtraMessageBox.Show(this,
                res.Aprobado ? "Cancelación aprobada." : "No se pudo cancelar:\n" + res.Mensaje,
                "Cancelar",
                MessageBoxButtons.OK,
                res.Aprobado ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            CargarConAviso();
        }

        private void Ocultar(string c)
        {
            // Missing columns are ignored, so the same call list works on tables with or without
            // optional columns.
            if (view.Columns[c] != null) view.Columns[c].Visible = false;
        }

        private void Col(string c, string cap, int w, string fmt = "")
        {
            if (view.Columns[c] == null) return;
            view.Columns[c].Caption = cap;
            view.Columns[c].Width = w;
            // An empty fmt leaves the column's existing format; the callers pass "g" (short date
            // and time) or "C2" (currency with two decimals).
            if (fmt != "") view.Columns[c].DisplayFormat.FormatString = fmt;
        }

        /// <summary>
        /// Releases the designer container when disposing, then lets the base form release its
        /// controls.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The docked controls are added fill-first, and WinForms lays docked controls out from
        /// last added to first. So lblTotal takes the bottom, flpBotones the top, lblInstruccion
        /// the strip beneath it, and the grid fills the rest. CancelButton lets Esc close the form.
        /// </summary>
        private void InitializeComponent()
        {
            flpBotones = new FlowLayoutPanel();
            btnReimprimir = new SimpleButton();
            btnCancelar = new SimpleButton();
            btnEstatus = new SimpleButton();
            btnDevoluciones = new SimpleButton();
            btnActualizar = new SimpleButton();
            btnCerrar = new SimpleButton();
            lblInstruccion = new LabelControl();
            grid = new GridControl();
            view = new GridView();
            lblTotal = new LabelControl();
            flpBotones.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            SuspendLayout();
            //
            // flpBotones
            //
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBotones.Controls.Add(btnReimprimir);
            flpBotones.Controls.Add(btnCancelar);
            flpBotones.Controls.Add(btnEstatus);
            flpBotones.Controls.Add(btnDevoluciones);
            flpBotones.Controls.Add(btnActualizar);
            flpBotones.Controls.Add(btnCerrar);
            flpBotones.Dock = DockStyle.Top;
            flpBotones.Name = "flpBotones";
            flpBotones.Padding = new Padding(6, 6, 6, 0);
            flpBotones.TabIndex = 0;
            //
            // btnReimprimir
            //
            btnReimprimir.Name = "btnReimprimir";
            btnReimprimir.Size = new Size(200, 48);
            btnReimprimir.TabIndex = 0;
            btnReimprimir.Text = "Reimprimir voucher";
            btnReimprimir.ToolTip = "Reimprime el voucher del cobro elegido";
            btnReimprimir.Click += btnReimprimir_Click;
            //
            // btnCancelar
            //
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(220, 48);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar cobro (reversa)";
            btnCancelar.ToolTip = "Cancela en la terminal una venta aprobada de hoy (reversa del mismo día)";
            btnCancelar.Click += btnCancelar_Click;
            //
            // btnEstatus
            //
            btnEstatus.Name = "btnEstatus";
            btnEstatus.Size = new Size(200, 48);
            btnEstatus.TabIndex = 2;
            btnEstatus.Text = "Consultar estatus";
            btnEstatus.ToolTip = "Pregunta a NetPay en qué quedó el cobro elegido; la terminal imprime su comprobante";
            btnEstatus.Click += btnEstatus_Click;
            //
            // btnDevoluciones
            //
            btnDevoluciones.Name = "btnDevoluciones";
            btnDevoluciones.Size = new Size(230, 48);
            btnDevoluciones.TabIndex = 3;
            btnDevoluciones.Text = "Devoluciones con tarjeta";
            btnDevoluciones.ToolTip = "Devoluciones a la tarjeta pedidas a NetPay: las que falta resolver y la de un cobro sin venta";
            btnDevoluciones.Click += btnDevoluciones_Click;
            //
            // btnActualizar
            //
            btnActualizar.Name = "btnActualizar";
            btnActualizar.Size = new Size(140, 48);
            btnActualizar.TabIndex = 4;
            btnActualizar.Text = "Actualizar";
            btnActualizar.Click += btnActualizar_Click;
            //
            // btnCerrar
            //
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(140, 48);
            btnCerrar.TabIndex = 5;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;
            //
            // lblInstruccion
            //
            lblInstruccion.Appearance.Options.UseTextOptions = true;
            lblInstruccion.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblInstruccion.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblInstruccion.Dock = DockStyle.Top;
            lblInstruccion.Name = "lblInstruccion";
            lblInstruccion.Padding = new Padding(10, 6, 10, 6);
            lblInstruccion.TabIndex = 1;
            lblInstruccion.Text = "Cobros con terminal de hoy en esta caja. Elija uno para reimprimir su voucher; una venta aprobada también se puede cancelar (reversa del mismo día). «Consultar estatus» pregunta a NetPay en qué quedó un cobro: aprobado, declinado, cancelado, reversado o pendiente por reversar. «Devoluciones con tarjeta» regresa dinero a la tarjeta por NetPay y lista lo que falta resolver.";
            //
            // grid
            //
            grid.Dock = DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 2;
            grid.ViewCollection.AddRange(new BaseView[] { view });
            //
            // view
            //
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowGroupPanel = false;
            view.DoubleClick += view_DoubleClick;
            //
            // lblTotal
            //
            lblTotal.Appearance.FontSizeDelta = 2;
            lblTotal.Appearance.FontStyleDelta = FontStyle.Bold;
            lblTotal.Appearance.Options.UseFont = true;
            lblTotal.Appearance.Options.UseTextOptions = true;
            lblTotal.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            lblTotal.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblTotal.Dock = DockStyle.Bottom;
            lblTotal.Name = "lblTotal";
            lblTotal.Padding = new Padding(12, 8, 12, 8);
            lblTotal.TabIndex = 3;
            //
            // FrmTerminalOperaciones
            //
            CancelButton = btnCerrar;
            ClientSize = new Size(880, 540);
            Controls.Add(grid);
            Controls.Add(lblInstruccion);
            Controls.Add(flpBotones);
            Controls.Add(lblTotal);
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MinimizeBox = false;
            Name = "FrmTerminalOperaciones";
            StartPosition = FormStartPosition.CenterParent;
            Text = Titulo;
            Load += FrmTerminalOperaciones_Load;
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
