using System;
using System.Collections.Generic;
using System.Data;
using System.Reflection;
using DevExpress.XtraBars.Navigation;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Diagnostico;
using IxriZo.Helpers;
using IxriZo.Properties;
using IxriZo.Security;
using Form = System.Windows.Forms.Form;

namespace IxriZo.Shell
{
    /// <summary>
    /// Ventana base de los módulos operativos (Tesorería, Contabilidad, Cobros, Mantenimiento).
    ///
    /// Aquí NUNCA se abre una segunda ventana: cada opción del menú se carga dentro del área de
    /// contenido y la que estaba abierta se cierra sola.
    ///
    /// El menú y los permisos salen de dbo.VistasPersonalizadas (renglones cuyo modulo es el
    /// GrupoMenu del módulo; el formulario_consulta es el nombre del formulario dentro de
    /// NamespaceFormularios). Cada subclase declara su GrupoMenu, su TituloModulo y su sonda;
    /// aquí solo se pinta, se verifican los permisos y se abre el ítem elegido.
    /// </summary>
    public abstract partial class ModuloShellForm : XtraForm
    {
        private Form _abierta;
        private bool _cerrandoDesdeElModulo;

        // Último estado del acordeón elegido por el usuario; se toma del control al cargar la
        // ventana y se vuelve a aplicar cuando se desmonta un formulario.
        private AccordionControlState _estadoAcordeon = AccordionControlState.Minimized;

        // Guardia contra la restauración encadenada: cerrar un ElementPanel recalcula los
        // tamaños del acordeón y eso vuelve a mandar StateChanged.
        private bool _acordeonReacomodando;

        /// <summary>"Venta Rápida", "Compras", "Inventario", "Cobros", "Tesorería"…</summary>
        protected abstract string TituloModulo { get; }

        /// <summary>
        /// Valor de la columna modulo de dbo.VistasPersonalizadas cuyos renglones forman el menú.
        /// Se lee por parámetro y no concatenado a la consulta.
        /// </summary>
        protected abstract string GrupoMenu { get; }

        /// <summary>Namespace de los .cs de cada módulo (p. ej. IxriZo.ModulosOperativos.Tesoreria).</summary>
        protected abstract string NamespaceFormularios { get; }

        /// <summary>
        /// Número de la migración con la que este módulo se creó (p. ej. "1.9.87"). Se muestra
        /// cuando el menú sale vacío.
        /// </summary>
        protected abstract string VersionMigracion { get; }

        /// <summary>
        /// Sonda de esquema de cada módulo (tablas mínimas específicas). Se consulta antes de abrir
        /// un formulario del módulo.
        /// </summary>
        private protected abstract ResultadoSonda SondearEsquema();

        /// <summary>
        /// Ancho fijo del acordeón de menú. Se aplica después de InitializeComponent.
        /// </summary>
        protected virtual int AnchoAcordeon { get { return 240; } }

        /// <summary>
        /// <c>true</c> hace que ese permiso se verifique con RoleGuard.RequirePermissionEstricto;
        /// <c>false</c> (por omisión) con RoleGuard.RequirePermission.
        /// </summary>
        protected virtual bool GateEstricto(string permiso) { return false; }

        /// <summary>
        /// Aviso que se muestra debajo del título. <c>null</c> o vacío oculta la franja.
        /// </summary>
        protected virtual string AvisoDelModulo() { return null; }

        protected ModuloShellForm()
        {
            InitializeComponent();
            ConfigurarUi();
        }

        private void ConfigurarUi()
        {
            _acordeon.Width = AnchoAcordeon;
            AparienciaEncabezado();

            Load += delegate
            {
                Cajas.TituloCaja.Mantener(this, () => TituloModulo);
                _titulo.Text = TituloModulo;
                MostrarLogo();
                ConstruirMenu();
                RefrescarAviso();
                EngancharEstadoAcordeon();
            };
            FormClosing += delegate(object _, System.Windows.Forms.FormClosingEventArgs e)
            {
                // La ventana solo se cierra si se pudo desmontar el formulario de encima.
                if (!e.Cancel && !CerrarAbierta()) e.Cancel = true;
            };
            FormClosed += delegate { CerrarAbierta(); };
        }

