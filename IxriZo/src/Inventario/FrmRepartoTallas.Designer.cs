using DevExpress.Utils;
using DevExpress.XtraBars;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Views.Grid;
using DevExpress.XtraGrid.Columns;

namespace IxriZo.Inventario;

public sealed partial class FrmRepartoTallas : DevExpress.XtraEditors.XtraForm
{
    private System.ComponentModel.IContainer components = null;

    private DevExpress.XtraEditors.LabelControl lblCabecera;
    private DevExpress.XtraEditors.SplitContainerControl splitCuerpo;
    private DevExpress.XtraGrid.GridControl gridPend;
    private DevExpress.XtraGrid.Views.Grid.GridView viewPend;
    private DevExpress.XtraGrid.GridControl gridTallas;
    private DevExpress.XtraGrid.Views.Grid.GridView viewTallas;
    private DevExpress.XtraEditors.PanelControl pnlPie;
    private DevExpress.XtraEditors.LabelControl lblPlan;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private DevExpress.XtraEditors.SimpleButton btnAplicar;
    private DevExpress.XtraEditors.SimpleButton btnRefrescar;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) { components.Dispose(); }
        base.Dispose(disposing);
    }

    #region Código generado por el diseñador

    private void InitializeComponent()
    {
        lblCabecera = new DevExpress.XtraEditors.LabelControl();
        splitCuerpo = new DevExpress.XtraEditors.SplitContainerControl();
        gridPend = new DevExpress.XtraGrid.GridControl();
        viewPend = new DevExpress.XtraGrid.Views.Grid.GridView();
        gridTallas = new DevExpress.XtraGrid.GridControl();
        viewTallas = new DevExpress.XtraGrid.Views.Grid.GridView();
        pnlPie = new DevExpress.XtraEditors.PanelControl();
        lblPlan = new DevExpress.XtraEditors.LabelControl();
        flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnAplicar = new DevExpress.XtraEditors.SimpleButton();
        btnRefrescar = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)splitCuerpo).BeginInit();
        ((System.ComponentModel.ISupportInitialize)splitCuerpo.Panel1).BeginInit();
        splitCuerpo.Panel1.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)splitCuerpo.Panel2).BeginInit();
        splitCuerpo.Panel2.SuspendLayout();
        splitCuerpo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)gridPend).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewPend).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gridTallas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)viewTallas).BeginInit();
        ((System.ComponentModel.ISupportInitialize)pnlPie).BeginInit();
        pnlPie.SuspendLayout();
        flpBotones.SuspendLayout();
        SuspendLayout();
        // 
        // lblCabecera
        // 
        lblCabecera.Appearance.Options.UseTextOptions = true;
        lblCabecera.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblCabecera.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblCabecera.Dock = System.Windows.Forms.DockStyle.Top;
        lblCabecera.Name = "lblCabecera";
        lblCabecera.Padding = new System.Windows.Forms.Padding(10, 6, 10, 6);
        lblCabecera.TabIndex = 0;
        lblCabecera.Text = "Estas piezas entraron al almacén sin decir de qué talla eran: no aparecen en los reportes por talla y no se pueden vender. " +
                           "Elija un renglón y reparta la cantidad entre sus tallas.";
        // 
        // splitCuerpo
        // 
        splitCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
        splitCuerpo.FixedPanel = DevExpress.XtraEditors.SplitFixedPanel.None;
        splitCuerpo.Horizontal = true;
        splitCuerpo.Name = "splitCuerpo";
        splitCuerpo.Panel1.Controls.Add(gridPend);
        splitCuerpo.Panel1.Text = "Pendientes";
        splitCuerpo.Panel2.Controls.Add(gridTallas);
        splitCuerpo.Panel2.Text = "Repartir en";
        splitCuerpo.Size = new System.Drawing.Size(1120, 500);
        splitCuerpo.SplitterPosition = 555;
        splitCuerpo.TabIndex = 1;
        // 
        // gridPend
        // 
        gridPend.Dock = System.Windows.Forms.DockStyle.Fill;
        gridPend.MainView = viewPend;
        gridPend.Name = "gridPend";
        gridPend.TabIndex = 0;
        gridPend.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewPend });
        // 
        // viewPend
        // 
        viewPend.GridControl = gridPend;
        viewPend.Name = "viewPend";
        viewPend.OptionsBehavior.Editable = false;
        viewPend.OptionsView.ColumnAutoWidth = false;
        viewPend.OptionsView.ShowGroupPanel = false;
        viewPend.FocusedRowChanged += viewPend_FocusedRowChanged;
        // 
        // gridTallas
        // 
        gridTallas.Dock = System.Windows.Forms.DockStyle.Fill;
        gridTallas.MainView = viewTallas;
        gridTallas.Name = "gridTallas";
        gridTallas.TabIndex = 0;
        gridTallas.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewTallas });
        // 
        // viewTallas
        // 
        viewTallas.GridControl = gridTallas;
        viewTallas.Name = "viewTallas";
        viewTallas.OptionsView.ColumnAutoWidth = false;
        viewTallas.OptionsView.ShowGroupPanel = false;
        viewTallas.CellValueChanged += viewTallas_CellValueChanged;
        // 
        // pnlPie
        // 
        pnlPie.Controls.Add(lblPlan);
        pnlPie.Controls.Add(flpBotones);
        pnlPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        pnlPie.Name = "pnlPie";
        pnlPie.Size = new System.Drawing.Size(1120, 84);
        pnlPie.TabIndex = 2;
        // 
        // lblPlan
        // 
        lblPlan.Appearance.Options.UseTextOptions = true;
        lblPlan.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblPlan.AutoSizeMode = LabelAutoSizeMode.None;
        lblPlan.Dock = System.Windows.Forms.DockStyle.Fill;
        lblPlan.Name = "lblPlan";
        lblPlan.Padding = new System.Windows.Forms.Padding(12, 8, 8, 4);
        lblPlan.TabIndex = 0;
        lblPlan.Text = "Elija un artículo de la izquierda.";
        // 
        // flpBotones
        // 
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnAplicar);
        flpBotones.Controls.Add(btnRefrescar);
        flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new System.Windows.Forms.Padding(6, 2, 6, 4);
        flpBotones.TabIndex = 1;
        // 
        // btnAplicar
        // 
        btnAplicar.Enabled = false;
        btnAplicar.Name = "btnAplicar";
        btnAplicar.Size = new System.Drawing.Size(160, 30);
        btnAplicar.TabIndex = 0;
        btnAplicar.Text = "Aplicar reparto";
        btnAplicar.Click += btnAplicar_Click;
        // 
        // btnRefrescar
        // 
        btnRefrescar.Name = "btnRefrescar";
        btnRefrescar.Size = new System.Drawing.Size(140, 30);
        btnRefrescar.TabIndex = 1;
        btnRefrescar.Text = "Actualizar lista";
        btnRefrescar.Click += btnRefrescar_Click;
        // 
        // FrmRepartoTallas
        // 
        ClientSize = new System.Drawing.Size(1120, 620);
        Controls.Add(splitCuerpo);
        Controls.Add(pnlPie);
        Controls.Add(lblCabecera);
        Name = "FrmRepartoTallas";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Repartir existencia por talla";
        WindowState = System.Windows.Forms.FormWindowState.Maximized;
        Load += FrmRepartoTallas_Load;
        ((System.ComponentModel.ISupportInitialize)splitCuerpo.Panel1).EndInit();
        splitCuerpo.Panel1.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitCuerpo.Panel2).EndInit();
        splitCuerpo.Panel2.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)splitCuerpo).EndInit();
        splitCuerpo.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)gridPend).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewPend).EndInit();
        ((System.ComponentModel.ISupportInitialize)gridTallas).EndInit();
        ((System.ComponentModel.ISupportInitialize)viewTallas).EndInit();
        ((System.ComponentModel.ISupportInitialize)pnlPie).EndInit();
        pnlPie.ResumeLayout(false);
        pnlPie.PerformLayout();
        flpBotones.ResumeLayout(false);
        flpBotones.PerformLayout();
        ResumeLayout(false);
        PerformLayout();
    }

    #endregion
}
