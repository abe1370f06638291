/*
 * Edits the ways an order can arrive without a table: two fixed house channels, take-away and home
 * delivery, keyed by negative constants, plus the active platforms that ComandaService returns. On
 * load it reads the delivery surcharge option, fills the price-list lookup with an added "La de la
 * caja" row of id 0, and builds an in-memory channel table that feeds the grid. The
 * CatalogoCrudBar mounted in the constructor drives navigation, saving and deletion through
 * callbacks into this form. IrA loads one channel into the editor and retakes the HuellaPantalla
 * snapshot. The _moviendoFoco flag keeps focus moves made by the form from being handled as user
 * navigation.
 */
using DevExpress.XtraEditors;
using DevExpress.XtraEditors.Controls;
using DevExpress.XtraGrid.Columns;
using DevExpress.XtraGrid.Views.Base;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Catalogos;
using IxriZo.Core.Restaurante;
using IxriZo.Edicion;
using IxriZo.Helpers;
using static IxriZo.Helpers.Diseno;
using IxriZo.Reportes;
using Microsoft.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace IxriZo.Restaurante
{
    public sealed partial class FrmCatalogosPlataformas : XtraForm
    {
        /// <summary>
        /// EsPropio treats any negative key as a house channel; negating the key gives the service
        /// type, so -(-2) = 2 indexes ListasDeServicio and is passed to GuardarListaServicio.
        /// </summary>
        private const int ClaveLlevar = -2;
        private const int ClaveDomicilio = -3;
        /// <summary>
        /// Id 0 represents "use the register's list" in the grid and lookup; ListaElegida turns it
        /// back into null before anything is saved.
        /// </summary>
        private const int ListaDeLaCaja = 0;

        private readonly ComandaService _svc = new ComandaService();
        private CatalogoCrudBar? _barra;
        private HuellaPantalla? _huella;
        private DataTable? _canales;
        /// <summary>
        /// Lookup source, including the added id-0 row; ListaElegida searches it to learn whether
        /// the chosen list is active and what its name is.
        /// </summary>
        private DataTable? _listas;
        private decimal _recargoDomicilioPct;
        /// <summary>
        /// Key of the channel in the editor; null means a new platform is being entered.
        /// </summary>
        private int? _idActual;
        /// <summary>
        /// Set by GuardarFicha and read by the bar through the DescripcionGuardado callback.
        /// </summary>
        private string? _descripcionGuardado;
        /// <summary>
        /// True while the form itself rebinds the grid or moves its focus, so
        /// ElegirRenglonDeLaTabla ignores the focus events this produces.
        /// </summary>
        private bool _moviendoFoco;

        /// <summary>
        /// Kept out of designer serialization; the value is passed to both save calls as the
        /// authorizing id.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        public int? IdAutoriza { get; set; }

        public FrmCatalogosPlataformas()
        {
            InitializeComponent();
            // Has to run after InitializeComponent, because it configures controls that method
            // creates.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Previous, next and total all come from Claves(), so navigation follows grid row
            // order: the two house channels first, then the platforms as the service returned
            // them.
            _barra = CatalogoCrudBar.Montar(this, new CatalogoCrudOpciones
            {
                Tabla = "ListasPrecioServicio",
                IdActual = () => _idActual,
                Guardar = GuardarFicha,
                Ir = IrA,
                Anterior = id => CanalesPedido.Vecino(Claves(), id, -1),
                Siguiente = id => CanalesPedido.Vecino(Claves(), id, 1),
                Total = () => Claves().Count,
                Eliminar = Eliminar,
                PuedeEliminar = PuedeEliminar,
                HayCambios = () => _huella?.HayCambios() == true,
                DescripcionGuardado = () => _descripcionGuardado
            });
            // The predicate matches the bar's own controls and the grid; the bar's HayCambios
            // callback asks this object.
            _huella = new HuellaPantalla(this, c => _barra.Contiene(c) || ReferenceEquals(c, _grid));

            // Shows two decimals; the 0 to 100 range is set in the designer.
            _spComision.Properties.Mask.EditMask = "n2";

            // The helper gets the same handler that FocusedRowChanged uses.
            GridViewHelper.ReforzarSeleccion(_view, ElegirRenglonDeLaTabla);
            lblNota.Appearance.ForeColor = Paleta.TextoSecundario;
            lblHistorial.Appearance.ForeColor = Paleta.TextoSecundario;

            UiReflujo.ScrollCuandoNoCabe(this, 130);

            Shown += (_, __) =>
            {
                // By the time the form is shown, Load has filled the editor, so the snapshot taken
                // here starts from the loaded values.
                _huella.Tomar();
                _barra.Refrescar();
            };
        }

        private void FrmCatalogosPlataformas_Load(object sender, EventArgs e)
        {
            try
            {
                // Has to come before Cargar: Nota reads the surcharge when it builds the Domicilio
                // note.
                _recargoDomicilioPct = OpcionesRestauranteConfig.Numero("REST_DOMICILIO_RECARGO_PCT");
                // The lists have to be loaded before Cargar, so the lookup has its data source
                // when IrA sets its EditValue.
                CargarListas();
                // Opens on the take-away channel.
                Cargar(ClaveLlevar);
            }
            catch (Exception ex)
            {
                // Any failure is shown and the form stays open with whatever got loaded.
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void _view_FocusedRowChanged(object sender, FocusedRowChangedEventArgs e)
            => ElegirRenglonDeLaTabla();

        private void ElegirRenglonDeLaTabla()
        {
            // Ignores focus changes made by the form and negative handles, which are not data
            // rows.
            if (_moviendoFoco || _canales == null) return;
            int handle = _view.FocusedRowHandle;
            if (handle < 0) return;
            DataRow? r = _view.GetDataRow(handle);
            if (r == null) return;
            var clave = Convert.ToInt32(r["Clave"], CultureInfo.InvariantCulture);
            // Reselecting the row already in the editor does nothing.
            if (clave == _idActual) return;
            // When the bar refuses to move, focus returns to the current row so the grid and the
            // editor show the same channel.
            if (!_barra!.IrA(clave)) EnfocarRenglon(_idActual);
        }

        private void CargarListas()
        {
            var dt = new DataTable();
            using (var cn = SqlConnectionFactory.OpenNew(nameof(CargarListas)))
            {
                var tieneActivo = false;
                // COL_LENGTH is NULL when the Activo column does not exist, so the query below
                // adapts to either table shape.
                using (var cmd = new SqlCommand(
                    "SELECT CASE WHEN COL_LENGTH('dbo.ListasPrecios','Activo') IS NULL THEN 0 ELSE 1 END", cn))
                    tieneActivo = Convert.ToInt32(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) == 1;

                // Without the column every list counts as active; a NULL Activo also counts as
                // active.
                using var da = new SqlDataAdapter(
                    "SELECT IdListaPrecio, Nombre, " +
                    (tieneActivo ? "CAST(ISNULL(Activo, 1) AS BIT)" : "CAST(1 AS BIT)") + " AS Activa " +
                    "FROM dbo.ListasPrecios ORDER BY Nombre", cn);
                da.Fill(dt);
            }
            PintarListas(dt);
        }

        private void PintarListas(DataTable dt)
        {
            // Adds the display text, with a suffix for inactive lists, so an inactive list "Menú
            // A" shows as "Menú A (desactivada)".
            dt.Columns.Add("Texto", typeof(string));
            foreach (DataRow r in dt.Rows)
                r["Texto"] = r.Field<bool>("Activa")
                    ? r["Nombre"]?.ToString()
                    : r["Nombre"]?.ToString() + " (desactivada)";

            var caja = dt.NewRow();
            caja["IdListaPrecio"] = ListaDeLaCaja;
            caja["Nombre"] = "La de la caja";
            caja["Activa"] = true;
            caja["Texto"] = "La de la caja";
            // Inserted at index 0 so it heads the dropdown even though the query sorts by name.
            dt.Rows.InsertAt(caja, 0);

            _listas = dt;
            _lkpLista.Properties.DataSource = dt;
            _lkpLista.Properties.DisplayMember = "Texto";
            _lkpLista.Properties.ValueMember = "IdListaPrecio";
            _lkpLista.Properties.Columns.Clear();
            _lkpLista.Properties.Columns.Add(new LookUpColumnInfo("Texto", "Lista"));
        }

        private void Cargar(int? seleccionar)
        {
            // Rebuilt from scratch on every load, save and delete.
            var dt = NuevaTablaCanales();

            // 1) Los de la casa, que no se borran.
            var listas = _svc.ListasDeServicio();
            // The result is indexed by service type: 2 for take-away and 3 for delivery.
            AgregarPropio(dt, ClaveLlevar, "Para llevar", listas[-ClaveLlevar]);
            AgregarPropio(dt, ClaveDomicilio, "Domicilio (envío propio)", listas[-ClaveDomicilio]);

            // 2) Las plataformas.
            foreach (DataRow r in _svc.ObtenerPlataformasConLista(soloActivas: true).Rows)
            {
                int id = Convert.ToInt32(r["IdPlataforma"], CultureInfo.InvariantCulture);
                // A null list id becomes 0 in the row, so it matches the lookup's register row.
                int? idLista = r["IdListaPrecio"] == DBNull.Value
                    ? null : Convert.ToInt32(r["IdListaPrecio"], CultureInfo.InvariantCulture);
                // A missing ListaActiva counts as inactive.
                bool listaActiva = r["ListaActiva"] != DBNull.Value &&
                                   Convert.ToBoolean(r["ListaActiva"], CultureInfo.InvariantCulture);
                var comision = r["ComisionPct"] == DBNull.Value
                    ? 0m : Convert.ToDecimal(r["ComisionPct"], CultureInfo.InvariantCulture);
                // A missing Activo counts as active, while a missing commission counts as 0.
                var activo = r["Activo"] == DBNull.Value || Convert.ToBoolean(r["Activo"], CultureInfo.InvariantCulture);

                // Values are positional and must follow NuevaTablaCanales' column order; 4 is the
                // service type written for every platform. ListaInactiva is true only when a list
                // is assigned and inactive, so the register's list is never flagged. A commission
                // of 12.5 shows as "12.5 %" and one of 10.00 as "10 %".
                dt.Rows.Add(
                    id,
                    4,
                    CanalesPedido.NombrePlataforma(id, r["Nombre"]?.ToString()),
                    idLista ?? 0,
                    TextoLista(idLista, r["Lista"] == DBNull.Value ? null : r["Lista"]?.ToString(), listaActiva),
                    idLista.HasValue && !listaActiva,
                    comision,
                    comision.ToString("0.##", CultureInfo.InvariantCulture) + " %",
                    r["Orden"] == DBNull.Value ? DBNull.Value : r["Orden"],
                    activo,
                    activo ? "Sí" : "No");
            }

            PintarCanales(dt, seleccionar);
            CargarHistorial();
        }

        /// <summary>
        /// Rows are added by position in AgregarPropio and Cargar, so reordering these columns
        /// breaks both.
        /// </summary>
        private static DataTable NuevaTablaCanales()
            => new()
            {
                Columns =
                {
                    { "Clave", typeof(int) },
                    { "TipoServicio", typeof(int) },
                    { "Canal", typeof(string) },
                    { "IdListaPrecio", typeof(int) },
                    { "Lista", typeof(string) },
                    { "ListaInactiva", typeof(bool) },
                    { "ComisionPct", typeof(decimal) },
                    { "Comision", typeof(string) },
                    { "Orden", typeof(int) },
                    { "Activo", typeof(bool) },
                    { "Boton", typeof(string) }
                }
            };

        /// <summary>
        /// House rows store -clave as the service type (2 or 3), no commission ("—"), no order, and
        /// are always active ("Siempre").
        /// </summary>
        private static void AgregarPropio(DataTable dt, int clave, string canal, ComandaService.ListaCanal l)
            => dt.Rows.Add(
                clave,
                -clave,
                canal,
                l.IdLista ?? ListaDeLaCaja,
                TextoLista(l.IdLista, l.Nombre, l.Activa),
                l.IdLista.HasValue && !l.Activa,
                0m,
                "—",
                DBNull.Value,
                true,
                "Siempre");

        /// <summary>
        /// A list name that is blank becomes its id, for example "Lista #7"; the suffix is added
        /// only when the list is inactive.
        /// </summary>
        private static string TextoLista(int? idLista, string? nombre, bool activa)
        {
            // No list id means the register's list, and its cell text comes from CanalesPedido.
            if (!idLista.HasValue) return CanalesPedido.CeldaLista(null);
            string n = string.IsNullOrWhiteSpace(nombre)
                ? "Lista #" + idLista.Value.ToString(CultureInfo.InvariantCulture)
                : nombre!.Trim();
            return activa ? n : n + " (desactivada)";
        }

        private void PintarCanales(DataTable dt, int? seleccionar)
        {
            _canales = dt;
            // Rebinding raises focus events; the flag keeps them from starting navigation through
            // the bar.
            _moviendoFoco = true;
            try
            {
                _grid.DataSource = dt;
                foreach (GridColumn c in _view.Columns) c.VisibleIndex = -1;
                Columna("Canal", "Canal", 0, 190);
                Columna("Lista", "Cobra con la lista", 1, 220);
                Columna("Comision", "Comisión", 2, 80);
                Columna("Boton", "En pedidos", 3, 90);

                var cb = _view.Columns["Boton"];
                if (cb != null)
                    cb.ToolTip = "Si el canal tiene su botón en Pedidos para llevar / domicilio. " +
                                 "Para llevar y Domicilio, siempre.";
            }
            finally
            {
                _moviendoFoco = false;
            }

            // Runs after the flag is cleared; IrA sets the focus itself through EnfocarRenglon.
            IrA(seleccionar);
            _barra!.Refrescar();
        }

        /// <summary>
        /// A field missing from the view is skipped. MinWidth is the smaller of the width and 70,
        /// so 220 gives 70 and 60 gives 60.
        /// </summary>
        private void Columna(string campo, string titulo, int orden, int ancho)
        {
            GridColumn? c = _view.Columns[campo];
            if (c == null) return;
            c.Caption = titulo;
            c.VisibleIndex = orden;
            c.MinWidth = Math.Min(ancho, 70);
            c.Width = ancho;
        }

        /// <summary>
        /// Only the Lista cell takes the alert colors. The return keeps an inactive channel's alert
        /// cell from also being greyed, while its other cells are greyed.
        /// </summary>
        private void _view_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            // Lista desactivada: se resalta, porque los pedidos cobrarían con la
            // lista de la caja.
            if (e.Column?.FieldName == "Lista" &&
                _view.GetRowCellValue(e.RowHandle, "ListaInactiva") is bool inactiva && inactiva)
            {
                (Color fondo, Color texto) = ColorSemantico.Suave(ColorSemantico.Alerta);
                e.Appearance.BackColor = fondo;
                e.Appearance.ForeColor = texto;
                return;
            }
            if (_view.GetRowCellValue(e.RowHandle, "Activo") is bool activo && !activo)
                e.Appearance.ForeColor = Paleta.TextoSecundario;
        }

        private void CargarHistorial()
        {
            // Asks for the last five changes. A read failure is shown in the label and not thrown,
            // so Cargar still completes.
            try { PintarHistorial(_svc.UltimosCambiosListaCanal(5)); }
            catch (Exception ex)
            {
                lblHistorial.Visible = true;
                lblHistorial.Text = "No se pudieron leer los cambios de lista: " + ex.Message;
            }
        }

        private void PintarHistorial(List<string>? cambios)
        {
            // Null hides the label; an empty list shows a "no changes" line; otherwise each change
            // goes on its own line.
            lblHistorial.Visible = cambios != null;
            if (cambios == null) return;
            lblHistorial.Text = cambios.Count == 0
                ? "Sin cambios de lista registrados."
                : "Últimos cambios de lista:\n" + string.Join("\n", cambios);
        }

        /// <summary>
        /// Keys in row order, or empty before the first load; Total and the neighbor lookups use
        /// it.
        /// </summary>
        private List<int> Claves()
        {
            var l = new List<int>();
            if (_canales == null) return l;
            foreach (DataRow r in _canales.Rows)
                l.Add(Convert.ToInt32(r["Clave"], CultureInfo.InvariantCulture));
            return l;
        }

        /// <summary>
        /// Linear search by key; returns null for a null key or a key not in the table.
        /// </summary>
        private DataRow? Renglon(int? clave)
        {
            if (!clave.HasValue || _canales == null) return null;
            foreach (DataRow r in _canales.Rows)
                if (Convert.ToInt32(r["Clave"], CultureInfo.InvariantCulture) == clave.Value) return r;
            return null;
        }

        /// <summary>
        /// A null key (a new platform) is not a house channel.
        /// </summary>
        private static bool EsPropio(int? clave) => clave.HasValue && clave.Value < 0;

        /// <summary>
        /// Turns a key into a grid handle through its row index. A null or missing key leaves
        /// int.MinValue and clears the selection. The flag stops ElegirRenglonDeLaTabla from
        /// sending this move back to the bar.
        /// </summary>
        private void EnfocarRenglon(int? clave)
        {
            if (_canales == null) return;
            _moviendoFoco = true;
            try
            {
                int handle = int.MinValue;
                if (clave.HasValue)
                    for (int i = 0; i < _canales.Rows.Count; i++)
                        if (Convert.ToInt32(_canales.Rows[i]["Clave"], CultureInfo.InvariantCulture) == clave.Value)
                        {
                            handle = _view.GetRowHandle(i);
                            break;
                        }
                _view.FocusedRowHandle = handle;
                if (handle == int.MinValue) _view.ClearSelection();
            }
            finally
            {
                _moviendoFoco = false;
            }
        }

        private void IrA(int? clave)
        {
            var r = Renglon(clave);
            // An unknown key drops into new-entry mode rather than keeping an id with no row.
            if (clave.HasValue && r == null) clave = null;
            _idActual = clave;

            bool propio = EsPropio(clave);
            if (r == null)
            {
                // Alta: valores por omisión.
                _txtNombre.Properties.ReadOnly = false;
                _txtNombre.Text = string.Empty;
                _lkpLista.EditValue = ListaDeLaCaja;
                _spComision.Value = 0m;
                // A new platform proposes an order after the current highest.
                _spOrden.Value = SiguienteOrden();
                _chkActivo.Checked = true;
            }
            else
            {
                _txtNombre.Text = r["Canal"]?.ToString() ?? string.Empty;
                // El nombre de Para llevar y Domicilio no se edita.
                _txtNombre.Properties.ReadOnly = propio;
                // Both row builders store 0 for the register's list, and that value selects the
                // lookup's first row.
                _lkpLista.EditValue = r["IdListaPrecio"] == DBNull.Value ? ListaDeLaCaja : r["IdListaPrecio"];
                _spComision.Value = propio ? 0m : Convert.ToDecimal(r["ComisionPct"], CultureInfo.InvariantCulture);
                _spOrden.Value = r["Orden"] == DBNull.Value ? 0m : Convert.ToDecimal(r["Orden"], CultureInfo.InvariantCulture);
                _chkActivo.Checked = Convert.ToBoolean(r["Activo"], CultureInfo.InvariantCulture);
            }

            // Commission, order and the active flag do not apply to house channels, so those
            // editors are hidden.
            lblC.Visible = _spComision.Visible = !propio;
            lblO.Visible = _spOrden.Visible = !propio;
            _chkActivo.Visible = !propio;

            lblNota.Text = Nota(clave, r != null && r["ListaInactiva"] is bool bb && bb);
            EnfocarRenglon(clave);
            // Retaken after every load, so the values just put in the editor do not count as
            // unsaved changes.
            _huella!.Tomar();

            if (r == null) _txtNombre.Focus(); // alta: el dato primero
        }

        /// <summary>
        /// Highest existing order plus 10, capped at the spin's maximum: orders 10 and 30 give 40,
        /// no orders give 10, and 99995 gives 99999.
        /// </summary>
        private decimal SiguienteOrden()
        {
            int max = 0;
            if (_canales != null)
                foreach (DataRow r in _canales.Rows)
                    if (r["Orden"] != DBNull.Value)
                        max = Math.Max(max, Convert.ToInt32(r["Orden"], CultureInfo.InvariantCulture));
            return Math.Min(99999, max + 10);
        }

        /// <summary>
        /// Joins an optional inactive-list warning with one note for the channel. Only positive
        /// keys, meaning platforms, get the extra clause about the menu not being published; house
        /// keys are negative and null counts as 0.
        /// </summary>
        private string Nota(int? clave, bool listaInactiva)
        {
            var l = new List<string>();
            if (listaInactiva)
                l.Add("La lista asignada está desactivada: los pedidos que se abran cobran con la lista de la caja " +
                      "hasta que se elija otra o se active" +
                      (clave.GetValueOrDefault() > ListaDeLaCaja
                          ? ", y la carta de Deliverect no se publica mientras siga así."
                          : "."));

            if (clave == ClaveLlevar)
                l.Add("Aplica solo al botón «Para llevar». La orden de mostrador, la comida rápida y el kiosko " +
                      "cobran con la lista de la caja.");
            else if (clave == ClaveDomicilio)
                l.Add(_recargoDomicilioPct > 0m
                    ? "Con una lista propia no se suma el " + _recargoDomicilioPct.ToString("0.##", CultureInfo.InvariantCulture) +
                      " % de recargo a domicilio: la lista ya trae su precio. Con la de la caja, sí se suma."
                    : "Aplica al botón «Domicilio» (envío con repartidor propio).");
            else if (clave == null)
                l.Add("Plataforma nueva: se elige su lista, su comisión y su orden, y sale como botón en " +
                      "Pedidos para llevar / domicilio.");
            else
                l.Add("El orden es el lugar de su botón en Pedidos para llevar / domicilio: el menor va primero.");

            return string.Join(" ", l);
        }

        /// <summary>Lista elegida: (id, activa, nombre). Id nulo = la de la caja.</summary>
        private (int? Id, bool Activa, string Nombre) ListaElegida()
        {
            // Null, DBNull and 0 all mean the register's list, returned as (null, true).
            object ev = _lkpLista.EditValue;
            int id = ev == null || ev == DBNull.Value ? ListaDeLaCaja : Convert.ToInt32(ev, CultureInfo.InvariantCulture);
            if (id == ListaDeLaCaja) return (null, true, "La de la caja");
            if (_listas == null) return (id, false, string.Empty);
            foreach (DataRow r in _listas.Rows)
                if (Convert.ToInt32(r["IdListaPrecio"], CultureInfo.InvariantCulture) == id)
                    return (id, r.Field<bool>("Activa"), r["Nombre"]?.ToString() ?? string.Empty);
            // An id that is not in the loaded lists is reported as inactive with an empty name, so
            // MotivoNoAsignar sees it as not assignable.
            return (id, false, string.Empty);
        }

        private bool GuardarFicha()
        {
            // Flow: work out the list saved now, check the name for platforms, check whether the
            // chosen list can be assigned, then save along either the house path or the platform
            // path. Returning true lets the bar continue.
            var r = Renglon(_idActual);

            // Lo que está guardado hoy (nulo = la de la caja).
            int? antes = r != null && Convert.ToInt32(r["IdListaPrecio"], CultureInfo.InvariantCulture) != ListaDeLaCaja
                ? Convert.ToInt32(r["IdListaPrecio"], CultureInfo.InvariantCulture)
                : null;

            (int? idLista, bool activa, string nombreLista) = ListaElegida();
            string nombre = _txtNombre.Text.Trim();
            // Used as the channel name in messages when the name box is empty.
            string canal = nombre.Length > 0 ? nombre : "la plataforma";

            // House channels skip this check because their name cannot be edited.
            if (!EsPropio(_idActual) && nombre.Length == 0)
            {
                XtraMessageBox.Show(this,
                    "Falta el nombre de la plataforma: es el texto de su botón en Pedidos para llevar / domicilio.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtNombre.Focus();
                return false;
            }

            string? motivo = CanalesPedido.MotivoNoAsignar(canal, idLista, activa, antes);
            if (motivo != null)
            {
                // No se deja seguir con una lista que no se puede asignar.
                XtraMessageBox.Show(this, motivo, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _lkpLista.Focus();
                return false;
            }

            try
            {
                if (EsPropio(_idActual))
                {
                    // Llevar / Domicilio: la lista (null = de la caja) y nada más.
                    int idTipo = -_idActual!.Value;
                    // The service reports whether anything changed, and the message depends on it.
                    bool cambio = _svc.GuardarListaServicio(idTipo, idLista, IdAutoriza);
                    _descripcionGuardado = cambio
                        ? canal + " cobrará con " + CanalesPedido.NombreLista(idLista == null ? null : nombreLista) +
                          " en los pedidos que se abran desde ahora."
                        : canal + " ya tenía esa lista: no se cambió nada.";
                    Cargar(_idActual);
                    return true;
                }

                // A new platform goes in with id 0; GuardarPlataforma returns the real id, which
                // is then used to reselect the row.
                int idPlataforma = _idActual ?? 0;
                // A new platform counts as previously active; with id 0 the channel lookup is
                // skipped and an empty collection is used.
                bool estabaActiva = r == null || Convert.ToBoolean(r["Activo"], CultureInfo.InvariantCulture);

                // Desactivarla corta de tajo los pedidos que entraban por ella.
                IReadOnlyCollection<int> conCanal = idPlataforma > 0
                    ? _svc.CanalesDeliverectDe(idPlataforma)
                    : new List<int>();
                // Confirmation is asked only when an active platform is being unchecked, and No is
                // the default button.
                if (estabaActiva && !_chkActivo.Checked)
                {
                    string? aviso = CanalesPedido.AvisoDesactivarConCanal(nombre, conCanal);
                    if (aviso != null &&
                        XtraMessageBox.Show(this, aviso + "\n\n¿Desactivarla de todas formas?",
                            Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                            != DialogResult.Yes)
                        return false;
                }

                // Compares the ids after mapping 0 to null: for a new platform the previous value
                // is null, so picking any list counts as a change.
                bool cambioLista = idLista != antes;
                idPlataforma = _svc.GuardarPlataforma(
                    idPlataforma, nombre, idLista, _spComision.Value, _chkActivo.Checked, IdAutoriza,
                    (int)_spOrden.Value);

                _descripcionGuardado = idLista == null
                    ? nombre + " cobrará con la lista de la caja en los pedidos que se capturen."
                    : nombre + " cobrará con la lista «" + nombreLista + "» en los pedidos que se capturen.";
                // The menu-publishing note is added only when the list actually changed.
                if (cambioLista)
                {
                    string? avisoCarta = CanalesPedido.AvisoCartaPorPublicar(nombre, conCanal);
                    if (avisoCarta != null) _descripcionGuardado += "\n" + avisoCarta;
                }

                Cargar(idPlataforma);
                return true;
            }
            catch (InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                Cargar(_idActual); // recupera lo que la base ya tenía
                return false;
            }
            catch (Exception ex)
            {
                // Any other error keeps the typed values in the editor so the save can be tried
                // again.
                XtraMessageBox.Show(this, "No se pudo guardar: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Returns true only when the service says the platform can be deleted; every other path
        /// returns false, so the bar never calls Eliminar for it. Deactivation, when offered and
        /// accepted, happens here.
        /// </summary>
        private bool PuedeEliminar()
        {
            if (EsPropio(_idActual))
            {
                XtraMessageBox.Show(this,
                    "Para llevar y Domicilio son de la casa: no se borran. Si no se usan, basta con dejarlos con la lista de la caja.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return false;
            }

            if (_idActual is not int idServicio) return false;
            DataRow? r = Renglon(idServicio);
            if (r == null) return false;

            string nombre = r["Canal"]?.ToString() ?? string.Empty;

            // The finally block restores the cursor even when verification throws.
            Cursor anterior = Cursor.Current!;
            Cursor.Current = Cursors.WaitCursor;
            BorradoCatalogoPlan.Resultado v;
            try { v = _svc.VerificarBorradoPlataforma(idServicio, nombre); }
            finally { Cursor.Current = anterior; }

            if (v.PuedeBorrar) return true;

            // Si ya está desactivada, ofrecer otra vez "Desactivar" no sirve de nada.
            bool yaInactiva = !Convert.ToBoolean(r["Activo"], CultureInfo.InvariantCulture);
            // When the platform is already inactive or there is no alternative, only the reason is
            // shown, with nothing to confirm.
            if (yaInactiva || string.IsNullOrWhiteSpace(v.Alternativa))
            {
                string recuerdo = v.Motivo + "\n\n" +
                    (yaInactiva ? "Ya está desactivada: no tiene botón ni se ofrece." : v.Alternativa);
                XtraMessageBox.Show(this, recuerdo.Trim(), "No se puede eliminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            string pregunta = v.Motivo + "\n\n" + v.Alternativa;
            string? avisoCanal = CanalesPedido.AvisoDesactivarConCanal(nombre, _svc.CanalesDeliverectDe(idServicio));
            if (avisoCanal != null) pregunta += "\n\n" + avisoCanal;
            // No is the default button.
            if (XtraMessageBox.Show(this, pregunta + "\n\n¿Desactivarla ahora?", "No se puede eliminar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return false;

            try
            {
                _svc.DesactivarPlataforma(idServicio);
                Cargar(idServicio);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudo desactivar: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Returns false even after a successful deactivation, because nothing was deleted.
            return false;
        }

        private bool Eliminar(int id)
        {
            // Zero and negative ids (house channels and unsaved rows) are never deleted.
            if (id <= 0) return false;
            try
            {
                _svc.EliminarPlataforma(id);
                // Claves() is read before the reload, so it still contains the deleted id; the
                // next row is chosen, or the previous one when it was last, and new-entry mode
                // when there is neither.
                Cargar(CanalesPedido.Vecino(Claves(), id, 1) ?? CanalesPedido.Vecino(Claves(), id, -1));
                return true;
            }
            catch (InvalidOperationException ex)
            {
                XtraMessageBox.Show(this, ex.Message, "No se puede eliminar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Reloads with the same row selected, so the grid shows what the database has now.
                Cargar(id);
                return false;
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudo eliminar: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
