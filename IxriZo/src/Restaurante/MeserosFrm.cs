/*
 * A WinForms catalog window that reads every waiter row once into a DataTable, filters it in
 * memory by the store picked in a combo box, and shows the filtered copy in a DevExpress grid.
 * Recargar is the one refresh path: it rereads the rows, rebuilds the selector (trying to keep the
 * previous choice) and then calls MostrarLista, which filters, hides bookkeeping columns, enables
 * buttons and writes the footer. Edit, delete and the users dialog all end in Recargar with an id
 * to refocus. The flags _conTienda and _selectorLeido decide whether the list is shown unfiltered,
 * filtered or empty.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Restaurante;
using IxriZo.Franquicias;
using IxriZo.Helpers;
using IxriZo.Security;

namespace IxriZo.Restaurante
{
    /// <summary>
    /// Catálogo de Meseros (menú Restaurante). Lista los meseros de la tienda elegida en el
    /// selector (también los disponibles en todas las tiendas y los que no tienen tienda),
    /// con alta, edición, baja, alta desde Usuarios y acceso a los permisos del usuario del
    /// mesero. Los meseros sin usuario se pintan en rojo.
    /// </summary>
    public sealed class MeserosFrm : XtraForm
    {
        // Meseros con «Usuario» a la vista cuando hay usuarios; si no, se enseña el «Codigo».
        bool _conUsuarios;
        // ¿Hubo dónde poner una tienda? Sin ella el selector no sale y se enseña todo.
        bool _conTienda;
        // ¿Se pudo leer el selector? Si falló no se enseña la lista.
        bool _selectorLeido;
        /// <summary>
        /// Set only while LlenarSelector refills the combo, so the SelectedIndexChanged handler
        /// does not redraw the list on every item change; Recargar calls MostrarLista once
        /// afterwards.
        /// </summary>
        bool _cargando;

        System.ComponentModel.IContainer components;
        FlowLayoutPanel pnlTienda;
        LabelControl lblTienda;
        ComboBoxEdit cboTienda;
        FlowLayoutPanel pnlBarra;
        SimpleButton btnNuevo;
        SimpleButton btnEditar;
        SimpleButton btnBorrar;
        SimpleButton btnUsuarios;
        SimpleButton btnPermisos;
        SimpleButton btnCerrar;
        DevExpress.XtraGrid.GridControl gridMeseros;
        GridView viewMeseros;
        LabelControl lblPie;

        /// <summary>
        /// Options in the same order as the combo items, so an index found here is the index to
        /// select; NombreTienda also looks names up here first.
        /// </summary>
        readonly List<MesasTiendaService.OpcionTienda> _tiendas = new List<MesasTiendaService.OpcionTienda>();
        /// <summary>
        /// All rows as read, never filtered; the grid is bound to a filtered copy, so the selector
        /// counts always see every row whatever store is chosen.
        /// </summary>
        DataTable _todos = new DataTable();
        /// <summary>
        /// One-shot message set by Editar; Pie puts it in front of the next footer and then empties
        /// it, so it shows on exactly one refresh.
        /// </summary>
        string _nota = "";

        public MeserosFrm()
        {
            // ConfigurarUi styles controls created here, so it must run after InitializeComponent.
            InitializeComponent();
            ConfigurarUi();
        }

        void ConfigurarUi()
        {
            Diseno.Boton(btnNuevo, EstiloBoton.Relleno, Diseno.Paleta.Verde);
            Diseno.Boton(btnEditar, EstiloBoton.Neutro);
            Diseno.Boton(btnBorrar, EstiloBoton.Destructivo);
            Diseno.Boton(btnUsuarios, EstiloBoton.Tinte, Diseno.Paleta.Morado);
            Diseno.Boton(btnPermisos, EstiloBoton.Tinte, Diseno.Paleta.Naranja);
            Diseno.Boton(btnCerrar, EstiloBoton.Neutro);
            Diseno.Rotulo(lblPie, Diseno.Tipo.Nota, Diseno.Paleta.TextoSecundario);
        }

        private void MeserosFrm_Load(object sender, EventArgs e)
        {
            // The button is hidden, not disabled, and the permission is checked only once, at
            // load.
            btnPermisos.Visible = RoleGuard.HasPermission("FUNC_CFG_USUARIOS");
            Recargar(null);
        }

        /// <summary>
        /// Vuelve a leer y a llenar el selector y la lista. Con un selector que falle no se
        /// enseña la lista.
        /// </summary>
        void Recargar(int? enfocar)
        {
            // The current choice is captured before rereading so the same option can be reselected
            // afterwards.
            var han = TiendaElegida();
            // On the first load _selectorLeido is still false, so no previous choice is kept and
            // the selector falls back to its initial index; the same happens after a selector read
            // that failed.
            bool conservar = _selectorLeido;
            try
            {
                _todos = MeserosService.ListarParaCatalogo(out _conUsuarios);
                _conTienda = MeserosService.TiendaDeMeseroDisponible();
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(this, "No se pudieron leer los meseros: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                // With a read failure the grid ends up with no rows; the flags keep their earlier
                // values.
                _todos = new DataTable();
            }

            // A selector failure clears _selectorLeido, which makes MostrarLista show an empty
            // list and Pie ask the user to reopen the catalog.
            try { LlenarSelector(conservar && han != null, han?.IdTienda, han?.EsTodas ?? false); }
            catch (Exception ex)
            {
                _selectorLeido = false;
                XtraMessageBox.Show(this, "No se pudieron leer las tiendas: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // Runs even after either failure; MostrarLista and Pie are written to handle the empty
            // and unread states.
            MostrarLista(enfocar);
        }

        void LlenarSelector(bool conservar, int? idTienda, bool eraTodas)
        {
            // Without a store column the panel is hidden and the method returns before touching
            // _tiendas, the combo or _selectorLeido.
            pnlTienda.Visible = _conTienda;
            if (!_conTienda) return;

            // Las opciones «todas» y «sin tienda» se añaden abajo con su cuenta de meseros.
            var lista = MesasTiendaService.TiendasParaSelector(MesasTiendaService.Catalogo.CatalogoMeseros);
            // Service-supplied «todas» and «sin tienda» entries are dropped so they are not
            // duplicated by the counted versions added below.
            lista.RemoveAll(t => t.EsSinTienda || t.EsTodas);

            int sinTienda = ContarSinTienda();
            int enTodas = ContarEnTodas();
            bool restringido = FranquiciaReportGuard.AlcanceTiendas().Restringido;
            // Each synthetic option is added only when it would list at least one waiter and the
            // franchise scope is not restricted. Example: 1234 waiters in all stores gives the
            // label "(Todas las tiendas · 1,234)", since invariant N0 uses a comma separator.
            if (enTodas > 0 && !restringido)
            {
                lista.Add(new MesasTiendaService.OpcionTienda(null,
                    "(Todas las tiendas · " + enTodas.ToString("N0",
                        System.Globalization.CultureInfo.InvariantCulture) + ")", true, true));
            }
            if (sinTienda > 0 && !restringido)
            {
                lista.Add(new MesasTiendaService.OpcionTienda(null,
                    "(Sin tienda asignada · " + sinTienda.ToString("N0",
                        System.Globalization.CultureInfo.InvariantCulture) + ")", true, false));
            }

            _cargando = true;
            try
            {
                _tiendas.Clear();
                _tiendas.AddRange(lista);
                cboTienda.Properties.Items.Clear();
                foreach (var t in _tiendas) cboTienda.Properties.Items.Add(t);
                // Matching on IdTienda alone would confuse the two null-id options: a previous
                // «sin tienda» choice (null, EsTodas false) must not select «todas» (null, true).
                // If the old option is gone, -1 falls back to IndiceInicial.
                int i = conservar
                    ? _tiendas.FindIndex(t => t.IdTienda == idTienda && t.EsTodas == eraTodas)
                    : -1;
                cboTienda.SelectedIndex = i >= 0 ? i : MesasTiendaService.IndiceInicial(_tiendas);
                // Reached only once the combo is filled; an exception earlier leaves it unchanged
                // here and Recargar's catch sets it false.
                _selectorLeido = true;
            }
            finally
            {
                _cargando = false;
            }
        }

        /// <summary>
        /// ¿Cuántos meseros (no virtuales ni de todas las tiendas) están sin tienda asignada?
        /// </summary>
        int ContarSinTienda()
        {
            int n = 0;
            foreach (DataRow r in _todos.Rows)
            {
                // Virtual and all-store rows are skipped first; a remaining row counts when
                // IdTienda is null, zero or negative. Example: rows with IdTienda null, 0 and 5
                // plus an EnTodas row with null give 2.
                if (EsVirtual(r) || EnTodas(r)) continue;
                int? id = TiendaDe(r);
                if (!id.HasValue || id.Value <= 0) n++;
            }
            return n;
        }

        /// <summary>
        /// ¿Cuántos meseros (no virtuales) están disponibles «en todas las tiendas»?
        /// </summary>
        int ContarEnTodas()
        {
            int n = 0;
            foreach (DataRow r in _todos.Rows)
            {
                // A virtual row never counts here, even if it is also marked EnTodas.
                if (!EsVirtual(r) && EnTodas(r)) n++;
            }
            return n;
        }

        MesasTiendaService.OpcionTienda TiendaElegida()
        {
            // Null when nothing is selected, e.g. when the franchise scope leaves the combo empty;
            // Pie has its own message for that case.
            return cboTienda.SelectedItem as MesasTiendaService.OpcionTienda;
        }

        private void cboTienda_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Ignores the index changes caused by LlenarSelector's own refill.
            if (_cargando) return;
            MostrarLista(null);
        }

        void MostrarLista(int? enfocar)
        {
            var tienda = TiendaElegida();
            var listado = new List<DataRow>();
            // Rows are copied into a list for the filter helper, which reads each row through the
            // TiendaDe, EsVirtual and EnTodas delegates. Without a store column every row is
            // shown; with one, the filter runs only when the selector was read and has a choice,
            // otherwise the list is empty.
            foreach (DataRow r in _todos.Rows) listado.Add(r);
            // El filtro vive en MeserosPorTienda, fuera de esta clase.
            var visibles = !_conTienda
                ? listado
                : _selectorLeido && tienda != null
                    ? MeserosPorTienda.DelCatalogo(listado, TiendaDe, EsVirtual, EnTodas,
                        tienda.IdTienda, tienda.EsTodas, baseTieneColumna: true)
                    // Si el selector no se pudo leer la lista se queda sin enseñar nada.
                    : new List<DataRow>();

            // Clone copies only the schema and ImportRow copies each visible row, so the grid
            // never holds rows of _todos.
            var copia = _todos.Clone();
            foreach (var r in visibles) copia.ImportRow(r);

            gridMeseros.DataSource = copia;
            // Columns are generated only when the view lacks IdMesero, typically on the first
            // bind; an empty table from a failed read has no IdMesero, so nothing is generated.
            if (copia.Columns.Contains("IdMesero") && viewMeseros.Columns["IdMesero"] == null)
                viewMeseros.PopulateColumns();
            // Id, store and flag columns stay in the data for focusing, filtering and Enfocar, but
            // are hidden from view.
            var colId = viewMeseros.Columns["IdMesero"];
            if (colId != null) colId.Visible = false;
            var colTienda = viewMeseros.Columns["IdTienda"];
            if (colTienda != null) colTienda.Visible = false;
            var colVirtual = viewMeseros.Columns["EsVirtual"];
            if (colVirtual != null) colVirtual.Visible = false;
            var colTodas = viewMeseros.Columns["EnTodas"];
            if (colTodas != null) colTodas.Visible = false;

            // El Usuario es la cuenta con que se entra.
            var colUsuario = viewMeseros.Columns["Usuario"];
            if (colUsuario != null) colUsuario.Caption = "Usuario (entra con)";
            var colCodigo = viewMeseros.Columns["Codigo"];
            // Codigo is shown only when the service reported that waiters have no users to show
            // instead.
            if (colCodigo != null) colCodigo.Visible = !_conUsuarios;

            // Focusing happens after binding so row handles refer to the new copy; if the id is
            // not in the visible rows, focus is left as it is.
            if (enfocar.HasValue) Enfocar(enfocar.Value);
            // Los virtuales (kiosko y plataformas) se cuentan para avisarlo en el pie.
            int virtuales = 0;
            foreach (var r in visibles) if (EsVirtual(r)) virtuales++;

            // New is disabled only when stores exist but none is selected; Edit and Delete need at
            // least one visible row.
            btnNuevo.Enabled = !_conTienda || tienda != null;
            btnEditar.Enabled = btnBorrar.Enabled = copia.Rows.Count > 0;
            lblPie.Text = Pie(tienda, copia.Rows.Count, virtuales);
        }

        /// <summary>
        /// DBNull maps to null; Convert.ToInt32 accepts other numeric column types the query may
        /// return.
        /// </summary>
        static int? TiendaDe(DataRow r)
            => r["IdTienda"] != DBNull.Value
                ? Convert.ToInt32(r["IdTienda"], System.Globalization.CultureInfo.InvariantCulture)
                : (int?)null;

        /// <summary>
        /// Only the value 1 marks a virtual row; null or any other number does not.
        /// </summary>
        static bool EsVirtual(DataRow r)
            => r["EsVirtual"] != DBNull.Value
               && Convert.ToInt32(r["EsVirtual"], System.Globalization.CultureInfo.InvariantCulture) == 1;

        /// <summary>
        /// ¿Está disponible en todas las tiendas? Si la consulta no trae la columna, no.
        /// </summary>
        static bool EnTodas(DataRow r)
            => r.Table.Columns.Contains("EnTodas")
               && r["EnTodas"] != DBNull.Value
               && Convert.ToInt32(r["EnTodas"], System.Globalization.CultureInfo.InvariantCulture) == 1;

        /// <summary>
        /// Linear scan over visible row handles 0 to RowCount-1; the first matching IdMesero gets
        /// focus and the scan stops.
        /// </summary>
        void Enfocar(int idMesero)
        {
            for (int i = 0; i < viewMeseros.RowCount; i++)
            {
                var v = viewMeseros.GetRowCellValue(i, "IdMesero");
                if (v != null && v != DBNull.Value
                    && Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture) == idMesero)
                {
                    viewMeseros.FocusedRowHandle = i;
                    return;
                }
            }
        }

        private void viewMeseros_DoubleClick(object sender, EventArgs e) => EditarSeleccionado();

        /// <summary>
        /// The checks run in order: no store column, unread selector, no selection, «todas», «sin
        /// tienda», then a real store. Example: store «Centro» with one row gives "«Centro»: 1
        /// mesero. Un mesero nuevo nace…". The virtual-waiter notice is added only for a real
        /// store.
        /// </summary>
        string Pie(MesasTiendaService.OpcionTienda tienda, int filas, int virtuales)
        {
            string pie;
            if (!_conTienda)
            {
                pie = filas == 0
                    ? "No hay meseros. «Nuevo» da de alta el primero."
                    : Conteo(filas) + ".";
            }
            else if (!_selectorLeido)
            {
                pie = "No se pudieron leer las tiendas, así que no se enseña ningún mesero: cierre el catálogo y vuelva a abrirlo.";
            }
            else if (tienda == null)
            {
                pie = "El candado de franquicia de su usuario no deja ver ninguna tienda.";
            }
            else if (tienda.EsTodas)
            {
                pie = filas == 0
                    ? "Ya no quedan meseros disponibles en cualquier tienda."
                    : Conteo(filas) + " disponibles en cualquier tienda: salen en la lista de"
                      + " meseros de todas las cajas. La casilla se quita con «Editar».";
            }
            else if (tienda.EsSinTienda)
            {
                pie = filas == 0
                    ? "Ya no quedan meseros sin tienda asignada."
                    : Conteo(filas) + " sin tienda asignada: no salen en ningún selector. Se abre con"
                      + " «Editar» y se elige su tienda (el que no tiene usuario lo recibe ahí mismo).";
            }
            else
            {
                pie = filas == 0
                    ? "«" + tienda.Nombre + "» no tiene meseros. «Nuevo» da de alta uno; su tienda se elige en la ficha."
                    : $"«{tienda.Nombre}»: {Conteo(filas)}. Un mesero nuevo nace en la tienda que se elija en su ficha.";

                if (virtuales > 0)
                    pie += " El mesero del kiosko y el de plataformas salen en todas las tiendas.";
            }

            // The note goes first, separated by two spaces, and is cleared so later refreshes do
            // not repeat it.
            if (_nota.Length > 0) { pie = _nota + "  " + pie; _nota = ""; }
            return pie;
        }

        /// <summary>
        /// Conteo(1) gives "1 mesero"; Conteo(1500) gives "1,500 meseros".
        /// </summary>
        static string Conteo(int n)
            => n == 1 ? "1 mesero" : n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " meseros";

        // «Sin usuario» en rojo; el resto de la fila, sin tocar.
        private void viewMeseros_RowCellStyle(object sender, RowCellStyleEventArgs e)
        {
            // Only the Usuario column is styled, by an ordinal prefix match on "(sin usuario"; a
            // null value becomes an empty string and is left uncoloured.
            if (e.Column.FieldName != "Usuario") return;
            if ((Convert.ToString(e.CellValue) ?? "").StartsWith("(sin usuario", StringComparison.Ordinal))
                e.Appearance.ForeColor = Diseno.Paleta.Rojo;
        }

        private void btnNuevo_Click(object sender, EventArgs e) => Editar(null);
        private void btnEditar_Click(object sender, EventArgs e) => EditarSeleccionado();
        private void btnBorrar_Click(object sender, EventArgs e) => EliminarSeleccionado();
        private void btnCerrar_Click(object sender, EventArgs e) => Close();

        private void btnUsuarios_Click(object sender, EventArgs e)
        {
            // The list is reread whatever the dialog returns, keeping the waiter that was focused
            // before.
            using (FrmMeserosUsuarios f = new FrmMeserosUsuarios())
                f.ShowDialog(this);
            Recargar(IdSeleccionado());
        }

        private void btnPermisos_Click(object sender, EventArgs e)
        {
            var id = IdSeleccionado();
            // With no focused waiter the permissions window still opens, with no user and no
            // module.
            if (!id.HasValue)
            {
                FrmUsuariosPermisos.Abrir(this, null, null);
                return;
            }

            int? idUsuario;
            try
            {
                // A failed lookup is logged and shown, and the permissions window is not opened.
                idUsuario = MeserosService.ObtenerIdUsuario(id.Value);
            }
            catch (Exception ex)
            {
                AppLogger.Error("[MeserosFrm] usuario del mesero", ex);
                XtraMessageBox.Show(this, "No se pudo leer el usuario del mesero: " + ex.Message,
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // Example: a user id of 0 or null yields the message; 12 yields null and the window
            // opens on that user with module "RESTAURANTE".
            string motivo = MotivoSinUsuario(idUsuario);
            if (motivo != null)
            {
                XtraMessageBox.Show(this, motivo, Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            FrmUsuariosPermisos.Abrir(this, idUsuario, "RESTAURANTE");
        }

        /// <summary>
        /// Devuelve el motivo por el que no se pueden abrir los permisos de un mesero sin
        /// usuario del sistema (null si lo tiene).
        /// </summary>
        internal static string MotivoSinUsuario(int? idUsuario)
        {
            // Zero and negative ids count as "no user", the same as null.
            if (!idUsuario.HasValue || idUsuario.Value <= 0)
                return "Este mesero no tiene un usuario del sistema. Los permisos se asignan a"
                       + " usuarios: debe editarse el mesero para crearle uno.";
            return null;
        }

        /// <summary>El IdMesero de la fila enfocada de la cuadrícula, o null si no hay.</summary>
        int? IdSeleccionado()
        {
            int fila = viewMeseros.FocusedRowHandle;
            // A negative handle means no data row is focused, e.g. an empty grid.
            if (fila < 0) return null;
            var v = viewMeseros.GetRowCellValue(fila, "IdMesero");
            return v != null && v != DBNull.Value
                ? Convert.ToInt32(v, System.Globalization.CultureInfo.InvariantCulture)
                : (int?)null;
        }

        void EditarSeleccionado()
        {
            var id = IdSeleccionado();
            if (id.HasValue) Editar(id.Value);
        }

        void Editar(int? id)
        {
            // Cancelling the editor returns without a reload; only OK continues.
            using (var f = new FrmEditarMesero(id))
                if (f.ShowDialog(this) != DialogResult.OK) return;

            // Si el mesero editado quedó en otra tienda de la que está arriba, se avisa en el
            // pie, que si no parecería que no se guardó.
            if (_conTienda && id.HasValue)
            {
                // Only existing waiters are checked; a new one (id null) skips the store check.
                // Example: the selector shows store 2 and the saved waiter is in store 5, so the
                // note names store 5; it also fires when «todas» or «sin tienda» is chosen,
                // because their null IdTienda differs from any store id.
                int idMesero = id.Value;
                try
                {
                    var enUna = MeserosService.LeerTiendaDeMesero(idMesero);
                    var han = TiendaElegida();
                    bool otraDondeEstaba = enUna.HasValue
                        && (han == null || han.IdTienda != enUna.Value);
                    if (otraDondeEstaba)
                        _nota = "El mesero quedó en «" + NombreTienda(enUna.Value) + "»: elija esa tienda arriba para verlo.";
                }
                catch (Exception ex)
                {
                    // Sin la tienda solo se pierde el aviso.
                    AppLogger.Debug("[MeserosFrm] tienda del mesero: " + ex.Message);
                }
            }

            // Reloads and tries to refocus the edited waiter, which is not found if it now belongs
            // to another store.
            Recargar(id);
        }

        /// <summary>
        /// Prefers the name in the loaded options, then asks the service; an empty result gives
        /// "Tienda 7" for id 7.
        /// </summary>
        string NombreTienda(int idTienda)
        {
            foreach (var t in _tiendas)
            {
                if (t.IdTienda == idTienda) return t.Nombre;
            }

            string nombre = MesasTiendaService.NombreTienda(idTienda);
            return nombre.Length > 0 ? nombre : "Tienda " + idTienda.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }

        void EliminarSeleccionado()
        {
            int fila = viewMeseros.FocusedRowHandle;
            if (fila < 0) return;
            var id = IdSeleccionado();
            if (!id.HasValue) return;
            // The name is read while the focused row is known, for the confirmation text.
            string nombre = (viewMeseros.GetRowCellValue(fila, "Nombre") ?? "").ToString();

            // The permission check comes after a row is chosen and before the confirmation
            // question.
            if (!RoleGuard.RequirePermission(this, "FUNC_REST_MESEROS")) return;

            if (XtraMessageBox.Show("¿Dar de baja al mesero '" + nombre + "'?\n\nSi tiene usuario, se le quita la marca de mesero: el usuario sigue existiendo.",
                "Confirmar", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            try
            {
                // The list is reloaded only after a successful removal; a failure just shows the
                // message and leaves the grid as it was.
                MeserosService.DarDeBaja(id.Value);
                Recargar(id.Value);
            }
            catch (Exception ex)
            {
                XtraMessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout: the store panel and button bar docked at the top, the footer at the
        /// bottom, and the grid filling the rest. Because WinForms docks the last-added control
        /// first, pnlTienda is added last so it sits topmost and the grid, added first, takes the
        /// remaining space. The grid is read-only with single selection, and Esc closes the form
        /// through CancelButton.
        /// </summary>
        void InitializeComponent()
        {
            pnlTienda = new FlowLayoutPanel();
            lblTienda = new LabelControl();
            cboTienda = new ComboBoxEdit();
            pnlBarra = new FlowLayoutPanel();
            btnNuevo = new SimpleButton();
            btnEditar = new SimpleButton();
            btnBorrar = new SimpleButton();
            btnUsuarios = new SimpleButton();
            btnPermisos = new SimpleButton();
            btnCerrar = new SimpleButton();
            gridMeseros = new DevExpress.XtraGrid.GridControl();
            viewMeseros = new GridView();
            lblPie = new LabelControl();
            ((System.ComponentModel.ISupportInitialize)cboTienda.Properties).BeginInit();
            ((System.ComponentModel.ISupportInitialize)gridMeseros).BeginInit();
            ((System.ComponentModel.ISupportInitialize)viewMeseros).BeginInit();
            pnlTienda.SuspendLayout();
            pnlBarra.SuspendLayout();
            SuspendLayout();

            // pnlTienda
            pnlTienda.AutoSize = true;
            pnlTienda.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pnlTienda.Controls.Add(lblTienda);
            pnlTienda.Controls.Add(cboTienda);
            pnlTienda.Dock = DockStyle.Top;
            pnlTienda.Location = new Point(0, 0);
            pnlTienda.Name = "pnlTienda";
            pnlTienda.Padding = new Padding(6, 6, 6, 0);
            pnlTienda.Size = new Size(700, 35);
            pnlTienda.TabIndex = 0;
            pnlTienda.WrapContents = false;

            // lblTienda
            lblTienda.Location = new Point(9, 14);
            lblTienda.Margin = new Padding(3, 8, 3, 3);
            lblTienda.Name = "lblTienda";
            lblTienda.Size = new Size(38, 13);
            lblTienda.TabIndex = 0;
            lblTienda.Text = "Tienda:";

            // cboTienda
            cboTienda.Location = new Point(53, 11);
            cboTienda.Margin = new Padding(3, 5, 3, 4);
            cboTienda.Name = "cboTienda";
            cboTienda.Properties.Buttons.AddRange(new DevExpress.XtraEditors.Controls.EditorButton[]
            {
                new DevExpress.XtraEditors.Controls.EditorButton(DevExpress.XtraEditors.Controls.ButtonPredefines.Combo)
            });
            cboTienda.Properties.TextEditStyle = DevExpress.XtraEditors.Controls.TextEditStyles.DisableTextEditor;
            cboTienda.Size = new Size(280, 20);
            cboTienda.TabIndex = 1;
            cboTienda.SelectedIndexChanged += cboTienda_SelectedIndexChanged;

            // pnlBarra
            pnlBarra.AutoSize = true;
            pnlBarra.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            pnlBarra.Controls.Add(btnNuevo);
            pnlBarra.Controls.Add(btnEditar);
            pnlBarra.Controls.Add(btnBorrar);
            pnlBarra.Controls.Add(btnUsuarios);
            pnlBarra.Controls.Add(btnPermisos);
            pnlBarra.Controls.Add(btnCerrar);
            pnlBarra.Dock = DockStyle.Top;
            pnlBarra.Location = new Point(0, 35);
            pnlBarra.Name = "pnlBarra";
            pnlBarra.Padding = new Padding(6, 2, 6, 2);
            pnlBarra.Size = new Size(700, 42);
            pnlBarra.TabIndex = 1;

            // btnNuevo
            btnNuevo.Location = new Point(9, 5);
            btnNuevo.Name = "btnNuevo";
            btnNuevo.Size = new Size(90, 32);
            btnNuevo.TabIndex = 0;
            btnNuevo.Text = "Nuevo";
            btnNuevo.Click += btnNuevo_Click;

            // btnEditar
            btnEditar.Location = new Point(105, 5);
            btnEditar.Name = "btnEditar";
            btnEditar.Size = new Size(90, 32);
            btnEditar.TabIndex = 1;
            btnEditar.Text = "Editar";
            btnEditar.Click += btnEditar_Click;

            // btnBorrar
            btnBorrar.Location = new Point(201, 5);
            btnBorrar.Name = "btnBorrar";
            btnBorrar.Size = new Size(90, 32);
            btnBorrar.TabIndex = 2;
            btnBorrar.Text = "Borrar";
            btnBorrar.Click += btnBorrar_Click;

            // btnUsuarios
            btnUsuarios.Location = new Point(297, 5);
            btnUsuarios.Name = "btnUsuarios";
            btnUsuarios.Size = new Size(132, 32);
            btnUsuarios.TabIndex = 3;
            btnUsuarios.Text = "Desde Usuarios…";
            btnUsuarios.Click += btnUsuarios_Click;

            // btnPermisos
            btnPermisos.Location = new Point(435, 5);
            btnPermisos.Name = "btnPermisos";
            btnPermisos.Size = new Size(100, 32);
            btnPermisos.TabIndex = 4;
            btnPermisos.Text = "Permisos…";
            btnPermisos.Click += btnPermisos_Click;

            // btnCerrar
            btnCerrar.DialogResult = DialogResult.Cancel;
            btnCerrar.Location = new Point(541, 5);
            btnCerrar.Name = "btnCerrar";
            btnCerrar.Size = new Size(90, 32);
            btnCerrar.TabIndex = 5;
            btnCerrar.Text = "Cerrar";
            btnCerrar.Click += btnCerrar_Click;

            // gridMeseros
            gridMeseros.Dock = DockStyle.Fill;
            gridMeseros.Location = new Point(0, 77);
            gridMeseros.MainView = viewMeseros;
            gridMeseros.Name = "gridMeseros";
            gridMeseros.Size = new Size(700, 321);
            gridMeseros.TabIndex = 2;
            gridMeseros.ViewCollection.AddRange(new DevExpress.XtraGrid.Views.Base.BaseView[] { viewMeseros });

            // viewMeseros
            viewMeseros.GridControl = gridMeseros;
            viewMeseros.Name = "viewMeseros";
            viewMeseros.OptionsBehavior.Editable = false;
            viewMeseros.OptionsSelection.MultiSelect = false;
            viewMeseros.OptionsView.ShowGroupPanel = false;
            viewMeseros.RowCellStyle += viewMeseros_RowCellStyle;
            viewMeseros.DoubleClick += viewMeseros_DoubleClick;

            // lblPie
            lblPie.Appearance.TextOptions.WordWrap = DevExpress.Utils.WordWrap.Wrap;
            lblPie.Appearance.Options.UseTextOptions = true;
            lblPie.AutoSizeMode = LabelAutoSizeMode.Vertical;
            lblPie.Dock = DockStyle.Bottom;
            lblPie.Location = new Point(0, 398);
            lblPie.Name = "lblPie";
            lblPie.Padding = new Padding(12, 6, 12, 8);
            lblPie.Size = new Size(700, 42);
            lblPie.TabIndex = 3;
            lblPie.Text = "Los meseros de la tienda elegida.";

            // MeserosFrm
            CancelButton = btnCerrar;
            ClientSize = new Size(700, 440);
            Controls.Add(gridMeseros);
            Controls.Add(lblPie);
            Controls.Add(pnlBarra);
            Controls.Add(pnlTienda);
            MinimumSize = new Size(520, 360);
            Name = "MeserosFrm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Catálogo de Meseros";
            Load += MeserosFrm_Load;

            ((System.ComponentModel.ISupportInitialize)cboTienda.Properties).EndInit();
            ((System.ComponentModel.ISupportInitialize)gridMeseros).EndInit();
            ((System.ComponentModel.ISupportInitialize)viewMeseros).EndInit();
            pnlTienda.ResumeLayout(false);
            pnlTienda.PerformLayout();
            pnlBarra.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
