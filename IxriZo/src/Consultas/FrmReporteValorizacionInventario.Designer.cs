using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Consultas
{
    public sealed partial class FrmReporteValorizacionInventario : XtraForm
    {
        private System.ComponentModel.IContainer components = null;
        private CheckedComboBoxEdit _cboAlmacenes;
        private CheckEdit _chkConExistencia, _chkSoloDif;
        private LabelControl _lblPie;
        private GridControl _grid;
        private GridView _view;
        private FlowLayoutPanel barra;
        private LabelControl labelControl1;
        private SimpleButton btn;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._cboAlmacenes      = new CheckedComboBoxEdit();
            this._chkConExistencia  = new CheckEdit();
            this._chkSoloDif        = new CheckEdit();
            this._lblPie            = new LabelControl();
            this._grid              = new GridControl();
            this._view              = new GridView();

            Text = "Valorización de Inventario";
            ClientSize = new System.Drawing.Size(880, 560);
            StartPosition = FormStartPosition.CenterParent;
            WindowState = FormWindowState.Maximized;

            // ── Barra de filtros ─────────────────────────────────────────
            barra = new System.Windows.Forms.FlowLayoutPanel
            {
                Dock          = DockStyle.Top,
                AutoSize      = true,
                AutoSizeMode  = System.Windows.Forms.AutoSizeMode.GrowAndShrink,
                WrapContents  = true,
                Padding       = new System.Windows.Forms.Padding(10, 8, 10, 8)
            };
            labelControl1 = new LabelControl { Text = "Almacenes:", AutoSizeMode = LabelAutoSizeMode.Horizontal,
                                            Size = new System.Drawing.Size(66, 20), Margin = new System.Windows.Forms.Padding(0, 5, 4, 5) };
            barra.Controls.Add(labelControl1);
            _cboAlmacenes.Size   = new System.Drawing.Size(320, 24);
            _cboAlmacenes.Margin   = new System.Windows.Forms.Padding(0, 3, 12, 3);
            _chkConExistencia.Size       = new System.Drawing.Size(150, 22);
            _chkConExistencia.Margin     = new System.Windows.Forms.Padding(0, 4, 12, 4);
            _chkConExistencia.Properties.Caption = "Solo con existencia";
            _chkConExistencia.EditValue  = true;
            _chkSoloDif.Size    = new System.Drawing.Size(200, 22);
            _chkSoloDif.Margin  = new System.Windows.Forms.Padding(0, 4, 12, 4);
            _chkSoloDif.Properties.Caption = "Solo donde cambió el costo";
            btn = new SimpleButton();
            btn.Text = "Consultar";
            btn.Size   = new System.Drawing.Size(110, 26);
            btn.Margin = new System.Windows.Forms.Padding(0, 2, 0, 2);
            btn.Appearance.BackColor = System.Drawing.Color.FromArgb(41, 128, 185);
            btn.Appearance.ForeColor = System.Drawing.Color.White;
            btn.Appearance.Options.UseBackColor = true;
            btn.Appearance.Options.UseForeColor = true;
            barra.Controls.Add(this._cboAlmacenes);
            barra.Controls.Add(this._chkConExistencia);
            barra.Controls.Add(btn);
            barra.Controls.Add(this._chkSoloDif);
            Controls.Add(barra);

            // ── Pie ──────────────────────────────────────────────────────
            _lblPie.Dock = DockStyle.Bottom;
            _lblPie.AutoSizeMode   = DevExpress.XtraEditors.LabelAutoSizeMode.Horizontal;
            _lblPie.Height      = 38;
            _lblPie.Padding      = new System.Windows.Forms.Padding(8, 4, 8, 4);
            _lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            Controls.Add(_lblPie);

            // ── Grid ─────────────────────────────────────────────────────
            this._grid.Dock = DockStyle.Fill;
            this._grid.MainView = this._view;
            this._grid.ViewCollection.Add(this._view);
            this._view.GridControl = this._grid;
            this._view.OptionsBehavior.Editable = false;
            this._view.OptionsView.ShowGroupPanel = true;
            this._view.OptionsView.ShowFooter     = true;
            Controls.Add(_grid);
            _grid.BringToFront();
        }
    }
}
