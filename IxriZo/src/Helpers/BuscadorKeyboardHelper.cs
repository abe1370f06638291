using System;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Helpers
{
    /// <summary>
    /// Maneja la interacción uniforme de teclado en los buscadores del sistema
    /// (PuntoVenta, BuscarDocumento, BuscarProducto, BuscarCliente):
    ///
    ///  - ENTER en el TextEdit:
    ///      · 1 resultado → selecciona automáticamente
    ///      · varios      → salta el foco al grid y selecciona el primero
    ///  - ↓ en el TextEdit → salta el foco al grid
    ///  - ENTER en el grid → cierra pasando el resultado seleccionado
    ///  - Z (o cualquier carácter imprimible) en el grid:
    ///      1. salta el foco al TextEdit
    ///      2. agrega el carácter al final del texto
    ///      3. coloca el cursor al final (para no perderlo del usuario)
    ///  - ↑ en el grid en la primera fila → regresa el foco al TextEdit
    /// </summary>
    public sealed class BuscadorKeyboardHelper
    {
        private readonly TextEdit _txtBuscar;
        private readonly GridView _gridView;
        private readonly Action _onSeleccionar;
        private readonly Action _onCerrar;
        private bool _procesando;

        /// <param name="onSeleccionar">Acción a ejecutar al confirmar selección (ENTER en grid / único resultado).</param>
        /// <param name="onCerrar">Acción a ejecutar al presionar Escape en el TextEdit (generalmente Close()).</param>
        public BuscadorKeyboardHelper(TextEdit txtBuscar, GridView gridView, Action onSeleccionar, Action onCerrar)
        {
            // Checks run before any handler is attached, so a bad argument leaves no control
            // partly wired.
            _txtBuscar = txtBuscar ?? throw new ArgumentNullException(nameof(txtBuscar));
            _gridView = gridView ?? throw new ArgumentNullException(nameof(gridView));
            _onSeleccionar = onSeleccionar ?? throw new ArgumentNullException(nameof(onSeleccionar));
            _onCerrar = onCerrar ?? throw new ArgumentNullException(nameof(onCerrar));

            // The handlers are never detached; this helper lives as long as the controls it is
            // attached to.
            _txtBuscar.KeyDown += TxtBuscar_KeyDown;
            _gridView.KeyDown += GridView_KeyDown;
            _gridView.KeyPress += GridView_KeyPress;
        }

        // ===== TextEdit =====
        private void TxtBuscar_KeyDown(object? sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    // With zero rows, Enter is still consumed and does nothing, so the form's
                    // default button does not fire.
                    if (_gridView.RowCount == 1)
                    {
                        // The single row is focused before the callback so the callback reads that
                        // row.
                        _gridView.FocusedRowHandle = 0;
                        _onSeleccionar();
                    }
                    else if (_gridView.RowCount > 1)
                    {
                        // Focus is moved before the row is set, so the grid takes focus already on
                        // row 0.
                        _gridView.GridControl?.Focus();
                        _gridView.FocusedRowHandle = 0;
                    }
                    e.Handled = true;
                    break;

                case Keys.Escape:
                    _onCerrar();
                    e.Handled = true;
                    break;

                case Keys.Down:
                    if (_gridView.RowCount > 0)
                    {
                        _gridView.GridControl?.Focus();
                        _gridView.FocusedRowHandle = 0;
                    }
                    e.Handled = true;
                    break;
            }
        }

        // ===== GridView =====
        private void GridView_KeyDown(object? sender, KeyEventArgs e)
        {
            switch (e.KeyCode)
            {
                case Keys.Enter:
                    // A negative handle means no data row is focused (none, or a group row), so
                    // nothing is selected.
                    if (_gridView.FocusedRowHandle >= 0)
                        _onSeleccionar();
                    e.Handled = true;
                    break;

                case Keys.Escape:
                    _txtBuscar.Focus();
                    _txtBuscar.SelectionStart = _txtBuscar.Text.Length;
                    e.Handled = true;
                    break;

                // Only when on the first data row; elsewhere Up keeps its normal grid behaviour.
                case Keys.Up when _gridView.FocusedRowHandle == 0:
                    _txtBuscar.Focus();
                    _txtBuscar.SelectionStart = _txtBuscar.Text.Length;
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Printable characters typed in the grid are moved into the search box so the user can
        /// keep typing.
        /// </summary>
        private void GridView_KeyPress(object? sender, KeyPressEventArgs e)
        {
            // Evitar re-entrada si Focus() dispara más KeyPress
            if (_procesando) return;

            // Si es una tecla de control (Backspace, Tab, Enter, Escape), no redirigir
            if (char.IsControl(e.KeyChar)) return;

            // Focus changes can raise further key events while this runs; the flag drops those
            // nested calls.
            _procesando = true;
            try
            {
                _txtBuscar.Focus();
                // Appends rather than inserts, so any text selected in the box is kept and not
                // replaced.
                _txtBuscar.Text += e.KeyChar;
                _txtBuscar.SelectionStart = _txtBuscar.Text.Length;
                // Handled stops the grid's own incremental search from also acting on the
                // character.
                e.Handled = true;
            }
            finally
            {
                // Reset in finally so that an exception cannot leave the grid unable to redirect
                // keys.
                _procesando = false;
            }
        }

        /// <summary>Coloca el foco en el TextEdit al cargar el formulario.</summary>
        public void PonerFocoEnBusqueda()
        {
            _txtBuscar.Focus();
            _txtBuscar.SelectionStart = _txtBuscar.Text.Length;
        }
    }
}
