/*
 * Modal dialog that asks for a pause duration and a required reason, which the caller reads from
 * Minutos and Motivo after it closes with OK. ConfigurarUi styles the labels and buttons through
 * Diseno and preselects 30 minutes. Pausar checks the trimmed reason, maps the chosen option to
 * minutes, with the 0 option turned into null, then closes with OK. Cancelar and Escape close with
 * Cancel, and both properties keep their defaults of null and empty.
 */
using DevExpress.XtraEditors;
using IxriZo.Helpers;

namespace IxriZo.Restaurante;

/// <summary>
/// Pregunta por cuánto tiempo y con qué motivo, antes de pausar. La casa
/// elige la duración: media hora, una hora, dos horas o hasta que alguien
/// la reanude a mano. El motivo queda en la bitácora.
/// </summary>
public sealed class FrmPausaPlataformas : XtraForm
{
    private System.ComponentModel.IContainer? components;
    private System.Windows.Forms.TableLayoutPanel tlpCuerpo = null!;
    private LabelControl lblTitulo = null!;
    private LabelControl lblAyuda = null!;
    private LabelControl lblDuracion = null!;
    private RadioGroup rgDuracion = null!;
    private LabelControl lblMotivo = null!;
    private MemoEdit memoMotivo = null!;
    private System.Windows.Forms.FlowLayoutPanel pnlBotones = null!;
    private SimpleButton btnPausar = null!;
    private SimpleButton btnCancelar = null!;

    /// <summary>
    /// Nulo = sin duración: la casa pausa hasta reanudar a mano. Si no, los
    /// minutos elegidos: 30, 60 o 120.
    /// </summary>
    public int? Minutos { get; private set; }

    /// <summary>El motivo escrito, ya recortado.</summary>
    public string Motivo { get; private set; } = string.Empty;

