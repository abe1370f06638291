/*
 * Dialog for creating or editing one adjustment reason through ComandaService. The constructor
 * takes an optional id. When an id is given, the Load handler finds that row among those returned
 * by ObtenerMotivosAjuste(false) and fills the editors; otherwise the designer defaults stay
 * (first type, 100%, order 0, active). Saving sends the editor values back, with id 0 for a new
 * reason, and closes the dialog with OK only if the service call does not throw.
 */
using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;
namespace IxriZo.Restaurante
{
    /// <summary>Alta / edición de un motivo de ajuste.</summary>
    internal sealed class FrmEditarMotivoAjuste : XtraForm
    {
        /// <summary>
        /// Null means a new record; Guardar then sends 0 as the id.
        /// </summary>
        private readonly int? _id;
        private System.ComponentModel.IContainer components;
        private TableLayoutPanel tlpCampos;
        private LabelControl lblNombre;
        private TextEdit _txtNombre;
        private LabelControl lblTipo;
        private ComboBoxEdit _cmbTipo;
        private LabelControl lblPct;
        private SpinEdit _spnPct;
        private CheckEdit _chkAut;
        private LabelControl lblOrden;
        private SpinEdit _spnOrden;
        private CheckEdit _chkActivo;
        private FlowLayoutPanel flpPie;
        private SimpleButton btnCancelar;
        private SimpleButton btnGuardar;

        public FrmEditarMotivoAjuste(int? id)
        {
            InitializeComponent();
            _id = id;
            Text = id.HasValue ? "Editar motivo" : "Nuevo motivo";
            // Gives new records the first type; Cargar later overrides it when editing.
            _cmbTipo.SelectedIndex = 0;
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
        }

