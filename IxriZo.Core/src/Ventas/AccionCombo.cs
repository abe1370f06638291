/*
 * Holds one step that ComboLimite.Planear returns for a ticket line.
 */
namespace IxriZo.Core.Ventas;
/// <summary>
/// Soltar sets ConCombo to 0; Aplicar sets SinCombo to 0.
/// </summary>
public readonly record struct AccionCombo(int Indice, TipoAccionCombo Tipo, int IdCombo, decimal ConCombo, decimal SinCombo, string Motivo);
