/*
 * Lets an operator look up a fabric article, either by code or through the article picker, and
 * lists its rolls (Lote objects) from RolloService. The list can be narrowed by warehouse and by
 * RETAZO state, and the movement history of the focused roll is shown below it. Consultar,
 * AbrirBuscador and CargarArticulo set the article fields and then call Recargar, which refetches
 * _rollos for the current warehouse filter and hands off to PintarRollos. PintarRollos rebinds the
 * grid, rebuilds the summary line and reloads the kardex. The action methods check their
 * preconditions and permission before opening a dialog; the ones that change data call Recargar
 * afterwards. CargarAlmacenes runs at Load and raises _cargandoAlmacenes so that filling the
 * lookup does not trigger a reload.
 */
using DevExpress.Utils;
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Articulos;
using IxriZo.Core;
using IxriZo.Core.Etiquetas;
using IxriZo.Core.Inventario;
using IxriZo.Etiquetas;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Inventario;
using IxriZo.Security;
using IxriZo.Ventas;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace IxriZo.Trazabilidad
{
    /// <summary>
    /// Captura, consulta y correccion de los ROLLOS de un articulo de
    /// tela, con su metraje real.
    ///
    /// Se abre con el cursor en el codigo para capturar rapido.
    /// </summary>
    public sealed partial class FrmRollos : XtraForm
    {
        /// <summary>
        /// Id of the loaded article. A value of 0 or less means no article is loaded, which the
        /// handlers use to skip reloads and to show their 'consult first' warnings.
        /// </summary>
        private int _idArticulo;
        private string _nombreArticulo = string.Empty;
        private string _claveArticulo = string.Empty;
        /// <summary>
        /// Full roll list for the article and warehouse filter. The 'Solo retazos' check only
        /// narrows what is bound to the grid, so the retazo and no-warehouse counts are taken from
        /// here, not from the shown list.
        /// </summary>
        private List<Lote> _rollos = new List<Lote>();
        /// <summary>
        /// The same table that is bound to lueAlmacen, kept so the name of the selected warehouse
        /// id can be looked up.
        /// </summary>
        private DataTable _almacenes = new DataTable();
        /// <summary>
        /// True while CargarAlmacenes sets DataSource and EditValue, so LueAlmacen_EditValueChanged
        /// does not reload in the middle of setup.
        /// </summary>
        private bool _cargandoAlmacenes;

        public FrmRollos()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it adds columns to the views created
            // there.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // fav appends each column at the current column count, so the call order here is the
            // left-to-right order in the grid. A non-empty format such as n2 makes the column
            // numeric with two decimals.
            fav(vistaRollos, "NumeroLote", "N° de rollo", 120);
            fav(vistaRollos, "Tono", "Tono / tina", 100);
            fav(vistaRollos, "Ancho", "Ancho", 70, "n2");
            fav(vistaRollos, "CantidadInicial", "Llegó con", 90, "n2");
            fav(vistaRollos, "CantidadActual", "Quedan", 90, "n2");
            fav(vistaRollos, "EstadoApertura", "Pieza", 80);
            fav(vistaRollos, "Estado", "Estado", 85);
            fav(vistaRollos, "Almacen", "Almacén", 110);
            fav(vistaRollos, "FechaEntrada", "Entrada", 85);
            // After the last column, the date format and the footer sum of CantidadActual are set
            // by field name, so those names must match the ones passed to fav.
            fav(vistaRollos, "Observaciones", "Observaciones", 200);

            ((GridColumn)vistaRollos.Columns["FechaEntrada"]).DisplayFormat.FormatType = FormatType.DateTime;
            ((GridColumn)vistaRollos.Columns["FechaEntrada"]).DisplayFormat.FormatString = "dd/MM/yyyy";

            ((GridColumn)vistaRollos.Columns["CantidadActual"])
                .Summary.Add(DevExpress.Data.SummaryItemType.Sum, "CantidadActual", "Total: {0:n2} m");

            // Kardex columns bind by field name to the MovimientoLote items set in CargarKardex.
            // Fecha gets a date-and-time format below, unlike the date-only FechaEntrada.
            fav(vistaKardex, "Fecha", "Fecha", 120);
            fav(vistaKardex, "TipoMovimiento", "Movimiento", 100);
            fav(vistaKardex, "Cantidad", "Metros", 80, "n2");
            fav(vistaKardex, "SaldoAnterior", "Saldo antes", 90, "n2");
            fav(vistaKardex, "SaldoActual", "Saldo después", 95, "n2");
            fav(vistaKardex, "TipoDocumento", "Documento", 95);
            fav(vistaKardex, "IdDocumento", "Folio", 70);
            fav(vistaKardex, "Usuario", "Usuario", 110);
            fav(vistaKardex, "Observaciones", "Observaciones", 260);

            ((GridColumn)vistaKardex.Columns["Fecha"]).DisplayFormat.FormatType = FormatType.DateTime;
            ((GridColumn)vistaKardex.Columns["Fecha"]).DisplayFormat.FormatString = "dd/MM/yyyy HH:mm";
        }

        private void FrmRollos_Load(object sender, EventArgs e)
        {
            // Warehouses load first so the filter already has a value before any article is
            // consulted.
            CargarAlmacenes();

            // With the module off, the screen still works and only an amber warning is shown. Any
            // later PintarRollos call overwrites this text.
            if (!RolloService.ModuloActivo())
            {
                lblResumen.Text = "El control por rollo está APAGADO en esta caja (Configuración → Rollos / Telas). "
                                + "Los rollos se pueden capturar y consultar, pero el punto de venta todavía no "
                                + "pregunta de qué rollo cortar.";
                lblResumen.Appearance.ForeColor = Color.FromArgb(190, 110, 20);
            }
        }

        private void FrmRollos_Shown(object sender, EventArgs e)
        {
            // Focus is set on Shown, once the form is visible, so a scanner can type straight into
            // the code box.
            txtCodigo.Focus();
        }

        private void BtnConsultar_Click(object sender, EventArgs e) => Consultar();

        /// <summary>
        /// Toggling the check only re-filters the cached _rollos; nothing is queried again.
        /// </summary>
        private void ChkSoloRetazos_CheckedChanged(object sender, EventArgs e) => PintarRollos();

        /// <summary>
        /// Each change of focused row queries the kardex of the new row.
        /// </summary>
        private void VistaRollos_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e) => CargarKardex();

        private void BtnAlta_Click(object sender, EventArgs e) => AbrirAlta();

        private void BtnMerma_Click(object sender, EventArgs e) => RegistrarMerma();

        private void BtnEtiquetas_Click(object sender, EventArgs e) => ImprimirEtiquetas();

        private void BtnCorregirAlmacen_Click(object sender, EventArgs e) => CorregirAlmacen();

        private void BtnBuscar_Click(object sender, EventArgs e) => AbrirBuscador();

        private void LueAlmacen_EditValueChanged(object sender, EventArgs e)
        {
            // Changes made during CargarAlmacenes, or before any article is loaded, are ignored;
            // otherwise the rolls are refetched for the new warehouse.
            if (_cargandoAlmacenes || _idArticulo <= 0) return;
            Recargar();
        }

        /// <summary>Ctrl+B abre el buscador de articulos desde cualquier parte de la pantalla.</summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // Handled at form level so Ctrl+B works whatever control has focus. Returning true
            // keeps the key from reaching that control.
            if (keyData == (Keys.Control | Keys.B))
            {
                AbrirBuscador();
                return true;
            }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Abre el buscador de articulos. Si el usuario no elige nada, el
        /// codigo que ya estaba capturado no se toca. Se muestran TODOS los
        /// articulos para poder consultar los rollos de cualquiera.
        /// </summary>
        private void AbrirBuscador()
        {
            // The typed text is passed as the starting search term. A null result or an id of 0 or
            // less means the user chose nothing, and nothing changes.
            SelectorArticulos.ArticuloRef? art = SelectorArticulos.Mostrar(this, txtCodigo.Text.Trim(), SelectorArticulos.Ambito.Todos);
            if (art == null || art.IdArticulo <= 0) return;

            // The code box takes the chosen key, so a later Consultar resolves the same article.
            txtCodigo.Text = art.Clave;
            CargarArticulo(art.IdArticulo, art.Clave, art.Nombre);
        }

        // ------------------------------------------------------------------
        // Almacen
        // ------------------------------------------------------------------

        /// <summary>
        /// Llena el filtro de almacen. Sin alcance fijo de almacenes se agrega
        /// "(Todos los almacenes)" y queda elegido; con alcance fijo se
        /// posiciona en el almacen de esta caja o, si no esta, en el primero.
        /// </summary>
        private void CargarAlmacenes()
        {
            // The flag is cleared in finally, so a failure here still leaves the lookup able to
            // trigger reloads afterwards.
            _cargandoAlmacenes = true;
            try
            {
                DataTable tabla = new DataTable();
                tabla.Columns.Add("IdAlmacen", typeof(int));
                tabla.Columns.Add("Nombre", typeof(string));

                // ISNULL turns a NULL Nombre into an empty string, and ORDER BY 2 sorts the list
                // by that name.
                using (SqlConnection cn = SqlConnectionFactory.OpenNew("CargarAlmacenes"))
                {
                    // La columna Activo puede no existir en la base.
                    bool tieneActivo = ColumnaExiste(cn, "dbo.Almacenes", "Activo");
                    // When the Activo column exists, NULL counts as active; when it does not
                    // exist, every warehouse is listed.
                    string filtro = tieneActivo ? " WHERE ISNULL(Activo,1) = 1" : string.Empty;

                    using (SqlCommand cmd = new SqlCommand(
                        "SELECT IdAlmacen, ISNULL(Nombre,'') FROM dbo.Almacenes" + filtro + " ORDER BY 2;", cn))
                    using (SqlDataReader dr = cmd.ExecuteReader())
                        while (dr.Read())
                            tabla.Rows.Add(dr.GetInt32(0), dr.GetString(1));
                }

                // The franchise filter runs before the 'all' row is inserted, so that synthetic
                // row cannot be removed by it.
                FranquiciaReportGuard.FiltrarCatalogoAlmacenes(tabla, "IdAlmacen");

                // Sin alcance fijo se ofrece "Todos" como primera opcion.
                bool tienePosicionFija = FranquiciaReportGuard.AlcanceAlmacenes().Item1;

                // Id 0 marks 'all warehouses'; IdAlmacenFiltro maps it back to null.
                if (!tienePosicionFija)
                {
                    DataRow todos = tabla.NewRow();
                    todos["IdAlmacen"] = 0;
                    todos["Nombre"] = "(Todos los almacenes)";
                    tabla.Rows.InsertAt(todos, 0);
                }

                _almacenes = tabla;
                lueAlmacen.Properties.DataSource = tabla;

                // Example: with a fixed scope and a register warehouse of 3 that is still in the
                // table, 3 is selected. If 3 was filtered out, the first row is used. With no rows
                // at all, EditValue stays unset.
                int? preferido = AlmacenPredeterminado.DeLaCaja;

                if (!tienePosicionFija)
                {
                    lueAlmacen.EditValue = 0;
                }
                else if (preferido.HasValue &&
                    tabla.Select("IdAlmacen = " + preferido.Value).Length > 0)
                {
                    lueAlmacen.EditValue = preferido.Value;
                }
                else if (tabla.Rows.Count > 0)
                {
                    lueAlmacen.EditValue = tabla.Rows[0]["IdAlmacen"];
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged. The lookup may then be left empty, and IdAlmacenFiltro
                // returns null, which the rest of the form treats as all warehouses.
                AppLogger.Debug("[FrmRollos] CargarAlmacenes: " + ex.Message);
            }
            finally
            {
                _cargandoAlmacenes = false;
            }
        }

        /// <summary>
        /// Verifica con COL_LENGTH si la columna existe en la tabla.
        /// </summary>
        private static bool ColumnaExiste(SqlConnection cnn, string tabla, string columna)
        {
            // SQL Server's COL_LENGTH returns NULL both for a missing column and for a missing
            // table, so either case yields false.
            using (SqlCommand cmd = new SqlCommand("SELECT CASE WHEN COL_LENGTH(@t,@c) IS NULL THEN 0 ELSE 1 END", cnn))
            {
                cmd.Parameters.AddWithValue("@t", tabla);
                cmd.Parameters.AddWithValue("@c", columna);
                // A null scalar is coalesced to 0 and so reads as false.
                return Convert.ToInt32(cmd.ExecuteScalar() ?? 0) == 1;
            }
        }

        /// <summary>
        /// Almacen elegido en el filtro, o <c>null</c> si es "(Todos los
        /// almacenes)" / no se eligio nada todavia.
        /// </summary>
        private int? IdAlmacenFiltro()
        {
            object? v = lueAlmacen.EditValue;
            // Null or DBNull means no warehouse has been selected yet.
            if (v == null || v == DBNull.Value) return null;

            int id = Convert.ToInt32(v);
            // Id 0 (the 'all' row) and any negative id become null, meaning no warehouse filter.
            return id > 0 ? id : (int?)null;
        }

        private string NombreAlmacenFiltro()
        {
            int? id = IdAlmacenFiltro();
            if (!id.HasValue) return string.Empty;

            // Searches the cached table; an id that is no longer there gives an empty name.
            DataRow[] hit = _almacenes.Select("IdAlmacen = " + id.Value);
            return hit.Length > 0 ? (hit[0]["Nombre"]?.ToString() ?? string.Empty) : string.Empty;
        }

        // ------------------------------------------------------------------
        // Consulta
        // ------------------------------------------------------------------

        private void CargarArticulo(int idArticulo, string clave, string nombre)
        {
            // Sets the same fields as a successful Consultar, but from the picker's result,
            // without resolving the code again.
            _idArticulo    = idArticulo;
            _nombreArticulo = nombre;
            _claveArticulo  = clave;
            lblArticulo.Text = clave + "  ·  " + nombre;
            Recargar();

            // Unlike Consultar, the empty-list message names the filtered warehouse when one is
            // selected, since the rolls may exist in other warehouses.
            if (_rollos.Count == 0)
                XtraMessageBox.Show(
                    IdAlmacenFiltro().HasValue
                        ? "Este artículo no tiene rollos con metros en el almacén «" + NombreAlmacenFiltro() + "».\r\n\r\n"
                          + "Cambie el filtro a «(Todos los almacenes)» para ver sus piezas en otros almacenes o sin "
                          + "almacén, o use \"Alta de rollos\" para registrar las que llegan."
                        : "Este artículo no tiene rollos capturados.\r\n\r\n"
                          + "Use \"Alta de rollos\" para registrar las piezas con su metraje real.",
                    "Sin rollos", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void Recargar()
        {
            // The filter is passed as null for 'all'. The result replaces the cache entirely, and
            // PintarRollos then reapplies the retazo check.
            _rollos = RolloService.ObtenerRollos(_idArticulo, IdAlmacenFiltro());
            PintarRollos();
        }

        private void TxtCodigo_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                // Handled is set so the editor does not process Enter any further.
                e.Handled = true;
                Consultar();
            }
        }

        // ------------------------------------------------------------------
        // Colores de los rollos
        // ------------------------------------------------------------------

        /// <summary>
        /// Colorea la existencia para distinguir de un vistazo los retazos y
        /// las piezas completas. El estado se sigue mostrando en su propia
        /// columna; aqui solo se refuerza la lectura.
        /// </summary>
        private void VistaRollos_CustomDrawCell(object sender, RowCellCustomDrawEventArgs e)
        {
            // Negative handles belong to non-data rows, which carry no Lote.
            if (e.RowHandle < 0) return;
            if (!(vistaRollos.GetRow(e.RowHandle) is Lote r)) return;

            string col = e.Column.FieldName;
            // Only the quantity and state cells get colored; the other columns keep the even-row
            // style.
            if (col != "CantidadActual" && col != "Estado") return;

            // RETAZO wins over everything else: the cell turns yellow and the full-piece check is
            // skipped.
            if (string.Equals(r.Estado, "RETAZO", StringComparison.OrdinalIgnoreCase))
            {
                e.Appearance.BackColor = Color.FromArgb(255, 235, 160);
                return;
            }

            // Green marks an untouched piece, for example initial 50 and current 50. An initial of
            // 0 is excluded, so rolls without a recorded starting quantity stay uncolored.
            if (r.CantidadInicial > 0 && r.CantidadActual >= r.CantidadInicial)
                e.Appearance.BackColor = Color.FromArgb(215, 245, 215);
        }

        // ------------------------------------------------------------------
        // Consulta
        // ------------------------------------------------------------------

        private void Consultar()
        {
            // Both Enter in the code box and the Consultar button end up here.
            string cod = txtCodigo.Text.Trim();
            if (cod.Length == 0)
            {
                XtraMessageBox.Show("Escriba la clave o el código del artículo.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Cursor = Cursors.WaitCursor;
            try
            {
                // Resolver turns a key or code into an article. EquivalenteDesactivado only
                // changes the title of the not-found message.
                ArticuloBuscadorPos.Resultado res = ArticuloBuscadorPos.Resolver(cod);
                if (!res.Encontrado || res.IdArticulo <= 0)
                {
                    // On a miss the previous article is cleared, so the action methods refuse to
                    // act on stale rolls.
                    _idArticulo = 0;
                    _rollos     = new List<Lote>();
                    lblArticulo.Text = string.Empty;
                    PintarRollos();
                    XtraMessageBox.Show(
                        res.NoEncontradoTexto("No se encontró ningún artículo con \"" + cod + "\"."),
                        res.EquivalenteDesactivado ? "Código desactivado" : "Sin resultados",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                _idArticulo     = res.IdArticulo;
                _nombreArticulo = res.Nombre;
                _claveArticulo  = res.Clave;
                lblArticulo.Text = res.Clave + "  ·  " + res.Nombre;

                // Uses the current warehouse filter, but the empty message below does not name it,
                // unlike CargarArticulo.
                Recargar();

                if (_rollos.Count == 0)
                    XtraMessageBox.Show(
                        "Este artículo no tiene rollos capturados.\r\n\r\n"
                        + "Use \"Alta de rollos\" para registrar las piezas con su metraje real.",
                        "Sin rollos", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            finally
            {
                // Runs in finally, so the cursor is restored even if the lookup or the reload
                // throws.
                Cursor = Cursors.Default;
            }
        }

        private void PintarRollos()
        {
            // The RETAZO match ignores case, the same as the cell coloring.
            IEnumerable<Lote> mostrar = chkSoloRetazos.Checked
                ? _rollos.Where(r => string.Equals(r.Estado, "RETAZO", StringComparison.OrdinalIgnoreCase)).ToList()
                : _rollos;

            var lista = mostrar.ToList();
            // The grid gets a fresh list on each call. ImprimirEtiquetas reads this DataSource
            // back as 'the shown list'.
            gridRollos.DataSource = lista;
            vistaRollos.BestFitColumns();

            // With no article loaded, the summary is cleared and the method returns before
            // CargarKardex.
            if (_idArticulo <= 0)
            {
                lblResumen.Text = string.Empty;
                return;
            }

            // Total, largest piece and unopened count use the shown list, while retazos and rolls
            // without warehouse count the whole cache. Example: 5 rolls, 2 of them RETAZO, with
            // 'Solo retazos' on, give '2 rollo(s)' and '2 retazo(s)'.
            decimal total    = lista.Sum(r => r.CantidadActual);
            int     retazos  = _rollos.Count(r => string.Equals(r.Estado, "RETAZO", StringComparison.OrdinalIgnoreCase));
            // Max on an empty list throws, so 0 is used when the list is empty.
            decimal mayor    = lista.Count > 0 ? lista.Max(r => r.CantidadActual) : 0;
            int     cerrados = lista.Count(r => !r.EstaAbierto);
            // Los rollos sin almacen no los ve el punto de venta; se resaltan
            // aqui para que se corrijan de un vistazo.
            int sinAlmacen = _rollos.Count(r => string.IsNullOrWhiteSpace(r.Almacen));

            lblResumen.Text = $"{lista.Count} rollo(s)   ·   {total:N2} m en total   ·   "
                            + $"pieza más grande: {mayor:N2} m   ·   {cerrados} sin abrir"
                            + (retazos > 0 ? $"   ·   {retazos} retazo(s)" : string.Empty)
                            + (sinAlmacen > 0 ? $"   ·   {sinAlmacen} SIN ALMACÉN (el punto de venta no las ve: márquelas y use «Corregir almacén»)" : string.Empty);

            // The summary turns amber when any roll lacks a warehouse and is dark gray otherwise.
            lblResumen.Appearance.ForeColor = sinAlmacen > 0
                ? Color.FromArgb(190, 110, 20)
                : Color.FromArgb(60, 60, 60);

            // Called explicitly so the kardex matches the focused row of the new binding.
            CargarKardex();
        }

        // ------------------------------------------------------------------
        // Kardex del rollo
        // ------------------------------------------------------------------

        private Lote? RolloEnfocado()
        {
            // A negative handle means no data row is focused, for example when the grid is empty.
            if (vistaRollos.FocusedRowHandle < 0) return null;
            return vistaRollos.GetRow(vistaRollos.FocusedRowHandle) as Lote;
        }

        private void CargarKardex()
        {
            Lote? rollo = RolloEnfocado();

            if (rollo == null)
            {
                gridKardex.DataSource = null;
                lblKardex.Text = "Kardex del rollo — elija un rollo arriba";
                return;
            }

            // The header is filled before the query, so it still describes the roll even if
            // loading its movements fails.
            lblKardex.Text = $"Kardex del rollo {rollo.EtiquetaRollo}   ·   "
                           + $"llegó con {rollo.CantidadInicial:N2} m, quedan {rollo.CantidadActual:N2} m";

            try
            {
                TrazabilidadService svc = new TrazabilidadService();
                // The async method runs on a pool thread and the UI thread waits for the result.
                // Starting it through Task.Run keeps its continuations from needing the blocked UI
                // thread.
                List<MovimientoLote> movs = System.Threading.Tasks.Task
                    .Run(() => svc.ObtenerKardexLoteAsync(rollo.IdLote))
                    .GetAwaiter().GetResult();

                gridKardex.DataSource = movs;
                vistaKardex.BestFitColumns();
            }
            catch (Exception ex)
            {
                // A failure is logged and the kardex grid is cleared; no message is shown to the
                // user.
                AppLogger.Debug("[FrmRollos.CargarKardex] " + ex.Message);
                gridKardex.DataSource = null;
            }
        }

        // ------------------------------------------------------------------
        // Seleccion multiple
        // ------------------------------------------------------------------

        private List<Lote> PiezasMarcadas()
        {
            // Handles come from the checkbox column. Negative handles are skipped, and only rows
            // that are Lote objects are returned.
            int[] filas = vistaRollos.GetSelectedRows() ?? Array.Empty<int>();
            var acc = new List<Lote>();
            foreach (int h in filas)
            {
                if (h < 0) continue;
                if (vistaRollos.GetRow(h) is Lote l) acc.Add(l);
            }
            return acc;
        }

        private static string UsuarioActual()
        {
            // Uses the full name if set, then the login name, and an empty string when there is no
            // current user.
            return Program.UsuarioActual?.NombreCompleto ?? Program.UsuarioActual?.Usuario ?? string.Empty;
        }

        // ------------------------------------------------------------------
        // Alta de rollos
        // ------------------------------------------------------------------

        private void AbrirAlta()
        {
            if (_idArticulo <= 0)
            {
                XtraMessageBox.Show("Primero consulte el artículo al que se le van a dar de alta los rollos.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Alta and the warehouse correction share the same permission, FUNC_TRZ_AJUSTAR_LOTE.
            if (!RoleGuard.RequirePermission(this, "FUNC_TRZ_AJUSTAR_LOTE",
                    "Dar de alta rollos"))
                return;

            // El almacén del filtro manda si se eligió uno; si no, se toma el
            // de lo ya capturado y, a falta de esto, el de la caja.
            int? idAlmacen;
            string nombreAlmacen;
            {
                // Example: with the filter on warehouse 3, both id and name come from the filter.
                // With 'all', the first cached roll that has a warehouse name supplies both. If
                // there is none, the register's default id is used and its name is asked from
                // RolloService.
                int? filtro = IdAlmacenFiltro();
                if (filtro.HasValue)
                {
                    idAlmacen     = filtro.Value;
                    nombreAlmacen = NombreAlmacenFiltro();
                }
                else
                {
                    Lote? yaCapturado = _rollos.FirstOrDefault(r => !string.IsNullOrWhiteSpace(r.Almacen));
                    idAlmacen     = yaCapturado?.IdAlmacen ?? AlmacenPredeterminado.DeLaCaja;
                    nombreAlmacen = !string.IsNullOrWhiteSpace(yaCapturado?.Almacen)
                        ? yaCapturado!.Almacen
                        : RolloService.NombreAlmacen(idAlmacen);
                }
            }

            // NUNCA se da de alta sin almacen: el punto de venta no
            // encontraria el rollo.
            if (string.IsNullOrWhiteSpace(nombreAlmacen))
            {
                XtraMessageBox.Show(
                    "No se pudo resolver el almacén de esta caja, y un rollo sin almacén no lo "
                    + "encuentra el punto de venta. Configure el almacén de la caja "
                    + "(Configuración → Cajas) y vuelva a intentar.",
                    "Falta el almacén", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The dialog gets the article and the resolved warehouse. The list is refetched only
            // on OK with at least one roll created.
            using (FrmAltaRollos f = new FrmAltaRollos(_idArticulo, _nombreArticulo, nombreAlmacen, idAlmacen))
            {
                if (f.ShowDialog(this) == DialogResult.OK && f.RollosCreados > 0)
                    Recargar();
            }
        }

        // ------------------------------------------------------------------
        // Correccion de almacen (masiva)
        // ------------------------------------------------------------------

        /// <summary>
        /// Lleva a otro almacen las piezas marcadas, todas de un golpe.
        /// </summary>
        private void CorregirAlmacen()
        {
            // Also refuses when the cache is empty because of the current warehouse filter.
            if (_idArticulo <= 0 || _rollos.Count == 0)
            {
                XtraMessageBox.Show("Primero consulte un artículo con rollos capturados.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Only checked rows count here; the focused row alone is not used.
            List<Lote> marcadas = PiezasMarcadas();
            List<Lote> objetivo = marcadas;

            if (objetivo.Count == 0)
            {
                XtraMessageBox.Show(
                    "Marque con la casilla de la izquierda las piezas cuyo almacén va a corregir.",
                    "Sin piezas marcadas", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            if (!RoleGuard.RequirePermission(this, "FUNC_TRZ_AJUSTAR_LOTE",
                    $"Corregir el almacén de {objetivo.Count} pieza(s)"))
                return;

            // Builds a list of distinct source names, compared without case, for the dialog. Rolls
            // with no warehouse show as '(sin almacén)'.
            string nombreOrigen = string.Join(", ", objetivo
                .Select(l => string.IsNullOrWhiteSpace(l.Almacen) ? "(sin almacén)" : l.Almacen)
                .Distinct(StringComparer.OrdinalIgnoreCase));

            using (FrmCorregirAlmacenPieza f = new FrmCorregirAlmacenPieza(objetivo.Count, nombreOrigen))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;

                // All ids go in one call. The result carries a plan that says, roll by roll,
                // whether it moved and why not.
                List<int> ids = objetivo.Select(l => l.IdLote).ToList();

                RolloService.CorreccionAplicada res = RolloService.CorregirAlmacen(
                    ids, f.IdAlmacenDestino, f.Motivo, UsuarioActual());

                // On failure the error is shown and the method returns without reloading.
                if (!res.Ok)
                {
                    XtraMessageBox.Show(res.Error, "No se corrigió el almacén",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // Lo que se quedo fuera y POR QUE: el operador lo ve aqui mismo.
                var omitidas = res.Plan.Decisiones.Where(d => !d.SeMueve).ToList();

                // A count of 1 gets singular wording.
                string resumenCorreccion = (res.Movidas == 1
                    ? "1 pieza pasó a «" + res.Plan.NombreDestino + "»."
                    : $"{res.Movidas} piezas pasaron a «{res.Plan.NombreDestino}».");

                if (omitidas.Count > 0)
                {
                    // Lists at most 12 skipped pieces; 15 skipped show 12 lines plus '… y 3 más'.
                    resumenCorreccion += "\r\n\r\nNo se movieron:\r\n"
                        + string.Join("\r\n", omitidas.Take(12).Select(d => "   · " + d.Numero + ": " + d.Motivo))
                        + (omitidas.Count > 12 ? $"\r\n   · … y {omitidas.Count - 12} más" : string.Empty);
                }

                // The warning icon appears only when some piece was skipped.
                XtraMessageBox.Show(resumenCorreccion, "Corregir almacén",
                    MessageBoxButtons.OK, omitidas.Count > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

                // Reloads so the Almacén column and the no-warehouse count reflect the move.
                Recargar();
            }
        }

        // ------------------------------------------------------------------
        // Etiquetas de rollo
        // ------------------------------------------------------------------

        /// <summary>
        /// Imprime una etiqueta por CADA PIEZA, no por articulo.
        ///
        /// Se parte de las piezas marcadas; si no hay ninguna marcada se
        /// ofrecen todas, para que se puedan reimprimir varias de golpe con
        /// un solo clic.
        /// </summary>
        private void ImprimirEtiquetas()
        {
            // Same guard as the warehouse correction: there must be a loaded article and a
            // non-empty cache.
            if (_idArticulo <= 0 || _rollos.Count == 0)
            {
                XtraMessageBox.Show("Primero consulte un artículo con rollos capturados.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Sin la etiqueta de rollo activa, el codigo impreso no lo
            // reconoce el punto de venta.
            if (!CodigoRolloConfig.Habilitado)
            {
                XtraMessageBox.Show(
                    "La etiqueta de rollo está apagada en esta caja.\r\n\r\n"
                    + "Actívela en Configuración → Cód. con cantidad → \"Etiqueta de ROLLO\". "
                    + "Sin eso, el código impreso no lo reconocería el punto de venta al escanearlo.",
                    "Etiqueta de rollo apagada", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Checked rows come first. With none checked, the shown list (narrowed by 'Solo
            // retazos' if it is on) is offered after a yes/no prompt.
            List<Lote> marcadas = PiezasMarcadas();
            List<Lote> objetivo = marcadas;

            if (objetivo.Count == 0)
            {
                // Falls back to _rollos if the DataSource is not a List<Lote>. Rolls with 0 or
                // less left are dropped here already.
                List<Lote> todas = (((gridRollos.DataSource) as List<Lote>) ?? _rollos)
                    .Where(r => r.CantidadActual > 0).ToList();

                if (todas.Count == 0)
                {
                    XtraMessageBox.Show("No hay piezas con existencia que etiquetar.",
                        "Sin rollos", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                if (XtraMessageBox.Show(
                        "No hay piezas marcadas.\r\n\r\n"
                        + "¿Imprimir las " + todas.Count + " etiqueta(s) de la lista?\r\n\r\n"
                        + "Para reimprimir solo algunas, márquelas con la casilla de la izquierda.",
                        "Reimprimir etiquetas",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                    return;

                objetivo = todas;
            }

            // Las que ya no tienen existencia no llevan etiqueta: el codigo
            // solo serviria para cortar metros que ya no estan.
            List<string> agotados = objetivo
                .Where(r => r.CantidadActual <= 0)
                .Select(r => r.NumeroLote)
                .ToList();

            // Only checked rows can still have no stock at this point; they are removed, and at
            // most 10 of their numbers are listed.
            if (agotados.Count > 0)
            {
                objetivo.RemoveAll(r => r.CantidadActual <= 0);
                XtraMessageBox.Show(
                    agotados.Count + " pieza(s) ya no tienen existencia y no se etiquetan: "
                    + string.Join(", ", agotados.Take(10))
                    + (agotados.Count > 10 ? "…" : "") + ".",
                    "Piezas agotadas", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // Nothing is printed if every checked piece was empty.
                if (objetivo.Count == 0) return;
            }

            // The template is loaded once per print, and its own printer is used below.
            EtiquetaPlantilla tpl = EtiquetaConfig.Cargar().Actual();

            var items = new List<EtiquetaDatos>(objetivo.Count);
            var omitidos = new List<string>();

            foreach (Lote rollo in objetivo)
            {
                // La clave que manda es la del articulo del propio rollo;
                // _claveArticulo solo se usa si el rollo no la trae.
                string clave = string.IsNullOrWhiteSpace(rollo.ClaveArticulo)
                    ? _claveArticulo
                    : rollo.ClaveArticulo;

                // The barcode is built from the article key and the roll id. An empty result means
                // the roll could not be encoded, as the EAN-13 message below says, and that roll
                // is skipped.
                string barras = CodigoRolloConfig.Formatear(clave, rollo.IdLote);
                if (barras.Length == 0)
                {
                    omitidos.Add(rollo.NumeroLote);
                    continue;
                }

                // Nombre joins the loaded article name with the roll's label; Existencia carries
                // the meters that remain.
                items.Add(new EtiquetaDatos
                {
                    Clave        = clave,
                    Nombre       = _nombreArticulo + "  ·  " + rollo.EtiquetaRollo,
                    CodigoBarras = barras,
                    Almacen      = rollo.Almacen,
                    Existencia   = rollo.CantidadActual
                });
            }

            if (omitidos.Count > 0)
            {
                XtraMessageBox.Show(
                    omitidos.Count + " rollo(s) no caben en el formato EAN-13 y se omitieron: "
                    + string.Join(", ", omitidos.Take(10))
                    + (omitidos.Count > 10 ? "…" : "")
                    + "\r\n\r\nCambie la simbología a Code128 en Configuración → Cód. con cantidad.",
                    "Rollos omitidos", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            // When every roll was skipped, no print is attempted; the skip warning has already
            // been shown.
            if (items.Count == 0) return;

            // On failure the service's message is shown and the success note is skipped.
            if (!EtiquetaPrintService.Imprimir(tpl, items, tpl.Impresora, out string msg))
            {
                XtraMessageBox.Show(msg, "No se pudo imprimir",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            XtraMessageBox.Show($"Se enviaron {items.Count} etiqueta(s) a la impresora.",
                "Listo", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ------------------------------------------------------------------
        // Merma
        // ------------------------------------------------------------------

        private void RegistrarMerma()
        {
            // Merma acts only on the focused row, not on the checked rows.
            Lote? rollo = RolloEnfocado();
            if (rollo == null)
            {
                XtraMessageBox.Show("Elija el rollo al que se le va a dar de baja la merma.",
                    "Aviso", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // Uses its own permission, separate from alta and the warehouse correction.
            if (!RoleGuard.RequirePermission(this, "FUNC_TRZ_ROLLO_MERMA",
                    "Dar de baja metros del rollo " + rollo.NumeroLote + " por merma"))
                return;

            using (FrmCapturarMerma f = new FrmCapturarMerma(rollo))
            {
                if (f.ShowDialog(this) != DialogResult.OK) return;

                // The service makes the decision. The returned plan says whether the merma was
                // accepted, how many meters were applied and what is left.
                PlanMerma plan = RolloService.RegistrarMerma(
                    rollo.IdLote, f.Metros, f.Motivo, UsuarioActual(),
                    Program.UsuarioActual?.IdUsuario);

                // A rejected plan shows its reason, and the list is not reloaded.
                if (!plan.Aceptado)
                {
                    XtraMessageBox.Show(plan.Motivo,
                        "No se registró la merma", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // When plan.Recortado is set, the message adds the service's reason and states
                // that the roll ends at 0 m, with a warning icon. Otherwise it shows the applied
                // meters and the remaining amount.
                XtraMessageBox.Show(
                    plan.Recortado
                        ? plan.Motivo + "\r\n\r\nEl rollo " + rollo.NumeroLote + " queda en 0 m."
                        : $"Se dieron de baja {plan.Metros:N2} m del rollo {rollo.NumeroLote}.\r\n"
                          + $"Quedan {plan.RemanenteResultante:N2} m.",
                    "Merma registrada", MessageBoxButtons.OK,
                    plan.Recortado ? MessageBoxIcon.Warning : MessageBoxIcon.Information);

                // Reloads so the grid, the summary and the kardex show the new balance.
                Recargar();
            }
        }
    }
}
