/*
 * Lists restocking orders from the database, lets the user request a new one and close a selected
 * one with a reason. The constructor builds the controls and wires events, and the Load event
 * fills the supplying-warehouse lookup. Consultar assembles one SQL query from the lookup, the
 * open-only check box and a franchise clause, binds the result to the grid and formats its columns
 * through geb from the designer half. Nueva and CerrarOrden each check a permission, and after a
 * successful change they call Consultar again so the grid reflects it.
 */
using System;
using System.Data;
using System.Windows.Forms;
using DevExpress.LookAndFeel;
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraEditors.Repository;
using DevExpress.XtraGrid.Views.Grid;
using Microsoft.Data.SqlClient;
using IxriZo.Helpers;

namespace IxriZo.Inventario
{
    // Tablero de las órdenes de resurtido: ver pendientes, pedir nuevas y
    // cerrar las que no se van a surtir. Para SURTIR hay otra pantalla.
    public sealed partial class FrmOrdenesResurtido : XtraForm
    {
        public FrmOrdenesResurtido()
        {
            // Must run before ConfigurarUi, which sets margins and subscribes events on the
            // buttons and view created here; reversing the order would hit null fields.
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            foreach (var btn in new[] { _btnConsultar, _btnNueva, _btnCerrar })
                btn.Margin = new Padding(3, 4, 3, 4);

            _btnConsultar.Click += (_, _) => Consultar();
            _btnNueva.Click     += (_, _) => Nueva();
            _btnCerrar.Click    += (_, _) => CerrarOrden();

            // Double-clicking a row opens nothing; it only shows a message pointing to the
            // separate fulfilment screen.
            _view.DoubleClick += (_, _) => AvisarDondeSeSurte();

            // The warehouse list is read on Load rather than in the constructor, so the query runs
            // only when the form is actually shown.
            Load += (_, _) => CargarAlmacenes();
        }

        // ---------------------------------------------------------------
        #region Carga

        private void CargarAlmacenes()
        {
            // A failure here is only logged, so the lookup stays empty and Consultar still works,
            // just with no supplier filter.
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("CargarAlmacenes");
                var dt = new DataTable();
                using (var da = new SqlDataAdapter(
                    "SELECT IdAlmacen, ISNULL(Nombre,'') AS Nombre FROM dbo.Almacenes ORDER BY Nombre", cn))
                {
                    da.Fill(dt);
                    // EditValue will hold IdAlmacen, the value Consultar later passes as @surte.
                    _lueSurte.Properties.DataSource    = dt;
                    _lueSurte.Properties.DisplayMember = "Nombre";
                    _lueSurte.Properties.ValueMember   = "IdAlmacen";
                    // Clearing first keeps the popup to the single Nombre column instead of also
                    // showing IdAlmacen.
                    _lueSurte.Properties.Columns.Clear();
                    _lueSurte.Properties.Columns.Add(new LookUpColumnInfo("Nombre", "Almacén"));
                }
            }
            catch (Exception ex) { AppLogger.Warn("[FrmOrdenesResurtido] almacenes: " + ex.Message); }
        }

        // ---------------------------------------------------------------
        // LO SURTIDO LO SUMA LA OPERACIÓN, NO EL LISTADO.
        private void Consultar()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew("Consultar");

                // Returns before touching the grid, so rows from an earlier query stay on screen
                // with only the notice changed.
                if (!OrdenResurtidoService.EsquemaDisponible(cn))
                {
                    _lblAviso.Text = "Esta base no tiene las tablas de resurtido (migración V503). "
                                   + "Corra Administración → Verificar y reparar tablas.";
                    return;
                }

                // Whatever clause this returns is appended unchanged at the end of the WHERE,
                // scoped to the requesting warehouse column.
                var candado = Consultas.ReporteFiltros.CandadoFranquicia(
                                  null, null, "o.IdAlmacenSolicita");
                bool quiereSurte = _lueSurte.EditValue != null && _lueSurte.EditValue != DBNull.Value;
                // The returned SQL fragment refers to alias d, so it is valid only inside the
                // subqueries below where d is DetalleOrdenResurtido.
                string cubierto  = OrdenResurtidoService.CubiertoSql(cn, "d", "o.IdOrdenResurtido");

                bool devuelve = Consultas.ReporteFiltros.ColExiste(
                    cn, "DetalleTransferencias", "CantidadDevuelta");

