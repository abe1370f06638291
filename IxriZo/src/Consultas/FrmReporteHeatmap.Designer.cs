#nullable enable
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Consultas
{
    public sealed partial class FrmReporteHeatmap
    {
        private IContainer components = null!;
        private FlowLayoutPanel flpFiltros = null!;
        private TableLayoutPanel tlpDesde = null!;
        private LabelControl lblDesde = null!;
        private DateEdit dtDesde = null!;
        private TableLayoutPanel tlpHasta = null!;
        private LabelControl lblHasta = null!;
        private DateEdit dtHasta = null!;
        private TableLayoutPanel tlpMedida = null!;
        private LabelControl lblMedida = null!;
        private ComboBoxEdit cboMedida = null!;
        private TableLayoutPanel tlpTiendas = null!;
        private LabelControl lblTiendas = null!;
        private CheckedComboBoxEdit cboTiendas = null!;
        private TableLayoutPanel tlpCajas = null!;
        private LabelControl lblCajas = null!;
        private CheckedComboBoxEdit cboCajas = null!;
        private SimpleButton btnConsultar = null!;
        private LabelControl lblEstado = null!;
        private GridControl grid = null!;
        private GridView view = null!;

        // Días de la semana en orden "Lun a Dom".
        private static readonly string[] Dias =
            { "Lun", "Mar", "Mié", "Jue", "Vie", "Sáb", "Dom" };

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.flpFiltros = new FlowLayoutPanel();
            this.tlpDesde = new TableLayoutPanel();
            this.lblDesde = new LabelControl();
            this.dtDesde = new DateEdit();
            this.tlpHasta = new TableLayoutPanel();
            this.lblHasta = new LabelControl();
            this.dtHasta = new DateEdit();
            this.tlpMedida = new TableLayoutPanel();
            this.lblMedida = new LabelControl();
            this.cboMedida = new ComboBoxEdit();
            this.tlpTiendas = new TableLayoutPanel();
            this.lblTiendas = new LabelControl();
            this.cboTiendas = new CheckedComboBoxEdit();
            this.tlpCajas = new TableLayoutPanel();
            this.lblCajas = new LabelControl();
            this.cboCajas = new CheckedComboBoxEdit();
            this.btnConsultar = new SimpleButton();
            this.lblEstado = new LabelControl();
            this.grid = new GridControl();
            this.view = new GridView();
            this.flpFiltros.SuspendLayout();
            this.tlpDesde.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.dtDesde.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.dtDesde.Properties).BeginInit();
            this.tlpHasta.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.dtHasta.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.dtHasta.Properties).BeginInit();
            this.tlpMedida.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.cboMedida.Properties).BeginInit();
            this.tlpTiendas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.cboTiendas.Properties).BeginInit();
            this.tlpCajas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)this.cboCajas.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.grid).BeginInit();
            ((System.ComponentModel.ISupportInitialize)this.view).BeginInit();
            this.SuspendLayout();
            //
            // flpFiltros — barra de arriba: cada filtro es un grupo de
            // etiqueta + control dentro de un TableLayoutPanel de una fila,
            // para que el texto siempre quede A LA IZQUIERDA del combo o del
            // selector sin importar cuánto mida. El FlowLayoutPanel solo
            // reparte esos grupos a lo ancho (sangría de 8).
            //
            this.flpFiltros.AutoSize = true;
            this.flpFiltros.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flpFiltros.Controls.Add(this.tlpDesde);
            this.flpFiltros.Controls.Add(this.tlpHasta);
            this.flpFiltros.Controls.Add(this.tlpMedida);
            this.flpFiltros.Controls.Add(this.tlpTiendas);
            this.flpFiltros.Controls.Add(this.tlpCajas);
            this.flpFiltros.Controls.Add(this.btnConsultar);
            this.flpFiltros.Dock = DockStyle.Top;
            this.flpFiltros.Name = "flpFiltros";
            this.flpFiltros.Padding = new Padding(8, 6, 8, 4);
            this.flpFiltros.TabIndex = 0;
            //
            // tlpDesde/lblDesde/dtDesde — «Desde».
            //
            this.tlpDesde.Anchor = AnchorStyles.Left;
            this.tlpDesde.AutoSize = true;
            this.tlpDesde.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tlpDesde.ColumnCount = 2;
            this.tlpDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpDesde.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpDesde.Controls.Add(this.lblDesde, 0, 0);
            this.tlpDesde.Controls.Add(this.dtDesde, 1, 0);
            this.tlpDesde.Margin = new Padding(0, 3, 12, 3);
            this.tlpDesde.Name = "tlpDesde";
            this.tlpDesde.RowCount = 1;
            this.tlpDesde.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpDesde.TabIndex = 0;
            this.lblDesde.Anchor = AnchorStyles.Left;
            this.lblDesde.Margin = new Padding(0, 3, 6, 3);
            this.lblDesde.Name = "lblDesde";
            this.lblDesde.TabIndex = 0;
            this.lblDesde.Text = "Desde:";
            this.dtDesde.Anchor = AnchorStyles.Left;
            this.dtDesde.EditValue = null;
            this.dtDesde.Margin = new Padding(0, 3, 0, 3);
            this.dtDesde.Name = "dtDesde";
            this.dtDesde.Properties.Buttons.AddRange(
                new DevExpress.XtraEditors.Controls.EditorButton[] {
                    new DevExpress.XtraEditors.Controls.EditorButton(
                        DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtDesde.Properties.CalendarTimeProperties.Buttons.AddRange(
                new DevExpress.XtraEditors.Controls.EditorButton[] {
                    new DevExpress.XtraEditors.Controls.EditorButton()});
            this.dtDesde.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtDesde.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtDesde.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtDesde.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtDesde.Size = new Size(115, 24);
            this.dtDesde.TabIndex = 1;
            //
            // tlpHasta/lblHasta/dtHasta — «Hasta».
            //
            this.tlpHasta.Anchor = AnchorStyles.Left;
            this.tlpHasta.AutoSize = true;
            this.tlpHasta.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tlpHasta.ColumnCount = 2;
            this.tlpHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpHasta.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpHasta.Controls.Add(this.lblHasta, 0, 0);
            this.tlpHasta.Controls.Add(this.dtHasta, 1, 0);
            this.tlpHasta.Margin = new Padding(0, 3, 12, 3);
            this.tlpHasta.Name = "tlpHasta";
            this.tlpHasta.RowCount = 1;
            this.tlpHasta.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpHasta.TabIndex = 1;
            this.lblHasta.Anchor = AnchorStyles.Left;
            this.lblHasta.Margin = new Padding(0, 3, 6, 3);
            this.lblHasta.Name = "lblHasta";
            this.lblHasta.TabIndex = 0;
            this.lblHasta.Text = "Hasta:";
            this.dtHasta.Anchor = AnchorStyles.Left;
            this.dtHasta.EditValue = null;
            this.dtHasta.Margin = new Padding(0, 3, 0, 3);
            this.dtHasta.Name = "dtHasta";
            this.dtHasta.Properties.Buttons.AddRange(
                new DevExpress.XtraEditors.Controls.EditorButton[] {
                    new DevExpress.XtraEditors.Controls.EditorButton(
                        DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dtHasta.Properties.CalendarTimeProperties.Buttons.AddRange(
                new DevExpress.XtraEditors.Controls.EditorButton[] {
                    new DevExpress.XtraEditors.Controls.EditorButton()});
            this.dtHasta.Properties.DisplayFormat.FormatString = "dd/MM/yyyy";
            this.dtHasta.Properties.DisplayFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtHasta.Properties.EditFormat.FormatString = "dd/MM/yyyy";
            this.dtHasta.Properties.EditFormat.FormatType = DevExpress.Utils.FormatType.DateTime;
            this.dtHasta.Size = new Size(115, 24);
            this.dtHasta.TabIndex = 1;
            //
            // tlpMedida/lblMedida/cboMedida — «Medida».
            //
            this.tlpMedida.Anchor = AnchorStyles.Left;
            this.tlpMedida.AutoSize = true;
            this.tlpMedida.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tlpMedida.ColumnCount = 2;
            this.tlpMedida.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpMedida.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpMedida.Controls.Add(this.lblMedida, 0, 0);
            this.tlpMedida.Controls.Add(this.cboMedida, 1, 0);
            this.tlpMedida.Margin = new Padding(0, 3, 12, 3);
            this.tlpMedida.Name = "tlpMedida";
            this.tlpMedida.RowCount = 1;
            this.tlpMedida.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpMedida.TabIndex = 2;
            this.lblMedida.Anchor = AnchorStyles.Left;
            this.lblMedida.Margin = new Padding(0, 3, 6, 3);
            this.lblMedida.Name = "lblMedida";
            this.lblMedida.TabIndex = 0;
            this.lblMedida.Text = "Medida:";
            this.cboMedida.Anchor = AnchorStyles.Left;
            this.cboMedida.EditValue = "Importe";
            this.cboMedida.Margin = new Padding(0, 3, 0, 3);
            this.cboMedida.Name = "cboMedida";
            this.cboMedida.Properties.Buttons.AddRange(
                new DevExpress.XtraEditors.Controls.EditorButton[] {
                    new DevExpress.XtraEditors.Controls.EditorButton(
                        DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboMedida.Properties.Items.AddRange(new object[] {
                "Importe",
                "Tickets"});
            this.cboMedida.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cboMedida.Size = new Size(140, 24);
            this.cboMedida.TabIndex = 1;
            //
            // tlpTiendas/lblTiendas/cboTiendas — «Tiendas».
            //
            this.tlpTiendas.Anchor = AnchorStyles.Left;
            this.tlpTiendas.AutoSize = true;
            this.tlpTiendas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tlpTiendas.ColumnCount = 2;
            this.tlpTiendas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpTiendas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpTiendas.Controls.Add(this.lblTiendas, 0, 0);
            this.tlpTiendas.Controls.Add(this.cboTiendas, 1, 0);
            this.tlpTiendas.Margin = new Padding(0, 3, 12, 3);
            this.tlpTiendas.Name = "tlpTiendas";
            this.tlpTiendas.RowCount = 1;
            this.tlpTiendas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpTiendas.TabIndex = 3;
            this.lblTiendas.Anchor = AnchorStyles.Left;
            this.lblTiendas.Margin = new Padding(0, 3, 6, 3);
            this.lblTiendas.Name = "lblTiendas";
            this.lblTiendas.TabIndex = 0;
            this.lblTiendas.Text = "Tiendas:";
            this.cboTiendas.Anchor = AnchorStyles.Left;
            this.cboTiendas.Margin = new Padding(0, 3, 0, 3);
            this.cboTiendas.Name = "cboTiendas";
            this.cboTiendas.Properties.Buttons.AddRange(
                new DevExpress.XtraEditors.Controls.EditorButton[] {
                    new DevExpress.XtraEditors.Controls.EditorButton(
                        DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboTiendas.Size = new Size(290, 24);
            this.cboTiendas.TabIndex = 1;
            this.cboTiendas.EditValueChanged += new EventHandler(this.cboTiendas_EditValueChanged);
            //
            // tlpCajas/lblCajas/cboCajas — «Cajas».
            //
            this.tlpCajas.Anchor = AnchorStyles.Left;
            this.tlpCajas.AutoSize = true;
            this.tlpCajas.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.tlpCajas.ColumnCount = 2;
            this.tlpCajas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpCajas.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            this.tlpCajas.Controls.Add(this.lblCajas, 0, 0);
            this.tlpCajas.Controls.Add(this.cboCajas, 1, 0);
            this.tlpCajas.Margin = new Padding(0, 3, 12, 3);
            this.tlpCajas.Name = "tlpCajas";
            this.tlpCajas.RowCount = 1;
            this.tlpCajas.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            this.tlpCajas.TabIndex = 4;
            this.lblCajas.Anchor = AnchorStyles.Left;
            this.lblCajas.Margin = new Padding(0, 3, 6, 3);
            this.lblCajas.Name = "lblCajas";
            this.lblCajas.TabIndex = 0;
            this.lblCajas.Text = "Cajas:";
            this.cboCajas.Anchor = AnchorStyles.Left;
            this.cboCajas.Margin = new Padding(0, 3, 0, 3);
            this.cboCajas.Name = "cboCajas";
            this.cboCajas.Properties.Buttons.AddRange(
                new DevExpress.XtraEditors.Controls.EditorButton[] {
                    new DevExpress.XtraEditors.Controls.EditorButton(
                        DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboCajas.Size = new Size(260, 24);
            this.cboCajas.TabIndex = 1;
            //
            // btnConsultar — se queda en la barra de arriba, pegado al final.
            //
            this.btnConsultar.Anchor = AnchorStyles.Left;
            this.btnConsultar.Margin = new Padding(0, 3, 12, 3);
            this.btnConsultar.Name = "btnConsultar";
            this.btnConsultar.Size = new Size(110, 28);
            this.btnConsultar.TabIndex = 5;
            this.btnConsultar.Text = "Consultar";
            this.btnConsultar.Click += new EventHandler(this.btnConsultar_Click);
            //
            // lblEstado — franja de estado de abajo: muestra de qué va el
            // resultado.
            //
            this.lblEstado.Appearance.Options.UseTextOptions = true;
            this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            this.lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this.lblEstado.Dock = DockStyle.Bottom;
            this.lblEstado.Name = "lblEstado";
            this.lblEstado.Padding = new Padding(10, 5, 10, 5);
            this.lblEstado.TabIndex = 2;
            this.lblEstado.Text = "Elija el periodo y presione Consultar.";
            //
            // grid — la cuadrícula: una fila por hora y un cuadro por día.
            //
            this.grid.Dock = DockStyle.Fill;
            this.grid.MainView = this.view;
            this.grid.Name = "grid";
            this.grid.TabIndex = 1;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
                this.view});
            // Cuadrícula de doble entrada de sólo lectura: son filas por hora
            // armadas por la consulta, no un rango editable.
            this.view.GridControl = this.grid;
            this.view.Name = "view";
            this.view.OptionsBehavior.Editable = false;
            this.view.OptionsView.ShowGroupPanel = false;
            this.view.RowCellStyle += new RowCellStyleEventHandler(this.view_RowCellStyle);
            //
            // FrmReporteHeatmap
            //
            this.ClientSize = new Size(760, 620);
            // El grid (Fill) va PRIMERO: el acople se resuelve en orden
            // inverso de la colección, así que las franjas de los bordes se
            // acomodan antes y el grid ocupa lo que queda.
            this.Controls.Add(this.grid);
            this.Controls.Add(this.flpFiltros);
            this.Controls.Add(this.lblEstado);
            this.Name = "FrmReporteHeatmap";
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Horas y días de más venta";
            this.WindowState = FormWindowState.Maximized;
            this.Load += new EventHandler(this.FrmReporteHeatmap_Load);
            this.flpFiltros.ResumeLayout(false);
            this.flpFiltros.PerformLayout();
            this.tlpDesde.ResumeLayout(false);
            this.tlpDesde.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.dtDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.dtDesde.Properties).EndInit();
            this.tlpHasta.ResumeLayout(false);
            this.tlpHasta.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.dtHasta.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.dtHasta.Properties).EndInit();
            this.tlpMedida.ResumeLayout(false);
            this.tlpMedida.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.cboMedida.Properties).EndInit();
            this.tlpTiendas.ResumeLayout(false);
            this.tlpTiendas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.cboTiendas.Properties).EndInit();
            this.tlpCajas.ResumeLayout(false);
            this.tlpCajas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)this.cboCajas.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.grid).EndInit();
            ((System.ComponentModel.ISupportInitialize)this.view).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
