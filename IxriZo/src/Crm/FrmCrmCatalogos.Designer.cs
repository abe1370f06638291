namespace IxriZo.Crm;

partial class FrmCrmCatalogos
{
    System.ComponentModel.IContainer components;
    DevExpress.XtraBars.BarManager barManager1;
    DevExpress.XtraBars.Bar barTools;
    DevExpress.XtraBars.BarButtonItem barBtnNuevo;
    DevExpress.XtraBars.BarButtonItem barBtnEditar;
    DevExpress.XtraBars.BarButtonItem barBtnActualizar;
    DevExpress.XtraBars.BarButtonItem barBtnCerrar;
    DevExpress.XtraBars.BarDockControl barDockControlTop;
    DevExpress.XtraBars.BarDockControl barDockControlBottom;
    DevExpress.XtraBars.BarDockControl barDockControlLeft;
    DevExpress.XtraBars.BarDockControl barDockControlRight;
    DevExpress.XtraEditors.ListBoxControl lstCatalogos;
    DevExpress.XtraEditors.LabelControl lblAyuda;
    DevExpress.XtraGrid.GridControl gridControl1;
    DevExpress.XtraGrid.Views.Grid.GridView gridView1;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
            components.Dispose();
        base.Dispose(disposing);
    }

    void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        barManager1 = new DevExpress.XtraBars.BarManager(components);
        barTools = new DevExpress.XtraBars.Bar();
        barBtnNuevo = new DevExpress.XtraBars.BarButtonItem();
        barBtnEditar = new DevExpress.XtraBars.BarButtonItem();
        barBtnActualizar = new DevExpress.XtraBars.BarButtonItem();
        barBtnCerrar = new DevExpress.XtraBars.BarButtonItem();
        barDockControlTop = new DevExpress.XtraBars.BarDockControl();
        barDockControlBottom = new DevExpress.XtraBars.BarDockControl();
        barDockControlLeft = new DevExpress.XtraBars.BarDockControl();
        barDockControlRight = new DevExpress.XtraBars.BarDockControl();
        lstCatalogos = new DevExpress.XtraEditors.ListBoxControl();
        lblAyuda = new DevExpress.XtraEditors.LabelControl();
        gridControl1 = new DevExpress.XtraGrid.GridControl();
        gridView1 = new DevExpress.XtraGrid.Views.Grid.GridView();
        ((System.ComponentModel.ISupportInitialize)barManager1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)lstCatalogos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridControl1).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).BeginInit();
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
        barManager1.Items.AddRange(new DevExpress.XtraBars.BarItem[] { barBtnNuevo, barBtnEditar, barBtnActualizar, barBtnCerrar });
        barManager1.MainMenu = barTools;
        barManager1.MaxItemId = 4;
        //
        // barTools
        //
        barTools.BarName = "Tools";
        barTools.DockCol = 0;
        barTools.DockRow = 0;
        barTools.DockStyle = DevExpress.XtraBars.BarDockStyle.Top;
        barTools.LinksPersistInfo.AddRange(new DevExpress.XtraBars.LinkPersistInfo[]
        {
            new DevExpress.XtraBars.LinkPersistInfo(barBtnNuevo),
            new DevExpress.XtraBars.LinkPersistInfo(barBtnEditar),
            new DevExpress.XtraBars.LinkPersistInfo(barBtnActualizar),
            new DevExpress.XtraBars.LinkPersistInfo(barBtnCerrar)
        });
        barTools.OptionsBar.MultiLine = true;
        barTools.OptionsBar.UseWholeRow = true;
        barTools.Text = "Tools";
        //
        // barBtnNuevo
        //
        barBtnNuevo.Caption = "Agregar";
        barBtnNuevo.Id = 0;
        barBtnNuevo.Name = "barBtnNuevo";
        barBtnNuevo.ItemClick += barBtnNuevo_ItemClick;
        //
        // barBtnEditar
        //
        barBtnEditar.Caption = "Editar";
        barBtnEditar.Id = 1;
        barBtnEditar.Name = "barBtnEditar";
        barBtnEditar.ItemClick += barBtnEditar_ItemClick;
        //
        // barBtnActualizar
        //
        barBtnActualizar.Caption = "Actualizar";
        barBtnActualizar.Id = 2;
        barBtnActualizar.Name = "barBtnActualizar";
        barBtnActualizar.ItemClick += barBtnActualizar_ItemClick;
        //
        // barBtnCerrar
        //
        barBtnCerrar.Caption = "Cerrar";
        barBtnCerrar.Id = 3;
        barBtnCerrar.Name = "barBtnCerrar";
        barBtnCerrar.ItemClick += barBtnCerrar_ItemClick;
        //
        // lstCatalogos
        //
        lstCatalogos.Dock = System.Windows.Forms.DockStyle.Left;
        lstCatalogos.Name = "lstCatalogos";
        lstCatalogos.Size = new System.Drawing.Size(250, 576);
        lstCatalogos.TabIndex = 0;
        lstCatalogos.SelectedIndexChanged += lstCatalogos_SelectedIndexChanged;
        //
        // lblAyuda
        //
        lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblAyuda.Dock = System.Windows.Forms.DockStyle.Top;
        lblAyuda.Name = "lblAyuda";
        lblAyuda.Padding = new System.Windows.Forms.Padding(8, 6, 8, 6);
        lblAyuda.TabIndex = 1;
        lblAyuda.Text = "Elija un catálogo de la izquierda.";
        //
        // gridControl1
        //
        gridControl1.Dock = System.Windows.Forms.DockStyle.Fill;
        gridControl1.MainView = gridView1;
        gridControl1.MenuManager = barManager1;
        gridControl1.Name = "gridControl1";
        gridControl1.TabIndex = 2;
        gridControl1.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gridView1 });
        //
        // gridView1
        //
        gridView1.GridControl = gridControl1;
        gridView1.Name = "gridView1";
        gridView1.OptionsBehavior.Editable = false;
        gridView1.OptionsView.ShowGroupPanel = false;
        gridView1.DoubleClick += gridView1_DoubleClick;
        //
        // FrmCrmCatalogos
        //
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(1000, 600);
        Controls.Add(gridControl1);
        Controls.Add(lblAyuda);
        Controls.Add(lstCatalogos);
        Controls.Add(barDockControlLeft);
        Controls.Add(barDockControlRight);
        Controls.Add(barDockControlBottom);
        Controls.Add(barDockControlTop);
        Name = "FrmCrmCatalogos";
        Text = "Catálogos del embudo";
        WindowState = System.Windows.Forms.FormWindowState.Maximized;
        Load += FrmCrmCatalogos_Load;
        ((System.ComponentModel.ISupportInitialize)barManager1).EndInit();
        ((System.ComponentModel.ISupportInitialize)lstCatalogos).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridControl1).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridView1).EndInit();
        ResumeLayout(false);
        PerformLayout();
    }
}
