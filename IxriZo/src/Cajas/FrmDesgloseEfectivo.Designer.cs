using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Cajas {
    partial class FrmDesgloseEfectivo {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tlpRaiz;
        private GridControl gridDenominaciones;
        private GridView viewDenominaciones;
        private GridColumn colDenominacion;
        private GridColumn colCantidad;
        private GridColumn colImporte;
        private LabelControl lblTotal;
        private SimpleButton btnAceptar;
        private SimpleButton btnCancelar;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            this.tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
            this.gridDenominaciones = new GridControl();
            this.viewDenominaciones = new GridView();
            this.colDenominacion = new GridColumn();
            this.colCantidad = new GridColumn();
            this.colImporte = new GridColumn();
            this.lblTotal = new LabelControl();
            this.btnAceptar = new SimpleButton();
            this.btnCancelar = new SimpleButton();

            this.tlpRaiz.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridDenominaciones)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewDenominaciones)).BeginInit();
            this.SuspendLayout();

            this.tlpRaiz.ColumnCount = 3;
            this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 100F));
            this.tlpRaiz.Controls.Add(this.gridDenominaciones, 0, 0);
            this.tlpRaiz.Controls.Add(this.lblTotal, 0, 1);
            this.tlpRaiz.Controls.Add(this.btnAceptar, 1, 1);
            this.tlpRaiz.Controls.Add(this.btnCancelar, 2, 1);
            this.tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpRaiz.Name = "tlpRaiz";
            this.tlpRaiz.Padding = new System.Windows.Forms.Padding(12, 12, 12, 8);
            this.tlpRaiz.RowCount = 2;
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 46F));
            this.tlpRaiz.Size = new System.Drawing.Size(504, 481);
            this.tlpRaiz.TabIndex = 0;

            this.tlpRaiz.SetColumnSpan(this.gridDenominaciones, 3);
            this.gridDenominaciones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridDenominaciones.MainView = this.viewDenominaciones;
            this.gridDenominaciones.Name = "gridDenominaciones";
            this.gridDenominaciones.TabIndex = 0;
            this.gridDenominaciones.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.viewDenominaciones });
            this.viewDenominaciones.Columns.AddRange(new GridColumn[] { this.colDenominacion, this.colCantidad, this.colImporte });
            this.viewDenominaciones.GridControl = this.gridDenominaciones;
            this.viewDenominaciones.Name = "viewDenominaciones";
            this.viewDenominaciones.OptionsView.ShowFooter = true;
            this.viewDenominaciones.OptionsView.ShowGroupPanel = false;
            this.viewDenominaciones.CellValueChanged += new DevExpress.XtraGrid.Views.Base.CellValueChangedEventHandler(this.ViewDenominaciones_CellValueChanged);

            this.colDenominacion.Caption = "Denominación";
            this.colDenominacion.FieldName = "Denominacion";
            this.colDenominacion.Name = "colDenominacion";
            this.colDenominacion.OptionsColumn.AllowEdit = false;
            this.colDenominacion.Visible = true;
            this.colDenominacion.VisibleIndex = 0;

            this.colCantidad.Caption = "Cantidad";
            this.colCantidad.DisplayFormat.FormatString = "n0";
            this.colCantidad.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colCantidad.FieldName = "Cantidad";
            this.colCantidad.Name = "colCantidad";
            this.colCantidad.Summary.AddRange(new DevExpress.XtraGrid.GridSummaryItem[] { new DevExpress.XtraGrid.GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Sum, "Cantidad", "{0:n0}") });
            this.colCantidad.Visible = true;
            this.colCantidad.VisibleIndex = 1;

            this.colImporte.Caption = "Importe";
            this.colImporte.DisplayFormat.FormatString = "n2";
            this.colImporte.DisplayFormat.FormatType = DevExpress.Utils.FormatType.Numeric;
            this.colImporte.FieldName = "Importe";
            this.colImporte.Name = "colImporte";
            this.colImporte.OptionsColumn.AllowEdit = false;
            this.colImporte.Summary.AddRange(new DevExpress.XtraGrid.GridSummaryItem[] { new DevExpress.XtraGrid.GridColumnSummaryItem(DevExpress.Data.SummaryItemType.Sum, "Importe", "Total: {0:n2}") });
            this.colImporte.Visible = true;
            this.colImporte.VisibleIndex = 2;

            this.lblTotal.Anchor = System.Windows.Forms.AnchorStyles.Left;
            this.lblTotal.Appearance.FontSizeDelta = 2;
            this.lblTotal.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblTotal.Appearance.Options.UseFont = true;
            this.lblTotal.Name = "lblTotal";
            this.lblTotal.TabIndex = 1;
            this.lblTotal.Text = "Total efectivo: $0.00";

            this.btnAceptar.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.btnAceptar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnAceptar.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            this.btnAceptar.Name = "btnAceptar";
            this.btnAceptar.TabIndex = 2;
            this.btnAceptar.Text = "Aceptar";

            this.btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCancelar.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnCancelar.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
            this.btnCancelar.Name = "btnCancelar";
            this.btnCancelar.TabIndex = 3;
            this.btnCancelar.Text = "Cancelar";

            this.AcceptButton = this.btnAceptar;
            this.CancelButton = this.btnCancelar;
            this.ClientSize = new System.Drawing.Size(504, 481);
            this.Controls.Add(this.tlpRaiz);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmDesgloseEfectivo";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "Desglose de efectivo";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.FrmDesgloseEfectivo_FormClosing);

            this.tlpRaiz.ResumeLayout(false);
            this.tlpRaiz.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.gridDenominaciones)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.viewDenominaciones)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
