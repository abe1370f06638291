using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using DevExpress.XtraEditors;
using IxriZo.Configuracion;
using IxriZo.Consultas;
using IxriZo.Helpers;
using IxriZo.Security;
using IxriZo.Shell;

namespace IxriZo
{
    /// <summary>
    /// Ventana del módulo Administración: un menú por grupo (modulo) y cajón (subgrupo) armado
    /// con los renglones activos de <c>dbo.VistasPersonalizadas</c>. Cada renglón abre su
    /// formulario por nombre, despacha su <c>ACCION:Token</c> o abre su vista con
    /// <see cref="PuertaConsulta"/>; todo dentro de esta ventana (MDI). Un grupo con menú propio
    /// (<see cref="PuertaConsulta.GruposConMenuPropio"/>) abre su <see cref="ModuloShellForm"/>.
    /// </summary>
    public sealed class AccordionShellForm : XtraForm
    {
        private const string PrefijoAccion = "ACCION:";

        private static readonly object _lock = new object();
        private static Dictionary<string, Type> _tipos;
        private static Dictionary<string, string> _permisosPorFormulario;

        private readonly TreeView _menu = new TreeView { Dock = DockStyle.Left, Width = 280, HideSelection = false };
        private readonly Dictionary<string, Action> _accionesEspeciales;
        private DataTable _renglones = new DataTable();

        public AccordionShellForm()
        {
            Text = "IxriZo - Administración";
            IsMdiContainer = true;
            WindowState = FormWindowState.Maximized;
            Controls.Add(_menu);
            _menu.NodeMouseDoubleClick += (_, e) => AbrirNodo(e.Node);
            _menu.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) AbrirNodo(_menu.SelectedNode); };

            // Las acciones especiales que siembran el menú (DatabaseSetupSeedMenu y las migraciones).
            _accionesEspeciales = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
            {
                ["UsuariosPermisos"] = () => AbrirPorNombre("FrmUsuariosPermisos"),
                ["ConsultaUsuarios"] = () => AbrirPorNombre("FrmUsuariosPermisos"),
                ["RolesPermisos"] = () => AbrirPorNombre("FrmPuestos"),
                ["PermisosRol"] = () => AbrirPorNombre("FrmPuestos"),
                ["Autorizaciones"] = () => AbrirPorNombre("FrmConsultaBitacoraAutorizaciones"),
                ["ConfiguracionSistema"] = () => AbrirPorNombre("FrmConfigurarSistema"),
                ["Empresas"] = () => AbrirPorNombre("FrmEmpresas"),
                ["AdminFolios"] = () => AbrirPorNombre("FrmAdminFolios"),
                ["CrudUniversal"] = () => AbrirPorNombre("CrudUniversalFrm"),
                ["IxriZoToGo"] = () => AbrirPorNombre("FrmIxriZoToGo"),
                ["EstadoCuentaProveedor"] = AbrirEstadoCuentaProveedor,
                ["ModoKiosko"] = () => CrearFormulario("FrmKiosko")?.Show(),
                ["Telemetria"] = () => System.Diagnostics.Process.Start(IxriZo.Diagnostico.Telemetria.Directorio),
            };

