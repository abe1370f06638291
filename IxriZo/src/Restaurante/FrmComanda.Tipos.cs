/*
 * Holds nested helpers for the order form: enums for grouping and toolbar groups, a three-value
 * deconstructor for a quantity record, and a handler class that sizes the code text box to its
 * panel and routes keys from it to the form. Owner and Panel must be assigned before any handler
 * runs.
 */
using DevExpress.Utils;

using DevExpress.XtraBars;

using DevExpress.XtraEditors;

using DevExpress.XtraGrid.Columns;

using DevExpress.XtraGrid.Views.Grid;

using IxriZo.Articulos;

using IxriZo.Core.Articulos;

using IxriZo.Core.Restaurante;

using Microsoft.Extensions.DependencyInjection;

namespace IxriZo.Restaurante;

/// <summary>
/// Comandero (Restaurante).
/// </summary>
public partial class FrmComanda : XtraForm
{
    private enum ModoAgrupacion { Categoria, Familia, Subfamilia }
    private enum GrupoBarra { Orden, Cuenta, Mesa, Papel, Terminar }

    private readonly partial record struct CantidadDelCodigo
    {
        /// <summary>
        /// Allows tuple-style deconstruction into quantity, amount and factor, in that order.
        /// </summary>
        public void Deconstruct(out decimal Cantidad, out decimal Monto, out decimal Factor)
        { Cantidad = this.Cantidad; Monto = this.Monto; Factor = this.Factor; }
    }

    private sealed class ComandaHandlers
    {
        public FrmComanda Owner;
        public PanelControl Panel;

        internal void ResizeCodeTextBox()
        {
            // Stretches the box to the panel's right edge, minus 8 pixels, but never below 60:
            // client width 400 with Left 100 gives 292, while width 150 gives 42, raised to 60.
            Owner._txtCodigo.Width = Math.Max(60, Panel.ClientSize.Width - Owner._txtCodigo.Left - 8);
        }

        internal void OnPanelResize(object sender, EventArgs e)
        {
            ResizeCodeTextBox();
        }

        internal void OnCodeKeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                Owner.ProcesarCodigoEscaneado();
                // Marks Enter as consumed so neither the text box nor the form processes it
                // further.
                e.Handled = e.SuppressKeyPress = true;
                return;
            }
            // Keys that are neither Enter nor the selector shortcut are left unhandled.
            if (SelectorArticulos.EsAtajo(e))
            {
                Owner.AbrirSelectorYAgregar();
                e.Handled = e.SuppressKeyPress = true;
            }
        }
    }
}