                // Per line: covered quantity minus what was received on transfers tied to this
                // order for the same article, where a NULL CantidadRecibida falls back to Cantidad
                // minus CantidadMerma, minus CantidadDevuelta when that column exists. Example:
                // covered 10, transfer Cantidad 10, Merma 1, Recibida NULL gives 10 − 9 = 1.
                // Without chain support the expression is the literal 0, so EnCamino is zero on
                // every row.
                string suma = OrdenResurtidoService.SoportaCadena(cn)
                    ? $@"({cubierto} - ISNULL((SELECT SUM(ISNULL(dt2.CantidadRecibida,
                                                        ISNULL(dt2.Cantidad,0) - ISNULL(dt2.CantidadMerma,0)"
                      + (devuelve ? " - ISNULL(dt2.CantidadDevuelta,0)" : "") + $@"))
                                             FROM dbo.DetalleTransferencias dt2
                                             JOIN dbo.Transferencias tr2 ON tr2.IdTransferencia = dt2.IdTransferencia
                                             WHERE tr2.IdOrdenResurtido = o.IdOrdenResurtido
                                               AND dt2.IdArticulo = d.IdArticulo), 0))"
                    : "0";

                // Pendiente clamps each line at zero before summing, so an over-covered line
                // cannot cancel another's shortfall: ordered 5 with 8 covered adds 0, not −3. Dias
                // counts days from the order date to the system-time expression.
                string sql = $@"
SELECT o.IdOrdenResurtido,
       ISNULL(o.Folio,'')   AS Folio,
       o.Fecha,
       ISNULL(asol.Nombre,'') AS Pide,
       ISNULL(asur.Nombre,'') AS Surte,
       ISNULL(o.Estatus,'')   AS Estatus,
       Pedido    = ISNULL((SELECT SUM(ISNULL(d.CantidadPedida,0)) FROM dbo.DetalleOrdenResurtido d
                           WHERE d.IdOrdenResurtido = o.IdOrdenResurtido), 0),
       Surtido   = ISNULL((SELECT SUM(ISNULL(d.CantidadSurtida,0)) FROM dbo.DetalleOrdenResurtido d
                           WHERE d.IdOrdenResurtido = o.IdOrdenResurtido), 0),
       Pendiente = ISNULL((SELECT SUM(CASE WHEN ISNULL(d.CantidadPedida,0) - ({cubierto}) > 0
                                           THEN ISNULL(d.CantidadPedida,0) - ({cubierto})
                                           ELSE 0 END)
                           FROM dbo.DetalleOrdenResurtido d
                           WHERE d.IdOrdenResurtido = o.IdOrdenResurtido), 0),
       EnCamino  = ISNULL((SELECT SUM({suma})
                           FROM dbo.DetalleOrdenResurtido d
                           WHERE d.IdOrdenResurtido = o.IdOrdenResurtido), 0),
       Dias = DATEDIFF(DAY, o.Fecha, {Configuracion.HorarioSistema.SqlAhora()})
FROM dbo.OrdenesResurtido o
LEFT JOIN dbo.Almacenes asol ON asol.IdAlmacen = o.IdAlmacenSolicita
LEFT JOIN dbo.Almacenes asur ON asur.IdAlmacen = o.IdAlmacenSurte
WHERE 1 = 1 {(quiereSurte ? "AND o.IdAlmacenSurte = @surte" : "")}
        {(_chkAbiertas.Checked ? "AND o.Estatus IN (N'Pendiente', N'Parcial')" : "")} {candado}