    public FrmPausaPlataformas()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        Diseno.Rotulo(lblTitulo, Diseno.Tipo.Titulo2);
        Diseno.Rotulo(lblAyuda, Diseno.Tipo.Cuerpo, Diseno.Paleta.TextoSecundario);
        Diseno.Rotulo(lblDuracion, Diseno.Tipo.CuerpoFuerte);
        Diseno.Rotulo(lblMotivo, Diseno.Tipo.CuerpoFuerte);
        Diseno.Boton(btnPausar, EstiloBoton.Relleno, Diseno.Paleta.Rojo);
        Diseno.Boton(btnCancelar, EstiloBoton.Neutro);
        // 30 is the value of the first radio item, so the dialog opens with that option selected.
        rgDuracion.EditValue = 30;
    }

    private void btnPausar_Click(object? sender, System.EventArgs e)
    {
        string motivo = (memoMotivo.Text ?? string.Empty).Trim();
        // An empty or all-whitespace reason shows a warning, returns focus to the memo and leaves
        // DialogResult unset, so the dialog stays open.
        if (motivo.Length == 0)
        {
            XtraMessageBox.Show(this,
                "Escriba por qué se pausan las plataformas: queda en la bitácora.",
                Text, System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Warning);
            memoMotivo.Focus();
            return;
        }

        // A non-int EditValue falls back to 30. The next line turns 0 ("until someone resumes")
        // into null, while 60 or 120 pass through unchanged.
        int minutos = rgDuracion.EditValue is int n ? n : 30;
        Minutos = minutos <= 0 ? null : minutos;
        Motivo = motivo;
        DialogResult = System.Windows.Forms.DialogResult.OK;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        tlpCuerpo = new System.Windows.Forms.TableLayoutPanel();
        lblTitulo = new LabelControl();
        lblAyuda = new LabelControl();
        lblDuracion = new LabelControl();
        rgDuracion = new RadioGroup();
        lblMotivo = new LabelControl();
        memoMotivo = new MemoEdit();
        pnlBotones = new System.Windows.Forms.FlowLayoutPanel();
        btnPausar = new SimpleButton();
        btnCancelar = new SimpleButton();
        tlpCuerpo.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)rgDuracion.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)memoMotivo.Properties).BeginInit();
        pnlBotones.SuspendLayout();
        SuspendLayout();
        //
        // tlpCuerpo
        //
        tlpCuerpo.ColumnCount = 1;
        tlpCuerpo.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100f));
        tlpCuerpo.Controls.Add(lblTitulo, 0, 0);
        tlpCuerpo.Controls.Add(lblAyuda, 0, 1);
        tlpCuerpo.Controls.Add(lblDuracion, 0, 2);
        tlpCuerpo.Controls.Add(rgDuracion, 0, 3);
        tlpCuerpo.Controls.Add(lblMotivo, 0, 4);
        tlpCuerpo.Controls.Add(memoMotivo, 0, 5);
        tlpCuerpo.Dock = System.Windows.Forms.DockStyle.Fill;
        tlpCuerpo.Location = new System.Drawing.Point(0, 0);
        tlpCuerpo.Name = "tlpCuerpo";
        tlpCuerpo.Padding = new System.Windows.Forms.Padding(12);
        tlpCuerpo.RowCount = 6;
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle());
        tlpCuerpo.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100f));
        tlpCuerpo.Size = new System.Drawing.Size(460, 322);
        tlpCuerpo.TabIndex = 0;
        //
        // lblTitulo
        //
        lblTitulo.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblTitulo.Dock = System.Windows.Forms.DockStyle.Fill;
        lblTitulo.Location = new System.Drawing.Point(15, 15);
        lblTitulo.Name = "lblTitulo";
        lblTitulo.Size = new System.Drawing.Size(430, 16);
        lblTitulo.TabIndex = 0;
        lblTitulo.Text = "Pausar las plataformas";
        //
        // lblAyuda
        //
        lblAyuda.AutoSizeMode = LabelAutoSizeMode.Vertical;
        lblAyuda.Dock = System.Windows.Forms.DockStyle.Fill;
        lblAyuda.Location = new System.Drawing.Point(15, 37);
        lblAyuda.Name = "lblAyuda";
        lblAyuda.Size = new System.Drawing.Size(430, 32);
        lblAyuda.TabIndex = 1;
        lblAyuda.Text = "Rappi, DiDi Food y Uber Eats dejan de mandar órdenes nuevas a esta sucursal. Las que ya llegaron se siguen atendiendo.";
        //
        // lblDuracion
        //
        lblDuracion.Dock = System.Windows.Forms.DockStyle.Fill;
        lblDuracion.Location = new System.Drawing.Point(15, 75);
        lblDuracion.Margin = new System.Windows.Forms.Padding(3, 9, 3, 3);
        lblDuracion.Name = "lblDuracion";
        lblDuracion.Size = new System.Drawing.Size(430, 16);
        lblDuracion.TabIndex = 2;
        lblDuracion.Text = "¿Por cuánto tiempo?";
        //
        // rgDuracion
        //
        rgDuracion.Dock = System.Windows.Forms.DockStyle.Fill;
        rgDuracion.Location = new System.Drawing.Point(15, 97);
        rgDuracion.Name = "rgDuracion";
        rgDuracion.Properties.Items.AddRange(new DevExpress.XtraEditors.Controls.RadioGroupItem[]
        {
            new DevExpress.XtraEditors.Controls.RadioGroupItem(30, "30 minutos"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(60, "1 hora"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(120, "2 horas"),
            new DevExpress.XtraEditors.Controls.RadioGroupItem(0, "Hasta que alguien la reanude")
        });
        rgDuracion.Size = new System.Drawing.Size(430, 110);
        rgDuracion.TabIndex = 3;
        //
        // lblMotivo
        //
        lblMotivo.Dock = System.Windows.Forms.DockStyle.Fill;
        lblMotivo.Location = new System.Drawing.Point(15, 219);
        lblMotivo.Margin = new System.Windows.Forms.Padding(3, 9, 3, 3);
        lblMotivo.Name = "lblMotivo";
        lblMotivo.Size = new System.Drawing.Size(430, 16);
        lblMotivo.TabIndex = 4;
        lblMotivo.Text = "¿Por qué? (queda en la bitácora)";
        //
        // memoMotivo
        //
        memoMotivo.Dock = System.Windows.Forms.DockStyle.Fill;
        memoMotivo.Location = new System.Drawing.Point(15, 241);
        memoMotivo.Name = "memoMotivo";
        memoMotivo.Properties.MaxLength = 200;
        memoMotivo.Size = new System.Drawing.Size(430, 66);
        memoMotivo.TabIndex = 5;
        //
        // pnlBotones
        //
        pnlBotones.AutoSize = true;
        pnlBotones.Controls.Add(btnCancelar);
        pnlBotones.Controls.Add(btnPausar);
        pnlBotones.Dock = System.Windows.Forms.DockStyle.Bottom;
        pnlBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        pnlBotones.Location = new System.Drawing.Point(0, 322);
        pnlBotones.Name = "pnlBotones";
        pnlBotones.Padding = new System.Windows.Forms.Padding(8);
        pnlBotones.Size = new System.Drawing.Size(460, 54);
        pnlBotones.TabIndex = 1;
        //
        // btnCancelar
        //
        btnCancelar.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        btnCancelar.Location = new System.Drawing.Point(331, 11);
        btnCancelar.Name = "btnCancelar";
        btnCancelar.Size = new System.Drawing.Size(110, 32);
        btnCancelar.TabIndex = 1;
        btnCancelar.Text = "Cancelar";
        //
        // btnPausar
        //
        btnPausar.Location = new System.Drawing.Point(185, 11);
        btnPausar.Name = "btnPausar";
        btnPausar.Size = new System.Drawing.Size(140, 32);
        btnPausar.TabIndex = 0;
        btnPausar.Text = "Pausar";
        btnPausar.Click += btnPausar_Click;
        //
        // FrmPausaPlataformas
        //
        AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        CancelButton = btnCancelar;
        ClientSize = new System.Drawing.Size(460, 376);
        Controls.Add(tlpCuerpo);
        Controls.Add(pnlBotones);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmPausaPlataformas";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Pausar las plataformas";
        tlpCuerpo.ResumeLayout(false);
        tlpCuerpo.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)rgDuracion.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)memoMotivo.Properties).EndInit();
        pnlBotones.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }
}
