using System.Windows.Forms;
using DevExpress.XtraEditors;

namespace IxriZo.Precios
{
    partial class FrmAlcanceTiendaAlmacen
    {
        private System.ComponentModel.IContainer components = null;
        private TableLayoutPanel tlpRaiz;
        private LabelControl lblInfo, lblT, lblA, lblN;
        private CheckedListBoxControl _clbTiendas, _clbAlmacenes, _clbNiveles;
        private FlowLayoutPanel flpBotones;
        private SimpleButton btnOk, btnCancel;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            tlpRaiz = new TableLayoutPanel();
            lblInfo = new LabelControl();
            lblT = new LabelControl();
            lblA = new LabelControl();
            lblN = new LabelControl();
            _clbTiendas = new CheckedListBoxControl();
            _clbAlmacenes = new CheckedListBoxControl();
            _clbNiveles = new CheckedListBoxControl();
            flpBotones = new FlowLayoutPanel();
            btnOk = new SimpleButton();
            btnCancel = new SimpleButton();
            tlpRaiz.SuspendLayout();
            flpBotones.SuspendLayout();
            SuspendLayout();
            //
            // tlpRaiz: 3 columnas (Tiendas | Almacenes | Niveles de precio) + leyenda arriba + botones abajo.
            //
            tlpRaiz.ColumnCount = 3;
            tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.33F));
            tlpRaiz.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.34F));
            tlpRaiz.RowCount = 4;
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            tlpRaiz.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tlpRaiz.Controls.Add(lblInfo, 0, 0);
            tlpRaiz.SetColumnSpan(lblInfo, 3);
            tlpRaiz.Controls.Add(lblT, 0, 1);
            tlpRaiz.Controls.Add(lblA, 1, 1);
            tlpRaiz.Controls.Add(lblN, 2, 1);
            tlpRaiz.Controls.Add(_clbTiendas, 0, 2);
            tlpRaiz.Controls.Add(_clbAlmacenes, 1, 2);
            tlpRaiz.Controls.Add(_clbNiveles, 2, 2);
            tlpRaiz.Controls.Add(flpBotones, 0, 3);
            tlpRaiz.SetColumnSpan(flpBotones, 3);
            tlpRaiz.Dock = DockStyle.Fill;
            tlpRaiz.Padding = new Padding(8);
            tlpRaiz.Name = "tlpRaiz";
            //
            // lblInfo
            //
            lblInfo.Text = "Marque dónde aplica. Si NO marca nada en una columna, aplica en TODAS de esa dimensión.";
            lblInfo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblInfo.Dock = DockStyle.Fill;
            lblInfo.Margin = new Padding(4, 4, 4, 8);
            lblInfo.Name = "lblInfo";
            lblT.Text = "Tiendas";
            lblT.Margin = new Padding(4, 0, 4, 4);
            lblT.Name = "lblT";
            lblA.Text = "Almacenes";
            lblA.Margin = new Padding(4, 0, 4, 4);
            lblA.Name = "lblA";
            lblN.Text = "Niveles de precio";
            lblN.Margin = new Padding(4, 0, 4, 4);
            lblN.Name = "lblN";
            //
            // Listas de columnas: reciben todas las celdas de su columna (Dock.Fill).
            //
            _clbTiendas.Dock = DockStyle.Fill;
            _clbTiendas.CheckOnClick = true;
            _clbTiendas.Margin = new Padding(4);
            _clbTiendas.Name = "_clbTiendas";
            _clbAlmacenes.Dock = DockStyle.Fill;
            _clbAlmacenes.CheckOnClick = true;
            _clbAlmacenes.Margin = new Padding(4);
            _clbAlmacenes.Name = "_clbAlmacenes";
            _clbNiveles.Dock = DockStyle.Fill;
            _clbNiveles.CheckOnClick = true;
            _clbNiveles.Margin = new Padding(4);
            _clbNiveles.Name = "_clbNiveles";
            //
            // flpBotones: Aceptar / Cancelar bajo las tres listas.
            //
            flpBotones.FlowDirection = FlowDirection.RightToLeft;
            flpBotones.AutoSize = true;
            flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            flpBotones.Dock = DockStyle.Fill;
            flpBotones.WrapContents = false;
            flpBotones.Margin = new Padding(0, 8, 0, 0);
            flpBotones.Controls.Add(btnCancel);
            flpBotones.Controls.Add(btnOk);
            flpBotones.Name = "flpBotones";
            //
            // btnOk / btnCancel
            //
            btnOk.Text = "Aceptar";
            btnOk.MinimumSize = new System.Drawing.Size(95, 30);
            btnOk.AutoSize = true;
            btnOk.Margin = new Padding(4);
            btnOk.DialogResult = DialogResult.OK;
            btnOk.Name = "btnOk";
            btnOk.Click += BtnOk_Click;
            btnCancel.Text = "Cancelar";
            btnCancel.MinimumSize = new System.Drawing.Size(95, 30);
            btnCancel.AutoSize = true;
            btnCancel.Margin = new Padding(4);
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Name = "btnCancel";
            //
            // Form
            //
            Text = "Alcance: tiendas, almacenes y niveles de precio";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new System.Drawing.Size(776, 420);
            AcceptButton = btnOk;
            CancelButton = btnCancel;
            Controls.Add(tlpRaiz);
            Name = "FrmAlcanceTiendaAlmacen";
            Load += FrmAlcanceTiendaAlmacen_Load;
            flpBotones.ResumeLayout(false);
            flpBotones.PerformLayout();
            tlpRaiz.ResumeLayout(false);
            tlpRaiz.PerformLayout();
            ResumeLayout(false);
        }
    }
}
