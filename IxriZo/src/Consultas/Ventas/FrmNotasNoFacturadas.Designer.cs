using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace IxriZo.Consultas.Ventas
{
    partial class FrmNotasNoFacturadas
    {
        private IContainer components = null;

        private GridControl grid;
        private GridView vista;
        private FlowLayoutPanel flujoAcciones;
        private LabelControl lblTipoCliente;
        private ComboBoxEdit cboTipoCliente;
        private SimpleButton btnExcel;
        private LabelControl lblResumen;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.grid = new GridControl();
            this.vista = new GridView();
            this.flujoAcciones = new FlowLayoutPanel();
            this.lblTipoCliente = new LabelControl();
            this.cboTipoCliente = new ComboBoxEdit();
            this.btnExcel = new SimpleButton();
            this.lblResumen = new LabelControl();

            ((ISupportInitialize)(this.grid)).BeginInit();
            ((ISupportInitialize)(this.vista)).BeginInit();
            this.flujoAcciones.SuspendLayout();
            ((ISupportInitialize)(this.cboTipoCliente.Properties)).BeginInit();
            this.SuspendLayout();

            // ----------------------------------------------------------------
            // grid
            // ----------------------------------------------------------------
            this.grid.Dock = DockStyle.Fill;
            this.grid.Location = new System.Drawing.Point(0, 36);
            this.grid.MainView = this.vista;
            this.grid.Name = "grid";
            this.grid.Size = new System.Drawing.Size(1050, 528);
            this.grid.TabIndex = 1;
            this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.vista });

            // ----------------------------------------------------------------
            // vista (GridView)
            // ----------------------------------------------------------------
            this.vista.GridControl = this.grid;
            this.vista.Name = "vista";
            this.vista.OptionsBehavior.Editable = false;
            this.vista.OptionsView.ColumnAutoWidth = false;
            this.vista.OptionsView.ShowGroupPanel = false;

            // ----------------------------------------------------------------
            // flujoAcciones
            // ----------------------------------------------------------------
            this.flujoAcciones.AutoSize = true;
            this.flujoAcciones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.flujoAcciones.Controls.Add(this.lblTipoCliente);
            this.flujoAcciones.Controls.Add(this.cboTipoCliente);
            this.flujoAcciones.Controls.Add(this.btnExcel);
            this.flujoAcciones.Dock = DockStyle.Top;
            this.flujoAcciones.Location = new System.Drawing.Point(0, 0);
            this.flujoAcciones.Name = "flujoAcciones";
            this.flujoAcciones.Padding = new Padding(5, 2, 5, 2);
            this.flujoAcciones.Size = new System.Drawing.Size(1050, 36);
            this.flujoAcciones.TabIndex = 0;

            // ----------------------------------------------------------------
            // lblTipoCliente
            // ----------------------------------------------------------------
            this.lblTipoCliente.Margin = new Padding(3, 9, 3, 3);
            this.lblTipoCliente.Name = "lblTipoCliente";
            this.lblTipoCliente.Size = new System.Drawing.Size(80, 13);
            this.lblTipoCliente.TabIndex = 0;
            this.lblTipoCliente.Text = "Tipo de cliente:";

            // ----------------------------------------------------------------
            // cboTipoCliente
            // ----------------------------------------------------------------
            this.cboTipoCliente.Margin = new Padding(3, 6, 3, 3);
            this.cboTipoCliente.Name = "cboTipoCliente";
            this.cboTipoCliente.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
                new DevExpress.XtraEditors.Controls.EditorButton(
                    DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.cboTipoCliente.Properties.TextEditStyle =
                DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            this.cboTipoCliente.Size = new System.Drawing.Size(150, 20);
            this.cboTipoCliente.TabIndex = 1;

            // ----------------------------------------------------------------
            // btnExcel
            // ----------------------------------------------------------------
            this.btnExcel.Margin = new Padding(12, 3, 3, 3);
            this.btnExcel.Name = "btnExcel";
            this.btnExcel.Size = new System.Drawing.Size(120, 26);
            this.btnExcel.TabIndex = 2;
            this.btnExcel.Text = "Exportar Excel";
            this.btnExcel.Click += new EventHandler(this.BtnExcel_Click);

            // ----------------------------------------------------------------
            // lblResumen
            // ----------------------------------------------------------------
            this.lblResumen.Appearance.Options.UseTextOptions = true;
            this.lblResumen.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
            this.lblResumen.AutoSizeMode = LabelAutoSizeMode.Vertical;
            this.lblResumen.Dock = DockStyle.Bottom;
            this.lblResumen.Location = new System.Drawing.Point(0, 564);
            this.lblResumen.Name = "lblResumen";
            this.lblResumen.Padding = new Padding(8, 4, 8, 4);
            this.lblResumen.Size = new System.Drawing.Size(1050, 36);
            this.lblResumen.TabIndex = 2;
            this.lblResumen.Text = "Elija el periodo y presione Consultar (F5).";

            // ----------------------------------------------------------------
            // FrmNotasNoFacturadas
            // ----------------------------------------------------------------
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1050, 600);
            this.Controls.Add(this.grid);
            this.Controls.Add(this.lblResumen);
            this.Controls.Add(this.flujoAcciones);
            this.KeyPreview = true;
            this.Name = "FrmNotasNoFacturadas";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Notas de Venta sin Facturar";
            this.WindowState = FormWindowState.Maximized;
            this.Load += new EventHandler(this.FrmNotasNoFacturadas_Load);
            this.KeyDown += new KeyEventHandler(this.FrmNotasNoFacturadas_KeyDown);

            // ----------------------------------------------------------------
            // fin de layout
            // ----------------------------------------------------------------
            ((ISupportInitialize)(this.grid)).EndInit();
            ((ISupportInitialize)(this.vista)).EndInit();
            this.flujoAcciones.ResumeLayout(false);
            this.flujoAcciones.PerformLayout();
            ((ISupportInitialize)(this.cboTipoCliente.Properties)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        /// <summary>
        /// Helper para configurar una columna del grid: caption, anchura y
        /// formato de moneda si se indica.
        /// </summary>
        private void hlg(string field, string caption, int width, string num = null)
        {
            GridColumn col = vista.Columns[field];
            if (col == null) return;
            col.Caption = caption;
            col.Width = width;
            if (num != null)
            {
                col.DisplayFormat.FormatType = FormatType.Numeric;
                col.DisplayFormat.FormatString = num;
                col.AppearanceCell.TextOptions.HAlignment = HorzAlignment.Far;
            }
        }
    }
}
