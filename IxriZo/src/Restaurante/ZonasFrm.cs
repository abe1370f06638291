/*
 * Lists the zones of the floor plan and lets the user add, edit, deactivate or delete them,
 * filtered by a store selector when the database has store columns. On load the form checks for
 * those columns, fills the selector and calls Cargar, which asks MesasTiendaService for a
 * DataTable, binds it to the grid and writes the footer. Each change goes through FrmEditarZona or
 * a service call, and then Recargar refills the selector, keeping the current store, and reloads
 * the grid focused on the affected zone. The _cargando flag keeps selector events from reloading
 * while the list is rebuilt, and _nota carries a one-time message into the next footer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Columns;
using IxriZo.Helpers;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Catálogo de zonas del plano, por tienda cuando la base lleva tiendas.
    /// </summary>
    public sealed partial class ZonasFrm : XtraForm
    {
        /// <summary>
        /// Store requested by the caller; it is used on the first load only when _tiendaDeLaCaja is
        /// false.
        /// </summary>
        private readonly int? _idTiendaInicial;
        /// <summary>
        /// True only for the parameterless constructor; the first load then ignores
        /// _idTiendaInicial and lets MesasTiendaService.IndiceInicial pick the store.
        /// </summary>
        private readonly bool _tiendaDeLaCaja;
        /// <summary>
        /// Set on load from ColumnasDisponibles; when false the selector is hidden and zones are
        /// listed with a null store.
        /// </summary>
        private bool _conTienda;
        /// <summary>
        /// Stays false if the first LlenarSelector throws, and Pie then explains why no zone is
        /// shown instead of a normal count.
        /// </summary>
        private bool _selectorLeido;
        /// <summary>
        /// True while the combo is refilled, so SelectedIndexChanged does not call Cargar during
        /// the rebuild; the caller reloads once afterwards.
        /// </summary>
        private bool _cargando;

        /// <summary>
        /// Holds the combo items in the same order, so an index from FindIndex is also the combo
        /// index.
        /// </summary>
        private readonly List<MesasTiendaService.OpcionTienda> _tiendas = new List<MesasTiendaService.OpcionTienda>();
        /// <summary>
        /// One-shot message set by Recargar; Pie shows it before the normal text and clears it.
        /// </summary>
        private string _nota = "";

        public ZonasFrm() : this(null, true)
        {
        }

        public ZonasFrm(int? idTiendaInicial) : this(idTiendaInicial, false)
        {
        }

        private ZonasFrm(int? idTiendaInicial, bool tiendaDeLaCaja)
        {
            _idTiendaInicial = idTiendaInicial;
            _tiendaDeLaCaja = tiendaDeLaCaja;
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            Diseno.Boton(btnNueva, EstiloBoton.Relleno, Diseno.Paleta.Verde, null);
            Diseno.Boton(btnEditar, EstiloBoton.Neutro, null, null);
            Diseno.Boton(btnBorrar, EstiloBoton.Destructivo, null, null);
            Diseno.Boton(btnCerrar, EstiloBoton.Neutro, null, null);
            Diseno.Rotulo(lblPie, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
        }

        private void ZonasFrm_Load(object sender, EventArgs e)
        {
            try
            {
                _conTienda = MesasTiendaService.ColumnasDisponibles();
                // With the parameterless constructor conservar is false, so the index search is
                // skipped and IndiceInicial chooses the store.
                LlenarSelector(!_tiendaDeLaCaja, _idTiendaInicial);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudieron leer las tiendas: " + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Runs even when reading the stores failed; with _conTienda true and nothing selected
            // it binds an empty table.
            Cargar(null);
        }

        private void LlenarSelector(bool conservar, int? idTienda)
        {
            pnlTienda.Visible = _conTienda;
            if (!_conTienda)
            {
                return;
            }

            List<MesasTiendaService.OpcionTienda> opciones =
                MesasTiendaService.TiendasParaSelector(MesasTiendaService.Catalogo.Zonas);

            // Set before clearing the items, because both clearing and assigning SelectedIndex can
            // raise SelectedIndexChanged.
            _cargando = true;
            try
            {
                _tiendas.Clear();
                _tiendas.AddRange(opciones);
                cboTienda.Properties.Items.Clear();
                foreach (MesasTiendaService.OpcionTienda opcion in _tiendas)
                {
                    cboTienda.Properties.Items.Add(opcion);
                }

                // Example: conservar true and idTienda 7 at position 2 gives index 2; if store 7
                // is no longer offered, FindIndex returns -1 and IndiceInicial is used instead.
                int indice = conservar ? _tiendas.FindIndex(t => t.IdTienda == idTienda) : -1;
                cboTienda.SelectedIndex = indice >= 0 ? indice : MesasTiendaService.IndiceInicial(_tiendas);
                // Reached only after the combo is filled; if TiendasParaSelector throws, the flag
                // keeps its previous value.
                _selectorLeido = true;
            }
            finally
            {
                _cargando = false;
            }
        }

        private MesasTiendaService.OpcionTienda TiendaElegida()
        {
            // Null when nothing is selected, which includes an empty store list.
            return cboTienda.SelectedItem as MesasTiendaService.OpcionTienda;
        }

        private void cboTienda_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (_cargando)
            {
                return;
            }
            Cargar(null);
        }

        /// <summary>
        /// enfocar is the zone id to focus after binding; null leaves the focus to the grid.
        /// </summary>
        private void Cargar(int? enfocar)
        {
            MesasTiendaService.OpcionTienda tienda = TiendaElegida();
            DataTable dt;
            try
            {
                // Three cases: no store columns lists every zone, a chosen store lists its zones,
                // and stores with no selection bind an empty table.
                if (!_conTienda)
                {
                    dt = MesasTiendaService.ListarZonas(null);
                }
                else if (tienda != null)
                {
                    dt = MesasTiendaService.ListarZonas(tienda.IdTienda);
                }
                else
                {
                    dt = new DataTable();
                }
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudieron leer las zonas: " + ex.Message, Text,
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                dt = new DataTable();
            }

            gridZonas.DataSource = dt;
            // Columns are generated only when the view has no IdZona column yet; the hide and
            // caption steps below still run on every load.
            if (dt.Columns.Contains("IdZona") && viewZonas.Columns["IdZona"] == null)
            {
                viewZonas.PopulateColumns();
            }

            GridColumn colId = viewZonas.Columns["IdZona"];
            if (colId != null)
            {
                colId.Visible = false;
            }

            GridColumn colMesas = viewZonas.Columns["Mesas"];
            if (colMesas != null)
            {
                colMesas.Caption = "Mesas activas";
            }

            if (enfocar.HasValue)
            {
                Enfocar(enfocar.Value);
            }

            // New stays enabled without store columns, but with stores it needs one selected,
            // since a new zone is created in that store.
            btnNueva.Enabled = !_conTienda || tienda != null;
            // Edit and Delete need at least one row; their handlers still check that a row is
            // focused.
            btnEditar.Enabled = btnBorrar.Enabled = dt.Rows.Count > 0;
            lblPie.Text = Pie(tienda, dt);
        }

        private void Enfocar(int idZona)
        {
            // Linear scan over the view rows; if the id is not found, for example because the zone
            // moved to another store, the focus is left unchanged.
            for (int fila = 0; fila < viewZonas.RowCount; fila++)
            {
                object valor = viewZonas.GetRowCellValue(fila, "IdZona");
                if (valor != null && valor != DBNull.Value
                    && Convert.ToInt32(valor, CultureInfo.InvariantCulture) == idZona)
                {
                    viewZonas.FocusedRowHandle = fila;
                    return;
                }
            }
        }

        private string Pie(MesasTiendaService.OpcionTienda tienda, DataTable dt)
        {
            // Rows with a null or false Activa count as deactivated; without an Activa column both
            // counts stay zero.
            int activas = 0;
            int desactivadas = 0;
            if (dt.Columns.Contains("Activa"))
            {
                foreach (DataRow row in dt.Rows)
                {
                    if (row["Activa"] != DBNull.Value
                        && Convert.ToBoolean(row["Activa"], CultureInfo.InvariantCulture))
                    {
                        activas++;
                    }
                    else
                    {
                        desactivadas++;
                    }
                }
            }

            // Cases are checked in order: no stores, selector not read, no visible store, the "no
            // store" option, then a named store.
            string texto;
            if (!_conTienda)
            {
                texto = dt.Rows.Count == 0
                    ? "No hay zonas. «Nueva zona» da de alta la primera."
                    : Conteo(activas, desactivadas) + ".";
            }
            else if (!_selectorLeido)
            {
                texto = "No se pudieron leer las tiendas, así que no se enseña ninguna zona: cierre el catálogo y vuelva a abrirlo.";
            }
            else if (tienda == null)
            {
                texto = "El candado de franquicia de su usuario no deja ver ninguna tienda.";
            }
            else if (tienda.EsSinTienda)
            {
                texto = dt.Rows.Count == 0
                    ? "Ya no quedan zonas sin tienda asignada."
                    : Conteo(activas, desactivadas) + " sin tienda asignada. Se abre con «Editar» y se elige su tienda.";
            }
            else
            {
                texto = dt.Rows.Count == 0
                    ? "«" + tienda.Nombre + "» no tiene zonas. «Nueva zona» da de alta la primera en esta tienda."
                    : $"«{tienda.Nombre}»: {Conteo(activas, desactivadas)}. Una zona nueva nace en esta tienda.";
            }

            // The note is prefixed once and then cleared, so the next reload does not repeat it.
            if (_nota.Length > 0)
            {
                texto = _nota + "  " + texto;
                _nota = "";
            }
            return texto;
        }

        private static string Conteo(int activas, int desactivadas)
        {
            // Example: Conteo(1, 0) gives "1 zona activa"; Conteo(1200, 2) gives "1,200 zonas
            // activas y 2 desactivadas" with invariant N0 grouping.
            string texto = activas == 1
                ? "1 zona activa"
                : activas.ToString("N0", CultureInfo.InvariantCulture) + " zonas activas";
            if (desactivadas <= 0)
            {
                return texto;
            }
            return texto + (desactivadas == 1
                ? " y 1 desactivada"
                : " y " + desactivadas.ToString("N0", CultureInfo.InvariantCulture) + " desactivadas");
        }

        /// <summary>
        /// Returns null when no data row is focused (negative handle) or IdZona is empty; the out
        /// values then stay "" and false.
        /// </summary>
        private int? ZonaSeleccionada(out string nombre, out bool activa)
        {
            nombre = "";
            activa = false;
            int fila = viewZonas.FocusedRowHandle;
            if (fila < 0)
            {
                return null;
            }

            object id = viewZonas.GetRowCellValue(fila, "IdZona");
            if (id == null || id == DBNull.Value)
            {
                return null;
            }

            nombre = viewZonas.GetRowCellValue(fila, "Nombre")?.ToString()?.Trim() ?? "";
            object valorActiva = viewZonas.GetRowCellValue(fila, "Activa");
            activa = valorActiva != null && valorActiva != DBNull.Value
                     && Convert.ToBoolean(valorActiva, CultureInfo.InvariantCulture);
            return Convert.ToInt32(id, CultureInfo.InvariantCulture);
        }

        private void btnNueva_Click(object sender, EventArgs e)
        {
            Editar(null);
        }

        private void btnEditar_Click(object sender, EventArgs e)
        {
            int? id = ZonaSeleccionada(out _, out _);
            if (id.HasValue)
            {
                Editar(id.Value);
            }
        }

        private void viewZonas_DoubleClick(object sender, EventArgs e)
        {
            // Ignores double-clicks that do not land on a row, such as on headers or empty space.
            if (!viewZonas.CalcHitInfo(gridZonas.PointToClient(Control.MousePosition)).InRow)
            {
                return;
            }

            int? id = ZonaSeleccionada(out _, out _);
            if (id.HasValue)
            {
                Editar(id.Value);
            }
        }

        private void btnCerrar_Click(object sender, EventArgs e)
        {
            Close();
        }

        private void Editar(int? id)
        {
            MesasTiendaService.OpcionTienda tienda = TiendaElegida();
            // Passes the selected store id, or null when none is selected, to the edit dialog.
            using (FrmEditarZona frm = new FrmEditarZona(id, tienda?.IdTienda))
            {
                if (frm.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                int? guardada = frm.IdZonaGuardada;
                // Prefers the id the dialog saved, which covers a new zone, else the edited id;
                // IdTiendaGuardada lets Recargar notice a zone saved in another store.
                Recargar(guardada.HasValue ? guardada : id, frm.IdTiendaGuardada);
            }
        }

        private void btnBorrar_Click(object sender, EventArgs e)
        {
            int? seleccion = ZonaSeleccionada(out string nombre, out bool activa);
            if (!seleccion.HasValue)
            {
                return;
            }
            int id = seleccion.Value;

            IxriZo.Core.Restaurante.MesasPorTienda.Veredicto veredicto;
            try
            {
                // The service decides whether deletion is allowed; if that check throws, a warning
                // is shown and the grid is reloaded.
                veredicto = MesasTiendaService.RevisarBorradoZona(id);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Recargar(null, null);
                return;
            }

            // When deletion is refused the zone is offered deactivation instead, and an already
            // inactive zone only gets an information message.
            if (!veredicto.Permitido)
            {
                if (!activa)
                {
                    XtraMessageBox.Show(this, veredicto.Explicacion + "\n\nYa está desactivada.", Text,
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // Button2 makes No the default answer.
                if (XtraMessageBox.Show(this,
                        veredicto.Explicacion + "\n\n¿Desactivarla? Deja de ofrecerse en el plano y se reactiva desde «Editar».",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                        MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                {
                    return;
                }

                // Passes the id so the deactivated zone stays focused after the reload.
                Ejecutar(() => MesasTiendaService.CambiarActivaZona(id, false), id);
                return;
            }

            if (XtraMessageBox.Show(this,
                    "¿Borrar la zona «" + nombre + "»? Ninguna mesa la tiene, así que se quita del catálogo.",
                    Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                    MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            {
                return;
            }

            // No zone to focus, since the deleted row is gone after the reload.
            Ejecutar(() => MesasTiendaService.BorrarZona(id), null);
        }

        /// <summary>
        /// InvalidOperationException is shown as a warning and any other error as an error; the
        /// reload runs either way so the grid matches the stored data.
        /// </summary>
        private void Ejecutar(Action accion, int? enfocar)
        {
            try
            {
                accion();
            }
            catch (InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            Recargar(enfocar, null);
        }

        private void Recargar(int? enfocar, int? idTiendaGuardada = null)
        {
            // The current store is read before refilling, so it can be kept; with none selected,
            // conservar is false and IndiceInicial chooses.
            MesasTiendaService.OpcionTienda tienda = TiendaElegida();
            try
            {
                LlenarSelector(tienda != null, tienda?.IdTienda);
            }
            catch (Exception ex)
            {
                // Selector errors are only logged here; _selectorLeido keeps its previous value.
                AppLogger.Debug("[ZonasFrm] selector: " + ex.Message, null);
            }

            // Example: viewing store 3 and saving the zone in store 5 sets a note naming store 5,
            // because the reloaded grid will not contain that zone.
            if (_conTienda && idTiendaGuardada.HasValue)
            {
                int idGuardada = idTiendaGuardada.Value;
                MesasTiendaService.OpcionTienda elegida = TiendaElegida();
                bool otraTienda = elegida == null || elegida.IdTienda != idGuardada;
                if (otraTienda)
                {
                    _nota = "La zona quedó en «" + NombreTienda(idGuardada) + "»: elija esa tienda arriba para verla.";
                }
            }

            Cargar(enfocar);
        }

        /// <summary>
        /// Looks in the loaded options first, then asks the service, and falls back to "Tienda 5"
        /// for id 5 when the service returns an empty name.
        /// </summary>
        private string NombreTienda(int idTienda)
        {
            foreach (MesasTiendaService.OpcionTienda opcion in _tiendas)
            {
                if (opcion.IdTienda == idTienda)
                {
                    return opcion.Nombre;
                }
            }

            string nombre = MesasTiendaService.NombreTienda(idTienda);
            if (nombre.Length <= 0)
            {
                return "Tienda " + idTienda.ToString(CultureInfo.InvariantCulture);
            }
            return nombre;
        }
    }
}
