/*
 * Shows a fixed-size menu dialog whose buttons each open another form modally, owned by this one.
 * Two of the buttons check a permission through RoleGuard first, and nothing opens when that check
 * fails. Every opened form goes through Abrir, which disposes it once its dialog closes. The
 * Cerrar button is the form's CancelButton, so Escape closes the menu too.
 */
using IxriZo.Contabilidad;
using IxriZo.Security;
using IxriZo.Ventas;

namespace IxriZo.Franquicias;

public sealed class FrmFranquiciasHub : DevExpress.XtraEditors.XtraForm
{
    private System.ComponentModel.IContainer components = null!;
    private DevExpress.XtraEditors.LabelControl lblTitulo = null!;
    private System.Windows.Forms.TableLayoutPanel tlpBotones = null!;
    private DevExpress.XtraEditors.SimpleButton btnTraspaso = null!;
    private DevExpress.XtraEditors.SimpleButton btnFranquiciatarios = null!;
    private DevExpress.XtraEditors.SimpleButton btnClasificarAlmacenes = null!;
    private DevExpress.XtraEditors.SimpleButton btnCuentasContables = null!;
    private DevExpress.XtraEditors.SimpleButton btnLiquidarConsignacion = null!;
    private DevExpress.XtraEditors.SimpleButton btnReporte = null!;
    private DevExpress.XtraEditors.SimpleButton btnUsuarios = null!;
    private System.Windows.Forms.FlowLayoutPanel flpPie = null!;
    private DevExpress.XtraEditors.SimpleButton btnCerrar = null!;

    public FrmFranquiciasHub()
    {
        InitializeComponent();
        // Must run after InitializeComponent, because lblTitulo is only created there and is null
        // before.
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        lblTitulo.Appearance.ForeColor = TemaTouch.Acento;
        lblTitulo.Appearance.Options.UseForeColor = true;
    }

    private void btnTraspaso_Click(object sender, EventArgs e)
    {
        Abrir(new FrmTraspasoFranquicia());
    }

    private void btnFranquiciatarios_Click(object sender, EventArgs e)
    {
        Abrir(new FrmFranquiciatarios());
    }

    private void btnClasificarAlmacenes_Click(object sender, EventArgs e)
    {
        Abrir(new FrmClasificarAlmacenes());
    }

    private void btnCuentasContables_Click(object sender, EventArgs e)
    {
        // The check runs before the catalogue form is built, so a refused user never gets an
        // instance of it.
        if (!RoleGuard.RequirePermission(this, "FUNC_CONT_CONFIG_CUENTAS", "Catálogo de cuentas"))
            return;
        Abrir(new FrmCatalogoCuentas());
    }

    private void btnLiquidarConsignacion_Click(object sender, EventArgs e)
    {
        Abrir(new FrmLiquidarConsignacion());
    }

    private void btnReporte_Click(object sender, EventArgs e)
    {
        Abrir(new FrmReporteFranquicias());
    }

    private void btnUsuarios_Click(object sender, EventArgs e)
    {
        // Uses the strict variant of the check, unlike the accounts button. A refusal returns
        // before anything is built.
        if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_USUARIOS", "Usuarios por franquiciatario"))
            return;
        Abrir(new FrmUsuariosFranquiciatario());
    }

    private void Abrir(System.Windows.Forms.Form frm)
    {
        // ShowDialog blocks until the child closes, and the using block then disposes it, so each
        // click builds a new instance.
        using (frm)
            frm.ShowDialog(this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null) components.Dispose();
        base.Dispose(disposing);
    }

    #region Windows Form Designer generated code

