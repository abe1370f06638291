/*
 * Manages job positions and the permissions attached to each one, working on one selected position
 * at a time. Load reads the function catalog and then Recargar, which binds the position list to
 * the grid, moves focus and calls Mostrar to fill the right-hand panel. After that, grid focus
 * changes go through ResolverPendientes and Mostrar, except while _sinPreguntar is set during
 * focus changes made by the code itself. Each write action checks FUNC_CFG_ROLES, settles pending
 * changes, calls PuestosService and then reloads through RecargarTrasEscritura. The screen state
 * is shared through _mostrado, _huellaDescripcion and _lecturaFallida.
 */
using System.Linq;
using DevExpress.XtraEditors;
using DevExpress.XtraGrid.Views.Grid;
using IxriZo.Core.Catalogos;
using IxriZo.Helpers;

namespace IxriZo.Security
{
    /// <summary>
    /// Gestión de puestos de trabajo y de los accesos de cada uno.
    ///
    /// Cambiar de puesto —o cerrar la ventana— con cambios sin guardar pregunta; guardar afecta
    /// únicamente al puesto seleccionado.
    /// </summary>
    public partial class FrmPuestos : XtraForm
    {
        /// <summary>La BD declara los puestos que infirió del nombre; el aviso sirve para revisarlos.</summary>
        internal const string ClaveRolesInferidos = "RBAC_ROLES_INFERIDOS";

        /// <summary>La BD se reparó porque nadie conservaba los privilegios de gestión de accesos.</summary>
        internal const string ClaveAdminReparado = "RBAC_ADMIN_REPARADO";

        /// <summary>
        /// Caption used by every message box this form shows.
        /// </summary>
        private const string Titulo = "Puestos y permisos";

        /// <summary>
        /// Schema flags read by Mostrar and BtnEliminar_Click: TieneDescripcion decides whether the
        /// description can be edited, and TieneActivo decides whether positions can be deactivated.
        /// The field is null until the first successful Listar, and each use treats null as false.
        /// </summary>
        private PuestosService.EsquemaPuestos _esquema;
        /// <summary>
        /// Summaries from the last Listar call. PuestoEnFoco maps the grid's IdRol back to an entry
        /// here, and BtnNuevo_Click passes the list to the new-position dialog.
        /// </summary>
        private System.Collections.Generic.List<PuestosService.PuestoResumen> _puestos = new System.Collections.Generic.List<PuestosService.PuestoResumen>();
        /// <summary>
        /// Function catalog, loaded once in Load. Mostrar passes it to the permissions control and,
        /// for the Administrator, uses all of its keys as the selection.
        /// </summary>
        private System.Collections.Generic.IReadOnlyList<Core.Security.PermisosPorArea.Funcion> _funciones = System.Array.Empty<Core.Security.PermisosPorArea.Funcion>();

        /// <summary>Puesto que reflejan hoy el árbol de accesos y la descripción en pantalla.</summary>
        private PuestosService.PuestoResumen _mostrado;

        /// <summary>Huella de la descripción del puesto mostrado, para saber si hay cambios sin guardar.</summary>
        private string _huellaDescripcion = string.Empty;

        /// <summary>
        /// True while the code moves grid focus itself, in Recargar and SeleccionarPuesto. While it
        /// is set, BeforeLeaveRow does not ask about changes and FocusedRowChanged does not call
        /// Mostrar, so the caller must call Mostrar itself afterwards.
        /// </summary>
        private bool _sinPreguntar;

        /// <summary>Falló la lectura de un puesto: la pantalla queda de solo lectura hasta que se recargue la lista.</summary>
        private bool _lecturaFallida;

