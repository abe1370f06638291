namespace IxriZo.Restaurante
{
    partial class FrmCatalogosPlataformas
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            lblIntro = new DevExpress.XtraEditors.LabelControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            tlpFicha = new System.Windows.Forms.TableLayoutPanel();
            lblN = new DevExpress.XtraEditors.LabelControl();
            _txtNombre = new DevExpress.XtraEditors.TextEdit();
            lblL = new DevExpress.XtraEditors.LabelControl();
            _lkpLista = new DevExpress.XtraEditors.LookUpEdit();
            lblC = new DevExpress.XtraEditors.LabelControl();
            _spComision = new DevExpress.XtraEditors.SpinEdit();
            lblO = new DevExpress.XtraEditors.LabelControl();
            _spOrden = new DevExpress.XtraEditors.SpinEdit();
            _chkActivo = new DevExpress.XtraEditors.CheckEdit();
            lblNota = new DevExpress.XtraEditors.LabelControl();
            lblHistorial = new DevExpress.XtraEditors.LabelControl();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            tlpFicha.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_lkpLista.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spComision.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_spOrden.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).BeginInit();
            SuspendLayout();
            // 
            // lblIntro
            // 
            lblIntro.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblIntro.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblIntro.Dock = System.Windows.Forms.DockStyle.Top;
            lblIntro.Location = new System.Drawing.Point(8, 8);
            lblIntro.Name = "lblIntro";
            lblIntro.Padding = new System.Windows.Forms.Padding(0, 0, 0, 8);
            lblIntro.Size = new System.Drawing.Size(704, 34);
            lblIntro.TabIndex = 0;
            lblIntro.Text = "Cada forma de recibir un pedido sin mesa cobra con su lista de precios. Sin lista, cobra con la de la caja. La lista se fija al abrir el pedido: cambiarla no mueve lo que ya está abierto.";
            // 
            // _grid
            // 
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(8, 42);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(704, 196);
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            // 
            // _view
            // 
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ShowIndicator = false;
            _view.FocusedRowChanged += _view_FocusedRowChanged;
            _view.RowCellStyle += _view_RowCellStyle;
            // 
            // tlpFicha
            // 
            tlpFicha.AutoSize = true;
            tlpFicha.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            tlpFicha.ColumnCount = 2;
            tlpFicha.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            tlpFicha.Controls.Add(lblN, 0, 0);
            tlpFicha.Controls.Add(_txtNombre, 1, 0);
            tlpFicha.Controls.Add(lblL, 0, 1);
            tlpFicha.Controls.Add(_lkpLista, 1, 1);
            tlpFicha.Controls.Add(lblC, 0, 2);
            tlpFicha.Controls.Add(_spComision, 1, 2);
            tlpFicha.Controls.Add(lblO, 0, 3);
            tlpFicha.Controls.Add(_spOrden, 1, 3);
            tlpFicha.Controls.Add(_chkActivo, 1, 4);
            tlpFicha.Controls.Add(lblNota, 1, 5);
            tlpFicha.Dock = System.Windows.Forms.DockStyle.Bottom;
            tlpFicha.Location = new System.Drawing.Point(8, 238);
            tlpFicha.Name = "tlpFicha";
            tlpFicha.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            tlpFicha.RowCount = 6;
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
            tlpFicha.Size = new System.Drawing.Size(704, 190);
            tlpFicha.TabIndex = 2;
            // 
            // lblN
            // 
            lblN.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblN.Margin = new System.Windows.Forms.Padding(3, 5, 10, 5);
            lblN.Name = "lblN";
            lblN.TabIndex = 0;
            lblN.Text = "Canal:";
            // 
            // _txtNombre
            // 
            _txtNombre.Dock = System.Windows.Forms.DockStyle.Fill;
            _txtNombre.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            _txtNombre.Name = "_txtNombre";
            _txtNombre.Properties.MaxLength = 80;
            _txtNombre.Size = new System.Drawing.Size(560, 22);
            _txtNombre.TabIndex = 1;
            // 
            // lblL
            // 
            lblL.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblL.Margin = new System.Windows.Forms.Padding(3, 5, 10, 5);
            lblL.Name = "lblL";
            lblL.TabIndex = 2;
            lblL.Text = "Cobra con la lista:";
            // 
            // _lkpLista
            // 
            _lkpLista.Dock = System.Windows.Forms.DockStyle.Fill;
            _lkpLista.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            _lkpLista.Name = "_lkpLista";
            _lkpLista.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _lkpLista.Properties.NullText = "La de la caja";
            _lkpLista.Properties.ShowHeader = false;
            _lkpLista.Size = new System.Drawing.Size(560, 22);
            _lkpLista.TabIndex = 3;
            // 
            // lblC
            // 
            lblC.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblC.Margin = new System.Windows.Forms.Padding(3, 5, 10, 5);
            lblC.Name = "lblC";
            lblC.TabIndex = 4;
            lblC.Text = "Comisión de la plataforma %:";
            // 
            // _spComision
            // 
            _spComision.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spComision.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            _spComision.Name = "_spComision";
            _spComision.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spComision.Properties.MaxValue = new decimal(new int[] { 100, 0, 0, 0 });
            _spComision.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spComision.Size = new System.Drawing.Size(120, 22);
            _spComision.TabIndex = 5;
            // 
            // lblO
            // 
            lblO.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblO.Margin = new System.Windows.Forms.Padding(3, 5, 10, 5);
            lblO.Name = "lblO";
            lblO.TabIndex = 6;
            lblO.Text = "Orden del botón:";
            // 
            // _spOrden
            // 
            _spOrden.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _spOrden.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            _spOrden.Name = "_spOrden";
            _spOrden.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _spOrden.Properties.IsFloatValue = false;
            _spOrden.Properties.MaxValue = new decimal(new int[] { 99999, 0, 0, 0 });
            _spOrden.Properties.MinValue = new decimal(new int[] { 0, 0, 0, 0 });
            _spOrden.Size = new System.Drawing.Size(120, 22);
            _spOrden.TabIndex = 7;
            // 
            // _chkActivo
            // 
            _chkActivo.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _chkActivo.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            _chkActivo.Name = "_chkActivo";
            _chkActivo.Properties.Caption = "Activa: tiene su botón en Pedidos para llevar / domicilio";
            _chkActivo.Size = new System.Drawing.Size(400, 22);
            _chkActivo.TabIndex = 8;
            // 
            // lblNota
            // 
            lblNota.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblNota.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblNota.Dock = System.Windows.Forms.DockStyle.Fill;
            lblNota.Margin = new System.Windows.Forms.Padding(3, 2, 3, 4);
            lblNota.Name = "lblNota";
            lblNota.Size = new System.Drawing.Size(560, 13);
            lblNota.TabIndex = 9;
            // 
            // lblHistorial
            // 
            lblHistorial.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblHistorial.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblHistorial.Dock = System.Windows.Forms.DockStyle.Bottom;
            lblHistorial.Location = new System.Drawing.Point(8, 398);
            lblHistorial.Name = "lblHistorial";
            lblHistorial.Padding = new System.Windows.Forms.Padding(0, 8, 0, 0);
            lblHistorial.Size = new System.Drawing.Size(704, 21);
            lblHistorial.TabIndex = 3;
            // 
            // FrmCatalogosPlataformas
            // 
            ClientSize = new System.Drawing.Size(720, 520);
            Controls.Add(_grid);
            Controls.Add(lblIntro);
            Controls.Add(tlpFicha);
            Controls.Add(lblHistorial);
            MinimumSize = new System.Drawing.Size(560, 440);
            Name = "FrmCatalogosPlataformas";
            Padding = new System.Windows.Forms.Padding(8);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Para llevar, domicilio y plataformas";
            Load += FrmCatalogosPlataformas_Load;
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            tlpFicha.ResumeLayout(false);
            tlpFicha.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_txtNombre.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_lkpLista.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spComision.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_spOrden.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)_chkActivo.Properties).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion

        private DevExpress.XtraEditors.LabelControl lblIntro;
        private DevExpress.XtraGrid.GridControl _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;
        private System.Windows.Forms.TableLayoutPanel tlpFicha;
        private DevExpress.XtraEditors.LabelControl lblN;
        private DevExpress.XtraEditors.TextEdit _txtNombre;
        private DevExpress.XtraEditors.LabelControl lblL;
        private DevExpress.XtraEditors.LookUpEdit _lkpLista;
        private DevExpress.XtraEditors.LabelControl lblC;
        private DevExpress.XtraEditors.SpinEdit _spComision;
        private DevExpress.XtraEditors.LabelControl lblO;
        private DevExpress.XtraEditors.SpinEdit _spOrden;
        private DevExpress.XtraEditors.CheckEdit _chkActivo;
        private DevExpress.XtraEditors.LabelControl lblNota;
        private DevExpress.XtraEditors.LabelControl lblHistorial;
    }
}
