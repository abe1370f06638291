/*
 * A dialog that reports how much less was produced than planned and lets the user pick a cause
 * from a catalog and add notes. The constructor builds the controls, then writes the shortfall
 * into the message label. The Load handler fills the cause picker from the catalog, or disables it
 * when the catalog can't be used. Only the Guardar click copies the selection into IdCausa and
 * Observaciones. Omitir, or Escape, closes with Cancel and leaves them at 0 and "".
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using IxriZo.Diagnostico;
using IxriZo.Ventas;

namespace IxriZo.Produccion;

/// <summary>
/// Clasifica por qué la producción fue menor a la planeada. Es OPCIONAL: «Omitir» cierra sin
/// causa y IdCausa queda en 0.
/// </summary>
public sealed class FrmCausaMerma : XtraForm
{
    // ── Resultado ───────────────────────────────────────────────────────
    /// <summary>IdCausa elegida; 0 cuando se omite o no se eligió ninguna.</summary>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public int IdCausa { get; private set; }

    /// <summary>Observaciones escritas por el usuario; "" si no escribió nada.</summary>
    [System.ComponentModel.Browsable(false)]
    [System.ComponentModel.DesignerSerializationVisibility(
        System.ComponentModel.DesignerSerializationVisibility.Hidden)]
    public string Observaciones { get; private set; } = "";

    private readonly decimal _mermaCantidad;
    private readonly decimal _mermaPct;

    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.TableLayoutPanel _tlpRaiz;
    private LabelControl _lblMerma;
    private LabelControl _lblCausa;
    private LookUpEdit _luCausa;
    private LabelControl _lblObservaciones;
    private MemoEdit _memo;
    private System.Windows.Forms.FlowLayoutPanel _flpBotones;
    private SimpleButton _btnOmitir;
    private SimpleButton _btnGuardar;

    public FrmCausaMerma(decimal mermaCantidad, decimal mermaPct)
    {
        // Must run before ConfigurarUi, which writes to the label and button created here.
        InitializeComponent();
        _mermaCantidad = mermaCantidad;
        _mermaPct      = mermaPct;
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // For example, 12.5 and 4.1666 show as "12.5000" and "4.17", with the current culture's
        // separators.
        _lblMerma.Text =
            $"Se produjo {_mermaCantidad:N4} menos de lo planeado ({_mermaPct:N2} % de merma). " +
            "Elija la causa, o presione «Omitir» para dejarla sin clasificar.";

        TemaTouch.AccionPrincipal(_btnGuardar);
    }

    private void FrmCausaMerma_Load(object sender, System.EventArgs e)
    {
        try
        {
            var causas = ProduccionOrdenService.ObtenerCausasMerma();
            // The picker's ValueMember is "IdCausa", so a table without that column can't bind.
            // The picker is disabled and the shortfall stays unclassified.
            if (!causas.Columns.Contains("IdCausa"))
            {
                _luCausa.Properties.NullText = "(catálogo de causas no disponible: sin clasificar)";
                _luCausa.Enabled = false;
                return;
            }
            _luCausa.Properties.DataSource = causas;
        }
        catch (System.Exception ex)
        {
            // A failed query is shown to the user but doesn't block the dialog, so Guardar still
            // works with IdCausa 0.
            _luCausa.Properties.NullText = "(no se pudo consultar el catálogo: sin clasificar)";
            _luCausa.Enabled = false;
            ErroresUi.Mostrar(this, "FrmCausaMerma.Load",
                "No se pudo consultar el catálogo de causas de merma. La merma se puede guardar sin clasificar.",
                ex, null);
        }
    }

    private void BtnGuardar_Click(object sender, System.EventArgs e)
    {
        var valor = _luCausa.EditValue;
        // Nothing chosen, or a disabled picker, gives null or DBNull, which maps to 0, the same as
        // Omitir.
        IdCausa = valor == null || valor == System.DBNull.Value ? 0 : System.Convert.ToInt32(valor);
        Observaciones = _memo.Text.Trim();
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
        _tlpRaiz = new System.Windows.Forms.TableLayoutPanel();
        _lblMerma = new LabelControl();
        _lblCausa = new LabelControl();
        _luCausa = new LookUpEdit();
        _lblObservaciones = new LabelControl();
        _memo = new MemoEdit();
        _flpBotones = new System.Windows.Forms.FlowLayoutPanel();
        _btnOmitir = new SimpleButton();
        _btnGuardar = new SimpleButton();
        _tlpRaiz.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)_luCausa.Properties).BeginInit();
        ((System.ComponentModel.ISupportInitialize)_memo.Properties).BeginInit();
        _flpBotones.SuspendLayout();
        SuspendLayout();
        //
        // _tlpRaiz
        //
        _tlpRaiz.ColumnCount = 2;
        _tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpRaiz.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
        _tlpRaiz.Controls.Add(_lblMerma, 0, 0);
        _tlpRaiz.Controls.Add(_lblCausa, 0, 1);
        _tlpRaiz.Controls.Add(_luCausa, 1, 1);
        _tlpRaiz.Controls.Add(_lblObservaciones, 0, 2);
        _tlpRaiz.Controls.Add(_memo, 0, 3);
        _tlpRaiz.Controls.Add(_flpBotones, 0, 4);
        _tlpRaiz.Dock = System.Windows.Forms.DockStyle.Fill;
        _tlpRaiz.Name = "_tlpRaiz";
        _tlpRaiz.Padding = new System.Windows.Forms.Padding(12, 12, 12, 10);
        _tlpRaiz.RowCount = 5;
        _tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48F));
        _tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
        _tlpRaiz.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.AutoSize));
        _tlpRaiz.Size = new System.Drawing.Size(440, 270);
        _tlpRaiz.TabIndex = 0;
        //
        // _lblMerma
        //
        _lblMerma.Appearance.Options.UseTextOptions = true;
        _lblMerma.Appearance.TextOptions.VAlignment = VertAlignment.Top;
        _lblMerma.Appearance.TextOptions.WordWrap = WordWrap.Wrap;
        _lblMerma.AutoSizeMode = LabelAutoSizeMode.None;
        _tlpRaiz.SetColumnSpan(_lblMerma, 2);
        _lblMerma.Dock = System.Windows.Forms.DockStyle.Fill;
        _lblMerma.Name = "_lblMerma";
        _lblMerma.TabIndex = 0;
        _lblMerma.Text = "Se produjo menos de lo planeado. Elija la causa, o presione «Omitir» para dejarla sin clasificar.";
        //
        // _lblCausa
        //
        _lblCausa.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _lblCausa.Margin = new System.Windows.Forms.Padding(3, 3, 8, 3);
        _lblCausa.Name = "_lblCausa";
        _lblCausa.TabIndex = 1;
        _lblCausa.Text = "Causa:";
        //
        // _luCausa
        //
        _luCausa.Anchor = System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        _luCausa.Name = "_luCausa";
        _luCausa.Properties.Buttons.AddRange(new EditorButton[]
        {
            new EditorButton(ButtonPredefines.Combo)
        });
        _luCausa.Properties.Columns.AddRange(new LookUpColumnInfo[]
        {
            new LookUpColumnInfo("Nombre", "Causa")
        });
        _luCausa.Properties.DisplayMember = "Nombre";
        _luCausa.Properties.NullText = "(sin clasificar)";
        _luCausa.Properties.ValueMember = "IdCausa";
        _luCausa.Size = new System.Drawing.Size(300, 24);
        _luCausa.TabIndex = 2;
        //
        // _lblObservaciones
        //
        _lblObservaciones.Anchor = System.Windows.Forms.AnchorStyles.Left;
        _tlpRaiz.SetColumnSpan(_lblObservaciones, 2);
        _lblObservaciones.Margin = new System.Windows.Forms.Padding(3, 8, 3, 3);
        _lblObservaciones.Name = "_lblObservaciones";
        _lblObservaciones.TabIndex = 3;
        _lblObservaciones.Text = "Observaciones:";
        //
        // _memo
        //
        _tlpRaiz.SetColumnSpan(_memo, 2);
        _memo.Dock = System.Windows.Forms.DockStyle.Fill;
        _memo.Name = "_memo";
        _memo.TabIndex = 4;
        //
        // _flpBotones
        //
        _flpBotones.AutoSize = true;
        _flpBotones.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
        _tlpRaiz.SetColumnSpan(_flpBotones, 2);
        _flpBotones.Controls.Add(_btnOmitir);
        _flpBotones.Controls.Add(_btnGuardar);
        _flpBotones.Dock = System.Windows.Forms.DockStyle.Fill;
        _flpBotones.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
        _flpBotones.Margin = new System.Windows.Forms.Padding(0, 6, 0, 0);
        _flpBotones.Name = "_flpBotones";
        _flpBotones.TabIndex = 5;
        //
        // _btnOmitir
        //
        _btnOmitir.DialogResult = System.Windows.Forms.DialogResult.Cancel;
        _btnOmitir.Name = "_btnOmitir";
        _btnOmitir.Size = new System.Drawing.Size(100, 30);
        _btnOmitir.TabIndex = 1;
        _btnOmitir.Text = "Omitir";
        //
        // _btnGuardar
        //
        _btnGuardar.DialogResult = System.Windows.Forms.DialogResult.OK;
        _btnGuardar.Name = "_btnGuardar";
        _btnGuardar.Size = new System.Drawing.Size(100, 30);
        _btnGuardar.TabIndex = 0;
        _btnGuardar.Text = "Guardar";
        _btnGuardar.Click += BtnGuardar_Click;
        //
        // FrmCausaMerma
        //
        AcceptButton = _btnGuardar;
        CancelButton = _btnOmitir;
        ClientSize = new System.Drawing.Size(440, 270);
        Controls.Add(_tlpRaiz);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        Name = "FrmCausaMerma";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
        Text = "Causa de la merma";
        Load += FrmCausaMerma_Load;
        _tlpRaiz.ResumeLayout(false);
        _tlpRaiz.PerformLayout();
        ((System.ComponentModel.ISupportInitialize)_luCausa.Properties).EndInit();
        ((System.ComponentModel.ISupportInitialize)_memo.Properties).EndInit();
        _flpBotones.ResumeLayout(false);
        _flpBotones.PerformLayout();
        ResumeLayout(false);
    }
}
