using System;
using System.Data;
using System.Threading.Tasks;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Helpers;
using IxriZo.Reportes;
using ReportesColumna = IxriZo.Core.Reportes.PresentacionColumna;

namespace IxriZo.Consultas;

/// Lista los tickets de venta a los que pertenece el renglón clicado en el Tablero.
/// La espera de la base corre en <c>Task.Run</c> para no paralizar la vista.
public partial class FrmTicketsDelRenglon
{
    /// <summary>Pinta la lista de tickets en el grid, oculta los ids internos y avisa su
    /// cuenta. Si se dieron columnas con total, deja los totales solo en ellas.</summary>
    internal void Pintar(System.Data.DataTable dt)
    {
        gridTickets.DataSource = dt;
        // Columns are rebuilt from each table, so hiding internal ids must follow PopulateColumns
        // and precede the presentation helpers.
        gvTickets.PopulateColumns();
        foreach (DevExpress.XtraGrid.Columns.GridColumn c in gvTickets.Columns)
            if (ReportesColumna.EsIdInterno(c.FieldName)) c.Visible = false;
        Reportes.GridViewHelper.AplicarPresentacionColumnas(gvTickets);
        Reportes.GridViewHelper.AplicarTodasMejoras(gvTickets);
        if (_columnasConTotal != null) Reportes.GridViewHelper.DejarTotalesSoloEn(gvTickets, _columnasConTotal);
        lblAviso.Text = TextoCuenta(dt.Rows.Count);
    }

    /// <summary>
    /// Zero or negative counts both read as empty; 1234 shows as "1,234 tickets" in any culture.
    /// </summary>
    internal static string TextoCuenta(int n) => n <= 0
        ? "Sin tickets para este renglón en el periodo."
        : n == 1
            ? "1 ticket. Doble clic sobre él para consultarlo."
            : n.ToString("#,##0", System.Globalization.CultureInfo.InvariantCulture) + " tickets. Doble clic sobre uno para consultarlo.";

    private async void FrmTicketsDelRenglon_Load(object sender, EventArgs e)
    {
        // Sin un lector el formulario solo se dibuja.
        if (_leer == null) return;
        lblAviso.Text = "Consultando…";
        UseWaitCursor = true;
        try
        {
            // La conexión se abre y se cierra dentro de la tarea.
            var dt = await Task.Run(() =>
            {
                // Opened and disposed on the pool thread, so the connection never lives on the UI
                // thread and closes even if _leer throws.
                using var conn = SqlConnectionFactory.OpenNew("FrmTicketsDelRenglon_Load");
                return _leer(conn);
            });
            // Puede cerrarse mientras corría la consulta: nada que mostrar a un formulario
            // que ya no existe.
            if (_cerrada || IsDisposed) return;
            Pintar(dt);
        }
        catch (Exception ex)
        {
            // El error se registra y su folio se muestra en el aviso; el grid no se borra.
            var folio = Diagnostico.ErroresUi.Registrar("FrmTicketsDelRenglon.Load", ex);
            // The error is still logged above when the form has closed; only the UI update is
            // skipped.
            if (_cerrada || IsDisposed) return;
            lblAviso.Text = "No se pudieron leer los tickets. Cierre y vuelva a intentarlo; si sigue, reporte el folio " + folio + ".";
        }
        finally
        {
            // After close or dispose the cursor is not touched; the form no longer shows it.
            if (!_cerrada && !IsDisposed) UseWaitCursor = false;
        }
    }

    /// <summary>Marca el formulario como cerrado para que una consulta que termine
    /// después del cierre no toque su UI. El botón Cerrar cierra por su DialogResult, sin
    /// manejador propio, por lo que el cierre se registra aquí.</summary>
    private void FrmTicketsDelRenglon_FormClosing(object sender, FormClosingEventArgs e)
    {
        // FormClosing can be cancelled by another handler; only a close that goes ahead sets the
        // flag, so a query that finishes later still paints a form that stayed open.
        if (!e.Cancel) _cerrada = true;
    }
}
