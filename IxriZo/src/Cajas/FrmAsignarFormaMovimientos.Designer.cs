namespace IxriZo.Cajas
{
    sealed partial class FrmAsignarFormaMovimientos
    {
        private System.ComponentModel.IContainer? components;

        private DevExpress.XtraEditors.LabelControl _lblAviso = null!;
        private DevExpress.XtraGrid.GridControl _grid = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView _view = null!;
        private System.Windows.Forms.Panel pieAsignar = null!;
        private DevExpress.XtraEditors.LabelControl _lblImpacto = null!;
        private System.Windows.Forms.TableLayoutPanel filaForma = null!;
        private DevExpress.XtraEditors.LabelControl lblForma = null!;
        private DevExpress.XtraEditors.LookUpEdit _lueForma = null!;
        private DevExpress.XtraEditors.SimpleButton _btnAsignar = null!;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _lblAviso = new DevExpress.XtraEditors.LabelControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            pieAsignar = new System.Windows.Forms.Panel();
            _lblImpacto = new DevExpress.XtraEditors.LabelControl();
            filaForma = new System.Windows.Forms.TableLayoutPanel();
            lblForma = new DevExpress.XtraEditors.LabelControl();
            _lueForma = new DevExpress.XtraEditors.LookUpEdit();
            _btnAsignar = new DevExpress.XtraEditors.SimpleButton();
            _btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            pieAsignar.SuspendLayout();
            filaForma.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)_lueForma.Properties).BeginInit();
            SuspendLayout();
            // 
            // _lblAviso
            // 
            _lblAviso.Appearance.Options.UseTextOptions = true;
            _lblAviso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblAviso.Dock = System.Windows.Forms.DockStyle.Top;
            _lblAviso.Location = new System.Drawing.Point(12, 12);
            _lblAviso.Name = "_lblAviso";
            _lblAviso.Padding = new System.Windows.Forms.Padding(0, 0, 0, 8);
            _lblAviso.Size = new System.Drawing.Size(836, 54);
            _lblAviso.TabIndex = 0;
            // 
            // _grid
            // 
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(12, 66);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(836, 302);
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            // 
            // _view
            // 
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.FocusedRowChanged += View_FocusedRowChanged;
            // 
            // pieAsignar
            // 
            pieAsignar.Controls.Add(_lblImpacto);
            pieAsignar.Controls.Add(filaForma);
            pieAsignar.Dock = System.Windows.Forms.DockStyle.Bottom;
            pieAsignar.Location = new System.Drawing.Point(12, 368);
            pieAsignar.Name = "pieAsignar";
            pieAsignar.Size = new System.Drawing.Size(836, 84);
            pieAsignar.TabIndex = 2;
            // 
            // _lblImpacto
            // 
            _lblImpacto.Appearance.ForeColor = System.Drawing.Color.SteelBlue;
            _lblImpacto.Appearance.Options.UseForeColor = true;
            _lblImpacto.Appearance.Options.UseTextOptions = true;
            _lblImpacto.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblImpacto.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblImpacto.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblImpacto.Location = new System.Drawing.Point(0, 44);
            _lblImpacto.Name = "_lblImpacto";
            _lblImpacto.Padding = new System.Windows.Forms.Padding(0, 4, 0, 0);
            _lblImpacto.Size = new System.Drawing.Size(836, 40);
            _lblImpacto.TabIndex = 1;
            // 
            // filaForma
            // 
            filaForma.ColumnCount = 5;
            filaForma.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
            filaForma.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            filaForma.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 164F));
            filaForma.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 0F));
            filaForma.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 106F));
            filaForma.Controls.Add(lblForma, 0, 0);
            filaForma.Controls.Add(_lueForma, 1, 0);
            filaForma.Controls.Add(_btnAsignar, 2, 0);
            filaForma.Controls.Add(_btnCerrar, 4, 0);
            filaForma.Dock = System.Windows.Forms.DockStyle.Top;
            filaForma.Location = new System.Drawing.Point(0, 0);
            filaForma.Name = "filaForma";
            filaForma.RowCount = 1;
            filaForma.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            filaForma.Size = new System.Drawing.Size(836, 44);
            filaForma.TabIndex = 0;
            // 
            // lblForma
            // 
            lblForma.Anchor = System.Windows.Forms.AnchorStyles.Left;
            lblForma.Appearance.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Bold);
            lblForma.Appearance.Options.UseFont = true;
            lblForma.Margin = new System.Windows.Forms.Padding(0, 3, 8, 3);
            lblForma.Name = "lblForma";
            lblForma.Size = new System.Drawing.Size(90, 14);
            lblForma.TabIndex = 0;
            lblForma.Text = "Forma de pago:";
            // 
            // _lueForma
            // 
            _lueForma.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            _lueForma.Margin = new System.Windows.Forms.Padding(3, 3, 11, 3);
            _lueForma.Name = "_lueForma";
            _lueForma.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            _lueForma.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            _lueForma.Size = new System.Drawing.Size(260, 24);
            _lueForma.TabIndex = 1;
            _lueForma.EditValueChanged += LueForma_EditValueChanged;
            // 
            // _btnAsignar
            // 
            _btnAsignar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _btnAsignar.Name = "_btnAsignar";
            _btnAsignar.Size = new System.Drawing.Size(150, 28);
            _btnAsignar.TabIndex = 2;
            _btnAsignar.Text = "Asignar al movimiento";
            _btnAsignar.Click += Asignar_Click;
            // 
            // _btnCerrar
            // 
            _btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Right;
            _btnCerrar.Margin = new System.Windows.Forms.Padding(3, 3, 0, 3);
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new System.Drawing.Size(100, 28);
            _btnCerrar.TabIndex = 3;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += BtnCerrar_Click;
            // 
            // FrmAsignarFormaMovimientos
            // 
            AutoScroll = true;
            ClientSize = new System.Drawing.Size(860, 460);
            Controls.Add(_grid);
            Controls.Add(pieAsignar);
            Controls.Add(_lblAviso);
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
            MaximizeBox = true;
            MinimumSize = new System.Drawing.Size(700, 380);
            Name = "FrmAsignarFormaMovimientos";
            Padding = new System.Windows.Forms.Padding(12, 12, 12, 8);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Movimientos de caja sin forma de pago";
            Load += FrmAsignarFormaMovimientos_Load;
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            pieAsignar.ResumeLayout(false);
            filaForma.ResumeLayout(false);
            filaForma.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)_lueForma.Properties).EndInit();
            ResumeLayout(false);
        }
    }
}
