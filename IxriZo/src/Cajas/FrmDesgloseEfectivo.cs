/*
 * Counts cash by denomination. The grid is bound to a list built from the catalog, and only the
 * quantity column can be edited. Each quantity typed in is validated first. Once a quantity is
 * accepted, the grid reloads and the total label is recomputed from the sum of the row amounts.
 * When the form closes with OK, any edit still open is committed, so callers reading Resultado and
 * Total see the last quantity typed.
 */
using System.ComponentModel;
using System.Globalization;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;

namespace IxriZo.Cajas {
    public sealed partial class FrmDesgloseEfectivo : XtraForm {
        private readonly BindingList<DenominacionEfectivo> _denominaciones =
            new(DenominacionesEfectivoCatalogo.CrearListadoBase());

        public FrmDesgloseEfectivo(string titulo) {
            InitializeComponent();
            Text = titulo;
            ConfigurarUi();
        }

        /// <summary>
        /// Computed on every read from the current rows, so it is never stale.
        /// </summary>
        public decimal Total => _denominaciones.Sum(x => x.Importe);

        /// <summary>
        /// Returns the same list the grid edits, not a copy.
        /// </summary>
        public BindingList<DenominacionEfectivo> Resultado => _denominaciones;

        private void ConfigurarUi() {
            gridDenominaciones.DataSource = _denominaciones;

            BaseContainerValidateEditorEventHandler devValidandoEditor =
                ViewDenominaciones_ValidatingEditor;
            viewDenominaciones.ValidatingEditor += devValidandoEditor;

            ActualizarTotal();
        }

        private void ViewDenominaciones_ValidatingEditor(
            object sender,
            BaseContainerValidateEditorEventArgs e
        ) {
            if (viewDenominaciones.FocusedColumn != colCantidad) {
                return;
            }

            // A cleared or blank cell is stored as 0 rather than rejected.
            if (e.Value == null || e.Value == DBNull.Value ||
                string.IsNullOrWhiteSpace(Convert.ToString(e.Value))) {
                e.Value = 0;
                return;
            }

            decimal cantidad;
            try {
                cantidad = Convert.ToDecimal(e.Value, CultureInfo.CurrentCulture);
            } catch {
                e.Valid = false;
                e.ErrorText = "Capture la cantidad de piezas con números.";
                return;
            }

            // Rejects negatives and fractions, such as -1 or 2.5, while 3.0 passes.
            if (cantidad < 0m || cantidad != decimal.Truncate(cantidad)) {
                e.Valid = false;
                e.ErrorText = "La cantidad de piezas es un número entero, sin signo negativo.";
            }
        }

        private void ViewDenominaciones_CellValueChanged(object sender, CellValueChangedEventArgs e) {
            if (e.Column.FieldName == nameof(DenominacionEfectivo.Cantidad)) {
                viewDenominaciones.RefreshData();
                ActualizarTotal();
            }
        }

        private void FrmDesgloseEfectivo_FormClosing(object sender, FormClosingEventArgs e) {
            if (DialogResult != DialogResult.OK) {
                return;
            }

            // Pressing Aceptar can close the form while a value is still in the cell editor;
            // posting it here keeps that last quantity from being lost.
            viewDenominaciones.PostEditor();
            viewDenominaciones.UpdateCurrentRow();
        }

        private void ActualizarTotal() {
            lblTotal.Text = $"Total efectivo: ${Total:N2}";
        }
    }
}
