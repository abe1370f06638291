using DevExpress.XtraGrid.Views.Base;

namespace IxriZo.Nomina;

partial class FrmNominaRegistrosPatronales
{
    private System.ComponentModel.IContainer components = null;
    private DevExpress.XtraGrid.GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView view;
    private DevExpress.XtraGrid.Columns.GridColumn colRegistro;
    private DevExpress.XtraGrid.Columns.GridColumn colDescripcion;
    private DevExpress.XtraGrid.Columns.GridColumn colActivo;
    private System.Windows.Forms.FlowLayoutPanel flpCampos;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaRegistro;
    private DevExpress.XtraEditors.LabelControl lblRegistro;
    private DevExpress.XtraEditors.TextEdit txtRegistro;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaDescripcion;
    private DevExpress.XtraEditors.LabelControl lblDescripcion;
    private DevExpress.XtraEditors.TextEdit txtDescripcion;
    private DevExpress.XtraGrid.Columns.GridColumn colPrima;
    private DevExpress.XtraGrid.Columns.GridColumn colIsn;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaPrima;
    private DevExpress.XtraEditors.LabelControl lblPrima;
    private DevExpress.XtraEditors.TextEdit txtPrima;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaIsn;
    private System.Windows.Forms.TableLayoutPanel tlpCeldaRazon;
    private DevExpress.XtraEditors.LabelControl lblRazon;
    private DevExpress.XtraEditors.LookUpEdit lkpRazon;
    private DevExpress.XtraEditors.LabelControl lblIsn;
    private DevExpress.XtraEditors.TextEdit txtIsn;
    private DevExpress.XtraEditors.CheckEdit chkActivo;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private DevExpress.XtraEditors.SimpleButton btnNuevo;
    private DevExpress.XtraEditors.SimpleButton btnGuardar;
    private DevExpress.XtraEditors.SimpleButton btnCerrar;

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
        this.grid = new DevExpress.XtraGrid.GridControl();
        this.view = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.colRegistro = new DevExpress.XtraGrid.Columns.GridColumn();
        this.colDescripcion = new DevExpress.XtraGrid.Columns.GridColumn();
        this.colActivo = new DevExpress.XtraGrid.Columns.GridColumn();
        this.colPrima = new DevExpress.XtraGrid.Columns.GridColumn();
        this.colIsn = new DevExpress.XtraGrid.Columns.GridColumn();
        this.flpCampos = new System.Windows.Forms.FlowLayoutPanel();
        this.tlpCeldaRegistro = new System.Windows.Forms.TableLayoutPanel();
        this.lblRegistro = new DevExpress.XtraEditors.LabelControl();
        this.txtRegistro = new DevExpress.XtraEditors.TextEdit();
        this.tlpCeldaDescripcion = new System.Windows.Forms.TableLayoutPanel();
        this.lblDescripcion = new DevExpress.XtraEditors.LabelControl();
        this.txtDescripcion = new DevExpress.XtraEditors.TextEdit();
        this.tlpCeldaPrima = new System.Windows.Forms.TableLayoutPanel();
        this.lblPrima = new DevExpress.XtraEditors.LabelControl();
        this.txtPrima = new DevExpress.XtraEditors.TextEdit();
        this.tlpCeldaIsn = new System.Windows.Forms.TableLayoutPanel();
        this.tlpCeldaRazon = new System.Windows.Forms.TableLayoutPanel();
        this.lblRazon = new DevExpress.XtraEditors.LabelControl();
        this.lkpRazon = new DevExpress.XtraEditors.LookUpEdit();
        this.lblIsn = new DevExpress.XtraEditors.LabelControl();
        this.txtIsn = new DevExpress.XtraEditors.TextEdit();
        this.chkActivo = new DevExpress.XtraEditors.CheckEdit();
        this.flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        this.btnNuevo = new DevExpress.XtraEditors.SimpleButton();
        this.btnGuardar = new DevExpress.XtraEditors.SimpleButton();
        this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)this.grid).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.view).BeginInit();
        this.flpCampos.SuspendLayout();
        this.tlpCeldaRegistro.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.txtRegistro.Properties).BeginInit();
        this.tlpCeldaDescripcion.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.txtDescripcion.Properties).BeginInit();
        this.tlpCeldaPrima.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.txtPrima.Properties).BeginInit();
        this.tlpCeldaIsn.SuspendLayout();
        this.tlpCeldaRazon.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.lkpRazon.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.txtIsn.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.chkActivo.Properties).BeginInit();
        this.flpBotones.SuspendLayout();
        this.SuspendLayout();
        // grid
        this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this.grid.MainView = this.view;
        this.grid.Name = "grid";
        this.grid.TabIndex = 2;
        this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.view });
        // view
        this.view.Columns.AddRange(new DevExpress.XtraGrid.Columns.GridColumn[] { this.colRegistro, this.colDescripcion, this.colPrima, this.colIsn, this.colActivo });
        this.view.GridControl = this.grid;
        this.view.Name = "view";
        this.view.OptionsBehavior.Editable = false;
        this.view.OptionsSelection.EnableAppearanceFocusedCell = false;
        this.view.OptionsView.ShowGroupPanel = false;
        this.view.FocusedRowChanged += new DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventHandler(this.view_FocusedRowChanged);
        // colRegistro
        this.colRegistro.Caption = "Registro patronal";
        this.colRegistro.FieldName = "Registro";
        this.colRegistro.Name = "colRegistro";
        this.colRegistro.Visible = true;
        this.colRegistro.VisibleIndex = 0;
        this.colRegistro.Width = 160;
        // colDescripcion
        this.colDescripcion.Caption = "Descripción";
        this.colDescripcion.FieldName = "Descripcion";
        this.colDescripcion.Name = "colDescripcion";
        this.colDescripcion.Visible = true;
        this.colDescripcion.VisibleIndex = 1;
        this.colDescripcion.Width = 220;
        // colPrima
        this.colPrima.Caption = "Prima de riesgo (%)";
        this.colPrima.FieldName = "Prima";
        this.colPrima.Name = "colPrima";
        this.colPrima.Visible = true;
        this.colPrima.VisibleIndex = 2;
        this.colPrima.Width = 110;
        // colIsn
        this.colIsn.Caption = "Impuesto sobre nóminas (%)";
        this.colIsn.FieldName = "Isn";
        this.colIsn.Name = "colIsn";
        this.colIsn.Visible = true;
        this.colIsn.VisibleIndex = 3;
        this.colIsn.Width = 140;
        // colActivo
        this.colActivo.Caption = "Activo";
        this.colActivo.FieldName = "Activo";
        this.colActivo.Name = "colActivo";
        this.colActivo.Visible = true;
        this.colActivo.VisibleIndex = 4;
        this.colActivo.Width = 70;
        // flpCampos
        this.flpCampos.AutoSize = true;
        this.flpCampos.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flpCampos.Controls.Add(this.tlpCeldaRegistro);
        this.flpCampos.Controls.Add(this.tlpCeldaDescripcion);
        this.flpCampos.Controls.Add(this.tlpCeldaPrima);
        this.flpCampos.Controls.Add(this.tlpCeldaIsn);
        this.flpCampos.Controls.Add(this.tlpCeldaRazon);
        this.flpCampos.Controls.Add(this.chkActivo);
        this.flpCampos.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.flpCampos.Name = "flpCampos";
        this.flpCampos.Padding = new System.Windows.Forms.Padding(6, 6, 6, 2);
        this.flpCampos.TabIndex = 0;
        // tlpCeldaRegistro
        this.tlpCeldaRegistro.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaRegistro.AutoSize = true;
        this.tlpCeldaRegistro.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaRegistro.ColumnCount = 2;
        this.tlpCeldaRegistro.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tlpCeldaRegistro.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tlpCeldaRegistro.Controls.Add(this.lblRegistro, 0, 0);
        this.tlpCeldaRegistro.Controls.Add(this.txtRegistro, 1, 0);
        this.tlpCeldaRegistro.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaRegistro.Name = "tlpCeldaRegistro";
        this.tlpCeldaRegistro.RowCount = 1;
        this.tlpCeldaRegistro.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpCeldaRegistro.TabIndex = 0;
        // lblRegistro
        this.lblRegistro.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblRegistro.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblRegistro.Name = "lblRegistro";
        this.lblRegistro.TabIndex = 0;
        this.lblRegistro.Text = "Registro patronal:";
        // txtRegistro
        this.txtRegistro.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.txtRegistro.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.txtRegistro.Name = "txtRegistro";
        this.txtRegistro.Properties.MaxLength = 20;
        this.txtRegistro.Size = new System.Drawing.Size(180, 20);
        this.txtRegistro.TabIndex = 1;
        // tlpCeldaDescripcion
        this.tlpCeldaDescripcion.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaDescripcion.AutoSize = true;
        this.tlpCeldaDescripcion.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaDescripcion.ColumnCount = 2;
        this.tlpCeldaDescripcion.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tlpCeldaDescripcion.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tlpCeldaDescripcion.Controls.Add(this.lblDescripcion, 0, 0);
        this.tlpCeldaDescripcion.Controls.Add(this.txtDescripcion, 1, 0);
        this.tlpCeldaDescripcion.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaDescripcion.Name = "tlpCeldaDescripcion";
        this.tlpCeldaDescripcion.RowCount = 1;
        this.tlpCeldaDescripcion.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpCeldaDescripcion.TabIndex = 1;
        // lblDescripcion
        this.lblDescripcion.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblDescripcion.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblDescripcion.Name = "lblDescripcion";
        this.lblDescripcion.TabIndex = 0;
        this.lblDescripcion.Text = "Descripción:";
        // txtDescripcion
        this.txtDescripcion.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.txtDescripcion.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.txtDescripcion.Name = "txtDescripcion";
        this.txtDescripcion.Size = new System.Drawing.Size(240, 20);
        this.txtDescripcion.TabIndex = 1;
        // tlpCeldaPrima
        this.tlpCeldaPrima.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaPrima.AutoSize = true;
        this.tlpCeldaPrima.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaPrima.ColumnCount = 2;
        this.tlpCeldaPrima.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tlpCeldaPrima.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tlpCeldaPrima.Controls.Add(this.lblPrima, 0, 0);
        this.tlpCeldaPrima.Controls.Add(this.txtPrima, 1, 0);
        this.tlpCeldaPrima.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaPrima.Name = "tlpCeldaPrima";
        this.tlpCeldaPrima.RowCount = 1;
        this.tlpCeldaPrima.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpCeldaPrima.TabIndex = 2;
        // lblPrima
        this.lblPrima.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblPrima.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblPrima.Name = "lblPrima";
        this.lblPrima.TabIndex = 0;
        this.lblPrima.Text = "Prima de riesgo (%):";
        // txtPrima
        this.txtPrima.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.txtPrima.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.txtPrima.Name = "txtPrima";
        this.txtPrima.Properties.MaxLength = 12;
        this.txtPrima.Size = new System.Drawing.Size(90, 20);
        this.txtPrima.TabIndex = 1;
        // tlpCeldaIsn
        this.tlpCeldaIsn.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaIsn.AutoSize = true;
        this.tlpCeldaIsn.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaIsn.ColumnCount = 2;
        this.tlpCeldaIsn.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tlpCeldaIsn.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tlpCeldaIsn.Controls.Add(this.lblIsn, 0, 0);
        this.tlpCeldaIsn.Controls.Add(this.txtIsn, 1, 0);
        this.tlpCeldaIsn.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaIsn.Name = "tlpCeldaIsn";
        this.tlpCeldaIsn.RowCount = 1;
        this.tlpCeldaIsn.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpCeldaIsn.TabIndex = 3;
        // lblIsn
        this.lblIsn.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblIsn.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblIsn.Name = "lblIsn";
        this.lblIsn.TabIndex = 0;
        this.lblIsn.Text = "Impuesto sobre nóminas (%):";
        // txtIsn
        this.txtIsn.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.txtIsn.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.txtIsn.Name = "txtIsn";
        this.txtIsn.Properties.MaxLength = 8;
        this.txtIsn.Size = new System.Drawing.Size(70, 20);
        this.txtIsn.TabIndex = 1;
        // tlpCeldaRazon
        this.tlpCeldaRazon.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpCeldaRazon.AutoSize = true;
        this.tlpCeldaRazon.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpCeldaRazon.ColumnCount = 2;
        this.tlpCeldaRazon.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tlpCeldaRazon.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
        this.tlpCeldaRazon.Controls.Add(this.lblRazon, 0, 0);
        this.tlpCeldaRazon.Controls.Add(this.lkpRazon, 1, 0);
        this.tlpCeldaRazon.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpCeldaRazon.Name = "tlpCeldaRazon";
        this.tlpCeldaRazon.RowCount = 1;
        this.tlpCeldaRazon.RowStyles.Add(new System.Windows.Forms.RowStyle());
        this.tlpCeldaRazon.TabIndex = 5;
        // lblRazon
        this.lblRazon.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblRazon.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblRazon.Name = "lblRazon";
        this.lblRazon.TabIndex = 0;
        this.lblRazon.Text = "Razón social:";
        // lkpRazon
        this.lkpRazon.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lkpRazon.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.lkpRazon.Name = "lkpRazon";
        this.lkpRazon.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] { new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo) });
        this.lkpRazon.Size = new System.Drawing.Size(240, 20);
        this.lkpRazon.TabIndex = 1;
        // chkActivo
        this.chkActivo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.chkActivo.EditValue = true;
        this.chkActivo.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.chkActivo.Name = "chkActivo";
        this.chkActivo.Properties.Caption = "Activo";
        this.chkActivo.Size = new System.Drawing.Size(80, 20);
        this.chkActivo.TabIndex = 4;
        // flpBotones
        this.flpBotones.AutoSize = true;
        this.flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flpBotones.Controls.Add(this.btnNuevo);
        this.flpBotones.Controls.Add(this.btnGuardar);
        this.flpBotones.Controls.Add(this.btnCerrar);
        this.flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.flpBotones.Name = "flpBotones";
        this.flpBotones.Padding = new System.Windows.Forms.Padding(6, 2, 6, 6);
        this.flpBotones.TabIndex = 1;
        // btnNuevo
        this.btnNuevo.Name = "btnNuevo";
        this.btnNuevo.Size = new System.Drawing.Size(90, 30);
        this.btnNuevo.TabIndex = 0;
        this.btnNuevo.Text = "Nuevo";
        this.btnNuevo.Click += new System.EventHandler(this.btnNuevo_Click);
        // btnGuardar
        this.btnGuardar.Name = "btnGuardar";
        this.btnGuardar.Size = new System.Drawing.Size(100, 30);
        this.btnGuardar.TabIndex = 1;
        this.btnGuardar.Text = "Guardar";
        this.btnGuardar.Click += new System.EventHandler(this.btnGuardar_Click);
        // btnCerrar
        this.btnCerrar.Margin = new System.Windows.Forms.Padding(18, 3, 3, 3);
        this.btnCerrar.Name = "btnCerrar";
        this.btnCerrar.Size = new System.Drawing.Size(90, 30);
        this.btnCerrar.TabIndex = 2;
        this.btnCerrar.Text = "Cerrar";
        this.btnCerrar.Click += new System.EventHandler(this.btnCerrar_Click);
        // FrmNominaRegistrosPatronales
        this.CancelButton = this.btnCerrar;
        this.ClientSize = new System.Drawing.Size(640, 420);
        this.Controls.Add(this.grid);
        this.Controls.Add(this.flpCampos);
        this.Controls.Add(this.flpBotones);
        this.Name = "FrmNominaRegistrosPatronales";
        this.Text = "Registros patronales (IMSS)";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        this.ShowInTaskbar = false;
        this.MinimizeBox = false;
        this.Load += new System.EventHandler(this.FrmNominaRegistrosPatronales_Load);
        ((System.ComponentModel.ISupportInitialize)this.grid).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.view).EndInit();
        this.flpCampos.ResumeLayout(false);
        this.flpCampos.PerformLayout();
        this.tlpCeldaRegistro.ResumeLayout(false);
        this.tlpCeldaRegistro.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.txtRegistro.Properties).EndInit();
        this.tlpCeldaDescripcion.ResumeLayout(false);
        this.tlpCeldaDescripcion.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.txtDescripcion.Properties).EndInit();
        this.tlpCeldaPrima.ResumeLayout(false);
        this.tlpCeldaPrima.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.txtPrima.Properties).EndInit();
        this.tlpCeldaIsn.ResumeLayout(false);
        this.tlpCeldaIsn.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.lkpRazon.Properties).EndInit();
        this.tlpCeldaRazon.ResumeLayout(false);
        this.tlpCeldaRazon.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)this.txtIsn.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.chkActivo.Properties).EndInit();
        this.flpBotones.ResumeLayout(false);
        this.flpBotones.PerformLayout();
        this.ResumeLayout(false);
        this.PerformLayout();
    }
}
