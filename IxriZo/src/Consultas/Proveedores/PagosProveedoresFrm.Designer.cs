using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Consultas.Proveedores
{
    partial class PagosProveedoresFrm
    {
        private System.ComponentModel.IContainer components = null;
        private GridControl _grid;
        private GridView _view;
        private SimpleButton _btnPagos;
        private SimpleButton _btnCerrar;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _grid = new GridControl();
            _view = new GridView();
            _btnPagos = new SimpleButton();
            _btnCerrar = new SimpleButton();

            Text = "Pagos";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(860, 520);

            _grid.Location = new System.Drawing.Point(12, 12);
            _grid.Size = new System.Drawing.Size(836, 450);
            _grid.MainView = _view;
            _grid.ViewCollection.Add(_view);
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = true;

            _btnPagos.Text = "Abrir Pagos";
            _btnPagos.Location = new System.Drawing.Point(12, 474);
            _btnPagos.Size = new System.Drawing.Size(130, 32);

            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Location = new System.Drawing.Point(748, 474);
            _btnCerrar.Size = new System.Drawing.Size(100, 32);

            Controls.Add(_grid);
            Controls.Add(_btnPagos);
            Controls.Add(_btnCerrar);
        }
    }
}