        private void FrmEditarMotivoAjuste_Load(object sender, EventArgs e)
        {
            if (_id.HasValue) Cargar(_id.Value);
        }

        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        private void Cargar(int id)
        {
            try
            {
                foreach (System.Data.DataRow fila in new ComandaService().ObtenerMotivosAjuste(false).Rows)
                {
                    // Every row is scanned for the id; if none matches, the editors silently keep
                    // their defaults.
                    if (Convert.ToInt32(fila["IdMotivoAjuste"]) != id) continue;
                    _txtNombre.Text = fila["Nombre"]?.ToString();
                    // Stored Tipo is 1-based and the combo index is 0-based, so Tipo 2 selects
                    // index 1; Math.Max turns 0 or negative values into the first item.
                    _cmbTipo.SelectedIndex = Math.Max(0, Convert.ToInt32(fila["Tipo"]) - 1);
                    _spnPct.EditValue = Convert.ToDecimal(fila["PorcentajeSugerido"]);
                    _chkAut.Checked = Convert.ToBoolean(fila["RequiereAutorizacion"]);
                    _spnOrden.EditValue = Convert.ToInt32(fila["Orden"]);
                    _chkActivo.Checked = Convert.ToBoolean(fila["Activo"]);
                    break;
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error");
            }
        }

        private void Guardar()
        {
            try
            {
                // Tipo is written back as index + 1, mirroring Cargar; null editor values are sent
                // as 0.
                new ComandaService().GuardarMotivoAjuste(
                    _id ?? 0,
                    (_txtNombre.Text ?? "").Trim(),
                    _cmbTipo.SelectedIndex + 1,
                    Convert.ToDecimal(_spnPct.EditValue ?? 0m),
                    _chkAut.Checked,
                    Convert.ToInt32(_spnOrden.EditValue ?? 0),
                    _chkActivo.Checked);
                // Setting DialogResult closes the modal dialog; after any exception it stays open
                // for correction.
                DialogResult = DialogResult.OK;
            }
            catch (Microsoft.Data.SqlClient.SqlException ex) when (ex.Number == 2627 || ex.Number == 2601)
            {
                // SQL Server errors 2627 and 2601 are unique constraint and unique index
                // violations, shown here as a duplicate name.
                XtraMessageBox.Show("Ya existe un motivo con ese nombre.", "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "No se guardó", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tlpCampos = new TableLayoutPanel();
            lblNombre = new LabelControl();
            _txtNombre = new TextEdit();
            lblTipo = new LabelControl();
            _cmbTipo = new ComboBoxEdit();
            lblPct = new LabelControl();
            _spnPct = new SpinEdit();
            _chkAut = new CheckEdit();
            lblOrden = new LabelControl();
            _spnOrden = new SpinEdit();
            _chkActivo = new CheckEdit();
            flpPie = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnGuardar = new SimpleButton();
            tlpCampos.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_cmbTipo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnPct.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkAut.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spnOrden.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();
            // 
            // tlpCampos
            // 
            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpCampos.Controls.Add(lblNombre, 0, 0);
            tlpCampos.Controls.Add(_txtNombre, 1, 0);
            tlpCampos.Controls.Add(lblTipo, 0, 1);
            tlpCampos.Controls.Add(_cmbTipo, 1, 1);
            tlpCampos.Controls.Add(lblPct, 0, 2);
            tlpCampos.Controls.Add(_spnPct, 1, 2);
            tlpCampos.Controls.Add(_chkAut, 0, 3);
            tlpCampos.Controls.Add(lblOrden, 0, 4);
            tlpCampos.Controls.Add(_spnOrden, 1, 4);
            tlpCampos.Controls.Add(_chkActivo, 0, 5);
            tlpCampos.Dock = DockStyle.Fill;
            tlpCampos.Location = new System.Drawing.Point(0, 0);
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new Padding(8);
            tlpCampos.RowCount = 7;
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 40F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpCampos.SetColumnSpan(_chkAut, 2);
            tlpCampos.SetColumnSpan(_chkActivo, 2);
            tlpCampos.Size = new System.Drawing.Size(540, 272);
            tlpCampos.TabIndex = 0;
            // 
            // lblNombre
            // 
            lblNombre.Appearance.Options.UseTextOptions = true;
            lblNombre.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblNombre.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblNombre.AutoSizeMode = LabelAutoSizeMode.None;
            lblNombre.Dock = DockStyle.Fill;
            lblNombre.Name = "lblNombre";
            lblNombre.TabIndex = 0;
            lblNombre.Text = "Nombre del motivo:";
            // 
            // _txtNombre
            // 
            _txtNombre.Dock = DockStyle.Fill;
            _txtNombre.Name = "_txtNombre";
            _txtNombre.Properties.MaxLength = 80;
            _txtNombre.TabIndex = 1;
            // 
            // lblTipo
            // 
            lblTipo.Appearance.Options.UseTextOptions = true;
            lblTipo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblTipo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblTipo.AutoSizeMode = LabelAutoSizeMode.None;
            lblTipo.Dock = DockStyle.Fill;
            lblTipo.Name = "lblTipo";
            lblTipo.TabIndex = 2;
            lblTipo.Text = "Tipo:";
            // 
            // _cmbTipo
            // 
            _cmbTipo.Dock = DockStyle.Fill;
            _cmbTipo.Name = "_cmbTipo";
            _cmbTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            _cmbTipo.Properties.Items.AddRange(new object[] {
                "Cortesía — se preparó y NO se cobra",
                "Descuento — se cobra menos",
                "Cancelación — NO se preparó"});
            _cmbTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _cmbTipo.TabIndex = 3;
            // 
            // lblPct
            // 
            lblPct.Appearance.Options.UseTextOptions = true;
            lblPct.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblPct.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblPct.AutoSizeMode = LabelAutoSizeMode.None;
            lblPct.Dock = DockStyle.Fill;
            lblPct.Name = "lblPct";
            lblPct.TabIndex = 4;
            lblPct.Text = "% sugerido al elegir este motivo (0 = lo teclea quien lo aplica):";
            // 
            // _spnPct
            // 
            _spnPct.Dock = DockStyle.Fill;
            _spnPct.EditValue = 100m;
            _spnPct.Name = "_spnPct";
            _spnPct.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            _spnPct.Properties.IsFloatValue = true;
            _spnPct.Properties.MaxValue = 100m;
            _spnPct.Properties.MinValue = 0m;
            _spnPct.TabIndex = 5;
            // 
            // _chkAut
            // 
            _chkAut.Dock = DockStyle.Fill;
            _chkAut.Name = "_chkAut";
            _chkAut.Properties.Caption = "Pedir autorización de supervisor aunque quien lo aplica tenga permiso";
            _chkAut.TabIndex = 6;
            // 
            // lblOrden
            // 
            lblOrden.Appearance.Options.UseTextOptions = true;
            lblOrden.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblOrden.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblOrden.AutoSizeMode = LabelAutoSizeMode.None;
            lblOrden.Dock = DockStyle.Fill;
            lblOrden.Name = "lblOrden";
            lblOrden.TabIndex = 7;
            lblOrden.Text = "Orden en la lista:";
            // 
            // _spnOrden
            // 
            _spnOrden.Dock = DockStyle.Fill;
            _spnOrden.EditValue = 0m;
            _spnOrden.Name = "_spnOrden";
            _spnOrden.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            _spnOrden.Properties.IsFloatValue = false;
            _spnOrden.Properties.MaxValue = 9999m;
            _spnOrden.Properties.MinValue = 0m;
            _spnOrden.TabIndex = 8;
            // 
            // _chkActivo
            // 
            _chkActivo.Dock = DockStyle.Fill;
            _chkActivo.EditValue = true;
            _chkActivo.Name = "_chkActivo";
            _chkActivo.Properties.Caption = "Activo";
            _chkActivo.TabIndex = 9;
            // 
            // flpPie
            // 
            flpPie.AutoSize = true;
            flpPie.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpPie.Controls.Add(btnCancelar);
            flpPie.Controls.Add(btnGuardar);
            flpPie.Dock = DockStyle.Bottom;
            flpPie.FlowDirection = FlowDirection.RightToLeft;
            flpPie.Name = "flpPie";
            flpPie.Padding = new Padding(8, 4, 8, 8);
            flpPie.Size = new System.Drawing.Size(540, 56);
            flpPie.TabIndex = 1;
            // 
            // btnCancelar
            // 
            btnCancelar.DialogResult = DialogResult.Cancel;
            btnCancelar.Margin = new Padding(4);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(110, 40);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            // 
            // btnGuardar
            // 
            btnGuardar.Margin = new Padding(4);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(110, 40);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += new EventHandler(btnGuardar_Click);
            // 
            // FrmEditarMotivoAjuste
            // 
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(540, 328);
            Controls.Add(tlpCampos);
            Controls.Add(flpPie);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmEditarMotivoAjuste";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Nuevo motivo";
            Load += new EventHandler(FrmEditarMotivoAjuste_Load);
            tlpCampos.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_cmbTipo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnPct.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkAut.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spnOrden.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).EndInit();
            flpPie.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
