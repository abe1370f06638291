using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Lavanderia
{
    public sealed partial class FrmAnticiposLavanderia
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer? components = null;

        private GridControl _grid = null!;
        private GridView _view = null!;

        private FlowLayoutPanel _flpBarra = null!;
        private SimpleButton _btnCancelarAnticipo = null!;
        private LabelControl _lblAyuda = null!;

        private TableLayoutPanel _pie = null!;
        private LabelControl _lblResumen = null!;
        private SimpleButton _btnCerrar = null!;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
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
            _grid = new GridControl();
            _view = new GridView();
            _flpBarra = new FlowLayoutPanel();
            _btnCancelarAnticipo = new SimpleButton();
            _lblAyuda = new LabelControl();
            _pie = new TableLayoutPanel();
            _lblResumen = new LabelControl();
            _btnCerrar = new SimpleButton();
            ((System.ComponentModel.ISupportInitialize)_grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)_view).BeginInit();
            _flpBarra.SuspendLayout();
            _pie.SuspendLayout();
            SuspendLayout();
            //
            // _grid
            //
            _grid.Dock = System.Windows.Forms.DockStyle.Fill;
            _grid.Location = new System.Drawing.Point(0, 39);
            _grid.MainView = _view;
            _grid.Name = "_grid";
            _grid.Size = new System.Drawing.Size(760, 295);
            _grid.TabIndex = 1;
            _grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { _view });
            //
            // _view
            //
            _view.GridControl = _grid;
            _view.Name = "_view";
            _view.OptionsBehavior.Editable = false;
            _view.OptionsView.ShowGroupPanel = false;
            _view.RowStyle += new RowStyleEventHandler(View_RowStyle);
            //
            // _flpBarra
            //
            _flpBarra.AutoSize = true;
            _flpBarra.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            _flpBarra.Controls.Add(_btnCancelarAnticipo);
            _flpBarra.Controls.Add(_lblAyuda);
            _flpBarra.Dock = System.Windows.Forms.DockStyle.Top;
            _flpBarra.Location = new System.Drawing.Point(0, 0);
            _flpBarra.Name = "_flpBarra";
            _flpBarra.Padding = new System.Windows.Forms.Padding(7, 5, 7, 3);
            _flpBarra.Size = new System.Drawing.Size(760, 39);
            _flpBarra.TabIndex = 0;
            //
            // _btnCancelarAnticipo
            //
            _btnCancelarAnticipo.Name = "_btnCancelarAnticipo";
            _btnCancelarAnticipo.Size = new System.Drawing.Size(150, 27);
            _btnCancelarAnticipo.TabIndex = 0;
            _btnCancelarAnticipo.Text = "Cancelar anticipo";
            _btnCancelarAnticipo.Click += new System.EventHandler(BtnCancelarAnticipo_Click);
            //
            // _lblAyuda
            //
            _lblAyuda.Appearance.Options.UseTextOptions = true;
            _lblAyuda.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            _lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblAyuda.Margin = new System.Windows.Forms.Padding(9, 9, 3, 3);
            _lblAyuda.Name = "_lblAyuda";
            _lblAyuda.Size = new System.Drawing.Size(560, 20);
            _lblAyuda.TabIndex = 1;
            _lblAyuda.Text = "Cancelar devuelve el dinero: sale un retiro de caja por el mismo importe.";
            //
            // _pie
            //
            _pie.ColumnCount = 2;
            _pie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _pie.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 112F));
            _pie.Controls.Add(_lblResumen, 0, 0);
            _pie.Controls.Add(_btnCerrar, 1, 0);
            _pie.Dock = System.Windows.Forms.DockStyle.Bottom;
            _pie.Location = new System.Drawing.Point(0, 334);
            _pie.Name = "_pie";
            _pie.RowCount = 1;
            _pie.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            _pie.Size = new System.Drawing.Size(760, 46);
            _pie.TabIndex = 2;
            //
            // _lblResumen
            //
            _lblResumen.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            _lblResumen.Dock = System.Windows.Forms.DockStyle.Fill;
            _lblResumen.Name = "_lblResumen";
            _lblResumen.Padding = new System.Windows.Forms.Padding(9, 0, 6, 0);
            _lblResumen.Size = new System.Drawing.Size(642, 40);
            _lblResumen.TabIndex = 1;
            //
            // _btnCerrar
            //
            _btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Left;
            _btnCerrar.Name = "_btnCerrar";
            _btnCerrar.Size = new System.Drawing.Size(90, 27);
            _btnCerrar.TabIndex = 0;
            _btnCerrar.Text = "Cerrar";
            _btnCerrar.Click += new System.EventHandler(BtnCerrar_Click);
            //
            // FrmAnticiposLavanderia
            //
            ClientSize = new System.Drawing.Size(760, 380);
            Controls.Add(_grid);
            Controls.Add(_pie);
            Controls.Add(_flpBarra);
            Name = "FrmAnticiposLavanderia";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            Text = "Anticipos de la orden";
            Load += new System.EventHandler(FrmAnticiposLavanderia_Load);
            ((System.ComponentModel.ISupportInitialize)_grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)_view).EndInit();
            _flpBarra.ResumeLayout(false);
            _pie.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }

        #endregion
    }
}
