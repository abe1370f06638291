/*
 * Lists a supplier's non-cancelled credit notes in a read-only grid, explains what cancelling the
 * focused note would do, and passes the cancellation to CuentasPorPagarService once a reason
 * passes validation and the user confirms. Load builds the lock held in _candado and then calls
 * CargarNotas, which fills the shared _dt table and binds it to the grid. Describir runs after
 * each successful load and on each focus change. It enables the cancel button only while a row is
 * focused and writes the status text that Cancelar later repeats in its confirmation prompt. On
 * success the form closes with DialogResult.OK; on failure it stays open and shows the service
 * message.
 */
using System;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using Microsoft.Data.SqlClient;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Core.Compras;
using IxriZo.Helpers;

namespace IxriZo.CuentasPorPagar
{
    /// <summary>
    /// <para>
    /// Cancela una nota de crédito del proveedor.
    /// </para>
    /// <para>
    /// Al cancelarla, lo que se le debe al proveedor vuelve a subir, cada factura recupera lo que la nota le
    /// había bajado, la nota sale de la DIOT y su póliza se anula en la siguiente
    /// contabilización automática. Si la nota documentaba una devolución, cancelarla NO mueve lo que se le
    /// debe, porque lo bajó la devolución: la devolución queda libre para ligarle la nota que la sustituya.
    /// </para>
    /// <para>
    /// Con el candado activo, solo se listan las notas asentadas en las tiendas del registro
    /// (<see cref="IxriZo.Core.Compras.CandadoMovimientosProveedor"/>).
    /// </para>
    /// </summary>
    public sealed class FrmCancelarNotaCreditoProveedor : XtraForm
    {
        private readonly int _idProveedor;
        private readonly string _nombreProveedor;
        /// <summary>
        /// Passed unchanged to CancelarNotaCredito; null is accepted here.
        /// </summary>
        private readonly int? _idAutoriza;
        /// <summary>
        /// Stays null until Load runs; CargarNotas builds a fresh lock if it is still null, and
        /// Describir then treats the list as unrestricted.
        /// </summary>
        private CandadoCxP _candado;

        /// <summary>
        /// The designer code never assigns this container, so Dispose skips it while it stays null.
        /// </summary>
        private System.ComponentModel.IContainer components;
        private LabelControl _lblProveedor;
        private TableLayoutPanel tlpCuerpo;
        private LabelControl lblNotas;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _vista;
        private LabelControl lblMotivo;
        private MemoEdit _txtMotivo;
        private LabelControl _lblEstado;
        private FlowLayoutPanel flpPie;
        private SimpleButton btnCancelarNota;
        private SimpleButton btnCerrar;

        public FrmCancelarNotaCreditoProveedor(int idProveedor, string nombreProveedor, int? idAutoriza)
        {
            _idProveedor = idProveedor;
            // A null name becomes empty, so the header then reads just "Proveedor: ".
            _nombreProveedor = nombreProveedor ?? string.Empty;
            _idAutoriza = idAutoriza;
            // Must run before ConfigurarUi, which writes to labels that are created here.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _lblProveedor.Text = "Proveedor: " + _nombreProveedor;
            _lblEstado.Text = "Cargando las notas de crédito…";
        }

        private void FrmCancelarNotaCreditoProveedor_Load(object sender, EventArgs e)
        {
            // Built before CargarNotas so the same lock object filters the query and later picks
            // the empty-list wording in Describir.
            _candado = CandadoCxP.Armar();
            CargarNotas();
        }

        // ===========================================================
        // CARGA
        // ===========================================================

        // Solo las notas VIGENTES: una ya cancelada no se vuelve a cancelar.
        private readonly DataTable _dt = new DataTable();

