using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Contabilidad
{
    partial class FrmPolizasBorrador
    {
        private System.ComponentModel.IContainer components = null;

        private BandaContable _banda;
        private System.Windows.Forms.FlowLayoutPanel _piezaDesde, _piezaHasta;
        private LabelControl _lblDesde, _lblHasta;
        private DateEdit _dtDesde, _dtHasta;
        private SimpleButton _btnConsultar, _btnAprobar, _btnDescartar, _btnImprimir;

        private SplitContainerControl _split;
        private GridControl _grid, _gridDet;
        private GridView _vista, _vistaDet;
        private PanelControl _pie;
        private LabelControl _lblEstado;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null)) components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            _banda = new BandaContable();
            _piezaDesde = new System.Windows.Forms.FlowLayoutPanel();
            _lblDesde = new DevExpress.XtraEditors.LabelControl();
            _dtDesde = new DevExpress.XtraEditors.DateEdit();
            _piezaHasta = new System.Windows.Forms.FlowLayoutPanel();
            _lblHasta = new DevExpress.XtraEditors.LabelControl();
            _dtHasta = new DevExpress.XtraEditors.DateEdit();
            _btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            _btnAprobar = new DevExpress.XtraEditors.SimpleButton();
            _btnDescartar = new DevExpress.XtraEditors.SimpleButton();
            _btnImprimir = new DevExpress.XtraEditors.SimpleButton();

            _split = new DevExpress.XtraEditors.SplitContainerControl();
            _grid = new DevExpress.XtraGrid.GridControl();
            _vista = new DevExpress.XtraGrid.Views.Grid.GridView();
            _gridDet = new DevExpress.XtraGrid.GridControl();
            _vistaDet = new DevExpress.XtraGrid.Views.Grid.GridView();
            _pie = new DevExpress.XtraEditors.PanelControl();
            _lblEstado = new DevExpress.XtraEditors.LabelControl();

            _piezaDesde.SuspendLayout();
            _piezaHasta.SuspendLayout();
            _banda.SuspendLayout();
            _pie.SuspendLayout();
            SuspendLayout();

            // ─────────── Banda contable ───────────
            _piezaDesde.AutoSize = true;
            _piezaDesde.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _piezaDesde.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            _piezaDesde.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
            _piezaDesde.WrapContents = false;
            _piezaDesde.Controls.Add(_lblDesde);
            _piezaDesde.Controls.Add(_dtDesde);
            _lblDesde.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
            _lblDesde.Name = "_lblDesde";
            _lblDesde.Text = "Desde:";
            _dtDesde.Name = "_dtDesde";
            _dtDesde.Size = new System.Drawing.Size(110, 20);
            _dtDesde.TabIndex = 0;

            _piezaHasta.AutoSize = true;
            _piezaHasta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _piezaHasta.FlowDirection = System.Windows.Forms.FlowDirection.LeftToRight;
            _piezaHasta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 0);
            _piezaHasta.WrapContents = false;
            _piezaHasta.Controls.Add(_lblHasta);
            _piezaHasta.Controls.Add(_dtHasta);
            _lblHasta.Margin = new System.Windows.Forms.Padding(0, 6, 4, 0);
            _lblHasta.Name = "_lblHasta";
            _lblHasta.Text = "Hasta:";
            _dtHasta.Name = "_dtHasta";
            _dtHasta.Size = new System.Drawing.Size(110, 20);
            _dtHasta.TabIndex = 1;

            _btnConsultar.Name = "_btnConsultar";
            _btnConsultar.Size = new System.Drawing.Size(100, 26);
            _btnConsultar.TabIndex = 2;
            _btnConsultar.Text = "Consultar";
            _btnConsultar.Click += BtnConsultar_Click;

            _btnAprobar.Name = "_btnAprobar";
            _btnAprobar.Size = new System.Drawing.Size(150, 26);
            _btnAprobar.TabIndex = 3;
            _btnAprobar.Text = "Aprobar y contabilizar";
            _btnAprobar.Click += BtnAprobar_Click;

            _btnDescartar.Name = "_btnDescartar";
            _btnDescartar.Size = new System.Drawing.Size(100, 26);
            _btnDescartar.TabIndex = 4;
            _btnDescartar.Text = "Descartar";
            _btnDescartar.Click += BtnDescartar_Click;

            _btnImprimir.Name = "_btnImprimir";
            _btnImprimir.Size = new System.Drawing.Size(100, 26);
            _btnImprimir.TabIndex = 5;
            _btnImprimir.Text = "Imprimir";
            _btnImprimir.Click += BtnImprimir_Click;

            _banda.Controls.Add(_piezaDesde);
            _banda.Controls.Add(_piezaHasta);
            _banda.Controls.Add(_btnConsultar);
            _banda.Controls.Add(_btnAprobar);
            _banda.Controls.Add(_btnDescartar);
            _banda.Controls.Add(_btnImprimir);
            _banda.Name = "_banda";
            _banda.TabIndex = 0;

            // ─────────── Documentos y su detalle ───────────
            _split.Dock = System.Windows.Forms.DockStyle.Fill;
            _split.Horizontal = false;
            _split.Name = "_split";
            _split.SplitterPosition = 300;
            _split.TabIndex = 1;
            // Panel1: documentos preliminares · Panel2: renglones del documento seleccionado.
            _split.Panel1.Controls.Add(_grid);
            _split.Panel1.Text = "Documentos preliminares";
            _split.Panel2.Controls.Add(_gridDet);
            _split.Panel2.Text = "Renglones del documento seleccionado";

            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.MainView = _vista;
            _grid.Name = "_grid";
            _grid.TabIndex = 0;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vista });
            _vista.GridControl = _grid;
            _vista.Name = "_vista";
            _vista.OptionsBehavior.Editable = false;
            _vista.OptionsView.ShowGroupPanel = false;
            _vista.OptionsView.ShowFooter = true;
            _vista.FocusedRowChanged += Vista_FocusedRowChanged;

            _gridDet.Dock = System.Windows.Forms.DockStyle.Fill;
            _gridDet.MainView = _vistaDet;
            _gridDet.Name = "_gridDet";
            _gridDet.TabIndex = 0;
            _gridDet.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _vistaDet });
            _vistaDet.GridControl = _gridDet;
            _vistaDet.Name = "_vistaDet";
            _vistaDet.OptionsBehavior.Editable = false;
            _vistaDet.OptionsView.ShowGroupPanel = false;
            _vistaDet.OptionsView.ShowFooter = true;

            // ─────────── Pie de estado ───────────
            _pie.Dock = System.Windows.Forms.DockStyle.Bottom;
            _pie.Name = "_pie";
            _pie.Size = new System.Drawing.Size(1000, 52);
            _pie.TabIndex = 2;
            _pie.Controls.Add(_lblEstado);
            _lblEstado.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblEstado.Name = "_lblEstado";
            _lblEstado.Padding = new System.Windows.Forms.Padding(8, 4, 8, 4);
            _lblEstado.Text = "";

            // ─────────── Formulario ───────────
            ClientSize = new System.Drawing.Size(1000, 560);
            Controls.Add(_split);
            Controls.Add(_pie);
            Controls.Add(_banda);
            MinimumSize = new System.Drawing.Size(640, 400);
            Name = "FrmPolizasBorrador";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Documentos preliminares (pólizas en borrador)";
            Load += FrmPolizasBorrador_Load;

            _piezaDesde.ResumeLayout(false);
            _piezaHasta.ResumeLayout(false);
            _banda.ResumeLayout(false);
            _pie.ResumeLayout(false);
            ResumeLayout(false);
        }
    }
}
