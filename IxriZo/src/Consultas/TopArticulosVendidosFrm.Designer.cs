namespace IxriZo.Consultas
{
    partial class TopArticulosVendidosFrm
    {
        private System.ComponentModel.IContainer components = null;

        private DevExpress.XtraEditors.PanelControl panelFiltros;
        private DevExpress.XtraEditors.LabelControl lblDesde;
        private DevExpress.XtraEditors.DateEdit dateDesde;
        private DevExpress.XtraEditors.LabelControl lblHasta;
        private DevExpress.XtraEditors.DateEdit dateHasta;
        private DevExpress.XtraEditors.LabelControl lblTienda;
        private DevExpress.XtraEditors.LookUpEdit lkpTienda;
        private DevExpress.XtraEditors.LabelControl lblCategoria;
        private DevExpress.XtraEditors.LookUpEdit lkpCategoria;
        private DevExpress.XtraEditors.LabelControl lblFamilia;
        private DevExpress.XtraEditors.LookUpEdit lkpFamilia;
        private DevExpress.XtraEditors.LabelControl lblSubfamilia;
        private DevExpress.XtraEditors.LookUpEdit lkpSubfamilia;
        private DevExpress.XtraEditors.SimpleButton btnConsultar;
        private DevExpress.XtraEditors.SimpleButton btnVistaPrevia;
        private DevExpress.XtraEditors.SimpleButton btnExportarExcel;
        private DevExpress.XtraEditors.SimpleButton btnExportarCsv;
        private DevExpress.XtraEditors.SimpleButton btnExportarPdf;
        private DevExpress.XtraEditors.SimpleButton btnImprimirTicket;
        private DevExpress.XtraEditors.SimpleButton btnCerrar;
        private DevExpress.XtraEditors.LabelControl lblAvisoFranquicia;
        private DevExpress.XtraGrid.GridControl gridControl1;
        private DevExpress.XtraGrid.Views.Grid.GridView gridView1;

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            panelFiltros = new DevExpress.XtraEditors.PanelControl();
            lblDesde = new DevExpress.XtraEditors.LabelControl();
            dateDesde = new DevExpress.XtraEditors.DateEdit();
            lblHasta = new DevExpress.XtraEditors.LabelControl();
            dateHasta = new DevExpress.XtraEditors.DateEdit();
            lblTienda = new DevExpress.XtraEditors.LabelControl();
            lkpTienda = new DevExpress.XtraEditors.LookUpEdit();
            lblCategoria = new DevExpress.XtraEditors.LabelControl();
            lkpCategoria = new DevExpress.XtraEditors.LookUpEdit();
            lblFamilia = new DevExpress.XtraEditors.LabelControl();
            lkpFamilia = new DevExpress.XtraEditors.LookUpEdit();
            lblSubfamilia = new DevExpress.XtraEditors.LabelControl();
            lkpSubfamilia = new DevExpress.XtraEditors.LookUpEdit();
            btnConsultar = new DevExpress.XtraEditors.SimpleButton();
            btnVistaPrevia = new DevExpress.XtraEditors.SimpleButton();
            btnExportarExcel = new DevExpress.XtraEditors.SimpleButton();
            btnExportarCsv = new DevExpress.XtraEditors.SimpleButton();
            btnExportarPdf = new DevExpress.XtraEditors.SimpleButton();
            btnImprimirTicket = new DevExpress.XtraEditors.SimpleButton();
            btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            lblAvisoFranquicia = new DevExpress.XtraEditors.LabelControl();
            gridControl1 = new DevExpress.XtraGrid.GridControl();
            gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
            ((System.ComponentModel.ISupportInitialize)panelFiltros).BeginInit();
            panelFiltros.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)dateDesde.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dateDesde.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dateHasta.Properties.CalendarTimeProperties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)dateHasta.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpTienda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpCategoria.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpFamilia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)lkpSubfamilia.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
            SuspendLayout();
            // 
            // panelFiltros
            // 
            panelFiltros.Controls.Add(btnImprimirTicket);
            panelFiltros.Controls.Add(btnCerrar);
            panelFiltros.Controls.Add(btnExportarCsv);
            panelFiltros.Controls.Add(btnExportarPdf);
            panelFiltros.Controls.Add(btnVistaPrevia);
            panelFiltros.Controls.Add(btnExportarExcel);
            panelFiltros.Controls.Add(btnConsultar);
            panelFiltros.Controls.Add(lkpSubfamilia);
            panelFiltros.Controls.Add(lblSubfamilia);
            panelFiltros.Controls.Add(lkpFamilia);
            panelFiltros.Controls.Add(lblFamilia);
            panelFiltros.Controls.Add(lkpCategoria);
            panelFiltros.Controls.Add(lblCategoria);
            panelFiltros.Controls.Add(lkpTienda);
            panelFiltros.Controls.Add(lblTienda);
            panelFiltros.Controls.Add(dateHasta);
            panelFiltros.Controls.Add(lblHasta);
            panelFiltros.Controls.Add(dateDesde);
            panelFiltros.Controls.Add(lblDesde);
            panelFiltros.Dock = System.Windows.Forms.DockStyle.Top;
            panelFiltros.Location = new System.Drawing.Point(0, 0);
            panelFiltros.Name = "panelFiltros";
            panelFiltros.Size = new System.Drawing.Size(980, 122);
            panelFiltros.TabIndex = 0;
            // 
            // lblDesde
            // 
            lblDesde.Location = new System.Drawing.Point(10, 14);
            lblDesde.Name = "lblDesde";
            lblDesde.TabIndex = 0;
            lblDesde.Text = "Desde:";
            // 
            // dateDesde
            // 
            dateDesde.EditValue = null;
            dateDesde.Location = new System.Drawing.Point(57, 10);
            dateDesde.Name = "dateDesde";
            dateDesde.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            dateDesde.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            dateDesde.Size = new System.Drawing.Size(110, 20);
            dateDesde.TabIndex = 1;
            // 
            // lblHasta
            // 
            lblHasta.Location = new System.Drawing.Point(180, 14);
            lblHasta.Name = "lblHasta";
            lblHasta.TabIndex = 2;
            lblHasta.Text = "Hasta:";
            // 
            // dateHasta
            // 
            dateHasta.EditValue = null;
            dateHasta.Location = new System.Drawing.Point(227, 10);
            dateHasta.Name = "dateHasta";
            dateHasta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            dateHasta.Properties.CalendarTimeProperties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            dateHasta.Size = new System.Drawing.Size(110, 20);
            dateHasta.TabIndex = 3;
            // 
            // lblTienda
            // 
            lblTienda.Location = new System.Drawing.Point(350, 14);
            lblTienda.Name = "lblTienda";
            lblTienda.TabIndex = 4;
            lblTienda.Text = "Tienda:";
            // 
            // lkpTienda
            // 
            lkpTienda.Location = new System.Drawing.Point(403, 10);
            lkpTienda.Name = "lkpTienda";
            lkpTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lkpTienda.Properties.NullText = "(Todos)";
            lkpTienda.Size = new System.Drawing.Size(150, 20);
            lkpTienda.TabIndex = 5;
            // 
            // lblCategoria
            // 
            lblCategoria.Location = new System.Drawing.Point(10, 52);
            lblCategoria.Name = "lblCategoria";
            lblCategoria.TabIndex = 6;
            lblCategoria.Text = "Categoría:";
            // 
            // lkpCategoria
            // 
            lkpCategoria.Location = new System.Drawing.Point(75, 48);
            lkpCategoria.Name = "lkpCategoria";
            lkpCategoria.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lkpCategoria.Properties.NullText = "(Todas)";
            lkpCategoria.Size = new System.Drawing.Size(140, 20);
            lkpCategoria.TabIndex = 7;
            // 
            // lblFamilia
            // 
            lblFamilia.Location = new System.Drawing.Point(225, 52);
            lblFamilia.Name = "lblFamilia";
            lblFamilia.TabIndex = 8;
            lblFamilia.Text = "Familia:";
            // 
            // lkpFamilia
            // 
            lkpFamilia.Location = new System.Drawing.Point(278, 48);
            lkpFamilia.Name = "lkpFamilia";
            lkpFamilia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lkpFamilia.Properties.NullText = "(Todas)";
            lkpFamilia.Size = new System.Drawing.Size(140, 20);
            lkpFamilia.TabIndex = 9;
            // 
            // lblSubfamilia
            // 
            lblSubfamilia.Location = new System.Drawing.Point(430, 52);
            lblSubfamilia.Name = "lblSubfamilia";
            lblSubfamilia.TabIndex = 10;
            lblSubfamilia.Text = "SubFamilia:";
            // 
            // lkpSubfamilia
            // 
            lkpSubfamilia.Location = new System.Drawing.Point(502, 48);
            lkpSubfamilia.Name = "lkpSubfamilia";
            lkpSubfamilia.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
            lkpSubfamilia.Properties.NullText = "(Todas)";
            lkpSubfamilia.Size = new System.Drawing.Size(150, 20);
            lkpSubfamilia.TabIndex = 11;
            // 
            // btnConsultar
            // 
            btnConsultar.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnConsultar.Location = new System.Drawing.Point(578, 10);
            btnConsultar.Name = "btnConsultar";
            btnConsultar.Size = new System.Drawing.Size(88, 28);
            btnConsultar.TabIndex = 12;
            btnConsultar.Text = "Consultar";
            btnConsultar.Click += new System.EventHandler(btnConsultar_Click);
            // 
            // btnVistaPrevia
            // 
            btnVistaPrevia.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnVistaPrevia.Location = new System.Drawing.Point(672, 10);
            btnVistaPrevia.Name = "btnVistaPrevia";
            btnVistaPrevia.Size = new System.Drawing.Size(100, 28);
            btnVistaPrevia.TabIndex = 13;
            btnVistaPrevia.Text = "Vista Previa";
            btnVistaPrevia.Click += new System.EventHandler(btnVistaPrevia_Click);
            // 
            // btnExportarExcel
            // 
            btnExportarExcel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnExportarExcel.Location = new System.Drawing.Point(778, 10);
            btnExportarExcel.Name = "btnExportarExcel";
            btnExportarExcel.Size = new System.Drawing.Size(96, 28);
            btnExportarExcel.TabIndex = 14;
            btnExportarExcel.Text = "Exportar Excel";
            btnExportarExcel.Click += new System.EventHandler(btnExportarExcel_Click);
            // 
            // btnExportarCsv
            // 
            btnExportarCsv.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnExportarCsv.Location = new System.Drawing.Point(578, 48);
            btnExportarCsv.Name = "btnExportarCsv";
            btnExportarCsv.Size = new System.Drawing.Size(88, 28);
            btnExportarCsv.TabIndex = 15;
            btnExportarCsv.Text = "Exportar CSV";
            btnExportarCsv.Click += new System.EventHandler(btnExportarCsv_Click);
            // 
            // btnExportarPdf
            // 
            btnExportarPdf.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnExportarPdf.Location = new System.Drawing.Point(672, 48);
            btnExportarPdf.Name = "btnExportarPdf";
            btnExportarPdf.Size = new System.Drawing.Size(100, 28);
            btnExportarPdf.TabIndex = 16;
            btnExportarPdf.Text = "Exportar PDF";
            btnExportarPdf.Click += new System.EventHandler(btnExportarPdf_Click);
            // 
            // btnCerrar
            // 
            btnCerrar.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnCerrar.Location = new System.Drawing.Point(778, 48);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new System.Drawing.Size(96, 28);
            btnCerrar.TabIndex = 17;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += new System.EventHandler(btnCerrar_Click);
            // 
            // btnImprimirTicket
            // 
            btnImprimirTicket.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            btnImprimirTicket.Location = new System.Drawing.Point(578, 86);
            btnImprimirTicket.Name = "btnImprimirTicket";
            btnImprimirTicket.Size = new System.Drawing.Size(296, 28);
            btnImprimirTicket.TabIndex = 18;
            btnImprimirTicket.Text = "Imprimir Ticket";
            btnImprimirTicket.Click += new System.EventHandler(btnImprimirTicket_Click);
            // 
            // lblAvisoFranquicia
            // 
            lblAvisoFranquicia.Appearance.Options.UseTextOptions = true;
            lblAvisoFranquicia.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblAvisoFranquicia.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            lblAvisoFranquicia.Dock = System.Windows.Forms.DockStyle.Top;
            lblAvisoFranquicia.Location = new System.Drawing.Point(0, 122);
            lblAvisoFranquicia.Name = "lblAvisoFranquicia";
            lblAvisoFranquicia.Padding = new System.Windows.Forms.Padding(10, 8, 10, 8);
            lblAvisoFranquicia.Size = new System.Drawing.Size(980, 29);
            lblAvisoFranquicia.TabIndex = 2;
            lblAvisoFranquicia.Visible = false;
            // 
            // gridControl1
            // 
            gridControl1.Dock = System.Windows.Forms.DockStyle.Fill;
            gridControl1.Location = new System.Drawing.Point(0, 95);
            gridControl1.MainView = gridView1;
            gridControl1.Name = "gridControl1";
            gridControl1.Size = new System.Drawing.Size(980, 445);
            gridControl1.TabIndex = 1;
            gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
            // 
            // gridView1
            // 
            gridView1.GridControl = gridControl1;
            gridView1.Name = "gridView1";
            gridView1.OptionsBehavior.Editable = false;
            gridView1.OptionsBehavior.ReadOnly = true;
            gridView1.OptionsView.ShowAutoFilterRow = true;
            gridView1.OptionsView.ShowFooter = true;
            gridView1.OptionsView.ShowGroupPanel = true;
            // 
            // TopArticulosVendidosFrm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(980, 540);
            Controls.Add(gridControl1);
            Controls.Add(lblAvisoFranquicia);
            Controls.Add(panelFiltros);
            Name = "TopArticulosVendidosFrm";
            StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            Text = "Top Artículos Vendidos";
            ((System.ComponentModel.ISupportInitialize)panelFiltros).EndInit();
            panelFiltros.ResumeLayout(false);
            panelFiltros.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)dateDesde.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dateDesde.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dateHasta.Properties.CalendarTimeProperties).EndInit();
            ((System.ComponentModel.ISupportInitialize)dateHasta.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpTienda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpCategoria.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpFamilia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)lkpSubfamilia.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
            ResumeLayout(false);
        }
    }
}