            // El sembrado del menú corre en cada apertura de Administración, fuera del hilo de la pantalla.
            Load += async (_, _) =>
            {
                await System.Threading.Tasks.Task.Run(DatabaseSetup.InsertarVistasPersonalizadasIniciales);
                if (!IsDisposed) RefrescarMenu();
            };
        }

        // ─── Menú ───────────────────────────────────────────────────────────────

        /// <summary>Vuelve a leer los renglones del menú y rearma el árbol.</summary>
        public void RefrescarMenu()
        {
            try
            {
                using var cn = SqlConnectionFactory.OpenNew();
                using var da = new Microsoft.Data.SqlClient.SqlDataAdapter(
                    "SELECT * FROM dbo.VistasPersonalizadas WHERE ISNULL(activo, 1) = 1 ORDER BY orden_modulo, orden_item, nombre_item", cn);
                var dt = new DataTable();
                da.Fill(dt);
                _renglones = dt;
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Registrar("AccordionShellForm.RefrescarMenu", ex);
            }

            _menu.BeginUpdate();
            _menu.Nodes.Clear();
            foreach (DataRow r in _renglones.Rows)
            {
                string grupo = Texto(r, "modulo");
                if (grupo.Length == 0 || !ModulosMenu.GrupoVisible(grupo)) continue;
                if (ModuloShellForm.ClaseDeRenglon(r) == ModuloShellForm.ClaseRenglon.Ninguno) continue;
                if (!ModulosMenu.ItemVisible(Texto(r, "nombre_vista")) || !ModulosMenu.ItemVisible(Texto(r, "formulario_consulta").Replace(PrefijoAccion, string.Empty))) continue;
                // El grupo con menú propio es un solo nodo: sus renglones son el menú de su ventana.
                string propio = PuertaConsulta.GruposConMenuPropio.FirstOrDefault(g => string.Equals(g, grupo, StringComparison.OrdinalIgnoreCase));
                TreeNode padre = _menu.Nodes[grupo] ?? _menu.Nodes[_menu.Nodes.Add(new TreeNode(grupo) { Name = grupo, Tag = propio })];
                if (propio != null) continue;
                string cajon = Texto(r, "subgrupo");
                if (cajon.Length > 0) padre = padre.Nodes[cajon] ?? padre.Nodes.Add(cajon, cajon);
                padre.Nodes.Add(new TreeNode(Texto(r, "nombre_item")) { Tag = r });
            }
            _menu.EndUpdate();
        }

        /// <summary>Si el menú tiene un renglón con ese nombre.</summary>
        public bool ExisteModulo(string nombreItem) => Buscar(nombreItem) != null;

        /// <summary>Abre el renglón del menú con ese nombre, como si se eligiera en el menú.</summary>
        public void AbrirModuloPorNombre(string nombreItem)
        {
            var r = Buscar(nombreItem);
            if (r != null) AbrirRenglon(r);
        }

        private DataRow Buscar(string nombreItem) => _renglones.Rows.Cast<DataRow>().FirstOrDefault(r =>
            string.Equals(Texto(r, "nombre_item"), (nombreItem ?? string.Empty).Trim(), StringComparison.OrdinalIgnoreCase)
            && ModulosMenu.GrupoVisible(Texto(r, "modulo")));

        private void AbrirNodo(TreeNode n)
        {
            if (n?.Tag is DataRow r) AbrirRenglon(r);
            else if (n?.Tag is string grupo) AbrirModuloPropio(grupo);
        }

        /// <summary>Abre dentro de esta ventana la ventana propia del grupo, con el permiso del grupo.</summary>
        private void AbrirModuloPropio(string grupo)
        {
            if (!RoleGuard.RequirePermission(this, PermisoDeGrupoVistas(grupo), "abrir " + grupo)) return;
            Form shell = grupo switch
            {
                "Contabilidad" => new IxriZo.Contabilidad.FrmContabilidadShell(),
                "Prospectos" => new IxriZo.Crm.FrmCrmShell(),
                "Estacionamiento" => new IxriZo.Estacionamiento.FrmEstacionamientoShell(),
                "Lavandería" => new IxriZo.Lavanderia.FrmLavanderiaShell(),
                "Nómina" => new IxriZo.Nomina.FrmNominaShell(),
                "Producción" => new IxriZo.Produccion.FrmProduccionShell(),
                _ => null,
            };
            if (shell == null) return;
            shell.MdiParent = this;
            shell.Show();
        }

        /// <summary>ACCION:EstadoCuentaProveedor: se elige el proveedor y se abre su estado de cuenta.</summary>
        private void AbrirEstadoCuentaProveedor()
        {
            using var selector = new IxriZo.Proveedores.FrmEstadoCuentaProvSelector();
            if (selector.ShowDialog(this) != DialogResult.OK) return;
            using var frm = new IxriZo.Proveedores.FrmEstadoCuentaProveedor(selector.SelectedIdProveedor);
            frm.ShowDialog(this);
        }

        private void AbrirRenglon(DataRow r)
        {
            try
            {
                string grupo = Texto(r, "modulo");
                string permiso = Texto(r, "permiso");
                if (!RoleGuard.RequirePermission(this, PermisoDeGrupoVistas(grupo), "abrir " + grupo)) return;
                if (permiso.Length > 0 && !RoleGuard.RequirePermission(this, permiso, "abrir «" + Texto(r, "nombre_item") + "»")) return;

                string formulario = Texto(r, "formulario_consulta");
                if (formulario.StartsWith(PrefijoAccion, StringComparison.OrdinalIgnoreCase))
                {
                    string token = formulario.Substring(PrefijoAccion.Length).Trim();
                    if (_accionesEspeciales.TryGetValue(token, out var accion)) accion();
                    else XtraMessageBox.Show(this, "La acción «" + token + "» no está disponible en esta versión.", Text);
                    return;
                }
                // Sin la clase del renglón, su vista (si la tiene) se abre en la consulta genérica.
                Form frm = formulario.Length > 0 ? CrearFormulario(formulario) : null;
                if (frm == null && formulario.Length > 0 && Texto(r, "nombre_vista").Length == 0) { AbrirPorNombre(formulario, permiso); return; }
                MostrarHijo(frm ?? PuertaConsulta.CrearConsultaDeVista(ModuloShellForm.RenglonVistaDe(r)), permiso);
            }
            catch (Exception ex)
            {
                IxriZo.Diagnostico.ErroresUi.Mostrar(this, "AccordionShellForm.Abrir", "No se pudo abrir «" + Texto(r, "nombre_item") + "».", ex);
            }
        }

        private void AbrirPorNombre(string formulario, string permisoAutorizado = null)
        {
            var frm = CrearFormulario(formulario);
            if (frm == null)
            {
                XtraMessageBox.Show(this, "La pantalla «" + formulario + "» no está disponible en esta versión.", Text);
                return;
            }
            MostrarHijo(frm, permisoAutorizado);
        }

        /// <summary>
        /// Abre dentro de esta ventana el formulario con ese nombre, con el permiso con que lo abre
        /// el menú; <paramref name="configurar"/> lo prepara antes de mostrarlo.
        /// </summary>
        public void AbrirFormularioPorTipo(string nombre, Action<Form> configurar)
        {
            string permiso = PermisoDeFormulario(nombre);
            if (permiso != null && !RoleGuard.RequirePermission(this, permiso, "abrir «" + nombre + "»")) return;
            var frm = CrearFormulario(nombre);
            if (frm == null)
            {
                XtraMessageBox.Show(this, "La pantalla «" + nombre + "» no está disponible en esta versión.", Text);
                return;
            }
            configurar?.Invoke(frm);
            MostrarHijo(frm, permiso);
        }

        private void MostrarHijo(Form frm, string permisoAutorizado)
        {
            MarcarAperturaAutorizada(frm, string.IsNullOrEmpty(permisoAutorizado) ? null : permisoAutorizado);
            PuertaConsulta.Preparar(frm);
            frm.MdiParent = this;
            frm.Show();
        }

        private static string Texto(DataRow r, string columna)
            => r.Table.Columns.Contains(columna) && r[columna] != DBNull.Value ? (r[columna].ToString() ?? string.Empty).Trim() : string.Empty;

        // ─── Estáticos que usan las demás pantallas ─────────────────────────────

        /// <summary>
        /// El tipo de formulario de este programa con ese nombre, o null: como VistasDiagnostico, primero
        /// relativo a IxriZo.Consultas.Personalizadas, IxriZo.Consultas e IxriZo, luego completo o simple.
        /// </summary>
        public static Type ResolverTipoFormulario(string nombre)
        {
            if (string.IsNullOrWhiteSpace(nombre)) return null;
            lock (_lock)
            {
                if (_tipos == null)
                {
                    _tipos = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
                    Type[] todos;
                    try { todos = typeof(AccordionShellForm).Assembly.GetTypes(); }
                    catch (System.Reflection.ReflectionTypeLoadException ex) { todos = ex.Types.Where(t => t != null).ToArray(); }
                    foreach (var t in todos.Where(t => typeof(Form).IsAssignableFrom(t) && !t.IsAbstract))
                    {
                        _tipos[t.FullName!] = t;
                        if (!_tipos.ContainsKey(t.Name)) _tipos[t.Name] = t;
                    }
                }
                string n = nombre.Trim();
                foreach (var clave in new[] { "IxriZo.Consultas.Personalizadas." + n, "IxriZo.Consultas." + n, "IxriZo." + n, n })
                    if (_tipos.TryGetValue(clave, out var tipo)) return tipo;
                return null;
            }
        }

        /// <summary>Crea el formulario con ese nombre con su constructor sin parámetros, o null si no lo hay.</summary>
        internal static Form CrearFormulario(string nombre)
        {
            var t = ResolverTipoFormulario(nombre);
            return t?.GetConstructor(Type.EmptyTypes) == null ? null : (Form)Activator.CreateInstance(t);
        }

        /// <summary>El permiso con que el menú abre ese formulario (columna permiso de su renglón), o null.</summary>
        public static string PermisoDeFormulario(string nombreFormulario)
        {
            if (string.IsNullOrWhiteSpace(nombreFormulario)) return null;
            lock (_lock)
            {
                if (_permisosPorFormulario == null)
                {
                    var mapa = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    try
                    {
                        using var cn = SqlConnectionFactory.OpenNew();
                        using var cmd = new Microsoft.Data.SqlClient.SqlCommand(
                            "SELECT formulario_consulta, permiso FROM dbo.VistasPersonalizadas " +
                            "WHERE ISNULL(formulario_consulta, N'') <> N'' AND ISNULL(permiso, N'') <> N'' AND formulario_consulta NOT LIKE N'ACCION:%'", cn);
                        using var rd = cmd.ExecuteReader();
                        while (rd.Read())
                            if (!mapa.ContainsKey(rd.GetString(0).Trim())) mapa[rd.GetString(0).Trim()] = rd.GetString(1).Trim();
                    }
                    catch (Exception ex) { AppLogger.Debug("[AccordionShellForm] permisos de formularios: " + ex.Message); return null; }
                    _permisosPorFormulario = mapa;
                }
                return _permisosPorFormulario.TryGetValue(nombreFormulario.Trim(), out var p) ? p : null;
            }
        }

        /// <summary>Si el formulario ya tiene un permiso propio en el menú.</summary>
        public static bool FormularioConPermisoMapeado(string nombreFormulario) => PermisoDeFormulario(nombreFormulario) != null;

        /// <summary>La llave FUNC_VISTA_* que da acceso a todo un grupo del menú.</summary>
        public static string PermisoDeGrupoVistas(string grupo)
            => Permisos.PrefijoVista + VistasClaveHelper.GenerarClave(grupo ?? string.Empty, string.Empty);

        /// <summary>La vista del catálogo de usuarios (dbo.vw_usuarios): nunca sale como renglón del menú.</summary>
        public static bool EsVistaDeUsuarios(string nombreVista)
        {
            string n = (nombreVista ?? string.Empty).Trim().Replace("[", string.Empty).Replace("]", string.Empty);
            if (n.StartsWith("dbo.", StringComparison.OrdinalIgnoreCase)) n = n.Substring(4);
            return string.Equals(n, "vw_usuarios", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Deja anotado en el formulario el permiso ya autorizado al abrirlo, para no pedirlo otra vez.</summary>
        public static void MarcarAperturaAutorizada(Form frm, string permiso)
        {
            if (frm is IAperturaAutorizada a) a.PermisoAutorizadoAlAbrir = permiso;
        }
    }
}
