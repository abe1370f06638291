namespace IxriZo.Articulos;

partial class FrmGenerarVariantes
{
    private DevExpress.XtraEditors.PanelControl panelBase;
    private DevExpress.XtraEditors.LabelControl lblBase;
    private DevExpress.XtraEditors.TextEdit txtBase;
    private DevExpress.XtraEditors.SimpleButton btnBuscarBase;

    private System.Windows.Forms.TableLayoutPanel tablaEjes;
    private DevExpress.XtraEditors.LabelControl lblEje1;
    private DevExpress.XtraEditors.TextEdit txtEje1;
    private DevExpress.XtraEditors.LabelControl lblEje2;
    private DevExpress.XtraEditors.TextEdit txtEje2;
    private DevExpress.XtraEditors.LabelControl lblEje3;
    private DevExpress.XtraEditors.TextEdit txtEje3;
    private DevExpress.XtraEditors.LabelControl lblEje4;
    private DevExpress.XtraEditors.TextEdit txtEje4;

    private System.Windows.Forms.FlowLayoutPanel panelAcciones;
    private DevExpress.XtraEditors.SimpleButton btnPrevia;
    private DevExpress.XtraEditors.SimpleButton btnCrear;
    private DevExpress.XtraEditors.SimpleButton btnCerrar;

    private DevExpress.XtraGrid.GridControl gridPlan;
    private DevExpress.XtraGrid.Views.Grid.GridView vistaPlan;
    private DevExpress.XtraEditors.PanelControl panelPie;
    private DevExpress.XtraEditors.LabelControl lblAyuda;

    private System.ComponentModel.IContainer components;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.panelBase = new DevExpress.XtraEditors.PanelControl();
        this.lblBase = new DevExpress.XtraEditors.LabelControl();
        this.txtBase = new DevExpress.XtraEditors.TextEdit();
        this.btnBuscarBase = new DevExpress.XtraEditors.SimpleButton();

        this.tablaEjes = new System.Windows.Forms.TableLayoutPanel();
        this.lblEje1 = new DevExpress.XtraEditors.LabelControl();
        this.txtEje1 = new DevExpress.XtraEditors.TextEdit();
        this.lblEje2 = new DevExpress.XtraEditors.LabelControl();
        this.txtEje2 = new DevExpress.XtraEditors.TextEdit();
        this.lblEje3 = new DevExpress.XtraEditors.LabelControl();
        this.txtEje3 = new DevExpress.XtraEditors.TextEdit();
        this.lblEje4 = new DevExpress.XtraEditors.LabelControl();
        this.txtEje4 = new DevExpress.XtraEditors.TextEdit();

        this.panelAcciones = new System.Windows.Forms.FlowLayoutPanel();
        this.btnPrevia = new DevExpress.XtraEditors.SimpleButton();
        this.btnCrear = new DevExpress.XtraEditors.SimpleButton();
        this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();

        this.gridPlan = new DevExpress.XtraGrid.GridControl();
        this.vistaPlan = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.panelPie = new DevExpress.XtraEditors.PanelControl();
        this.lblAyuda = new DevExpress.XtraEditors.LabelControl();

        this.SuspendLayout();

        // panelBase — la base que se va a clonar.
        this.panelBase.Dock = System.Windows.Forms.DockStyle.Top;
        this.panelBase.Location = new System.Drawing.Point(0, 0);
        this.panelBase.Name = "panelBase";
        this.panelBase.Size = new System.Drawing.Size(820, 44);
        this.panelBase.TabIndex = 0;

        this.lblBase.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblBase.Location = new System.Drawing.Point(12, 15);
        this.lblBase.Name = "lblBase";
        this.lblBase.Size = new System.Drawing.Size(110, 16);
        this.lblBase.TabIndex = 0;
        this.lblBase.Text = "Artículo base:";

        this.txtBase.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        this.txtBase.Location = new System.Drawing.Point(128, 12);
        this.txtBase.Name = "txtBase";
        this.txtBase.Size = new System.Drawing.Size(560, 20);
        this.txtBase.TabIndex = 1;