        public FrmPuestos()
        {
            InitializeComponent();
            // Must run after InitializeComponent, because it sets properties on flpAviso, lblAviso
            // and permisos, which only exist from that point.
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            // Colores suaves (fondo pastel + texto intenso) de la paleta semántica.
            var (fondo, intenso) = ColorSemantico.Suave(ColorSemantico.Alerta);
            flpAviso.BackColor = fondo;
            lblAviso.Appearance.ForeColor = intenso;
            lblAviso.Appearance.Options.UseForeColor = true;

            permisos.ModuloHabilitado = PermisosPantalla.ModuloHabilitado;
        }

        /// <summary>Control de accesos, para pruebas automatizadas.</summary>
        internal PermisosPorAreaControl ControlPermisos => permisos;

        /// <summary>Falso cuando no hay puesto mostrado o el puesto mostrado es el Administrador.</summary>
        internal bool PuedeGuardar => btnGuardar.Enabled;

        // ---------------------------------------------------------------------
        // Carga
        // ---------------------------------------------------------------------

        private void FrmPuestos_Load(object sender, System.EventArgs e)
        {
            // El salto a los permisos de un usuario solo se ofrece a quien configura usuarios.
            btnVerPermisosUsuario.Visible = RoleGuard.HasPermission("FUNC_CFG_USUARIOS");

            // The catalog is loaded before Recargar because Recargar ends in Mostrar, which passes
            // _funciones to permisos.Cargar. Before this load, _funciones is still the empty
            // array.
            try
            {
                _funciones = PuestosService.FuncionesDelCatalogo();
                Recargar();
                MostrarAviso();
            }
            catch (System.Exception ex)
            {
                // Any failure here, whether in the catalog or in the list, leaves the whole form
                // disabled. The window stays open so the error can be shown. MostrarAviso catches
                // its own errors, so it cannot reach this handler.
                AppLogger.Error("[FrmPuestos] carga", ex);
                DeshabilitarTodo();

                XtraMessageBox.Show(this, MensajeDeError(ex), Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Recarga la lista y conserva el puesto en foco.
        /// </summary>
        private void Recargar(int? seleccionar = null)
        {
            var (esquema, puestos) = PuestosService.Listar();
            _esquema = esquema;
            // The list is copied with ToList so that later lookups by id work on a fixed snapshot.
            _puestos = puestos.ToList();

            var tabla = new System.Data.DataTable();
            // IdRol has no grid column. It still has to be in the table, because LocateByValue and
            // GetFocusedRowCellValue find positions by it. The other three names match the
            // FieldName of the grid columns.
            tabla.Columns.Add("IdRol", typeof(int));
            tabla.Columns.Add("Nombre", typeof(string));
            tabla.Columns.Add("Usuarios", typeof(int));
            tabla.Columns.Add("Estado", typeof(string));
            foreach (var p in _puestos)
                tabla.Rows.Add(p.IdRol, p.Nombre, p.Usuarios, p.Activo ? "Activo" : "Inactivo");

            // Changing DataSource and FocusedRowHandle raises BeforeLeaveRow and
            // FocusedRowChanged. Without this flag, a reload would ask about pending changes or
            // run Mostrar while the table is still being bound.
            _sinPreguntar = true;
            try
            {
                gridPuestos.DataSource = tabla;
                // Focus goes, in order, to the requested id, then to the position on screen, then
                // to the first position, then to 0. For example, after a delete, _mostrado is null
                // and no id is passed, so focus lands on the first remaining position.
                var idFoco = seleccionar ?? _mostrado?.IdRol ?? _puestos.FirstOrDefault()?.IdRol ?? 0;
                int fila = viewPuestos.LocateByValue("IdRol", idFoco);
                // An id that is not found, such as 0 with an empty list, falls back to row 0. On
                // an empty table, PuestoEnFoco then finds no int IdRol, and Mostrar shows "Sin
                // puestos".
                viewPuestos.FocusedRowHandle = fila >= 0 ? fila : 0;
            }
            finally
            {
                _sinPreguntar = false;
            }

            // This call is not inside a try block: a read error from Mostrar goes up to Load or
            // RecargarTrasEscritura, which disable the form.
            Mostrar(PuestoEnFoco());
        }

        /// <summary>
        /// Vuelve a leer la lista después de escribir. Si la operación se guardó pero la lectura falla,
        /// se informa sin repetirla. Devuelve falso si la pantalla quedó de solo lectura.
        /// </summary>
        private bool RecargarTrasEscritura(int? idSeleccionar, string hecho)
        {
            // Called only after the write has succeeded, so a failure here does not repeat the
            // write. Instead, the message begins with the caller's text saying what was done.
            // BtnNuevo_Click uses the false result to skip its hint for blank positions, while the
            // other writers ignore it.
            try
            {
                Recargar(idSeleccionar);
                return true;
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("[FrmPuestos] recargar", ex);
                DeshabilitarTodo();

                XtraMessageBox.Show(this,
                    hecho + ", pero no fue posible actualizar la lista. Cierre y vuelva a abrir la ventana.",
                    Titulo, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }
        }

        /// <summary>
        /// Grid and Nuevo stay enabled, so the user can pick another position and retry. A later
        /// successful Mostrar enables the buttons again according to that position.
        /// </summary>
        private void DeshabilitarEdicion()
        {
            btnGuardar.Enabled = btnRenombrar.Enabled = btnActivo.Enabled = btnEliminar.Enabled = false;
            btnVerUsuarios.Enabled = false;
            memoDescripcion.Properties.ReadOnly = true;
            permisos.Enabled = false;
        }

        private void DeshabilitarTodo()
        {
            // Also locks the grid and Nuevo, because the list itself could not be read and its
            // contents cannot be relied on.
            DeshabilitarEdicion();
            btnNuevo.Enabled = false;
            gridPuestos.Enabled = false;
        }

        // ---------------------------------------------------------------------
        // Selección y mostrado
        // ---------------------------------------------------------------------

        private PuestosService.PuestoResumen PuestoEnFoco()
        {
            var valor = viewPuestos.GetFocusedRowCellValue("IdRol");
            // The pattern rejects null, DBNull and any non-int value, so having no row in focus
            // gives null.
            if (!(valor is int id))
                return null;

            // The full summary comes from _puestos rather than from the grid row, because Clave,
            // Descripcion and Activo are not in the table.
            return _puestos.FirstOrDefault(p => p.IdRol == id);
        }

        /// <summary>
        /// Limpia el marco y lo carga para el puesto indicado. Nunca hereda estado del puesto anterior:
        /// cada cambio de selección reinicia las casillas, la descripción y los botones.
        /// </summary>
        private void Mostrar(PuestosService.PuestoResumen p)
        {
            bool hay = p != null;
            // Administrator status is decided by the position's Clave, not by its display name.
            bool admin = hay && Core.Security.ReglasPuestos.EsAdministrador(p.Clave);

            // En el administrador se listan todos los accesos, pero de solo lectura.
            System.Collections.Generic.IEnumerable<string> seleccion = hay ? (admin
                ? _funciones.Select(f => f.Clave)
                : PuestosService.PermisosDe(p.IdRol))
                : System.Array.Empty<string>();

            // Permissions are read above, before any field changes. If PermisosDe throws,
            // _mostrado and the panel still describe the previous position, and the caller then
            // disables editing.
            _mostrado = p;

            lblNombre.Text = hay ? p.Nombre : "Sin puestos";
            lblResumen.Text = hay
                ? $"{(p.Activo ? "Activo" : "Inactivo — no se ofrece al asignar puestos")} · {Usuarios(p.Usuarios)}"
                : string.Empty;

            memoDescripcion.Text = p?.Descripcion ?? string.Empty;
            // Read-only when there is no position, when it is the Administrator, or when the
            // schema has no description (a null schema counts as having none).
            memoDescripcion.Properties.ReadOnly = !hay || admin || !(_esquema?.TieneDescripcion ?? false);
            // The fingerprint is taken from the editor's EditValue after the text is assigned, so
            // HayCambios compares against exactly what the editor now holds.
            _huellaDescripcion = HuellaCaptura.Normalizar(memoDescripcion.EditValue);

            permisos.Enabled = hay;
            if (hay)
                permisos.Cargar(_funciones, seleccion, admin,
                    admin ? "El puesto Administrador tiene acceso total; sus permisos no admiten restricciones." : null);

            // ReglasPuestos returns null when there is no objection, and any other value disables
            // Rename.
            btnRenombrar.Enabled = hay && Core.Security.ReglasPuestos.ProblemaRenombrar(p.Clave) == null;
            btnActivo.Text = hay && !p.Activo ? "Reactivar" : "Desactivar";
            // An inactive position can always be reactivated when the schema supports the flag. An
            // active one can be deactivated only if ProblemaDesactivar has no objection. For
            // example, an inactive position shows "Reactivar" and is enabled whenever TieneActivo
            // is true.
            btnActivo.Enabled = hay && (_esquema?.TieneActivo ?? false) && (!p.Activo ||
                                        Core.Security.ReglasPuestos.ProblemaDesactivar(p.Clave) == null);
            // Only the Administrator and mesero keys are blocked here. Other reasons not to
            // delete, such as assigned users, are checked on click through ProblemaEliminar.
            btnEliminar.Enabled = hay && !admin && !Core.Security.ReglasPuestos.EsMesero(p.Clave);
            btnVerUsuarios.Enabled = hay;
            btnGuardar.Enabled = hay && !admin;
            // Clearing the status here means any message about a save must be written after the
            // reload that follows the save.
            lblEstado.Text = string.Empty;

            // Cleared only after the whole load has succeeded, so a failed read keeps the flag set
            // for the next focus change.
            _lecturaFallida = false;
        }

        /// <summary>
        /// Example: 0 gives "ningún usuario…", 1 gives "un usuario…", and 5 gives "5 usuarios con
        /// este puesto".
        /// </summary>
        private static string Usuarios(int n) => n switch
        {
            0 => "ningún usuario con este puesto",
            1 => "un usuario con este puesto",
            _ => $"{n} usuarios con este puesto"
        };

        /// <summary>¿Hay cambios capturados y todavía sin guardar en el puesto que se está mostrando?</summary>
        private bool HayCambios => _mostrado != null &&
            (permisos.HayCambios || HuellaCaptura.Normalizar(memoDescripcion.EditValue) != _huellaDescripcion);

        // ---------------------------------------------------------------------
        // Cambios pendientes al cambiar de foco
        // ---------------------------------------------------------------------

        /// <summary>
        /// Al salir del puesto abandonado, si tenía cambios se pregunta: sí guarda, no descarta, cancelar
        /// vuelve a la lista.
        /// </summary>
        private bool ResolverPendientes()
        {
            // A true result means the caller may go on. With no changes, nothing is asked.
            if (!HayCambios)
                return true;

            var respuesta = XtraMessageBox.Show(this,
                $"El puesto «{_mostrado.Nombre}» tiene cambios sin guardar. ¿Desea guardarlos?",
                Titulo, System.Windows.Forms.MessageBoxButtons.YesNoCancel, System.Windows.Forms.MessageBoxIcon.Question);

            if (respuesta == System.Windows.Forms.DialogResult.Cancel)
                return false;

            // Yes goes on only if the save succeeded. No goes on without saving, and the next
            // Mostrar overwrites the unsaved edits. Cancel returns false above.
            return respuesta == System.Windows.Forms.DialogResult.Yes ? Guardar() : true;
        }

        private void ViewPuestos_BeforeLeaveRow(object sender, DevExpress.XtraGrid.Views.Base.RowAllowEventArgs e)
        {
            if (_sinPreguntar)
                return;

            // Setting Allow to false keeps focus on the current row, so the grid never shows a
            // different position than the one being edited.
            if (!ResolverPendientes())
                e.Allow = false;
        }

        private void ViewPuestos_FocusedRowChanged(object sender, DevExpress.XtraGrid.Views.Base.FocusedRowChangedEventArgs e)
        {
            if (_sinPreguntar)
                return;

            // If the focused position is the one already shown, nothing is reloaded, which keeps
            // unsaved edits. This skip does not apply when the last read failed.
            var foco = PuestoEnFoco();
            // Tras un error de lectura se vuelve a mostrar aunque sea el mismo puesto.
            if (!_lecturaFallida && foco?.IdRol == _mostrado?.IdRol)
                return;

            try
            {
                Mostrar(foco);
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("[FrmPuestos] mostrar", ex);
                // Setting the flag makes the next focus change reload the position, even if it is
                // the same one, so clicking it again retries the read.
                _lecturaFallida = true;
                DeshabilitarEdicion();

                XtraMessageBox.Show(this, MensajeDeError(ex), Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>Selecciona un puesto por su id. No pregunta por cambios pendientes.</summary>
        internal void SeleccionarPuesto(int idRol)
        {
            _sinPreguntar = true;
            try
            {
                // If the id is not in the list, focus stays where it was. Mostrar still reloads
                // that position, and any unsaved edits are dropped without asking.
                int fila = viewPuestos.LocateByValue("IdRol", idRol);
                if (fila >= 0)
                    viewPuestos.FocusedRowHandle = fila;
            }
            finally
            {
                _sinPreguntar = false;
            }

            Mostrar(PuestoEnFoco());
        }

        /// <summary>Guarda el puesto mostrado. Para pruebas automatizadas: refleja la regla del botón Guardar.</summary>
        internal bool GuardarParaPrueba()
        {
            return Guardar();
        }

        // ---------------------------------------------------------------------
        // Interacción
        // ---------------------------------------------------------------------

        private bool Guardar()
        {
            // Returns false when no position is shown, so ResolverPendientes will not go on after
            // a save that did nothing.
            if (_mostrado == null)
                return false;

            // Permission is checked again at save time, not only when the form opened.
            if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_ROLES"))
                return false;

            PuestosService.ResultadoGuardado r;
            try
            {
                // Sends the description text as typed, together with the plan of changes built by
                // the permissions control.
                r = PuestosService.GuardarPermisos(_mostrado.IdRol, memoDescripcion.Text, permisos.Plan());
            }
            catch (PuestosService.PuestoException ex)
            {
                // A PuestoException is a business rule: its own message is shown as a warning and
                // nothing is logged. Any other exception is logged and turned into a generic
                // message.
                XtraMessageBox.Show(this, ex.Message, Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return false;
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("[FrmPuestos] guardar", ex);
                XtraMessageBox.Show(this, MensajeDeError(ex), Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }

            // Saved state is recorded before the reload. If the reload fails and the form is
            // disabled, closing does not ask again about changes that are already stored.
            permisos.TomarComoGuardado();
            _huellaDescripcion = HuellaCaptura.Normalizar(memoDescripcion.EditValue);

            // Recarga para reflejar los cambios en la lista.
            RecargarTrasEscritura(_mostrado.IdRol, "Los cambios se guardaron");
            // Set after the reload, because Mostrar clears lblEstado. For example, 0 granted, 0
            // removed and an unchanged description give "No había cambios que guardar"; otherwise
            // the system time is shown as HH:mm.
            lblEstado.Text = (r.Concedidos + r.Retirados == 0 && !r.DescripcionCambio)
                ? "No había cambios que guardar."
                : $"Cambios guardados a las {Configuracion.HorarioSistema.Ahora():HH:mm}.";
            return true;
        }

        private static string MensajeDeError(System.Exception ex)
        {
            return MensajesPermisos.DeError(ex, "los puestos");
        }

        private void Permisos_CambiosRealizados(object sender, System.EventArgs e)
        {
            // Any edit in the permissions control removes an earlier "saved" or hint message, so
            // it cannot describe a state that no longer holds.
            lblEstado.Text = string.Empty;
        }

        // -- Puesto ----------------------------------------------------------

        private void BtnGuardar_Click(object sender, System.EventArgs e)
        {
            Guardar();
        }

        private void BtnNuevo_Click(object sender, System.EventArgs e)
        {
            // Permission is checked first, so a user without it is never asked to save pending
            // changes.
            if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_ROLES"))
                return;

            // The reload after creating a position moves focus to the new one and Mostrar replaces
            // the panel, so pending edits have to be settled first.
            if (!ResolverPendientes())
                return;

            using (var dlg = new FrmNuevoPuesto())
            {
                dlg.Preparar(_puestos, PuestosService.Plantillas);
                if (dlg.ShowDialog(this) != System.Windows.Forms.DialogResult.OK)
                    return;

                int id;
                try
                {
                    id = PuestosService.Crear(dlg.NombrePuesto, dlg.DescripcionPuesto, dlg.Origen);
                }
                catch (PuestosService.PuestoException ex)
                {
                    XtraMessageBox.Show(this, ex.Message, Titulo,
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                    return;
                }
                catch (System.Exception ex)
                {
                    AppLogger.Error("[FrmPuestos] crear", ex);
                    XtraMessageBox.Show(this, MensajeDeError(ex), Titulo,
                        System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                    return;
                }

                // The new id is focused. If the reload fails, the form is already disabled and the
                // hint below would have no panel to refer to.
                if (!RecargarTrasEscritura(id, $"El puesto «{dlg.NombrePuesto}» se creó"))
                    return;

                // Un puesto «En blanco» se crea sin permisos: se indica cómo completarlo.
                if (dlg.Origen.Tipo == PuestosService.TipoOrigen.EnBlanco)
                {
                    // The state is read from the reloaded list. Comparing with false means that if
                    // the id is not found, the result is treated as active.
                    bool inactivo = _puestos.FirstOrDefault(p => p.IdRol == id)?.Activo == false;
                    lblEstado.Text = inactivo
                        ? "El puesto se creó sin permisos e inactivo: marque al menos un acceso en " +
                          "«Acceso a módulos y menú», presione Guardar y después Reactivar."
                        : "El puesto se creó sin permisos: marque al menos un acceso en " +
                          "«Acceso a módulos y menú» y presione Guardar.";
                }
            }
        }

        private void BtnRenombrar_Click(object sender, System.EventArgs e)
        {
            if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_ROLES"))
                return;

            if (_mostrado == null || !ResolverPendientes())
                return;

            // The current name is offered as the default text.
            string nuevo = XtraInputBox.Show(this, "Nuevo nombre del puesto:", "Renombrar puesto", _mostrado.Nombre);
            // An empty or whitespace answer, or a trimmed name equal to the stored one, cancels
            // without writing anything.
            if (string.IsNullOrWhiteSpace(nuevo) || nuevo.Trim() == _mostrado.Nombre)
                return;

            // The id is kept before the call, so the reload can focus the renamed position.
            int id = _mostrado.IdRol;
            try
            {
                PuestosService.Renombrar(id, nuevo);
            }
            catch (PuestosService.PuestoException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("[FrmPuestos] renombrar", ex);
                XtraMessageBox.Show(this, MensajeDeError(ex), Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            RecargarTrasEscritura(id, "El puesto se renombró");
        }

        private void BtnActivo_Click(object sender, System.EventArgs e)
        {
            if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_ROLES"))
                return;

            if (_mostrado == null || !ResolverPendientes())
                return;

            // Toggles the current state. Only the deactivation direction asks for confirmation
            // inside CambiarActivo.
            CambiarActivo(!_mostrado.Activo, preguntar: true);
        }

        private void CambiarActivo(bool activar, bool preguntar)
        {
            if (_mostrado == null)
                return;

            // A local copy is needed because the reload replaces _mostrado, while the id and name
            // are still used afterwards.
            var puesto = _mostrado;
            // Reactivating never asks. Deactivating asks unless the caller has already confirmed,
            // as BtnEliminar_Click does.
            if (!activar && preguntar)
            {
                // Example: 0 users adds nothing, 1 user adds the singular sentence, and 4 users
                // gives "Los 4 usuarios que lo tienen…".
                string usuarios = puesto.Usuarios == 0
                    ? string.Empty
                    : puesto.Usuarios == 1
                        ? " El usuario que lo tiene lo conserva, con sus permisos."
                        : $" Los {puesto.Usuarios} usuarios que lo tienen lo conservan, con sus permisos.";

                if (XtraMessageBox.Show(this,
                        $"El puesto «{puesto.Nombre}» dejará de ofrecerse al asignar puestos.{usuarios} ¿Desea desactivarlo?",
                        Titulo, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
                    != System.Windows.Forms.DialogResult.Yes)
                    return;
            }

            try
            {
                PuestosService.CambiarActivo(puesto.IdRol, activar);
            }
            catch (PuestosService.PuestoException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("[FrmPuestos] cambiar activo", ex);
                XtraMessageBox.Show(this, MensajeDeError(ex), Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // Reloading with the same id keeps focus on the position, which now has its new state
            // and button text.
            RecargarTrasEscritura(puesto.IdRol, activar ? "El puesto se reactivó" : "El puesto se desactivó");
        }

        private void BtnEliminar_Click(object sender, System.EventArgs e)
        {
            if (!RoleGuard.RequirePermissionEstricto(this, "FUNC_CFG_ROLES"))
                return;

            if (_mostrado == null || !ResolverPendientes())
                return;

            var puesto = _mostrado;

            // ProblemaEliminar receives the key and the user count. A null result means deletion
            // is allowed.
            string problema = Core.Security.ReglasPuestos.ProblemaEliminar(puesto.Clave, puesto.Usuarios);
            if (problema != null)
            {
                // Con usuarios no se puede eliminar: se ofrece cambiar el puesto a Inactivo.
                if (puesto.Usuarios > 0 && puesto.Activo && (_esquema?.TieneActivo ?? false)
                    && Core.Security.ReglasPuestos.ProblemaDesactivar(puesto.Clave) == null)
                {
                    // Deactivating is offered instead only when the position has users, is active,
                    // the schema supports the flag and deactivation is allowed. The user's Yes
                    // here counts as the confirmation, so CambiarActivo does not ask again.
                    if (XtraMessageBox.Show(this, problema + " ¿Desea desactivarlo?", Titulo,
                            System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Question)
                        == System.Windows.Forms.DialogResult.Yes)
                        CambiarActivo(false, preguntar: false);
                    return;
                }

                // Any other objection is only reported for information.
                XtraMessageBox.Show(this, problema, Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            if (XtraMessageBox.Show(this,
                    $"¿Desea eliminar el puesto «{puesto.Nombre}»? Esta acción no se puede deshacer.",
                    Titulo, System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning)
                != System.Windows.Forms.DialogResult.Yes)
                return;

            try
            {
                PuestosService.Eliminar(puesto.IdRol);
            }
            catch (PuestosService.PuestoException ex)
            {
                XtraMessageBox.Show(this, ex.Message, Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("[FrmPuestos] eliminar", ex);
                XtraMessageBox.Show(this, MensajeDeError(ex), Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            // _mostrado is cleared before the reload so that Recargar's fallback does not look for
            // the deleted id and focuses the first position instead. The local copy keeps the name
            // for the message.
            _mostrado = null;
            RecargarTrasEscritura(null, $"El puesto «{puesto.Nombre}» se eliminó");
        }

        private void BtnVerUsuarios_Click(object sender, System.EventArgs e)
        {
            if (_mostrado == null)
                return;

            try
            {
                // Users are read before the dialog is created, so a read failure shows an error
                // instead of an empty dialog.
                var usuarios = PuestosService.UsuariosDe(_mostrado.IdRol);
                using (var dlg = new FrmUsuariosDePuesto())
                {
                    dlg.Mostrar(_mostrado.Nombre, usuarios);
                    dlg.ShowDialog(this);
                }
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("[FrmPuestos] ver usuarios", ex);
                XtraMessageBox.Show(this, MensajeDeError(ex), Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Salto a la sección de permisos de los usuarios.
        /// </summary>
        private void BtnVerPermisosUsuario_Click(object sender, System.EventArgs e)
        {
            try
            {
                // Opens the user-permissions screen from here. This does not check for pending
                // changes, because this form stays open.
                FrmUsuariosPermisos.Abrir(this);
            }
            catch (System.Exception ex)
            {
                AppLogger.Error("[FrmPuestos] ver permisos de un usuario", ex);
                XtraMessageBox.Show(this, MensajeDeError(ex), Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        private void BtnCerrar_Click(object sender, System.EventArgs e)
        {
            // Close raises FormClosing with UserClosing, so the pending-changes question applies
            // here too.
            Close();
        }

        /// <summary>
        /// Only closings started by the user ask about changes. Other reasons, such as an
        /// application exit, close without asking.
        /// </summary>
        private void FrmPuestos_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // Cerrar la ventana con cambios sin guardar también pregunta.
            if (e.CloseReason == System.Windows.Forms.CloseReason.UserClosing && !ResolverPendientes())
                e.Cancel = true;
        }

        // ---------------------------------------------------------------------
        // Aviso de puestos declarados con permisos deducidos
        // ---------------------------------------------------------------------

        /// <summary>
        /// Muestra el aviso si la BD se migró y declaró puestos que infirió del nombre, o si reparó al
        /// puesto Administrador porque se había quedado sin privilegios de gestión de accesos.
        /// </summary>
        private void MostrarAviso()
        {
            try
            {
                var cfg = new Configuracion.ConfigService();
                // A missing key is treated like an empty value, and trimming makes whitespace-only
                // values count as empty.
                var inferidos = (cfg.Get(ClaveRolesInferidos) ?? string.Empty).Trim();
                var reparado = (cfg.Get(ClaveAdminReparado) ?? string.Empty).Trim();

                var partes = new System.Collections.Generic.List<string>();
                // The value of the first key is inserted into the sentence as it is stored.
                if (inferidos.Length > 0)
                    partes.Add("Al actualizar el sistema, estos puestos recibieron permisos deducidos de su nombre " +
                        "porque no estaban configurados: " + inferidos + ". Conviene revisarlos.");

                if (reparado.Length > 0)
                    // El aviso de reparación viene ya como frase completa en la configuración y no se compone.
                    partes.Add(reparado);

                // The two messages are joined with two spaces. The panel is shown only when at
                // least one of them has text.
                lblAviso.Text = string.Join("  ", partes);
                flpAviso.Visible = partes.Count > 0;
            }
            catch (System.Exception ex)
            {
                // Failures are logged only at debug level and leave the panel as it was; it is
                // hidden in the designer. They never block loading the form.
                AppLogger.Debug("[FrmPuestos] aviso: " + ex.Message);
            }
        }

        private void BtnAvisoRevisado_Click(object sender, System.EventArgs e)
        {
            try
            {
                var cfg = new Configuracion.ConfigService();
                // Both keys are cleared globally. The panel is hidden only after both writes
                // succeed. If one fails, a warning is shown and the panel stays visible.
                cfg.SetGlobal(ClaveRolesInferidos, string.Empty);
                cfg.SetGlobal(ClaveAdminReparado, string.Empty);
                flpAviso.Visible = false;
            }
            catch (System.Exception ex)
            {
                AppLogger.Warn("[FrmPuestos] descartar aviso", ex);
                XtraMessageBox.Show(this, "No fue posible registrar el aviso como revisado.", Titulo,
                    System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
            }
        }
    }
}
