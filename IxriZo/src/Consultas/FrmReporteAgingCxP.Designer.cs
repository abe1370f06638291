namespace IxriZo.Consultas
{
    partial class FrmReporteAgingCxP
    {
        private System.ComponentModel.IContainer components = null;

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            _dtCorte = new DevExpress.XtraEditors.DateEdit();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            // 
            // FrmReporteAgingCxP
            // 
            this.Text = "Antigüedad de Saldos (CxP)";
            this.ClientSize = new System.Drawing.Size(920, 560);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.WindowState = System.Windows.Forms.FormWindowState.Maximized;

            // un dato central: la fecha de corte, el resto es navegar el tablero
            barra = new DevExpress.XtraEditors.PanelControl();
            barra.Dock = System.Windows.Forms.DockStyle.Top;
            barra.Height = 48;
            labelControl1 = new DevExpress.XtraEditors.LabelControl();
            labelControl1.Text = "Fecha de corte:";
            labelControl1.Location = new System.Drawing.Point(10, 15);
            labelControl1.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            labelControl1.Size = new System.Drawing.Size(90, 20);
            barra.Controls.Add(labelControl1);

            _dtCorte.Location = new System.Drawing.Point(105, 11);
            _dtCorte.Size = new System.Drawing.Size(120, 24);
            _dtCorte.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            _dtCorte.Properties.EditFormat.FormatString = "dd/MM/yyyy";

            btn = new DevExpress.XtraEditors.SimpleButton();
            btn.Text = "Consultar";
            btn.Location = new System.Drawing.Point(240, 11);
            btn.Size = new System.Drawing.Size(110, 26);
            btn.Appearance.BackColor = System.Drawing.Color.FromArgb(41, 128, 185);
            btn.Appearance.ForeColor = System.Drawing.Color.White;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;

            barra.Controls.AddRange(new System.Windows.Forms.Control[] { _dtCorte, btn });
            this.Controls.Add(barra);

            // 
            // _grid
            // 
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.MainView = _view;
            _grid.ViewCollection.Add(_view);
            // 
            // _view
            // 
            _view.GridControl = _grid;
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ShowFooter = true;

            this.Controls.Add(_grid);
            _grid.BringToFront();
        }

        #endregion
    }
}
