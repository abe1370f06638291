using DevExpress.XtraBars;

namespace IxriZo.Consultas.Personalizadas
{
    partial class FrmConsultaVentasporCliente
    {
        private System.ComponentModel.IContainer components = null;

        private BarManager barManager1 = null!;
        private Bar barTools = null!;
        private BarButtonItem barBtnExportarPdf = null!;
        private BarButtonItem barBtnExportarExcel = null!;
        private BarButtonItem barBtnVistaPrevia = null!;
        private BarButtonItem barBtnExportarCsv = null!;
        private BarButtonItem barBtnCerrar = null!;
        private BarDockControl barDockControlTop = null!;
        private BarDockControl barDockControlBottom = null!;
        private BarDockControl barDockControlLeft = null!;
        private BarDockControl barDockControlRight = null!;
        private DevExpress.XtraGrid.GridControl gridControl1 = null!;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1 = null!;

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
            components = new System.ComponentModel.Container();
            barManager1 = new DevExpress.XtraBars.BarManager(components);
            barTools = new DevExpress.XtraBars.Bar();
            barBtnExportarPdf = new DevExpress.XtraBars.BarButtonItem();
            barBtnExportarExcel = new DevExpress.XtraBars.BarButtonItem();
            barBtnVistaPrevia = new DevExpress.XtraBars.BarButtonItem();
            barBtnExportarCsv = new DevExpress.XtraBars.BarButtonItem();
            barBtnCerrar = new DevExpress.XtraBars.BarButtonItem();
            barDockControlTop = new DevExpress.XtraBars.BarDockControl();
            barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
            barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
            barDockControlRight = new DevExpress.XtraBars.BarDockControl();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            ((System.ComponentModel.ISupportInitialize)(barManager1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gridControl1)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(gridView1)).BeginInit();
            SuspendLayout();
            // 
            // barManager1
            // 
            barManager1.Bars.AddRange(new DevExpress.XtraBars.Bar[] { barTools });
            barManager1.DockControls.Add(barDockControlTop);
            barManager1.DockControls.Add(barDockControlBottom);
            barManager1.DockControls.Add(barDockControlLeft);
            barManager1.DockControls.Add(barDockControlRight);
            barManager1.Form = this;
            barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] { barBtnExportarPdf, barBtnExportarExcel, barBtnVistaPrevia, barBtnExportarCsv, barBtnCerrar });
            barManager1.MainMenu = barTools;
            barManager1.MaxItemId = 20;
            // 
            // barTools
            // 
            barTools.BarName = "Tools";
            barTools.DockCol = 0;
            barTools.DockRow = 0;
            barTools.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
            barTools.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[] { new DevExpress.XtraBars.LinkPersistInfo(barBtnExportarPdf), new DevExpress.XtraBars.LinkPersistInfo(barBtnExportarExcel), new DevExpress.XtraBars.LinkPersistInfo(barBtnVistaPrevia), new DevExpress.XtraBars.LinkPersistInfo(barBtnExportarCsv), new DevExpress.XtraBars.LinkPersistInfo(barBtnCerrar) });
            barTools.OptionsBar.MultiLine = true;
            barTools.OptionsBar.UseWholeRow = true;
            barTools.Text = "Tools";
            // 
            // barBtnExportarPdf
            // 
            barBtnExportarPdf.Caption = "Exportar PDF";
            barBtnExportarPdf.Id = 10;
            barBtnExportarPdf.Name = "barBtnExportarPdf";
            // 
            // barBtnExportarExcel
            // 
            barBtnExportarExcel.Caption = "Exportar Excel";
            barBtnExportarExcel.Id = 11;
            barBtnExportarExcel.Name = "barBtnExportarExcel";
            // 
            // barBtnVistaPrevia
            // 
            barBtnVistaPrevia.Caption = "Vista Previa";
            barBtnVistaPrevia.Id = 13;
            barBtnVistaPrevia.Name = "barBtnVistaPrevia";
            // 
            // barBtnExportarCsv
            // 
            barBtnExportarCsv.Caption = "Exportar CSV";
            barBtnExportarCsv.Id = 14;
            barBtnExportarCsv.Name = "barBtnExportarCsv";
            // 
            // barBtnCerrar
            // 
            barBtnCerrar.Caption = "Cerrar";
            barBtnCerrar.Id = 12;
            barBtnCerrar.Name = "barBtnCerrar";
            // 
            // gridControl1
            // 
            gridControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            gridControl1.Location = new System.Drawing.Point(0, 24);
            gridControl1.MainView = gridView1;
            gridControl1.MenuManager = barManager1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(1000, 576);
            gridControl1.TabIndex = 4;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            // 
            // gridView1
            // 
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsView.ShowGroupPanel = true;
            // 
            // FrmConsultaVentasporCliente
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(1000, 600);
            Controls.Add(gridControl1);
            Controls.Add(barDockControlLeft);
            Controls.Add(barDockControlRight);
            Controls.Add(barDockControlBottom);
            Controls.Add(barDockControlTop);
            Name = "FrmConsultaVentasporCliente";
            Text = "FrmConsultaVentasporCliente";
            WindowState = System.Windows.Forms.FormWindowState.Maximized;
            ((System.ComponentModel.ISupportInitialize)(barManager1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(gridControl1)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(gridView1)).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
