using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Restaurante
{
    partial class FrmAsignarCategoriasAlPunto
    {
        private System.ComponentModel.IContainer components = null;
        private GridControl gridCategorias;
        private GridView viewCategorias;
        private LabelControl lblExplica;
        private System.Windows.Forms.TableLayoutPanel tlpAmbito;
        private LabelControl lblAmbito;
        private ComboBoxEdit cmbAmbito;
        private LabelControl lblTitulo;
        private LabelControl lblResumen;
        private System.Windows.Forms.FlowLayoutPanel pnlBotones;
        private SimpleButton btnCancelar;
        private SimpleButton btnGuardar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            gridCategorias = new DevExpress.XtraGrid.GridControl();
            viewCategorias = new DevExpress.XtraGrid.Views.Grid.GridView();
            lblExplica = new DevExpress.XtraEditors.LabelControl();
            tlpAmbito = new System.Windows.Forms.TableLayoutPanel();
            lblAmbito = new DevExpress.XtraEditors.LabelControl();
            cmbAmbito = new DevExpress.XtraEditors.ComboBoxEdit();
            lblTitulo = new DevExpress.XtraEditors.LabelControl();
            lblResumen = new DevExpress.XtraEditors.LabelControl();
            pnlBotones = new System.Windows.Forms.FlowLayoutPanel();
            btnCancelar = new DevExpress.XtraEditors.SimpleButton();
            btnGuardar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)gridCategorias).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewCategorias).BeginInit();
            ((System.ComponentModel.ISupportInitialize)cmbAmbito.Properties).BeginInit();
            tlpAmbito.SuspendLayout();
            pnlBotones.SuspendLayout();
            SuspendLayout();
            //
            // gridCategorias
            //
            gridCategorias.Dock = System.Windows.Forms.DockStyle.Fill;
            gridCategorias.Location = new System.Drawing.Point(0, 122);
            gridCategorias.MainView = viewCategorias;
            gridCategorias.Name = "gridCategorias";
            gridCategorias.Size = new System.Drawing.Size(600, 360);
            gridCategorias.TabIndex = 3;
            gridCategorias.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewCategorias });
            //
            // viewCategorias
            //
            viewCategorias.GridControl = gridCategorias;
            viewCategorias.Name = "viewCategorias";
            viewCategorias.OptionsBehavior.Editable = true;
            viewCategorias.OptionsBehavior.EditorShowMode = DevExpress.Utils.EditorShowMode.MouseDown;
            viewCategorias.OptionsSelection.MultiSelect = false;
            viewCategorias.OptionsView.ShowGroupPanel = false;
            viewCategorias.OptionsView.ShowIndicator = false;
            viewCategorias.CellValueChanged += viewCategorias_CellValueChanged;
            //
            // lblExplica
            //
            lblExplica.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblExplica.Dock = System.Windows.Forms.DockStyle.Top;
            lblExplica.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblExplica.Appearance.Options.UseTextOptions = true;
            lblExplica.Location = new System.Drawing.Point(0, 82);
            lblExplica.Name = "lblExplica";
            lblExplica.Padding = new System.Windows.Forms.Padding(12, 4, 12, 8);
            lblExplica.Size = new System.Drawing.Size(600, 40);
            lblExplica.TabIndex = 2;
            lblExplica.Text = "Marque las categorías que se imprimen en este punto.";
            //
            // tlpAmbito
            //
            tlpAmbito.AutoSize = true;
            tlpAmbito.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpAmbito.ColumnCount = 2;
            tlpAmbito.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAmbito.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpAmbito.Controls.Add(lblAmbito, 0, 0);
            tlpAmbito.Controls.Add(cmbAmbito, 1, 0);
            tlpAmbito.Dock = System.Windows.Forms.DockStyle.Top;
            tlpAmbito.Location = new System.Drawing.Point(0, 44);
            tlpAmbito.Name = "tlpAmbito";
            tlpAmbito.Padding = new System.Windows.Forms.Padding(8, 2, 12, 2);
            tlpAmbito.RowCount = 1;
            tlpAmbito.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpAmbito.Size = new System.Drawing.Size(600, 38);
            tlpAmbito.TabIndex = 1;
            //
            // lblAmbito
            //
            lblAmbito.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblAmbito.Location = new System.Drawing.Point(11, 12);
            lblAmbito.Margin = new System.Windows.Forms.Padding(3, 3, 8, 3);
            lblAmbito.Name = "lblAmbito";
            lblAmbito.Size = new System.Drawing.Size(52, 13);
            lblAmbito.TabIndex = 0;
            lblAmbito.Text = "Aplica a:";
            //
            // cmbAmbito
            //
            cmbAmbito.Dock = System.Windows.Forms.DockStyle.Fill;
            cmbAmbito.Location = new System.Drawing.Point(74, 5);
            cmbAmbito.Name = "cmbAmbito";
            cmbAmbito.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            cmbAmbito.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cmbAmbito.Size = new System.Drawing.Size(511, 28);
            cmbAmbito.TabIndex = 1;
            cmbAmbito.SelectedIndexChanged += cmbAmbito_SelectedIndexChanged;
            //
            // lblTitulo
            //
            lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            lblTitulo.Location = new System.Drawing.Point(0, 0);
            lblTitulo.Name = "lblTitulo";
            lblTitulo.Padding = new System.Windows.Forms.Padding(12, 12, 12, 4);
            lblTitulo.Size = new System.Drawing.Size(600, 44);
            lblTitulo.TabIndex = 0;
            lblTitulo.Text = "Punto de impresión";
            //
            // lblResumen
            //
            lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblResumen.Dock = System.Windows.Forms.DockStyle.Bottom;
            lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Location = new System.Drawing.Point(0, 482);
            lblResumen.Name = "lblResumen";
            lblResumen.Padding = new System.Windows.Forms.Padding(12, 6, 12, 2);
            lblResumen.Size = new System.Drawing.Size(600, 28);
            lblResumen.TabIndex = 4;
            //
            // pnlBotones
            //
            pnlBotones.Controls.Add(btnCancelar);
            pnlBotones.Controls.Add(btnGuardar);
            pnlBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
            pnlBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            pnlBotones.Location = new System.Drawing.Point(0, 510);
            pnlBotones.Name = "pnlBotones";
            pnlBotones.Padding = new System.Windows.Forms.Padding(8, 6, 8, 8);
            pnlBotones.Size = new System.Drawing.Size(600, 60);
            pnlBotones.TabIndex = 5;
            //
            // btnCancelar
            //
            btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            btnCancelar.Location = new System.Drawing.Point(478, 9);
            btnCancelar.Name = "btnCancelar";
            btnCancelar.Size = new System.Drawing.Size(106, 40);
            btnCancelar.TabIndex = 1;
            btnCancelar.Text = "Cancelar";
            //
            // btnGuardar
            //
            btnGuardar.Location = new System.Drawing.Point(366, 9);
            btnGuardar.Name = "btnGuardar";
            btnGuardar.Size = new System.Drawing.Size(106, 40);
            btnGuardar.TabIndex = 0;
            btnGuardar.Text = "Guardar";
            btnGuardar.Click += btnGuardar_Click;
            //
            // FrmAsignarCategoriasAlPunto
            //
            AcceptButton = btnGuardar;
            CancelButton = btnCancelar;
            ClientSize = new System.Drawing.Size(600, 570);
            Controls.Add(gridCategorias);
            Controls.Add(lblExplica);
            Controls.Add(tlpAmbito);
            Controls.Add(lblTitulo);
            Controls.Add(lblResumen);
            Controls.Add(pnlBotones);
            MaximizeBox = false;
            MinimizeBox = false;
            MinimumSize = new System.Drawing.Size(480, 440);
            Name = "FrmAsignarCategoriasAlPunto";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Qué se imprime en este punto";
            ((System.ComponentModel.ISupportInitialize)gridCategorias).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewCategorias).EndInit();
            ((System.ComponentModel.ISupportInitialize)cmbAmbito.Properties).EndInit();
            tlpAmbito.ResumeLayout(false);
            tlpAmbito.PerformLayout();
            pnlBotones.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
