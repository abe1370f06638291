using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid.ViewInfo;
using IxriZo.Consultas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;

namespace IxriZo.CFDI;

/// <summary>
/// Ventas que se pidió cancelar junto con su factura y que NO se han terminado.
///
/// Las de una factura ya cancelada ante el SAT se terminan desde aquí: se cancela
/// la venta, con su reintegro, desde la caja de esta computadora. Las de una
/// factura todavía en proceso esperan a que el SAT confirme.
///
/// «Quitar de pendientes» es aparte: solo saca la venta de la lista.
/// </summary>
public sealed partial class FrmVentasPorCancelar : XtraForm
{
    public FrmVentasPorCancelar()
    {
        InitializeComponent();
        ConfigurarUi();
    }

    private void ConfigurarUi()
    {
        // Dates on the list show only the day; the request time below also shows hours and
        // minutes, so two requests on the same day can be told apart.
        Formato(colFechaVenta, DevExpress.Utils.FormatType.DateTime, "dd/MM/yyyy");
        Formato(colSePidio, DevExpress.Utils.FormatType.DateTime, "dd/MM/yyyy HH:mm");
        Formato(colTotal, DevExpress.Utils.FormatType.Numeric, "$#,##0.00");
        lblEstado.Text = "Elija una venta.";
    }

    private static void Formato(DevExpress.XtraGrid.Columns.GridColumn col, DevExpress.Utils.FormatType tipo, string formato)
    {
        col.DisplayFormat.FormatType = tipo;
        col.DisplayFormat.FormatString = formato;
    }

    private void FrmVentasPorCancelar_Load(object? sender, EventArgs e) =>
        Cargar();

    private void viewPendientes_FocusedRowChanged(object? sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e) =>
        MostrarElegida();

    /// <summary>
    /// Termina la cancelación de la venta desde una caja abierta, por medio de
    /// <see cref="VentasPorCancelarUi.Terminar"/>.
    ///
    /// En una factura con varias ventas en la lista se pregunta si se cancela la venta
    /// de la fila o todas las que ampara esa factura (<see cref="ElegirAlcance"/>).
    /// </summary>
    private void btnCancelarVenta_Click(object? sender, EventArgs e)
    {
        // The focused row can be null when the grid is empty or a load failed, so both actions
        // stop there without asking anything.
        var p = Elegida();
        if (p == null) return;

        var ventas = ElegirAlcance(p, "Cancelar ventas", "cancelar");
        if (ventas == null) return; // canceló el diálogo

        // The grid is reloaded only when Terminar reports a change; a declined or failed
        // cancellation keeps the current rows and focus.
        if (VentasPorCancelarUi.Terminar(this, ventas))
            Cargar();
    }

    /// <summary>
    /// Quita de la lista las ventas elegidas, por medio de
    /// <see cref="VentasPorCancelarUi.Descartar"/>.
    ///
    /// En una factura con varias ventas la pregunta es la misma que en «Cancelar la
    /// venta…»: quitar solo la fila, o todas las que ampara la factura.
    /// </summary>
    private void btnQuitar_Click(object? sender, EventArgs e)
    {
        var p = Elegida();
        if (p == null) return;

        var ventas = ElegirAlcance(p, "Quitar de «Ventas por cancelar»", "quitar de pendientes");
        if (ventas == null) return; // canceló el diálogo

        // As with cancelling, the list is read again only when something was actually removed.
        if (VentasPorCancelarUi.Descartar(this, ventas))
            Cargar();
    }

