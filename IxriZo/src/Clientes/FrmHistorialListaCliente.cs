/*
 * Read-only modal window that shows a client's history of price-list and price-level changes in a
 * grid. Mostrar is the entry point: it refuses ids that are not positive, and otherwise builds the
 * form with the id and name and shows it modally. On Load the rows are fetched and the grid is
 * formatted. The heading then gains a note that tells a failed read apart from an empty history.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Diagnostico;
using IxriZo.Reportes;

namespace IxriZo.Clientes
{
    /// <summary>
    /// Bitacora de cambios de lista y nivel de precio de un cliente.
    /// Solo consulta.
    /// </summary>
    internal partial class FrmHistorialListaCliente : XtraForm
    {
        /// <summary>
        /// Set once in the constructor and read on Load to fetch the rows.
        /// </summary>
        private readonly int _idCliente;

        private void FrmHistorialListaCliente_Load(object sender, EventArgs e)
        {
            // fallo reports a failed read separately from the returned table, so an empty grid can
            // be explained correctly further down.
            DataTable dt = ListaPrecioClienteService.Historial(this._idCliente, out var fallo);
            this.gridHistorial.DataSource = dt;
            GridViewHelper.AplicarTodasMejoras(this.viewHistorial);
            // Editing is switched off again after the shared grid helper runs, so the view stays
            // read-only whatever the helper sets.
            this.viewHistorial.OptionsBehavior.Editable = false;
            GridColumn colFecha = this.viewHistorial.Columns["Fecha"];
            if (colFecha != null)
            {
                colFecha.DisplayFormat.FormatType = FormatType.DateTime;
                // hh is a 12-hour clock followed by the tt designator, so 14:05 shows as 02:05 PM
                // in a culture that uses AM/PM.
                colFecha.DisplayFormat.FormatString = "dd/MM/yyyy hh:mm tt";
                colFecha.Width = 140;
            }
            GridColumn colCambio = this.viewHistorial.Columns["Cambio"];
            if (colCambio != null) colCambio.Width = 360;
            this.viewHistorial.BestFitColumns();

            // The row count is checked only when the read did not fail.
            if (fallo)
            {
                this.lblEncabezado.Text += System.Environment.NewLine +
                    "No se pudo leer el historial en este momento; eso no significa que no tenga cambios. Vuelva a abrirlo.";
            }
            else if (dt.Rows.Count == 0)
            {
                this.lblEncabezado.Text += System.Environment.NewLine +
                    "Sin cambios registrados. El historial empieza con esta versión: lo que se cambió antes no dejó rastro.";
            }
        }

        public FrmHistorialListaCliente(int idCliente, string nombreCliente)
        {
            InitializeComponent();
            this._idCliente = idCliente;
            // A blank or missing name keeps the designer's generic heading; a given name is
            // trimmed and placed in quotes.
            if (!string.IsNullOrWhiteSpace(nombreCliente))
                this.lblEncabezado.Text =
                    "Historial de la lista y el nivel de precio de «" + nombreCliente.Trim() + "»";
        }

        /// <summary>Abre la bitacora del cliente. Si aun no esta guardado (no tiene id todavia) solo avisa.</summary>
        internal static void Mostrar(IWin32Window dueno, int idCliente, string nombreCliente)
        {
            // A client that has not been saved has no id yet, so only a notice is shown.
            if (idCliente <= 0)
            {
                XtraMessageBox.Show(dueno,
                    "Este cliente todavía no está guardado, así que no tiene historial de lista y nivel.\n\nGuárdelo primero: el alta queda como el primer renglón del historial.",
                    "Historial de lista y nivel", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // using disposes the form once the modal dialog closes.
            using (var f = new FrmHistorialListaCliente(idCliente, nombreCliente))
                f.ShowDialog(dueno);
        }
    }
}