        private void AparienciaEncabezado()
        {
            _titulo.Appearance.Font = new System.Drawing.Font("Segoe UI", 15F, System.Drawing.FontStyle.Bold);
            _titulo.Appearance.ForeColor = System.Drawing.Color.FromArgb(27, 62, 117);
            _titulo.Appearance.Options.UseFont = true;
            _titulo.Appearance.Options.UseForeColor = true;

            // Aviso en rojo debajo del título. No cambia (y por tanto se mantiene visible)
            // mientras haya una ventana de módulo abierta.
            _aviso.Appearance.Font = new System.Drawing.Font("Segoe UI", 8.5F, System.Drawing.FontStyle.Bold);
            _aviso.Appearance.ForeColor = System.Drawing.Color.FromArgb(190, 60, 30);
            _aviso.Appearance.Options.UseFont = true;
            _aviso.Appearance.Options.UseForeColor = true;
        }

        private void _btnCerrar_Click(object sender, EventArgs e) { Close(); }

        private void _btnConfiguracion_Click(object sender, EventArgs e)
        {
            if (!RoleGuard.RequirePermission(this, "FUNC_CFG_SISTEMA", "Configuración de sistema")) return;
            try
            {
                // Se abre como diálogo de esta ventana para que no quede encimada a un formulario
                // del módulo.
                using (var dlg = new FrmConfigurarSistema())
                    dlg.ShowDialog(this);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar(GetType().Name + ".Configuracion", ex);
                XtraMessageBox.Show(this, ex.Message, "Configuración", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            // The notice is refreshed even if configuration failed, because the dialog may have
            // changed its source first.
            RefrescarAviso();
        }

        private void RefrescarAviso()
        {
            string aviso;
            try { aviso = AvisoDelModulo(); }
            catch (Exception ex) { AppLogger.Debug($"[{GetType().Name}] aviso: {ex.Message}"); aviso = null; }

            // Text that is only whitespace hides the strip; the header grows from 56 to 78 pixels
            // only when there is a notice.
            bool hay = !string.IsNullOrWhiteSpace(aviso);
            _aviso.Text = aviso ?? string.Empty;
            _aviso.Visible = hay;
            _encabezado.Height = hay ? 78 : 56;
        }

        // El logo se lee por miembro tipado del .resx (Resources.LogoFondo).
        private void MostrarLogo()
        {
            try { _fondo.EditValue = Resources.LogoFondo; }
            catch (Exception ex) { AppLogger.Debug($"[{GetType().Name}] logo: {ex.Message}"); }
        }

        private void ConstruirMenu()
        {
            _acordeon.BeginUpdate();
            try
            {
                _acordeon.Elements.Clear();
                var dt = LeerMenu(GrupoMenu, GetType().Name);

                // An empty table means either that there are no rows or that the read failed; both
                // show the explanatory item, which includes GrupoMenu and VersionMigracion.
                if (dt.Rows.Count == 0)
                {
                    var grupo = new AccordionControlElement { Style = ElementStyle.Group, Text = "Sin menú configurado", Expanded = true };
                    var opcion = new AccordionControlElement { Style = ElementStyle.Item, Text = "¿Por qué está vacío?" };
                    opcion.Click += delegate
                    {
                        XtraMessageBox.Show(
                            "El menú de este módulo se arma con los renglones del grupo «" + GrupoMenu + "» de Vistas personalizadas, y ahora mismo no hay ninguno.\n\n"
                            + "Se crean solos al arrancar IxriZo con la actualización aplicada (migración " + VersionMigracion + "). Cierre y vuelva a abrir el sistema; si persiste, revíselos en Administración → Gestor de vistas.",
                            TituloModulo, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                    };
                    grupo.Elements.Add(opcion);
                    _acordeon.Elements.Add(grupo);
                    return;
                }

                // Groups are keyed by modulo, ignoring case, so "Caja" and "caja" share a node;
                // they are created in the order the query returns them.
                var grupos = new Dictionary<string, AccordionControlElement>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow r in dt.Rows)
                {
                    ClaseRenglon clase = ClaseDeRenglon(r);
                    if (clase == ClaseRenglon.Ninguno) continue;
                    string modulo = Txt(r["modulo"]);
                    string titulo = Txt(r["nombre_item"]);
                    // Read by column name, because a table filled by LeerMenu after an error may
                    // lack permiso.
                    string permiso = dt.Columns.Contains("permiso") ? Txt(r["permiso"]) : string.Empty;

                    AccordionControlElement grupo;
                    if (!grupos.TryGetValue(modulo, out grupo))
                    {
                        grupo = new AccordionControlElement { Style = ElementStyle.Group, Text = modulo, Expanded = true };
                        grupos[modulo] = grupo;
                        _acordeon.Elements.Add(grupo);
                    }

                    var opcion = new AccordionControlElement { Style = ElementStyle.Item, Text = titulo };
                    // Each row's values are copied into locals so every Click handler keeps its
                    // own values.
                    string permisoCapturado = permiso;
                    if (clase == ClaseRenglon.Formulario)
                    {
                        string formulario = Txt(r["formulario_consulta"]);
                        string tituloCapturado = titulo;
                        opcion.Click += delegate { Abrir(formulario, permisoCapturado, tituloCapturado); };
                    }
                    else
                    {
                        var renglon = RenglonVistaDe(r);
                        opcion.Click += delegate { AbrirVista(renglon, permisoCapturado); };
                    }
                    grupo.Elements.Add(opcion);
                }
            }
            catch (Exception ex) { AppLogger.Debug($"[{GetType().Name}] menú: {ex.Message}"); }
            finally { _acordeon.EndUpdate(); }
        }

        /// <summary>Lee los renglones del grupo, en orden. Solo trae las columnas que existen.</summary>
        private static DataTable LeerMenu(string grupo, string quien)
        {
            var dt = new DataTable();
            try
            {
                using (var cn = SqlConnectionFactory.OpenNew())
                {
                    // Las columnas nuevas (vista personalizada) se leen por columna para no
                    // romper un catálogo viejo que todavía no las tenga.
                    string[] opcionales = { "permiso", "nombre_vista", "filtra_tienda", "es_libre", "consulta_sql", "usuario_asignado", "filtros_fijos", "controles_ui" };
                    var hay = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    // COL_LENGTH returns NULL for a missing column, so a single row of 0/1 per
                    // optional column tells which ones exist; a missing column is then replaced by
                    // a typed NULL or 0, so later reads by column name never fail on an older
                    // catalog.
                    using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                        "SELECT " + string.Join(", ", Array.ConvertAll(opcionales, c =>
                            $"CASE WHEN COL_LENGTH('dbo.VistasPersonalizadas','{c}') IS NULL THEN 0 ELSE 1 END AS [{c}]")), cn))
                    using (var rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                            foreach (string c in opcionales)
                                if (Convert.ToInt32(rd[c]) == 1) hay.Add(c);
                    }

                    // Col picks the real expression when the column exists, or its typed
                    // substitute otherwise.
                    string Col(string c, string conColumna, string sinColumna) { return hay.Contains(c) ? conColumna : sinColumna; }
                    string cols = string.Join(",\n       ",
                        Col("permiso", "permiso", "CAST(NULL AS NVARCHAR(100)) AS permiso"),
                        Col("nombre_vista", "nombre_vista", "CAST(NULL AS NVARCHAR(200)) AS nombre_vista"),
                        Col("filtra_tienda", "ISNULL(filtra_tienda,0) AS filtra_tienda", "CAST(0 AS BIT) AS filtra_tienda"),
                        Col("es_libre", "ISNULL(es_libre,0) AS es_libre", "CAST(0 AS BIT) AS es_libre"),
                        Col("consulta_sql", "consulta_sql", "CAST(NULL AS NVARCHAR(MAX)) AS consulta_sql"),
                        Col("filtros_fijos", "filtros_fijos", "CAST(NULL AS NVARCHAR(MAX)) AS filtros_fijos"),
                        Col("controles_ui", "controles_ui", "CAST(NULL AS NVARCHAR(MAX)) AS controles_ui"));
                    // Los renglones libres no salen en el menú.
                    string mostrarAdmin = hay.Contains("es_libre") ? "\n   AND ISNULL(es_libre,0) = 0" : "";
                    // Quien no es administrador solo ve los renglones sin asignar o asignados a él.
                    string filtroAsignado = hay.Contains("usuario_asignado") && !RoleGuard.EsAdmin()
                        ? "\n   AND (usuario_asignado IS NULL OR usuario_asignado = @idUsuario)" : "";
                    using (var da = new Microsoft.Data.SqlClient.SqlDataAdapter($@"
SELECT modulo, nombre_item, formulario_consulta,
       {cols}
  FROM dbo.VistasPersonalizadas
 WHERE ISNULL(activo,1) = 1
   AND modulo = @grupo{mostrarAdmin}{filtroAsignado}
 ORDER BY orden_item, nombre_item", cn))
                    {
                        da.SelectCommand.Parameters.AddWithValue("@grupo", grupo);
                        // With no current user, 0 is sent, so a non-administrator only sees
                        // unassigned rows.
                        da.SelectCommand.Parameters.AddWithValue("@idUsuario", Program.UsuarioActual?.IdUsuario ?? 0);
                        da.Fill(dt);
                    }
                }
            }
            catch (Exception ex) { AppLogger.Debug($"[{quien}] leer menú: {ex.Message}"); }
            return dt;
        }

        private void Abrir(string nombreFormulario, string permiso, string titulo)
        {
            // A row with an empty permission opens without asking for any permission.
            if (!string.IsNullOrWhiteSpace(permiso))
            {
                bool dentro = GateEstricto(permiso)
                    ? RoleGuard.RequirePermissionEstricto(this, permiso, titulo)
                    : RoleGuard.RequirePermission(this, permiso, titulo);
                if (!dentro) return;
            }

            // The schema probe runs after the permission check and before instantiation, so a till
            // without the module's tables never builds the form.
            var sonda = SondearEsquema();
            if (!sonda.Disponible)
            {
                SondaEsquema.Avisar(this, sonda, GetType().Name + ".Abrir",
                    "Esta caja todavía no tiene las tablas del módulo de "
                    + TituloModulo.ToLowerInvariant() + ".\n\n"
                    + "Se crean solas al arrancar IxriZo con la actualización aplicada. Cierre y vuelva a abrir el sistema; si persiste, avise a soporte.",
                    TituloModulo, System.Windows.Forms.MessageBoxIcon.Warning);
                return;
            }

            var destino = Instanciar(nombreFormulario);
            if (destino == null)
            {
                XtraMessageBox.Show(
                    "La pantalla «" + titulo + "» no está disponible en esta versión.\n\n"
                    + "Revise el renglón de este ítem en Administración → Gestor de vistas: el formulario que tiene configurado no existe o no se puede abrir por sí solo.",
                    TituloModulo, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
                return;
            }

            Incrustar(destino, titulo);
        }

        /// <summary>
        /// Abre un ítem cuyo formulario_consulta está vacío: una vista del catálogo, creada por
        /// PuertaConsulta.CrearConsultaDeVista, dentro del área de contenido. Antes se verifican
        /// el permiso de la consola y el del renglón (PermisosParaAbrirVista).
        /// </summary>
        private void AbrirVista(PuertaConsulta.RenglonVistaMenu renglon, string permiso)
        {
            foreach (var (perm, estricto) in PermisosParaAbrirVista(GrupoMenu, permiso, GateEstricto))
            {
                bool dentro = estricto
                    ? RoleGuard.RequirePermissionEstricto(this, perm, renglon.NombreItem)
                    : RoleGuard.RequirePermission(this, perm, renglon.NombreItem);
                if (!dentro) return;
            }

            Form destino;
            try
            {
                destino = PuertaConsulta.CrearConsultaDeVista(renglon);
            }
            catch (Exception ex)
            {
                ErroresUi.Registrar(GetType().Name + ".AbrirVista", ex);
                XtraMessageBox.Show("No se pudo abrir «" + renglon.NombreItem + "»: " + ex.Message,
                    TituloModulo, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return;
            }

            Incrustar(destino, renglon.NombreItem);
        }

        /// <summary>Desmonta lo que había y monta el destino dentro de esta ventana.</summary>
        private void Incrustar(Form destino, string titulo)
        {
            // Only one form is hosted at a time: if the current one refuses to close, the new
            // destination is disposed and never shown.
            if (!CerrarAbierta())
            {
                try { destino.Dispose(); } catch { }
                return;
            }

            try
            {
                // TopLevel must be false before the form is added to _contenido; WinForms does not
                // accept a top-level form as a child control.
                destino.TopLevel = false;
                destino.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
                destino.Dock = System.Windows.Forms.DockStyle.Fill;

                _contenido.Controls.Add(destino);
                PuertaConsulta.Preparar(destino);
                destino.Show();
                destino.BringToFront();

                // _abierta is assigned only after Show succeeds, so when the catch runs,
                // CerrarAbierta never sees a half-mounted form.
                _abierta = destino;
                _fondo.Visible = false;
                _titulo.Text = TituloModulo + "  ·  " + titulo;

                // Only the form that is still current restores the background, and only when it
                // was closed from its own bar or by code; a form replaced by another one does
                // nothing.
                destino.FormClosed += delegate
                {
                    // Si el usuario lo cerró con su propia barra o por código.
                    if (ReferenceEquals(_abierta, destino) && !_cerrandoDesdeElModulo) RestaurarFondo();
                };
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[{GetType().Name}] abrir {destino.GetType().Name}: {ex.Message}");
                try { destino.Dispose(); } catch { }
                RestaurarFondo();
                XtraMessageBox.Show("No se pudo abrir «" + titulo + "»: " + ex.Message,
                    TituloModulo, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        // Guarda el estado del acordeón que deja el usuario para restaurarlo al desmontar.
        private void EngancharEstadoAcordeon()
        {
            try
            {
                // The initial state is read at Load, after InitializeComponent, so it overrides
                // the Minimized default of the field.
                _estadoAcordeon = _acordeon.OptionsMinimizing.State;
                _acordeon.StateChanged += delegate
                {
                    // Changes made during a restore are not treated as the user's choice.
                    if (_acordeonReacomodando) return;
                    _estadoAcordeon = _acordeon.OptionsMinimizing.State;
                };
            }
            catch (Exception ex) { AppLogger.Debug($"[{GetType().Name}] estado del acordeón: {ex.Message}"); }
        }

        /// <summary>
        /// Vuelve a mandar el estado guardado. Se deja para DESPUÉS del reacomodo (BeginInvoke).
        /// El guard cubre la mensajería encadenada de StateChanged.
        /// </summary>
        private void ConservarEstadoAcordeon()
        {
            if (_acordeonReacomodando) return;
            // BeginInvoke needs a window handle; without one, or after disposal, nothing is
            // queued.
            if (!IsHandleCreated || IsDisposed) return;

            // The guard is raised before BeginInvoke and lowered only inside the queued delegate,
            // so the StateChanged events fired by the relayout while the ElementPanel closes do
            // not overwrite the state the user left.
            _acordeonReacomodando = true;
            try
            {
                BeginInvoke(new Action(delegate
                {
                    try
                    {
                        if (!IsDisposed && _acordeon.OptionsMinimizing.State != _estadoAcordeon)
                            _acordeon.OptionsMinimizing.State = _estadoAcordeon;
                    }
                    catch (Exception ex) { AppLogger.Debug($"[{GetType().Name}] restaurar acordeón: {ex.Message}"); }
                    finally { _acordeonReacomodando = false; }
                }));
            }
            catch (Exception ex)
            {
                // If BeginInvoke throws, the delegate never runs and never lowers the guard; it is
                // lowered here so later StateChanged events are saved again.
                _acordeonReacomodando = false;
                AppLogger.Debug($"[{GetType().Name}] conservar acordeón: {ex.Message}");
            }
        }

        /// <summary>
        /// Desmonta el formulario abierto. Devuelve TRUE solo si ya no está en la ventana:
        /// así Abrir() puede continuar, y el cierre de este módulo se cancela si todavía queda
        /// algo encima.
        /// </summary>
        private bool CerrarAbierta()
        {
            if (_abierta == null) return true;

            var anterior = _abierta;
            // While this flag is set, the hosted form's FormClosed handler skips RestaurarFondo,
            // so closing from here does not restore the background in the middle of mounting the
            // next form.
            _cerrandoDesdeElModulo = true;
            try
            {
                anterior.Close();
                // Close() can be cancelled by the hosted form's own FormClosing; if it is still
                // alive and visible, it stays mounted and the caller must stop, so Incrustar does
                // not stack a second form and the module window keeps itself open.
                if (!anterior.IsDisposed && anterior.Visible) return false;
            }
            catch (Exception ex) { AppLogger.Debug($"[{GetType().Name}] cerrar: {ex.Message}"); }
            finally { _cerrandoDesdeElModulo = false; }

            // The slot is cleared before Remove and Dispose, so a failure there still leaves the
            // shell free to mount another form.
            _abierta = null;
            try
            {
                _contenido.Controls.Remove(anterior);
                anterior.Dispose();
            }
            catch (Exception ex) { AppLogger.Debug($"[{GetType().Name}] cerrar: {ex.Message}"); }
            return true;
        }

        private void RestaurarFondo()
        {
            _abierta = null;
            _fondo.Visible = true;
            _fondo.BringToFront();
            _titulo.Text = TituloModulo;
            ConservarEstadoAcordeon();
            RefrescarAviso();
        }

        private Form Instanciar(string nombre)
        {
            try
            {
                // The type is looked up by exact name, case-sensitive, only in the subclass's
                // assembly; abstract types, non-Form types and types without a parameterless
                // constructor return null, which Abrir shows as "not available".
                Type tipo = GetType().Assembly.GetType(NamespaceFormularios + "." + nombre, false, false);
                if (tipo == null || !typeof(Form).IsAssignableFrom(tipo) || tipo.IsAbstract) return null;
                if (tipo.GetConstructor(Type.EmptyTypes) == null) return null;
                return Activator.CreateInstance(tipo) as Form;
            }
            catch (TargetInvocationException ex)
            {
                AppLogger.Debug($"[{GetType().Name}] instanciar {nombre}: {ex.InnerException?.Message ?? ex.Message}");
                return null;
            }
            catch (Exception ex)
            {
                AppLogger.Debug($"[{GetType().Name}] instanciar {nombre}: {ex.Message}");
                return null;
            }
        }

        private static string Txt(object o)
        {
            return o == null || o == DBNull.Value ? string.Empty : (o.ToString() ?? string.Empty).Trim();
        }

        /// <summary>
        /// Cómo se trata un renglón del menú: sin nombre_item o libre → no sale en el menú; con
        /// formulario_consulta → el formulario en NamespaceFormularios (aunque además lleve
        /// consulta_sql); con nombre_vista → vista del catálogo, salvo la vista de usuarios; sin
        /// ninguno de los dos → no hay nada que enseñar.
        /// Internal para fijarla con un test.
        /// </summary>
        internal static ClaseRenglon ClaseDeRenglon(DataRow r)
        {
            // The order matters: a formulario_consulta wins over nombre_vista and consulta_sql,
            // and es_libre excludes the row even if it has a form.
            if (Txt(Celda(r, "nombre_item")).Length == 0) return ClaseRenglon.Ninguno;
            if (Bit(Celda(r, "es_libre"))) return ClaseRenglon.Ninguno;
            if (Txt(Celda(r, "formulario_consulta")).Length > 0) return ClaseRenglon.Formulario;

            string nombre = Txt(Celda(r, "nombre_vista"));
            // The users view is never offered as a menu item, even when the row names it.
            if (nombre.Length == 0 || AccordionShellForm.EsVistaDeUsuarios(nombre))
                return ClaseRenglon.Ninguno;
            return ClaseRenglon.Vista;
        }

        /// <summary>
        /// Arma el renglón de vista que recibe PuertaConsulta a partir de la fila del menú.
        /// Internal para fijarlo con un test.
        /// </summary>
        internal static PuertaConsulta.RenglonVistaMenu RenglonVistaDe(DataRow r)
        {
            return new PuertaConsulta.RenglonVistaMenu(
                Txt(Celda(r, "nombre_item")),
                Nulo(Txt(Celda(r, "nombre_vista"))),
                Bit(Celda(r, "es_libre")),
                Nulo(Txt(Celda(r, "consulta_sql"))),
                Bit(Celda(r, "filtra_tienda")),
                Nulo(Txt(Celda(r, "filtros_fijos"))),
                Nulo(Txt(Celda(r, "controles_ui"))));
        }

        /// <summary>
        /// Los permisos que hay que cumplir para abrir una vista: el de la consola del grupo y,
        /// si es distinto, el del renglón. Cada uno con su gate estricto.
        /// Internal para fijarlo con un test.
        /// </summary>
        internal static IReadOnlyList<(string permiso, bool estricto)> PermisosParaAbrirVista(
            string grupoMenu, string permisoRenglon, Func<string, bool> gateEstricto)
        {
            var pares = new List<(string, bool)>();

            // The console permission of the group always comes first; the row's permission is
            // added only if it differs, ignoring case, so a single permission is never asked for
            // twice.
            string consola = AccordionShellForm.PermisoDeGrupoVistas(grupoMenu);
            pares.Add((consola, gateEstricto(consola)));

            string personal = (permisoRenglon ?? string.Empty).Trim();
            if (personal.Length > 0 && !string.Equals(personal, consola, StringComparison.OrdinalIgnoreCase))
                pares.Add((personal, gateEstricto(personal)));

            return pares;
        }

        private static object Celda(DataRow r, string columna)
        {
            return r.Table.Columns.Contains(columna) ? r[columna] : null;
        }

        /// <summary>Bit de SQL: null o DBNull cuentan como false.</summary>
        private static bool Bit(object o)
        {
            // Any value that does not convert to an integer also counts as false.
            if (o == null || o == DBNull.Value) return false;
            if (o is bool b) return b;
            try { return Convert.ToInt32(o) != 0; }
            catch { return false; }
        }

        /// <summary>
        /// Expects an already-trimmed string, as returned by Txt; an empty string becomes null for
        /// PuertaConsulta.
        /// </summary>
        private static string Nulo(string s) { return s.Length == 0 ? null : s; }

        internal enum ClaseRenglon
        {
            Ninguno,
            Formulario,
            Vista,
        }
    }
}