    /// <summary>
    /// Una factura puede amparar varias ventas: si está en varias filas, se pregunta
    /// si la operación es con la venta de esta fila o con todas las que ampara esa
    /// misma factura. Si la factura solo tiene esta venta en la lista, no hay nada que
    /// preguntar y devuelve solo esa venta. Devuelve null si se canceló el diálogo.
    ///
    /// La acción solo cambia las palabras del diálogo, para que diga directamente qué va a
    /// hacer —«cancelar las 3» / «quitar de pendientes las 3»—.
    /// </summary>
    private IReadOnlyList<CancelacionVentaPendienteService.Pendiente>? ElegirAlcance(
        CancelacionVentaPendienteService.Pendiente p, string titulo, string accion)
    {
        // The sibling rows come from the DataTable already bound to the grid, not from a new
        // query, so the scope offered is exactly what the user sees; a null or non-table source
        // gives an empty list.
        IReadOnlyList<CancelacionVentaPendienteService.Pendiente> todas =
            gridPendientes.DataSource is DataTable dtTodas
                ? dtTodas.Rows.Cast<DataRow>()
                    .Select(CancelacionVentaPendienteService.Renglon)
                    .Where(x => x.IdFactura == p.IdFactura)
                    .ToList()
                : new List<CancelacionVentaPendienteService.Pendiente>();

        // Una sola venta en la factura, o ninguna a la vista: no hay con qué ambigüedad.
        if (todas.Count <= 1) return new[] { p };

        // A sale with a blank folio is named by its id, so the dialog and the status text never
        // show an empty name.
        var folio = string.IsNullOrWhiteSpace(p.FolioVenta) ? "Id " + p.IdVenta : p.FolioVenta;
        DialogResult ambito = XtraMessageBox.Show(this,
            $"La factura {p.Factura} tiene {todas.Count} ventas en esta lista.\n\n" +
            $"Sí: {accion} las {todas.Count}.\nNo: {accion} solo la venta {folio}.",
            titulo,
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question);

        // Yes means the whole invoice, No only the focused row; closing the box or pressing Cancel
        // returns null, which callers treat as doing nothing.
        return ambito switch
        {
            DialogResult.Yes => (IReadOnlyList<CancelacionVentaPendienteService.Pendiente>?)todas,
            DialogResult.No => new[] { p },
            _ => null, // canceló el diálogo
        };
    }

    /// <summary>
    /// Lee los pendientes, con el candado de franquicia sobre la tienda de la venta
    /// cuando Ventas tiene IdTienda. Si la lectura falla, lo muestra con su folio.
    /// </summary>
    private void Cargar()
    {
        try
        {
            string ruta;
            // This connection only checks the schema and is closed before the list is read.
            using (var check = SqlConnectionFactory.OpenNew())
            {
                // When Ventas has no IdTienda column, null is passed as the column, so the
                // franchise filter is built without a store column.
                ruta = ReporteFiltros.CandadoFranquicia(
                    ReporteFiltros.ColExiste(check, "Ventas", "IdTienda") ? "v.IdTienda" : null);
            }

            var dt = CancelacionVentaPendienteService.Listar(ruta);
            gridPendientes.DataSource = dt;
            if (dt.Rows.Count == 0)
                lblEstado.Text = "No hay ventas por cancelar: todas las que se pidieron con su factura ya se terminaron.";
            // Called after binding so the buttons and status follow the newly focused row; on an
            // empty list it only disables the buttons and keeps the empty-list message.
            MostrarElegida();
        }
        catch (Exception ex)
        {
            // On failure the grid is emptied and both buttons are disabled, so no action can run
            // on rows from an earlier load.
            gridPendientes.DataSource = null;
            btnCancelarVenta.Enabled = btnQuitar.Enabled = false;
            var folio = ErroresUi.Mostrar(this, "FrmVentasPorCancelar.Cargar",
                "No se pudieron leer las ventas por cancelar.", ex);
            lblEstado.Text = "No se pudieron leer las ventas por cancelar (folio "
                + folio + "). Cierre y vuelva a abrir la ventana.";
        }
    }

    private CancelacionVentaPendienteService.Pendiente? Elegida()
    {
        var dr = viewPendientes.GetFocusedDataRow();
        return dr == null ? null : CancelacionVentaPendienteService.Renglon(dr);
    }

    /// <summary>
    /// Quitar se puede con cualquier venta elegida; cancelar, solo cuando su factura ya
    /// está cancelada ante el SAT. El texto dice qué ocurre con la venta elegida.
    /// </summary>
    private void MostrarElegida()
    {
        var p = Elegida();
        btnQuitar.Enabled = p != null;
        // Cancelling requires the invoice to be already cancelled with the SAT; removing from the
        // list is allowed for any row.
        btnCancelarVenta.Enabled = p != null && p.FacturaCancelada;

        if (p == null) return;

        var folio = string.IsNullOrWhiteSpace(p.FolioVenta) ? "Id " + p.IdVenta : p.FolioVenta;
        lblEstado.Text = p.FacturaCancelada
            ? $"La factura {p.Factura} ya está cancelada ante el SAT. «Cancelar la venta…» cancela la venta {folio} con su "
                + $"reintegro desde la caja de esta computadora; antes dice cuánto y por qué forma de pago."
            : $"La factura {p.Factura} todavía está en proceso de cancelación ante el SAT. La venta {folio} se cancela cuando el "
                + $"SAT la confirme (con «Reconciliar cancelación» o con la revisión automática); si el cliente la rechaza, la venta sigue activa.";
    }
}
