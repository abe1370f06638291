/*
 * Shows a modal dialog that moves a saved quote or sale, with its balance and points, to a
 * different client. The static Abrir first checks that a document is selected and that the user
 * has the permission, then opens the dialog. On load, Cargar reads the document context through
 * the service, fills the header label, locks the scope option for quotes, loads the client lookup
 * and draws a first preview. Each change of destination or scope reruns the pure planner in
 * RefrescarEfecto, which turns the plan into text and enables Aplicar only when the move is
 * allowed. Aplicar plans again, asks for confirmation, calls the service and closes with OK on
 * success.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using Microsoft.Data.SqlClient;
using IxriZo.Core.Ventas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.Ventas
{
    /// <summary>Herramienta de recuperación: mueve una cotización o una venta (con su saldo y sus
    /// puntos) a otro cliente. Es Dialog bloqueante modal.</summary>
    internal sealed class FrmReasignarCliente : XtraForm
    {
        /// <summary>
        /// Fixed at construction. It picks the window title, the header wording and whether the
        /// scope choice is locked.
        /// </summary>
        private readonly ReasignacionClientePlan.TipoDocumento _tipo;
        private readonly int _idDocumento;

        /// <summary>
        /// Starts as an empty context and is replaced only when LeerContexto succeeds. Every later
        /// planning call reads its Documento.
        /// </summary>
        private ReasignacionClienteService.Contexto _ctx = new ReasignacionClienteService.Contexto();

        // Cliente destino elegido en la lista.
        private int _idClienteDestino;

        /// <summary>
        /// Private, so within this class only Abrir creates the dialog, and the id and permission
        /// checks always run first.
        /// </summary>
        private FrmReasignarCliente(ReasignacionClientePlan.TipoDocumento tipo, int idDocumento)
        {
            _tipo = tipo;
            _idDocumento = idDocumento;
            InitializeComponent();
            Text = tipo == ReasignacionClientePlan.TipoDocumento.Cotizacion
                ? "¿De quién es esta cotización?"
                : "¿De quién es esta venta?";
        }

        private void FrmReasignarCliente_Load(object? sender, EventArgs e)
        {
            Cargar();
        }

        private void LueDestino_EditValueChanged(object? sender, EventArgs e)
        {
            // A cleared lookup has a null EditValue and an unselected one holds no int; both
            // become 0, which is then passed to the planner as the destination id.
            _idClienteDestino = _lueDestino.EditValue is int i ? i : 0;
            RefrescarEfecto();
        }

        private void RgAlcance_SelectedIndexChanged(object? sender, EventArgs e)
        {
            RefrescarEfecto();
        }

        private void BtnCancelar_Click(object? sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
        }

        private void BtnAplicar_Click(object? sender, EventArgs e)
        {
            Aplicar();
        }

        // ============================================================
        // Datos
        // ============================================================

        /// <summary>Lee el documento y carga el lookup de clientes.</summary>
        private void Cargar()
        {
            try
            {
                // If reading fails, the error is shown and Cargar stops. The client list is then
                // never filled and no preview is drawn.
                _ctx = ReasignacionClienteService.LeerContexto(_tipo, _idDocumento);
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(
                    this, "FrmReasignarCliente.LeerDocumento",
                    "No se pudo leer el documento que se va a reasignar.",
                    ex);
                return;
            }

            string tipoDoc = _tipo == ReasignacionClientePlan.TipoDocumento.Cotizacion
                ? "Cotización"
                : "Venta";
            // Produces two lines, for example "Venta <folio> · <date> · $1,234.50" and then the
            // current owner. An empty owner name is shown as "(sin cliente)".
            _lblDocumento.Text =
                $"{tipoDoc} {_ctx.Folio}   ·   {IxriZo.Core.Impresion.FormatoFechaDocumento.SoloFecha(_ctx.Fecha)}"
                + $"   ·   ${_ctx.Total:N2}\r\n"
                + $"Hoy está a nombre de: {(_ctx.ClienteActual.Length > 0 ? _ctx.ClienteActual : "(sin cliente)")}";

            // En una cotización mover al cliente es mover la cotización entera —no hay cuenta por cobrar ni "otro paga".
            if (_tipo == ReasignacionClientePlan.TipoDocumento.Cotizacion)
            {
                // Set before CargarClientes and RefrescarEfecto so the first preview for a quote
                // is already planned with DocumentoCompleto.
                _rgAlcance.Enabled = false;
                _rgAlcance.EditValue = ReasignacionClientePlan.Alcance.DocumentoCompleto;
            }

            CargarClientes();
            RefrescarEfecto();
        }

        /// <summary>Lookup de clientes activos, sin el que ya es de este documento (mover algo a donde ya
        /// está es un error de dedo, no una reasignación).</summary>
        private void CargarClientes()
        {
            try
            {
                // Each probe opens its own connection. The results decide how the query below is
                // built.
                bool activo = ColumnaExiste("Clientes", "Activo");
                bool rfc = ColumnaExiste("Clientes", "RFC");

                // With both columns present the query filters on ISNULL(Activo,1) = 1 and returns
                // the real RFC. With neither present it returns '' as RFC and filters with 1 = 1,
                // so only the exclusion of the current owner still applies.
                string sql =
                    "SELECT IdCliente, ISNULL(Nombre,'') AS Nombre, "
                    + (rfc ? "ISNULL(RFC,'')" : "''") + " AS RFC "
                    + "FROM dbo.Clientes WHERE "
                    + (activo ? "ISNULL(Activo,1) = 1" : "1 = 1")
                    + " AND IdCliente <> @actual ORDER BY Nombre";

                using SqlConnection cn = SqlConnectionFactory.OpenNew();
                using SqlCommand cmd = new SqlCommand(sql, cn);
                // Leaves the current owner out, so the planner never receives a destination equal
                // to the current owner from this list.
                cmd.Parameters.AddWithValue("@actual", _ctx.Documento.IdClienteActual);

                DataTable tabla = new DataTable();
                new SqlDataAdapter(cmd).Fill(tabla);

                _lueDestino.Properties.DataSource = tabla;
                // IdCliente as ValueMember is what makes EditValue an int, which
                // LueDestino_EditValueChanged relies on.
                _lueDestino.Properties.DisplayMember = "Nombre";   // se busca también por RFC (columna visible)
                _lueDestino.Properties.ValueMember = "IdCliente";
                _lueDestino.Properties.PopulateViewColumns();
                // PopulateViewColumns creates the grid columns from the table. The id column is
                // hidden only if it was actually created.
                if (_lueDestino.Properties.View.Columns["IdCliente"] != null)
                {
                    _lueDestino.Properties.View.Columns["IdCliente"].Visible = false;
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged. The lookup stays empty, so no destination can be
                // chosen and the preview keeps its previous state.
                AppLogger.Warn("[FrmReasignarCliente] no se pudo cargar la lista de clientes: " + ex.Message);
            }
        }

        /// <summary>Verifica que una columna existe (el esquema antiguo no las trae todas).</summary>
        private static bool ColumnaExiste(string tabla, string columna)
        {
            try
            {
                using SqlConnection cn = SqlConnectionFactory.OpenNew();
                using SqlCommand cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cn);
                cmd.Parameters.AddWithValue("@t", "dbo." + tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                // A null scalar is read as 0, so the result is true only when COL_LENGTH finds the
                // column.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
            catch
            {
                // Any error, such as a failed connection, counts as a missing column, and the
                // query falls back to the literal.
                return false;
            }
        }

        /// <summary>Nombre del cliente destino (para las frases del resumen). "el cliente elegido" cubre
        /// el caso en que todavía no se escoge.</summary>
        private string NombreDestino()
        {
            // Text is the displayed Nombre of the selected row. Spaces are trimmed so that a blank
            // text falls through to the generic phrase.
            string nombre = _lueDestino.Text?.Trim() ?? string.Empty;
            return nombre.Length > 0 ? nombre : "el cliente elegido";
        }

        /// <summary>Alcance elegido en las opciones. Una cotización siempre es DocumentoEntero.</summary>
        private ReasignacionClientePlan.Alcance AlcanceElegido()
        {
            // Any EditValue that is not an Alcance, including null, is treated as a full-document
            // move.
            return _rgAlcance.EditValue is ReasignacionClientePlan.Alcance a
                ? a
                : ReasignacionClientePlan.Alcance.DocumentoCompleto;
        }

        /// <summary>Recalcula, con la regla pura, qué pasaría y lo cuenta en palabras sencillas: cuánto saldo
        /// y cuántos puntos se mueven y a nombre de quién queda el documento.</summary>
        private void RefrescarEfecto()
        {
            ReasignacionClientePlan.Alcance alcance = AlcanceElegido();
            // The plan depends only on the context, the destination and the scope, so it can be
            // rebuilt on every change without touching the database.
            ReasignacionClientePlan.Plan plan = ReasignacionClientePlan.Planear(
                _ctx.Documento, _idClienteDestino, alcance);
            if (!plan.SePuede)
            {
                // When SePuede is false, Impedimento is expected to hold the reason. The button is
                // disabled so a refused plan cannot be applied.
                _lblEfecto.Text = "No se puede: "
                    + ReasignacionClientePlan.Describir(plan.Impedimento!.Value) + ".";
                _lblEfecto.Appearance.ForeColor = Color.Firebrick;
                _btnAplicar.Enabled = false;
                return;
            }

            // A SaldoAMover of 1500 is shown as "$1,500.00" under a culture with comma grouping.
            // Zero or less gives the "no balance" sentence.
            string efecto = plan.SaldoAMover > decimal.Zero
                ? $"Se le quitan ${plan.SaldoAMover:N2} de cuenta por cobrar a {_ctx.ClienteActual} y se le cargan a {NombreDestino()}."
                : "Este documento no debe nada: no se mueve ningún saldo.";
            if (plan.PuntosAMover > decimal.Zero)
            {
                efecto += $"\r\nTambién se mueven {plan.PuntosAMover:N2} puntos.";
            }
            if (plan.CambiaClienteDelDocumento)
            {
                efecto += "\r\nEl documento queda a nombre del cliente nuevo.";
            }
            // F2: cada aviso es una consecuencia de dominio descrita por el motor (Core), no una cadena armada
            // aquí: el diálogo solo cambia de forma, nunca decide nada.
            foreach (ReasignacionClientePlan.Aviso aviso in plan.Avisos)
            {
                efecto += "\r\n• " + ReasignacionClientePlan.Describir(aviso);
            }
            _lblEfecto.Text = efecto;
            _lblEfecto.Appearance.ForeColor = SystemColors.ControlText;
            // This and the disabling above are the only places in this file where Aplicar is
            // switched on or off after setup.
            _btnAplicar.Enabled = true;
        }

        // ============================================================
        // Aplicar
        // ============================================================

        private void Aplicar()
        {
            ReasignacionClientePlan.Alcance alcance = AlcanceElegido();
            // Planned again instead of trusting the button state, so the check runs against the
            // current destination and scope.
            ReasignacionClientePlan.Plan plan = ReasignacionClientePlan.Planear(
                _ctx.Documento, _idClienteDestino, alcance);
            if (!plan.SePuede)
            {
                return;
            }

            // The question shows the exact preview text, so the user confirms the same
            // consequences they read.
            DialogResult confirma = XtraMessageBox.Show(
                _lblEfecto.Text + "\r\n\r\n¿Aplicar?",
                "Confirmar",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);
            if (confirma != DialogResult.Yes)
            {
                return;
            }

            try
            {
                Cursor = Cursors.WaitCursor;
                // The service performs the change. The reason is trimmed, or empty if missing, and
                // the user id is null when no user is signed in.
                ReasignacionClienteService.Resultado resultado = ReasignacionClienteService.Aplicar(
                    _tipo, _idDocumento, _idClienteDestino,
                    alcance,
                    _txtMotivo.Text?.Trim() ?? string.Empty,
                    Program.UsuarioActual?.IdUsuario);

                // A refusal leaves the dialog open, so the user can pick another client or scope
                // and try again.
                if (!resultado.Aplicado)
                {
                    XtraMessageBox.Show(
                        "No se aplicó: " + resultado.Detalle,
                        "Cambiar de cliente",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                    return;
                }

                XtraMessageBox.Show(
                    "Listo: " + resultado.Detalle + ".",
                    "Cambiar de cliente",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                // Setting DialogResult closes the modal dialog and makes Abrir return true.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                ErroresUi.Mostrar(
                    this, "FrmReasignarCliente.Aplicar",
                    "No se pudo cambiar el cliente del documento.",
                    ex);
            }
            finally
            {
                // Runs on every exit from the try block, including the early return after a
                // refusal, so the wait cursor never stays on.
                Cursor = Cursors.Default;
            }
        }

        /// <summary>Compuerta + diálogo en un solo paso, para el botón.</summary>
        internal static bool Abrir(IWin32Window owner, ReasignacionClientePlan.TipoDocumento tipo, int idDocumento)
        {
            // An id of zero or less means no row was chosen in the caller's list, so neither the
            // permission check nor the dialog is reached.
            if (idDocumento <= 0)
            {
                XtraMessageBox.Show(
                    "Elija primero un documento del listado.",
                    "Cambiar de cliente",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return false;
            }
            // Uses the function code FUNC_VENTA_REASIGNAR_CLIENTE. If permission is denied, Abrir
            // returns false without creating the dialog.
            if (!IxriZo.Security.RoleGuard.RequirePermission(
                    owner as Form, "FUNC_VENTA_REASIGNAR_CLIENTE",
                    "cambiar de cliente un documento ya guardado"))
            {
                return false;
            }
            using FrmReasignarCliente dlg = new FrmReasignarCliente(tipo, idDocumento);
            // The dialog is disposed after it closes. The result is true only on OK, which only a
            // successful Aplicar sets.
            return dlg.ShowDialog(owner) == DialogResult.OK;
        }

        // ============================================================
        // Designer (en código). Los textos largos —documento y efecto— son LabelControl
        // con WordWrap y autosize vertical.
        // ============================================================

        private System.ComponentModel.IContainer? components = null;

        private TableLayoutPanel raiz = null!;
        private LabelControl _lblDocumento = null!;
        private TableLayoutPanel filaDestino = null!;
        private LabelControl lblPonerlo = null!;
        private DevExpress.XtraEditors.SearchLookUpEdit _lueDestino = null!;
        private LabelControl lblQuePaso = null!;
        private RadioGroup _rgAlcance = null!;
        private TextEdit _txtMotivo = null!;
        private LabelControl _lblEfecto = null!;
        private FlowLayoutPanel pie = null!;
        private SimpleButton btnCancelar = null!;
        private SimpleButton _btnAplicar = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a single-column table of seven auto-sized rows: header, destination row, question
        /// label, scope options, reason, effect text and buttons. Aplicar starts disabled until a
        /// preview enables it.
        /// </summary>
        private void InitializeComponent()
        {
            raiz = new TableLayoutPanel();
            _lblDocumento = new LabelControl();
            filaDestino = new TableLayoutPanel();
            lblPonerlo = new LabelControl();
            _lueDestino = new DevExpress.XtraEditors.SearchLookUpEdit();
            lblQuePaso = new LabelControl();
            _rgAlcance = new RadioGroup();
            _txtMotivo = new TextEdit();
            _lblEfecto = new LabelControl();
            pie = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            _btnAplicar = new SimpleButton();

            raiz.Dock = DockStyle.Fill;
            raiz.ColumnCount = 1;
            raiz.RowCount = 7;
            raiz.Padding = new Padding(16);
            raiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            raiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            _lblDocumento.Dock = DockStyle.Top;
            _lblDocumento.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblDocumento.Width = 610;
            _lblDocumento.MinimumSize = new Size(0, 40);
            _lblDocumento.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            filaDestino.Dock = DockStyle.Top;
            filaDestino.ColumnCount = 2;
            filaDestino.RowCount = 1;
            filaDestino.AutoSize = true;
            filaDestino.Height = 34;
            filaDestino.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            filaDestino.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));

            lblPonerlo.Text = "Ponerlo a:";
            lblPonerlo.Dock = DockStyle.Fill;
            _lueDestino.Dock = DockStyle.Fill;
            _lueDestino.Properties.NullValuePrompt = "escriba el nombre o el RFC del cliente…";
            _lueDestino.EditValueChanged += LueDestino_EditValueChanged;
            filaDestino.Controls.Add(lblPonerlo, 0, 0);
            filaDestino.Controls.Add(_lueDestino, 1, 0);

            lblQuePaso.Text = "¿Qué pasó?";
            lblQuePaso.Dock = DockStyle.Top;

            _rgAlcance.Dock = DockStyle.Top;
            _rgAlcance.Height = 72;
            _rgAlcance.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[]
            {
                new DevExpress.XtraEditors.Controls.RadioGroupItem(
                    ReasignacionClientePlan.Alcance.DocumentoCompleto,
                    "Se capturó al cliente equivocado (el documento entero cambia de dueño)"),
                new DevExpress.XtraEditors.Controls.RadioGroupItem(
                    ReasignacionClientePlan.Alcance.SoloCobranza,
                    "Otro va a pagar esta cuenta (el documento y su factura no se tocan)"),
            });
            _rgAlcance.EditValue = ReasignacionClientePlan.Alcance.DocumentoCompleto;
            _rgAlcance.SelectedIndexChanged += RgAlcance_SelectedIndexChanged;

            _txtMotivo.Dock = DockStyle.Top;
            _txtMotivo.Properties.NullValuePrompt = "motivo (queda en la bitácora)";
            _txtMotivo.Properties.MaxLength = 200;

            _lblEfecto.Dock = DockStyle.Top;
            _lblEfecto.AutoSizeMode = LabelAutoSizeMode.Vertical;
            _lblEfecto.Width = 610;
            _lblEfecto.MinimumSize = new Size(0, 60);
            _lblEfecto.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;

            pie.Dock = DockStyle.Top;
            pie.FlowDirection = FlowDirection.RightToLeft;
            pie.AutoSize = true;
            pie.Padding = new Padding(0, 12, 0, 0);
            btnCancelar.Text = "Cancelar";
            btnCancelar.Width = 110;
            btnCancelar.Height = 30;
            btnCancelar.Click += BtnCancelar_Click;
            _btnAplicar.Text = "Aplicar";
            _btnAplicar.Width = 130;
            _btnAplicar.Height = 30;
            _btnAplicar.Enabled = false;
            _btnAplicar.Click += BtnAplicar_Click;
            pie.Controls.Add(btnCancelar);
            pie.Controls.Add(_btnAplicar);

            raiz.Controls.Add(_lblDocumento, 0, 0);
            raiz.Controls.Add(filaDestino, 0, 1);
            raiz.Controls.Add(lblQuePaso, 0, 2);
            raiz.Controls.Add(_rgAlcance, 0, 3);
            raiz.Controls.Add(_txtMotivo, 0, 4);
            raiz.Controls.Add(_lblEfecto, 0, 5);
            raiz.Controls.Add(pie, 0, 6);

            // Dialog bloqueante (spec).
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MinimizeBox = false;
            MaximizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Dpi;
            AutoScroll = true;
            ClientSize = new Size(660, 430);
            Controls.Add(raiz);
            CancelButton = btnCancelar;
            Load += new System.EventHandler(FrmReasignarCliente_Load);
        }
    }
}