        private void CargarNotas()
        {
            // Clears the rows left by an earlier fill so that a reload does not duplicate notes.
            _dt.Rows.Clear();
            try
            {
                using (var cnn = SqlConnectionFactory.OpenNew("CargarNotas"))
                {
                    using (var vCmd = new SqlCommand(
                        @"SELECT CASE WHEN OBJECT_ID(N'dbo.NotasCreditoProveedor', N'U') IS NULL THEN 0 ELSE 1 END", cnn))
                    {
                        // When the table does not exist, the method returns before binding, so the
                        // grid stays empty and the cancel button keeps its designer default of
                        // disabled.
                        if (Convert.ToInt32(vCmd.ExecuteScalar() ?? 0) == 0)
                        {
                            _lblEstado.Text = "Este proveedor no tiene notas de crédito registradas.";
                            return;
                        }
                    }

                    // Si la nota documenta una devolución (IdMovimientoDevolucion), cancelarla no mueve
                    // nada de lo que se le debe: lo movió la devolución.
                    var conDevolucionHomologada = ExisteColumna(cnn, "IdMovimientoDevolucion");

                    // The resolved lock supplies Restringido and LibroRegistro to the SQL fragment
                    // below.
                    var candado = (_candado ?? CandadoCxP.Armar()).Resolver(cnn);
                    // The fragment is appended right after the Cancelado filter, so for the query
                    // to parse it must be empty or begin with its own connective.
                    string candadoSql = IxriZo.Core.Compras.CandadoMovimientosProveedor.NotaAsentada(
                        candado.Restringido, "n.IdProveedor", "n.Folio", candado.LibroRegistro,
                        SondasCandadoCxP.LibroTraeConcepto(cnn));

                    // Without the IdMovimientoDevolucion column, DocumentaDevolucion is a constant
                    // false, so every note is described as raising the debt. Fecha falls back to
                    // FechaRegistro, and rows are sorted newest first with ties broken by the
                    // higher IdNotaCredito.
                    string sql =
                        "\r\nSELECT n.IdNotaCredito, ISNULL(n.Folio, N'') AS Folio, ISNULL(n.Fecha, n.FechaRegistro) AS Fecha,\r\n" +
                        "       ISNULL(n.Importe, 0) AS Importe, ISNULL(n.ImporteAplicado, 0) AS Aplicado, ISNULL(n.SubTipo, N'') AS Tipo,\r\n" +
                        "       ISNULL(n.Concepto, N'') AS Concepto, ISNULL(n.UUID, N'') AS UUID,\r\n" +
                        "       " + (conDevolucionHomologada
                            ? "CAST(CASE WHEN n.IdMovimientoDevolucion IS NULL THEN 0 ELSE 1 END AS BIT)"
                            : "CAST(0 AS BIT)") + " AS DocumentaDevolucion\r\n" +
                        "  FROM dbo.NotasCreditoProveedor n\r\n" +
                        " WHERE n.IdProveedor = @p AND ISNULL(n.Cancelado, 0) = 0" + candadoSql + "\r\n" +
                        " ORDER BY ISNULL(n.Fecha, n.FechaRegistro) DESC, n.IdNotaCredito DESC";

                    using (var cmd = new SqlCommand(sql, cnn) { CommandTimeout = 30 })
                    {
                        // AddWithValue infers an int parameter from _idProveedor.
                        cmd.Parameters.AddWithValue("@p", _idProveedor);
                        using (var da = new SqlDataAdapter(cmd)) da.Fill(_dt);

                        _grid.DataSource = _dt;
                        // Builds one grid column per DataTable column; the lookups below check for
                        // null so that a missing column is simply skipped.
                        _vista.PopulateColumns();
                        var colId = _vista.Columns["IdNotaCredito"];
                        // Hidden from view but still in the row, because Cancelar reads
                        // IdNotaCredito from the focused DataRow.
                        if (colId != null) colId.Visible = false;
                        var colDev = _vista.Columns["DocumentaDevolucion"];
                        if (colDev != null) colDev.Caption = "Documenta una devolución";
                        var colAp = _vista.Columns["Aplicado"];
                        if (colAp != null) colAp.Caption = "Aplicado a facturas";
                        foreach (var nombre in new[] { "Importe", "Aplicado" })
                        {
                            var col = _vista.Columns[nombre];
                            if (col == null) continue;
                            col.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
                            // C2 shows two decimals with the current culture's currency symbol,
                            // the same format that Pesos uses.
                            col.DisplayFormat.FormatString = "C2";
                        }
                        var colFecha = _vista.Columns["Fecha"];
                        if (colFecha != null)
                        {
                            colFecha.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
                            colFecha.DisplayFormat.FormatString = "dd/MM/yyyy";
                        }
                        _vista.BestFitColumns();
                        // Called here because a fresh binding may set focus without the status
                        // text or the button being updated for it.
                        Describir();
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Error("[FrmCancelarNotaCreditoProveedor] cargar las notas del proveedor " + _idProveedor, ex);
                _lblEstado.Text = "No se pudieron leer las notas de crédito del proveedor: " + ex.Message;
                // Leaves the grid with whatever was bound before, or nothing, and blocks
                // cancelling until the form is reopened.
                btnCancelarNota.Enabled = false;
            }
        }

        /// <summary>
        /// Returns null when no data row is focused, for example when the grid is empty.
        /// </summary>
        private DataRow Elegida() => _vista.GetFocusedDataRow();

        private void _vista_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e) => Describir();

        private void Describir()
        {
            var fila = Elegida();
            // The button follows focus alone, so even the empty-table branch below keeps it
            // disabled.
            btnCancelarNota.Enabled = fila != null;
            // The empty case is checked first; its wording mentions the stores only when the lock
            // is restricted.
            if (_dt.Rows.Count == 0)
            {
                _lblEstado.Text = "Este proveedor no tiene notas de crédito vigentes" +
                                  ((_candado?.Restringido ?? false)
                                      ? " asentadas en sus tiendas."
                                      : ".");
                return;
            }
            if (fila == null) { _lblEstado.Text = "Elija la nota que se cancela."; return; }

            string folio = fila["Folio"]?.ToString() ?? "";
            // ISNULL in the query guarantees a number here, so the conversion never sees DBNull.
            decimal importe = Convert.ToDecimal(fila["Importe"]);
            bool documentaDevolucion = Convert.ToBoolean(fila["DocumentaDevolucion"]);

            // El efecto, sin maquillar: cancelarla vuelve a subir lo que se le debe, salvo que documente
            // una devolución (la devolución es la que movió ese saldo y sigue vigente).
            _lblEstado.Text = documentaDevolucion
                ? $"La nota {folio} documenta una devolución ya registrada: cancelarla no cambia lo que se le "
                  + "debe al proveedor (lo bajó la devolución) y la devolución queda libre para ligarle la nota "
                  + "que la sustituya."
                : $"Al cancelar la nota {folio}, lo que se le debe al proveedor vuelve a subir {Pesos(importe)}, "
                  + "cada factura recupera lo que la nota le había bajado, la nota sale de la DIOT y su póliza "
                  + "se anula en la siguiente contabilización automática. No se borra: queda cancelada, con su motivo.";
        }

        // ===========================================================
        // CANCELAR
        // ===========================================================

        private void btnCancelarNota_Click(object sender, EventArgs e) => Cancelar();

        /// <summary>
        /// Reads the focused note, validates the reason, asks for confirmation with No as the
        /// default, calls the service, and closes only when the service reports success.
        /// </summary>
        private void Cancelar()
        {
            var fila = Elegida();
            // Nothing happens when no row is focused, although the disabled button normally
            // prevents this case.
            if (fila == null) return;
            int idNota = Convert.ToInt32(fila["IdNotaCredito"]);
            string folio = fila["Folio"]?.ToString() ?? "";

            // Trimmed first, so a reason made only of spaces reaches validation as empty.
            string motivo = (_txtMotivo.Text ?? "").Trim();
            // An empty result means the reason is acceptable; any other text is the message to
            // show.
            string falta = CancelacionNotaCreditoProveedor.ValidarMotivo(motivo);
            if (falta.Length > 0)
            {
                _lblEstado.Text = falta;
                XtraMessageBox.Show(this, falta, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtMotivo.Focus();
                return;
            }

            // The prompt embeds _lblEstado.Text, which Describir last wrote for this same focused
            // row, so the user confirms the exact effect already shown.
            var confirmar = XtraMessageBox.Show(this,
                "¿Cancelar la nota de crédito " + folio + "?\n\n" + _lblEstado.Text + "\n\nMotivo: " + motivo,
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (confirmar != DialogResult.Yes) return;

            // With no current user the service receives null as the user id.
            int? idUsuario = Program.UsuarioActual?.IdUsuario;
            var r = CuentasPorPagarService.CancelarNotaCredito(idNota, motivo, idUsuario, _idAutoriza);
            if (!r.Exitoso)
            {
                _lblEstado.Text = r.Mensaje;
                XtraMessageBox.Show(this, r.Mensaje, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            XtraMessageBox.Show(this, r.Mensaje, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting OK marks success to the code that opened the form; btnCerrar and Esc close
            // it with Cancel instead.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Example: 1234.5 becomes the culture's currency string with two decimals, such as
        /// $1,234.50 under a peso or dollar culture.
        /// </summary>
        private static string Pesos(decimal v) => v.ToString("C2", CultureInfo.CurrentCulture);

        /// <summary>
        /// COL_LENGTH gives NULL when either the table or the column is missing, so both cases
        /// return false.
        /// </summary>
        private static bool ExisteColumna(SqlConnection cnn, string col)
        {
            using (var c = new SqlCommand(
                "SELECT CASE WHEN COL_LENGTH('dbo.NotasCreditoProveedor', @c) IS NULL THEN 0 ELSE 1 END", cnn))
            {
                c.Parameters.AddWithValue("@c", col);
                return Convert.ToInt32(c.ExecuteScalar() ?? 0) == 1;
            }
        }

        // ===========================================================
        // DISEÑO
        // ===========================================================

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The controls are added as fill, then bottom, then top, so WinForms docks _lblProveedor
        /// at the top, flpPie at the bottom, and lets tlpCuerpo fill the rest. Inside it the grid
        /// takes the spare height and the reason box is fixed at 64 pixels with a 300-character
        /// limit. Because the button row flows right to left, "Cancelar la nota" sits at the far
        /// right, and since btnCerrar is the CancelButton, Esc closes the form.
        /// </summary>
        private void InitializeComponent()
        {
            this._lblProveedor = new LabelControl();
            this.tlpCuerpo = new TableLayoutPanel();
            this.lblNotas = new LabelControl();
            this._grid = new DevExpress.XtraGrid.GridControl();
            this._vista = new DevExpress.XtraGrid.Views.Grid.GridView();
            this.lblMotivo = new LabelControl();
            this._txtMotivo = new MemoEdit();
            this._lblEstado = new LabelControl();
            this.flpPie = new FlowLayoutPanel();
            this.btnCancelarNota = new SimpleButton();
            this.btnCerrar = new SimpleButton();
            this.tlpCuerpo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this._grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._vista).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this._txtMotivo.Properties).BeginInit();
            this.flpPie.SuspendLayout();
            this.SuspendLayout();
            //
            // _lblProveedor
            //
            this._lblProveedor.Appearance.Options.UseTextOptions = true;
            this._lblProveedor.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this._lblProveedor.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this._lblProveedor.Dock = DockStyle.Top;
            this._lblProveedor.Name = "_lblProveedor";
            this._lblProveedor.Padding = new Padding(10, 8, 10, 6);
            this._lblProveedor.TabIndex = 0;
            //
            // tlpCuerpo
            //
            this.tlpCuerpo.ColumnCount = 1;
            this.tlpCuerpo.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            this.tlpCuerpo.Controls.Add(this.lblNotas, 0, 0);
            this.tlpCuerpo.Controls.Add(this._grid, 0, 1);
            this.tlpCuerpo.Controls.Add(this.lblMotivo, 0, 2);
            this.tlpCuerpo.Controls.Add(this._txtMotivo, 0, 3);
            this.tlpCuerpo.Controls.Add(this._lblEstado, 0, 4);
            this.tlpCuerpo.Dock = DockStyle.Fill;
            this.tlpCuerpo.Name = "tlpCuerpo";
            this.tlpCuerpo.Padding = new Padding(8, 0, 8, 0);
            this.tlpCuerpo.RowCount = 5;
            this.tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            this.tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.Absolute, 64F));
            this.tlpCuerpo.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpCuerpo.Size = new System.Drawing.Size(760, 420);
            this.tlpCuerpo.TabIndex = 1;
            //
            // lblNotas
            //
            this.lblNotas.Margin = new Padding(4, 6, 4, 2);
            this.lblNotas.Name = "lblNotas";
            this.lblNotas.TabIndex = 0;
            this.lblNotas.Text = "Notas de crédito vigentes del proveedor (elija la que se cancela)";
            //
            // _grid
            //
            this._grid.Dock = DockStyle.Fill;
            this._grid.MainView = this._vista;
            this._grid.Name = "_grid";
            this._grid.TabIndex = 1;
            this._grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this._vista });
            //
            // _vista
            //
            this._vista.GridControl = this._grid;
            this._vista.Name = "_vista";
            this._vista.OptionsBehavior.Editable = false;
            this._vista.OptionsView.ShowGroupPanel = false;
            this._vista.FocusedRowChanged += new FocusedRowChangedEventHandler(this._vista_FocusedRowChanged);
            //
            // lblMotivo
            //
            this.lblMotivo.Margin = new Padding(4, 8, 4, 2);
            this.lblMotivo.Name = "lblMotivo";
            this.lblMotivo.TabIndex = 2;
            this.lblMotivo.Text = "Motivo de la cancelación (obligatorio: queda en la nota, en el estado de cuenta y en la bitácora)";
            //
            // _txtMotivo
            //
            this._txtMotivo.Dock = DockStyle.Fill;
            this._txtMotivo.Name = "_txtMotivo";
            this._txtMotivo.Properties.MaxLength = 300;
            this._txtMotivo.TabIndex = 3;
            //
            // _lblEstado
            //
            this._lblEstado.Appearance.Options.UseTextOptions = true;
            this._lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this._lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this._lblEstado.Dock = DockStyle.Fill;
            this._lblEstado.Margin = new Padding(4, 6, 4, 4);
            this._lblEstado.Name = "_lblEstado";
            this._lblEstado.TabIndex = 4;
            //
            // flpPie
            //
            this.flpPie.AutoSize = true;
            this.flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flpPie.Controls.Add(this.btnCancelarNota);
            this.flpPie.Controls.Add(this.btnCerrar);
            this.flpPie.Dock = DockStyle.Bottom;
            this.flpPie.FlowDirection = FlowDirection.RightToLeft;
            this.flpPie.Name = "flpPie";
            this.flpPie.Padding = new Padding(8, 4, 8, 8);
            this.flpPie.Size = new System.Drawing.Size(760, 52);
            this.flpPie.TabIndex = 2;
            //
            // btnCancelarNota
            //
            this.btnCancelarNota.Enabled = false;
            this.btnCancelarNota.Margin = new Padding(4);
            this.btnCancelarNota.Name = "btnCancelarNota";
            this.btnCancelarNota.Size = new System.Drawing.Size(180, 32);
            this.btnCancelarNota.TabIndex = 0;
            this.btnCancelarNota.Text = "Cancelar la nota";
            this.btnCancelarNota.Click += new EventHandler(this.btnCancelarNota_Click);
            //
            // btnCerrar
            //
            this.btnCerrar.DialogResult = DialogResult.Cancel;
            this.btnCerrar.Margin = new Padding(4);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(120, 32);
            this.btnCerrar.TabIndex = 1;
            this.btnCerrar.Text = "Cerrar";
            //
            // FrmCancelarNotaCreditoProveedor
            //
            this.CancelButton = this.btnCerrar;
            this.ClientSize = new System.Drawing.Size(760, 520);
            this.Controls.Add(this.tlpCuerpo);
            this.Controls.Add(this.flpPie);
            this.Controls.Add(this._lblProveedor);
            this.MinimumSize = new System.Drawing.Size(500, 360);
            this.Name = "FrmCancelarNotaCreditoProveedor";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Cancelar una nota de crédito del proveedor";
            this.Load += new EventHandler(this.FrmCancelarNotaCreditoProveedor_Load);
            this.tlpCuerpo.ResumeLayout(false);
            this.tlpCuerpo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this._grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._vista).EndInit();
            ((System.ComponentModel.ISupportInitialize)this._txtMotivo.Properties).EndInit();
            this.flpPie.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
