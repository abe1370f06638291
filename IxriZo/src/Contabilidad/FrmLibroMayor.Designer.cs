namespace IxriZo.Contabilidad;

partial class FrmLibroMayor
{
    /// <summary>Variable del diseñador.</summary>
    private System.ComponentModel.IContainer components = null;

    /// <summary>Libera recursos utilizados por el formulario.</summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
            components.Dispose();
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>Método necesario para compatibilidad con el diseñador; no se modifica calquiera tipo de código.</summary>
    private void InitializeComponent()
    {
        this._piezaCuenta = new System.Windows.Forms.FlowLayoutPanel();
        this._lblCuenta = new DevExpress.XtraEditors.LabelControl();
        this._cuenta = new DevExpress.XtraEditors.LookUpEdit();
        this.Banda.SuspendLayout();
        this._piezaCuenta.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)(this._cuenta.Properties)).BeginInit();
        this.SuspendLayout();
        // 
        // Banda
        // 
        this.Banda.Controls.Add(this._piezaCuenta);
        // 
        // _piezaCuenta
        // 
        this._piezaCuenta.AutoSize = true;
        this._piezaCuenta.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        this._piezaCuenta.Controls.Add(this._lblCuenta);
        this._piezaCuenta.Controls.Add(this._cuenta);
        this._piezaCuenta.Location = new System.Drawing.Point(640, 6);
        this._piezaCuenta.Margin = new System.Windows.Forms.Padding(0, 0, 10, 4);
        this._piezaCuenta.Name = "_piezaCuenta";
        this._piezaCuenta.Size = new System.Drawing.Size(350, 25);
        this._piezaCuenta.TabIndex = 5;
        this._piezaCuenta.WrapContents = false;
        // 
        // _lblCuenta
        // 
        this._lblCuenta.Location = new System.Drawing.Point(0, 5);
        this._lblCuenta.Margin = new System.Windows.Forms.Padding(0, 5, 6, 0);
        this._lblCuenta.Name = "_lblCuenta";
        this._lblCuenta.Size = new System.Drawing.Size(44, 15);
        this._lblCuenta.TabIndex = 0;
        this._lblCuenta.Text = "Cuenta:";
        // 
        // _cuenta
        // 
        this._cuenta.Location = new System.Drawing.Point(50, 2);
        this._cuenta.Margin = new System.Windows.Forms.Padding(0, 2, 0, 0);
        this._cuenta.Name = "_cuenta";
        this._cuenta.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[] {
        new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)});
        this._cuenta.Properties.Columns.AddRange(new DevExpress.XtraEditors.Controls.LookUpColumnInfo[] {
        new DevExpress.XtraEditors.Controls.LookUpColumnInfo("Etiqueta", "Cuenta")});
        this._cuenta.Properties.DisplayMember = "Etiqueta";
        this._cuenta.Properties.NullText = "(elija una cuenta de detalle)";
        this._cuenta.Properties.ValueMember = "Codigo";
        this._cuenta.Size = new System.Drawing.Size(300, 20);
        this._cuenta.TabIndex = 1;
        // 
        // FrmLibroMayor
        // 
        this.ClientSize = new System.Drawing.Size(980, 600);
        this.Name = "FrmLibroMayor";
        this.Text = "Libro mayor y auxiliares";
        this.Load += new System.EventHandler(this.FrmLibroMayor_Load);
        this.Banda.ResumeLayout(false);
        this.Banda.PerformLayout();
        this._piezaCuenta.ResumeLayout(false);
        this._piezaCuenta.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)(this._cuenta.Properties)).EndInit();
        this.ResumeLayout(false);
        this.PerformLayout();
    }

    #endregion

    private System.Windows.Forms.FlowLayoutPanel _piezaCuenta;
    private DevExpress.XtraEditors.LabelControl _lblCuenta;
    private DevExpress.XtraEditors.LookUpEdit _cuenta;
}