ORDER BY o.Fecha";

                var dt = new DataTable();
                using var cmd = new SqlCommand(sql, cn);
                // Added only when the SQL contains @surte, matching the conditional clause above.
                if (quiereSurte) cmd.Parameters.AddWithValue("@surte", _lueSurte.EditValue);
                using var da = new SqlDataAdapter(cmd);
                da.Fill(dt);

                // Columns are generated from the DataTable, and geb skips any name that is not
                // present.
                _grid.DataSource = dt;

                geb("Folio",     "Folio",     130);
                geb("Fecha",     "Pedida",    100);
                geb("Pide",      "Pide",      150);
                geb("Surte",     "Surte",     150);
                geb("Estatus",   "Estatus",    90);
                geb("Pedido",    "Pedido",     90, "n4");
                geb("Surtido",   "Surtido",    90, "n4");
                geb("Pendiente", "Falta",      90, "n4");
                // En camino es lo que ya salió del almacén y todavía no entra
                // al tuyo. Es lo que evita volver a pedir por un resurtido que
                // ya va en el camión.
                if (dt.Columns.Contains("EnCamino")) geb("EnCamino", "En camino", 90, "n4");
                geb("Dias",      "Días",       55, "n0");

                // Hidden but kept in the data, because IdSeleccionada reads the focused row's id
                // from this column.
                if (_view.Columns["IdOrdenResurtido"] != null)
                    _view.Columns["IdOrdenResurtido"].Visible = false;

                // Las que llevan una semana o más abiertas se notan: es
                // donde está el desabasto vivo.
                _view.RowStyle += (_, e) =>
                {
                    // Negative handles are not data rows, so they keep the default look.
                    if (e.RowHandle < 0) return;
                    object okDias = _view.GetRowCellValue(e.RowHandle, "Dias");
                    object okPend = _view.GetRowCellValue(e.RowHandle, "Pendiente");
                    if (okDias == null || okDias == DBNull.Value || okPend == null || okPend == DBNull.Value) return;

                    bool sigue = Convert.ToDecimal(okPend) > 0;
                    // Example: Falta 2.5 and Días 7 is tinted; Falta 0 and Días 30 is not, since
                    // nothing is left to supply.
                    if (sigue && Convert.ToInt32(okDias) >= 7)
                    {
                        var (fd, fg) = ColorSemantico.Suave(ColorSemantico.Alerta);
                        e.Appearance.BackColor = fd;
                        e.Appearance.ForeColor = fg;
                    }
                };

                // Runs after captions, widths and formats are set on the bound columns.
                Reportes.GridViewHelper.AplicarTodasMejoras(_view);

                _lblAviso.Text = dt.Rows.Count == 0
                    ? "No hay órdenes con esos filtros."
                    : $"{dt.Rows.Count} orden(es). En ámbar, las que llevan una semana o más sin surtirse.";
            }
            catch (Exception ex)
            {
                // The error is logged and shown, and the grid keeps whatever it showed before.
                Diagnostico.ErroresUi.Registrar("FrmOrdenesResurtido.Consultar", ex);
                XtraMessageBox.Show("No se pudo consultar: " + ex.Message, "Órdenes de resurtido",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        #endregion
        // ---------------------------------------------------------------

        private int IdSeleccionada()
        {
            // Returns 0 when no row is focused or the id is empty; callers treat anything ≤ 0 as
            // no selection.
            var v = _view.GetFocusedRowCellValue("IdOrdenResurtido");
            return v != null && v != DBNull.Value ? Convert.ToInt32(v) : 0;
        }

        private void Nueva()
        {
            // The list is refreshed only when the dialog closes with OK.
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_INV_TRANSFERENCIA", "Capturar una orden de resurtido")) return;
            using var frm = new FrmNuevaOrdenResurtido();
            if (frm.ShowDialog(this) == DialogResult.OK) Consultar();
        }

        private void AvisarDondeSeSurte()
        {
            // Without a selected order the double-click does nothing.
            if (IdSeleccionada() <= 0) return;
            XtraMessageBox.Show(
                "Esta pantalla es para PEDIR. Para mandar la mercancía, "
              + "abra Inventarios → Surtir órdenes de resurtido, que es la "
              + "pantalla de la bodega.",
                "Órdenes de resurtido", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void CerrarOrden()
        {
            int id = IdSeleccionada();
            if (id <= 0)
            {
                XtraMessageBox.Show("Elija una orden.", "Cerrar",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The folio is used only in the prompt and confirmation text.
            string folio = ((_view.GetFocusedRowCellValue("Folio")?.ToString()) ?? string.Empty).Trim();
            string prompt = $"Cerrar la orden {folio} sin surtir";
            string motivo = XtraInputBox.Show(
                new XtraInputBoxArgs { Editor = new TextEdit(), DefaultResponse = string.Empty, DefaultButtonIndex = 0,
                    Caption = prompt, Prompt = "¿Por qué no se va a surtir lo que falta? (desabasto, se canceló el pedido, ya no se maneja…)" }) as string;
            // A null result (no string returned) exits silently, while blank text below gets a
            // warning instead.
            if (motivo == null) return;
            if (string.IsNullOrWhiteSpace(motivo))
            {
                XtraMessageBox.Show("Sin motivo no se cierra: es el dato con el que después se decide qué comprar.",
                    "Cerrar orden", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The permission is checked after the reason is typed, just before the service call.
            if (!IxriZo.Security.RoleGuard.RequirePermission(this, "FUNC_INV_TRANSFERENCIA", "Cerrar una orden de resurtido")) return;

            try
            {
                // With no current user the id passed is 0.
                OrdenResurtidoService.Cerrar(id, motivo, Program.UsuarioActual?.IdUsuario ?? 0);
                XtraMessageBox.Show($"La orden {folio} queda cerrada con su motivo.", "Cerrar orden",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                // Re-querying lets the closed order drop out when only open orders are shown.
                Consultar();
            }
            catch (Exception ex)
            {
                // On failure the message tells the user the order was left unchanged, and the grid
                // is not refreshed.
                Diagnostico.ErroresUi.Mostrar(this, "FrmOrdenesResurtido.Cerrar",
                    "No se cerró la orden: quedó como estaba.", ex);
            }
        }
    }
}
