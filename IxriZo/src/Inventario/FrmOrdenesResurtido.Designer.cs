#nullable disable
namespace IxriZo.Inventario
{
    partial class FrmOrdenesResurtido
    {
        private System.ComponentModel.IContainer components = null;
        private DevExpress.XtraEditors.LookUpEdit _lueSurte;
        private DevExpress.XtraEditors.CheckEdit  _chkAbiertas;
        private DevExpress.XtraEditors.SimpleButton _btnConsultar;
        private DevExpress.XtraEditors.SimpleButton _btnNueva;
        private DevExpress.XtraEditors.SimpleButton _btnCerrar;

        private DevExpress.XtraGrid.GridControl      _grid;
        private DevExpress.XtraGrid.Views.Grid.GridView _view;
        private DevExpress.XtraEditors.LabelControl  _lblAviso;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            barra = new System.Windows.Forms.FlowLayoutPanel();
            lbl = new DevExpress.XtraEditors.LabelControl();
            _lueSurte = new DevExpress.XtraEditors.LookUpEdit();
            _chkAbiertas = new DevExpress.XtraEditors.CheckEdit();
            _btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            _btnNueva = new DevExpress.XtraEditors.SimpleButton();
            _btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            _grid = new DevExpress.XtraGrid.GridControl();
            _view = new DevExpress.XtraGrid.Views.Grid.GridView();
            _lblAviso = new DevExpress.XtraEditors.LabelControl();

            Text = "Órdenes de resurtido";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(1000, 520);
            MinimumSize = new System.Drawing.Size(780, 400);

            barra.Dock = System.Windows.Forms.DockStyle.Top;
            barra.AutoSize = true;
            barra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            barra.WrapContents = true;
            barra.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            barra.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);

            lbl.Text = "Almacén que surte:";
            lbl.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            lbl.Size = new System.Drawing.Size(110, 20);
            lbl.Margin = new System.Windows.Forms.Padding(2, 9, 4, 4);
            _lueSurte.Size = new System.Drawing.Size(210, 22);
            _lueSurte.Margin = new System.Windows.Forms.Padding(2, 7, 8, 4);
            _lueSurte.Properties.NullText = "(todos)";
            _chkAbiertas.Size = new System.Drawing.Size(140, 20);
            _chkAbiertas.Margin = new System.Windows.Forms.Padding(2, 8, 10, 4);
            _chkAbiertas.Properties.Caption = "Solo las abiertas";
            _chkAbiertas.EditValue = true;
            _btnConsultar.Size = new System.Drawing.Size(100, 28);
            _btnConsultar.Text = "Consultar";
            _btnNueva.Size = new System.Drawing.Size(120, 28);
            _btnNueva.Text = "Nueva orden…";
            _btnCerrar.Size = new System.Drawing.Size(120, 28);
            _btnCerrar.Text = "Cerrar orden";

            barra.Controls.AddRange(new System.Windows.Forms.Control[] {
                lbl, _lueSurte, _chkAbiertas, _btnConsultar, _btnNueva, _btnCerrar });

            _lblAviso.Dock = System.Windows.Forms.DockStyle.Bottom;
            _lblAviso.Height = 34;
            _lblAviso.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.None;
            _lblAviso.Padding = new System.Windows.Forms.Padding(10, 8, 10, 4);
            _lblAviso.Text = "Elija el almacén que surte y presione Consultar. Pedir no mueve inventario: mover es SURTIR, y eso genera el traspaso.";

            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.MainView = _view;
            _view.GridControl = _grid;
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;

            Controls.Add(_grid);
            Controls.Add(_lblAviso);
            Controls.Add(barra);
        }

        private void geb(string campo, string titulo, int ancho, string fmt = "")
        {
            var col = _view.Columns[campo];
            if (col == null) return;
            col.Caption = titulo;
            col.Width   = ancho;
            if (fmt.Length > 0)
            {
                col.DisplayFormat.FormatType   = DevExpress.Utils.FormatType.Numeric;
                col.DisplayFormat.FormatString = fmt;
                col.AppearanceCell.TextOptions.HAlignment = DevExpress.Utils.HorzAlignment.Far;
            }
        }

        private System.Windows.Forms.FlowLayoutPanel barra;
        private DevExpress.XtraEditors.LabelControl lbl;
    }
}
