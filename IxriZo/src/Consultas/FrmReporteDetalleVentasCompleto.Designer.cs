namespace IxriZo.Consultas;

partial class FrmReporteDetalleVentasCompleto
{
    private System.ComponentModel.IContainer components = null;

    /// <summary>Limpia los recursos que se estén usando.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    #region Código generado por el Diseñador de Windows Forms

    /// <summary>
    /// Método necesario para admitir el Diseñador. No se puede modificar
    /// el contenido de este método con el editor de código.
    /// </summary>
    private void InitializeComponent()
    {
        this.flpOpciones = new System.Windows.Forms.FlowLayoutPanel();
        this.chkCanceladas = new DevExpress.XtraEditors.CheckEdit();
        this.tlpTope = new System.Windows.Forms.TableLayoutPanel();
        this.lblTope = new DevExpress.XtraEditors.LabelControl();
        this.spTope = new DevExpress.XtraEditors.SpinEdit();
        this.lblEstado = new DevExpress.XtraEditors.LabelControl();
        this.grid = new DevExpress.XtraGrid.GridControl();
        this.vista = new DevExpress.XtraGrid.Views.Grid.GridView();
        this.flpOpciones.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.chkCanceladas.Properties)).BeginInit();
        this.tlpTope.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this.spTope.Properties)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.grid)).BeginInit();
        ((System.ComponentModel.ISupportInitialize)(this.vista)).BeginInit();
        this.SuspendLayout();
        // 
        // flpOpciones
        // 
        this.flpOpciones.AutoSize = true;
        this.flpOpciones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.flpOpciones.Controls.Add(this.chkCanceladas);
        this.flpOpciones.Controls.Add(this.tlpTope);
        this.flpOpciones.Dock = System.Windows.Forms.DockStyle.Top;
        this.flpOpciones.Name = "flpOpciones";
        this.flpOpciones.Padding = new System.Windows.Forms.Padding(8, 2, 8, 2);
        this.flpOpciones.TabIndex = 0;
        // 
        // chkCanceladas
        // 
        this.chkCanceladas.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.chkCanceladas.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.chkCanceladas.Name = "chkCanceladas";
        this.chkCanceladas.Properties.Caption = "Incluir canceladas";
        this.chkCanceladas.Size = new System.Drawing.Size(150, 20);
        this.chkCanceladas.TabIndex = 0;
        this.chkCanceladas.ToolTip = "Por omisión quedan fuera, igual que en los demás reportes de ventas, para que las cifras cuadren entre uno y otro.";
        // 
        // tlpTope
        // 
        this.tlpTope.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.tlpTope.AutoSize = true;
        this.tlpTope.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this.tlpTope.ColumnCount = 2;
        this.tlpTope.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpTope.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpTope.Controls.Add(this.lblTope, 0, 0);
        this.tlpTope.Controls.Add(this.spTope, 1, 0);
        this.tlpTope.Margin = new System.Windows.Forms.Padding(0, 3, 12, 3);
        this.tlpTope.Name = "tlpTope";
        this.tlpTope.RowCount = 1;
        this.tlpTope.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        this.tlpTope.TabIndex = 1;
        // 
        // lblTope
        // 
        this.lblTope.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.lblTope.Margin = new System.Windows.Forms.Padding(0, 3, 6, 3);
        this.lblTope.Name = "lblTope";
        this.lblTope.TabIndex = 0;
        this.lblTope.Text = "Tope de renglones:";
        // 
        // spTope
        // 
        this.spTope.Anchor = System.Windows.Forms.AnchorStyles.Left;
        this.spTope.EditValue = new decimal(new int[] {50000,0,0,0});
        this.spTope.Margin = new System.Windows.Forms.Padding(0, 3, 0, 3);
        this.spTope.Name = "spTope";
        this.spTope.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
        new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this.spTope.Properties.IsFloatValue = false;
        this.spTope.Properties.MaxValue = new decimal(new int[] {1000000,0,0,0});
        this.spTope.Properties.MinValue = new decimal(new int[] {1000,0,0,0});
        this.spTope.Size = new System.Drawing.Size(90, 20);
        this.spTope.TabIndex = 1;
        this.spTope.ToolTip = "Tope de renglones. Con todas las columnas, un rango amplio es una consulta muy pesada; si recorta, se avisa que hay más.";
        // 
        // lblEstado
        // 
        this.lblEstado.Appearance.Options.UseTextOptions = true;
        this.lblEstado.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
        this.lblEstado.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        this.lblEstado.Dock = System.Windows.Forms.DockStyle.Bottom;
        this.lblEstado.Name = "lblEstado";
        this.lblEstado.Padding = new System.Windows.Forms.Padding(10, 5, 10, 5);
        this.lblEstado.TabIndex = 2;
        this.lblEstado.Text = "Elija el periodo y presione Consultar.";
        // 
        // grid
        // 
        this.grid.Dock = System.Windows.Forms.DockStyle.Fill;
        this.grid.MainView = this.vista;
        this.grid.Name = "grid";
        this.grid.TabIndex = 1;
        this.grid.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { this.vista });
        // 
        // vista
        // 
        this.vista.GridControl = this.grid;
        this.vista.Name = "vista";
        this.vista.OptionsBehavior.Editable = false;
        this.vista.OptionsView.ColumnAutoWidth = false;
        this.vista.OptionsView.ShowAutoFilterRow = true;
        // 
        // FrmReporteDetalleVentasCompleto
        // 
        this.ClientSize = new System.Drawing.Size(1320, 700);
        this.Controls.Add(this.grid);
        this.Controls.Add(this.flpOpciones);
        this.Controls.Add(this.lblEstado);
        this.Name = "FrmReporteDetalleVentasCompleto";
        this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        this.Text = "Detalle de ventas por cliente";
        this.WindowState = System.Windows.Forms.FormWindowState.Maximized;
        this.Load += new System.EventHandler(this.FrmReporteDetalleVentasCompleto_Load);
        this.flpOpciones.ResumeLayout(false);
        this.flpOpciones.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.chkCanceladas.Properties)).EndInit();
        this.tlpTope.ResumeLayout(false);
        this.tlpTope.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this.spTope.Properties)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.grid)).EndInit();
        ((System.ComponentModel.ISupportInitialize)(this.vista)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion

    private System.Windows.Forms.FlowLayoutPanel flpOpciones;
    private DevExpress.XtraEditors.CheckEdit chkCanceladas;
    private System.Windows.Forms.TableLayoutPanel tlpTope;
    private DevExpress.XtraEditors.LabelControl lblTope;
    private DevExpress.XtraEditors.SpinEdit spTope;
    private DevExpress.XtraEditors.LabelControl lblEstado;
    private DevExpress.XtraGrid.GridControl grid;
    private DevExpress.XtraGrid.Views.Grid.GridView vista;
}
