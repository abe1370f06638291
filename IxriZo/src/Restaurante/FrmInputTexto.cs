namespace IxriZo.Restaurante;

/// <summary>
/// Captura un texto largo (memo) en vez del prompt de una sola línea. Diálogo modal
/// reutilizable para capturar indicaciones/notas.
/// </summary>
public sealed partial class FrmInputTexto : DevExpress.XtraEditors.XtraForm
{
    /// <summary>El texto capturado (vacío si se canceló).</summary>
    public string Valor { get; private set; } = string.Empty;

    public FrmInputTexto(string pregunta, string valorDefault)
    {
        InitializeComponent();
        Text = pregunta;
        lblPregunta.Text = pregunta;
        memo.Text = valorDefault;
    }

    private void btnOk_Click(object? sender, EventArgs e)
    {
        // Valor is set only here, so cancelling leaves it empty even when a default text was
        // shown.
        Valor = (memo.Text ?? string.Empty).Trim();
        // Setting DialogResult closes the modal dialog.
        DialogResult = System.Windows.Forms.DialogResult.OK;
    }
}
