namespace IxriZo.Consultas
{
    partial class FrmReporteClientesInactivos
    {
        /// <summary>
        ///  Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        ///  Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        ///  Required method for Designer support - do not modify
        ///  the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            flpFiltros = new System.Windows.Forms.FlowLayoutPanel();
            tlpCeldaDias = new System.Windows.Forms.TableLayoutPanel();
            lblDias = new DevExpress.XtraEditors.LabelControl();
            spDias = new DevExpress.XtraEditors.SpinEdit();
            chkSoloSaldo = new DevExpress.XtraEditors.CheckEdit();
            tlpCeldaTipo = new System.Windows.Forms.TableLayoutPanel();
            lblTipo = new DevExpress.XtraEditors.LabelControl();
            cboTipo = new DevExpress.XtraEditors.ComboBoxEdit();
            chkAgrupar = new DevExpress.XtraEditors.CheckEdit();
            btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            lblResumen = new DevExpress.XtraEditors.LabelControl();
            grid = new DevExpress.XtraGrid.GridControl();
            view = new DevExpress.XtraGrid.Views.Grid.GridView();
            flpFiltros.SuspendLayout();
            tlpCeldaDias.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)spDias.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloSaldo.Properties).BeginInit();
            tlpCeldaTipo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)cboTipo.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)chkAgrupar.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)view).BeginInit();
            SuspendLayout();
            //
            // flpFiltros
            //
            flpFiltros.AutoSize = true;
            flpFiltros.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            flpFiltros.Controls.Add(tlpCeldaDias);
            flpFiltros.Controls.Add(chkSoloSaldo);
            flpFiltros.Controls.Add(tlpCeldaTipo);
            flpFiltros.Controls.Add(btnConsultar);
            flpFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            flpFiltros.Name = "flpFiltros";
            flpFiltros.Padding = new System.Windows.Forms.Padding(6, 4, 6, 4);
            flpFiltros.TabIndex = 0;
            //
            // tlpCeldaDias
            //
            tlpCeldaDias.Anchor = System.Windows.Forms.AnchorStyles.Left;
            tlpCeldaDias.AutoSize = true;
            tlpCeldaDias.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaDias.ColumnCount = 2;
            tlpCeldaDias.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaDias.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaDias.Controls.Add(lblDias, 0, 0);
            tlpCeldaDias.Controls.Add(spDias, 1, 0);
            tlpCeldaDias.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaDias.Name = "tlpCeldaDias";
            tlpCeldaDias.RowCount = 1;
            tlpCeldaDias.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaDias.TabIndex = 0;
            //
            // lblDias
            //
            lblDias.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblDias.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblDias.Name = "lblDias";
            lblDias.TabIndex = 0;
            lblDias.Text = "Sin comprar hace más de (días):";
            //
            // spDias
            //
            spDias.Anchor = System.Windows.Forms.AnchorStyles.Left;
            spDias.EditValue = new decimal(new int[] { 90, 0, 0, 0 });
            spDias.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
            spDias.Name = "spDias";
            spDias.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            spDias.Properties.IsFloatValue = false;
            spDias.Properties.MaxValue = new decimal(new int[] { 3650, 0, 0, 0 });
            spDias.Properties.MinValue = new decimal(new int[] { 1, 0, 0, 0 });
            spDias.Size = new System.Drawing.Size(70, 20);
            spDias.TabIndex = 1;
            //
            // chkSoloSaldo
            //
            chkSoloSaldo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            chkSoloSaldo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            chkSoloSaldo.Name = "chkSoloSaldo";
            chkSoloSaldo.Properties.Caption = "Solo con saldo pendiente";
            chkSoloSaldo.Size = new System.Drawing.Size(180, 20);
            chkSoloSaldo.TabIndex = 1;
            //
            // tlpCeldaTipo
            //
            tlpCeldaTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            tlpCeldaTipo.AutoSize = true;
            tlpCeldaTipo.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpCeldaTipo.ColumnCount = 3;
            tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaTipo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaTipo.Controls.Add(lblTipo, 0, 0);
            tlpCeldaTipo.Controls.Add(cboTipo, 1, 0);
            tlpCeldaTipo.Controls.Add(chkAgrupar, 2, 0);
            tlpCeldaTipo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            tlpCeldaTipo.Name = "tlpCeldaTipo";
            tlpCeldaTipo.RowCount = 1;
            tlpCeldaTipo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpCeldaTipo.TabIndex = 2;
            //
            // lblTipo
            //
            lblTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblTipo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            lblTipo.Name = "lblTipo";
            lblTipo.TabIndex = 0;
            lblTipo.Text = "Tipo de cliente:";
            //
            // cboTipo
            //
            cboTipo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            cboTipo.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
            cboTipo.Name = "cboTipo";
            cboTipo.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            cboTipo.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cboTipo.Size = new System.Drawing.Size(150, 20);
            cboTipo.TabIndex = 1;
            //
            // chkAgrupar
            //
            chkAgrupar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            chkAgrupar.Margin = new System.Windows.Forms.Padding(6, 3, 0, 3);
            chkAgrupar.Name = "chkAgrupar";
            chkAgrupar.Properties.Caption = "Agrupar por tipo";
            chkAgrupar.Size = new System.Drawing.Size(130, 20);
            chkAgrupar.TabIndex = 2;
            chkAgrupar.CheckedChanged += chkAgrupar_CheckedChanged;
            //
            // btnConsultar
            //
            btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            btnConsultar.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new System.Drawing.Size(110, 28);
            btnConsultar.TabIndex = 3;
            btnConsultar.Text = TextoConsultar;
            btnConsultar.Click += btnConsultar_Click;
            //
            // lblResumen
            //
            lblResumen.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            lblResumen.Appearance.Options.UseFont = true;
            lblResumen.Appearance.Options.UseTextOptions = true;
            lblResumen.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblResumen.Dock = System.Windows.Forms.DockStyle.Top;
            lblResumen.Name = "lblResumen";
            lblResumen.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            lblResumen.TabIndex = 1;
            lblResumen.Text = "Indique los días sin comprar y presione Consultar.";
            //
            // grid
            //
            grid.Dock = System.Windows.Forms.DockStyle.Fill;
            grid.MainView = view;
            grid.Name = "grid";
            grid.TabIndex = 2;
            grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { view });
            //
            // view
            //
            view.GridControl = grid;
            view.Name = "view";
            view.OptionsBehavior.Editable = false;
            view.OptionsView.ShowFooter = true;
            view.OptionsView.ShowGroupPanel = false;
            //
            // FrmReporteClientesInactivos
            //
            ClientSize = new System.Drawing.Size(900, 560);
            Controls.Add(grid);
            Controls.Add(lblResumen);
            Controls.Add(flpFiltros);
            Name = "FrmReporteClientesInactivos";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Clientes que ya no compran";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            Load += FrmReporteClientesInactivos_Load;
            flpFiltros.ResumeLayout(false);
            flpFiltros.PerformLayout();
            tlpCeldaDias.ResumeLayout(false);
            tlpCeldaDias.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)spDias.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkSoloSaldo.Properties).EndInit();
            tlpCeldaTipo.ResumeLayout(false);
            tlpCeldaTipo.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)cboTipo.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)chkAgrupar.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)view).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private System.Windows.Forms.FlowLayoutPanel flpFiltros;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaDias;
        private DevExpress.XtraEditors.LabelControl lblDias;
        private DevExpress.XtraEditors.SpinEdit spDias;
        private DevExpress.XtraEditors.CheckEdit chkSoloSaldo;
        private System.Windows.Forms.TableLayoutPanel tlpCeldaTipo;
        private DevExpress.XtraEditors.LabelControl lblTipo;
        private DevExpress.XtraEditors.ComboBoxEdit cboTipo;
        private DevExpress.XtraEditors.CheckEdit chkAgrupar;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraEditors.LabelControl lblResumen;
        private DevExpress.XtraGrid.GridControl grid;
        private DevExpress.XtraGrid.Views.Grid.GridView view;
    }
}
