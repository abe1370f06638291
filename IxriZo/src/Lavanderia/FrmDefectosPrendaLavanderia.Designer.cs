using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Lavanderia
{
    partial class FrmDefectosPrendaLavanderia
    {
        private System.ComponentModel.IContainer? components = null;
        private LabelControl _lblAviso = null!;
        private GridControl _grid = null!;
        private GridView _view = null!;
        private TableLayoutPanel _pie = null!;
        private SimpleButton _btnQuitar = null!;
        private SimpleButton _btnCancelar = null!;
        private SimpleButton _btnAceptar = null!;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _lblAviso = new LabelControl();
            _grid = new GridControl();
            _view = new GridView();
            _pie = new TableLayoutPanel();
            _btnQuitar = new SimpleButton();
            _btnCancelar = new SimpleButton();
            _btnAceptar = new SimpleButton();

            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            _pie.SuspendLayout();
            SuspendLayout();

            // _lblAviso
            _lblAviso.AutoSizeMode = LabelAutoSizeMode.None;
            _lblAviso.Dock = DockStyle.Top;
            _lblAviso.Location = new System.Drawing.Point(0, 0);
            _lblAviso.Name = "_lblAviso";
            _lblAviso.Padding = new Padding(12, 10, 0, 0);
            _lblAviso.Size = new System.Drawing.Size(720, 40);
            _lblAviso.TabIndex = 2;
            _lblAviso.Text = "Lo que la prenda YA TRAÍA. Se imprime en el recibo del cliente: es lo único que sostiene la conversación\ncuando vuelva diciendo «así no me lo entregué».";

            // _grid
            _grid.Dock = DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(0, 40);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(720, 334);
            _grid.TabIndex = 0;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });

            // _view
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsView.NewItemRowPosition = NewItemRowPosition.Bottom;
            _view.OptionsView.ShowGroupPanel = false;

            // _pie
            _pie.ColumnCount = 4;
            _pie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 148F));
            _pie.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            _pie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 108F));
            _pie.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 136F));
            _pie.Controls.Add(_btnQuitar, 0, 0);
            _pie.Controls.Add(_btnAceptar, 2, 0);
            _pie.Controls.Add(_btnCancelar, 3, 0);
            _pie.Dock = DockStyle.Bottom;
            _pie.Location = new System.Drawing.Point(0, 374);
            _pie.Name = "_pie";
            _pie.Padding = new Padding(9, 0, 0, 0);
            _pie.RowCount = 1;
            _pie.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            _pie.Size = new System.Drawing.Size(720, 46);
            _pie.TabIndex = 1;

            // _btnQuitar
            _btnQuitar.Anchor = AnchorStyles.Left;
            _btnQuitar.Name = "_btnQuitar";
            _btnQuitar.Size = new System.Drawing.Size(130, 26);
            _btnQuitar.TabIndex = 0;
            _btnQuitar.Text = "Quitar renglón";
            _btnQuitar.Click += BtnQuitar_Click;

            // _btnAceptar
            _btnAceptar.Anchor = AnchorStyles.Left;
            _btnAceptar.Name = "_btnAceptar";
            _btnAceptar.Size = new System.Drawing.Size(100, 26);
            _btnAceptar.TabIndex = 1;
            _btnAceptar.Text = "Aceptar";
            _btnAceptar.Click += BtnAceptar_Click;

            // _btnCancelar
            _btnCancelar.Anchor = AnchorStyles.Left;
            _btnCancelar.DialogResult = DialogResult.Cancel;
            _btnCancelar.Name = "_btnCancelar";
            _btnCancelar.Size = new System.Drawing.Size(100, 26);
            _btnCancelar.TabIndex = 2;
            _btnCancelar.Text = "Cancelar";

            // Form
            CancelButton = _btnCancelar;
            ClientSize = new System.Drawing.Size(720, 420);
            Controls.Add(_grid);
            Controls.Add(_pie);
            Controls.Add(_lblAviso);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "FrmDefectosPrendaLavanderia";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Estado de las prendas al recibir";
            Load += FrmDefectosPrendaLavanderia_Load;

            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            _pie.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