        this.btnBuscarBase.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        this.btnBuscarBase.Location = new System.Drawing.Point(696, 10);
        this.btnBuscarBase.Name = "btnBuscarBase";
        this.btnBuscarBase.Size = new System.Drawing.Size(110, 24);
        this.btnBuscarBase.TabIndex = 2;
        this.btnBuscarBase.Text = "&Buscar...";
        this.btnBuscarBase.Click += new System.EventHandler(this.BtnBuscarBase_Click);

        // tablaEjes — cuatro filas fijas, bajo el encabezado y por ENCIMA de la grilla para que
        // la previa y los botones no se le encimen. Una tabla y no controles a mano: el ancho
        // de los cuadros se reparte solo con la ventana y no se quita nada al recortarse.
        this.tablaEjes.Dock = System.Windows.Forms.DockStyle.Top;
        this.tablaEjes.Location = new System.Drawing.Point(0, 44);
        this.tablaEjes.Name = "tablaEjes";
        this.tablaEjes.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
        this.tablaEjes.RowCount = 4;
        this.tablaEjes.Size = new System.Drawing.Size(820, 124);
        this.tablaEjes.TabIndex = 1;
        this.tablaEjes.ColumnCount = 2;
        this.tablaEjes.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 116F));
        this.tablaEjes.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));

        this.lblEje1.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblEje1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblEje1.Name = "lblEje1";
        this.lblEje1.Size = new System.Drawing.Size(110, 22);
        this.lblEje1.TabIndex = 0;
        this.lblEje1.Text = "Marca:";

        this.txtEje1.Dock = System.Windows.Forms.DockStyle.Fill;
        this.txtEje1.Name = "txtEje1";
        this.txtEje1.Size = new System.Drawing.Size(660, 20);
        this.txtEje1.TabIndex = 1;

        this.lblEje2.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblEje2.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblEje2.Name = "lblEje2";
        this.lblEje2.Size = new System.Drawing.Size(110, 22);
        this.lblEje2.TabIndex = 2;
        this.lblEje2.Text = "Estilo:";

        this.txtEje2.Dock = System.Windows.Forms.DockStyle.Fill;
        this.txtEje2.Name = "txtEje2";
        this.txtEje2.Size = new System.Drawing.Size(660, 20);
        this.txtEje2.TabIndex = 3;

        this.lblEje3.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblEje3.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblEje3.Name = "lblEje3";
        this.lblEje3.Size = new System.Drawing.Size(110, 22);
        this.lblEje3.TabIndex = 4;
        this.lblEje3.Text = "Color:";

        this.txtEje3.Dock = System.Windows.Forms.DockStyle.Fill;
        this.txtEje3.Name = "txtEje3";
        this.txtEje3.Size = new System.Drawing.Size(660, 20);
        this.txtEje3.TabIndex = 5;

        this.lblEje4.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblEje4.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblEje4.Name = "lblEje4";
        this.lblEje4.Size = new System.Drawing.Size(110, 22);
        this.lblEje4.TabIndex = 6;
        this.lblEje4.Text = "Medida:";

        this.txtEje4.Dock = System.Windows.Forms.DockStyle.Fill;
        this.txtEje4.Name = "txtEje4";
        this.txtEje4.Size = new System.Drawing.Size(660, 20);
        this.txtEje4.TabIndex = 7;

        // panelAcciones — FlowLayout en vez de SimpleButton anclados: los botones se acomodan
        // solos y bajan de renglón si la ventana se angosta.
        this.panelAcciones.AutoSize = true;
        this.panelAcciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.panelAcciones.Dock = System.Windows.Forms.DockStyle.Top;
        this.panelAcciones.Location = new System.Drawing.Point(0, 168);
        this.panelAcciones.MinimumSize = new System.Drawing.Size(0, 44);
        this.panelAcciones.Name = "panelAcciones";
        this.panelAcciones.Padding = new System.Windows.Forms.Padding(8);
        this.panelAcciones.Size = new System.Drawing.Size(820, 44);
        this.panelAcciones.TabIndex = 2;
        this.panelAcciones.WrapContents = true;

        this.btnPrevia.Name = "btnPrevia";
        this.btnPrevia.Size = new System.Drawing.Size(140, 28);
        this.btnPrevia.TabIndex = 0;
        this.btnPrevia.Text = "&Ver qué se va a crear";
        this.btnPrevia.Click += new System.EventHandler(this.BtnPrevia_Click);

        this.btnCrear.Enabled = false;
        this.btnCrear.Name = "btnCrear";
        this.btnCrear.Size = new System.Drawing.Size(140, 28);
        this.btnCrear.TabIndex = 1;
        this.btnCrear.Text = "&Crear artículos";
        this.btnCrear.Click += new System.EventHandler(this.BtnCrear_Click);

        this.btnCerrar.Name = "btnCerrar";
        this.btnCerrar.Size = new System.Drawing.Size(100, 28);
        this.btnCerrar.TabIndex = 2;
        this.btnCerrar.Text = "Ce&rrar";
        this.btnCerrar.Click += new System.EventHandler(this.BtnCerrar_Click);

        // gridPlan — la previa.
        this.gridPlan.Dock = System.Windows.Forms.DockStyle.Fill;
        this.gridPlan.Location = new System.Drawing.Point(0, 212);
        this.gridPlan.MainView = this.vistaPlan;
        this.gridPlan.Name = "gridPlan";
        this.gridPlan.Size = new System.Drawing.Size(820, 254);
        this.gridPlan.TabIndex = 3;
        this.gridPlan.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.vistaPlan });

        this.vistaPlan.GridControl = this.gridPlan;
        this.vistaPlan.Name = "vistaPlan";
        this.vistaPlan.OptionsBehavior.Editable = false;
        this.vistaPlan.OptionsView.ShowGroupPanel = false;

        // panelPie — la ayuda, abajo de la grilla.
        this.panelPie.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.panelPie.Location = new System.Drawing.Point(0, 466);
        this.panelPie.Name = "panelPie";
        this.panelPie.Size = new System.Drawing.Size(820, 44);
        this.panelPie.TabIndex = 4;

        this.lblAyuda.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblAyuda.Dock = System.Windows.Forms.DockStyle.Fill;
        this.lblAyuda.Location = new System.Drawing.Point(2, 2);
        this.lblAyuda.Name = "lblAyuda";
        this.lblAyuda.Padding = new System.Windows.Forms.Padding(10, 0, 10, 0);
        this.lblAyuda.Size = new System.Drawing.Size(816, 40);
        this.lblAyuda.TabIndex = 0;
        this.lblAyuda.Text = "Separe los valores de cada eje con comas. Los artículos se crean CLONANDO el base: heredan familia, impuestos, unidad, precio y costo.";

        // FrmGenerarVariantes
        this.ClientSize = new System.Drawing.Size(820, 510);
        this.Controls.Add(this.gridPlan);
        this.Controls.Add(this.panelPie);
        this.Controls.Add(this.panelAcciones);
        this.Controls.Add(this.tablaEjes);
        this.Controls.Add(this.panelBase);
        this.MinimumSize = new System.Drawing.Size(640, 420);
        this.Name = "FrmGenerarVariantes";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Generar artículos por matriz (marca / estilo / color / medida)";
        this.Load += new System.EventHandler(this.FrmGenerarVariantes_Load);

        this.panelBase.Controls.Add(this.lblBase);
        this.panelBase.Controls.Add(this.txtBase);
        this.panelBase.Controls.Add(this.btnBuscarBase);
        this.tablaEjes.Controls.Add(this.lblEje1, 0, 0);
        this.tablaEjes.Controls.Add(this.txtEje1, 1, 0);
        this.tablaEjes.Controls.Add(this.lblEje2, 0, 1);
        this.tablaEjes.Controls.Add(this.txtEje2, 1, 1);
        this.tablaEjes.Controls.Add(this.lblEje3, 0, 2);
        this.tablaEjes.Controls.Add(this.txtEje3, 1, 2);
        this.tablaEjes.Controls.Add(this.lblEje4, 0, 3);
        this.tablaEjes.Controls.Add(this.txtEje4, 1, 3);
        this.panelAcciones.Controls.Add(this.btnPrevia);
        this.panelAcciones.Controls.Add(this.btnCrear);
        this.panelAcciones.Controls.Add(this.btnCerrar);
        this.panelPie.Controls.Add(this.lblAyuda);

        this.ResumeLayout(false);
    }
}
