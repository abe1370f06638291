using System;
using System.Drawing;
using System.Windows.Forms;

namespace IxriZo.Consultas
{
    public partial class ConsultasGenericoFrm
    {
        /// <summary>
        /// Variable del diseñador.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Limpia los recursos usados por el formulario.
        /// </summary>
        /// <param name="disposing">true si se liberan los recursos administrados.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        private static readonly System.Text.RegularExpressions.Regex _reVistaPlana =
            new System.Text.RegularExpressions.Regex(
                "^\\s*SELECT\\s+\\*\\s+FROM\\s+(?:\\[(?:[^\\]]|\\]\\])+\\]|[^\\s;()\\[\\]]+)" +
                "(?:\\s*\\.\\s*(?:\\[(?:[^\\]]|\\]\\])+\\]|[^\\s;()\\[\\]]+))*\\s*;?\\s*$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        #region Código generado por el Diseñador de Windows Forms

        /// <summary>
        /// Método necesario para admitir el Diseñador. No se puede modificar
        /// el contenido del método con el editor de código.
        /// </summary>
        private void InitializeComponent()
        {
            this.panelControl1 = new DevExpress.XtraEditors.PanelControl();
            this.btnVistaPrevia = new DevExpress.XtraEditors.SimpleButton();
            this.btnExportarPdf = new DevExpress.XtraEditors.SimpleButton();
            this.btnExportarExcel = new DevExpress.XtraEditors.SimpleButton();
            this.btnExportarCsv = new DevExpress.XtraEditors.SimpleButton();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.panelFechas = new DevExpress.XtraEditors.PanelControl();
            this.btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            this.dateFin = new DevExpress.XtraEditors.DateEdit();
            this.labelControl2 = new DevExpress.XtraEditors.LabelControl();
            this.dateInicio = new DevExpress.XtraEditors.DateEdit();
            this.labelControl1 = new DevExpress.XtraEditors.LabelControl();
            this.panelFiltros = new DevExpress.XtraEditors.PanelControl();
            this.lblTienda = new DevExpress.XtraEditors.LabelControl();
            this.lkpTienda = new DevExpress.XtraEditors.LookUpEdit();
            this.lblCategoria = new DevExpress.XtraEditors.LabelControl();
            this.lkpCategoria = new DevExpress.XtraEditors.LookUpEdit();
            this.lblFamilia = new DevExpress.XtraEditors.LabelControl();
            this.lkpFamilia = new DevExpress.XtraEditors.LookUpEdit();
            this.lblSubfamilia = new DevExpress.XtraEditors.LabelControl();
            this.lkpSubfamilia = new DevExpress.XtraEditors.LookUpEdit();
            this.gridControl1 = new DevExpress.XtraGrid.GridControl();
            this.gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            ((System.ComponentModel.ISupportInitialize)(this.panelControl1)).BeginInit();
            this.panelControl1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.panelFechas)).BeginInit();
            this.panelFechas.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dateFin.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateFin.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateInicio.Properties.CalendarTimeProperties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateInicio.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelFiltros)).BeginInit();
            this.panelFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpCategoria.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpFamilia.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpSubfamilia.Properties)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).BeginInit();
            this.SuspendLayout();
            // 
            // panelControl1
            // 
            this.panelControl1.Controls.Add(this.btnVistaPrevia);
            this.panelControl1.Controls.Add(this.btnExportarPdf);
            this.panelControl1.Controls.Add(this.btnExportarExcel);
            this.panelControl1.Controls.Add(this.btnExportarCsv);
            this.panelControl1.Controls.Add(this.btnCerrar);
            this.panelControl1.Controls.Add(this.panelFechas);
            this.panelControl1.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelControl1.Location = new System.Drawing.Point(0, 0);
            this.panelControl1.Name = "panelControl1";
            this.panelControl1.Size = new System.Drawing.Size(1100, 60);
            this.panelControl1.TabIndex = 0;
            // 
            // btnVistaPrevia
            // 
            this.btnVistaPrevia.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnVistaPrevia.Location = new System.Drawing.Point(562, 15);
            this.btnVistaPrevia.Name = "btnVistaPrevia";
            this.btnVistaPrevia.Size = new System.Drawing.Size(112, 30);
            this.btnVistaPrevia.TabIndex = 2;
            this.btnVistaPrevia.Text = "Vista Previa";
            this.btnVistaPrevia.Click += new System.EventHandler(this.btnVistaPrevia_Click);
            // 
            // btnExportarExcel
            // 
            this.btnExportarExcel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnExportarExcel.Location = new System.Drawing.Point(680, 15);
            this.btnExportarExcel.Name = "btnExportarExcel";
            this.btnExportarExcel.Size = new System.Drawing.Size(100, 30);
            this.btnExportarExcel.TabIndex = 3;
            this.btnExportarExcel.Text = "Exportar Excel";
            this.btnExportarExcel.Click += new System.EventHandler(this.btnExportarExcel_Click);
            // 
            // btnExportarCsv
            // 
            this.btnExportarCsv.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnExportarCsv.Location = new System.Drawing.Point(786, 15);
            this.btnExportarCsv.Name = "btnExportarCsv";
            this.btnExportarCsv.Size = new System.Drawing.Size(100, 30);
            this.btnExportarCsv.TabIndex = 4;
            this.btnExportarCsv.Text = "Exportar CSV";
            this.btnExportarCsv.Click += new System.EventHandler(this.btnExportarCsv_Click);
            // 
            // btnExportarPdf
            // 
            this.btnExportarPdf.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnExportarPdf.Location = new System.Drawing.Point(892, 15);
            this.btnExportarPdf.Name = "btnExportarPdf";
            this.btnExportarPdf.Size = new System.Drawing.Size(100, 30);
            this.btnExportarPdf.TabIndex = 5;
            this.btnExportarPdf.Text = "Exportar PDF";
            this.btnExportarPdf.Click += new System.EventHandler(this.btnExportarPdf_Click);
            // 
            // btnCerrar
            // 
            this.btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.btnCerrar.Location = new System.Drawing.Point(998, 15);
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(85, 30);
            this.btnCerrar.TabIndex = 6;
            this.btnCerrar.Text = "Cerrar";
            this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
            // 
            // panelFechas
            // 
            this.panelFechas.BorderStyle = DevExpress.XtraEditors.Controls.BorderStyles.NoBorder;
            this.panelFechas.Controls.Add(this.btnConsultar);
            this.panelFechas.Controls.Add(this.dateFin);
            this.panelFechas.Controls.Add(this.labelControl2);
            this.panelFechas.Controls.Add(this.dateInicio);
            this.panelFechas.Controls.Add(this.labelControl1);
            this.panelFechas.Dock = System.Windows.Forms.DockStyle.Left;
            this.panelFechas.Location = new System.Drawing.Point(2, 2);
            this.panelFechas.Name = "panelFechas";
            this.panelFechas.Size = new System.Drawing.Size(550, 56);
            this.panelFechas.TabIndex = 0;
            // 
            // btnConsultar
            // 
            this.btnConsultar.Location = new System.Drawing.Point(420, 13);
            this.btnConsultar.Name = "btnConsultar";
            this.btnConsultar.Size = new System.Drawing.Size(100, 30);
            this.btnConsultar.TabIndex = 4;
            this.btnConsultar.Text = "Consultar";
            this.btnConsultar.Click += new System.EventHandler(this.btnConsultar_Click);
            // 
            // dateFin
            // 
            this.dateFin.EditValue = null;
            this.dateFin.Location = new System.Drawing.Point(260, 18);
            this.dateFin.Name = "dateFin";
            this.dateFin.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dateFin.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dateFin.Size = new System.Drawing.Size(120, 20);
            this.dateFin.TabIndex = 3;
            // 
            // labelControl2
            // 
            this.labelControl2.Location = new System.Drawing.Point(220, 21);
            this.labelControl2.Name = "labelControl2";
            this.labelControl2.Size = new System.Drawing.Size(32, 13);
            this.labelControl2.TabIndex = 2;
            this.labelControl2.Text = "Hasta:";
            // 
            // dateInicio
            // 
            this.dateInicio.EditValue = null;
            this.dateInicio.Location = new System.Drawing.Point(60, 18);
            this.dateInicio.Name = "dateInicio";
            this.dateInicio.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dateInicio.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.dateInicio.Size = new System.Drawing.Size(120, 20);
            this.dateInicio.TabIndex = 1;
            // 
            // labelControl1
            // 
            this.labelControl1.Location = new System.Drawing.Point(20, 21);
            this.labelControl1.Name = "labelControl1";
            this.labelControl1.Size = new System.Drawing.Size(34, 13);
            this.labelControl1.TabIndex = 0;
            this.labelControl1.Text = "Desde:";
            // 
            // panelFiltros
            // 
            this.panelFiltros.Controls.Add(this.lkpSubfamilia);
            this.panelFiltros.Controls.Add(this.lblSubfamilia);
            this.panelFiltros.Controls.Add(this.lkpFamilia);
            this.panelFiltros.Controls.Add(this.lblFamilia);
            this.panelFiltros.Controls.Add(this.lkpCategoria);
            this.panelFiltros.Controls.Add(this.lblCategoria);
            this.panelFiltros.Controls.Add(this.lkpTienda);
            this.panelFiltros.Controls.Add(this.lblTienda);
            this.panelFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            this.panelFiltros.Location = new System.Drawing.Point(0, 60);
            this.panelFiltros.Name = "panelFiltros";
            this.panelFiltros.Size = new System.Drawing.Size(1100, 40);
            this.panelFiltros.TabIndex = 2;
            this.panelFiltros.Visible = false;
            // 
            // lblTienda
            // 
            this.lblTienda.Location = new System.Drawing.Point(10, 13);
            this.lblTienda.Name = "lblTienda";
            this.lblTienda.TabIndex = 0;
            this.lblTienda.Text = "Tienda:";
            // 
            // lkpTienda
            // 
            this.lkpTienda.Location = new System.Drawing.Point(60, 9);
            this.lkpTienda.Name = "lkpTienda";
            this.lkpTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpTienda.Properties.NullText = "(Todos)";
            this.lkpTienda.Size = new System.Drawing.Size(130, 20);
            this.lkpTienda.TabIndex = 1;
            // 
            // lblCategoria
            // 
            this.lblCategoria.Location = new System.Drawing.Point(200, 13);
            this.lblCategoria.Name = "lblCategoria";
            this.lblCategoria.TabIndex = 2;
            this.lblCategoria.Text = "Categoría:";
            // 
            // lkpCategoria
            // 
            this.lkpCategoria.Location = new System.Drawing.Point(268, 9);
            this.lkpCategoria.Name = "lkpCategoria";
            this.lkpCategoria.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpCategoria.Properties.NullText = "(Todas)";
            this.lkpCategoria.Size = new System.Drawing.Size(130, 20);
            this.lkpCategoria.TabIndex = 3;
            // 
            // lblFamilia
            // 
            this.lblFamilia.Location = new System.Drawing.Point(410, 13);
            this.lblFamilia.Name = "lblFamilia";
            this.lblFamilia.TabIndex = 4;
            this.lblFamilia.Text = "Familia:";
            // 
            // lkpFamilia
            // 
            this.lkpFamilia.Location = new System.Drawing.Point(465, 9);
            this.lkpFamilia.Name = "lkpFamilia";
            this.lkpFamilia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpFamilia.Properties.NullText = "(Todas)";
            this.lkpFamilia.Size = new System.Drawing.Size(130, 20);
            this.lkpFamilia.TabIndex = 5;
            // 
            // lblSubfamilia
            // 
            this.lblSubfamilia.Location = new System.Drawing.Point(607, 13);
            this.lblSubfamilia.Name = "lblSubfamilia";
            this.lblSubfamilia.TabIndex = 6;
            this.lblSubfamilia.Text = "SubFamilia:";
            // 
            // lkpSubfamilia
            // 
            this.lkpSubfamilia.Location = new System.Drawing.Point(678, 9);
            this.lkpSubfamilia.Name = "lkpSubfamilia";
            this.lkpSubfamilia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
            new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
            this.lkpSubfamilia.Properties.NullText = "(Todas)";
            this.lkpSubfamilia.Size = new System.Drawing.Size(130, 20);
            this.lkpSubfamilia.TabIndex = 7;
            // 
            // gridControl1
            // 
            this.gridControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.gridControl1.Location = new System.Drawing.Point(0, 100);
            this.gridControl1.MainView = this.gridView1;
            this.gridControl1.Name = "gridControl1";
            this.gridControl1.Size = new System.Drawing.Size(1100, 440);
            this.gridControl1.TabIndex = 1;
            this.gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] {
            this.gridView1});
            // 
            // gridView1
            // 
            this.gridView1.GridControl = this.gridControl1;
            this.gridView1.Name = "gridView1";
            this.gridView1.OptionsBehavior.Editable = false;
            this.gridView1.OptionsBehavior.ReadOnly = true;
            this.gridView1.OptionsView.ShowAutoFilterRow = true;
            this.gridView1.OptionsView.ShowFooter = true;
            this.gridView1.OptionsView.ShowGroupPanel = true;
            // 
            // ConsultasGenericoFrm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1100, 540);
            this.Controls.Add(this.gridControl1);
            this.Controls.Add(this.panelFiltros);
            this.Controls.Add(this.panelControl1);
            this.Name = "ConsultasGenericoFrm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Consulta";
            ((System.ComponentModel.ISupportInitialize)(this.panelControl1)).EndInit();
            this.panelControl1.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.panelFechas)).EndInit();
            this.panelFechas.ResumeLayout(false);
            this.panelFechas.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.dateFin.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateFin.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateInicio.Properties.CalendarTimeProperties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.dateInicio.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.panelFiltros)).EndInit();
            this.panelFiltros.ResumeLayout(false);
            this.panelFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lkpTienda.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpCategoria.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpFamilia.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lkpSubfamilia.Properties)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridControl1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.gridView1)).EndInit();
            this.ResumeLayout(false);

        }

        #endregion

        private DevExpress.XtraEditors.PanelControl panelControl1;
        private DevExpress.XtraEditors.PanelControl panelFechas;
        private DevExpress.XtraEditors.SimpleButton btnVistaPrevia;
        private DevExpress.XtraEditors.SimpleButton btnExportarPdf;
        private DevExpress.XtraEditors.SimpleButton btnExportarExcel;
        private DevExpress.XtraEditors.SimpleButton btnExportarCsv;
        private DevExpress.XtraEditors.LabelControl labelControl1;
        private DevExpress.XtraEditors.DateEdit dateInicio;
        private DevExpress.XtraEditors.LabelControl labelControl2;
        private DevExpress.XtraEditors.DateEdit dateFin;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.PanelControl panelFiltros;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        private DevExpress.XtraEditors.LookUpEdit lkpTienda;
        private DevExpress.XtraEditors.LabelControl lblCategoria;
        private DevExpress.XtraEditors.LookUpEdit lkpCategoria;
        private DevExpress.XtraEditors.LabelControl lblFamilia;
        private DevExpress.XtraEditors.LookUpEdit lkpFamilia;
        private DevExpress.XtraEditors.LabelControl lblSubfamilia;
        private DevExpress.XtraEditors.LookUpEdit lkpSubfamilia;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;

        /// <summary>
        /// Pone en el lookup la tienda de la caja de esta computadora y lo bloquea cuando el alcance
        /// no permite elegir otra tienda. Corre al final de la carga, después del candado de
        /// franquicia y del preset.
        /// </summary>
        private void AplicarTiendaFija()
        {
            var a = _alcanceTienda;
            if (a == null || a.Value.PermiteElegir) return;
            try
            {
                lkpTienda.EditValue = a.Value.IdTienda > 0 ? (object)a.Value.IdTienda : null;
                lkpTienda.Enabled = false;
                lkpTienda.ToolTip = "Los reportes del restaurante enseñan la tienda de la caja de esta " +
                                    "computadora. Solo el administrador puede elegir otra.";
            }
            catch (Exception ex)
            {
                IxriZo.Helpers.AppLogger.Debug("[ConsultasGenericoFrm] tienda fija: " + ex.Message);
            }
        }
    }
}
