using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Configuracion;

partial class FrmImportarIni
{
    private IContainer? components;
    private TableLayoutPanel tlpContenido = null!;
    private LabelControl lblTitulo = null!;
    private LabelControl lblEstado = null!;
    private GridControl gridPlan = null!;
    private GridView gvPlan = null!;
    private GridColumn colClave = null!;
    private GridColumn colValorBase = null!;
    private GridColumn colValorIni = null!;
    private GridColumn colQueSeHara = null!;
    private FlowLayoutPanel flpBotones = null!;
    private SimpleButton btnCerrar = null!;
    private SimpleButton btnAplicar = null!;
    private SimpleButton btnUsarIniNetPay = null!;
    private SimpleButton btnConservarBaseNetPay = null!;

    protected override void Dispose(bool disposing)
    {
        if (disposing && components is not null) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.tlpContenido = new TableLayoutPanel();
        this.lblTitulo = new LabelControl();
        this.lblEstado = new LabelControl();
        this.gridPlan = new GridControl();
        this.gvPlan = new GridView();
        this.colClave = new GridColumn();
        this.colValorBase = new GridColumn();
        this.colValorIni = new GridColumn();
        this.colQueSeHara = new GridColumn();
        this.flpBotones = new FlowLayoutPanel();
        this.btnUsarIniNetPay = new SimpleButton();
        this.btnConservarBaseNetPay = new SimpleButton();
        this.btnAplicar = new SimpleButton();
        this.btnCerrar = new SimpleButton();
        this.tlpContenido.SuspendLayout();
        this.flpBotones.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.gridPlan).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.gvPlan).BeginInit();
        this.SuspendLayout();
        //
        // tlpContenido
        //
        this.tlpContenido.ColumnCount = 1;
        this.tlpContenido.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        this.tlpContenido.Controls.Add(this.lblTitulo, 0, 0);
        this.tlpContenido.Controls.Add(this.lblEstado, 0, 1);
        this.tlpContenido.Controls.Add(this.gridPlan, 0, 2);
        this.tlpContenido.Controls.Add(this.flpBotones, 0, 3);
        this.tlpContenido.Dock = DockStyle.Fill;
        this.tlpContenido.Name = "tlpContenido";
        this.tlpContenido.Padding = new Padding(12);
        this.tlpContenido.RowCount = 4;
        this.tlpContenido.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpContenido.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpContenido.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        this.tlpContenido.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        this.tlpContenido.Size = new Size(760, 480);
        this.tlpContenido.TabIndex = 0;
        //
        // lblTitulo
        //
        this.lblTitulo.Appearance.Options.UseTextOptions = true;
        this.lblTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        this.lblTitulo.Dock = DockStyle.Fill;
        this.lblTitulo.Margin = new Padding(3, 3, 3, 6);
        this.lblTitulo.Name = "lblTitulo";
        this.lblTitulo.TabIndex = 0;
        this.lblTitulo.Text = "Las opciones de esta caja que todavía vivían en su conexion.ini se copian a la " +
                              "base de datos como valores de esta caja. Si la base ya tiene un valor para esta caja, se conserva el de la base. " +
                              "Las contraseñas y los tokens se enseñan como «(secreto)» y se vuelven a cifrar en esta computadora. " +
                              "La configuración de NetPay se copia con los valores con los que la caja cobra hoy; si la base ya tiene otra para esta caja, se elige cuál se conserva. El conexion.ini no se modifica.";
        //
        // lblEstado
        //
        this.lblEstado.Appearance.Options.UseTextOptions = true;
        this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblEstado.AutoSizeMode = LabelAutoSizeMode.Vertical;
        this.lblEstado.Dock = DockStyle.Fill;
        this.lblEstado.Margin = new Padding(3, 3, 3, 6);
        this.lblEstado.Name = "lblEstado";
        this.lblEstado.TabIndex = 1;
        //
        // gridPlan
        //
        this.gridPlan.Dock = DockStyle.Fill;
        this.gridPlan.MainView = this.gvPlan;
        this.gridPlan.Name = "gridPlan";
        this.gridPlan.TabIndex = 2;
        this.gridPlan.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.gvPlan });
        //
        // gvPlan
        //
        this.gvPlan.Columns.AddRange(new GridColumn[] { this.colClave, this.colValorBase, this.colValorIni, this.colQueSeHara });
        this.gvPlan.GridControl = this.gridPlan;
        this.gvPlan.Name = "gvPlan";
        this.gvPlan.OptionsBehavior.AutoPopulateColumns = false;
        this.gvPlan.OptionsBehavior.Editable = false;
        this.gvPlan.OptionsCustomization.AllowGroup = false;
        this.gvPlan.OptionsView.ColumnAutoWidth = true;
        this.gvPlan.OptionsView.RowAutoHeight = true;
        this.gvPlan.OptionsView.ShowGroupPanel = false;
        this.gvPlan.OptionsView.ShowIndicator = false;
        //
        // colClave
        //
        this.colClave.Caption = "Clave";
        this.colClave.FieldName = "Clave";
        this.colClave.Name = "colClave";
        this.colClave.Visible = true;
        this.colClave.VisibleIndex = 0;
        this.colClave.Width = 170;
        //
        // colValorBase
        //
        this.colValorBase.Caption = "Valor en la base";
        this.colValorBase.FieldName = "ValorEnBase";
        this.colValorBase.Name = "colValorBase";
        this.colValorBase.Visible = true;
        this.colValorBase.VisibleIndex = 1;
        this.colValorBase.Width = 150;
        //
        // colValorIni
        //
        this.colValorIni.Caption = "Valor del conexion.ini";
        this.colValorIni.FieldName = "ValorDelIni";
        this.colValorIni.Name = "colValorIni";
        this.colValorIni.Visible = true;
        this.colValorIni.VisibleIndex = 2;
        this.colValorIni.Width = 150;
        //
        // colQueSeHara
        //
        this.colQueSeHara.Caption = "Qué se hará";
        this.colQueSeHara.FieldName = "QueSeHara";
        this.colQueSeHara.Name = "colQueSeHara";
        this.colQueSeHara.Visible = true;
        this.colQueSeHara.VisibleIndex = 3;
        this.colQueSeHara.Width = 260;
        //
        // flpBotones
        //
        this.flpBotones.AutoSize = true;
        this.flpBotones.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        this.flpBotones.Controls.Add(this.btnCerrar);
        this.flpBotones.Controls.Add(this.btnAplicar);
        this.flpBotones.Controls.Add(this.btnUsarIniNetPay);
        this.flpBotones.Controls.Add(this.btnConservarBaseNetPay);
        this.flpBotones.Dock = DockStyle.Fill;
        this.flpBotones.FlowDirection = FlowDirection.RightToLeft;
        this.flpBotones.Name = "flpBotones";
        this.flpBotones.TabIndex = 3;
        this.flpBotones.WrapContents = true;
        //
        // btnUsarIniNetPay
        //
        this.btnUsarIniNetPay.MinimumSize = new Size(150, 36);
        this.btnUsarIniNetPay.Name = "btnUsarIniNetPay";
        this.btnUsarIniNetPay.TabIndex = 2;
        this.btnUsarIniNetPay.Text = "Usar la del conexion.ini";
        this.btnUsarIniNetPay.Visible = false;
        this.btnUsarIniNetPay.Click += this.btnUsarIniNetPay_Click;
        //
        // btnConservarBaseNetPay
        //
        this.btnConservarBaseNetPay.MinimumSize = new Size(150, 36);
        this.btnConservarBaseNetPay.Name = "btnConservarBaseNetPay";
        this.btnConservarBaseNetPay.TabIndex = 3;
        this.btnConservarBaseNetPay.Text = "Conservar la de la base";
        this.btnConservarBaseNetPay.Visible = false;
        this.btnConservarBaseNetPay.Click += this.btnConservarBaseNetPay_Click;
        //
        // btnAplicar
        //
        this.btnAplicar.Enabled = false;
        this.btnAplicar.MinimumSize = new Size(150, 36);
        this.btnAplicar.Name = "btnAplicar";
        this.btnAplicar.TabIndex = 0;
        this.btnAplicar.Text = "Aplicar";
        this.btnAplicar.Click += this.btnAplicar_Click;
        //
        // btnCerrar
        //
        this.btnCerrar.DialogResult = DialogResult.Cancel;
        this.btnCerrar.MinimumSize = new Size(110, 36);
        this.btnCerrar.Name = "btnCerrar";
        this.btnCerrar.TabIndex = 1;
        this.btnCerrar.Text = "Cerrar";
        //
        // FrmImportarIni
        //
        this.AutoScaleDimensions = new SizeF(6F, 13F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.CancelButton = this.btnCerrar;
        this.ClientSize = new Size(760, 480);
        this.Controls.Add(this.tlpContenido);
        this.MinimizeBox = false;
        this.MinimumSize = new Size(560, 380);
        this.Name = "FrmImportarIni";
        this.ShowInTaskbar = false;
        this.StartPosition = FormStartPosition.CenterParent;
        this.Text = "Importar del conexion.ini";
        this.Load += this.FrmImportarIni_Load;
        this.tlpContenido.ResumeLayout(false);
        this.tlpContenido.PerformLayout();
        this.flpBotones.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this.gvPlan).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.gridPlan).EndInit();
        this.ResumeLayout(false);
    }
}
