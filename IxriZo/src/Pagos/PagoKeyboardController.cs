/*
 * Maps the arrow, Enter and Insert keys to actions in the payment section: moving the focused row
 * of a payments grid, running the collection callback and focusing the amount box. The host form
 * must pass each KeyDown to TryHandleKeyDown along with whether payments are active. It must also
 * call OnAbrirSeccionPagos when the section opens, so the amount box starts at the sale total.
 */
using DevExpress.XtraGrid.Views.Grid;
using System.Windows.Forms;

namespace IxriZo.Pagos
{
    /// <summary>
    /// Atajos Flecha Arriba / Abajo, Enter, Insert.
    /// </summary>
    public sealed class PagoKeyboardController
    {
        private readonly GridView _gridViewPagos;
        private readonly DevExpress.XtraEditors.TextEdit _txtImporte;
        private readonly System.Func<decimal> _obtenerTotalVenta;
        private readonly System.Action _ejecutarCobro;

        public PagoKeyboardController(
            GridView gridViewPagos,
            DevExpress.XtraEditors.TextEdit txtImporte,
            System.Func<decimal> obtenerTotalVenta,
            System.Action ejecutarCobro)
        {
            _gridViewPagos      = gridViewPagos;
            _txtImporte         = txtImporte;
            _obtenerTotalVenta  = obtenerTotalVenta;
            _ejecutarCobro      = ejecutarCobro;
        }

        /// <returns>true si la tecla fue manejada</returns>
        public bool TryHandleKeyDown(KeyEventArgs e, bool pagosActivos)
        {
            // When payments are inactive, every key is left to the caller, including Enter and the
            // arrows.
            if (!pagosActivos)
                return false;

            if (e.KeyCode == Keys.Up)
            {
                MoverSeleccion(-1);
                return true;
            }
            if (e.KeyCode == Keys.Down)
            {
                MoverSeleccion(1);
                return true;
            }
            if (e.KeyCode == Keys.Enter)
            {
                _ejecutarCobro();
                return true;
            }
            if (e.KeyCode == Keys.Insert)
            {
                EnfocarImporte();
                return true;
            }
            return false;
        }

        public void OnAbrirSeccionPagos()
        {
            // Formats with N2 under the current culture, so a total of 1234.5 shows as 1,234.50 in
            // cultures that group with commas.
            _txtImporte.Text = _obtenerTotalVenta().ToString("N2");
        }

        private void MoverSeleccion(int delta)
        {
            if (_gridViewPagos.RowCount <= 0)
                return;

            // With no focused row (a negative handle), movement starts from row 0, so Up lands on
            // row 0 and Down on row 1.
            var actual = _gridViewPagos.FocusedRowHandle;
            if (actual < 0)
                actual = 0;

            // The new row is clamped to the grid's ends rather than wrapping: with 3 rows, Down
            // from row 2 stays at row 2.
            var nuevo = actual + delta;
            if (nuevo < 0)
                nuevo = 0;
            if (nuevo >= _gridViewPagos.RowCount)
                nuevo = _gridViewPagos.RowCount - 1;

            _gridViewPagos.FocusedRowHandle = nuevo;
            _gridViewPagos.MakeRowVisible(nuevo);
            _gridViewPagos.GridControl?.Focus();
        }

        private void EnfocarImporte()
        {
            if (_txtImporte.CanFocus)
                _txtImporte.Focus();

            // Selecting all lets typing replace the prefilled total, and it runs even when the box
            // cannot take focus.
            _txtImporte.SelectAll();
        }
    }
}
