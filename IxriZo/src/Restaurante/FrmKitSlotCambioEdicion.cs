/*
 * Modal dialog that creates or edits one allowed substitution for a kit slot: a destination
 * category, an extra charge per unit and an active flag. On load it fills the category lookup from
 * dbo.Categorias and, only when an id was given, reads the existing KitSlotCambios row into the
 * editors. Saving checks that a category is chosen, passes the values to
 * KitHuecosService.GuardarCambio inside a transaction and closes with DialogResult.OK after
 * commit. Load errors are only logged, while save errors are shown to the user.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;
using IxriZo.Sincronizacion;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Alta/edición de una categoría que el cliente puede pedir EN LUGAR de la que dice el slot
    /// (KitSlotCambios: "Canelones en lugar de Vinito" con cargo).
    /// </summary>
    internal sealed class FrmKitSlotCambioEdicion : XtraForm
    {
        private readonly int _idKitSlot;
        /// <summary>
        /// A null value means a new row will be created; otherwise it selects the KitSlotCambios
        /// row to edit and is passed on to GuardarCambio.
        /// </summary>
        private readonly int? _id; // null = alta

        private IContainer components;
        private TableLayoutPanel tlpCampos;
        private LabelControl lblCategoria;
        private LookUpEdit _cboCategoria;
        private LabelControl lblCargo;
        private SpinEdit _spnCargo;
        private CheckEdit _chkActivo;
        private FlowLayoutPanel flpPie;
        private SimpleButton btnCancelar;
        private SimpleButton btnGuardar;

        public FrmKitSlotCambioEdicion(int idKitSlot, int? id)
        {
            InitializeComponent();
            _idKitSlot = idKitSlot;
            _id = id;
            // This runs after InitializeComponent, whose title "Permitir un cambio" is replaced
            // here in edit mode.
            Text = id.HasValue ? "Editar cambio permitido" : "Permitir un cambio";
            Diseno.Boton(btnGuardar, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
        }

        private void FrmKitSlotCambioEdicion_Load(object sender, EventArgs e)
        {
            // Categories must load first so the lookup already holds the row whose id Cargar
            // assigns to EditValue, letting its name display.
            CargarCategorias();
            if (_id.HasValue)
                Cargar(_id.Value);
        }

        private void btnGuardar_Click(object sender, EventArgs e) => Guardar();

        private void CargarCategorias()
        {
            try
            {
                using (var cn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cn.Open();
                    var dt = new DataTable();
                    new SqlDataAdapter(
                        "SELECT IdCategoria, Nombre FROM dbo.Categorias ORDER BY Nombre", cn).Fill(dt);
                    _cboCategoria.Properties.DataSource = dt;
                    _cboCategoria.Properties.DisplayMember = "Nombre";
                    _cboCategoria.Properties.ValueMember = "IdCategoria";
                    _cboCategoria.Properties.PopulateColumns();
                    // PopulateColumns builds one column per DataTable column; the id column is
                    // hidden so only Nombre shows, and the guard skips the indexer if no columns
                    // were built.
                    if (_cboCategoria.Properties.Columns.Count > 0)
                        _cboCategoria.Properties.Columns["IdCategoria"].Visible = false;
                }
            }
            catch (Exception ex)
            {
                // On failure the lookup stays empty, so Guardar will refuse to save because no
                // category can be picked.
                AppLogger.Debug("[KitCambios] " + ex.Message);
            }
        }

        private void Cargar(int id)
        {
            try
            {
                using (var cn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cn.Open();
                    using (var cmd = new SqlCommand(
                        "SELECT IdCategoriaDestino, ImporteExtra, Activo FROM dbo.KitSlotCambios "
                        + "WHERE IdKitSlotCambio = @id", cn))
                    {
                        cmd.Parameters.AddWithValue("@id", id);
                        using (var r = cmd.ExecuteReader())
                        {
                            // If the row is not found, the editors keep their designer defaults:
                            // no category, a charge of 0, active.
                            if (!r.Read()) return;
                            _cboCategoria.EditValue = r["IdCategoriaDestino"];
                            _spnCargo.EditValue = Convert.ToDecimal(r["ImporteExtra"]);
                            _chkActivo.Checked = Convert.ToBoolean(r["Activo"]);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                AppLogger.Debug("[KitCambios] " + ex.Message);
            }
        }

        private void Guardar()
        {
            // EditValue is null before any choice; the DBNull check also covers a value taken from
            // an empty data field.
            if (_cboCategoria.EditValue == null || _cboCategoria.EditValue == DBNull.Value)
            {
                XtraMessageBox.Show("Elija la categoría que se va a permitir.", "Cambios de kit",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                int idDestino = Convert.ToInt32(_cboCategoria.EditValue);
                // A null spin value is saved as a charge of 0.
                decimal cargo = Convert.ToDecimal(_spnCargo.EditValue ?? 0m);
                using (var cn = new SqlConnection(ConexionRouter.CadenaActiva()))
                {
                    cn.Open();
                    // The commit is reached only if GuardarCambio returns without throwing;
                    // disposing an uncommitted transaction rolls it back.
                    using (var tx = cn.BeginTransaction())
                    {
                        KitHuecosService.GuardarCambio(cn, tx, _idKitSlot, _id, idDestino, cargo,
                            _chkActivo.Checked);
                        tx.Commit();
                    }
                    DialogResult = DialogResult.OK;
                    Close();
                }
            }
            catch (SqlException ex) when (ex.Number == 2601 || ex.Number == 2627)
            {
                XtraMessageBox.Show("Esa categoría ya está permitida en este slot: edite la que existe.",
                    "Cambios de kit", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Cambios de kit", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// The footer flows right to left, so Cancelar, added first, sits rightmost; CancelButton
        /// makes Esc close with Cancel, and the charge spin is limited to 0–99999 with a currency
        /// mask.
        /// </summary>
        private void InitializeComponent()
        {
            tlpCampos = new TableLayoutPanel();
            lblCategoria = new LabelControl();
            _cboCategoria = new LookUpEdit();
            lblCargo = new LabelControl();
            _spnCargo = new SpinEdit();
            _chkActivo = new CheckEdit();
            flpPie = new FlowLayoutPanel();
            btnCancelar = new SimpleButton();
            btnGuardar = new SimpleButton();
            tlpCampos.SuspendLayout();
            ((ISupportInitialize)_cboCategoria.Properties).BeginInit();
            ((ISupportInitialize)_spnCargo.Properties).BeginInit();
            ((ISupportInitialize)_chkActivo.Properties).BeginInit();
            flpPie.SuspendLayout();
            SuspendLayout();
            //
            // tlpCampos
            //
            tlpCampos.ColumnCount = 2;
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
            tlpCampos.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            tlpCampos.Controls.Add(lblCategoria, 0, 0);
            tlpCampos.Controls.Add(_cboCategoria, 1, 0);
            tlpCampos.Controls.Add(lblCargo, 0, 1);
            tlpCampos.Controls.Add(_spnCargo, 1, 1);
            tlpCampos.Controls.Add(_chkActivo, 1, 2);
            tlpCampos.Dock = DockStyle.Fill;
            tlpCampos.Location = new Point(0, 0);
            tlpCampos.Name = "tlpCampos";
            tlpCampos.Padding = new Padding(8);
            tlpCampos.RowCount = 4;
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            tlpCampos.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpCampos.Size = new Size(480, 144);
            tlpCampos.TabIndex = 0;
            //
            // lblCategoria
            //
            lblCategoria.Appearance.Options.UseTextOptions = true;
            lblCategoria.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblCategoria.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblCategoria.AutoSizeMode = LabelAutoSizeMode.None;
            lblCategoria.Dock = DockStyle.Fill;
            lblCategoria.Name = "lblCategoria";
            lblCategoria.TabIndex = 0;
            lblCategoria.Text = "El cliente puede elegir de la categoría:";
            //
            // _cboCategoria
            //
            _cboCategoria.Dock = DockStyle.Fill;
            _cboCategoria.Name = "_cboCategoria";
            _cboCategoria.Properties.Buttons.AddRange(new EditorButton[] {
                new EditorButton(ButtonPredefines.Combo)});
            _cboCategoria.TabIndex = 1;
            //
            // lblCargo
            //
            lblCargo.Appearance.Options.UseTextOptions = true;
            lblCargo.Appearance.TextOptions.VAlignment = DevExpress.Utils.VertAlignment.Center;
            lblCargo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            lblCargo.AutoSizeMode = LabelAutoSizeMode.None;
            lblCargo.Dock = DockStyle.Fill;
            lblCargo.Name = "lblCargo";
            lblCargo.TabIndex = 2;
            lblCargo.Text = "Cargo extra por unidad:";
            //
            // _spnCargo
            //
            _spnCargo.Dock = DockStyle.Fill;
            _spnCargo.EditValue = 0m;
            _spnCargo.Name = "_spnCargo";
            _spnCargo.Properties.Buttons.AddRange(new EditorButton[] {
                new EditorButton(ButtonPredefines.Combo)});
            _spnCargo.Properties.Mask.EditMask = "c2";
            _spnCargo.Properties.MaxValue = 99999m;
            _spnCargo.Properties.MinValue = 0m;
            _spnCargo.TabIndex = 3;
            //
            // _chkActivo
            //
            _chkActivo.Dock = DockStyle.Fill;
            _chkActivo.EditValue = true;
            _chkActivo.Name = "_chkActivo";
            _chkActivo.TabIndex = 4;
            _chkActivo.Properties.Caption = "Activo";
            //
            // flpPie
            //
            flpPie.AutoSize = true;
            flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpPie.Controls.Add(btnCancelar);
            flpPie.Controls.Add(btnGuardar);
            flpPie.Dock = DockStyle.Bottom;
            flpPie.FlowDirection = FlowDirection.RightToLeft;
            flpPie.Name = "flpPie";
            flpPie.Padding = new Padding(8, 4, 8, 8);
            flpPie.Size = new Size(480, 56);
            flpPie.TabIndex = 1;
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Margin = new Padding(4);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new Size(110, 40);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            //
            // btnGuardar
            //
            btnGuardar.Click += new EventHandler(btnGuardar_Click);
            btnGuardar.Margin = new Padding(4);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new Size(110, 40);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            //
            // FrmKitSlotCambioEdicion
            //
            CancelButton = btnCancelar;
            ClientSize = new Size(480, 200);
            Controls.Add(tlpCampos);
            Controls.Add(flpPie);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmKitSlotCambioEdicion";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Permitir un cambio";
            Load += new EventHandler(FrmKitSlotCambioEdicion_Load);
            tlpCampos.ResumeLayout(false);
            ((ISupportInitialize)_cboCategoria.Properties).EndInit();
            ((ISupportInitialize)_spnCargo.Properties).EndInit();
            ((ISupportInitialize)_chkActivo.Properties).EndInit();
            flpPie.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
