namespace IxriZo.Consultas
{
    partial class FrmReporteAgingCxC
    {
        private System.ComponentModel.IContainer components = null;


        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            barra = new DevExpress.XtraEditors.PanelControl();
            labelControl1 = new DevExpress.XtraEditors.LabelControl();
            _dtCorte = new DevExpress.XtraEditors.DateEdit();
            btn = new DevExpress.XtraEditors.SimpleButton();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            Text = "Antigüedad de Saldos (CxC)";
            ClientSize = new System.Drawing.Size(880, 560);
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            WindowState = System.Windows.Forms.FormWindowState.Maximized;

            // barra
            barra.Dock = System.Windows.Forms.DockStyle.Top;
            barra.Height = 48;

            // labelControl1
            labelControl1.Text = "Fecha de corte:";
            labelControl1.Location = new System.Drawing.Point(10, 15);
            labelControl1.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            labelControl1.Size = new System.Drawing.Size(90, 20);
            barra.Controls.Add(labelControl1);

            // _dtCorte
            _dtCorte.Location = new System.Drawing.Point(105, 11);
            _dtCorte.Size = new System.Drawing.Size(120, 24);
            _dtCorte.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            _dtCorte.Properties.EditFormat.FormatString = "dd/MM/yyyy";

            // btn
            btn.Text = "Consultar";
            btn.Location = new System.Drawing.Point(240, 11);
            btn.Size = new System.Drawing.Size(110, 26);
            btn.Appearance.BackColor = System.Drawing.Color.FromArgb(41, 128, 185);
            btn.Appearance.ForeColor = System.Drawing.Color.White;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            barra.Controls.Add(_dtCorte);
            barra.Controls.Add(btn);
            Controls.Add(barra);

            // _grid
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.MainView = _view;
            _grid.ViewCollection.Add(_view);
            _view.GridControl = _grid;
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.OptionsView.ShowFooter = true;
            Controls.Add(_grid);
            _grid.BringToFront();
        }
        #endregion
    }
}
