using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using IxriZo.Diagnostico;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Ventas;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IxriZo.Consultas.Estadisticas
{
    /// <summary>
    /// Mantenimiento de las <b>metas de venta por tienda</b> (el tablero compara
    /// las ventas contra ellas).
    /// Lista las metas configuradas y deja capturarlas.
    ///
    /// Cada meta trae su <b>fecha de alta</b> y la de <b>desactivación</b>: ahora
    /// conviven varias sin que haya que capturar nada mensual. Una meta no se borra
    /// al desactivarla: queda asentada con la fecha en la que dejó de valer, y de esa
    /// forma se conserva el historial y cada período de venta se compara contra la
    /// meta que regía cuando se vendió.
    /// </summary>
    public sealed partial class FrmMetasVentas : XtraForm
    {
        private const string Titulo = "Configurar metas de venta";

        // Evita guardar o desactivar doble si el usuario da clic dos veces mientras
        // el hilo secundario sigue.
        private bool _ocupado;

        // Refleja el último refresco correcto: sin él no se guarda ni se desactiva.
        private bool _cargado;

        public FrmMetasVentas()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        /// <summary>Combo de tipo de periodo + texto explicativo + estado inicial.</summary>
        private void ConfigurarUi()
        {
            cmbTipo.Properties.Items.AddRange(new object[] { "Diario", "Mensual", "Anual" });
            // Starts on Mensual, the second item of the list added just above.
            cmbTipo.SelectedIndex = 1;
            lblNota.Appearance.ForeColor = TemaTouch.TextoTenue;
            lblNota.Appearance.Options.UseForeColor = true;
            Ocupado(false);
        }

        private async void FrmMetasVentas_Load(object sender, EventArgs e)
        {
            await CargarAsync();
        }

        /// <summary>
        /// Refresca el buscador de tienda (con Global) y la lista de metas: cada
        /// meta con su tipo de período, monto, fecha de alta y fecha en que dejó de valer.
        /// </summary>
        private async Task CargarAsync()
        {
            // Cleared first so the buttons stay disabled if the refresh throws. It is set again
            // only after both lists are bound.
            _cargado = false;
            Ocupado(true);
            Estado("Consultando las metas configuradas…");

            try
            {
                // The franchise lock is applied to the m.IdTienda column in the query, so a chain
                // sees only targets for its own stores.
                string candado = ReporteFiltros.CandadoFranquicia("m.IdTienda", null, null, null, false);

                var (tiendas, catalogo) = await Task.Run(() => (MetasVentasService.ObtenerTiendasParaAlta(),
                                                                MetasVentasService.ObtenerCatalogo(candado)));
                // The form may close while the background query runs. Touching its controls after
                // that point would act on disposed objects.
                if (IsDisposed) return;

                // Una cadena solo ve en el buscador las tiendas que le pertenecen.
                FranquiciaReportGuard.FiltrarCatalogoTiendas(tiendas, "IdTienda");

                luTienda.Properties.DataSource = tiendas;
                grid.DataSource = catalogo;
                // Each column is checked for null because the catalog's columns come from the
                // service. A missing column is simply left unconfigured.
                if (view.Columns["IdMeta"] != null) view.Columns["IdMeta"].Visible = false;
                if (view.Columns["TipoPeriodo"] != null) view.Columns["TipoPeriodo"].Caption = "Tipo de período";
                if (view.Columns["FechaAlta"] != null) view.Columns["FechaAlta"].Caption = "Fecha de alta";

                if (view.Columns["FechaBaja"] != null)
                {
                    // Una meta no se borra al desactivarla (así se conserva el historial
                    // de cuándo valía cada una); en las apagadas antes de que se guardara
                    // esta fecha, la columna queda vacía.
                    view.Columns["FechaBaja"].Caption = "Dejó de valer";
                    view.Columns["FechaBaja"].ToolTip =
                        "Cuándo se sustituyó o se desactivó. Vacía en una meta vigente, y en una "
                        + "apagada antes de octubre de 2026, cuando no se guardaba: los períodos de "
                        + "ésa no se comparan contra ninguna meta.";
                    view.Columns["FechaBaja"].DisplayFormat.FormatType = FormatType.DateTime;
                    view.Columns["FechaBaja"].DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
                }

                if (view.Columns["Monto"] != null)
                {
                    view.Columns["Monto"].DisplayFormat.FormatType = FormatType.Numeric;
                    view.Columns["Monto"].DisplayFormat.FormatString = "$#,##0.00";
                }

                // Counts only rows whose Activo is a real true. DBNull or a non-bool value counts
                // as not current. For example, 5 rows with 2 true give "5 metas registradas; 2
                // vigentes."
                int vigentes = 0;
                foreach (DataRow fila in catalogo.Rows)
                {
                    object activo = fila["Activo"];
                    if (activo is bool vigente && vigente) vigentes++;
                }
                // Set only after both data sources and the column setup succeed. Ocupado(false) in
                // the finally block reads this flag to enable the buttons.
                _cargado = true;
                Estado(catalogo.Rows.Count == 0
                    ? @"No hay metas configuradas. Capture la primera arriba y presione «Guardar meta»."
                    : $@"{catalogo.Rows.Count:N0} metas registradas; {vigentes:N0} vigentes.");
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                grid.DataSource = null;
                string folio = ErroresUi.Mostrar(this, "FrmMetasVentas.Cargar", "No se pudieron consultar las metas de venta.", ex);
                Estado($@"No se pudieron consultar las metas (folio {folio}). Revise la conexión, cierre esta ventana y vuelva a abrirla.", ColorSemantico.Neutro);
            }
            finally
            {
                // Skipped if the form was closed mid-query, since its controls are already gone.
                if (!IsDisposed) Ocupado(false);
            }
        }

        /// <summary>
        /// Captura el monto de meta para la tienda y tipo de período elegidos. Si
        /// ya existe una meta vigente para esa combinación, la sustituye.
        /// </summary>
        private async void btnGuardar_Click(object sender, EventArgs e)
        {
            // Both flags must allow it. A second click during a save is ignored, and so is any
            // click after a failed refresh, because the list and the store lookup may then be
            // stale or empty.
            if (_ocupado || !_cargado) return;

            // An empty lookup (null or DBNull) becomes null, which the service treats as the
            // chain-wide target shown by the lookup's NullText.
            int? idTienda = luTienda.EditValue != null && luTienda.EditValue != DBNull.Value
                ? Convert.ToInt32(luTienda.EditValue)
                : (int?)null;
            string tipoPeriodo = cmbTipo.Text;
            // An empty spin editor counts as zero and is then rejected by the check below.
            decimal monto = Convert.ToDecimal(spnMonto.EditValue ?? 0m);

            // Zero and negative amounts are refused before any scope check or call to the service.
            if (monto <= 0m)
            {
                XtraMessageBox.Show(this, @"Capture un monto de meta mayor a cero.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                spnMonto.Focus();
                return;
            }

            // A una cadena no se le paga la meta de la de enfrente: puede fijar las de
            // sus tiendas, y los globales solo quedan cuando no restringe (matriz).
            var alcance = FranquiciaReportGuard.AlcanceTiendas();
            // A restricted user may only save for a store in their own scope. A null store means a
            // chain-wide target, which is always refused under restriction. An unrestricted user
            // passes with any store or with none.
            if (alcance.Restringido && (!idTienda.HasValue || !alcance.Tiendas.Contains(idTienda.Value)))
            {
                XtraMessageBox.Show(this,
                    @"Elija una de sus tiendas: la meta global es de toda la cadena y la captura la matriz.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                luTienda.Focus();
                return;
            }

            int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
            string observaciones = memoObservaciones.Text.Trim();

            Ocupado(true);

            try
            {
                await Task.Run(() => MetasVentasService.Guardar(idTienda, tipoPeriodo, monto, idUsuario, observaciones));
                if (IsDisposed) return;
                // The inputs are cleared only after a successful save, so a repeated click cannot
                // resend the same target. The store and period type are kept.
                memoObservaciones.Text = "";
                spnMonto.Value = 0m;
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                ErroresUi.Mostrar(this, "FrmMetasVentas.Guardar", "No se pudo guardar la meta de venta.", ex,
                    $"tienda {(idTienda.HasValue ? idTienda.Value.ToString() : "global")}, {tipoPeriodo}, monto {monto}");
                // On failure the form does not reload, so the busy state is released here. The
                // flag _cargado keeps its last value, and the inputs are left as typed so the user
                // can retry.
                Ocupado(false);
                return;
            }

            // Reloading after success picks up the replaced or newly retired row. It also clears
            // the busy state, because CargarAsync ends in Ocupado(false).
            await CargarAsync();
        }

        /// <summary>
        /// Desactiva la meta del renglón seleccionado de la lista. Desactivar y no
        /// borrar es lo que conserva el historial: lo vendido antes de esa fecha se
        /// sigue comparando contra la meta que regía entonces.
        /// </summary>
        private async void btnDesactivar_Click(object sender, EventArgs e)
        {
            if (_ocupado || !_cargado) return;

            int row = view.FocusedRowHandle;
            // A negative handle means no data row has focus, for example the group row or an empty
            // grid. In that case there is nothing to retire.
            object idMetaObj = row >= 0 ? view.GetRowCellValue(row, "IdMeta") : null;

            if (idMetaObj == null || idMetaObj == DBNull.Value)
            {
                XtraMessageBox.Show(this, @"Elija en la lista la meta que desea desactivar y vuelva a presionar el botón.",
                    Titulo, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The cell holds true for a live target, so this branch runs only when Activo is a
            // bool equal to false. A DBNull or missing value skips the check and goes on to the
            // confirmation.
            if (view.GetRowCellValue(row, "Activo") is bool yaEstaDesactivada && !yaEstaDesactivada)
            {
                XtraMessageBox.Show(this,
                    @"Esa meta ya está inactiva: no cuenta en el tablero.", Titulo,
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            int idMeta = Convert.ToInt32(idMetaObj);
            string resumen = $"{view.GetRowCellDisplayText(row, "Tienda")} · "
                           + $"{view.GetRowCellDisplayText(row, "TipoPeriodo")} · "
                           + $"{view.GetRowCellDisplayText(row, "Monto")}";

            var respuesta = XtraMessageBox.Show(this,
                $"¿Desactivar la meta {resumen}?\n\nDeja de contar desde ahora; los períodos anteriores se siguen comparando contra ella. Para volver a tenerla hay que capturarla de nuevo.",
                Titulo, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            // The dialog defaults to No, so pressing Enter does not retire the target.
            if (respuesta != DialogResult.Yes) return;

            Ocupado(true);

            try
            {
                int idUsuario = Program.UsuarioActual?.IdUsuario ?? 1;
                await Task.Run(() => MetasVentasService.Desactivar(idMeta, idUsuario));
                if (IsDisposed) return;
            }
            catch (Exception ex)
            {
                if (IsDisposed) return;
                ErroresUi.Mostrar(this, "FrmMetasVentas.Desactivar", "No se pudo desactivar la meta de venta.", ex,
                    $"IdMeta={idMeta}");
                // Same as in saving: with no reload after an error, the buttons are released here.
                Ocupado(false);
                return;
            }

            await CargarAsync();
        }

        /// <summary>Marca la ventana como ocupada y habilita los botones solo tras un refresco correcto y sin operación en curso.</summary>
        private void Ocupado(bool ocupado)
        {
            _ocupado = ocupado;
            UseWaitCursor = ocupado;
            btnGuardar.Enabled = !ocupado && _cargado;
            btnDesactivar.Enabled = !ocupado && _cargado;
        }

        private void Estado(string texto, Color? tono = null)
        {
            lblEstado.Text = texto;
            if (tono != null)
            {
                var (fondo, letra) = ColorSemantico.Suave(tono.Value);
                lblEstado.Appearance.BackColor = fondo;
                lblEstado.Appearance.ForeColor = letra;
                lblEstado.Appearance.Options.UseBackColor = true;
                lblEstado.Appearance.Options.UseForeColor = true;
            }
            else
            {
                lblEstado.Appearance.Options.UseBackColor = false;
                lblEstado.Appearance.Options.UseForeColor = false;
            }
        }
    }
}
