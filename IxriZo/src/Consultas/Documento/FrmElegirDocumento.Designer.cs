namespace IxriZo.Consultas.Documento;

partial class FrmElegirDocumento
{
    private System.ComponentModel.IContainer components = null;
    private DevExpress.XtraEditors.LabelControl lblInstruccion;
    private DevExpress.XtraGrid.GridControl gcDocumentos;
    private DevExpress.XtraGrid.Views.Grid.GridView gvDocumentos;
    private System.Windows.Forms.FlowLayoutPanel flpBotones;
    private DevExpress.XtraEditors.SimpleButton btnCancelar;
    private DevExpress.XtraEditors.SimpleButton btnElegir;

    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null)) components.Dispose();
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        lblInstruccion = new DevExpress.XtraEditors.LabelControl();
        gcDocumentos = new DevExpress.XtraGrid.GridControl();
        gvDocumentos = new DevExpress.XtraGrid.Views.Grid.GridView();
        flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnCancelar = new DevExpress.XtraEditors.SimpleButton();
        btnElegir = new DevExpress.XtraEditors.SimpleButton();
        ((System.ComponentModel.ISupportInitialize)gcDocumentos).BeginInit();
        ((System.ComponentModel.ISupportInitialize)gvDocumentos).BeginInit();
        flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // lblInstruccion
        //
        lblInstruccion.AutoSizeMode = DevExpress.XtraEditors.LabelAutoSizeMode.Vertical;
        lblInstruccion.Dock = System.Windows.Forms.DockStyle.Top;
        lblInstruccion.Name = "lblInstruccion";
        lblInstruccion.Padding = new System.Windows.Forms.Padding(10, 10, 10, 6);
        lblInstruccion.TabIndex = 0;
        lblInstruccion.Text = "El folio corresponde a varios documentos. Elija cuál consultar.";
        //
        // gcDocumentos
        //
        gcDocumentos.Dock = System.Windows.Forms.DockStyle.Fill;
        gcDocumentos.MainView = gvDocumentos;
        gcDocumentos.Name = "gcDocumentos";
        gcDocumentos.TabIndex = 1;
        gcDocumentos.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { gvDocumentos });
        //
        // gvDocumentos
        //
        gvDocumentos.GridControl = gcDocumentos;
        gvDocumentos.Name = "gvDocumentos";
        gvDocumentos.OptionsBehavior.Editable = false;
        gvDocumentos.OptionsView.ShowGroupPanel = false;
        gvDocumentos.DoubleClick += gvDocumentos_DoubleClick;
        //
        // flpBotones
        //
        flpBotones.AutoSize = true;
        flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        flpBotones.Controls.Add(btnCancelar);
        flpBotones.Controls.Add(btnElegir);
        flpBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        flpBotones.Name = "flpBotones";
        flpBotones.Padding = new System.Windows.Forms.Padding(6);
        flpBotones.TabIndex = 2;
        //
        // btnCancelar
        //
        btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(100, 34);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";
        //
        // btnElegir
        //
        btnElegir.Name = "btnElegir";
        btnElegir.Size = new System.Drawing.Size(110, 34);
        btnElegir.TabIndex = 0;
        btnElegir.Text = "Consultar";
        btnElegir.Click += btnElegir_Click;
        //
        // FrmElegirDocumento
        //
        AcceptButton = btnElegir;
        AutoScaleDimensions = new System.Drawing.SizeF(7F, 16F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(640, 300);
        Controls.Add(gcDocumentos);
        Controls.Add(flpBotones);
        Controls.Add(lblInstruccion);
        MinimizeBox = false;
        Name = "FrmElegirDocumento";
        ShowInTaskbar = false;
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "¿Qué documento?";
        Load += FrmElegirDocumento_Load;
        ((System.ComponentModel.ISupportInitialize)gcDocumentos).EndInit();
        ((System.ComponentModel.ISupportInitialize)gvDocumentos).EndInit();
        flpBotones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