    /// <summary>
    /// Four auto-sized rows hold the seven buttons, which leaves cell (1,3) empty. The fifth
    /// percentage row takes the leftover height.
    /// </summary>
    private void InitializeComponent()
    {
            this.lblTitulo = new DevExpress.XtraEditors.LabelControl();
            this.tlpBotones = new System.Windows.Forms.TableLayoutPanel();
            this.btnTraspaso = new DevExpress.XtraEditors.SimpleButton();
            this.btnFranquiciatarios = new DevExpress.XtraEditors.SimpleButton();
            this.btnClasificarAlmacenes = new DevExpress.XtraEditors.SimpleButton();
            this.btnCuentasContables = new DevExpress.XtraEditors.SimpleButton();
            this.btnLiquidarConsignacion = new DevExpress.XtraEditors.SimpleButton();
            this.btnReporte = new DevExpress.XtraEditors.SimpleButton();
            this.btnUsuarios = new DevExpress.XtraEditors.SimpleButton();
            this.flpPie = new System.Windows.Forms.FlowLayoutPanel();
            this.btnCerrar = new DevExpress.XtraEditors.SimpleButton();
            this.tlpBotones.SuspendLayout();
            this.flpPie.SuspendLayout();
            this.SuspendLayout();

            // lblTitulo
            this.lblTitulo.Appearance.FontSizeDelta = 6;
            this.lblTitulo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.lblTitulo.Appearance.Options.UseFont = true;
            this.lblTitulo.Appearance.Options.UseTextOptions = true;
            this.lblTitulo.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.lblTitulo.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
            this.lblTitulo.Dock = System.Windows.Forms.DockStyle.Top;
            this.lblTitulo.Name = "lblTitulo";
            this.lblTitulo.Padding = new System.Windows.Forms.Padding(24, 16, 24, 8);
            this.lblTitulo.TabIndex = 0;
            this.lblTitulo.Text = "Fábrica → Tiendas / Franquicias";

            // tlpBotones
            this.tlpBotones.ColumnCount = 2;
            this.tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tlpBotones.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tlpBotones.Controls.Add(this.btnTraspaso, 0, 0);
            this.tlpBotones.Controls.Add(this.btnFranquiciatarios, 1, 0);
            this.tlpBotones.Controls.Add(this.btnClasificarAlmacenes, 0, 1);
            this.tlpBotones.Controls.Add(this.btnCuentasContables, 1, 1);
            this.tlpBotones.Controls.Add(this.btnLiquidarConsignacion, 0, 2);
            this.tlpBotones.Controls.Add(this.btnReporte, 1, 2);
            this.tlpBotones.Controls.Add(this.btnUsuarios, 0, 3);
            this.tlpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tlpBotones.Name = "tlpBotones";
            this.tlpBotones.Padding = new System.Windows.Forms.Padding(18, 4, 18, 4);
            this.tlpBotones.RowCount = 5;
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 80F));
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 80F));
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 80F));
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize, 80F));
            this.tlpBotones.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.tlpBotones.TabIndex = 1;

            // btnTraspaso
            this.btnTraspaso.Appearance.FontSizeDelta = 2;
            this.btnTraspaso.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.btnTraspaso.Appearance.Options.UseFont = true;
            this.btnTraspaso.Appearance.Options.UseTextOptions = true;
            this.btnTraspaso.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.btnTraspaso.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnTraspaso.Margin = new System.Windows.Forms.Padding(6);
            this.btnTraspaso.Name = "btnTraspaso";
            this.btnTraspaso.TabIndex = 0;
            this.btnTraspaso.Text = "Nuevo traspaso / venta";
            this.btnTraspaso.Click += new System.EventHandler(this.btnTraspaso_Click);

            // btnFranquiciatarios
            this.btnFranquiciatarios.Appearance.FontSizeDelta = 2;
            this.btnFranquiciatarios.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.btnFranquiciatarios.Appearance.Options.UseFont = true;
            this.btnFranquiciatarios.Appearance.Options.UseTextOptions = true;
            this.btnFranquiciatarios.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.btnFranquiciatarios.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnFranquiciatarios.Margin = new System.Windows.Forms.Padding(6);
            this.btnFranquiciatarios.Name = "btnFranquiciatarios";
            this.btnFranquiciatarios.TabIndex = 1;
            this.btnFranquiciatarios.Text = "Franquiciatarios";
            this.btnFranquiciatarios.Click += new System.EventHandler(this.btnFranquiciatarios_Click);

            // btnClasificarAlmacenes
            this.btnClasificarAlmacenes.Appearance.FontSizeDelta = 2;
            this.btnClasificarAlmacenes.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.btnClasificarAlmacenes.Appearance.Options.UseFont = true;
            this.btnClasificarAlmacenes.Appearance.Options.UseTextOptions = true;
            this.btnClasificarAlmacenes.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.btnClasificarAlmacenes.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnClasificarAlmacenes.Margin = new System.Windows.Forms.Padding(6);
            this.btnClasificarAlmacenes.Name = "btnClasificarAlmacenes";
            this.btnClasificarAlmacenes.TabIndex = 2;
            this.btnClasificarAlmacenes.Text = "Clasificar almacenes\n(fábrica / tienda / franquicia)";
            this.btnClasificarAlmacenes.Click += new System.EventHandler(this.btnClasificarAlmacenes_Click);

            // btnCuentasContables
            this.btnCuentasContables.Appearance.FontSizeDelta = 2;
            this.btnCuentasContables.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.btnCuentasContables.Appearance.Options.UseFont = true;
            this.btnCuentasContables.Appearance.Options.UseTextOptions = true;
            this.btnCuentasContables.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.btnCuentasContables.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnCuentasContables.Margin = new System.Windows.Forms.Padding(6);
            this.btnCuentasContables.Name = "btnCuentasContables";
            this.btnCuentasContables.TabIndex = 3;
            this.btnCuentasContables.Text = "Cuentas contables";
            this.btnCuentasContables.Click += new System.EventHandler(this.btnCuentasContables_Click);

            // btnLiquidarConsignacion
            this.btnLiquidarConsignacion.Appearance.FontSizeDelta = 2;
            this.btnLiquidarConsignacion.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.btnLiquidarConsignacion.Appearance.Options.UseFont = true;
            this.btnLiquidarConsignacion.Appearance.Options.UseTextOptions = true;
            this.btnLiquidarConsignacion.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.btnLiquidarConsignacion.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnLiquidarConsignacion.Margin = new System.Windows.Forms.Padding(6);
            this.btnLiquidarConsignacion.Name = "btnLiquidarConsignacion";
            this.btnLiquidarConsignacion.TabIndex = 4;
            this.btnLiquidarConsignacion.Text = "Liquidar consignación";
            this.btnLiquidarConsignacion.Click += new System.EventHandler(this.btnLiquidarConsignacion_Click);

            // btnReporte
            this.btnReporte.Appearance.FontSizeDelta = 2;
            this.btnReporte.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.btnReporte.Appearance.Options.UseFont = true;
            this.btnReporte.Appearance.Options.UseTextOptions = true;
            this.btnReporte.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.btnReporte.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnReporte.Margin = new System.Windows.Forms.Padding(6);
            this.btnReporte.Name = "btnReporte";
            this.btnReporte.TabIndex = 5;
            this.btnReporte.Text = "Reportes: utilidad diferida / margen";
            this.btnReporte.Click += new System.EventHandler(this.btnReporte_Click);

            // btnUsuarios
            this.btnUsuarios.Appearance.FontSizeDelta = 2;
            this.btnUsuarios.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
            this.btnUsuarios.Appearance.Options.UseFont = true;
            this.btnUsuarios.Appearance.Options.UseTextOptions = true;
            this.btnUsuarios.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.NoWrap;
            this.btnUsuarios.Dock = System.Windows.Forms.DockStyle.Fill;
            this.btnUsuarios.Margin = new System.Windows.Forms.Padding(6);
            this.btnUsuarios.Name = "btnUsuarios";
            this.btnUsuarios.TabIndex = 6;
            this.btnUsuarios.Text = "Usuarios por franquiciatario\n(qué tiendas ve cada usuario)";
            this.btnUsuarios.Click += new System.EventHandler(this.btnUsuarios_Click);

            // flpPie
            this.flpPie.AutoSize = true;
            this.flpPie.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.flpPie.Controls.Add(this.btnCerrar);
            this.flpPie.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.flpPie.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.flpPie.Name = "flpPie";
            this.flpPie.Padding = new System.Windows.Forms.Padding(18, 6, 18, 12);
            this.flpPie.TabIndex = 2;

            // btnCerrar
            this.btnCerrar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.btnCerrar.Name = "btnCerrar";
            this.btnCerrar.Size = new System.Drawing.Size(110, 32);
            this.btnCerrar.TabIndex = 0;
            this.btnCerrar.Text = "Cerrar";

            // Form
            this.CancelButton = this.btnCerrar;
            this.ClientSize = new System.Drawing.Size(560, 470);
            this.Controls.Add(this.tlpBotones);
            this.Controls.Add(this.lblTitulo);
            this.Controls.Add(this.flpPie);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FrmFranquiciasHub";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Fábrica → Franquicias";
            this.tlpBotones.ResumeLayout(false);
            this.tlpBotones.PerformLayout();
            this.flpPie.ResumeLayout(false);
            this.flpPie.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

    #endregion
}
