/*
 * Shows each entry's label as an unchecked row and, when Transferir is pressed, gathers the
 * IdComanda of every checked row into Seleccionadas. The dialog closes with OK only if at least
 * one row is checked; Cancel closes it through the designer's cancel button.
 */
using System.Collections.Generic;

namespace IxriZo.Restaurante;

/// <summary>
/// Elige qué partidas de una cuenta se van a otra.
/// </summary>
public sealed partial class FrmTransferirPartidas : DevExpress.XtraEditors.XtraForm
{
    /// <summary>
    /// Rows are matched to entries by position: row i of lista is entry i here, so both must keep
    /// the same order.
    /// </summary>
    private readonly List<(int IdComanda, string Rotulo)> _partidas;

    /// <summary>Id_Comanda de cada partida que se va a pasar a la otra cuenta.</summary>
    public List<int> Seleccionadas { get; } = new();

    public FrmTransferirPartidas(List<(int IdComanda, string Rotulo)> partidas)
    {
        InitializeComponent();
        ConfigurarUi();
        _partidas = partidas;

        foreach (var p in partidas)
            lista.Items.Add(p.Rotulo, false);
    }

    private void ConfigurarUi()
    {
        IxriZo.Helpers.Diseno.Boton(btnTransferir, IxriZo.Helpers.EstiloBoton.Relleno, IxriZo.Helpers.Diseno.Paleta.Verde);
        IxriZo.Helpers.Diseno.Boton(btnCancelar, IxriZo.Helpers.EstiloBoton.Neutro);
    }

    private void btnTransferir_Click(object sender, System.EventArgs e)
    {
        // Clearing first keeps a second press, after the warning, from adding the same ids twice.
        Seleccionadas.Clear();
        for (int i = 0; i < lista.ItemCount; i++)
            if (lista.GetItemChecked(i)) Seleccionadas.Add(_partidas[i].IdComanda);

        // With nothing checked the dialog stays open, so a caller seeing OK always gets at least
        // one id.
        if (Seleccionadas.Count == 0)
        {
            DevExpress.XtraEditors.XtraMessageBox.Show("No marcó ninguna partida.", "Transferir", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
            return;
        }
        DialogResult = System.Windows.Forms.DialogResult.OK;
    }
}
