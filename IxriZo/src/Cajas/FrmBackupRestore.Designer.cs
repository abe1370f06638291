using DevExpress.Utils;
using DevExpress.XtraEditors;

namespace IxriZo.Cajas;

/// <summary>
/// Diseñador de <c>FrmBackupRestore</c>. La lógica vive en <c>FrmBackupRestore.cs</c>; no modificar.
/// </summary>
public partial class FrmBackupRestore
{
    /// <summary>Variable requerida por el diseñador.</summary>
    private System.ComponentModel.IContainer components;

    /// <summary>Limpieza de los recursos que se estén usando.</summary>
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
        tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
        lblTituloRespaldo = new LabelControl();
        lblRutaRespaldo = new LabelControl();
        txtRutaRespaldo = new TextEdit();
        btnExaminarRespaldo = new SimpleButton();
        chkComprimir = new CheckEdit();
        btnRespaldar = new SimpleButton();
        lblTituloRestaurar = new LabelControl();
        lblAvisoRestaurar = new LabelControl();
        lblRutaRestaurar = new LabelControl();
        txtRutaRestaurar = new TextEdit();
        btnExaminarRestaurar = new SimpleButton();
        btnRestaurar = new SimpleButton();
        lblConectadas = new LabelControl();
        lblEstado = new LabelControl();
        flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnCerrar = new SimpleButton();
        tlpRaiz.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)txtRutaRespaldo.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)chkComprimir.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)txtRutaRestaurar.Properties).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // tlpRaiz
        //
        tlpRaiz.ColumnCount = 3;
        tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 112F));
        tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 40F));
        tlpRaiz.Controls.Add(lblTituloRespaldo, 0, 0);
        tlpRaiz.Controls.Add(lblRutaRespaldo, 0, 1);
        tlpRaiz.Controls.Add(txtRutaRespaldo, 1, 1);
        tlpRaiz.Controls.Add(btnExaminarRespaldo, 2, 1);
        tlpRaiz.Controls.Add(chkComprimir, 1, 2);
        tlpRaiz.Controls.Add(btnRespaldar, 1, 3);
        tlpRaiz.Controls.Add(lblTituloRestaurar, 0, 4);
        tlpRaiz.Controls.Add(lblAvisoRestaurar, 0, 5);
        tlpRaiz.Controls.Add(lblRutaRestaurar, 0, 6);
        tlpRaiz.Controls.Add(txtRutaRestaurar, 1, 6);
        tlpRaiz.Controls.Add(btnExaminarRestaurar, 2, 6);
        tlpRaiz.Controls.Add(btnRestaurar, 1, 7);
        tlpRaiz.Controls.Add(lblConectadas, 0, 8);
        tlpRaiz.Controls.Add(lblEstado, 0, 9);
        tlpRaiz.Controls.Add(flpBotones, 0, 10);
        tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpRaiz.Name = "tlpRaiz";
        tlpRaiz.Padding = new System.Windows.Forms.Padding(12, 10, 12, 10);
        tlpRaiz.RowCount = 11;
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 40F));
        tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        tlpRaiz.TabIndex = 0;
        //
        // lblTituloRespaldo
        //
        lblTituloRespaldo.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblTituloRespaldo.Appearance.Options.UseFont = true;
        tlpRaiz.SetColumnSpan(lblTituloRespaldo, 3);
        lblTituloRespaldo.Margin = new System.Windows.Forms.Padding(3, 3, 3, 8);
        lblTituloRespaldo.Name = "lblTituloRespaldo";
        lblTituloRespaldo.TabIndex = 0;
        lblTituloRespaldo.Text = "Respaldar la base de datos";
        //
        // lblRutaRespaldo
        //
        lblRutaRespaldo.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblRutaRespaldo.Name = "lblRutaRespaldo";
        lblRutaRespaldo.TabIndex = 1;
        lblRutaRespaldo.Text = "Ruta destino:";
        //
        // txtRutaRespaldo
        //
        txtRutaRespaldo.Dock = System.Windows.Forms.DockStyle.Fill;
        txtRutaRespaldo.Name = "txtRutaRespaldo";
        txtRutaRespaldo.TabIndex = 2;
        //
        // btnExaminarRespaldo
        //
        btnExaminarRespaldo.Dock = System.Windows.Forms.DockStyle.Fill;
        btnExaminarRespaldo.Name = "btnExaminarRespaldo";
        btnExaminarRespaldo.TabIndex = 3;
        btnExaminarRespaldo.Text = "…";
        btnExaminarRespaldo.ToolTip = "Elegir dónde se guarda el respaldo";
        btnExaminarRespaldo.Click += BtnExaminarRespaldo_Click;
        //
        // chkComprimir
        //
        chkComprimir.Anchor = System.Windows.Forms.AnchorStyles.Left;
        chkComprimir.Name = "chkComprimir";
        chkComprimir.Properties.Caption = "Comprimir (recomendado)";
        chkComprimir.Properties.AutoWidth = true;
        chkComprimir.EditValue = true;
        chkComprimir.TabIndex = 4;
        //
        // btnRespaldar
        //
        btnRespaldar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        btnRespaldar.Margin = new System.Windows.Forms.Padding(3, 3, 3, 14);
        btnRespaldar.Name = "btnRespaldar";
        btnRespaldar.Size = new System.Drawing.Size(150, 30);
        btnRespaldar.TabIndex = 5;
        btnRespaldar.Text = "Crear respaldo";
        btnRespaldar.Click += BtnRespaldar_Click;
        //
        // lblTituloRestaurar
        //
        lblTituloRestaurar.Appearance.FontStyleDelta = System.Drawing.FontStyle.Bold;
        lblTituloRestaurar.Appearance.Options.UseFont = true;
        tlpRaiz.SetColumnSpan(lblTituloRestaurar, 3);
        lblTituloRestaurar.Margin = new System.Windows.Forms.Padding(3, 3, 3, 6);
        lblTituloRestaurar.Name = "lblTituloRestaurar";
        lblTituloRestaurar.TabIndex = 6;
        lblTituloRestaurar.Text = "Restaurar un respaldo";
        //
        // lblAvisoRestaurar
        //
        lblAvisoRestaurar.Appearance.Options.UseTextOptions = true;
        lblAvisoRestaurar.Appearance.TextOptions.VAlignment = VertAlignment.Top;
        lblAvisoRestaurar.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblAvisoRestaurar.AutoSizeMode = LabelAutoSizeMode.None;
        tlpRaiz.SetColumnSpan(lblAvisoRestaurar, 3);
        lblAvisoRestaurar.Dock = System.Windows.Forms.DockStyle.Fill;
        lblAvisoRestaurar.Name = "lblAvisoRestaurar";
        lblAvisoRestaurar.TabIndex = 7;
        lblAvisoRestaurar.Text = "Reemplaza la base de datos completa con el contenido del archivo: lo capturado "
            + "después de ese respaldo se pierde y las demás cajas se desconectan.";
        //
        // lblRutaRestaurar
        //
        lblRutaRestaurar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        lblRutaRestaurar.Name = "lblRutaRestaurar";
        lblRutaRestaurar.TabIndex = 8;
        lblRutaRestaurar.Text = "Archivo .bak:";
        //
        // txtRutaRestaurar
        //
        txtRutaRestaurar.Dock = System.Windows.Forms.DockStyle.Fill;
        txtRutaRestaurar.Name = "txtRutaRestaurar";
        txtRutaRestaurar.TabIndex = 9;
        //
        // btnExaminarRestaurar
        //
        btnExaminarRestaurar.Dock = System.Windows.Forms.DockStyle.Fill;
        btnExaminarRestaurar.Name = "btnExaminarRestaurar";
        btnExaminarRestaurar.TabIndex = 10;
        btnExaminarRestaurar.Text = "…";
        btnExaminarRestaurar.ToolTip = "Elegir el archivo de respaldo";
        btnExaminarRestaurar.Click += BtnExaminarRestaurar_Click;
        //
        // btnRestaurar
        //
        btnRestaurar.Anchor = System.Windows.Forms.AnchorStyles.Left;
        btnRestaurar.Name = "btnRestaurar";
        btnRestaurar.Size = new System.Drawing.Size(150, 30);
        btnRestaurar.TabIndex = 11;
        btnRestaurar.Text = "Restaurar…";
        btnRestaurar.Click += BtnRestaurar_Click;
        //
        // lblConectadas
        //
        lblConectadas.Appearance.Options.UseTextOptions = true;
        lblConectadas.Appearance.TextOptions.VAlignment = VertAlignment.Top;
        lblConectadas.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblConectadas.AutoSizeMode = LabelAutoSizeMode.None;
        tlpRaiz.SetColumnSpan(lblConectadas, 3);
        lblConectadas.Dock = System.Windows.Forms.DockStyle.Fill;
        lblConectadas.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
        lblConectadas.Name = "lblConectadas";
        lblConectadas.TabIndex = 12;
        lblConectadas.Text = "Al presionar «Restaurar…» se revisa qué cajas están conectadas a la base de datos" +
    ".";
        //
        // lblEstado
        //
        lblEstado.Appearance.Options.UseTextOptions = true;
        lblEstado.Appearance.TextOptions.VAlignment = VertAlignment.Top;
        lblEstado.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        lblEstado.AutoSizeMode = LabelAutoSizeMode.None;
        tlpRaiz.SetColumnSpan(lblEstado, 3);
        lblEstado.Dock = System.Windows.Forms.DockStyle.Fill;
        lblEstado.Name = "lblEstado";
        lblEstado.TabIndex = 13;
        //
        // flpBotones
        //
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        tlpRaiz.SetColumnSpan(flpBotones, 3);
        flpBotones.Controls.Add(btnCerrar);
        flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
        flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flpBotones.Margin = new System.Windows.Forms.Padding(0);
        flpBotones.Name = "flpBotones";
        flpBotones.TabIndex = 14;
        //
        // btnCerrar
        //
        btnCerrar.Name = "btnCerrar";
        btnCerrar.Size = new System.Drawing.Size(110, 30);
        btnCerrar.TabIndex = 0;
        btnCerrar.Text = "Cerrar";
        btnCerrar.Click += BtnCerrar_Click;
        //
        // FrmBackupRestore
        //
        ClientSize = new System.Drawing.Size(640, 430);
        Controls.Add(tlpRaiz);
        MaximizeBox = false;
        MinimizeBox = false;
        MinimumSize = new System.Drawing.Size(560, 440);
        Name = "FrmBackupRestore";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Respaldos de la base de datos";
        tlpRaiz.ResumeLayout(false);
        tlpRaiz.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)txtRutaRespaldo.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)chkComprimir.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)txtRutaRestaurar.Properties).EndInit();
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
    }

    #endregion

    private System.Windows.Forms.TableLayoutPanel tlpRaiz;
    private LabelControl lblTituloRespaldo;
    private LabelControl lblRutaRespaldo;
    private TextEdit txtRutaRespaldo;
    private SimpleButton btnExaminarRespaldo;
    private CheckEdit chkComprimir;
    private SimpleButton btnRespaldar;
    private LabelControl lblTituloRestaurar;
    private LabelControl lblAvisoRestaurar;
    private LabelControl lblRutaRestaurar;
    private TextEdit txtRutaRestaurar;
    private SimpleButton btnExaminarRestaurar;
    private SimpleButton btnRestaurar;
    private LabelControl lblConectadas;
    private LabelControl lblEstado;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private SimpleButton btnCerrar;
}
